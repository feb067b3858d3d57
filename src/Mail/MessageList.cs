using System.Numerics;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Windows.UI.Composition;
using Windows.UI.Input;
using Windows.UI.Text;
using Obdevel.Platform;
using static Obdevel.Onboarding.Ui;

namespace Obdevel.Mail;

/// <summary>A list pane (one column): rows of avatar/preview/date, or a thread-grouped Gmail-ish style.</summary>
sealed partial class MessageList : UserControl
{
    public const double DefaultWidth = 340;

    /// <summary>The list's fill colour, for chrome that has to match it.</summary>
    public static Color Background => Look.List;

    static Color Separator => White(0.1);

    // The quick filter. Static so it survives the view being rebuilt.
    static QuickFilter? filter;

    /// <summary>The corner radius we round ourselves off at.
    /// Acrylic panes don't round their own corners: Windows clips them to the window's rounded
    /// outline, and at the corners that leans on the far edge of the blur which goes black,
    /// so the frame reads as three edges and an invisible fourth.</summary>
    public const double Radius = 8;
    const double NarrowHeader = 340, TabWidth = 46, NarrowTabWidth = 30, PickedTabWidth = 140, NarrowPickedTabWidth = 72;

    const string Paperclip = "M20.5,11.2 L12.3,19.4 C10.3,21.4 7.1,21.4 5.1,19.4 C3.1,17.4 3.1,14.2 5.1,12.2 L13.3,4 C14.6,2.7 16.8,2.7 18.1,4 C19.4,5.3 19.4,7.5 18.1,8.8 L10,16.9 C9.4,17.5 8.3,17.5 7.7,16.9 C7.1,16.3 7.1,15.2 7.7,14.6 L15.2,7.1";
    const string EnvelopeOpen = "M3,10.2 L12,4 L21,10.2 L21,18.5 C21,19.9 19.9,21 18.5,21 L5.5,21 C4.1,21 3,19.9 3,18.5 Z M3.5,10.5 L12,16 L20.5,10.5";

    readonly ScrollViewer scroll;

    // What the list shows, the row picked, and the message to open on the next rebuild.
    ListSource? source;
    string? selected;
    string? pending;
    string? next;

    /// <summary>How many messages a page shows; "Older" extends the list by another page at a time.</summary>
    public const int LinePageSize = 50;

    /// <summary>The spark heading's phrase, indented to where the list rows' text starts.</summary>
    const double SparkHeadingInset = 44;

    /// <summary>How tall the spark heading is: toggle button, 12 above and below it, 8 above each line below.</summary>
    public const double SparkHeaderHeight = 88;

    /// <summary>The spark toggle's width.</summary>
    public const double SparkToggleWidth = 80;
    ListStyle style;

    // The shown window onto the listing: how many rows "Older" has revealed, how many the pager was built with.
    int pageFirst, pageCount, pageTotal;
    bool pageHasOlder;
    TextBlock? pagerWords;
    DispatcherTimer? sparkClock;

    /// <summary>Narrower than this, a header that should fit everything breaks instead, so nothing is cut off.</summary>
    const double NarrowLineHeader = 620;

    string? anchor;

    public MessageSummary? SelectedMessage { get; private set; }

    readonly MessageStore store = MessageStore.Shared;

    readonly MailboxStore mailboxes = MailboxStore.Shared;

    readonly Grid root = new();
    readonly StackPanel header = new();
    readonly StackPanel rows = new();
    readonly Grid body = new();
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMinutes(2) };
    readonly List<Row> shown = new();
    int selectedIndex = -1;

    /// <summary>The unread dots in the rail, so picking a message down there can draw one open.</summary>
    readonly List<Border> circles = new();
    readonly HashSet<string> picked = new();
    string pickedShown = "";
    readonly HashSet<string> ticked = new();
    readonly List<(TextBlock Line, MessageSummary Message)> sparkTimes = new();

    public MessageList()
    {
        using (Look.On(ThemeSurface.List))
        {
            IsTabStop = true;
            UseSystemFocusVisuals = false;

            root.Background = Brush(Background);
            root.CornerRadius = new CornerRadius(Radius);
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.Children.Add(header);

            scroll = new ScrollViewer
            {
                Content = rows,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            scroll.ViewChanged += (_, _) => LoadOlderIfNear();
            body.Children.Add(scroll);
            Grid.SetRow(body, 1);
            root.Children.Add(body);
            Content = root;
            KeyDown += OnKeyDown;

            // Watching is tied to being in the window. The service outlives the window, so
            // subscribing once for its lifetime meant every rebuild firing into a frame the
            // user had already closed.
            Loaded += (_, _) =>
            {
                Follow(true);
                OnLookChanged(null, EventArgs.Empty);
            };
            // Unloaded can fire after a Loaded for the same element when it is moved in the tree,
            // so watching stops only if the control is really out of the window.
            Unloaded += (_, _) => { if (!IsLoaded) Follow(false); };
        }
    }

    void Follow(bool on)
    {
        // Every handler is removed before any is added, so calling this twice with true still
        // leaves one subscription each, and a false call always ends with the timer stopped.
        store.Changed -= OnStoreChanged;
        mailboxes.Changed -= OnMailboxesChanged;
        MailLabels.Shared.Changed -= OnLabelsChanged;
        FollowUps.Changed -= OnLabelsChanged;
        Look.Changed -= OnLookChanged;
        SwipeActions.Changed -= OnLabelsChanged;
        timer.Tick -= OnTimer;
        timer.Stop();

        if (!on) return;

        store.Changed += OnStoreChanged;
        mailboxes.Changed += OnMailboxesChanged;
        MailLabels.Shared.Changed += OnLabelsChanged;
        FollowUps.Changed += OnLabelsChanged;
        Look.Changed += OnLookChanged;
        SwipeActions.Changed += OnLabelsChanged;
        timer.Tick += OnTimer;
        timer.Start();
    }

    public event EventHandler? SelectionChanged;

    /// <summary>Selects a message and rebuilds the list right away, so its row is the one shown.</summary>
    public void Reveal(MessageSummary message)
    {
        RevealNext(message);
        pending = next;
        next = null;
        Rebuild();
    }

    /// <summary>
    /// Marks a message to select on the next rebuild, clearing the filter and leaving
    /// a tab that doesn't hold it, so its row is there to select.
    /// </summary>
    public void RevealNext(MessageSummary message)
    {
        next = KeyOf(message);

        // A filter could hide the message being revealed.
        filter = null;
        // The tab is switched only when the current tab would hide the message, so a message
        // already in view keeps its tab.
        if (!CurrentTab(InboxTabs.Tabs).Contains(message))
            tab = "all";
    }

    public void Show(ListSource newSource)
    {
        // Comparing by Identity means showing an equal source again keeps the selection, ticks and
        // scroll position.
        var isNewSource = newSource?.Identity != source?.Identity;
        source = newSource;

        // A message marked by RevealNext is handed on to this rebuild.
        if (next is not null)
        {
            pending = next;
            next = null;
        }

        // A different list starts from the top, with nothing selected or ticked.
        if (isNewSource)
        {
            selected = null;
            selectedIndex = -1;
            ticked.Clear();
            // The scroll is reset before the rebuild so that rebuild builds from the top.
            scroll.ChangeView(null, 0, null, disableAnimation: true);
        }

        Rebuild();

        if (isNewSource)
        {
            Announce();
            Refresh(force: false);
        }
    }

    void OnTimer(object? sender, object e) => Refresh(force: true);

    void OnLookChanged(object? sender, EventArgs e)
    {
        root.Background = Brush(Background);
        RebuildSoon();
    }

    void Refresh(bool force)
    {
        if (source is null) return;

        // Each mailbox behind the list, at most once a minute unless forced.
        foreach (var (account, path) in source.Places)
        {
            var key = MessageStore.Key(account.Id, path);
            // Unforced refreshes of the same mailbox are held to one a minute. For example,
            // reopening a folder 30 seconds after it last refreshed does nothing, while the
            // two-minute timer always forces a refresh.
            if (!force && LastRefresh.TryGetValue(key, out var at) && DateTimeOffset.Now - at <= TimeSpan.FromSeconds(60))
                continue;
            // The time is stamped before the refresh starts, so a second request that arrives
            // during a slow refresh is also throttled.
            LastRefresh[key] = DateTimeOffset.Now;

            store.Refresh(account, path);
        }
    }

    void OnStoreChanged(object? sender, string key)
    {
        // A message the pane is showing, in any bound account's copy of that folder.
        if (source is not null && source.Places.Any(p => MessageStore.Key(p.Account.Id, p.Mailbox) == key))
            RebuildSoon();

        // A label's list spans accounts and folders, so any change may touch it.
        else if (source?.Kind == ListKind.Label)
            RebuildSoon();
    }

    bool isRebuildQueued;

    void RebuildSoon()
    {
        // Many changes in a row collapse into one low-priority rebuild.
        if (isRebuildQueued) return;

        isRebuildQueued = true;
        if (!DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            isRebuildQueued = false;
            // The rows on screen are measured before the rebuild so the same row can be put back
            // at the same height afterwards. When a message is waiting to be selected, the list
            // scrolls to that message instead, so nothing is kept.
            var places = pending is null ? VisibleRows() : new List<(string, double)>();

            Rebuild();

            KeepInPlace(places);
        }))
            isRebuildQueued = false;
    }

    List<(string, double)> VisibleRows()
    {
        var places = new List<(string, double)>();
        // At the top, or before layout has given the viewer a height, there is nothing to keep:
        // the rebuilt list simply starts at the top.
        if (scroll.VerticalOffset <= 0 || scroll.ViewportHeight <= 0) return places;

        foreach (var row in shown)
        {
            var y = row.View
                .TransformToVisual(rows)
                .TransformPoint(new Point(0, 0)).Y - scroll.VerticalOffset;
            // Rows are in screen order, so the first one whose top is below the viewport ends the
            // scan.
            if (y >= scroll.ViewportHeight) break;

            // A row only partly scrolled off the top still counts, because its bottom edge is
            // visible.
            if (y + row.View.ActualHeight > 0)
                places.Add((row.Key, y));
        }

        return places;
    }

    void KeepInPlace(List<(string Key, double Offset)> places)
    {
        foreach (var (key, offset) in places)
        {
            var row = shown.FirstOrDefault(r => r.Key == key);
            if (row is null) continue;

            // Layout is forced so the rebuilt rows have real positions before any of them is
            // measured.
            scroll.UpdateLayout();
            var y = row.View
                .TransformToVisual(rows)
                .TransformPoint(new Point(0, 0)).Y - offset;

            // This moves the viewer only if the offset is off by more than half a pixel, so
            // sub-pixel drift never starts a scroll.
            if (Math.Abs(y - scroll.VerticalOffset) > 0.5)
                scroll.ChangeView(null, y, null, disableAnimation: true);

            // Only the first visible row that still exists is used as the anchor.
            break;
        }
    }

    void OnMailboxesChanged(object? sender, Guid account)
    {
        // Unread counts moved; only this list's accounts matter here.
        if (source?.Places.Any(p => p.Account.Id == account) == true)
            RebuildSoon();
    }

    // A list in pages (Line style) pages with "Older" instead of loading as it scrolls.

    void LoadOlderIfNear()
    {
        // The next page is asked for once the view is within 400 pixels of the bottom. Line style
        // pages with its Older button instead.
        if (source is null || RowStyle == ListStyle.Line || scroll.ScrollableHeight <= 0 || scroll.VerticalOffset < scroll.ScrollableHeight - 400) return;

        foreach (var (account, path) in source.Places)
        {
            // A mailbox that is already syncing is skipped, so repeated scroll events don't stack
            // up duplicate loads.
            if (store.HasOlder(account.Id, path) && !store.IsSyncing(account.Id, path))
                store.LoadOlder(account, path);
        }
    }

    /// <summary>The exact Category set a Gmail CATEGORY_* tab matches.</summary>
    static string[] Categories(InboxTab inboxTab) => InboxTabs.Categories(inboxTab);

    /// <summary>The tab on screen, by its id, or the first tab if that id is gone.</summary>
    static InboxTabView CurrentTab(List<InboxTabView> tabs) =>
        tabs.FirstOrDefault(t => t.Id == tab) ?? tabs[0];

    ListingResult Listing()
    {
        var counts = new Dictionary<string, int>();
        var tabs = InboxTabs.Tabs;

        if (source is null) return new ListingResult(new(), counts, null);

        // Follow-ups are a label, but their list comes from FollowUps and still goes through tabs
        // and filters, unlike other labels.
        var isFollowUp = source.Kind == ListKind.Label && source.Identity.EndsWith("|label:followup", StringComparison.Ordinal);

        // One sorted list: the newest of everything, whatever its spread between the tabs.
        if (source.Kind == ListKind.Label && !isFollowUp)
        {
            // Other labels skip tabs, filters and threading, and show one row per message with no
            // tab counts.
            return new ListingResult(LabelMessages()
                    .Select(m => (m, 1, !m.IsSeen)).ToList(), counts, null);
        }

        // Waiting for a reply is about mail sent from the account, which FollowUps looks up;
        // scoped to the label's account when it names one.
        var messages = isFollowUp
            ? (Guid.TryParseExact(source.Identity.Split('|')[0], "N", out var followUpScope)
            && AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == followUpScope) is { } followUpAccount
                    ? FollowUps.Waiting([followUpAccount])
                    : FollowUps.Waiting())
            : source.Places
                .SelectMany(p => store.Messages(p.Account.Id, p.Mailbox))
                .OrderByDescending(m => m.Date)
                .ToList();

        if (source.Kind == ListKind.Important)
            messages = messages.Where(m => Categories(InboxTab.Primary).Contains(m.Category)).ToList();

        // A spark inbox shows only what its primary tab holds.
        else if (ShowsSparkPrimary)
            messages = messages.Where(SparkPrimary.Contains).ToList();

        if (HasTabs)
            foreach (var tab in tabs)
                counts[tab.Id] = tab.IsAll
                    // Unread across every inbox, from the server's own counters.
                    ? source.Places.Sum(p => mailboxes.Mailboxes(p.Account.Id)
                        .FirstOrDefault(m => m.Path == p.Mailbox)?.Unread ?? 0)
                    // Over the same list the screen shows, or the number reads 52 while
                    // the pane holds 50: each account only pages what the stores hold.
                    : messages.Count(m => !m.IsSeen && tab.Contains(m));

        // A filter takes over the tab bar, so it can't be sitting on a tab the user isn't looking at.
        var tabbed = HasTabs && filter is null;
        var current = CurrentTab(tabs);
        var kept = messages.Where(m =>
            (!tabbed || current.Contains(m))
            && filter switch
            {
                // The open conversation stays while it's the one being read:
                // marking a thread read takes its unread count to zero, and a bar
                // that emptied out under them and put the You're-all-caught-up
                // screen up behind their own reading answered a question nobody
                // had asked.
                QuickFilter.Unread => !m.IsSeen || KeyOf(m) == selected,
                QuickFilter.Attachments => m.HasAttachments,
                QuickFilter.Starred => m.IsFlagged,
                _ => true,
            }).ToList();

        // Drafts, or conversations turned off: one row per message.
        if (source.Role == MailboxRole.Drafts || !Look.GroupsConversations)
        {
            return new ListingResult(
                kept.Select(m => (m, 1, !m.IsSeen)).ToList(), counts, null);
        }

        // The thread is every kept message in this account sharing the key.
        var threads = kept.GroupBy(m => (m.AccountId, m.ThreadKey))
            .ToDictionary(g => g.Key, g => g.ToList());

        // One row per conversation, at its newest message, with its size and whether any of it is unread.
        var result = new List<(MessageSummary, int Size, bool Unread)>();
        // Because kept is newest first, the first message of each thread seen here is its newest,
        // and that one becomes the row.
        var rowSeen = new HashSet<(Guid, string)>();
        foreach (var m in kept)
        {
            // Threads are keyed per account, so equal thread keys in two accounts stay separate
            // rows.
            var k = (m.AccountId, m.ThreadKey);
            if (!rowSeen.Add(k)) continue;
            var all = threads[k];
            result.Add((m, all.Count, all.Any(a => !a.IsSeen)));
        }
        return new ListingResult(result, counts, threads);
    }

    // The Identity is "{accountId}|label:{name}": a named account scans just that account,
    // otherwise every account shown in the workspace.
    List<MessageSummary> LabelMessages()
    {
        var parts = source!.Identity.Split("|label:", 2);
        if (parts.Length < 2) return new List<MessageSummary>();

        // An empty GUID counts as no owner, so it scans every shown account rather than none.
        var accounts = Guid.TryParse(parts[0], out var owner) && owner != Guid.Empty
            ? AccountStore.Shared.Accounts.Where(a => a.Id == owner).ToList()
            : Workspaces.Shared.ShownAccounts.ToList();
        return MailLabels.Shared.Messages(parts[1], accounts);
    }

    /// <summary>
    /// This is queued onto the dispatcher because these events may be raised off the UI thread.
    /// </summary>
    void OnLabelsChanged(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(RebuildSoon);

    void Rebuild()
    {
        using (Look.On(ThemeSurface.List))
        try { RebuildRows(); }
        catch (Exception exception)
        { File.AppendAllText(Path.Combine(AppSettings.Folder, "crash.log"), $"{DateTimeOffset.Now:o} list {exception}{Environment.NewLine}{Environment.NewLine}"); }
    }
}
