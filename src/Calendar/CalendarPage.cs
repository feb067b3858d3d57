using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Obdevel.Controls;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.Calendar;
using Windows.System;

namespace Obdevel.Calendar;

/// <summary>
/// The calendar the mail window shows: the sidebar, a toolbar over the day, week, month or year
/// view, and the inspector behind a splitter. It holds the selection and the shown period, and
/// turns the views' clicks and drops into the store's writes.
/// </summary>
internal sealed class CalendarPage : UserControl
{
    private const string SidebarKey = "calendarShowsSidebar";

    private readonly CalendarStore store = CalendarStore.Shared;
    private readonly Grid root = new() { Padding = new Thickness(8, 4, 4, 4) };
    private readonly Grid toolbar = new() { Padding = new Thickness(4, 0, 4, 8), ColumnSpacing = 8 };
    private readonly Grid viewHost = new() { Background = CalendarUi.Brush(CalendarUi.PanelColor), CornerRadius = new CornerRadius(8) };
    private readonly Grid overlay = new() { Visibility = Visibility.Collapsed, Background = CalendarUi.Brush(CalendarUi.WithAlpha(Microsoft.UI.Colors.Black, 0.35)) };
    private readonly CalendarSidebar sidebar;
    private readonly CalendarInspector inspector;
    private ICalendarView view;
    private Action? dismiss;
    private string? selectedEventId;
    private DateTime? selectedDay;
    /// The day the person is on; Date is the first day its view shows.
    private DateTime picked = DateTime.Today;
    /// The occurrence last opened from outside the shown period, such as a search result.
    private CalendarOccurrence? opened;
    private int titleRequests;

    public CalendarPage()
    {
        IsTabStop = true;
        UseSystemFocusVisuals = false;
        Mode = CalendarModes.Saved;
        Date = Anchor(picked, Mode);

        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        sidebar = new CalendarSidebar(this) { Visibility = AppSettings.GetBool(SidebarKey, true) ? Visibility.Visible : Visibility.Collapsed };
        root.Children.Add(sidebar);

        var main = new Grid();
        main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        main.Children.Add(toolbar);
        Grid.SetRow(viewHost, 1);
        main.Children.Add(viewHost);
        Grid.SetColumn(main, 2);
        root.Children.Add(main);

        view = MakeView();
        viewHost.Children.Add(view.Element);

        inspector = new CalendarInspector(this);
        var handle = new ColumnResizeHandle
        {
            IsOnLeadingEdge = true,
            HorizontalAlignment = HorizontalAlignment.Center,
            CurrentWidth = () => inspector.Width,
            Resize = inspector.SetWidth,
            Ended = inspector.SaveWidth,
            Reset = inspector.ResetWidth,
        };
        Grid.SetColumn(handle, 3);
        root.Children.Add(handle);
        Grid.SetColumn(inspector, 4);
        root.Children.Add(inspector);

        Grid.SetColumnSpan(overlay, 5);
        overlay.Tapped += (_, e) => { if (e.OriginalSource == overlay) dismiss?.Invoke(); };
        root.Children.Add(overlay);
        Content = root;
        DrawToolbar();

        EventHandler changed = (_, _) => DispatcherQueue.TryEnqueue(RefreshAll);
        EventHandler<(string Message, bool IsError)> notice = (_, n) => DispatcherQueue.TryEnqueue(() => App.ShowBanner(n.Message));
        EventHandler<Dictionary<string, string>> renamed = (_, map) => DispatcherQueue.TryEnqueue(() =>
        {
            if (selectedEventId is { } id && map.TryGetValue(id, out var now)) SelectedEventId = now;
        });
        EventHandler zones = (_, _) => ShowView();
        Loaded += (_, _) =>
        {
            // Subscribed while shown, so the shared store does not keep a hidden page alive.
            store.Changed += changed;
            store.Notice += notice;
            store.Renamed += renamed;
            CalendarTimeZones.Shared.Changed += zones;
            _ = store.Refresh(TimeSpan.FromMinutes(5));
            RefreshAll();
            Focus(FocusState.Programmatic);
        };
        Unloaded += (_, _) =>
        {
            store.Changed -= changed;
            store.Notice -= notice;
            store.Renamed -= renamed;
            CalendarTimeZones.Shared.Changed -= zones;
        };
        KeyDown += OnKey;
    }

    public event EventHandler? SelectionChanged;

    public CalendarMode Mode { get; private set; }

    /// The first day the view shows: the week's start for a whole week, otherwise the day itself.
    public DateTime Date { get; private set; }

    public string? SelectedEventId
    {
        get => selectedEventId;
        set
        {
            if (value == selectedEventId) return;
            selectedEventId = value;
            if (value is not null) selectedDay = null;
            view.ShowSelection();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public DateTime? SelectedDay
    {
        get => selectedDay;
        set
        {
            selectedDay = value?.Date;
            if (value is { } day) picked = day.Date;
            view.ShowSelection();
            sidebar.Refresh();
        }
    }

    /// A request for the editor to focus the title, counted so a second request is a new one.
    public (string Id, int Value)? TitleRequest { get; private set; }

    public DateTime? SidebarDay => selectedDay ?? picked;

    public (DateTime Start, DateTime End)? BandedDays => Mode is CalendarMode.Day or CalendarMode.Week
        ? (ShownInterval.from, ShownInterval.to.AddDays(-1)) : null;

    private static int Count(CalendarMode mode) => mode == CalendarMode.Day ? 1 : CalendarViewSettings.DayCount;

    public (DateTime from, DateTime to) ShownInterval
        => CalendarShown.Interval(Mode, Date, Count(Mode), CalendarViewSettings.ShowsWeekends);

    public CalendarOccurrence? SelectedOccurrence
    {
        get
        {
            if (selectedEventId is not { } id) return null;
            // The pending event is found wherever it is, so is one opened from a search.
            if (store.Pending?.Occurrence is { } pending && pending.Id == id) return pending;
            return OccurrencesAround().FirstOrDefault(o => o.Id == id) ?? (opened?.Id == id ? opened : null);
        }
    }

    public IEnumerable<CalendarOccurrence> OccurrencesAround()
    {
        var (from, to) = ShownInterval;
        return CalendarShown.Occurrences(from, to);
    }

    /// A whole week starts on the week's first day; a week of working days on its first too.
    private static DateTime Anchor(DateTime day, CalendarMode mode)
        => mode == CalendarMode.Week && CalendarViewSettings.DayCount == (CalendarViewSettings.ShowsWeekends ? 7 : 5)
            ? CalendarShown.WeekStart(day) : day.Date;

    public void Pick(CalendarMode mode) => ShowDay(picked, mode);

    public void ShowDay(DateTime day, CalendarMode mode)
    {
        picked = day.Date;
        Date = Anchor(picked, mode);
        if (mode != Mode)
        {
            Mode = mode;
            AppSettings.SetString(CalendarModes.StorageKey, mode.Raw());
            ShowView();
        }
        else
            view.Refresh();
        sidebar.Refresh();
        inspector.Refresh();
        DrawToolbar();
    }

    private void Step(int steps)
    {
        picked = CalendarShown.Step(Mode, picked, steps, Count(Mode), CalendarViewSettings.ShowsWeekends);
        ShowDay(picked, Mode);
    }

    public void Reveal(DateTimeOffset at, string? occurrenceId = null)
    {
        ShowDay(CalendarTime.Day(at), Mode);
        SelectedEventId = occurrenceId;
        view.ShowSelection();
    }

    public void Open(string occurrenceId, bool editsTitle = false)
    {
        if (editsTitle) TitleRequest = (occurrenceId, ++titleRequests);
        inspector.ShowManual();
        SelectedEventId = occurrenceId;
        inspector.Refresh();
    }

    public void OpenFromSearch(CalendarOccurrence occurrence)
    {
        opened = occurrence;
        Reveal(occurrence.Start, occurrence.Id);
    }

    private ICalendarView MakeView() => Mode switch
    {
        CalendarMode.Day or CalendarMode.Week => new CalendarTimeGrid(this, Mode),
        CalendarMode.Month => new CalendarMonthView(this),
        _ => new CalendarYearView(this),
    };

    private void ShowView()
    {
        view.CancelDrag();
        view = MakeView();
        viewHost.Children.Clear();
        viewHost.Children.Add(view.Element);
    }

    private void RefreshAll()
    {
        view.Refresh();
        sidebar.Refresh();
        inspector.Refresh();
        DrawToolbar();
    }

    // --- Toolbar ----------------------------------------------------------------------------

    private void DrawToolbar()
    {
        toolbar.Children.Clear();
        toolbar.ColumnDefinitions.Clear();
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(CalendarUi.GlassCircle("sidebar.left", 32, 15, "Show or Hide Calendars", () =>
        {
            var shows = sidebar.Visibility != Visibility.Visible;
            sidebar.Visibility = shows ? Visibility.Visible : Visibility.Collapsed;
            AppSettings.Set(SidebarKey, shows);
        }));
        left.Children.Add(CalendarUi.GlassCircle("chevron.left", 32, 13, "Previous (Ctrl+Left)", () => Step(-1)));
        left.Children.Add(CalendarUi.GlassCircle("chevron.right", 32, 13, "Next (Ctrl+Right)", () => Step(1)));
        left.Children.Add(CalendarUi.Capsule("Today", null, () => ShowDay(DateTime.Today, Mode), "Go to Today (T)"));
        var title = CalendarUi.Text(Title(), 20, CalendarUi.Bold);
        title.VerticalAlignment = VerticalAlignment.Center;
        title.Margin = new Thickness(8, 0, 0, 0);
        left.Children.Add(title);
        toolbar.Children.Add(left);

        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        var modes = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var mode in CalendarModes.All) modes.Children.Add(ModeTab(mode));
        right.Children.Add(new Border
        {
            Padding = new Thickness(3), CornerRadius = new CornerRadius(16), Background = CalendarUi.Brush(Ui.White(0.04)),
            BorderBrush = CalendarUi.Brush(Ui.White(0.06)), BorderThickness = new Thickness(1), Child = modes,
        });
        PlainButton? options = null;
        options = CalendarUi.GlassCircle("calendar.day.timeline.left", 32, 15, "View Options", () => OptionsMenu().ShowAt(options!));
        right.Children.Add(options);
        var undo = CalendarUi.GlassCircle("arrow.uturn.backward", 32, 15, store.UndoName is { } name ? $"Undo {name} (Ctrl+Z)" : "Undo (Ctrl+Z)", store.Undo);
        undo.IsEnabled = store.CanUndo;
        right.Children.Add(undo);
        var add = CalendarUi.GlassCircle("plus", 32, 15, "New Event (Ctrl+N)", NewEventNow);
        add.IsEnabled = store.CanStartNewEvent;
        right.Children.Add(add);
        Grid.SetColumn(right, 2);
        toolbar.Children.Add(right);
    }

    private string Title() => Mode switch
    {
        CalendarMode.Day => CalendarUi.Format(Date, "dddd d MMMM yyyy"),
        CalendarMode.Year => Date.Year.ToString(),
        _ => CalendarUi.Format(Mode == CalendarMode.Week ? Date : picked, "MMMM yyyy"),
    };

    private FrameworkElement ModeTab(CalendarMode mode)
    {
        var isOn = mode == Mode;
        var face = new Border { Height = 26, Padding = new Thickness(12, 0, 12, 0), CornerRadius = new CornerRadius(13) };
        return CalendarUi.Button(face, (hovering, _, _) =>
        {
            face.Background = CalendarUi.Brush(isOn ? Ui.White(0.10) : Microsoft.UI.Colors.Transparent);
            var label = CalendarUi.Text(mode.Title(), 12.5, isOn ? CalendarUi.Semibold : CalendarUi.Medium,
                isOn ? Ui.Primary : hovering ? Ui.White(0.75) : Ui.Secondary);
            label.VerticalAlignment = VerticalAlignment.Center;
            face.Child = label;
        }, () => Pick(mode), $"{mode.Title()} ({char.ToUpperInvariant(mode.Key())})");
    }

    private MenuFlyout OptionsMenu()
    {
        var days = new MenuFlyoutSubItem { Text = "Days in Week View" };
        foreach (var count in CalendarShown.DayCounts)
            days.Items.Add(CalendarUi.ToggleItem($"{count} Days", CalendarViewSettings.DayCount == count, () => ShowDays(count)));
        return CalendarUi.Menu(days,
            CalendarUi.ToggleItem("Show Weekends", CalendarViewSettings.ShowsWeekends, ToggleWeekends),
            CalendarUi.ToggleItem("Show Week Numbers", CalendarViewSettings.ShowsWeekNumbers, () =>
            {
                CalendarViewSettings.ShowsWeekNumbers = !CalendarViewSettings.ShowsWeekNumbers;
                ShowView();
                sidebar.Refresh();
            }),
            CalendarUi.ToggleItem("Show Declined Events", store.ShowsDeclined, () => store.ShowsDeclined = !store.ShowsDeclined));
    }

    private void ShowDays(int count)
    {
        CalendarViewSettings.DayCount = count;
        Date = Anchor(picked, CalendarMode.Week);
        if (Mode == CalendarMode.Week) ShowView();
        ShowDay(picked, CalendarMode.Week);
    }

    private void ToggleWeekends()
    {
        CalendarViewSettings.ShowsWeekends = !CalendarViewSettings.ShowsWeekends;
        Date = Anchor(picked, Mode);
        ShowView();
        ShowDay(picked, Mode);
    }

    // --- Keys -------------------------------------------------------------------------------

    private static bool IsDown(VirtualKey key)
        => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        bool control = IsDown(VirtualKey.Control), shift = IsDown(VirtualKey.Shift);
        // Typing in a field is not a shortcut; Escape still reaches the page.
        if (e.OriginalSource is TextBox or RichEditBox or PasswordBox && e.Key != VirtualKey.Escape) return;
        switch (e.Key)
        {
            case VirtualKey.Escape:
                if (view.CancelDrag()) view.Refresh();
                else if (dismiss is not null) dismiss();
                else if (selectedEventId is not null) SelectedEventId = null;
                else SelectedDay = null;
                break;
            case VirtualKey.N when control: NewEventNow(); break;
            case VirtualKey.Z when control && shift:
            case VirtualKey.Y when control: store.Redo(); break;
            case VirtualKey.Z when control: store.Undo(); break;
            case VirtualKey.E when control && shift: ToggleWeekends(); break;
            case VirtualKey.Left when control: Step(-1); break;
            case VirtualKey.Right when control: Step(1); break;
            case VirtualKey.T when !control: ShowDay(DateTime.Today, Mode); break;
            case VirtualKey.D when !control: Pick(CalendarMode.Day); break;
            case VirtualKey.W when !control: Pick(CalendarMode.Week); break;
            case VirtualKey.M when !control: Pick(CalendarMode.Month); break;
            case VirtualKey.Y when !control: Pick(CalendarMode.Year); break;
            case >= VirtualKey.Number2 and <= VirtualKey.Number9 when !control:
                ShowDays(e.Key - VirtualKey.Number0);
                break;
            case VirtualKey.Enter when selectedEventId is { } id: Open(id); break;
            default: return;
        }
        e.Handled = true;
    }

    // --- Events -----------------------------------------------------------------------------

    /// A new event on the day shown, at the next whole hour.
    private void NewEventNow() => NewEventAt(CalendarTime.On(picked, (DateTime.Now.Hour + 1) * 60), false);

    public void NewEventAt(DateTimeOffset start, bool isAllDay)
    {
        if (store.NewDraft(start, null, isAllDay) is { } draft) Begin(draft);
    }

    public void Create(DateTimeOffset start, DateTimeOffset end, bool isAllDay)
    {
        if (store.NewDraft(start, end, isAllDay) is { } draft) Begin(draft);
    }

    /// Shows the new event at once and opens it with the title to type.
    private void Begin(CalendarDraft draft)
    {
        if (store.BeginNewEvent(draft) is { } pending) Open(pending.Id, true);
    }

    public void DropOccurrence(CalendarOccurrence occurrence, DateTimeOffset start, DateTimeOffset end, bool isAllDay, bool copy)
    {
        if (store.IsPending(occurrence))
        {
            if (store.MovePending(start, end, isAllDay) is { } moved) SelectedEventId = moved.Id;
            return;
        }
        if (copy)
        {
            // A copy keeps the calendar and details but drops the guests and the repeat.
            if (store.Draft(occurrence) is { } draft
                && store.CreateEvent(draft with { Start = start, End = end, IsAllDay = isAllDay, Invitees = [], Rule = null }) is { } created)
                SelectedEventId = created.Id;
            return;
        }
        void Move(RecurrenceScope scope)
        {
            if (store.MoveEvent(occurrence, start, end, isAllDay, scope) is { } id) SelectedEventId = id;
        }
        if (occurrence.Entry.Repeats) AskScope(false, occurrence.Event.Title, true, Move, view.Refresh);
        else Move(RecurrenceScope.ThisEvent);
    }

    public void Delete(CalendarOccurrence occurrence)
    {
        if (store.IsPending(occurrence))
        {
            store.DiscardPending();
            SelectedEventId = null;
            return;
        }
        void Remove(RecurrenceScope scope)
        {
            if (selectedEventId == occurrence.Id) SelectedEventId = null;
            store.DeleteEvent(occurrence, scope);
        }
        if (occurrence.Entry.Repeats) AskScope(true, occurrence.Event.Title, true, Remove, () => { });
        else Remove(RecurrenceScope.AllEvents);
    }

    /// Asks which instances of a repeating event a change or a delete reaches.
    public void AskScope(bool deleting, string title, bool offersAll, Action<RecurrenceScope> choose, Action cancel)
    {
        var panel = new StackPanel { Spacing = 12, Padding = new Thickness(20), Width = 360 };
        var heading = CalendarUi.Text(deleting ? $"Delete “{title}”?" : $"Change “{title}”?", 14, CalendarUi.Semibold);
        panel.Children.Add(heading);
        var detail = CalendarUi.Text(deleting
            ? "This is a repeating event. Delete only this event, or this and all future events?"
            : "This is a repeating event. Change only this event, or this and all future events?", 12.5, null, Ui.Secondary);
        detail.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(detail);
        var buttons = new StackPanel { Spacing = 8 };
        void Add(string text, Action act) => buttons.Children.Add(CalendarUi.Capsule(text, null, () => { CloseOverlay(); act(); }, stretch: true));
        Add("Only This Event", () => choose(RecurrenceScope.ThisEvent));
        Add("All Future Events", () => choose(RecurrenceScope.FutureEvents));
        if (offersAll) Add("All Events", () => choose(RecurrenceScope.AllEvents));
        Add("Cancel", cancel);
        panel.Children.Add(buttons);
        ShowOverlay(new Border
        {
            Background = CalendarUi.Brush(CalendarUi.Card), CornerRadius = new CornerRadius(16),
            BorderBrush = CalendarUi.Brush(Ui.White(0.1)), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = panel,
        }, () => { CloseOverlay(); cancel(); });
    }

    public void ShowOverlay(FrameworkElement content, Action dismiss)
    {
        this.dismiss = dismiss;
        overlay.Children.Clear();
        overlay.Children.Add(content);
        overlay.Visibility = Visibility.Visible;
    }

    public void CloseOverlay()
    {
        dismiss = null;
        overlay.Children.Clear();
        overlay.Visibility = Visibility.Collapsed;
        Focus(FocusState.Programmatic);
    }

    /// A click selects, a double-click opens, a right-click shows the event's menu.
    public void Attach(EventHost host, CalendarOccurrence occurrence)
    {
        host.Tapped += (_, e) => { SelectedEventId = occurrence.Id; e.Handled = true; };
        host.DoubleTapped += (_, e) => { Open(occurrence.Id); e.Handled = true; };
        host.RightTapped += (_, e) =>
        {
            SelectedEventId = occurrence.Id;
            EventMenu(occurrence).ShowAt(host, e.GetPosition(host));
            e.Handled = true;
        };
    }

    public MenuFlyout EventMenu(CalendarOccurrence occurrence)
    {
        var entry = occurrence.Entry;
        var items = new List<MenuFlyoutItemBase> { CalendarUi.MenuItem("Get Info", "info.circle", () => Open(occurrence.Id)) };
        if (CanOpen(entry))
            items.Add(CalendarUi.MenuItem(OpenTitle(entry), entry.Google == null ? "envelope" : "arrow.up.forward.app", () => OpenSource(occurrence)));
        if (store.CanRespond(entry))
        {
            items.Add(new MenuFlyoutSeparator());
            var response = store.Response(entry);
            foreach (var (title, answer) in new[] { ("Accept", InviteResponse.Accepted), ("Maybe", InviteResponse.Tentative), ("Decline", InviteResponse.Declined) })
                items.Add(CalendarUi.ToggleItem(title, response == answer, () => _ = store.Respond(answer, entry), !store.IsResponding(entry)));
        }
        items.Add(new MenuFlyoutSeparator());
        var editable = store.CanEdit(entry) && !store.IsPending(occurrence);
        items.Add(CalendarUi.MenuItem("Duplicate", "plus.square.on.square", () =>
        {
            if (store.DuplicateEvent(occurrence) is { } copy) SelectedEventId = copy.Id;
        }, editable));
        if (store.CanEdit(entry) || store.IsPending(occurrence))
            items.Add(CalendarUi.MenuItem("Delete", "trash", () => Delete(occurrence), destructive: true));
        else if (entry.Google is null && entry.Local is null)
            items.Add(CalendarUi.MenuItem("Remove Invitation", "xmark.circle", () =>
            {
                if (selectedEventId == occurrence.Id) SelectedEventId = null;
                store.HideInvite(entry);
            }, destructive: true));
        return CalendarUi.Menu([.. items]);
    }

    /// What opens the event where it came from: the message it arrived in, or Google Calendar.
    public static string OpenTitle(CalendarEntry entry) => entry.Google is not null ? "Open in Google Calendar" : "Show in Mail";

    public static bool CanOpen(CalendarEntry entry) => entry.Google is not null ? entry.Google.Link is not null : entry.Message is not null;

    public void OpenSource(CalendarOccurrence occurrence)
    {
        var entry = occurrence.Entry;
        if (entry.Google?.Link is { } link && Uri.TryCreate(link, UriKind.Absolute, out var uri)) Ui.Open(uri);
        else if (entry.Message is { } message) App.ShowInMail(mail => mail.ShowMessage(message));
    }
}
