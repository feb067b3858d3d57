/*
 * Shows one selected mail conversation in a scrolling pane: a toolbar of actions, a subject
 * header, a stack of per-message cards whose bodies download and parse asynchronously, and an
 * inline reply box pinned under the scroll area. Show decides whether a selection is a new
 * conversation by comparing account, mailbox and UID keys, then either rebuilds the whole page or
 * only the toolbar. BuildPage redraws everything from store.Thread and the shared expanded key
 * set, which lives across rebuilds so cards the reader opened stay open. Store, AI settings, look
 * and label events are attached only while loaded, and each handler posts its work to the
 * dispatcher before touching the tree. Server changes go through Run, which raises Notice and
 * reloads the mailbox on failure. With nothing selected the pane shows an AI chat view or a
 * placeholder, and ShowSelection swaps the page for bulk actions on several messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Obdevel.Bookmarks;
using Obdevel.Compose;
using Obdevel.People;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Obdevel.Onboarding;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = System.IO.Path;

namespace Obdevel.Mail;

/// <summary>
/// The right hand reader — a reading pane that scrolls, with the conversation below the message.
/// </summary>
internal sealed class MessageReader : UserControl
{
    // The star reads as gold on pale and dark cards alike.
    private static readonly Windows.UI.Color StarColor = Windows.UI.Color.FromArgb(255, 255, 194, 26);
    // Path data on a 24-unit grid.
    internal const string Sparkles =
        "M10,4 C10.6,7.6 12.4,9.4 16,10 C12.4,10.6 10.6,12.4 10,16 C9.4,12.4 7.6,10.6 4,10 C7.6,9.4 9.4,7.6 10,4 Z M18,3 C18.2,4.4 18.6,4.8 20,5 C18.6,5.2 18.2,5.6 18,7 C17.8,5.6 17.4,5.2 16,5 C17.4,4.8 17.8,4.4 18,3 Z M17,15 C17.25,16.75 17.75,17.25 19.5,17.5 C17.75,17.75 17.25,18.25 17,20 C16.75,18.25 16.25,17.75 14.5,17.5 C16.25,17.25 16.75,16.75 17,15 Z";
    /// <summary>
    /// These glyphs are drawn as strokes through Stroked, which lays the data on a 24 by 24 canvas
    /// and scales that canvas to the size requested.
    /// </summary>
    private const string Magnifier = "M10.5,3 C14.6,3 18,6.4 18,10.5 C18,14.6 14.6,18 10.5,18 C6.4,18 3,14.6 3,10.5 C3,6.4 6.4,3 10.5,3 Z M16,16 L21,21";
    private const string ShieldCheck = "M12,2.5 L19.5,5.5 L19.5,11 C19.5,15.8 16.3,19.8 12,21.5 C7.7,19.8 4.5,15.8 4.5,11 L4.5,5.5 Z M8.5,12 L11,14.5 L15.5,9.5";

    /// <summary>
    /// Horizontal inset shared by the reply host, the selection panel spacing and the white card
    /// that wraps HTML bodies.
    /// </summary>
    private const double SideMargin = 16;
    /// <summary>
    /// Caps the reading column. The scroll viewer's SizeChanged sets page.Width to the smaller of
    /// the viewport and this value, so a 1500 wide viewport gives a 1200 wide page and an 800 wide
    /// one gives 800.
    /// </summary>
    private const double MaxWidth = 1200;

    /// <summary>
    /// A property, not a field, so every separator asks Ui for the colour again when it is built.
    /// </summary>
    private static Windows.UI.Color Separator => Ui.White(0.10);

    /// <summary>
    /// Carries text for the user and whether it is an error. Actions, save and open failures and
    /// the reply box (forwarded in the constructor) all raise it.
    /// </summary>
    public event EventHandler<(string Message, bool IsError)>? Notice;

    /// <summary>
    /// The shared store: the thread, message lists, raw downloads and every flag, move and delete
    /// change go through this one instance.
    /// </summary>
    private readonly MessageStore store = MessageStore.Shared;

    private readonly Grid root = new();
    /// <summary>
    /// The horizontal padding of 16 on each side is the 32 that the toolbar width checks subtract
    /// from ActualWidth.
    /// </summary>
    private readonly Grid toolbarHost = new() { Height = 62, Padding = new Thickness(16, 0, 16, 0) };
    private readonly ScrollViewer scroll;
    /// <summary>
    /// Bottom padding of 52 keeps the last card clear of the scroll end. MaxWidth matches the
    /// MaxWidth constant.
    /// </summary>
    private readonly StackPanel page = new()
        { Spacing = 14, Padding = new Thickness(16, 16, 16, 52), MaxWidth = 1200 };
    private readonly Border replyHost;
    /// <summary>
    /// Keys, in KeyOf form, of the cards drawn open. Show clears it for a new conversation, a fresh
    /// BuildPage seeds it and header taps toggle single keys. Non-fresh rebuilds leave it alone.
    /// </summary>
    private readonly HashSet<string> expanded = new();
    /// <summary>
    /// One reply box for the reader's whole life. BuildPage points it at the thread's newest
    /// message, and Show and ShowSelection point it at null.
    /// </summary>
    private readonly Compose.ReplyBox replyBox = new();
    private readonly AIChat chat = new();
    /// <summary>
    /// Built lazily by ShowEmpty the first time AI is enabled with nothing selected. After that it
    /// is only hidden or shown again.
    /// </summary>
    private AIChatView? chatView;

    /// <summary>
    /// The message being read. It is null while the pane is empty or while several messages are
    /// selected, and most event handlers do nothing then.
    /// </summary>
    private MessageSummary? message;
    /// <summary>
    /// Set only by ShowSelection. Together with message it tells OnAISettingsChanged whether the
    /// pane is in its empty state.
    /// </summary>
    private IReadOnlyList<MessageSummary>? many;
    /// <summary>
    /// The source for the pending delayed mark-read. Show, ShowSelection and the mark-read toolbar
    /// button cancel it.
    /// </summary>
    private CancellationTokenSource? markRead;
    /// <summary>
    /// The last look key OnLookChanged rendered. It starts null, so the first look change always
    /// rebuilds.
    /// </summary>
    private string? lookShown;

    public MessageReader()
    {
        // The using scope lasts for the whole constructor, so every element built here is made
        // inside the reader surface scope. BuildToolbar, BuildPage and ShowBody open the same
        // scope for what they build.
        using var _ = Look.On(ThemeSurface.Reader);

        IsTabStop = false;
        root.Background = Ui.Brush(Look.Reader);
        root.CornerRadius = new CornerRadius(8);
        // Three rows: the toolbar at its own height, the scroll area taking the rest, and the
        // reply host at its own height under it.
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.Children.Add(toolbarHost);

        replyHost = new Border
        {
            Padding = new Thickness(SideMargin, 8, SideMargin, SideMargin),
            Child = replyBox,
            MaxWidth = MaxWidth,
            Visibility = Visibility.Collapsed,
        };
        // Row 2 keeps the reply box outside the scroll viewer, so it stays in place while the
        // conversation scrolls.
        Grid.SetRow(replyHost, 2);
        root.Children.Add(replyHost);
        replyBox.Notice += (_, notice) => Notice?.Invoke(this, notice);
        // After a send the page is rebuilt without fresh, so open cards stay open and the new
        // entry in ReplyBox.SentReplies appears as a sent card at the bottom.
        replyBox.Sent += (_, _) =>
        {
            BuildPage(fresh: false);
            // One pass later: scrolling now would measure against the old layout and stop
            // short of the bottom.
            DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
                () => scroll.ChangeView(null, scroll.ScrollableHeight, null));
        };

        // Horizontal scrolling is disabled, so wide content is fitted to the width set by the
        // SizeChanged handler below rather than panned.
        scroll = new ScrollViewer
        {
            Content = page,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        // The page is sized by hand rather than stretched: the lesser of the viewport width and
        // MaxWidth.
        scroll.SizeChanged += (_, e) => page.Width = Math.Min(e.NewSize.Width, MaxWidth);

        Content = root;

        // The toolbar picks its layout from its width, so it is rebuilt when that changes.
        toolbarHost.SizeChanged += (_, args) =>
        {
            // Rebuilds only when a message is shown and the width moved by more than one pixel, so
            // sub-pixel layout jitter does not rebuild the bar over and over.
            if (message != null
                && Math.Abs(args.NewSize.Width - args.PreviousSize.Width) > 1)
            {
                BuildToolbar();
            }
        };

        // Handlers are attached on Loaded and detached on Unloaded, so changes from the store, AI
        // settings, look and labels do not rebuild the reader while it is out of the visual tree.
        Loaded += (_, _) =>
        {
            store.Changed += OnStoreChanged;
            AISettings.Changed += OnAISettingsChanged;
            Look.Changed += OnLookChanged;
            MailLabels.Shared.Changed += OnLabelsChanged;
        };
        Unloaded += (_, _) =>
        {
            store.Changed -= OnStoreChanged;
            AISettings.Changed -= OnAISettingsChanged;
            Look.Changed -= OnLookChanged;
            MailLabels.Shared.Changed -= OnLabelsChanged;
        };

        // The pane starts empty. ShowEmpty picks the chat view or the placeholder from the current
        // AI setting.
        ShowEmpty();
    }

    public void Show(MessageSummary? selected)
    {
        // Any pending mark-read is cancelled first, so moving on within the delay never marks the
        // previous thread read.
        markRead?.Cancel();
        // Leaves multi-select mode. A single selection or none replaces the bulk panel.
        many = null;
        if (selected == null)
        {
            message = null;
            replyBox.SetMessage(null);
            replyHost.Visibility = Visibility.Collapsed;
            ShowEmpty();
            return;
        }

        // A new conversation is a change of account, mailbox or UID. Reselecting the same message
        // with changed flags keeps the key, so only the toolbar is rebuilt and the scroll position
        // and open cards stay.
        bool fresh = message == null || KeyOf(message) != KeyOf(selected);
        message = selected;
        // The chat view spans all three rows, so it has to be hidden before the message is drawn
        // beneath it.
        if (chatView != null)
        {
            chatView.Visibility = Visibility.Collapsed;
        }

        if (fresh)
        {
            expanded.Clear();
            // Jumps to the top without animation, so a new conversation does not open part way
            // down at the offset of the last one.
            scroll.ChangeView(null, 0, null, disableAnimation: true);
            BuildPage(fresh: true);

            // Started only for a new conversation. Reselecting the same message rebuilds just the
            // toolbar and starts no new timer.
            ScheduleMarkRead();
        }
        else
        {
            // Same message again: only the star, read and junk states shown in the bar may have
            // changed.
            BuildToolbar();
        }
    }

    /// <summary>
    /// Identity of a message across refreshes. The account GUID in N format (32 hex digits, no
    /// dashes), the mailbox path and the UID are joined with slashes, for example
    /// "&lt;guid&gt;/INBOX/42". Store refreshes give new objects, so objects are never compared
    /// directly.
    /// </summary>
    private static string KeyOf(MessageSummary message) =>
        $"{message.AccountId:N}/{message.MailboxPath}/{message.Uid}";

    /// <summary>
    /// Looked up on every read from the shared account list. It is null when no message is shown or
    /// the account has gone.
    /// </summary>
    private MailAccount? Account =>
        message == null
            ? null
            : AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == message.AccountId);

    /// <summary>
    /// Reacts only to changes in the mailbox of the shown message. The key comes from
    /// MessageStore.Key, the same form the store uses when it raises Changed.
    /// </summary>
    private void OnStoreChanged(object? sender, string key)
    {
        if (message == null || key != MessageStore.Key(message.AccountId, message.MailboxPath))
        {
            return;
        }

        // The message is found again by UID. If it is gone from the mailbox, for example after a
        // move, the old summary stays in place and nothing is rebuilt.
        var refreshed = store.Messages(message.AccountId, message.MailboxPath)
            .FirstOrDefault(m => m.Uid == message.Uid);
        if (refreshed != null)
        {
            message = refreshed;
            // Only the toolbar is rebuilt, since it shows flag and read state. The body and open
            // cards are not disturbed. The rebuild is posted to the dispatcher so it runs on the
            // UI thread.
            DispatcherQueue.TryEnqueue(BuildToolbar);
        }
    }

    private void OnLookChanged(object? sender, EventArgs _) =>
        DispatcherQueue.TryEnqueue(() =>
        {
            // The background is repainted on every look change, before the key check below.
            root.Background = Ui.Brush(Look.Reader);

            // One string over every setting that changes how the body is drawn. A change in any of
            // them, such as the accent or text scale, gives a new key and a rebuild. A change
            // outside them only repaints the background.
            var key = $"{Look.EmailZoom}|{Look.TextScale}|{Look.Font}|{Look.Alignment}"
                + $"|{Look.NewestFirst}|{Look.Accent}|{Look.CustomAccent}|{Look.Reader}";
            if (key == lookShown)
            {
                return;
            }
            lookShown = key;

            // Only reading settings move the body — the theme is repainted above, so a colour
            // change doesn't rebuild on top of that and snap the scroll it is leaving behind.
            if (message != null)
            {
                // Rebuilt without fresh, so the expanded set and the reader's choices survive a
                // change of font or zoom.
                BuildPage(fresh: false);
            }
        });

    /// <summary>
    /// Reading-pane style marks a message read after the selection has rested for a moment.
    /// Cancelled by selecting away first, so a quick flick through messages doesn't touch the
    /// server at all.
    /// </summary>
    private async void ScheduleMarkRead()
    {
        // The field and the local both hold the new source. A later call replaces the field, but
        // this method keeps awaiting its own token, and Show and ShowSelection cancel the pending
        // source through the field before a new one is made.
        var source = markRead = new CancellationTokenSource();
        var token = source.Token;

        // Look.Duration gives null when the read delay setting has no duration, and then nothing
        // is marked read automatically.
        if (Look.Duration(Look.ReadDelay) is { } delay)
        {
            // Cancellation shows up as TaskCanceledException from the delay and ends the method
            // quietly.
            try { await Task.Delay(delay, token); }
            catch (TaskCanceledException) { return; }
        }
        else
        {
            return;
        }

        // message and Account are read again after the delay. Any selection change in between has
        // already cancelled this wait through Show or ShowSelection.
        if (message == null || Account is not { } account)
        {
            return;
        }

        // The whole thread is marked, not just the selected message, and only the messages still
        // unseen, so an all-read thread sends nothing to the server.
        var unread = store.Thread(message).Where(m => !m.IsSeen).ToList();
        if (unread.Count > 0)
        {
            // done is null: no success notice, and with no refreshAfter the mailbox list is not
            // refreshed on success.
            await Run(() => store.SetSeen(account, unread, true), done: null);
        }
    }

    // ==== Chrome ============================================================

    private void OnAISettingsChanged(object? sender, EventArgs e)
    {
        // Settings can change from anywhere, so the check runs on the UI thread. Only the empty
        // state depends on AI being on, so a shown message or selection is left as it is.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (message == null && many == null)
            {
                ShowEmpty();
            }
        });
    }

    private void ShowEmpty()
    {
        // Both the toolbar and the page are emptied, whatever the pane held before.
        toolbarHost.Children.Clear();
        page.Children.Clear();

        if (AISettings.IsEnabled)
        {
            // Built once and kept. Its conversation lives in the chat field, so hiding and showing
            // it again keeps the chat.
            chatView ??= new AIChatView(chat, showsNewConversation: false);

            // The view is added to the root only once, and spans all three rows so it covers the
            // toolbar, page and reply area together.
            if (chatView.Parent == null && !root.Children.Contains(chatView))
            {
                Grid.SetRowSpan(chatView, 3);
                root.Children.Add(chatView);
            }

            chatView.Visibility = Visibility.Visible;
            // With AI on, the placeholder below is not built at all.
            return;
        }

        // With AI off, a chat view made earlier is hidden and the placeholder is drawn in its
        // place.
        if (chatView != null)
        {
            chatView.Visibility = Visibility.Collapsed;
        }

        var empty = new StackPanel
        {
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(24, 0, 24, 62),
        };
        var glyph = ObdevelIcons.View(
            ObdevelIcon.Envelope,
            52,
            Ui.Brush(Ui.White(0.45)),
            variant: 1.5);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.Margin = new Thickness(0, 0, 0, 8);
        empty.Children.Add(glyph);
        var title = Ui.Text("No Message Selected", 17, FontWeights.Bold);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        empty.Children.Add(title);
        var hint = Ui.Text("Choose a message to read it here.", 13, foreground: Ui.Secondary);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        empty.Children.Add(hint);

        // A grid with a minimum height of 420 gives the centred stack room to sit in the middle of
        // an otherwise empty page.
        page.Children.Add(new Grid { MinHeight = 420, Children = { empty } });
    }

    private void BuildToolbar()
    {
        using var _ = Look.On(ThemeSurface.Reader);

        toolbarHost.Children.Clear();
        // Without a message or its account the bar stays empty after the Clear above.
        if (message == null || Account is not { } account)
        {
            return;
        }

        // Every button handler uses this local copy, so it acts on the message the bar was built
        // for even if the field changes before the click.
        var current = message;
        // Five columns: primary pill, secondary pill, a star spacer that pushes the rest right,
        // the tools pill (column 3, which WithBack may hide) and the read/more pill.
        var bar = new Grid { ColumnSpacing = 10, VerticalAlignment = VerticalAlignment.Center };
        bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        // ToDictionary throws when two mailboxes share a path, so paths are taken to be unique
        // within an account.
        var roles = MailboxStore.Shared.Mailboxes(account.Id)
            .ToDictionary(m => m.Path, m => m.Role);
        // The message's own folder decides whether the spam button offers Not Junk (move to Inbox)
        // or Report as Spam (move to Junk).
        var inJunk = roles.GetValueOrDefault(current.MailboxPath) == MailboxRole.Junk;

        var primary = Pill(
            Button(b => ObdevelIcons.View(ObdevelIcon.Archive, 18, b, variant: 1.5), "Archive (E)", () => Archive(account, current)),
            Disabled(Button(b => ObdevelIcons.View(ObdevelIcon.Clock, 18, b, variant: 1.5), "Snooze", () => { })),
            Button(b => ObdevelIcons.View(ObdevelIcon.Spam, 18, b, variant: 1.5), inJunk ? "Not Junk" : "Report as Spam", () => Junk(account, current, inJunk)),
            Button(b => ObdevelIcons.View(ObdevelIcon.Trash, 18, b, variant: 1.5), "Delete (Del)", () => Delete(account, current)));
        bar.Children.Add(primary);

        // Wide when the width is not measured yet (0 before the first layout) or when the usable
        // width is at least 456. The 32 is the host's side padding, and 52 more is taken while the
        // back button shows. Example: 600 with back gives 600-32-52 = 516, so wide. 500 with back
        // gives 416, so Move To, Labels and Star go into the More menu.
        var wide = toolbarHost.ActualWidth <= 0 || toolbarHost.ActualWidth - 32 - (ShowsBack ? 52 : 0) >= 456;

        if (wide)
        {
            // The click actions of Move To and Labels do nothing themselves. Their menus come from
            // the flyouts set next.
            var move = Button(b => ObdevelIcons.View(ObdevelIcon.MoveToFolder, 18, b, variant: 1.5), "Move To", () => { });
            move.Flyout = MoveMenu(account, current);
            var labels = Button(b => ObdevelIcons.View(ObdevelIcon.Tag, 18, b, variant: 1.5),
                "Labels", () => { });
            // Factories are passed, so the message and XamlRoot are read when the labels flyout
            // asks for them rather than when the toolbar is built.
            labels.Flyout = MessageMenus.LabelsFlyout(
                () => new[] { current },
                () => XamlRoot);
            // The star button shows the current flag in its label and, through isOn, in accent
            // colour, and sends the opposite flag to the store.
            var secondary = Pill(
                move, labels,
                Button(b => ObdevelIcons.View(ObdevelIcon.Star, 18, b, variant: 1.5),
                    current.IsFlagged ? "Unstar (L)" : "Star (L)",
                    () => Run(() => store.SetFlagged(account, new[] { current }, !current.IsFlagged), done: null),
                    isOn: current.IsFlagged));
            Grid.SetColumn(secondary, 1);
            bar.Children.Add(secondary);
        }

        // The search and translate buttons are built disabled. Keeping them in column 3 lets
        // WithBack find and hide this pill by column.
        var tools = Pill(
            Disabled(Button(b => Stroked(Magnifier, 17, b), "Search Emails from " + SenderName(current), () => { })),
            Disabled(Button(b => TranslateIcon(b), "Translate Conversation", () => { })));
        Grid.SetColumn(tools, 3);
        bar.Children.Add(tools);

        var more = Button(b => Ellipsis(b), "More", () => { });
        // organizeInline mirrors wide. When the secondary pill is left out, the More menu takes
        // over its Move To, Labels and Star items.
        more.Flyout = MoreMenu(account, current, organizeInline: wide);

        // The envelope icon is the same either way. A read message gets the dot badge, and the
        // label and action point to the opposite state.
        var tail = Pill(
            Button(
                b => ObdevelIcons.View(
                    current.IsSeen ? ObdevelIcon.Envelope : ObdevelIcon.Envelope,
                    18,
                    b,
                    current.IsSeen ? ObdevelIconBadge.Dot : ObdevelIconBadge.None,
                    Ui.Brush(MessageList.Background),
                    variant: 1.5),
                current.IsSeen ? "Mark as Unread (U)" : "Mark as Read (U)",
                () =>
                {
                    // The pending timer is cancelled first, so marking a message unread by hand is
                    // not undone when the delayed mark-read fires.
                    markRead?.Cancel();
                    Run(() => store.SetSeen(account, new[] { current }, !current.IsSeen), done: null);
                }),
            more);
        Grid.SetColumn(tail, 4);
        bar.Children.Add(tail);

        // WithBack returns the bar unchanged unless the back button is on.
        toolbarHost.Children.Add(WithBack(bar));
    }

    /// <summary>
    /// Falls back to the address when the display name is null, empty or whitespace.
    /// </summary>
    private static string SenderName(MessageSummary m) =>
        string.IsNullOrWhiteSpace(m.From.Name) ? m.From.Email : m.From.Name;

    // ==== Flyouts ===========================================================

    private MenuFlyout MoveMenu(MailAccount account, MessageSummary current)
    {
        var flyout = new MenuFlyout();
        AddMoveItems(flyout.Items, account, current);
        return flyout;
    }

    /// <summary>
    /// The folder tree under a "Move To" item — pinned as submenus, or listed inline when the
    /// toolbar only has room for one.
    /// </summary>
    private void AddMoveItems(IList<MenuFlyoutItemBase> items, MailAccount account, MessageSummary current)
    {
        // The current folder and folders that cannot be selected are left out, since a move there
        // would mean nothing.
        var mailboxes = MailboxStore.Shared.Mailboxes(account.Id)
            .Where(m => m.IsSelectable && m.Path != current.MailboxPath)
            .ToList();

        // Folders with a role come first, in the order MailboxRoles.SortOrder gives, before any
        // user folder.
        foreach (var pinned in mailboxes
            .Where(m => m.Role != MailboxRole.Other)
            .OrderBy(m => MailboxRoles.SortOrder(m.Role)))
        {
            // The Flagged role folder is titled "Starred", to match the star wording used
            // elsewhere.
            var item = new MenuFlyoutItem { Text = pinned.Role == MailboxRole.Flagged ? "Starred" : pinned.Title };
            // The notice reuses the item's text, so it names the folder the way the menu did.
            item.Click += (_, _) => Move(account, current, pinned.Path, "Moved to " + item.Text);
            items.Add(item);
        }

        // User folders are sorted by their decoded path with a culture-aware, case-insensitive
        // comparer, so the order matches the names the user reads.
        var other = mailboxes
            .Where(m => m.Role == MailboxRole.Other)
            .OrderBy(m => ModifiedUtf7.Decode(m.Path), StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // The separator is added only when user folders follow it.
        if (other.Count > 0)
        {
            items.Add(new MenuFlyoutSeparator());
            foreach (var folder in other)
            {
                // The full decoded path is shown in the menu, while the success notice uses
                // folder.Name.
                var item = new MenuFlyoutItem { Text = ModifiedUtf7.Decode(folder.Path) };
                item.Click += (_, _) => Move(account, current, folder.Path, "Moved to " + folder.Name);
                items.Add(item);
            }
        }
    }

    private MenuFlyout MoreMenu(MailAccount account, MessageSummary current, bool organizeInline)
    {
        var flyout = new MenuFlyout();
        // A table of title and request factory. Each clicked item builds a new compose request and
        // opens it in a compose window.
        foreach (var (title, make) in new (string, Func<ComposeRequest>)[]
        {
            ("Forward", () => new ComposeRequest.Forward(current)),
        })
        {
            var item = new MenuFlyoutItem { Text = title };
            // The factory is copied into a local that the click handler captures.
            var request = make;
            item.Click += (_, _) => ComposeWindow.Show(request());
            flyout.Items.Add(item);
        }

        // Reply and Reply All lead this menu, ahead of Forward.
        var reply = new MenuFlyoutItem { Text = "Reply" };
        reply.Click += (_, _) => ReplyInline(false, current);
        // Inserting at 0 and 1 puts Reply and Reply All ahead of Forward. The finished order is
        // Reply, Reply All, Forward, separator, the optional organise group, then the contact,
        // bookmark, copy and save items.
        flyout.Items.Insert(0, reply);
        var replyAll = new MenuFlyoutItem { Text = "Reply All" };
        replyAll.Click += (_, _) => ReplyInline(true, current);
        flyout.Items.Insert(1, replyAll);

        flyout.Items.Add(new MenuFlyoutSeparator());

        // When the toolbar is narrow the secondary pill is missing, so its three actions and a
        // closing separator are added here.
        if (!organizeInline)
        {
            var move = new MenuFlyoutSubItem { Text = "Move To" };
            AddMoveItems(move.Items, account, current);
            flyout.Items.Add(move);

            flyout.Items.Add(MessageMenus.LabelsSubmenu(new[] { current }, () => XamlRoot));

            var star = new MenuFlyoutItem { Text = current.IsFlagged ? "Unstar" : "Star" };
            // The task is discarded. Run catches its own failures and reports them through Notice.
            star.Click += (_, _) => _ = Run(
                () => store.SetFlagged(account, new[] { current }, !current.IsFlagged), done: null);
            flyout.Items.Add(star);
            flyout.Items.Add(new MenuFlyoutSeparator());
        }

        var contact = new MenuFlyoutItem { Text = "Show in Contacts" };
        contact.Click += (_, _) => ContactsPage.ShowContact(current.From.Email);
        flyout.Items.Add(contact);

        var bookmark = new MenuFlyoutItem
        {
            // Opened fresh — a toggle left over from the last reading mustn't label the
            // old message.
            Text = BookmarkBook.Shared.IsBookmarked(current) ? "Remove Bookmark" : "Bookmark Email",
        };
        bookmark.Click += (_, _) => BookmarkBook.Shared.Toggle(new[] { current });
        // The label is worked out again each time the menu opens. A toggle made while this menu
        // stays built would otherwise leave it stale.
        flyout.Opening += (_, _) => bookmark.Text = BookmarkBook.Shared.IsBookmarked(current)
            ? "Remove Bookmark" : "Bookmark Email";
        flyout.Items.Add(bookmark);

        var copyAddress = new MenuFlyoutItem { Text = "Copy Sender Address" };
        copyAddress.Click += (_, _) =>
        {
            // The address goes onto the clipboard as plain text through a data package.
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(current.From.Email);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        };
        flyout.Items.Add(copyAddress);

        var save = new MenuFlyoutItem { Text = "Save As…" };
        // SaveRaw catches its own exceptions, so awaiting it in this async void handler does not
        // let errors escape.
        save.Click += async (_, _) => await SaveRaw(current);
        flyout.Items.Add(save);

        return flyout;
    }

    // ==== Actions ===========================================================

    private Task Archive(MailAccount account, MessageSummary current)
    {
        var mailboxes = MailboxStore.Shared.Mailboxes(account.Id);
        // Falls back to the All role folder when the account has no Archive role folder. The
        // notice below is raised only when both are missing.
        var target = mailboxes.FirstOrDefault(m => m.Role == MailboxRole.Archive)
            ?? mailboxes.FirstOrDefault(m => m.Role == MailboxRole.All);
        if (target == null)
        {
            Notice?.Invoke(this, ("This account has no Archive folder.", true));
            // A completed task keeps the return type the same for callers when there is nothing to
            // do.
            return Task.CompletedTask;
        }

        return Move(account, current, target.Path, done: "Archived");
    }

    private Task Delete(MailAccount account, MessageSummary current)
    {
        var trash = MailboxStore.Shared.Mailboxes(account.Id)
            .FirstOrDefault(m => m.Role == MailboxRole.Trash);

        // Already inside the Trash, so deleting means forever. Anywhere else, it goes to Trash.
        if (trash == null || trash.Path == current.MailboxPath)
        {
            return Run(() => store.DeleteForever(account, new[] { current }), done: "Deleted");
        }

        return Move(account, current, trash.Path, done: "Moved to Trash");
    }

    private Task Junk(MailAccount account, MessageSummary current, bool inJunk)
    {
        var mailboxes = MailboxStore.Shared.Mailboxes(account.Id);
        // Not Junk sends the message to the Inbox role folder. Report as Spam sends it to the Junk
        // role folder.
        var target = inJunk
            ? mailboxes.FirstOrDefault(m => m.Role == MailboxRole.Inbox)
            : mailboxes.FirstOrDefault(m => m.Role == MailboxRole.Junk);
        if (target == null)
        {
            Notice?.Invoke(this, ("This account has no Junk folder.", true));
            return Task.CompletedTask;
        }

        return Move(account, current, target.Path, done: inJunk ? "Moved to Inbox" : "Moved to Junk");
    }

    private Task Move(MailAccount account, MessageSummary current, string target, string done)
    {
        // The target path also goes in as refreshAfter, so a successful move refreshes the
        // account's mailbox list.
        return Run(() => store.Move(account, new[] { current }, target), done, target);
    }

    /// <summary>
    /// Applies the change to the server and reports it; on failure the mailbox is reloaded
    /// so the view shows it as it is on the server.
    /// </summary>
    private async Task Run(Func<Task> change, string? done, string? refreshAfter = null)
    {
        // The account and mailbox are captured before the change starts, so a failure refreshes
        // the mailbox that was shown when the change began, even if the selection moved since.
        var account = Account;
        var mailbox = this.message?.MailboxPath;
        try
        {
            // The change is started before the notice is raised. The success notice appears at
            // once, without waiting for the server, and a failure notice follows if the await
            // throws. A synchronous throw from change() lands in the same catch.
            var work = change();
            if (done != null)
            {
                Notice?.Invoke(this, (done, false));
            }
            await work;
            // Only a non-null refreshAfter is checked here. Its value is not used, so any non-null
            // string asks for a mailbox list refresh after success.
            if (account != null && refreshAfter != null)
            {
                MailboxStore.Shared.Refresh(account);
            }
        }
        catch (Exception error)
        {
            // An AccountException's message is shown as it is. Any other error gets the generic
            // text.
            Notice?.Invoke(
                this,
                (error is AccountException
                    ? error.Message
                    : "Couldn't change that on the server. It's shown as it is there.",
                true));

            // Both the message list of that mailbox and the account's mailbox list are reloaded,
            // so the view goes back to what the server holds.
            if (account != null && mailbox != null)
            {
                store.Refresh(account, mailbox);
                MailboxStore.Shared.Refresh(account);
            }
        }
    }

    // ==== Save ==============================================================

    private async Task SaveRaw(MessageSummary current)
    {
        // No account means no download is possible, so nothing is shown and no picker opens.
        var account = Account;
        if (account == null)
        {
            return;
        }

        try
        {
            // The raw message is downloaded before the picker opens, so a download failure gives a
            // notice and no dialog.
            var raw = await store.Raw(account, current);
            var picker = new Windows.Storage.Pickers.FileSavePicker
            {
                SuggestedFileName = SafeName(string.IsNullOrWhiteSpace(current.Subject)
                    ? "Message" : current.Subject),
            };
            picker.FileTypeChoices.Add("Email", new List<string> { ".eml" });
            // A desktop WinUI picker has to be tied to a window handle before it is shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, MainWindow.Handle);

            // PickSaveFileAsync gives null when the user cancels, and then nothing is written.
            if (await picker.PickSaveFileAsync() is { } file)
            {
                await Windows.Storage.FileIO.WriteBytesAsync(file, raw);
            }
        }
        catch (Exception error)
        {
            Notice?.Invoke(this, (error is AccountException
                ? error.Message : "Couldn't save the email.", true));
        }
    }

    private static string SafeName(string name)
    {
        // Each character that is invalid in a file name becomes '-', and the ends are trimmed. On
        // Windows "Re: a/b?" becomes "Re- a-b-". An empty name stays empty.
        var safe = string.Concat(name.Select(c =>
            Path.GetInvalidFileNameChars().Contains(c) ? '-' : c)).Trim();
        // Cut at 80 characters. The cut is made after trimming.
        return safe.Length > 80 ? safe[..80] : safe;
    }

    // ==== Page ==============================================================

    /// <summary>
    /// <paramref name="fresh"/> is the one time the thread decides which cards open from its own
    /// contents — the selected message, the unread ones, or all of a short thread. It is decided
    /// once, not on every rebuild, or a later rebuild would close what the reader had opened.
    /// </summary>
    private void BuildPage(bool fresh = false)
    {
        // The whole page is built inside the reader surface scope, like the toolbar.
        using var _ = Look.On(ThemeSurface.Reader);

        // Cleared before the null check, so a call with no message leaves an empty page.
        page.Children.Clear();
        if (message == null)
        {
            return;
        }

        // The toolbar is rebuilt with every page build, so it shows the same state as the cards.
        BuildToolbar();

        var thread = store.Thread(message);
        if (Look.NewestFirst)
        {
            // Reverse changes the thread list in place. Everything below, including separator
            // placement and the initial expansion, uses the reversed order.
            thread.Reverse();
        }

        if (fresh)
        {
            // On a fresh open, these are expanded: the selected message, every unread one, and
            // every message when the thread has two or fewer. Example: in a five-message thread
            // with one unread message and the selected message already read, two cards open.
            foreach (var item in thread.Where(m => KeyOf(m) == KeyOf(message) || !m.IsSeen || thread.Count <= 2))
            {
                expanded.Add(KeyOf(item));
            }
        }

        // The subject width is driven off the header width in the SizeChanged below, leaving
        // room for the trailing badge.
        var header = new Grid { ColumnSpacing = 10 };
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var subject = Ui.Text(
            string.IsNullOrWhiteSpace(message.Subject) ? "(No Subject)" : message.Subject,
            26, FontWeights.Bold, font: Ui.DisplayFont);
        subject.TextWrapping = TextWrapping.WrapWholeWords;
        subject.IsTextSelectionEnabled = true;
        header.Children.Add(subject);
        // Keeps the subject off the count badge: header width minus 46 when there is a badge,
        // never under 80. A 300 wide header gives 254, and a 100 wide one gives 80.
        header.SizeChanged += (_, e) => subject.MaxWidth = Math.Max(80, e.NewSize.Width
            - (thread.Count > 1 ? 46 : 0));
        // The count badge appears only for threads of two or more messages.
        if (thread.Count > 1)
        {
            var number = Ui.Text(
                thread.Count.ToString(CultureInfo.CurrentCulture), 14, FontWeights.SemiBold, Ui.Secondary);
            number.HorizontalAlignment = HorizontalAlignment.Center;
            number.VerticalAlignment = VerticalAlignment.Center;
            var badge = new Border
            {
                MinWidth = 26,
                MinHeight = 24,
                Padding = new Thickness(9, 0, 9, 0),
                CornerRadius = new CornerRadius(12),
                Background = Ui.Brush(Ui.White(0.08)),
                VerticalAlignment = VerticalAlignment.Center,
                Child = number,
            };
            ToolTipService.SetToolTip(badge, $"{thread.Count} messages");
            Grid.SetColumn(badge, 1);
            header.Children.Add(badge);
        }
        page.Children.Add(header);

        var cards = new StackPanel();
        // Separators sit between cards, never before the first one.
        for (var i = 0; i < thread.Count; i++)
        {
            var item = thread[i];
            if (i > 0)
            {
                // A hairline separates the conversation, and spreads out around an expanded
                // card — as AppleMail draws it — so the one it belongs to stands off its
                // neighbours instead of sitting between.
                var neighbour = expanded.Contains(KeyOf(item)) || expanded.Contains(KeyOf(thread[i - 1]));
                // 18 above and below when either card next to the line is expanded, 4 when both
                // are collapsed.
                var spacing = neighbour ? 18 : 4;
                cards.Children.Add(new Rectangle
                {
                    Height = 1,
                    Fill = Ui.Brush(Separator),
                    Opacity = 0.6,
                    Margin = new Thickness(0, spacing, 0, spacing),
                });
            }
            // A single-message thread is drawn as one open card that ignores the expanded set and
            // cannot be collapsed.
            cards.Children.Add(Card(item, isStandalone: thread.Count == 1));
        }

        // A sent reply that has arrived in the thread is shown from the mailbox from now on.
        var arrived = thread.Select(m => m.MessageId).Where(id => id != null).ToHashSet();
        // SentReplies is shared by every reply box. Removing matched entries here means each sent
        // reply is drawn only until its real message comes in from the mailbox.
        ReplyBox.SentReplies.RemoveAll(r => arrived.Contains(r.MessageId));
        foreach (var sent in ReplyBox.SentReplies)
        {
            // Only replies for this account and thread are shown. Others stay in the log for their
            // own threads.
            if (sent.AccountId != message.AccountId || sent.ThreadKey != message.ThreadKey)
            {
                continue;
            }

            cards.Children.Add(new Rectangle
            {
                Height = 1,
                Fill = Ui.Brush(Separator),
                Opacity = 0.6,
                Margin = new Thickness(0, 18, 0, 18),
            });
            // Sent cards follow the mailbox messages, each after an 18-spaced separator, in the
            // log's own order whether or not newest-first is set.
            cards.Children.Add(SentCard(sent));
        }
        page.Children.Add(cards);

        // The reply box answers the newest message of the thread.
        replyBox.SetMessage(thread.MaxBy(m => m.Date) ?? message);
        replyHost.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A message the user sent themselves — drawn from the reply box's own log rather than from
    /// the mailbox. It carries the time the message went, or that it's still waiting in the
    /// outbox.
    /// </summary>
    private static FrameworkElement SentCard(Compose.SentReply reply)
    {
        var grid = new Grid { ColumnSpacing = 14, Padding = new Thickness(0, 10, 0, 10) };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

        // An empty name is passed, so the avatar is made from the address alone.
        var avatar = MessageList.Picture("", reply.SenderEmail, 32);
        avatar.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(avatar);

        var body = new StackPanel { Spacing = 5 };
        var head = new Grid();
        head.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        head.Children.Add(Ui.Text(reply.SenderEmail, 15, FontWeights.SemiBold));
        // "Sending…" while the outbox still holds an item with this reply's id. Otherwise the send
        // time is shown. This is checked only when the card is built.
        var stamp = Ui.Text(
            Outbox.Shared.Items.Any(i => i.Id == reply.OutboxId)
                ? "Sending…" : MessageList.ShortDate(reply.Date.LocalDateTime),
            13, foreground: Ui.Secondary);
        Grid.SetColumn(stamp, 1);
        head.Children.Add(stamp);
        body.Children.Add(head);

        // The reply's text is shown as plain selectable text. It is never loaded into the HTML
        // view.
        var text = Ui.Text(reply.Text, 14);
        text.TextWrapping = TextWrapping.WrapWholeWords;
        text.IsTextSelectionEnabled = true;
        text.Margin = new Thickness(0, 6, 0, 0);
        body.Children.Add(text);

        Grid.SetColumn(body, 1);
        grid.Children.Add(body);
        return grid;
    }

    /// <summary>Replies to the named message, or to the thread's last one when none is named.</summary>
    public void ReplyInline(bool all, MessageSummary? target = null)
    {
        // Does nothing with no message shown.
        if (message == null)
        {
            return;
        }
        if (ReplyPlacement.OpensWindow)
        {
            // The window path falls back from the named target to the last message in the store's
            // thread order, then to the shown message.
            var last = target ?? store.Thread(message).LastOrDefault() ?? message;
            ComposeWindow.Show(new ComposeRequest.Reply(last, all));
            return;
        }

        // Inline, the reply box gets the target as given and handles a null target itself.
        replyBox.Open(all, target);
        // Queued at low priority for the same reason as after a send: the box's new height has to
        // be laid out first.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
            () => scroll.ChangeView(null, scroll.ScrollableHeight, null));
    }

    /// <summary>
    /// A thread is a stack of conversation cards — every email is one, and an expanded one
    /// answers to a click the same as a collapsed one.
    /// </summary>
    private FrameworkElement Card(MessageSummary item, bool isStandalone)
    {
        // A standalone card is always open. Otherwise the expanded set decides.
        var isExpanded = isStandalone || expanded.Contains(KeyOf(item));
        var card = new StackPanel();

        var header = Header(item, isExpanded);
        if (isExpanded)
        {
            card.Children.Add(header);
            var content = new StackPanel { Spacing = 12, Margin = new Thickness(0, 12, 0, 0) };
            card.Children.Add(content);
            // Started without waiting. The spinner and later the body fill the content panel when
            // the load ends. Each rebuild starts a new load for each expanded card.
            _ = LoadBody(item, content);
        }
        else
        {
            // Full width, so the hover follows the pointer along the whole row instead of
            // just under the text.
            var highlight = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10),
                Margin = new Thickness(-10, 0, -10, 0),
                Child = header,
                Background = Ui.Brush(Colors.Transparent),
            };
            highlight.PointerEntered += (_, _) => highlight.Background = Ui.Brush(Ui.White(0.045));
            highlight.PointerExited += (_, _) => highlight.Background = Ui.Brush(Colors.Transparent);
            card.Children.Add(highlight);
        }

        if (!isStandalone)
        {
            // Remove returns false when the key was absent, and then it is added. That way one tap
            // toggles the card.
            header.Tapped += (_, _) =>
            {
                if (!expanded.Remove(KeyOf(item)))
                {
                    expanded.Add(KeyOf(item));
                }
                // The offset is kept across the rebuild and put back without animation, so
                // toggling a card does not jump the reader to the top.
                var kept = scroll.VerticalOffset;
                BuildPage();
                scroll.ChangeView(null, kept, null, disableAnimation: true);
            };
            // The tooltip names what a tap will do from the current state.
            ToolTipService.SetToolTip(header, isExpanded ? "Collapse" : "Expand");
        }

        return card;
    }

    /// <summary>
    /// The whole header answers a click, toggling the conversation card between its collapsed and
    /// expanded state.
    /// </summary>
    private static FrameworkElement Header(MessageSummary item, bool isExpanded)
    {
        // A transparent background makes the whole grid, gaps included, take pointer input. A null
        // background would let taps between the texts fall through.
        var header = new Grid { ColumnSpacing = 14, Background = Ui.Brush(Colors.Transparent) };
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

        // Open cards get a 40 avatar, collapsed ones 32.
        var avatar = MessageList.Picture(item.From.Name, item.From.Email, isExpanded ? 40 : 32);
        avatar.VerticalAlignment = VerticalAlignment.Top;
        header.Children.Add(avatar);

        var body = new StackPanel { Spacing = 5 };
        Grid.SetColumn(body, 1);
        header.Children.Add(body);

        // Name/address on the left, star and stamp to the right, clipped instead of wrapped
        // when the panel is tight. The address only shows in the expanded header.
        var names = new Grid { ColumnSpacing = 8 };
        names.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        names.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        names.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var name = Ui.Text(string.IsNullOrWhiteSpace(item.From.Name) ? item.From.Email : item.From.Name,
            15, FontWeights.SemiBold);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.VerticalAlignment = VerticalAlignment.Center;
        names.Children.Add(name);

        // The address is shown as its own chip only when there is a display name. Without one, the
        // name column already shows the address.
        if (isExpanded && !string.IsNullOrWhiteSpace(item.From.Name))
        {
            var address = Ui.Text(item.From.Email, 13, foreground: Ui.Secondary);
            address.TextTrimming = TextTrimming.CharacterEllipsis;
            address.VerticalAlignment = VerticalAlignment.Center;
            // An address is one token that no word breaking can split, so it is trimmed
            // rather than left to push the header out.
            var frame = new Border
            {
                Height = 24,
                Padding = new Thickness(10, 0, 10, 0),
                CornerRadius = new CornerRadius(12),
                Background = Ui.Brush(Ui.White(0.05)),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Child = address,
            };
            Grid.SetColumn(frame, 1);
            names.Children.Add(frame);
        }

        var tail = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (item.IsFlagged)
        {
            var icon = ObdevelIcons.View(
                ObdevelIcon.Star,
                15,
                Ui.Brush(StarColor),
                variant: 1.5);
            // A swatch of 15 wants the 24-unit star filled to keep reading like one.
            if (icon is Viewbox { Child: Canvas row }
                && row.Children.OfType<Microsoft.UI.Xaml.Shapes.Path>().FirstOrDefault()
                    is { } line)
            {
                line.Fill = Ui.Brush(StarColor);
            }

            ToolTipService.SetToolTip(icon, "Starred");
            tail.Children.Add(icon);
        }
        // Collapsed cards always use the short date. Open cards start with the long one, and the
        // handler below may switch it.
        var date = Ui.Text(isExpanded ? LongDate(item.Date.LocalDateTime) : MessageList.ShortDate(item.Date.LocalDateTime), 13, foreground: Ui.Secondary);
        tail.Children.Add(date);
        if (isExpanded)
        {
            // The long form next to the name, the short one when the pane has run out of
            // room for it.
            names.SizeChanged += (_, args) => date.Text = args.NewSize.Width >= 520
                ? LongDate(item.Date.LocalDateTime) : MessageList.ShortDate(item.Date.LocalDateTime);
        }
        Grid.SetColumn(tail, 2);
        names.Children.Add(tail);

        body.Children.Add(names);

        if (isExpanded)
        {
            // Only addresses are listed, joined with commas. An empty To list shows a dash, and a
            // long list is trimmed with an ellipsis.
            var recipients = item.To.Count == 0
                ? "—" : string.Join(", ", item.To.Select(t => t.Email));
            var to = Ui.Text("To: " + recipients, 13, foreground: Ui.Secondary);
            to.TextTrimming = TextTrimming.CharacterEllipsis;
            to.TextWrapping = TextWrapping.NoWrap;
            body.Children.Add(to);
        }
        else
        {
            // Collapsed cards show the one-line snippet in place of the recipients.
            var snippet = Ui.Text(item.Snippet, 13, foreground: Ui.Secondary);
            snippet.TextTrimming = TextTrimming.CharacterEllipsis;
            snippet.TextWrapping = TextWrapping.NoWrap;
            body.Children.Add(snippet);
        }
        return header;
    }

    private static string LongDate(DateTime date)
    {
        var culture = CultureInfo.CurrentCulture;
        // Month first unless the culture's month-day pattern begins with 'd'. en-US ("MMMM d")
        // gives the "ddd, MMM d, yyyy" form, and en-GB ("dd MMMM") gives "ddd, d MMM yyyy". The
        // culture's short time pattern follows "at".
        var monthFirst = !culture.DateTimeFormat.MonthDayPattern.StartsWith('d');
        return date.ToString(
                   monthFirst ? "ddd, MMM d, yyyy" : "ddd, d MMM yyyy", culture)
            + " at " + date.ToString(culture.DateTimeFormat.ShortTimePattern, culture);
    }

    private async Task LoadBody(MessageSummary item, StackPanel body)
    {
        var spinner = new ProgressRing
        {
            Width = 20,
            Height = 20,
            IsActive = true,
            Margin = new Thickness(0, 30, 0, 30),
            Foreground = Ui.Brush(Ui.White(0.5)),
        };
        // The spinner holds the card's place until the body or an error replaces it.
        body.Children.Add(spinner);

        if (AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == item.AccountId) is not { } account)
        {
            return;
        }

        MimeMessage parsed;
        MailHtml.Page pageHtml;
        try
        {
            var raw = await store.Raw(account, item);
            (parsed, pageHtml) = await Task.Run(() =>
            {
                var mail = MimeMessage.Parse(raw);
                return (mail, MailHtml.Make(mail));
            });
        }
        catch (Exception error)
        {
            // On failure the spinner makes way for a message and a Try Again button. The retry
            // clears the panel and runs this method again into the same panel.
            body.Children.Clear();
            // An AccountException's own message is shown. Any other failure reads as a download
            // failure.
            var failed = Ui.Text(error is AccountException
                ? error.Message : "Couldn't download this email.",
                13,
                foreground: Ui.Secondary);
            failed.TextWrapping = TextWrapping.WrapWholeWords;
            body.Children.Add(failed);
            var retry = CapsuleButton(null, "Try Again", () =>
            {
                body.Children.Clear();
                _ = LoadBody(item, body);
            });
            retry.HorizontalAlignment = HorizontalAlignment.Left;
            body.Children.Add(retry);
            return;
        }

        body.Children.Clear();
        // Remote images are allowed up front only when the preference to always load them is set.
        ShowBody(
            item,
            parsed,
            pageHtml,
            body,
            allowsRemote: Preferences.AlwaysLoadsImages);
    }

    private void ShowBody(
        MessageSummary item,
        MimeMessage parsed,
        MailHtml.Page pageHtml,
        StackPanel body,
        bool allowsRemote)
    {
        using var _ = Look.On(ThemeSurface.Reader);
        // The same panel is rebuilt by loadImages, so it is cleared first. That reload reuses the
        // parsed message and HTML and downloads nothing.
        body.Children.Clear();

        // Below the info row and above the body, hidden until a summary is asked for or cached.
        var summaryHost = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            IsTabStop = false,
            Visibility = Visibility.Collapsed,
        };
        // A new summarizer for each body build. Summary state does not outlive a rebuild apart
        // from what SummaryStore caches.
        var summarizer = new MessageSummarizer();
        var text = ComposeWindow.Readable(ComposeWindow.TextOf(parsed));
        // Saved only when the stream is complete, the trimmed text is not empty and it differs
        // from the cached value, so repeated Changed events do not write the same summary again.
        summarizer.Changed += (_, _) =>
        {
            // Once the stream has ended, the finished summary is cached under the message.
            if (summarizer.State is MessageSummarizer.SummaryState.Summary summary
                && summary.IsComplete
                && summary.Text.Trim() is { Length: > 0 } trimmed
                && SummaryStore.Get(item) != trimmed)
            {
                SummaryStore.Set(item, trimmed);
            }
        };
        // The summary box is created once for each summaryHost. Later calls only make it visible.
        // Its retry callback shows it and summarizes again.
        void ShowSummary()
        {
            if (summaryHost.Content == null)
            {
                summaryHost.Content = new AISummaryBox(summarizer, () =>
                    {
                        ShowSummary();
                        summarizer.Summarize(item.Subject, SenderName(item), text);
                    });
            }
            summaryHost.Visibility = Visibility.Visible;
        }

        // Summarizing is offered only with AI on and with readable text left after trimming.
        var hasText = AISettings.IsEnabled && text.Trim().Length > 0;
        var cached = AISettings.IsEnabled ? SummaryStore.Get(item) : null;
        // The Summarize button appears only when no cached summary exists. A cached one is shown
        // at once below. loadImages rebuilds this body with remote content allowed.
        body.Children.Add(InfoRow(item, parsed, pageHtml, allowsRemote,
            loadImages: () => ShowBody(item, parsed, pageHtml, body, allowsRemote: true),
            summarize: hasText && cached == null
                ? () => { ShowSummary(); summarizer.Summarize(item.Subject, SenderName(item), text); }
                : null));
        body.Children.Add(summaryHost);

        if (cached != null)
        {
            summarizer.Show(cached);
            ShowSummary();
        }

        // Only attachments not marked inline get chips. Inline parts are left to the HTML view.
        var files = parsed.Attachments.Where(a => !a.IsInline).ToList();
        if (files.Count > 0)
        {
            body.Children.Add(Attachments(files));
        }

        // The scroll viewer is handed to the body view.
        var view = new MailBodyView(pageHtml.Html, allowsRemote, scroll);

        // NeedsCard wraps the body in a white, rounded, padded card. Otherwise it sits straight on
        // the pane's background.
        if (pageHtml.NeedsCard)
        {
            body.Children.Add(new Border
            {
                Padding = new Thickness(SideMargin),
                CornerRadius = new CornerRadius(12),
                Background = Ui.Brush(Colors.White),
                Child = view,
            });
        }
        else
        {
            body.Children.Add(view);
        }

        if (pageHtml.HidesQuotes)
        {
            // Out in the page's grey, under its own right, as Gmail's ellipsis sits below what
            // it hides — not on the card its content lives on.
            var glyph = Ellipsis(Ui.Brush(Ui.Secondary));
            var toggle = new Border
            {
                Width = 34,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                Child = glyph,
                Margin = new Thickness(0, -8, 0, 0),
            };
            // The toggle state lives in this closure, one per body build, so a rebuild starts with
            // quotes hidden again.
            var shows = false;
            var button = new PlainButton(clickable: false)
            {
                Content = toggle,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            button.Draw = (hovering, _, _) =>
                toggle.Background = Ui.Brush(Ui.White(hovering ? 0.12 : 0.07));
            button.Click += (_, _) =>
            {
                shows = !shows;
                // Showing quotes removes that exact style element from the HTML and loads the
                // rest. Hiding loads the original HTML again. If the HTML does not hold that exact
                // text, the Replace changes nothing.
                view.SetHtml(shows
                    ? pageHtml.Html.Replace(
                        "<style id=\"obdevel-hide-quotes\">.gmail_quote, .gmail_quote_container, blockquote[type=\"cite\"], .yahoo_quoted, #appendonsend ~ *, #divRplyFwdMsg, #divRplyFwdMsg ~ *, .obdevel-history { display: none !important; }</style>",
                        "")
                    : pageHtml.Html);
                ToolTipService.SetToolTip(button, shows ? "Hide Quoted Text" : "Show Quoted Text");
            };
            // The tooltip starts as "Show Quoted Text" and flips on each click.
            ToolTipService.SetToolTip(button, "Show Quoted Text");
            AutomationProperties.SetName(button, "Show Quoted Text");
            body.Children.Add(button);
        }
    }

    // ==== Remote content and tracking =======================================

    /// <summary>
    /// One muted line plus the actions for it.
    /// </summary>
    private FrameworkElement InfoRow(
        MessageSummary item,
        MimeMessage parsed,
        MailHtml.Page pageHtml,
        bool allowsRemote,
        Action loadImages,
        Action? summarize = null)
    {
        var row = new StackPanel();
        row.Children.Add(new Rectangle { Height = 1, Fill = Ui.Brush(Separator), Opacity = 0.7 });

        var line = new Grid { ColumnSpacing = 10, Padding = new Thickness(0, 6, 0, 6) };
        line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var tint = Ui.Brush(Ui.Secondary);
        // Status priority: remote images loaded, then blocked trackers, then remote images hidden,
        // then nothing found. Example: 3 trackers with remote images not allowed reads "3 trackers
        // blocked". Once images are allowed, the same message reads "Remote images loaded".
        var (status, label) = allowsRemote && pageHtml.HasRemoteContent
            ? (ObdevelIcons.View(ObdevelIcon.Image, 17, tint, variant: 1.5), "Remote images loaded")
            : pageHtml.Trackers > 0
            ? (ObdevelIcons.View(ObdevelIcon.TrackerBlocked, 17, tint, variant: 1.5),
               pageHtml.Trackers == 1 ? "1 tracker blocked" : $"{pageHtml.Trackers} trackers blocked")
            : pageHtml.HasRemoteContent
                ? (ObdevelIcons.View(ObdevelIcon.ImageHidden, 17, tint, variant: 1.5), "Remote images hidden")
                : (Stroked(ShieldCheck, 15, tint), "No trackers found");
        var statusRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { status, Ui.Text(label, 13, foreground: Ui.Secondary) },
        };
        line.Children.Add(statusRow);

        // Load Images is offered only when there is remote content and it is still blocked.
        if (pageHtml.HasRemoteContent && !allowsRemote)
        {
            var button = CapsuleButton(
                b => ObdevelIcons.View(ObdevelIcon.ImageDownload, 17, b, variant: 1.5), "Load Images", loadImages);
            ToolTipService.SetToolTip(
                button, "Show this email's images as the sender intended. The sender may see that you opened it.");
            Grid.SetColumn(button, 1);
            line.Children.Add(button);
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // A message in a Drafts role folder gets Edit Draft and no reply buttons.
        if (MailboxStore.Shared.Mailboxes(item.AccountId)
            .FirstOrDefault(m => m.Path == item.MailboxPath)?.Role == MailboxRole.Drafts)
        {
            // A draft already holds its words, so replying means nothing here —
            // finishing it is what there is to do.
            actions.Children.Add(CapsuleButton(
                b => ObdevelIcons.View(
                    ObdevelIcon.Compose,
                    16,
                    b,
                    variant: 1.5),
                "Edit Draft",
                () => ComposeWindow.Show(new ComposeRequest.EditDraft(item))));
        }
        else if (store.Thread(item).Count > 1)
        {
            // Only inside a conversation; a single message's row leaves both out.
            actions.Children.Add(CapsuleButton(
                b => ObdevelIcons.View(
                    ObdevelIcon.Reply,
                    16,
                    b,
                    variant: 1.5),
                "Reply",
                () => ReplyInline(false, item)));
            // Reply All appears when To and Cc together hold more than one address. One To and one
            // Cc gives 2, so it shows. One To alone gives 1, so it is left out.
            if (item.To.Count + parsed.Cc.Count > 1)
            {
                actions.Children.Add(CapsuleButton(
                    b => Stroked(
                        "M14,9 L9,4 L4,9 M9,4 L9,13 C9,16 11,18 14,18 L20,18 M18,9 L13,4",
                        16,
                        b),
                    "Reply All",
                    () => ReplyInline(true, item)));
            }
        }

        if (summarize != null)
        {
            // Declared first so the click lambda can refer to the button. It hides itself, so a
            // summary cannot be started twice from the same row.
            PlainButton? summarizeButton = null;
            summarizeButton = CapsuleButton(b => Stroked(Sparkles, 16, b), "Summarize", () =>
            {
                summarizeButton!.Visibility = Visibility.Collapsed;
                summarize();
            });
            actions.Children.Add(summarizeButton);
        }

        // Added only when the parsed message has an unsubscribe link.
        if (parsed.Unsubscribe is { } unsubscribe)
        {
            actions.Children.Add(CapsuleButton(
                b => ObdevelIcons.View(ObdevelIcon.Envelope, 17, b, ObdevelIconBadge.Minus, Ui.Brush(MessageList.Background), variant: 1.5), "Unsubscribe",
                () => _ = ConfirmUnsubscribe(item, unsubscribe)));
        }
        Grid.SetColumn(actions, 3);
        line.Children.Add(actions);

        row.Children.Add(line);
        row.Children.Add(new Rectangle { Height = 1, Fill = Ui.Brush(Separator), Opacity = 0.7 });
        return row;
    }

    private async Task ConfirmUnsubscribe(MessageSummary item, string link)
    {
        // XamlRoot has to be set for a ContentDialog to show in WinUI. The theme follows the look
        // setting.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Unsubscribe from " + SenderName(item) + "?",
            Content = "You'll stop getting these emails. Some senders take a few days to process it.",
            PrimaryButtonText = "Unsubscribe",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Look.ElementTheme,
        };
        // Cancel or dismissing the dialog ends here without opening anything.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Only an absolute URI is opened, with the system's default handler for its scheme.
        // Anything else is skipped without a notice.
        if (Uri.TryCreate(link, UriKind.Absolute, out var uri))
        {
            await Windows.System.Launcher.LaunchUriAsync(uri);
        }
    }

    private FrameworkElement Attachments(List<MimeAttachment> files)
    {
        var group = new StackPanel { Spacing = 8 };
        // "1 Attachment" when there is a single file, otherwise the count and the plural.
        group.Children.Add(Ui.Text(
            files.Count == 1 ? "1 Attachment" : $"{files.Count} Attachments",
            12,
            FontWeights.SemiBold,
            Ui.Secondary));
        var wrap = new WrapPanel { Spacing = 8 };
        foreach (var file in files)
        {
            wrap.Children.Add(AttachmentChip(file));
        }
        group.Children.Add(wrap);
        return group;
    }

    private FrameworkElement AttachmentChip(MimeAttachment file)
    {
        var chip = new Grid
        {
            ColumnSpacing = 8,
            Padding = new Thickness(10, 7, 10, 7),
            CornerRadius = new CornerRadius(10),
            BorderBrush = Ui.Brush(Ui.White(0.10)),
            BorderThickness = new Thickness(1),
        };
        chip.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        chip.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        chip.Children.Add(FileIcon(file));

        var text = new StackPanel { Spacing = 1, MaxWidth = 180, VerticalAlignment = VerticalAlignment.Center };
        var name = Ui.Text(file.Filename, 12, FontWeights.Medium);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(name);
        // Size comes from the bytes already in memory, passed through FileSize.
        text.Children.Add(Ui.Text(FileSize(file.Data.Length), 11, foreground: Ui.Secondary));
        Grid.SetColumn(text, 1);
        chip.Children.Add(text);

        var button = new PlainButton(clickable: false)
        {
            Content = chip,
            Draw = (hovering, _, _) =>
                chip.Background = Ui.Brush(Ui.White(hovering ? 0.07 : 0.03)),
        };
        // A left click opens the file. The context menu below adds Open and Save As.
        button.Click += async (_, _) => await OpenFile(file);

        // Open and Save As as the chip's context menu.
        var menu = new MenuFlyout();
        var open = new MenuFlyoutItem { Text = "Open" };
        open.Click += async (_, _) => await OpenFile(file);
        var saveAs = new MenuFlyoutItem { Text = "Save As…" };
        saveAs.Click += async (_, _) => await SaveFile(file);
        menu.Items.Add(open);
        menu.Items.Add(saveAs);
        button.ContextFlyout = menu;

        ToolTipService.SetToolTip(button, file.Filename);
        AutomationProperties.SetName(button, file.Filename);
        return button;
    }

    /// <summary>
    /// A small document in the mail client's idiom — a white sheet with its corner turned
    /// down, and the file's own type short on the page when it names one: the colour as well
    /// as the word, since nobody scans an icon out of a chip's corner to find out what is
    /// inside it.
    /// </summary>
    private static FrameworkElement FileIcon(MimeAttachment file)
    {
        // The last extension, without its dot and in upper case: "report.final.pdf" gives "PDF". A
        // name without an extension gives an empty string.
        var extension = Path.GetExtension(file.Filename).TrimStart('.').ToUpperInvariant();
        // Colours for known document, sheet, slide and archive types. Anything else is teal when
        // the MIME type starts with "image/" and grey otherwise.
        var tone = extension switch
        {
            "PDF" => Windows.UI.Color.FromArgb(255, 229, 62, 62),
            "DOC" or "DOCX" => Windows.UI.Color.FromArgb(255, 43, 108, 216),
            "XLS" or "XLSX" or "CSV" => Windows.UI.Color.FromArgb(255, 31, 157, 85),
            "PPT" or "PPTX" => Windows.UI.Color.FromArgb(255, 224, 108, 31),
            "ZIP" or "RAR" or "7Z" => Windows.UI.Color.FromArgb(255, 142, 142, 147),
            _ => file.MimeType.StartsWith("image/", StringComparison.Ordinal)
                ? Windows.UI.Color.FromArgb(255, 48, 176, 199)
                : Windows.UI.Color.FromArgb(255, 142, 142, 147),
        };

        var sheet = new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = Ui.Geometry("M5,2 L15,2 L21,8 L21,26 C21,27.1 20.1,28 19,28 L5,28 C3.9,28 3,27.1 3,26 L3,4 C3,2.9 3.9,2 5,2 Z"),
            Fill = Ui.Brush(Colors.White)
        };
        var fold = new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = Ui.Geometry("M15,2 L15,7 C15,7.6 15.4,8 16,8 L21,8 Z"),
            Fill = Ui.Brush(Windows.UI.Color.FromArgb(255, 208, 208, 212))
        };
        // The sheet is drawn on a 24 by 30 canvas that the Viewbox scales into the 28 by 28 icon.
        var canvas = new Canvas
        {
            Width = 24,
            Height = 30,
            Children = { sheet, fold }
        };
        var icon = new Grid
        {
            Width = 28,
            Height = 28,
            Children = { new Viewbox { Child = canvas } }
        };
        var label = extension.Length;
        // The sticker is added only for extensions of one to four characters. "JPEG" gets one,
        // while "PAGES" and files without an extension get a blank sheet.
        if (label > 0 && label <= 4)
        {
            var sticker = new Border
            {
                CornerRadius = new CornerRadius(2),
                Background = Ui.Brush(tone),
                Padding = new Thickness(2, 0, 2, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 5),
                Child = new TextBlock
                {
                    Text = extension,
                    FontSize = 6.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = Ui.Brush(Colors.White),
                    FontFamily = Ui.TextFont,
                    // Kept at its own size; text scaling would overflow the sticker.
                    IsTextScaleFactorEnabled = false,
                },
            };
            icon.Children.Add(sticker);
        }

        icon.VerticalAlignment = VerticalAlignment.Center;
        return icon;
    }

    private static string FileSize(long bytes)
    {
        // Decimal steps of 1000, not 1024, capped at GB.
        string[] units = { "bytes", "KB", "MB", "GB" };
        var size = (double)bytes;
        var unit = 0;
        // Example: 1536 gives 1.536, shown as "1.5 KB". 15360 gives "15 KB". 999 stays "999
        // bytes". A size past the GB range stays in GB, so 5,000,000,000,000 gives "5000 GB".
        while (size >= 1000 && unit < units.Length - 1)
        {
            size /= 1000;
            unit++;
        }

        // One decimal below 10, whole numbers from 10 up, with the current culture's separator.
        return unit == 0
            ? $"{bytes} bytes"
            : size.ToString(size < 10 ? "0.#" : "0", CultureInfo.CurrentCulture) + " " + units[unit];
    }

    private async Task OpenFile(MimeAttachment file)
    {
        try
        {
            // Each open gets its own folder named with 8 hex characters of a new GUID, so two
            // attachments with the same name never overwrite each other.
            var folder = Path.Combine(Path.GetTempPath(), "Obdevel.email", Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(folder);
            // SafeName cleans the file name and cuts it at 80 characters before it is written.
            var path = Path.Combine(folder, SafeName(file.Filename));
            await File.WriteAllBytesAsync(path, file.Data);

            // Flat as it is; the folder carries the disambiguation the name suffix would have.
            var item = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            // LaunchFileAsync returns false when no app takes the file, which gets its own notice.
            // Any exception along the way gets the generic one.
            var opened = await Windows.System.Launcher.LaunchFileAsync(
                item, new Windows.System.LauncherOptions { DisplayApplicationPicker = false });
            if (!opened)
            {
                Notice?.Invoke(this, ($"No app on this PC opens {file.Filename}.", true));
            }
        }
        catch (Exception)
        {
            Notice?.Invoke(this, ($"Couldn't open {file.Filename}.", true));
        }
    }

    private async Task SaveFile(MimeAttachment file)
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FileSavePicker
            {
                SuggestedFileName = Path.GetFileNameWithoutExtension(SafeName(file.Filename)),
            };
            var extension = Path.GetExtension(file.Filename);
            // "report.pdf" offers "PDF file" with ".pdf". A name with no extension, or one that
            // ends in a bare dot, offers "File" with ".bin".
            picker.FileTypeChoices.Add(
                extension.Length > 1 ? extension.TrimStart('.').ToUpperInvariant() + " file" : "File",
                new List<string> { extension.Length > 1 ? extension : ".bin" });
            // Like the .eml save, the picker has to be tied to the main window handle before it
            // opens.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, MainWindow.Handle);

            if (await picker.PickSaveFileAsync() is { } destination)
            {
                await Windows.Storage.FileIO.WriteBytesAsync(destination, file.Data);
            }
        }
        catch (Exception)
        {
            Notice?.Invoke(this, ("Couldn't save " + file.Filename + ".", true));
        }
    }

    // ==== Shared chrome =====================================================

    /// <summary>
    /// One material panel behind a row of icon buttons — as AppleMail does it.
    /// </summary>
    internal static Border Pill(params UIElement[] buttons)
    {
        // Buttons sit 2 apart inside a rounded, faintly tinted panel.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var button in buttons)
        {
            row.Children.Add(button);
        }
        return new Border
        {
            Padding = new Thickness(3),
            CornerRadius = new CornerRadius(20),
            Background = Ui.Brush(Ui.White(0.06)),
            BorderBrush = Ui.Brush(Ui.White(0.08)),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = row,
        };
    }

    /// <summary>
    /// An icon button: a glyph on a hover circle. The glyph turns the accent colour in place
    /// rather than getting a filled swatch behind it when <paramref name="isOn"/> is set.
    /// </summary>
    internal static PlainButton Button(Func<Microsoft.UI.Xaml.Media.Brush, FrameworkElement> icon, string help, Action action, bool isOn = false)
    {
        // The 34 circle with radius 17 makes the hover disc round.
        var circle = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(17) };
        // PlainButton passes three flags to Draw. Here only hovering and enabled are used, and a
        // disabled button never shows the hover disc.
        var button = new PlainButton(clickable: false)
        {
            Content = circle,
            Draw = (hovering, _, enabled) =>
            {
                circle.Background = Ui.Brush(hovering && enabled ? Ui.White(0.08) : Colors.Transparent);
                // The glyph is built again from the factory on every draw, with the accent brush
                // when isOn and a 75% white brush otherwise.
                var glyph = icon(Ui.Brush(isOn ? Ui.Accent : Ui.White(0.75)));
                glyph.HorizontalAlignment = HorizontalAlignment.Center;
                glyph.VerticalAlignment = VerticalAlignment.Center;
                circle.Child = glyph;
            },
        };
        button.Click += (_, _) => action();
        // The help text is both the tooltip and the automation name, so screen readers hear the
        // same label, shortcut hint included.
        ToolTipService.SetToolTip(button, help);
        AutomationProperties.SetName(button, help);
        return button;
    }

    private static PlainButton Disabled(PlainButton button)
    {
        // The dim is set by hand, since the Draw callback in Button changes only the hover disc.
        button.IsEnabled = false;
        button.Opacity = 0.4;
        return button;
    }

    private static PlainButton CapsuleButton(Func<Microsoft.UI.Xaml.Media.Brush, FrameworkElement>? icon, string title, Action action)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The icon is optional. Try Again passes null and gets a text-only capsule.
        if (icon != null)
        {
            var glyph = icon(Ui.Brush(Ui.Secondary));
            glyph.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(glyph);
        }
        var text = Ui.Text(title, 13, FontWeights.Medium, Ui.Secondary);
        text.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(text);
        var capsule = new Border
        {
            Height = 32,
            Padding = new Thickness(14, 0, 14, 0),
            CornerRadius = new CornerRadius(16),
            Child = row,
        };
        var button = new PlainButton(clickable: false)
        {
            Content = capsule,
            VerticalAlignment = VerticalAlignment.Center,
            Draw = (hovering, _, _) =>
                capsule.Background = Ui.Brush(Ui.White(hovering ? 0.07 : 0.04)),
        };
        button.Click += (_, _) => action();
        // No tooltip is set. The title is the automation name.
        AutomationProperties.SetName(button, title);
        return button;
    }

    /// <summary>
    /// A stroked glyph, as written for a 24-unit grid.
    /// </summary>
    private static FrameworkElement Stroked(string data, double size, Microsoft.UI.Xaml.Media.Brush brush) =>
        new Viewbox
        {
            Width = size,
            Height = size,
            Child = new Canvas
            {
                Width = 24,
                Height = 24,
                Children =
                {
                    new Microsoft.UI.Xaml.Shapes.Path
                    {
                        // Strokes use round caps and joins at width 1.7 on the 24-unit canvas, and
                        // the Viewbox scales that with the glyph.
                        Data = Ui.Geometry(data),
                        Stroke = brush,
                        StrokeThickness = 1.7,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                        StrokeLineJoin = PenLineJoin.Round,
                    },
                },
            },
        };

    /// <summary>Three dots in one colour.</summary>
    private static FrameworkElement Ellipsis(Microsoft.UI.Xaml.Media.Brush brush)
    {
        // Three 3.5 dots, 3 apart, centred both ways in whatever holds them.
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        for (var i = 0; i < 3; i++)
        {
            row.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 3.5, Height = 3.5, Fill = brush });
        }

        return row;
    }

    /// <summary>
    /// The translate icon: an A beside a 文.
    /// </summary>
    private static FrameworkElement TranslateIcon(Microsoft.UI.Xaml.Media.Brush brush) =>
        new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    // Text scaling is off for both characters, so the pair keeps its size inside
                    // the 34 button circle.
                    Text = "A",
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = brush,
                    FontFamily = Ui.TextFont,
                    IsTextScaleFactorEnabled = false,
                },
                new TextBlock { Text = "文", FontSize = 10, Foreground = brush, Margin = new Thickness(0, 4, 0, 0), IsTextScaleFactorEnabled = false },
            },
        };

    private void OnLabelsChanged(object? sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(() =>
        {
            // Only the toolbar depends on labels, so the body is left alone. Nothing is rebuilt
            // while no single message is shown.
            if (message != null)
            {
                BuildToolbar();
            }
        });

    // MARK: Several messages selected -------------------------------------

    /// <summary>
    /// What replaces the reader when more than one message is selected — only the
    /// actions that make sense for several at once.
    /// </summary>
    public void ShowSelection(IReadOnlyList<MessageSummary> messages, MessageList list)
    {
        // As in Show, a pending mark-read is cancelled so it cannot fire for a message that is no
        // longer shown alone.
        markRead?.Cancel();
        // With message null, store and label events ignore the pane. With many set, an AI settings
        // change does not swap this panel for the empty state.
        message = null;
        many = messages;
        replyBox.SetMessage(null);
        replyHost.Visibility = Visibility.Collapsed;
        if (chatView != null)
        {
            chatView.Visibility = Visibility.Collapsed;
        }

        // The toolbar is emptied. Bulk actions live in the panel body.
        toolbarHost.Children.Clear();
        page.Children.Clear();

        var panel = new StackPanel
        {
            Spacing = SideMargin,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(24, 0, 24, 62),
        };

        var pile = new Grid { Height = 120, Width = 160, HorizontalAlignment = HorizontalAlignment.Center };
        // Up to three cards are stacked and rotated by (i - 1) * 6 degrees. Three messages give
        // -6, 0 and 6. Two give -6 and 0. One gives -6.
        for (var i = 0; i < Math.Min(3, messages.Count); i++)
        {
            pile.Children.Add(new Border
            {
                Width = 120,
                Height = 84,
                CornerRadius = new CornerRadius(10),
                Background = Ui.Brush(Look.Reader),
                BorderBrush = Ui.Brush(Ui.White(0.12)),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
                RenderTransform = new Microsoft.UI.Xaml.Media.RotateTransform { Angle = (i - 1) * 6 },
            });
        }
        var glyph = ObdevelIcons.View(
            ObdevelIcon.Envelope,
            30,
            Ui.Brush(Ui.Accent),
            variant: 1.5);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        pile.Children.Add(glyph);
        panel.Children.Add(pile);

        var title = Ui.Text($"{messages.Count} Messages Selected", 20, FontWeights.SemiBold);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(title);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Each bulk action goes through the list's PerformMany with the whole selection.
        actions.Children.Add(Capsule("Archive", () => list.PerformMany(SwipeAction.Archive, messages, this)));
        // The Move capsule gets an empty action and its Click is wired after, because the handler
        // passes the capsule itself, which an initializer lambda could not refer to.
        var move = Capsule("Move To", () => { });
        move.Click += (_, _) => list.PerformMany(SwipeAction.Move, messages, move);
        actions.Children.Add(move);
        var snooze = Capsule("Snooze", () => { });
        // Capsule draws a disabled button at 40% opacity through its Draw callback.
        snooze.IsEnabled = false;
        actions.Children.Add(snooze);
        // Reads "Mark as Unread" only when every selected message is seen. Any unread one makes it
        // "Mark as Read".
        actions.Children.Add(Capsule(messages.All(m => m.IsSeen) ? "Mark as Unread" : "Mark as Read",
            () => list.PerformMany(SwipeAction.ToggleRead, messages, this)));
        // isDestructive only changes the text colour.
        actions.Children.Add(Capsule("Delete", () => list.PerformMany(SwipeAction.Delete, messages, this), isDestructive: true));
        panel.Children.Add(actions);

        page.Children.Add(new Grid { MinHeight = 420, Children = { panel } });
    }

    /// <summary>
    /// One of the selection panel's actions, drawn in its own grey.
    /// </summary>
    private static PlainButton Capsule(string title, Action action, bool isDestructive = false)
    {
        // The title colour is set once. The destructive colour is a fixed red.
        var text = Ui.Text(title, 13, FontWeights.Medium,
            isDestructive ? Windows.UI.Color.FromArgb(255, 255, 107, 96) : Ui.Primary);
        text.VerticalAlignment = VerticalAlignment.Center;
        var face = new Border
        {
            Height = 30,
            Padding = new Thickness(14, 0, 14, 0),
            CornerRadius = new CornerRadius(8),
            Child = text,
        };
        var button = new PlainButton(clickable: false)
        {
            Content = face,
            Draw = (hovering, pressed, enabled) =>
            {
                // Pressed is the darkest shade at 0.18, then 0.14 when hovering an enabled button,
                // then 0.09 at rest.
                face.Background = Ui.Brush(Ui.White(
                    pressed ? 0.18 : hovering && enabled ? 0.14 : 0.09));
                face.Opacity = enabled ? 1 : 0.4;
            },
        };
        button.Click += (_, _) => action();
        AutomationProperties.SetName(button, title);
        return button;
    }

    // ==== Back navigation ====================================================

    /// <summary>
    /// Adds a back chevron to the toolbar, and answers Escape, to return to the list. Used when
    /// the pane stands alone over the whole window.
    /// </summary>
    private bool showsBack;

    /// <summary>
    /// The key handler is attached on the first change of ShowsBack and stays attached. OnBackKey
    /// checks showsBack itself.
    /// </summary>
    private bool backWatched;

    public bool ShowsBack
    {
        get => showsBack;
        set
        {
            // Setting the same value does nothing, so no toolbar rebuild happens.
            if (showsBack == value)
            {
                return;
            }

            showsBack = value;
            if (!backWatched)
            {
                backWatched = true;
                // With handledEventsToo false, an Escape already handled by a child, such as an
                // open text box, does not reach the handler.
                AddHandler(KeyDownEvent, new KeyEventHandler(OnBackKey), handledEventsToo: false);
            }

            // The toolbar is rebuilt because its wide test and WithBack both depend on whether the
            // back button is shown.
            if (message != null)
            {
                BuildToolbar();
            }
        }
    }

    public event EventHandler? BackRequested;

    /// <summary>
    /// Write-only: lets the host match the root's corners to where the pane sits.
    /// </summary>
    public CornerRadius SurfaceRadius
    {
        set => root.CornerRadius = value;
    }

    private void OnBackKey(object sender, KeyRoutedEventArgs e)
    {
        // Only an unhandled Escape, and only while the back button shows. Marking it handled stops
        // it from reaching parents.
        if (showsBack && e.Key == Windows.System.VirtualKey.Escape && !e.Handled)
        {
            BackRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }

    private FrameworkElement WithBack(FrameworkElement pills)
    {
        // Without the back button the pills grid is returned as built.
        if (!showsBack)
        {
            return pills;
        }

        // When the bar is narrow, the search and translate pill makes way for the back button.
        if (toolbarHost.ActualWidth > 0 && toolbarHost.ActualWidth - 32 < 520
            && pills is Grid bar)
        {
            // Triggered when the measured width minus the 32 padding is under 520. Example: 500
            // gives 468, so the column 3 pill is collapsed to make room. A width of 0 before
            // layout hides nothing.
            foreach (var pill in bar.Children.OfType<FrameworkElement>()
                .Where(c => Grid.GetColumn(c) == 3))
            {
                pill.Visibility = Visibility.Collapsed;
            }
        }

        var row = new Grid { ColumnSpacing = 10, VerticalAlignment = VerticalAlignment.Center };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

        // The back pill sits in an auto column to the left. The existing bar moves into the star
        // column beside it.
        var back = Pill(Button(
            b => ObdevelIcons.View(ObdevelIcon.ChevronLeft, 18, b, variant: 1.5),
            "Back to List (Esc)",
            () => BackRequested?.Invoke(this, EventArgs.Empty)));
        row.Children.Add(back);

        Grid.SetColumn(pills, 1);
        row.Children.Add(pills);
        return row;
    }

    /// <summary>Moves the caret into the body for the pane's own keys — Delete applies to
    /// the message rather than a folder row left selected in the sidebar.</summary>
    public void FocusContent() => scroll.Focus(FocusState.Programmatic);
}
