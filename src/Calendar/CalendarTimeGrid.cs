/*
 * Draws the day and week time grids and turns pointer drags on them into new, moved, copied or
 * resized events. The constructor builds four rows, attaches the input handlers and calls Refresh.
 * Refresh recomputes the shown days, their occurrences and a TimeGridLayout, then redraws the band
 * and the body from that layout. A drag runs through shared fields: a press calls Begin, moves
 * past a small threshold start the drag and redraw a ghost preview, and a release or lost capture
 * calls EndDrag, which commits through the page. The claimed flag keeps an event's own press from
 * also starting a new range on the body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Obdevel.Onboarding;
using Obdevel.Platform.Calendar;
using Windows.Foundation;

namespace Obdevel.Calendar;

/// <summary>
/// The day and week views: the all-day band over a scrolling day of hours, one column per shown
/// day, events placed by TimeGridLayout. Dragging an empty stretch creates an event, dragging an
/// event moves it (Alt or Ctrl copies), dragging its lower edge resizes it.
/// </summary>
internal sealed class CalendarTimeGrid : ICalendarView
{
    /// <summary>
    /// HourHeight is pixels per hour, so a full day is 24 * 48 = 1152 pixels tall; Snap is in
    /// minutes and Edge is the pixel band at a block's bottom that starts a resize instead of a
    /// move.
    /// </summary>
    private const double HourHeight = 48, HeaderHeight = 44, LaneHeight = 22, MinimumMinutes = 20, Snap = 15, Edge = 6;

    /// The time column: 62 for the primary clock, 54 more for each world clock, as the
    /// time-zone header lays its labels out.
    public static double Gutter => 62 + 54 * (CalendarTimeZones.Shared.Zones.Count - 1);

    private readonly CalendarPage page;
    private readonly CalendarStore store = CalendarStore.Shared;
    private readonly Grid root = new() { Background = CalendarUi.Brush(Microsoft.UI.Colors.Transparent) };
    private readonly Grid headings = new();
    private readonly Canvas band = new() { Background = CalendarUi.Brush(Microsoft.UI.Colors.Transparent) };
    private readonly Canvas hours = new() { Height = 24 * HourHeight };
    private readonly Canvas body = new() { Height = 24 * HourHeight, Background = CalendarUi.Brush(Microsoft.UI.Colors.Transparent) };
    /// <summary>
    /// The ghost canvas overlays the body but ignores hit testing, so pointer events during a drag
    /// still reach the body underneath.
    /// </summary>
    private readonly Canvas ghost = new() { IsHitTestVisible = false };
    private readonly ScrollViewer scroller = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    /// <summary>
    /// Holds every event host drawn in both the band and the body; each draw method removes only
    /// its own hosts before clearing, so the other surface's hosts stay listed.
    /// </summary>
    private readonly List<EventHost> hosts = [];
    private List<DateTime> days = [];
    private List<CalendarOccurrence> occurrences = [];
    /// <summary>
    /// Ids of occurrences that may be dragged; only their cards begin a move or resize when
    /// pressed.
    /// </summary>
    private HashSet<string> editable = [];
    private TimeGridLayout layout = new([], [], MinimumMinutes);
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? clock;

    /// <summary>
    /// Null while a drag makes a new range; otherwise it is the occurrence being moved or resized.
    /// </summary>
    private CalendarOccurrence? dragged;
    private DragResult? drop;
    private Point dragStart;
    private int originColumn;
    private double originMinutes;
    /// <summary>
    /// dragging turns true only after the pointer leaves the press threshold; claimed is set by an
    /// event card's press and cleared by the body's press handler.
    /// </summary>
    private bool resizing, dragging, cancelled, claimed;
    /// <summary>
    /// Non-null from Begin until EndDrag; moves and releases from any other pointer are ignored.
    /// </summary>
    private uint? pointer;

    public CalendarTimeGrid(CalendarPage page, CalendarMode mode)
    {
        this.page = page;
        Mode = mode;
        // Rows, top to bottom: day headings, the all-day band, a hairline, and the scrolling
        // hours.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var top = Row(new CalendarTimeZoneHeader(page, HeaderHeight), headings);
        root.Children.Add(top);
        var allDay = CalendarUi.Text("all-day", 10.5, CalendarUi.Medium, Ui.Tertiary);
        allDay.HorizontalAlignment = HorizontalAlignment.Right;
        allDay.Margin = new Thickness(0, 4, 8, 0);
        var bandRow = Row(allDay, band);
        Grid.SetRow(bandRow, 1);
        root.Children.Add(bandRow);
        var line = CalendarUi.Hairline();
        Grid.SetRow(line, 2);
        root.Children.Add(line);

        // Hour labels and events share one scrolled row, so the labels scroll with the events; the
        // ghost sits in the days column over the body.
        var day = Row(hours, body);
        Grid.SetColumn(ghost, 1);
        day.Children.Add(ghost);
        scroller.Content = day;
        Grid.SetRow(scroller, 3);
        root.Children.Add(scroller);

        // Both surfaces size their contents from ActualWidth, so they are redrawn whenever their
        // width changes.
        band.SizeChanged += (_, _) => DrawBand();
        body.SizeChanged += (_, _) => DrawBody();
        band.DoubleTapped += (_, e) =>
        {
            if (ColumnAt(band, e.GetPosition(band).X) is { } column) page.NewEventAt(CalendarTime.StartOfDay(days[column]), true);
        };
        body.DoubleTapped += (_, e) =>
        {
            // For example, y = 300 gives 375 minutes, which floors to 360, so the new event starts
            // at 6:00.
            var at = e.GetPosition(body);
            // A double-click starts a new hour on the half hour it falls in.
            if (ColumnAt(body, at.X) is { } column)
                page.NewEventAt(CalendarTime.On(days[column], Math.Floor(MinutesAt(at.Y) / 30) * 30), false);
        };
        body.PointerPressed += (_, e) =>
        {
            // A press an event already claimed bubbles here too; only a press on the empty grid
            // starts a new range.
            if (claimed) { claimed = false; return; }
            var point = e.GetCurrentPoint(body);
            if (point.Properties.IsLeftButtonPressed && store.CanStartNewEvent) Begin(null, point.Position, false, e.Pointer);
        };
        // Registered with handledEventsToo, so moves and releases arrive even when an event card
        // has marked them handled.
        body.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(OnPointerMoved), true);
        body.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(OnPointerReleased), true);
        // Losing capture ends the drag without dropping anything.
        body.PointerCaptureLost += (_, _) => EndDrag(false);
        root.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Escape && CancelDrag()) e.Handled = true;
        };
        root.Loaded += (_, _) =>
        {
            // The time line moves once a minute.
            clock = root.DispatcherQueue.CreateTimer();
            clock.Interval = TimeSpan.FromMinutes(1);
            // No redraw while dragging, because DrawBody clears and rebuilds the body's cards
            // mid-drag.
            clock.Tick += (_, _) => { if (!dragging) DrawBody(); };
            clock.Start();
            // Opens on the morning, or a little before now when today is shown.
            var minutes = days.Contains(DateTime.Today) ? CalendarTime.Minutes(DateTimeOffset.Now) - 120 : 7 * 60;
            // Away from today this gives 420 / 60 * 48 = 336 pixels, which is 7:00 at the top;
            // Math.Max keeps early times from scrolling above midnight.
            scroller.ChangeView(null, Math.Max(0, minutes) / 60 * HourHeight, null, true);
        };
        root.Unloaded += (_, _) => clock?.Stop();
        Refresh();
    }

    public CalendarMode Mode { get; }
    public FrameworkElement Element => root;

    /// A row split into the time column and the days.
    private static Grid Row(FrameworkElement gutter, FrameworkElement content)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Gutter) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(gutter);
        Grid.SetColumn(content, 1);
        row.Children.Add(content);
        return row;
    }

    public void Refresh()
    {
        // Day mode shows only the page's date; week mode asks CalendarShown for the configured day
        // count, with or without weekends.
        var shown = Mode == CalendarMode.Day ? [page.Date.Date]
            : CalendarShown.Days(page.Date, CalendarViewSettings.DayCount, CalendarViewSettings.ShowsWeekends);
        // Headings are rebuilt only when the shown days change, since each cell's tap handler
        // captures its own day.
        if (!shown.SequenceEqual(days)) { days = shown; DrawHeadings(); }
        // Fetches occurrences from midnight of the first shown day up to midnight after the last.
        occurrences = CalendarShown.Occurrences(days[0], days[^1].AddDays(1));
        editable = CalendarMonthView.Editable(occurrences);
        layout = new TimeGridLayout(days, occurrences, MinimumMinutes);
        DrawHours();
        DrawBand();
        DrawBody();
    }

    public void ShowSelection()
    {
        // Selection is updated on the existing cards without redrawing them.
        foreach (var host in hosts) host.SetSelected(host.Occurrence.Id == page.SelectedEventId);
        // Scrolls only when the selected block is not already wholly in view.
        if (layout.Blocks.FirstOrDefault(b => b.Occurrence.Id == page.SelectedEventId) is not { } block) return;
        // For a block from 9:00 to 10:30 the span is 432 to 504 pixels; when it is out of view the
        // scroll lands at 384, leaving one hour above it.
        double top = block.StartMinutes / 60 * HourHeight, bottom = block.EndMinutes / 60 * HourHeight;
        if (top < scroller.VerticalOffset || bottom > scroller.VerticalOffset + scroller.ViewportHeight)
            scroller.ChangeView(null, Math.Max(0, top - HourHeight), null);
    }

    public bool CancelDrag()
    {
        // Returning false leaves Escape unhandled when no drag is running.
        if (!dragging) return false;
        // Set before EndDrag so that later moves from the same press are ignored.
        cancelled = true;
        EndDrag(false);
        return true;
    }

    private void DrawHeadings()
    {
        headings.Children.Clear();
        headings.ColumnDefinitions.Clear();
        for (var i = 0; i < days.Count; i++)
        {
            var day = days[i];
            var isToday = CalendarTime.IsToday(day);
            headings.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) };
            line.Children.Add(CalendarUi.Text(CalendarUi.Format(day, "ddd"), 12.5, CalendarUi.Medium, Ui.Secondary));
            var number = CalendarUi.Text(day.Day.ToString(), 12.5, CalendarUi.Semibold, isToday ? Microsoft.UI.Colors.White : Ui.Primary, true);
            number.HorizontalAlignment = HorizontalAlignment.Center;
            number.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(new Border { MinWidth = 22, Height = 22, Padding = new Thickness(5, 0, 5, 0), CornerRadius = new CornerRadius(11),
                Background = isToday ? CalendarUi.Brush(CalendarUi.Accent) : null, Child = number });
            // The week number appears only in the first column.
            if (i == 0 && CalendarViewSettings.ShowsWeekNumbers)
            {
                var week = CalendarUi.Text($"W{CalendarTime.WeekOfYear(day)}", 11, CalendarUi.Medium, Ui.Tertiary, true);
                week.VerticalAlignment = VerticalAlignment.Center;
                line.Children.Add(week);
            }
            var cell = new Grid { Height = HeaderHeight, Background = CalendarUi.Brush(Microsoft.UI.Colors.Transparent), Children = { line } };
            // Tapping a heading opens that day in day view.
            cell.Tapped += (_, _) => page.ShowDay(day, CalendarMode.Day);
            Grid.SetColumn(cell, i);
            headings.Children.Add(cell);
        }
    }

    /// The hour labels, one column per time zone, the primary clock last.
    private void DrawHours()
    {
        hours.Children.Clear();
        var zones = CalendarTimeZones.Shared.Zones;
        for (var i = 0; i < zones.Count; i++)
        {
            // Each zone gets 54 pixels, and the last column stretches to the gutter's right edge;
            // with two zones the gutter is 116, spanning 0–54 and 54–116.
            double left = 54 * i, right = i == zones.Count - 1 ? Gutter : 54 * (i + 1);
            // Labels cover hours 1 to 23; nothing is drawn at midnight.
            for (var hour = 1; hour < 24; hour++)
            {
                // Other zones show that hour of the first shown day converted into their own time,
                // so their offsets follow that day.
                var text = zones[i].IsLocal ? CalendarUi.HourLabel(hour)
                    : CalendarUi.ZoneTime(CalendarTime.On(days[0], hour * 60), zones[i].TimeZone);
                var label = CalendarUi.Text(text, 10.5, CalendarUi.Medium, Ui.Tertiary, true);
                label.Width = right - left - 8;
                label.TextAlignment = TextAlignment.Right;
                Canvas.SetLeft(label, left);
                // Raised 8 pixels so the label sits across its hour line.
                Canvas.SetTop(label, hour * HourHeight - 8);
                hours.Children.Add(label);
            }
        }
    }

    private void DrawBand()
    {
        foreach (var child in band.Children.OfType<EventHost>()) hosts.Remove(child);
        band.Children.Clear();
        // At least one lane high even with no all-day events; three lanes give 3 * 22 + 4 = 70
        // pixels.
        band.Height = Math.Max(1, layout.Lanes) * LaneHeight + 4;
        var width = band.ActualWidth / days.Count;
        // Before layout the width is zero and nothing is drawn; the SizeChanged handler draws once
        // a width exists.
        if (width <= 0) return;
        foreach (var bar in layout.Bars)
        {
            // A bar that runs past the shown days loses its 2-pixel inset on that side so it meets
            // the edge.
            double inset = bar.ContinuesBefore ? 0 : 2, trailing = bar.ContinuesAfter ? 0 : 2;
            var host = new EventHost(bar.Occurrence, bar.Occurrence.Id == page.SelectedEventId,
                (selected, hovering) => CalendarEventViews.Bar(bar.Occurrence, bar.ContinuesBefore, bar.ContinuesAfter, selected, hovering))
            {
                Width = Math.Max(0, (bar.Last - bar.First + 1) * width - inset - trailing),
                Height = LaneHeight - 4,
            };
            // A bar from column 1 to 3 with 100-pixel columns starts at 102 and is 3 * 100 - 4 =
            // 296 wide.
            Canvas.SetLeft(host, bar.First * width + inset);
            Canvas.SetTop(host, 2 + bar.Lane * LaneHeight);
            hosts.Add(host);
            page.Attach(host, bar.Occurrence);
            band.Children.Add(host);
        }
    }

    private void DrawBody()
    {
        // Removes only the body's cards from hosts, keeping the band's.
        foreach (var child in body.Children.OfType<EventHost>()) hosts.Remove(child);
        body.Children.Clear();
        var width = body.ActualWidth / days.Count;
        if (width <= 0) return;
        // Hour lines across the full width, then vertical separators between day columns.
        for (var hour = 1; hour < 24; hour++) Place(CalendarUi.Hairline(), 0, hour * HourHeight, body.ActualWidth, 1);
        for (var column = 1; column < days.Count; column++) Place(CalendarUi.Hairline(true), column * width, 0, 1, body.Height);

        foreach (var block in layout.Blocks)
        {
            var occurrence = block.Occurrence;
            // Overlapping events split the column less 8 pixels; with 200-pixel columns and two
            // slots each slot is 96, and slot 1 starts at column * 200 + 98.
            var slot = (width - 8) / block.Slots;
            // Even a short event gets 20 minutes of height, 20 / 60 * 48 - 2 = 14 pixels.
            var height = Math.Max(block.EndMinutes - block.StartMinutes, MinimumMinutes) / 60 * HourHeight - 2;
            var host = new EventHost(occurrence, occurrence.Id == page.SelectedEventId,
                (selected, hovering) => CalendarEventViews.Block(occurrence, height, selected, hovering));
            Place(host, block.Column * width + 2 + block.Slot * slot, block.StartMinutes / 60 * HourHeight + 1, Math.Max(0, slot - 2), height);
            hosts.Add(host);
            page.Attach(host, occurrence);
            // The card left behind fades during a move, not during a copy.
            if (dragging && dragged?.Id == occurrence.Id && !(IsCopy && !resizing)) host.Opacity = 0.3;
            var movable = editable.Contains(occurrence.Id);
            host.PointerPressed += (_, e) =>
            {
                // Claimed either way, so a press on a read-only event never starts a new range.
                claimed = true;
                var point = e.GetCurrentPoint(body);
                if (movable && point.Properties.IsLeftButtonPressed)
                    Begin(occurrence, point.Position, host.ActualHeight - e.GetCurrentPoint(host).Position.Y <= Edge, e.Pointer);
            };
            if (movable)
                host.PointerMoved += (_, e) => host.SetCursor(host.ActualHeight - e.GetCurrentPoint(host).Position.Y <= Edge
                    ? InputSystemCursorShape.SizeNorthSouth : null);
        }

        // Now, as a red line across today's column.
        var today = days.IndexOf(DateTime.Today);
        if (today >= 0)
        {
            // At 14:30 the line sits at 870 / 60 * 48 = 696 pixels.
            var y = CalendarTime.Minutes(DateTimeOffset.Now) / 60 * HourHeight;
            Place(new Border { Background = CalendarUi.Brush(CalendarUi.Red), IsHitTestVisible = false }, today * width, y - 1, width, 2);
            // An 8-pixel dot centred on the left end of the line.
            Place(new Microsoft.UI.Xaml.Shapes.Ellipse { Fill = CalendarUi.Brush(CalendarUi.Red), IsHitTestVisible = false }, today * width - 4, y - 4, 8, 8);
        }
    }

    private void Place(FrameworkElement element, double x, double y, double width, double height)
    {
        element.Width = width;
        element.Height = height;
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
        body.Children.Add(element);
    }

    /// <summary>
    /// Points past either side clamp to the first or last column; with 700 pixels and 7 days, x =
    /// 250 falls in column 2.
    /// </summary>
    private int? ColumnAt(FrameworkElement surface, double x)
        => days.Count == 0 || surface.ActualWidth <= 0 ? null
            : Math.Clamp((int)Math.Floor(x / (surface.ActualWidth / days.Count)), 0, days.Count - 1);

    /// <summary>
    /// Converts pixels to minutes: y = 300 gives 375, limited to one day.
    /// </summary>
    private static double MinutesAt(double y) => Math.Clamp(y / HourHeight * 60, 0, 1440);

    /// <summary>
    /// Rounds to the nearest quarter hour: 37 minutes gives 30, 38 gives 45.
    /// </summary>
    private static double Snapped(double minutes) => Math.Round(minutes / Snap) * Snap;

    // --- Dragging ---------------------------------------------------------------------------

    private bool IsCopy => dragged is not null
        && (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Menu).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)
        || InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down));

    /// <summary>
    /// Only records the press; capture and the drag itself wait for movement, so a plain click
    /// stays a click.
    /// </summary>
    private void Begin(CalendarOccurrence? occurrence, Point at, bool resizes, Pointer pressed)
    {
        dragged = occurrence;
        resizing = resizes;
        dragStart = at;
        // Falls back to column 0 when the body has no width yet.
        originColumn = ColumnAt(body, at.X) ?? 0;
        originMinutes = MinutesAt(at.Y);
        drop = null;
        dragging = false;
        cancelled = false;
        pointer = pressed.PointerId;
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (pointer != e.Pointer.PointerId || cancelled) return;
        var now = e.GetCurrentPoint(body);
        // A release that never reached this grid leaves a press behind; no button down ends it.
        if (!dragging && !now.Properties.IsLeftButtonPressed) { pointer = null; return; }
        if (!dragging)
        {
            // Movement under 4 pixels on both axes is treated as a still press.
            if (Math.Abs(now.Position.X - dragStart.X) < 4 && Math.Abs(now.Position.Y - dragStart.Y) < 4) return;
            dragging = true;
            // Capture keeps moves and the release arriving when the pointer leaves the body.
            body.CapturePointer(e.Pointer);
            if (dragged is not null) page.SelectedEventId = dragged.Id;
            // Redraws so the dragged card takes its faded look.
            DrawBody();
        }
        drop = Result(now.Position);
        DrawGhost();
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (pointer != e.Pointer.PointerId) return;
        EndDrag(dragging && !cancelled);
    }

    /// Where the drag lands, on the quarter hour.
    private DragResult? Result(Point at)
    {
        // ColumnAt is null only without days or width, and then the drag stays in its origin
        // column.
        var column = ColumnAt(body, at.X) ?? originColumn;
        var minutes = MinutesAt(at.Y);
        if (dragged is null)
        {
            // A new range stays in the column it began in, and is at least a quarter hour.
            var from = Math.Floor(Math.Min(originMinutes, minutes) / Snap) * Snap;
            // Pressing at 545 minutes and moving to 600 gives 540 to 600, that is 9:00 to 10:00;
            // with no vertical movement it is 540 to 555.
            var to = Math.Max(Math.Ceiling(Math.Max(originMinutes, minutes) / Snap) * Snap, from + Snap);
            return new DragResult(CalendarTime.On(days[originColumn], from), CalendarTime.On(days[originColumn], to), false);
        }
        var now = DragResult.Of(dragged);
        if (resizing)
        {
            // The end takes the day of the column under the pointer, so a resize can cross into
            // later days, but stays at least a quarter hour after the start.
            var end = CalendarTime.On(days[column], Snapped(minutes));
            return new DragResult(now.Start, end > now.Start.AddMinutes(Snap) ? end : now.Start.AddMinutes(Snap), false);
        }
        // A move keeps the duration and shifts by whole shown days and quarter hours.
        var moved = CalendarMonthView.Shifted(now, CalendarTime.DaysBetween(days[originColumn], days[column]));
        // From 540 to 580 minutes the raw 40 minutes snaps to a 45-minute shift.
        var shift = TimeSpan.FromMinutes(Snapped(minutes - originMinutes));
        return new DragResult(moved.Start + shift, moved.End + shift, false);
    }

    private void DrawGhost()
    {
        ghost.Children.Clear();
        if (drop is not { } result) return;
        // The ghost goes in the column of the start day; a start outside the shown days draws
        // nothing.
        var column = days.IndexOf(CalendarTime.Day(result.Start));
        if (column < 0) return;
        var width = body.ActualWidth / days.Count;
        var minutes = CalendarTime.Minutes(result.Start);
        // The preview is cut off at midnight of its start day and is never under 20 minutes high.
        var height = Math.Max(Math.Min((result.End - result.Start).TotalMinutes, 1440 - minutes), MinimumMinutes) / 60 * HourHeight - 2;
        // A moved event keeps its own color; a new range uses the store's default target, or the
        // accent when there is none.
        var color = dragged is not null ? CalendarColors.For(dragged)
            : store.DefaultTarget is { } target ? CalendarColors.For(target) : CalendarUi.Accent;
        var view = CalendarEventViews.DragBlock(dragged?.Event.Title ?? "New Event",
            CalendarTime.Time(result.Start) + " – " + CalendarTime.Time(result.End), color, height, dragged is null);
        view.Width = Math.Max(0, width - 6);
        view.Height = height;
        Canvas.SetLeft(view, column * width + 2);
        Canvas.SetTop(view, minutes / 60 * HourHeight + 1);
        ghost.Children.Add(view);
    }

    private void EndDrag(bool drops)
    {
        // A release calls EndDrag, whose ReleasePointerCaptures can raise capture lost and call it
        // again; clearing pointer first makes that second call return here.
        if (pointer is null) return;
        // Read before the fields are reset: the copy key is sampled at release.
        var result = drop;
        var moved = dragged;
        // A resize never turns into a copy, whatever keys are held.
        bool copy = IsCopy && !resizing, wasDragging = dragging;
        pointer = null;
        dragging = false;
        dragged = null;
        drop = null;
        ghost.Children.Clear();
        body.ReleasePointerCaptures();
        // Redrawing only after a real drag restores the faded card.
        if (wasDragging) DrawBody();
        // A press that never moved leaves drop null and commits nothing.
        if (!drops || result is not { } d) return;
        // A moved occurrence goes back to the page with its copy flag; an empty-grid range becomes
        // a new event.
        if (moved is not null) page.DropOccurrence(moved, d.Start, d.End, false, copy);
        else page.Create(d.Start, d.End, false);
    }
}
