/*
 * Handles actions on messages and movement through the list: the right-click menu for a row or a
 * multi-selection, single-message actions from a swipe or the bar, Line-style paging, and ticking
 * rows for multi-select. A single-message action runs through Perform, which finds the message's
 * own account and its mailboxes by role and hands a store call to RunChange. RunChange posts a
 * Notice and refreshes the mailboxes when the call succeeds, or reloads from the store when it
 * fails. The helpers share the control's state: selected, picked, ticked, shown, Pages and style.
 */
using System.Linq;
using Obdevel.Platform;
using Obdevel.Bookmarks;
using Obdevel.Onboarding;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI;

namespace Obdevel.Mail;

/// <summary>
/// One place's mail. It shows the place's messages and says nothing about
/// where the message lives: it asks the source (a mailbox, the Inbox, or the
/// merged Inboxes), which may run over more than one account. Everything it
/// does goes back to the account the message actually came from.
/// </summary>
internal sealed partial class MessageList : UserControl
{
    /// <summary>
    /// Builds the menu from Targets(row), so it covers either the one row or the whole selection,
    /// and shows nothing when that is empty. Reply, Reply All, Forward and Create Rule appear only
    /// for exactly one message.
    /// </summary>
    private void ShowRowMenu(Row row, ContextRequestedEventArgs e)
    {
        var messages = Targets(row);
        if (messages.Count == 0)
            return;

        MessageSummary first = messages[0];
        MenuFlyout menu = new();

        void Add(string text, string glyph, Action action, bool enabled)
        {
            MenuFlyoutItem item = new() { Text = text, Icon = new FontIcon { Glyph = glyph }, IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        if (messages.Count == 1)
        {
            // The reply counts as coming from the open message only when this row is the selected
            // one and at most one message is picked.
            bool isOpen = row.Key == selected && picked.Count <= 1;
            Add("Reply", "\uE97A", () => Reply(first, false, isOpen), true);
            Add("Reply All", "\uEE35", () => Reply(first, true, isOpen), true);
            Add("Forward", "\uE72D", () => Forward(first), true);
            menu.Items.Add(new MenuFlyoutSeparator());
        }

        // A toggle label reads "Unread" or "Remove" only when every target already has that state.
        // For three messages with two seen, allSeen is false, so the item says "Mark as Read".
        bool allSeen = messages.All(m => m.IsSeen);
        Add(allSeen ? "Mark as Unread" : "Mark as Read", "\uE715",
            () => PerformMany(SwipeAction.ToggleRead, messages, row.View), true);
        Add(messages.All(m => m.IsFlagged) ? "Remove Star" : "Star", "\uE734",
            () => PerformMany(SwipeAction.Flag, messages, row.View), true);
        bool allBookmarked = messages.All(BookmarkBook.Shared.IsBookmarked);
        Add(allBookmarked ? "Remove Bookmark" : "Bookmark", "\uE8A4", () => ToggleBookmarks(messages), true);
        menu.Items.Add(MessageMenus.LabelsSubmenu(messages, () => row.View.XamlRoot));
        menu.Items.Add(new MenuFlyoutSeparator());

        Add("Archive", "\uE7B8", () => PerformMany(SwipeAction.Archive, messages, row.View), true);
        // Snooze is listed but disabled, and its action does nothing.
        Add("Snooze", "\uE823", () => { }, false);
        // The spam label is decided by the first target's account and mailbox alone. A lookup that
        // finds no mailbox gives a null role, which reads as not in Junk.
        bool inJunk = mailboxes.Mailboxes(first.AccountId)
            .FirstOrDefault(m => m.Path == first.MailboxPath)?.Role == MailboxRole.Junk;
        Add(inJunk ? "Not Spam" : "Move to Spam", "\uE7BA",
            () => PerformMany(SwipeAction.Junk, messages, row.View), true);

        MenuFlyoutSubItem moveTo = new() { Text = "Move To", Icon = new FontIcon { Glyph = "\uE8DE" } };
        AddMoveItems(moveTo.Items, messages);
        // The submenu is disabled when AddMoveItems adds no destinations.
        moveTo.IsEnabled = moveTo.Items.Count > 0;
        menu.Items.Add(moveTo);

        if (messages.Count == 1)
            Add("Create Rule", "\uE71C", () => ShowQuickRule(first), true);

        menu.Items.Add(new MenuFlyoutSeparator());
        Add("Delete", "\uE74D", () => PerformMany(SwipeAction.Delete, messages, row.View), true);

        // Opens at the pointer when the event carries a position, for example on a right-click.
        // Otherwise it opens anchored to the row itself.
        if (e.TryGetPosition(row.View, out Point point))
        {
            menu.ShowAt(row.View, new FlyoutShowOptions { Position = point });
            return;
        }

        menu.ShowAt(row.View);
    }

    /// <summary>
    /// Returns a centred glyph for a hover button. The read toggle is a 9-pixel dot, filled with
    /// the accent colour while unread and outlined once seen. The star takes the Star colour when
    /// flagged. None gives an empty Border, and any other action takes its icon from
    /// SwipeActions.Icon.
    /// </summary>
    internal static Microsoft.UI.Xaml.FrameworkElement HoverIcon(SwipeAction action, bool isSeen, bool isFlagged, Brush brush)
    {
        FrameworkElement element;
        switch (action)
        {
            case SwipeAction.Archive:
                element = Stroked("M5,12.5 L10,17.5 L19,7", 12, brush);
                break;
            case SwipeAction.ToggleRead:
                element = new Ellipse
                {
                    Width = 9,
                    Height = 9,
                    Fill = isSeen ? null : Obdevel.Onboarding.Ui.Brush(Obdevel.Onboarding.Ui.Accent),
                    Stroke = isSeen ? brush : null,
                    StrokeThickness = isSeen ? 1.2 : 0,
                };
                break;
            case SwipeAction.Flag:
                element = ObdevelIcons.View(ObdevelIcon.Star, 15, isFlagged ? Obdevel.Onboarding.Ui.Brush(Star) : brush);
                break;
            case SwipeAction.None:
                element = new Border();
                break;
            default:
                element = ObdevelIcons.View(SwipeActions.Icon(action)!.Value, 15, brush);
                break;
        }
        element.HorizontalAlignment = HorizontalAlignment.Center;
        element.VerticalAlignment = VerticalAlignment.Center;
        return element;
    }

    /// <summary>The outcome of a change made on the server, phrased for the bar and the window.</summary>
    public event EventHandler<(string Text, bool Error)>? Notice;

    /// <summary>
    /// Applies one action to one message through that message's own account. If the account is no
    /// longer in AccountStore, it returns without doing anything or posting a notice.
    /// </summary>
    private void Perform(SwipeAction action, MessageSummary message, FrameworkElement anchor)
    {
        MailAccount? account = AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == message.AccountId);
        if (account is null)
            return;

        IReadOnlyList<MailboxInfo> boxes = mailboxes.Mailboxes(account.Id);
        MessageSummary[] one = [message];

        switch (action)
        {
            case SwipeAction.ToggleRead:
                RunChange(account, message, () => store.SetSeen(account, one, !message.IsSeen));
                break;
            case SwipeAction.Flag:
                RunChange(account, message, () => store.SetFlagged(account, one, !message.IsFlagged));
                break;
            case SwipeAction.Archive:
            {
                // Prefers a mailbox with the Archive role and falls back to the All role when
                // there is none.
                MailboxInfo? archive = boxes.FirstOrDefault(m => m.Role == MailboxRole.Archive)
                                       ?? boxes.FirstOrDefault(m => m.Role == MailboxRole.All);
                if (archive is not null)
                    RunChange(account, message, () => store.Move(account, one, archive.Path), "Archived", true);
                else
                    Notice?.Invoke(this, ("This account has no Archive folder.", true));
                break;
            }

            case SwipeAction.Delete:
            {
                MailboxInfo? trash = boxes.FirstOrDefault(m => m.Role == MailboxRole.Trash);
                // With no Trash, or when the message already sits in Trash, the message is deleted
                // outright. Otherwise it is moved to Trash and the folders are refreshed.
                if (trash is null || trash.Path == message.MailboxPath)
                    RunChange(account, message, () => store.DeleteForever(account, one), "Deleted");
                else
                    RunChange(account, message, () => store.Move(account, one, trash.Path), "Moved to Trash", true);
                break;
            }

            case SwipeAction.Junk:
            {
                // Junk works as a toggle. A message already in the Junk-role mailbox goes back to
                // the Inbox-role mailbox, and any other message goes to Junk.
                bool fromJunk = boxes.FirstOrDefault(m => m.Path == message.MailboxPath)?.Role == MailboxRole.Junk;
                MailboxInfo? target = fromJunk
                    ? boxes.FirstOrDefault(m => m.Role == MailboxRole.Inbox)
                    : boxes.FirstOrDefault(m => m.Role == MailboxRole.Junk);
                if (target is not null)
                    RunChange(account, message, () => store.Move(account, one, target.Path),
                        fromJunk ? "Moved to Inbox" : "Moved to Junk", true);
                else
                    Notice?.Invoke(this, ("This account has no Junk folder.", true));
                break;
            }

            case SwipeAction.Move:
            {
                // The destination is remembered by path. The server's own
                // mailboxes are what we ask, the wording lives in settings.
                if (SwipeActions.MovePath is { } path && path != message.MailboxPath &&
                    boxes.FirstOrDefault(m => m.Path == path) is { IsSelectable: true } chosen)
                    RunChange(account, message, () => store.Move(account, one, path),
                        "Moved to " + (SwipeActions.MoveName ?? chosen.Title), true);
                else
                    AskWhereToMove(account, message, anchor);
                break;
            }
        }
    }

    /// <summary>
    /// Offers every selectable mailbox except the message's current one and the All-role mailbox.
    /// When none qualify, no menu opens.
    /// </summary>
    private void AskWhereToMove(MailAccount account, MessageSummary message, FrameworkElement anchor)
    {
        MenuFlyout menu = new();
        foreach (MailboxInfo box in mailboxes.Mailboxes(account.Id)
            .Where(m => m.IsSelectable && m.Path != message.MailboxPath && m.Role != MailboxRole.All))
        {
            MenuFlyoutItem item = new() { Text = box.Title };
            item.Click += (_, _) => RunChange(account, message, () => store.Move(account, [message], box.Path), "Moved to " + box.Title, true);
            menu.Items.Add(item);
        }

        if (menu.Items.Count > 0)
            menu.ShowAt(anchor);
    }

    /// <summary>
    /// Wraps a store change so that every outcome reaches Notice. The done text is optional, and
    /// refresh asks for the account's mailboxes to be reloaded after success.
    /// </summary>
    private async Task RunChange(MailAccount account, MessageSummary message, Func<Task> change,
        string? done = null, bool refresh = false)
    {
        try
        {
            // The change is started before the success notice is posted, so the bar reports right
            // away. A later failure still posts an error notice from the catch block.
            Task run = change();
            if (done is not null) Notice?.Invoke(this, (done, false));
            await run;

            // The place is shown again from disk: a copy landed in a folder
            // that is open, and a new Seen flag waits there still.
            if (refresh)
                mailboxes.Refresh(account);
        }
        catch (Exception error)
        {
            // An AccountException's own message is shown as it is. Any other exception gets the
            // generic wording.
            Notice?.Invoke(this, (error is AccountException ? error.Message : "Couldn't change that on the server. It's shown as it is there.", true));

            // The store reverted; the screen should say what is really there.
            store.Refresh(account, message.MailboxPath);
            // Both the message's mailbox in the store and the account's mailbox list are reloaded,
            // so the list matches the server again.
            mailboxes.Refresh(account);
        }
    }

    /// <summary>Runs an action on the selected message(s) - from the bar.</summary>
    internal bool PerformOnSelected(SwipeAction action)
    {
        // With more than one message selected, the action goes to PerformMany. It is anchored to
        // the selected row's view, or to the control itself when that row isn't shown.
        if (SelectedMessages is { Count: > 1 } many)
        {
            PerformMany(action, many, shown.FirstOrDefault(r => r.Key == selected)?.View ?? (FrameworkElement)this);
            return true;
        }

        // Returns false when nothing is selected or the selected row isn't among the shown rows,
        // so the caller knows nothing ran.
        if (SelectedMessage is not { } message ||
            shown.FirstOrDefault(r => r.Key == selected) is not { } row)
            return false;

        Perform(action, message, row.View);
        return true;
    }

    /// <summary>Moves the selection up (by -1) or down (by +1) the list.</summary>
    internal void Step(int by)
    {
        if (shown.Count == 0) return;
        // With no selection, at is -1, and the step jumps to the first row for a positive step or
        // the last row for a negative one.
        int at = shown.FindIndex(r => r.Key == selected);
        // Otherwise the result is clamped to the list. Of 5 rows, at 4 with by = +1 gives Clamp(5,
        // 0, 4) = 4, so the selection stays on the last row.
        int next = at < 0 ? (by > 0 ? 0 : shown.Count - 1) : Math.Clamp(at + by, 0, shown.Count - 1);
        Select(shown[next]);
        shown[next].View.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false, VerticalAlignmentRatio = double.NaN });
    }

    /// <summary>Checks for new mail: every account's folders, then this page.</summary>
    internal void CheckMail()
    {
        // Every account's folders are refreshed before this page reloads with Refresh(true).
        foreach (MailAccount account in AccountStore.Shared.Accounts)
            mailboxes.Refresh(account);
        Refresh(true);
    }

    public ListStyle RowStyle
    {
        get => style;
        set
        {
            // Setting the same style does nothing. A real change clears the ticks and rebuilds the
            // rows.
            if (style == value) return;
            style = value;
            ticked.Clear();
            // Only Line style gets rounded corners of 8.
            root.CornerRadius = new CornerRadius(value == ListStyle.Line ? 8 : 0);
            if (value == ListStyle.Spark)
                StartSparkClock();
            Rebuild();
        }
    }

    /// <summary>The shape of the list's own edges.</summary>
    public CornerRadius SurfaceRadius
    {
        set => root.CornerRadius = value;
    }
    public event EventHandler<MessageSummary>? Opened;

    public event EventHandler<string>? NavigateRequested;

    public bool IsCovered { get; set; }

    /// <summary>
    /// Spark style never shows tabs, even when the source has them.
    /// </summary>
    private bool HasTabs => (source?.HasTabs ?? false) && RowStyle != ListStyle.Spark;

    /// <summary>
    /// True only in Spark style, on a tabbed source, on the Primary tab, and with no Unread quick
    /// filter.
    /// </summary>
    private bool ShowsSparkPrimary =>
        RowStyle == ListStyle.Spark && filter is not QuickFilter.Unread && source is { HasTabs: true }
        && tab == InboxTabs.Key(InboxTab.Primary);

    private static InboxTabView SparkPrimary => InboxTabs.Tabs.First(t => t.BuiltIn is InboxTab.Primary);

    /// <summary>
    /// Joins the account id (32 hex digits, no hyphens), the mailbox path and the UID. The same UID
    /// in two accounts or mailboxes therefore gives two different keys.
    /// </summary>
    private static string KeyOf(MessageSummary message) =>
        $"{message.AccountId:N}/{message.MailboxPath}/{message.Uid}";

    /// <summary>In Line style, cuts the listing down to the page being shown.</summary>
    private List<(MessageSummary, int, bool)> Paged(ListingResult listing)
    {
        // Outside Line style, or with no source, the full listing is returned unchanged.
        // sparkTimes is cleared in every case.
        List<(MessageSummary, int, bool)> rows = listing.Rows;
        sparkTimes.Clear();
        if (RowStyle != ListStyle.Line || source is null)
            return rows;

        int page = Pages.GetValueOrDefault(source.Identity);
        // The message about to be shown decides the page it sits on.
        int at = listing.IndexOf(pending ?? (IsCovered ? selected : null));
        if (at >= 0)
            page = at / LinePageSize;

        pageHasOlder = source.Places.Any(p => store.HasOlder(p.Item1.Id, p.Item2));
        // last is the highest page that holds rows. With 0 rows it is 0, and with 100 rows at 50
        // per page it is 99 / 50 = 1.
        int last = Math.Max(0, (rows.Count - 1) / LinePageSize);
        // A page past the end is pulled back to the last page only when the server has no older
        // mail. Otherwise the page stays empty while older mail loads.
        if (page > last && !pageHasOlder)
            page = last;

        Pages[source.Identity] = page;
        pageFirst = page * LinePageSize;
        List<(MessageSummary, int, bool)> slice = rows.Skip(pageFirst).Take(LinePageSize).ToList();
        pageCount = slice.Count;
        pageTotal = rows.Count;

        // A short page past the first one asks the server for the older mail.
        if (slice.Count < LinePageSize && pageHasOlder && page > 0)
        {
            foreach ((MailAccount account, string path) in source.Places)
            {
                if (store.HasOlder(account.Id, path) && !store.IsSyncing(account.Id, path))
                    store.LoadOlder(account, path);
            }
        }

        return slice;
    }

    /// <summary>
    /// A negative page becomes 0. The upper bound is left to Paged when the list is rebuilt. The
    /// list scrolls to the top without animation.
    /// </summary>
    private void GoToPage(int page)
    {
        if (source is null) return;
        ticked.Clear();
        Pages[source.Identity] = Math.Max(0, page);
        scroll.ChangeView(null, 0, null, true);
        Rebuild();
    }

    private void WideClick(Row row)
    {
        // While any row is ticked and the list isn't covered, a click toggles that row's tick
        // instead of opening the message.
        if (ticked.Count > 0 && !IsCovered)
        {
            Tick(row);
            return;
        }

        Select(row);
        Opened?.Invoke(this, row.Message);
    }

    private void Tick(Row row)
    {
        bool wasTicking = ticked.Count > 0;
        if (!ticked.Remove(row.Key))
            ticked.Add(row.Key);

        // When ticking starts or stops, every shown row is redrawn. A tick that changes while
        // ticking continues redraws only this row and the one before it.
        if (wasTicking != ticked.Count > 0)
        {
            foreach (Row each in shown)
                each.Draw();
        }
        else
        {
            row.Draw();
            row.Previous?.Draw();
        }

        // The header is rebuilt after each change, using the listing's unread count.
        BuildHeader(Listing().Unread);
    }

    private void ClearTicks()
    {
        ticked.Clear();
        foreach (Row each in shown)
            each.Draw();
        BuildHeader(Listing().Unread);
    }

    /// <summary>
    /// Returns only ticked rows that are currently shown, in their shown order.
    /// </summary>
    private List<MessageSummary> TickedMessages() =>
        shown.Where(r => ticked.Contains(r.Key)).Select(r => r.Message).ToList();
}
