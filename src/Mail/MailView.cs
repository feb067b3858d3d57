/*
 * Builds and runs the mail window: a root grid holds the rail, the top bar, the workspace tabs and
 * a rounded panel whose zoomed content grid holds the sidebar, message list, reader, help and
 * assistant columns. The layout style from Look decides the arrangement. In Panels the list and
 * reader sit side by side. In the wide styles the reader covers the list in the same column, and
 * column 2 becomes the assistant's. Rail selections, workspace changes, palettes, keyboard
 * shortcuts and outside requests (contacts, bookmarks, AI chat) all end in ShowSidebar, Go or
 * ApplyLayout. Those methods then rebuild the sidebar, resize the columns through the width
 * properties and reset visibility through ApplyMailVisibility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obdevel.Bookmarks;
using Obdevel.Calendar;
using Obdevel.Compose;
using Obdevel.Controls;
using Obdevel.Notes;
using Obdevel.Onboarding;
using Obdevel.People;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Obdevel.Platform.Calendar;
using Obdevel.Settings;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace Obdevel.Mail;

/// <summary>The whole mail window: the rail and the master-detail browser, arranged in
/// one of the mail layouts.</summary>
internal sealed class MailView : UserControl
{
    /// <summary>Height of the top bar row above the rail and the content panel.</summary>
    public const double TopBarHeight = 38;

    /// <summary>
    /// Created in the constructor with the shared tooltip layer; its SelectionChanged drives
    /// ShowSidebar and ShowPage.
    /// </summary>
    private readonly MailRail rail;
    /// <summary>
    /// Rebuilt on every ShowSidebar call and null when there are no accounts and nothing is
    /// selected, so every use checks for null.
    /// </summary>
    private MailboxSidebar? sidebar;
    /// <summary>
    /// Counter bumped by each ShowBanner call; a banner hides itself only if no newer banner has
    /// been shown since.
    /// </summary>
    private int bannerShown;
    private SearchPalette? palette;
    /// <summary>
    /// Workspace id that the sidebar was last built for; OnWorkspacesChanged compares it with the
    /// open one to avoid needless rebuilds.
    /// </summary>
    private Guid? shownWorkspace;
    private AlertsPanel? alerts;
    private HelpPanel? help;
    private AccountSheet? sheet;
    private readonly Border panel;
    /// <summary>
    /// At most one calendar search runs; RevealInCalendar stops the previous timer before starting
    /// a new one.
    /// </summary>
    private DispatcherQueueTimer? upNextTimer;

    /// <summary>
    /// Width the reader (or wide list) always keeps; the sidebar, list and assistant maximums
    /// subtract it from Room.
    /// </summary>
    private const double FlexibleMinimum = 380;
    /// <summary>
    /// Total of the fixed margins between the Panels columns, taken off Room alongside
    /// FlexibleMinimum.
    /// </summary>
    private const double Gaps = 22;
    private const string SidebarKey = "columnWidth.sidebar";
    private const string ListKey = "columnWidth.list";
    private ColumnResizeHandle? sidebarHandle;
    private ColumnResizeHandle? listHandle;
    /// <summary>
    /// Starts at the enum's default value, so the first ApplyLayout counts any other stored style
    /// as a change.
    /// </summary>
    private MailLayoutStyle layout;
    /// <summary>
    /// Only used in the wide styles, where an open reader covers the list; reset whenever the
    /// layout or the list's source changes.
    /// </summary>
    private bool isReaderOpen;
    /// <summary>
    /// Assistant toggle for the Minimal layout only; the Wide layout keeps its toggle in
    /// Look.WideShowsAssistant.
    /// </summary>
    private bool minimalAssistantOpen;
    private const string AssistantKey = "columnWidth.assistant";
    private const double AssistantDefault = 340;
    private AIChatView? assistantView;
    private ColumnResizeHandle? assistantHandle;
    private MinimalHome? home;
    private Grid? sparkAI;

    // Keys that VirtualKey has no named member for.
    private const VirtualKey PlusKey = (VirtualKey)187;
    private const VirtualKey CommaKey = (VirtualKey)188;
    private const VirtualKey MinusKey = (VirtualKey)189;

    private static Windows.UI.Color WindowBackground => Look.Sidebar;

    /// <summary>
    /// Stored as the top bar's right margin less 10, so setting 30 gives a 40 margin and reading
    /// returns 30 again; the tabs are refitted because their room depends on that margin.
    /// </summary>
    public double CaptionInset
    {
        get => topBar.Margin.Right - 10;
        set
        {
            topBar.Margin = new Thickness(0, 0, value + 10, 0);
            FitTabs();
        }
    }

    /// <summary>
    /// Width the top bar takes from the right edge: its items plus its right margin.
    /// </summary>
    public double TopBarReserved => topBar.ItemsWidth + topBar.Margin.Right;

    public event EventHandler? TopBarChanged;

    private readonly Grid root = new();
    private readonly RailTooltips tooltips = new();
    private readonly Grid content = new();
    /// <summary>
    /// Its left margin of 8 is why the list column is set to ListWidth + 8 in the Panels layout.
    /// </summary>
    private readonly MessageList list = new() { Margin = new Thickness(8, 4, 0, 4) };
    private readonly MessageReader reader = new();
    /// <summary>
    /// Hidden through Opacity and hit testing rather than Visibility; ShowBanner turns it on and
    /// off.
    /// </summary>
    private readonly Border banner = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(0, 0, 0, 20),
        Padding = new Thickness(16, 9, 16, 9),
        CornerRadius = new CornerRadius(18),
        Background = Ui.Brush(Ui.Popover),
        BorderBrush = Ui.Brush(Ui.White(0.1)),
        BorderThickness = new Thickness(1),
        Opacity = 0,
        IsHitTestVisible = false
    };
    private readonly MailTopBar topBar = new()
    {
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Top,
        Height = 32
    };
    private readonly WorkspaceTabs workspaceTabs = new(WindowBackground)
    {
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Bottom
    };
    private readonly SyncStatusChip syncChip = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(6, 0, 0, 0)
    };
    private readonly ZoomHost zoom = new();
    /// <summary>
    /// Inserted into the content grid on the first ShowPage call and kept collapsed while mail is
    /// showing.
    /// </summary>
    private readonly Grid pageHost = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// Cache of pages created on demand, so switching rail shortcuts reuses the same page instance.
    /// </summary>
    private readonly Dictionary<RailShortcut, FrameworkElement?> pages = new();
    /// <summary>
    /// Saved widths are read from settings once; the resize handles update them and write them back
    /// only when a drag ends.
    /// </summary>
    private double savedSidebar = AppSettings.GetDouble(SidebarKey, 240);
    private double savedList = AppSettings.GetDouble(ListKey, MessageList.DefaultWidth);
    private bool isShowingMail = true;
    private double savedAssistant = AppSettings.GetDouble(AssistantKey, AssistantDefault);
    private readonly Border separator = new() { Width = 1, HorizontalAlignment = HorizontalAlignment.Left, IsHitTestVisible = false };
    private readonly Border minimalEdge = new() { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), IsHitTestVisible = false };
    private readonly Grid assistantHost = new();
    private readonly Border assistantLine = new() { Width = 1, HorizontalAlignment = HorizontalAlignment.Left, IsHitTestVisible = false };
    private readonly Border assistantEdge = new() { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), IsHitTestVisible = false };
    private readonly AIChat assistantChat = new();
    private readonly AIChat sparkChat = new();
    private readonly Border sparkAIHeader = new() { Height = 88 };
    private readonly Border sparkToggle = new()
    {
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Top,
        Height = 88,
        Margin = new Thickness(0, 0, 20, 0)
    };
    /// <summary>
    /// Message back/forward list capped at 100 entries; historyIndex points at the current entry
    /// and is -1 while empty.
    /// </summary>
    private readonly List<MessageSummary> history = new();
    private int historyIndex = -1;

    /// <summary>
    /// Bounds that ColumnWidth and the resize handles clamp the saved widths to.
    /// </summary>
    private static readonly (double Lower, double Upper) SidebarRange = (200, 360);
    private static readonly (double Lower, double Upper) ListRange = (260, 600);
    private static readonly (double Lower, double Upper) AssistantRange = (260, 520);

    public MailView()
    {
        IsTabStop = false;
        root.Background = Ui.Brush(MailRail.Chrome);
        // Look.Changed is static, so the view subscribes only while loaded and unsubscribes on
        // unload.
        Loaded += (_, _) => Look.Changed += OnLookChanged;
        Unloaded += (_, _) => Look.Changed -= OnLookChanged;
        // Root grid: row 0 is the 38 px top bar row and row 1 the rest; column 0 is the rail (64
        // px, narrowed to 6 by ApplyRail) and column 1 the panel.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(TopBarHeight) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        rail = new MailRail(tooltips);
        rail.AddAccountRequested += (_, _) => ShowSheet(AccountSheet.Picker());
        rail.SettingsRequested += (_, _) => SettingsWindow.Show(null);
        Grid.SetRow(rail, 1);
        root.Children.Add(rail);

        zoom.Child = content;
        zoom.Zoom = Look.Zoom;
        panel = new Border
        {
            Margin = new Thickness(0, 0, 6, 6),
            CornerRadius = new CornerRadius(10),
            Background = Ui.Brush(WindowBackground),
            BorderThickness = new Thickness(1),
            BorderBrush = Ui.Brush(Ui.White(0.08)),
            Child = zoom
        };
        // Content columns: 0 sidebar (Auto), 1 list (fixed, later set by FitColumns or made Star
        // by ApplyLayout), 2 reader or assistant, 3 help panel (Auto).
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(348) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(list, 1);
        content.Children.Add(list);
        reader.Margin = new Thickness(8, 4, 4, 4);
        Grid.SetColumn(reader, 2);
        content.Children.Add(reader);
        list.SelectionChanged += (_, _) => OnListSelectionChanged();
        list.InlineReplyRequested += (_, all) => reader.ReplyInline(all, null);

        // Delegates are kept in variables so the same instance can be removed again on Unloaded.
        EventHandler<MessageSummary> showEmail = (_, email) => list.Reveal(email);
        Loaded += (_, _) => AIChatView.EmailRequested += showEmail;
        Unloaded += (_, _) => AIChatView.EmailRequested -= showEmail;

        // Picks the mailbox before selecting the account, so the sidebar that the rail selection
        // rebuilds opens on that mailbox.
        ContactsPage.EmailRequested += (_, email) =>
        {
            MailboxSidebar.Pick(email.AccountId, email.MailboxPath);
            rail.Select(new RailSelection.Account(email.AccountId));
            Go(new Destination.Message(email));
        };
        // ToggleSearch opens the palette only when it is closed, so the second null check confirms
        // the palette exists before typing into it.
        ContactsPage.SearchRequested += (_, text) =>
        {
            if (palette == null)
                ToggleSearch();
            if (palette != null)
                ContactsPage.TypeInto(palette, text);
        };
        ContactsPage.OpenRequested += (_, _) => rail.Select(new RailSelection.Shortcut(RailShortcut.Contacts));

        EventHandler<MessageSummary> showBookmark = (_, email) =>
        {
            rail.Select(new RailSelection.Account(email.AccountId));
            Go(new Destination.Message(email));
        };
        Loaded += (_, _) => BookmarkBook.EmailRequested += showBookmark;
        Unloaded += (_, _) => BookmarkBook.EmailRequested -= showBookmark;

        reader.Notice += (_, notice) => ShowBanner(notice.Item1, notice.Item2);
        list.Notice += (_, notice) => ShowBanner(notice.Item1, notice.Item2);

        // Handles go in before the banner so the banner, added next, draws above them across all
        // four columns.
        AddColumnHandles();
        Grid.SetColumnSpan(banner, 4);
        content.Children.Add(banner);

        rail.SelectionChanged += (_, _) => ShowSidebar();
        // Called once directly because the rail's first selection was made before this handler
        // existed.
        ShowSidebar();
        Grid.SetRow(panel, 1);
        Grid.SetColumn(panel, 1);
        root.Children.Add(panel);

        Grid.SetColumn(syncChip, 1);
        root.Children.Add(syncChip);
        syncChip.SizeChanged += (_, _) => TopBarChanged?.Invoke(this, EventArgs.Empty);
        SizeChanged += (_, _) => FitTabs();

        Grid.SetColumn(workspaceTabs, 1);
        root.Children.Add(workspaceTabs);
        workspaceTabs.SizeChanged += (_, _) => TopBarChanged?.Invoke(this, EventArgs.Empty);
        workspaceTabs.Picked += (_, id) => PickWorkspace(id);
        // Seeded with the current open workspace so the first OnWorkspacesChanged does not rebuild
        // the sidebar needlessly.
        shownWorkspace = Workspaces.Shared.OpenId;
        // Workspace changes may arrive off the UI thread, so the handler is queued onto the
        // dispatcher.
        EventHandler onWorkspaces = (_, _) => DispatcherQueue.TryEnqueue(OnWorkspacesChanged);
        Loaded += (_, _) =>
        {
            Workspaces.Shared.Changed += onWorkspaces;
            OnWorkspacesChanged();
        };
        Unloaded += (_, _) => Workspaces.Shared.Changed -= onWorkspaces;

        Grid.SetColumnSpan(topBar, 2);
        root.Children.Add(topBar);
        topBar.WidthChanged += (_, _) =>
        {
            FitTabs();
            TopBarChanged?.Invoke(this, EventArgs.Empty);
        };
        topBar.SearchRequested += (_, _) => ToggleSearch();
        topBar.UpNextRequested += (_, meeting) => RevealInCalendar(meeting);
        topBar.AlertsRequested += (_, _) => ToggleAlerts();
        topBar.HelpRequested += (_, _) => ToggleHelp();
        topBar.CalendarRequested += (_, _) => rail.Select(new RailSelection.Shortcut(RailShortcut.Calendar));
        topBar.SettingsRequested += (_, _) => SettingsWindow.Show(null);
        // Runs after the top bar exists because ApplyRail sets its rail items and refits the tabs.
        ApplyRail();

        // Added last among root's children and spanning both rows and columns, so tooltips draw
        // above the rail and panel.
        Grid.SetRowSpan(tooltips, 2);
        Grid.SetColumnSpan(tooltips, 2);
        root.Children.Add(tooltips);
        Content = root;
        // Must follow the content grid setup because it adds the separator, edges and assistant
        // host to content and runs ApplyLayout.
        SetUpLayouts();
        EventReminders.Shared.Start();

        // Ctrl+1-9: the calendar's modes while it is showing, otherwise accounts.
        for (var i = 1; i <= 9; i++)
        {
            // Copied into a local so each handler keeps its own number rather than the loop
            // variable.
            var number = i;
            var accelerator = new KeyboardAccelerator { Key = VirtualKey.Number0 + i, Modifiers = VirtualKeyModifiers.Control };
            accelerator.Invoked += (_, args) =>
            {
                // Ctrl+1 to Ctrl+4 map to CalendarMode values 0 to 3 when the calendar page is
                // showing; Ctrl+5 to Ctrl+9 and every other case fall through to account
                // selection.
                if (sheet == null && number <= 4 && IsShowingPage &&
                    rail.Selection is RailSelection.Shortcut { Kind: RailShortcut.Calendar } &&
                    pages.TryGetValue(RailShortcut.Calendar, out var page) && page is CalendarPage calendar)
                {
                    calendar.Pick((CalendarMode)(number - 1));
                    args.Handled = true;
                    return;
                }
                // Nothing is handled while an account sheet is open, so the key reaches the sheet.
                if (sheet == null)
                {
                    rail.SelectAccount(number);
                    args.Handled = true;
                }
            };
            KeyboardAccelerators.Add(accelerator);
        }

        // Alt+0-9: all accounts, then the workspaces in order.
        for (var i = 0; i <= 9; i++)
        {
            var number = i;
            var accelerator = new KeyboardAccelerator { Key = VirtualKey.Number0 + i, Modifiers = VirtualKeyModifiers.Menu };
            accelerator.Invoked += (_, args) =>
            {
                if (sheet != null)
                    return;
                var groups = Workspaces.Shared.Groups;
                // Alt+0 clears the workspace, so all accounts show; Alt+n opens the n-th group,
                // e.g. Alt+2 opens Groups[1], and numbers past the group count are left unhandled.
                if (number == 0)
                {
                    PickWorkspace(null);
                    args.Handled = true;
                    return;
                }
                if (number <= groups.Count)
                {
                    PickWorkspace(groups[number - 1].Id);
                    args.Handled = true;
                }
            };
            KeyboardAccelerators.Add(accelerator);
        }

        // Passing false means the handler does not run for key presses that a child has already
        // marked handled.
        AddHandler(KeyDownEvent, new KeyEventHandler(OnShortcutKey), false);

        // Failures always show a red banner; an empty subject is shown as "(No Subject)".
        Outbox.Shared.Failed += (_, failure) =>
            ShowBanner("“" + (failure.Item1.Subject.Length == 0 ? "(No Subject)" : failure.Item1.Subject) +
                "” wasn't sent: " + failure.Item2, true);
        // Only scheduled sends get a confirmation banner.
        Outbox.Shared.Sent += (_, item) =>
        {
            if (item.IsScheduled)
                ShowBanner("Sent “" + (item.Subject.Length == 0 ? "(No Subject)" : item.Subject) + "”", false);
        };

        var settings = new KeyboardAccelerator { Key = CommaKey, Modifiers = VirtualKeyModifiers.Control };
        settings.Invoked += (_, args) =>
        {
            SettingsWindow.Show(null);
            args.Handled = true;
        };
        KeyboardAccelerators.Add(settings);

        // Static hooks read the current account and message on demand, so they always see the
        // latest selection.
        AIChatView.ViewedAccount = () => CurrentAccount ?? list.SelectedMessage?.AccountId;
        AskAIWindow.OpenMessage = () => list.SelectedMessage;

        // Ctrl+plus/minus/zero zoom the window; with Alt they scale the emails.
        foreach (var (key, step) in new (VirtualKey Key, int Step)[]
        {
            (PlusKey, 1), (VirtualKey.Add, 1), (MinusKey, -1), (VirtualKey.Subtract, -1), (VirtualKey.Number0, 0)
        })
        {
            // Each key gets two accelerators, Ctrl for window zoom and Ctrl+Alt for email scale:
            // five keys give ten accelerators.
            foreach (var forEmails in new[] { false, true })
            {
                var accelerator = new KeyboardAccelerator
                {
                    Key = key,
                    Modifiers = VirtualKeyModifiers.Control | (forEmails ? VirtualKeyModifiers.Menu : VirtualKeyModifiers.None)
                };
                accelerator.Invoked += (_, args) =>
                {
                    var current = forEmails ? Look.EmailScale : Look.Zoom;
                    // The step is 0.1 and the result is rounded to one decimal, e.g. 1.1 plus one
                    // step gives 1.2; the zero key resets the scale to 1.
                    var next = step == 0 ? 1 : Math.Round((current + step * 0.1) * 10) / 10;
                    if (forEmails)
                        Look.EmailScale = next;
                    else
                        Look.Zoom = next;
                    args.Handled = true;
                };
                KeyboardAccelerators.Add(accelerator);
            }
        }
        // Keeps these accelerators out of control tooltips.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
    }

    /// <summary>
    /// Queued on the dispatcher because Look.Changed may be raised off the UI thread; it reapplies
    /// colours, zoom, the rail and the layout.
    /// </summary>
    private void OnLookChanged(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            root.Background = Ui.Brush(MailRail.Chrome);
            panel.Background = Ui.Brush(WindowBackground);
            zoom.Zoom = Look.Zoom;
            ApplyRail();
            ApplyLayout();
        });
    }

    private void ApplyRail()
    {
        var showsRail = Look.ShowsRail;
        rail.Visibility = showsRail ? Visibility.Visible : Visibility.Collapsed;
        // With the rail hidden, a 6 px column keeps a gap at the window's left edge.
        root.ColumnDefinitions[0].Width = new GridLength(showsRail ? 64 : 6);
        // The top bar shows the rail's items exactly when the rail is hidden; the property is
        // written only when it differs.
        if (topBar.ShowsRailItems == showsRail)
            topBar.ShowsRailItems = !showsRail;
        FitTabs();
        TopBarChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Creates a page for the four page shortcuts; any other shortcut returns null, and ShowPage
    /// never asks for one because IsPage filters them.
    /// </summary>
    private static FrameworkElement? MakePage(RailShortcut kind) => kind switch
    {
        RailShortcut.Calendar => new CalendarPage(),
        RailShortcut.Contacts => new ContactsPage(),
        RailShortcut.Notes => new NotesPage(),
        RailShortcut.Bookmarks => new BookmarksPage(),
        _ => null
    };

    private static bool IsPage(RailShortcut kind) =>
        kind is RailShortcut.Calendar or RailShortcut.Contacts or RailShortcut.Notes or RailShortcut.Bookmarks;

    /// <summary>Shows the rail's page in place of the mail columns, or hides the page
    /// host when the selection is mail; returns whether a page is showing.</summary>
    private bool ShowPage()
    {
        // Inserted at index 0 so every other content child draws above it; the span of 3 covers
        // the sidebar, list and reader columns but not help.
        if (pageHost.Parent == null)
        {
            Grid.SetColumnSpan(pageHost, 3);
            content.Children.Insert(0, pageHost);
        }
        // Mail shortcuts such as Inbox or Important give null and keep the mail columns.
        RailShortcut? kind = rail.Selection is RailSelection.Shortcut shortcut && IsPage(shortcut.Kind)
            ? shortcut.Kind : null;
        var mailVisibility = kind == null ? Visibility.Visible : Visibility.Collapsed;
        if (sidebar != null)
            sidebar.Visibility = mailVisibility;
        // The flag is set before ApplyMailVisibility, which reads it to collapse or show the list,
        // reader and handles.
        isShowingMail = kind == null;
        ApplyMailVisibility();
        if (kind is not { } pageKind)
        {
            pageHost.Visibility = Visibility.Collapsed;
            pageHost.Children.Clear();
            return false;
        }
        // Pages are created once and reused; the host is cleared first so a page is never a child
        // of the host twice.
        if (!pages.TryGetValue(pageKind, out var page))
        {
            page = MakePage(pageKind);
            pages[pageKind] = page;
        }
        pageHost.Children.Clear();
        pageHost.Children.Add(page);
        pageHost.Visibility = Visibility.Visible;
        return true;
    }

    private bool IsShowingPage => pageHost.Visibility == Visibility.Visible;

    /// <summary>
    /// Selects the calendar, moves it to the meeting's start and then tries to select the matching
    /// event, retrying while the page loads.
    /// </summary>
    private void RevealInCalendar(Occurrence meeting)
    {
        rail.Select(new RailSelection.Shortcut(RailShortcut.Calendar));
        // If the calendar page was not created by the selection, nothing more happens.
        if (!pages.TryGetValue(RailShortcut.Calendar, out var page) || page is not CalendarPage calendar)
            return;
        calendar.Reveal(meeting.Start, null);
        // Clears any old selection so only the match found below gets selected.
        calendar.SelectedEventId = null;
        var tries = 0;

        // The page may still be loading its events; keep looking for a while.
        bool TrySelect()
        {
            // An event matches if it starts within a minute of the meeting and shares its Uid or,
            // failing that, its title.
            var match = !calendar.IsLoaded ? null : calendar.OccurrencesAround().FirstOrDefault(o =>
                Math.Abs((o.Start - meeting.Start).TotalMinutes) < 1 &&
                (o.Entry.Event.Uid == meeting.Invite.Uid || o.Entry.Event.Title == meeting.Invite.Title));
            if (match != null)
            {
                calendar.Reveal(meeting.Start, match.Id);
                return true;
            }
            // Returns true on a match or after 20 failed tries; with the first try immediate and
            // the rest every 250 ms, it gives up after about five seconds.
            return ++tries >= 20;
        }

        // Stops an earlier search so two timers never fight over the calendar's selection.
        upNextTimer?.Stop();
        if (TrySelect())
            return;
        upNextTimer = DispatcherQueue.CreateTimer();
        upNextTimer.Interval = TimeSpan.FromMilliseconds(250);
        upNextTimer.Tick += (timer, _) =>
        {
            if (TrySelect())
                timer.Stop();
        };
        upNextTimer.Start();
    }

    /// <summary>
    /// Rebuilds the sidebar for the rail's selection and hooks its events; when a page shortcut is
    /// selected, ShowPage takes over and no sidebar is built.
    /// </summary>
    private void ShowSidebar()
    {
        if (ShowPage())
            return;
        var account = rail.Selection is RailSelection.Account selected
            ? AccountStore.Shared.Accounts.FirstOrDefault(x => x.Id == selected.Id)
            : null;
        RailShortcut? shortcut = rail.Selection is RailSelection.Shortcut selectedShortcut ? selectedShortcut.Kind : null;
        // With no accounts at all and nothing selected, the sidebar is removed and the list keeps
        // whatever it showed.
        if (account == null && shortcut == null && AccountStore.Shared.Accounts.Count == 0)
        {
            if (sidebar != null)
            {
                content.Children.Remove(sidebar);
                sidebar = null;
            }
            return;
        }
        if (sidebar != null)
            content.Children.Remove(sidebar);
        // A new sidebar is built on every call rather than updated, sized to the current sidebar
        // width.
        sidebar = new MailboxSidebar(account, shortcut) { Width = SidebarWidth };
        sidebar.AddAccountRequested += (_, _) => ShowSheet(AccountSheet.Picker());
        sidebar.AskAIRequested += (_, _) => AskAIWindow.Request(ToggleAskAIInMain);
        sidebar.ComposeRequested += (_, _) =>
            ComposeWindow.Show(new ComposeRequest.New(CurrentAccount ?? list.SelectedMessage?.AccountId));
        sidebar.AccountPicked += (_, id) => rail.Select(new RailSelection.Account(id));
        sidebar.CombinedInboxPicked += (_, _) => rail.Select(new RailSelection.Shortcut(RailShortcut.Inbox));
        sidebar.ImportantPicked += (_, _) => rail.Select(new RailSelection.Shortcut(RailShortcut.Important));
        sidebar.CombinedRowPicked += (_, _) => rail.ClearSelection();
        // Captured so that an older sidebar that has been replaced, but still raises
        // SourceChanged, is ignored.
        var shownSidebar = sidebar;
        sidebar.SourceChanged += (_, _) =>
        {
            if (sidebar == shownSidebar)
            {
                OnSourceChanged(shownSidebar.Source);
                list.Show(shownSidebar.Source);
            }
        };
        content.Children.Add(sidebar);
        // The tabs start at the sidebar's right edge, so they are refitted whenever the sidebar
        // changes size.
        sidebar.SizeChanged += (_, _) => FitTabs();
        FitTabs();
    }

    internal void ShowAddAccount() => ShowSheet(AccountSheet.Picker());

    /// <summary>Turns the rows' hover buttons on or off; the list rebuilds its rows when SwipeActions changes.</summary>
    internal void SetHoverMode(bool on) => SwipeActions.HoverEnabled = on;

    /// <summary>Whether the rows show hover buttons, and what keeps them off: the list draws them in the Panels layout only.</summary>
    internal (bool IsOn, string[] TurnOffBy) HoverMode => layout == MailLayoutStyle.Panels
        ? (SwipeActions.HoverEnabled, [])
        : (false, [$"The {layout} layout"]);

    internal void ShowMessage(MessageSummary message) => Go(new Destination.Message(message));

    /// <summary>
    /// Falls back to the open workspace's sender when an account isn't selected, and is null when
    /// neither exists.
    /// </summary>
    private Guid? CurrentAccount =>
        rail.Selection is RailSelection.Account account ? account.Id : Workspaces.Shared.Open?.Sender;

    private void PickWorkspace(Guid? id)
    {
        // Choosing all accounts (null) also clears any focus so the full mail set shows.
        if (id == null && Workspaces.Shared.FocusId != null)
            Workspaces.Shared.SetFocus(null);
        Workspaces.Shared.OpenWorkspace(id);
        // An account selection is replaced by the combined Inbox so the workspace's mail is what
        // shows.
        if (rail.Selection is not RailSelection.Shortcut)
            rail.Select(new RailSelection.Shortcut(RailShortcut.Inbox));
        // Called directly so the tabs and sidebar update now, not only when
        // Workspaces.Shared.Changed arrives later.
        OnWorkspacesChanged();
    }

    private void OnWorkspacesChanged()
    {
        FitTabs();
        // The sidebar is rebuilt only when the open workspace actually changed, and not while an
        // account is selected.
        if (shownWorkspace != Workspaces.Shared.OpenId)
        {
            shownWorkspace = Workspaces.Shared.OpenId;
            if (rail.Selection is not RailSelection.Account)
                ShowSidebar();
        }
        TopBarChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Clamps a saved width to the range, but never exceeds the available room or drops below the
    /// lower bound. E.g. saved 240 in 200–360: 500 available gives 240, 150 available gives 200,
    /// and a saved 400 gives 360.
    /// </summary>
    private static double ColumnWidth(double saved, (double Lower, double Upper) range,
        double available) => Math.Min(Math.Max(saved, range.Lower),
            Math.Max(range.Lower, Math.Min(range.Upper, available)));

    // The room the columns share: the content's width less the help column.
    private double Room => content.ActualWidth > 0
        ? content.ActualWidth - content.ColumnDefinitions[3].ActualWidth : double.PositiveInfinity;
    /// <summary>
    /// Panels maximum: what is left after the list, the reader's minimum and the gaps; wide layouts
    /// use WideSidebarMaximum.
    /// </summary>
    private double SidebarMaximum => IsWide ? WideSidebarMaximum : Room - ListWidth - FlexibleMinimum - Gaps;
    private double ListMaximum => Room - SidebarWidth - FlexibleMinimum - Gaps;
    /// <summary>
    /// In Panels the room for the sidebar assumes the list at its minimum; e.g. Room 1200 gives
    /// 1200 − 260 − 380 − 22 = 538, so a saved 300 stays 300 and the upper bound caps it at 360.
    /// </summary>
    private double SidebarWidth => IsWide ? WideSidebarWidth
        : ColumnWidth(savedSidebar, SidebarRange, Room - ListRange.Lower - FlexibleMinimum - Gaps);
    /// <summary>
    /// The list gets what is left after the actual sidebar; e.g. Room 1200 and sidebar 240 leave
    /// 558, so a saved 400 stays 400.
    /// </summary>
    private double ListWidth => ColumnWidth(savedList, ListRange, Room - SidebarWidth - FlexibleMinimum - Gaps);

    /// <summary>
    /// Both handles sit on the left edge of their column, so they lie on the seam between the
    /// sidebar and the list and between the list and the reader.
    /// </summary>
    private void AddColumnHandles()
    {
        sidebarHandle = new ColumnResizeHandle
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            CurrentWidth = () => SidebarWidth,
            Resize = width =>
            {
                // A drag is clamped to the range and to the room left over, e.g. dragging to 500
                // with a 300 maximum stores 300.
                savedSidebar = Math.Min(Math.Max(width, SidebarRange.Lower),
                    Math.Max(SidebarRange.Lower, Math.Min(SidebarRange.Upper, SidebarMaximum)));
                FitColumns();
            },
            Ended = () => AppSettings.Set(SidebarKey, savedSidebar),
            Reset = () => { savedSidebar = 240; FitColumns(); }
        };
        // The sidebar handle lives in the list column because its left edge is where the sidebar
        // ends.
        Grid.SetColumn(sidebarHandle, 1);
        content.Children.Add(sidebarHandle);

        listHandle = new ColumnResizeHandle
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            CurrentWidth = () => ListWidth,
            Resize = width =>
            {
                savedList = Math.Min(Math.Max(width, ListRange.Lower),
                    Math.Max(ListRange.Lower, Math.Min(ListRange.Upper, ListMaximum)));
                FitColumns();
            },
            Ended = () => AppSettings.Set(ListKey, savedList),
            Reset = () => { savedList = MessageList.DefaultWidth; FitColumns(); }
        };
        Grid.SetColumn(listHandle, 2);
        content.Children.Add(listHandle);

        // Any content resize re-derives the widths from Room, so the saved widths survive and only
        // their effective values shrink.
        content.SizeChanged += (_, _) => FitColumns();
    }

    /// <summary>Applies the effective sidebar and list widths, or the wide layouts' widths.</summary>
    private void FitColumns()
    {
        if (IsWide)
        {
            FitWideColumns();
            return;
        }
        // Widths are only written when they differ by more than 0.1.
        if (sidebar is { } mail && Math.Abs(mail.Width - SidebarWidth) > 0.1)
            mail.Width = SidebarWidth;
        // The extra 8 is the list's left margin.
        var listColumn = ListWidth + 8;
        if (Math.Abs(content.ColumnDefinitions[1].Width.Value - listColumn) > 0.1)
            content.ColumnDefinitions[1].Width = new GridLength(listColumn);
    }

    /// <summary>
    /// Places the workspace tabs just right of the sidebar and gives them, the top bar and the sync
    /// chip their room. Tabs start at the sidebar's width plus the layout's gap, with 240 when no
    /// sidebar exists.
    /// </summary>
    private void FitTabs()
    {
        var left = (sidebar?.ActualWidth ?? 240) + ListGap;
        workspaceTabs.Margin = new Thickness(left - 8, 0, 0, -1);
        var railWidth = root.ColumnDefinitions[0].Width.Value;
        var tabCount = Workspaces.Shared.Groups.Count + 1;
        // Full-size tabs need 190 each plus 8 between and around them; e.g. two groups give three
        // tabs and 3 × 190 + 8 × 4 = 602.
        var tabsWidth = tabCount * 190.0 + 8 * (tabCount + 1);

        // Room from the tabs' start to the top bar's items, less the rail and a 24 margin.
        double TabRoom() => ActualWidth - railWidth - (left - 8) - topBar.ItemsWidth - topBar.Margin.Right - 24;

        // Once compact, the room must exceed the tabs' width by 80 before the top bar turns full
        // again, so it does not flip back at the same width. E.g. with 602 needed it goes compact
        // below 602 and returns only from 682.
        topBar.IsCompact = workspaceTabs.Visibility == Visibility.Visible &&
            TabRoom() + (topBar.IsCompact ? -80 : 0) < tabsWidth;
        workspaceTabs.Fit(TabRoom());
        // With the tabs showing, the chip gets only the space to their left; otherwise it may use
        // the width left after the rail, the top bar's items and 200.
        syncChip.Fit(workspaceTabs.Visibility == Visibility.Visible
            ? left - 8 - 6 - 8
            : Math.Max(0, ActualWidth - railWidth - topBar.ItemsWidth - 200));
    }

    /// <summary>
    /// Rectangles in root coordinates for the sync chip and workspace tabs; hidden or unmeasured
    /// elements are skipped, so the list can be empty.
    /// </summary>
    public List<Rect> PassthroughRects
    {
        get
        {
            var rects = new List<Rect>();
            foreach (var element in new FrameworkElement[] { syncChip, workspaceTabs })
            {
                if (element.Visibility != Visibility.Visible || element.ActualWidth <= 0)
                    continue;
                var origin = element.TransformToVisual(root).TransformPoint(new Point(0, 0));
                rects.Add(new Rect(origin.X, origin.Y, element.ActualWidth, element.ActualHeight));
            }
            return rects;
        }
    }

    /// <summary>
    /// Search and alerts exclude each other: opening search closes alerts, and opening alerts
    /// closes search.
    /// </summary>
    private void ToggleSearch()
    {
        if (palette != null)
        {
            ClosePalette();
            return;
        }
        // Both overlays span both root rows and columns and are added after the tooltips, so they
        // draw above them.
        CloseAlerts();
        palette = new SearchPalette(CurrentAccount) { Rail = rail };
        Grid.SetRowSpan(palette, 2);
        Grid.SetColumnSpan(palette, 2);
        palette.Closed += (_, _) => ClosePalette();
        palette.Chosen += (_, destination) =>
        {
            ClosePalette();
            Go(destination);
        };
        root.Children.Add(palette);
        SyncTopBar();
    }

    private void ClosePalette()
    {
        if (palette != null)
        {
            root.Children.Remove(palette);
            palette = null;
            // Focus goes back to the list so keyboard shortcuts work again after the palette
            // closes.
            list.Focus(FocusState.Programmatic);
        }
        // Called even when nothing was open so the top bar's open states always match the
        // overlays.
        SyncTopBar();
    }

    private void ToggleAlerts()
    {
        if (alerts != null)
        {
            CloseAlerts();
            return;
        }
        ClosePalette();
        alerts = new AlertsPanel();
        // The alerts panel lines up with the top bar's right margin, 40 px down.
        alerts.Panel.Margin = new Thickness(0, 40, topBar.Margin.Right, 0);
        Grid.SetRowSpan(alerts, 2);
        Grid.SetColumnSpan(alerts, 2);
        alerts.Closed += (_, _) => CloseAlerts();
        alerts.Chosen += (_, destination) =>
        {
            CloseAlerts();
            Go(destination);
        };
        root.Children.Add(alerts);
        SyncTopBar();
    }

    private void CloseAlerts()
    {
        if (alerts != null)
        {
            root.Children.Remove(alerts);
            alerts = null;
            // Closing alerts marks them seen.
            AlertHistory.Shared.MarkSeen();
        }
        SyncTopBar();
    }

    /// <summary>
    /// Help sits in column 3, which is Auto-sized, so adding or removing it narrows or widens the
    /// other columns.
    /// </summary>
    private void ToggleHelp()
    {
        if (help != null)
        {
            content.Children.Remove(help);
            help = null;
            SyncTopBar();
            return;
        }
        help = new HelpPanel { Width = AssistantDefault, Margin = new Thickness(8, 4, 4, 4) };
        // In Panels the reader loses its right margin while help sits beside it; SyncTopBar
        // restores it when help closes.
        if (!IsWide)
            reader.Margin = new Thickness(8, 4, 0, 4);
        Grid.SetColumn(help, 3);
        help.Closed += (_, _) => ToggleHelp();
        help.AddAccountRequested += (_, _) => ShowSheet(AccountSheet.Picker());
        content.Children.Add(help);
        SyncTopBar();
    }

    private void SyncTopBar()
    {
        if (help == null && !IsWide)
            reader.Margin = new Thickness(8, 4, 4, 4);
        topBar.SetOpen(palette != null, alerts != null, help != null);
    }

    /// <summary>
    /// Routes every navigation target: a message picks its mailbox and queues it in the list before
    /// the account is shown; combined views and account views only change the rail selection.
    /// </summary>
    private void Go(Destination destination)
    {
        switch (destination)
        {
            // Picking the mailbox and calling RevealNext before ShowAccount means the sidebar
            // built for the account opens on that mailbox.
            case Destination.Message(var message):
                MailboxSidebar.Pick(message.AccountId, message.MailboxPath);
                list.RevealNext(message);
                ShowAccount(message.AccountId);
                break;
            case Destination.Mailbox(var account, var path):
                MailboxSidebar.Pick(account.Id, path);
                ShowAccount(account.Id);
                break;
            case Destination.Combined(var view):
                rail.Select(new RailSelection.Shortcut(view));
                break;
            case Destination.AccountView(var id):
                rail.Select(new RailSelection.Account(id));
                break;
        }
    }

    /// <summary>
    /// When the account is already selected, the sidebar is rebuilt directly instead of selecting
    /// it again, so the picked mailbox still takes effect.
    /// </summary>
    private void ShowAccount(Guid id)
    {
        if (rail.Selection is RailSelection.Account account && account.Id == id)
        {
            ShowSidebar();
            return;
        }
        rail.Select(new RailSelection.Account(id));
    }

    /// <summary>
    /// Shows a bottom banner, optionally with an action button, then hides it after a delay unless
    /// a newer banner replaced it.
    /// </summary>
    internal async void ShowBanner(string text, bool isError, Action? undo = null, int seconds = 0, string action = "Undo")
    {
        // Remembers this banner's number; the check after the delay compares it with the latest.
        var shown = ++bannerShown;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        var message = Ui.Text(text, 13, FontWeights.Medium,
            isError ? Windows.UI.Color.FromArgb(255, 255, 158, 148) : Ui.Primary, null);
        message.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(message);
        if (undo != null)
        {
            var label = Ui.Text(action, 13, FontWeights.SemiBold, Ui.Accent, null);
            var button = new PlainButton(true) { Content = label, VerticalAlignment = VerticalAlignment.Center };
            button.Click += (_, _) =>
            {
                banner.Opacity = 0;
                banner.IsHitTestVisible = false;
                undo();
            };
            // The default "Undo" action is announced to screen readers as "Undo Send".
            AutomationProperties.SetName(button, action == "Undo" ? "Undo Send" : action);
            row.Children.Add(button);
        }
        banner.Child = row;
        banner.Opacity = 1;
        // The banner takes pointer input only when it has a button.
        banner.IsHitTestVisible = undo != null;
        // With an action the banner stays at least 2.5 s, or longer if the caller asks, e.g. 10
        // seconds gives 10 s; errors stay 5 s and plain notices 2.5 s.
        await Task.Delay(undo != null ? Math.Max(2500, seconds * 1000) : isError ? 5000 : 2500);
        // A newer banner has taken over when the numbers differ, so this one must not hide it.
        if (shown == bannerShown)
        {
            banner.Opacity = 0;
            banner.IsHitTestVisible = false;
        }
    }

    /// <summary>
    /// Shows an account sheet over the whole window; a second sheet is ignored while one is open.
    /// </summary>
    internal void ShowSheet(AccountSheet newSheet)
    {
        if (sheet != null)
            return;
        tooltips.Hide();
        sheet = newSheet;
        Grid.SetRowSpan(newSheet, 2);
        Grid.SetColumnSpan(newSheet, 2);
        newSheet.Closed += (_, _) =>
        {
            root.Children.Remove(newSheet);
            // Clears the field only if it still refers to this sheet.
            if (sheet == newSheet)
                sheet = null;
        };
        root.Children.Add(newSheet);
    }

    private bool IsWide => layout != MailLayoutStyle.Panels;

    private bool IsMinimal => layout == MailLayoutStyle.Minimal;

    /// <summary>
    /// Gap left of the list: 8 in Panels, 6 in Minimal and 1 in the other wide styles, where a 1 px
    /// separator line fills it.
    /// </summary>
    private double ListGap => layout switch
    {
        MailLayoutStyle.Panels => 8,
        MailLayoutStyle.Minimal => 6,
        _ => 1
    };

    /// <summary>
    /// Adds the wide-layout extras once (separator, Minimal edge, assistant host and handle, Spark
    /// toggle), wires the reader and list to them, and applies the first layout.
    /// </summary>
    private void SetUpLayouts()
    {
        Grid.SetColumn(separator, 1);
        content.Children.Add(separator);
        Grid.SetColumn(minimalEdge, 1);
        content.Children.Add(minimalEdge);
        assistantHost.Children.Add(assistantLine);
        Grid.SetColumn(assistantHost, 2);
        content.Children.Add(assistantHost);

        // On the leading edge, so dragging resizes the assistant column from its left side.
        assistantHandle = new ColumnResizeHandle
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            IsOnLeadingEdge = true,
            CurrentWidth = () => AssistantWidth,
            Resize = width =>
            {
                savedAssistant = Math.Min(Math.Max(width, AssistantRange.Lower),
                    Math.Max(AssistantRange.Lower, Math.Min(AssistantRange.Upper, AssistantMaximum)));
                FitColumns();
            },
            Ended = () => AppSettings.Set(AssistantKey, savedAssistant),
            Reset = () => { savedAssistant = AssistantDefault; FitColumns(); }
        };
        // The assistant column is column 2, which in wide styles is no longer used by the reader.
        Grid.SetColumn(assistantHandle, 2);
        content.Children.Add(assistantHandle);

        Grid.SetColumn(sparkToggle, 1);
        content.Children.Add(sparkToggle);

        // The back button and opening a message only matter in wide styles; OpenReader returns
        // early in Panels.
        reader.BackRequested += (_, _) => CloseReader();
        list.Opened += (_, message) => OpenReader(message);
        list.NavigateRequested += (_, key) => sidebar?.Show(key);

        // Layout is redone on the dispatcher whenever either AI setting changes, since the
        // assistant and Spark views depend on AI being enabled.
        EventHandler changed = (_, _) => DispatcherQueue.TryEnqueue(ApplyLayout);
        Loaded += (_, _) =>
        {
            AskAISettings.Changed += changed;
            AISettings.Changed += changed;
        };
        Unloaded += (_, _) =>
        {
            AskAISettings.Changed -= changed;
            AISettings.Changed -= changed;
        };
        ApplyLayout();
    }

    /// <summary>
    /// Applies Look.Layout: rearranges the columns, moves the reader, sets margins and colours,
    /// then refits widths, tabs and visibility.
    /// </summary>
    private void ApplyLayout()
    {
        var style = Look.Layout;
        var fromWide = false;
        if (style != layout)
        {
            var wasWide = IsWide;
            // True only when going from a wide style back to Panels, where the reader must show
            // the selection again because it was hidden.
            fromWide = wasWide && style == MailLayoutStyle.Panels;
            layout = style;
            // Any layout change closes the reader overlay.
            isReaderOpen = false;
            // Entering a wide style from Panels clears the selection, so the reader doesn't open
            // over the list straight away.
            if (IsWide && !wasWide)
                list.ClearSelection();
        }
        list.RowStyle = layout switch
        {
            MailLayoutStyle.Panels => ListStyle.Card,
            MailLayoutStyle.Spark => ListStyle.Spark,
            _ => ListStyle.Line
        };

        var columns = content.ColumnDefinitions;
        // Panels: list and reader sit side by side in columns 1 and 2, with a 4 px reader margin
        // on the right unless help is open.
        if (!IsWide)
        {
            columns[1].Width = new GridLength(ListWidth + 8);
            columns[2].Width = new GridLength(1, GridUnitType.Star);
            list.Margin = new Thickness(8, 4, 0, 4);
            Grid.SetColumn(reader, 2);
            reader.Margin = new Thickness(8, 4, help == null ? 4 : 0, 4);
            reader.ShowsBack = false;
            reader.SurfaceRadius = new CornerRadius(8);
            if (sidebarHandle != null)
                sidebarHandle.Margin = new Thickness(0);
            panel.Background = Ui.Brush(WindowBackground);
            if (fromWide)
                reader.Show(list.SelectedMessage);
        }
        else
        {
            // Wide styles: the list column takes the free space and the reader is placed in the
            // same column, on top of the list, with a back button.
            columns[1].Width = new GridLength(1, GridUnitType.Star);
            var gap = ListGap;
            list.Margin = new Thickness(gap, 0, 0, 0);
            // Putting the reader in column 1 frees column 2 for the assistant, which
            // FitWideColumns sizes.
            Grid.SetColumn(reader, 1);
            reader.Margin = list.Margin;
            reader.ShowsBack = true;
            var radius = new CornerRadius(IsMinimal ? 10 : 0);
            list.SurfaceRadius = radius;
            reader.SurfaceRadius = radius;
            separator.Background = Ui.Brush(Look.Separator);
            minimalEdge.Margin = new Thickness(gap, 0, 0, 0);
            minimalEdge.BorderBrush = Ui.Brush(Look.ContentEdge);
            if (sidebarHandle != null)
                sidebarHandle.Margin = new Thickness(IsMinimal ? -1 : -4, 0, 0, 0);
            panel.Background = Ui.Brush(IsMinimal ? Look.WideSidebar : Look.List);
            LayOutAssistant();
            LayOutSpark();
        }
        // Panels and Minimal tabs blend with the window background; Wide and Spark tabs use the
        // list colour.
        workspaceTabs.PanelColor = layout is MailLayoutStyle.Panels or MailLayoutStyle.Minimal
            ? WindowBackground : Look.List;
        // Layout changes can add or remove Minimal's home, so it is updated before the widths and
        // visibility.
        UpdateHome(sidebar?.Source);
        FitColumns();
        FitTabs();
        ApplyMailVisibility();
    }

    /// <summary>
    /// Spark never shows the side assistant; Minimal uses its own toggle, while the other wide
    /// styles use the shared Look setting.
    /// </summary>
    private bool ShowsAssistant =>
        IsWide && AISettings.IsEnabled && layout != MailLayoutStyle.Spark &&
        (IsMinimal ? minimalAssistantOpen : Look.WideShowsAssistant);

    /// <summary>
    /// In wide styles the sidebar's room leaves space for the assistant's minimum plus a 1 px line,
    /// when it shows.
    /// </summary>
    private double WideSidebarWidth => ColumnWidth(savedSidebar, SidebarRange,
        Room - (ShowsAssistant ? AssistantRange.Lower + 1 : 0) - FlexibleMinimum - 1);

    private double WideSidebarMaximum => Room - AssistantWidth - FlexibleMinimum - 2;

    /// <summary>
    /// E.g. Room 1400 and sidebar 240 leave 1400 − 240 − 380 − 2 = 778, so a saved 340 stays 340
    /// and anything above 520 is capped.
    /// </summary>
    private double AssistantWidth => !ShowsAssistant ? 0
        : ColumnWidth(savedAssistant, AssistantRange, Room - WideSidebarWidth - FlexibleMinimum - 2);

    private double AssistantMaximum => Room - WideSidebarWidth - FlexibleMinimum - 2;

    /// <summary>
    /// Sizes the sidebar and assistant column in the wide styles; column 2 is always given a fixed
    /// width here, 0 when the assistant is hidden.
    /// </summary>
    private void FitWideColumns()
    {
        if (sidebar is { } mail && Math.Abs(mail.Width - WideSidebarWidth) > 0.1)
            mail.Width = WideSidebarWidth;
        // The assistant column adds the gap before the assistant: 6 in Minimal, or 1 for the
        // separator line.
        var assistantColumnWidth = ShowsAssistant ? AssistantWidth + (IsMinimal ? 6 : 1) : 0;
        var assistantColumn = content.ColumnDefinitions[2];
        // Panels leaves column 2 as Star, whose Value isn't a pixel width, so Auto or Star are
        // always replaced.
        if (assistantColumn.Width.IsAuto || assistantColumn.Width.IsStar ||
            Math.Abs(assistantColumn.Width.Value - assistantColumnWidth) > 0.1)
            assistantColumn.Width = new GridLength(assistantColumnWidth);
    }

    /// <summary>
    /// Sets every mail element's visibility from isShowingMail, the layout, the reader state,
    /// Minimal's home and Spark's AI view.
    /// </summary>
    private void ApplyMailVisibility()
    {
        static Visibility Shown(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

        var mail = isShowingMail;
        if (!IsWide)
        {
            list.Visibility = Shown(mail);
            list.Opacity = 1;
            list.IsHitTestVisible = true;
            list.IsCovered = false;
            reader.Visibility = Shown(mail);
            if (sidebarHandle != null)
                sidebarHandle.Visibility = Shown(mail);
            if (listHandle != null)
                listHandle.Visibility = Shown(mail);
            separator.Visibility = Visibility.Collapsed;
            minimalEdge.Visibility = Visibility.Collapsed;
            assistantHost.Visibility = Visibility.Collapsed;
            if (assistantHandle != null)
                assistantHandle.Visibility = Visibility.Collapsed;
            if (home != null)
                home.Visibility = Visibility.Collapsed;
            if (sparkAI != null)
                sparkAI.Visibility = Visibility.Collapsed;
            sparkToggle.Visibility = Visibility.Collapsed;
            return;
        }

        // Spark's AI view replaces the list and reader while it is on.
        var showsSparkAI = layout == MailLayoutStyle.Spark && Look.SparkShowsAI && AISettings.IsEnabled;
        // Spark's AI view wins over an open reader, which is treated as closed.
        var readerOpen = isReaderOpen && !showsSparkAI;
        // Minimal's home takes the list's place, so the list hides whenever a home exists.
        var showsList = mail && home == null && !showsSparkAI;
        list.Visibility = Shown(showsList);
        // Under an open reader the list is kept in layout, only transparent and not hit-testable.
        list.Opacity = readerOpen ? 0 : 1;
        list.IsHitTestVisible = !readerOpen;
        list.IsCovered = readerOpen;
        if (home != null)
        {
            home.Visibility = Shown(mail);
            home.Opacity = readerOpen ? 0 : 1;
            home.IsHitTestVisible = !readerOpen;
        }
        reader.Visibility = Shown(mail && readerOpen);
        if (sidebarHandle != null)
            sidebarHandle.Visibility = Shown(mail);
        // The list handle is only used in Panels, since wide styles size the list through the Star
        // column.
        if (listHandle != null)
            listHandle.Visibility = Visibility.Collapsed;
        separator.Visibility = Shown(mail && !IsMinimal);
        minimalEdge.Visibility = Shown(mail && IsMinimal);
        assistantHost.Visibility = Shown(mail && ShowsAssistant);
        if (assistantHandle != null)
        {
            assistantHandle.Visibility = Shown(mail && ShowsAssistant);
            assistantHandle.Margin = new Thickness(IsMinimal ? -1 : -4, 0, 0, 0);
        }
        if (sparkAI != null)
            sparkAI.Visibility = Shown(mail && showsSparkAI);
        // The Spark toggle stays visible while AI is on, and while mail shows only when the reader
        // is closed.
        sparkToggle.Visibility = Shown(mail && layout == MailLayoutStyle.Spark && AISettings.IsEnabled &&
            (showsSparkAI || !readerOpen));
    }

    /// <summary>
    /// Opens the reader over the list in wide styles; in Panels the reader follows the selection
    /// instead.
    /// </summary>
    private void OpenReader(MessageSummary message)
    {
        if (!IsWide)
            return;
        reader.Show(message);
        isReaderOpen = true;
        ApplyMailVisibility();
        reader.FocusContent();
    }

    /// <summary>
    /// Closing clears the selection and returns focus to the list so keyboard navigation continues
    /// there.
    /// </summary>
    private void CloseReader()
    {
        if (!isReaderOpen)
            return;
        isReaderOpen = false;
        ApplyMailVisibility();
        list.ClearSelection();
        list.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// In Panels the reader always shows the selection, even null. In wide styles it follows the
    /// selection only while open and closes when the selection is emptied.
    /// </summary>
    private void OnListSelection()
    {
        if (!IsWide)
        {
            reader.Show(list.SelectedMessage);
            return;
        }
        if (!isReaderOpen)
            return;
        if (list.SelectedMessage is { } message)
        {
            reader.Show(message);
            return;
        }
        CloseReader();
    }

    /// <summary>
    /// A new list source closes the wide reader, since the message it shows may not belong to the
    /// new list.
    /// </summary>
    private void OnSourceChanged(ListSource? source)
    {
        if (IsWide && isReaderOpen)
            isReaderOpen = false;
        UpdateHome(source);
        ApplyMailVisibility();
    }

    /// <summary>Minimal shows its home in place of the list for an inbox.</summary>
    private void UpdateHome(ListSource? source)
    {
        // Any other layout or source removes the home.
        if (!IsMinimal || source is not { Kind: ListKind.Mailbox, Role: MailboxRole.Inbox })
        {
            if (home != null)
            {
                content.Children.Remove(home);
                home = null;
            }
            return;
        }
        // The same inbox keeps its home; only the margin is refreshed, as the layout gap may have
        // changed.
        if (home != null && home.Identity == source.Identity)
        {
            home.Margin = list.Margin;
            return;
        }
        if (home != null)
            content.Children.Remove(home);
        home = new MinimalHome(source) { Margin = list.Margin };
        home.Opened += (_, message) =>
        {
            OpenReader(message);
            list.Reveal(message);
        };
        home.WaitingRequested += (_, _) => sidebar?.Show("label:followup");
        Grid.SetColumn(home, 1);
        // Inserted just before the reader so the reader, in the same column in wide styles, draws
        // above the home.
        content.Children.Insert(content.Children.IndexOf(reader), home);
    }

    /// <summary>
    /// Carries out Ask AI in the main window for each layout; Minimal keeps its own flag, so it
    /// reapplies the layout itself.
    /// </summary>
    private void ToggleAskAIInMain()
    {
        switch (layout)
        {
            // In Panels, Ask AI only clears the list's selection.
            case MailLayoutStyle.Panels:
                list.ClearSelection();
                return;
            case MailLayoutStyle.Wide:
                Look.WideShowsAssistant = !Look.WideShowsAssistant;
                return;
            case MailLayoutStyle.Spark:
                Look.SparkShowsAI = !Look.SparkShowsAI;
                return;
            case MailLayoutStyle.Minimal:
                minimalAssistantOpen = !minimalAssistantOpen;
                ApplyLayout();
                return;
        }
    }

    /// <summary>
    /// Creates the side assistant on first use, then restyles it: Minimal gets rounded corners, a 6
    /// px gap and an edge border, the other wide styles a 1 px separator line.
    /// </summary>
    private void LayOutAssistant()
    {
        if (!ShowsAssistant)
            return;
        if (assistantView == null)
        {
            // The view goes first in the host so the edge border, added after it, draws on top.
            assistantView = new AIChatView(assistantChat, true, true) { OnClose = CloseAssistant };
            assistantHost.Children.Insert(0, assistantView);
            assistantHost.Children.Add(assistantEdge);
        }
        assistantView.Surface = Look.Assistant;
        assistantView.SurfaceRadius = new CornerRadius(IsMinimal ? 10 : 0);
        assistantView.Margin = new Thickness(IsMinimal ? 6 : 1, 0, 0, 0);
        assistantLine.Background = Ui.Brush(Look.Separator);
        assistantLine.Visibility = IsMinimal ? Visibility.Collapsed : Visibility.Visible;
        assistantEdge.BorderBrush = Ui.Brush(Look.ContentEdge);
        assistantEdge.Margin = new Thickness(6, 0, 0, 0);
        assistantEdge.Visibility = IsMinimal ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Minimal clears its own flag and relayouts; other styles turn off the shared Look setting.
    /// </summary>
    private void CloseAssistant()
    {
        if (IsMinimal)
        {
            minimalAssistantOpen = false;
            ApplyLayout();
            return;
        }
        Look.WideShowsAssistant = false;
    }

    /// <summary>
    /// Builds Spark's AI view once, a header row over the chat, and refreshes its header and the
    /// mail/AI toggle on every layout pass.
    /// </summary>
    private void LayOutSpark()
    {
        if (layout != MailLayoutStyle.Spark)
            return;
        if (sparkAI == null)
        {
            sparkAI = new Grid { Background = Ui.Brush(Look.List) };
            sparkAI.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            sparkAI.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            sparkAI.Children.Add(sparkAIHeader);
            var chat = new AIChatView(sparkChat, true, false) { Surface = Look.List, SurfaceRadius = new CornerRadius(0) };
            Grid.SetRow(chat, 1);
            sparkAI.Children.Add(chat);
            Grid.SetColumn(sparkAI, 1);
            // Inserted before the toggle so the toggle draws above the AI view.
            content.Children.Insert(content.Children.IndexOf(sparkToggle), sparkAI);

            // The header is rebuilt only when the chat goes between empty and non-empty, which is
            // when the New Chat button's enabled state changes.
            var hadMessages = false;
            sparkChat.Changed += (_, _) => DispatcherQueue.TryEnqueue(() =>
            {
                if (hadMessages != sparkChat.Messages.Count > 0)
                {
                    hadMessages = sparkChat.Messages.Count > 0;
                    sparkAIHeader.Child = SparkAIHeader();
                }
            });
        }
        sparkAI.Margin = list.Margin;
        sparkAI.Background = Ui.Brush(Look.List);
        sparkAIHeader.Child = SparkAIHeader();
        sparkToggle.Child = SparkToggle();
    }

    private FrameworkElement SparkAIHeader()
    {
        var header = new Grid { ColumnSpacing = 12, Padding = new Thickness(52, 0, 20, 0) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Three columns: the titles, the New Chat pill, and a fixed 80 px column on the right.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });

        var titles = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(Ui.Text("Ask AI", 22, FontWeights.Bold, null, null));
        var provider = Ui.Text(AIProviders.Name(AISettings.Provider), 13, null, Ui.Secondary, null);
        provider.TextTrimming = TextTrimming.CharacterEllipsis;
        titles.Children.Add(provider);
        header.Children.Add(titles);

        var newChat = MessageReader.Button(
            brush => ObdevelIcons.View(ObdevelIcon.Compose, 17, brush, ObdevelIconBadge.None, null, 1.5),
            "New Chat", () => sparkChat.Reset(true), false);
        // With no messages New Chat is disabled and dimmed to 0.4.
        if (sparkChat.Messages.Count == 0)
        {
            newChat.IsEnabled = false;
            newChat.Opacity = 0.4;
        }
        var pill = MessageReader.Pill(new UIElement[] { newChat });
        Grid.SetColumn(pill, 1);
        header.Children.Add(pill);
        return header;
    }

    private FrameworkElement SparkToggle()
    {
        // Draws a 34 px accent-tinted circle behind the active button.
        static FrameworkElement Lit(PlainButton button, bool isOn)
        {
            var host = new Grid();
            if (isOn)
            {
                host.Children.Add(new Ellipse
                {
                    Width = 34,
                    Height = 34,
                    Fill = Ui.Brush(Windows.UI.Color.FromArgb(41, Ui.Accent.R, Ui.Accent.G, Ui.Accent.B))
                });
            }
            host.Children.Add(button);
            return host;
        }

        var showsAI = Look.SparkShowsAI;
        var mail = MessageReader.Button(
            brush => ObdevelIcons.View(ObdevelIcon.Envelope, 18, brush, ObdevelIconBadge.None, null, 1.5),
            "Mail", () => Look.SparkShowsAI = false, !showsAI);
        var askAI = MessageReader.Button(
            brush => MailTopBar.Stroked("M10,4 C10.6,7.6 12.4,9.4 16,10 C12.4,10.6 10.6,12.4 10,16 C9.4,12.4 7.6,10.6 4,10 C7.6,9.4 9.4,7.6 10,4 Z M18,3 C18.2,4.4 18.6,4.8 20,5 C18.6,5.2 18.2,5.6 18,7 C17.8,5.6 17.4,5.2 16,5 C17.4,4.8 17.8,4.4 18,3 Z M17,15 C17.25,16.75 17.75,17.25 19.5,17.5 C17.75,17.75 17.25,18.25 17,20 C16.75,18.25 16.25,17.75 14.5,17.5 C16.25,17.25 16.75,16.75 17,15 Z", 18, brush),
            "Ask AI", () => Look.SparkShowsAI = true, showsAI);
        AutomationProperties.SetName(askAI, "Ask AI");
        return MessageReader.Pill(new UIElement[] { Lit(mail, !showsAI), Lit(askAI, showsAI) });
    }

    /// <summary>
    /// Turns key presses into shortcut actions from the real modifier states; nothing runs while an
    /// account sheet is open.
    /// </summary>
    private void OnShortcutKey(object sender, KeyRoutedEventArgs e)
    {
        static bool Down(VirtualKey key) =>
            InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

        if (sheet != null)
            return;
        // Keys that make no combo are left for other handlers.
        if (KeyCombo.From(e.Key, Down(VirtualKey.Control), Down(VirtualKey.Menu), Down(VirtualKey.Shift)) is not { } combo)
            return;
        // Tells Shortcuts whether focus is in a text input so it can skip shortcuts that would
        // clash with typing.
        var inTextField = XamlRoot != null &&
            FocusManager.GetFocusedElement(XamlRoot) is TextBox or PasswordBox or RichEditBox or AutoSuggestBox or ComboBox;
        // The key is marked handled only when the action actually ran.
        if (Shortcuts.Action(combo, inTextField, false) is { } action && Perform(action))
            e.Handled = true;
    }

    /// <summary>
    /// Runs a shortcut action and returns whether it applied; false leaves the key unhandled.
    /// Message actions need mail showing and a selection.
    /// </summary>
    private bool Perform(ShortcutAction action)
    {
        // With a page showing there is no selected message, so reply and forward return false.
        var inMail = !IsShowingPage;
        var selected = inMail ? list.SelectedMessage : null;
        switch (action)
        {
            case ShortcutAction.NewMessage:
                // New Message is left unhandled on the calendar page.
                if (IsShowingPage && rail.Selection is RailSelection.Shortcut { Kind: RailShortcut.Calendar })
                    return false;
                ComposeWindow.Show(new ComposeRequest.New(CurrentAccount ?? list.SelectedMessage?.AccountId));
                return true;
            case ShortcutAction.Reply:
            case ShortcutAction.ReplyAll:
                if (selected == null)
                    return false;
                reader.ReplyInline(action == ShortcutAction.ReplyAll, null);
                return true;
            case ShortcutAction.Forward:
                if (selected == null)
                    return false;
                ComposeWindow.Show(new ComposeRequest.Forward(selected));
                return true;
            case ShortcutAction.Archive:
                return inMail && list.PerformOnSelected(SwipeAction.Archive);
            case ShortcutAction.Delete:
                return inMail && list.PerformOnSelected(SwipeAction.Delete);
            case ShortcutAction.Junk:
                return inMail && list.PerformOnSelected(SwipeAction.Junk);
            case ShortcutAction.MoveToFolder:
                return inMail && list.PerformOnSelected(SwipeAction.Move);
            case ShortcutAction.ToggleRead:
                return inMail && list.PerformOnSelected(SwipeAction.ToggleRead);
            case ShortcutAction.ToggleFlag:
                return inMail && list.PerformOnSelected(SwipeAction.Flag);
            case ShortcutAction.NextMessage:
            case ShortcutAction.PreviousMessage:
                if (!inMail)
                    return false;
                list.Step(action == ShortcutAction.NextMessage ? 1 : -1);
                return true;
            case ShortcutAction.CommandPalette:
            case ShortcutAction.Search:
                ToggleSearch();
                return true;
            case ShortcutAction.CheckMail:
                list.CheckMail();
                return true;
            case ShortcutAction.AskAI:
                if (!inMail)
                    return false;
                if (sheet != null || !AISettings.IsEnabled)
                    return false;
                AskAIWindow.Toggle(ToggleAskAIInMain);
                return true;
            case ShortcutAction.SelectAll:
            {
                // Select All is refused in text inputs and while a sheet is open, so the normal
                // text selection still works.
                var blocked = !inMail || sheet != null || XamlRoot == null ||
                    FocusManager.GetFocusedElement(XamlRoot) is TextBox or RichEditBox or PasswordBox;
                if (blocked)
                    return false;
                // Wide styles toggle select-all in the list and report its result; Panels always
                // selects everything.
                if (IsWide)
                    return list.ToggleAll();
                list.SelectAll();
                return true;
            }
            case ShortcutAction.GoBack:
            case ShortcutAction.GoForward:
                // Back and forward step the history index; an index off either end returns false.
                return ShowHistory(historyIndex + (action == ShortcutAction.GoBack ? -1 : 1));
            default:
                return false;
        }
    }

    internal void ShowAccountView(Guid id) => Go(new Destination.AccountView(id));

    internal void ShowCombinedView(RailShortcut view) => Go(new Destination.Combined(view));

    /// <summary>
    /// Identifies a message by account, mailbox and Uid, so the same message found again counts as
    /// one entry.
    /// </summary>
    private static string HistoryKey(MessageSummary m) => $"{m.AccountId:N}/{m.MailboxPath}/{m.Uid}";

    /// <summary>
    /// Updates the reader for the new selection and records the selected message in the
    /// back/forward history.
    /// </summary>
    private void OnListSelectionChanged()
    {
        // In Panels a multi-selection shows a summary in the reader and is not recorded.
        if (!IsWide && list.SelectedMessages is { Count: > 1 } selection)
        {
            reader.ShowSelection(selection, list);
            return;
        }
        OnListSelection();
        if (list.SelectedMessage is not { } message)
            return;
        // Only a message different from the current entry is recorded, so the selection change
        // caused by ShowHistory doesn't add a duplicate.
        if (historyIndex < 0 || historyIndex >= history.Count ||
            HistoryKey(history[historyIndex]) != HistoryKey(message))
        {
            // Drops the forward entries first; e.g. [A, B, C] at index 0 plus D gives [A, D] at
            // index 1.
            history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
            history.Add(message);
            // Keeps the newest 100 entries by removing the oldest.
            if (history.Count > 100)
                history.RemoveRange(0, history.Count - 100);
            historyIndex = history.Count - 1;
        }
    }

    /// <summary>
    /// Moves to a history entry; the index is set before Go so, when the list reports that message
    /// selected, it matches the current entry and the forward entries survive.
    /// </summary>
    private bool ShowHistory(int index)
    {
        if (index < 0 || index >= history.Count)
            return false;
        historyIndex = index;
        Go(new Destination.Message(history[index]));
        return true;
    }
}
