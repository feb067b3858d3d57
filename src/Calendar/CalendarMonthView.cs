/*
 * Draws the month around the page's date as a grid of week rows, places each row's occurrences as
 * bars, pills and "more" buttons, and turns presses into whole-day drags that move, copy or create
 * events. Build works out the weeks and makes one clipped Canvas per week. Refresh reloads the
 * occurrences and editable ids and redraws every row, and it rebuilds first when the page date has
 * moved to another month. DrawRow rebuilds one row from scratch on a resize, on refresh and
 * whenever the drag target day changes, and it reads the drag fields while drawing. A press is
 * recorded by BeginPress, becomes a drag in OnPointerMoved after four pixels of travel, and ends
 * in EndDrag, which works out the drop before clearing the drag state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obdevel.Onboarding;
using Obdevel.Platform.Calendar;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI.Text;

namespace Obdevel.Calendar;

/// <summary>
/// Month grid: multi-day spans as rounded segments per week row, single-day pills up to "N more",
/// drag-to-move by whole days (double-tap creates), and skeleton placeholders while the store is
/// still loading and nothing is cached.
/// </summary>
internal sealed class CalendarMonthView : ICalendarView
{
    /// <summary>
    /// Header is the band above the first event line that holds the day number; lines are
    /// LineHeight apart and pills are PillHeight tall, which leaves 2 units between lines.
    /// </summary>
    private const double Header = 28, PillHeight = 18, LineHeight = 20;

    private readonly CalendarPage page;
    private readonly CalendarStore store = CalendarStore.Shared;
    private readonly Grid root = new() { Background = CalendarUi.Brush(Microsoft.UI.Colors.Transparent) };
    private readonly Grid weeksGrid = new();
    private readonly Canvas dragLayer = new() { IsHitTestVisible = false };
    /// <summary>
    /// One inner list per grid row, each with seven consecutive days; the index of a week matches
    /// the index of its Canvas in rows.
    /// </summary>
    private List<List<DateTime>> weeks = [];
    private List<CalendarOccurrence> occurrences = [];
    /// <summary>
    /// Ids of occurrences whose press handler may start a move; recomputed on every Refresh.
    /// </summary>
    private HashSet<string> editable = [];
    /// <summary>
    /// Holds the week canvases in the same order as weeks, so DrawRow(i) pairs rows[i] with
    /// weeks[i].
    /// </summary>
    private readonly List<Canvas> rows = [];
    /// <summary>
    /// Every EventHost currently placed, so ShowSelection can restyle them without a redraw;
    /// DrawRow removes a canvas's hosts before clearing it.
    /// </summary>
    private readonly List<EventHost> hosts = [];
    /// <summary>
    /// The latest cell drawn for each day; a redraw overwrites the entry for that day.
    /// </summary>
    private readonly Dictionary<DateTime, Grid> cells = [];

    /// Set when the press begins; the day cells live below the occurrence views in Z order, so they
    /// never see the release themselves — this is what turns a tap into a tap and a drag into one.
    private CalendarOccurrence? dragged;
    /// <summary>
    /// dragStart is in weeksGrid coordinates; grab is the press offset inside the pressed card,
    /// used to keep the ghost under the same spot.
    /// </summary>
    private Point dragStart, grab;
    /// <summary>
    /// Size of the pressed card for the ghost; left at default for presses on empty cells, which
    /// draw no ghost.
    /// </summary>
    private Size dragSize;
    /// <summary>
    /// Day under the press; null here means no press is pending, which OnPointerMoved checks.
    /// </summary>
    private DateTime? dragOrigin;
    private DateTime? dragTarget;
    /// <summary>
    /// dragging turns true only once the pointer travels past the threshold; cancelled stops later
    /// moves and keeps the release from dropping.
    /// </summary>
    private bool dragging, cancelled;
    /// <summary>
    /// Id of the pointer that pressed; null means no press, and EndDrag returns at once when it is
    /// null.
    /// </summary>
    private uint? pointer;

    public CalendarMonthView(CalendarPage page)
    {
        this.page = page;
        // Row 0 sizes to the hairline added next (it gets no row, so it lands in row 0), row 1
        // holds the weekday labels, row 2 takes the rest.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(CalendarUi.Hairline());

        var weekday = new Grid();
        int index = 0;
        // One star column per weekday name, with labels right-aligned to line up with the day
        // numbers in the cells below.
        foreach (var symbol in CalendarUi.WeekdayNames(false))
        {
            weekday.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var label = CalendarUi.Text(symbol, 11.5, CalendarUi.Medium, Ui.Secondary);
            label.HorizontalAlignment = HorizontalAlignment.Right;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(label, index++);
            weekday.Children.Add(label);
        }
        Grid.SetRow(weekday, 1);
        root.Children.Add(weekday);

        Grid.SetRow(weeksGrid, 2);
        root.Children.Add(weeksGrid);
        // The drag layer shares row 2 and is added after weeksGrid, so the ghost paints above the
        // weeks; it takes no hits, so pointer events still reach weeksGrid.
        Grid.SetRow(dragLayer, 2);
        root.Children.Add(dragLayer);
        // Handled events do not raise the plain pressed/moved/released events, and the event views
        // mark their own clicks handled — so subscribe here with handledEventsToo.
        weeksGrid.AddHandler(UIElement.PointerMovedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(OnPointerMoved), true);
        weeksGrid.AddHandler(UIElement.PointerReleasedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(OnPointerReleased), true);
        // Losing capture ends the press without a drop.
        weeksGrid.PointerCaptureLost += (_, _) => EndDrag(false);
        root.KeyDown += (_, e) =>
        {
            // Escape only acts once a drag is under way; a press still under the threshold is left
            // alone.
            if (e.Key == Windows.System.VirtualKey.Escape && dragging)
            {
                cancelled = true;
                EndDrag(false);
                e.Handled = true;
            }
        };
        Build();
    }

    public CalendarMode Mode => CalendarMode.Month;
    public FrameworkElement Element => root;

    private void Build()
    {
        var anchor = page.Date;
        // Worked example: for a 31-day month whose 1st is the third day of its week, start is two
        // days before the 1st, the 31st's week begins at start+28, end is start+35, and 35/7 gives
        // 5 rows.
        DateTime month = new DateTime(anchor.Year, anchor.Month, 1), start, end;
        start = CalendarTime.WeekStart(month);
        end = CalendarTime.WeekStart(month.AddMonths(1).AddDays(-1)).AddDays(7);
        // Math.Round absorbs any fractional day in the difference before the division, and
        // Math.Max keeps at least one row.
        int rows = Math.Max(1, (int)Math.Round((end - start).TotalDays) / 7);
        weeks = [.. Enumerable.Range(0, rows).Select(w => Enumerable.Range(0, 7).Select(d => start.AddDays(w * 7 + d)).ToList())];

        weeksGrid.Children.Clear();
        weeksGrid.RowDefinitions.Clear();
        this.rows.Clear();
        for (int w = 0; w < weeks.Count; w++)
        {
            weeksGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var row = new Canvas { Background = CalendarUi.Brush(Microsoft.UI.Colors.Transparent) };
            row.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry();
            // Copied so each SizeChanged handler keeps its own week index instead of sharing the
            // loop variable.
            int rowIndex = w;
            row.SizeChanged += (_, e) =>
            {
                // The clip follows the new size so bars near the edges cannot paint into the
                // neighbouring rows, and the row is redrawn because its layout depends on width
                // and height.
                row.Clip.Rect = new Rect(0, 0, e.NewSize.Width, e.NewSize.Height);
                DrawRow(rowIndex);
            };
            Grid.SetRow(row, w);
            weeksGrid.Children.Add(row);
            this.rows.Add(row);
        }
        // Refresh finds the fresh weeks cover the month, so it does not call Build again.
        Refresh();
    }

    public void Refresh()
    {
        // A date in the same month passes both checks, because the first week holds the 1st and
        // the last week starts before next month; a date in any other month fails one and
        // rebuilds.
        if (weeks.Count == 0 || weeks[0][6] < new DateTime(page.Date.Year, page.Date.Month, 1)
            || weeks[^1][0] > new DateTime(page.Date.Year, page.Date.Month, 1).AddMonths(1)) { Build(); return; }
        // The end is the day after the last shown day, so occurrences on that last day are
        // fetched.
        occurrences = CalendarShown.Occurrences(weeks[0][0], weeks[^1][6].AddDays(1));
        editable = Editable(occurrences);
        for (int i = 0; i < rows.Count; i++) DrawRow(i);
    }

    /// Occurrences that may be moved: not cancelled, local or organised by the account, and
    /// editable in the store.
    public static HashSet<string> Editable(IEnumerable<CalendarOccurrence> occurrences)
    {
        var store = CalendarStore.Shared;
        // Collecting into a set collapses repeated ids to one entry.
        return occurrences
            .Where(o => !o.Event.IsCancelled
                && (o.Entry.Local is not null || o.Entry.Google?.IsOrganizer == true)
                && store.CanEdit(o.Entry))
            .Select(o => o.Id)
            .ToHashSet();
    }

    public void ShowSelection()
    {
        // Restyles hosts and cells in place; cells holds only the cells from the most recent draw
        // of each day.
        foreach (var view in hosts) view.SetSelected(view.Occurrence.Id == page.SelectedEventId);
        foreach (var (day, cell) in cells)
            cell.Background = CalendarUi.Brush(Ui.White(page.SelectedDay == day ? 0.08 : 0));
    }

    public bool CancelDrag()
    {
        // Returns whether a drag was stopped, so the caller knows if the key press was used.
        if (!dragging) return false;
        cancelled = true;
        EndDrag(false);
        return true;
    }

    private void DrawRow(int row)
    {
        var canvas = rows[row];
        var days = weeks[row];
        var size = new Size(canvas.ActualWidth, canvas.ActualHeight);
        // Hosts are dropped from the list before the canvas is cleared, so hosts only tracks views
        // still on screen.
        foreach (var child in canvas.Children.OfType<EventHost>().ToList()) hosts.Remove(child);
        canvas.Children.Clear();
        // Before the first layout the size is zero; the row stays empty and its SizeChanged
        // handler draws it later.
        if (size.Width <= 0 || size.Height <= 0) return;
        double dayWidth = size.Width / 7.0;
        // Example: a row 120 tall fits (120 - 28 - 4) / 20 = 4.4, so 4 event lines; a short row
        // gives 0, never negative.
        int visibleLines = Math.Max(0, (int)((size.Height - Header - 4) / LineHeight));
        var spans = occurrences.Where(o => new CalendarSpan(o).Overlaps(days)).ToList();
        var layout = new WeekLayout(days, spans, visibleLines);

        int month = page.Date.Month;
        for (int index = 0; index < 7; index++)
        {
            var day = days[index];
            // The seventh column gets no right separator, and days outside the page's month are
            // drawn in the tertiary colour.
            var cell = DayCell(day, day.Month == month, index == 6, dayWidth, size.Height);
            Canvas.SetLeft(cell, index * dayWidth);
            canvas.Children.Add(cell);
        }

        // Covered returns null when the drop misses this week, so only the rows it crosses get a
        // highlight.
        if (dragging && Covered(days) is { } target)
        {
            // A translucent footprint over the days the drop would cover.
            var highlight = new Border { Width = target.Count * dayWidth, Height = size.Height,
                Background = CalendarUi.Brush(CalendarUi.WithAlpha(CalendarUi.Accent, 0.12)),
                IsHitTestVisible = false };
            Canvas.SetLeft(highlight, target.First * dayWidth);
            canvas.Children.Add(highlight);
        }

        // Nothing cached yet while the store is still loading: show placeholders instead of an
        // empty month until a real list arrives.
        if (store.IsLoading && store.Entries.Count == 0) Skeleton(canvas, days, dayWidth, visibleLines);

        foreach (var bar in layout.Bars)
        {
            // Edges that continue into the week before or after get no 3-unit inset, so the bar
            // runs to the row edge. Example: a bar over columns 2 to 4 continuing neither way
            // starts at 2*dayWidth+3 and is 3*dayWidth-6 wide.
            double inset = bar.ContinuesBefore ? 0 : 3, trailing = bar.ContinuesAfter ? 0 : 3;
            var frame = new Rect(bar.First * dayWidth + inset, Header + bar.Line * LineHeight,
                (bar.Last - bar.First + 1) * dayWidth - inset - trailing, PillHeight);
            var view = new EventHost(bar.Occurrence, bar.Occurrence.Id == page.SelectedEventId,
                (selected, hovering) => CalendarEventViews.Bar(bar.Occurrence, bar.ContinuesBefore,
                    bar.ContinuesAfter, selected, hovering));
            Place(canvas, view, frame, bar.Occurrence, row);
        }
        foreach (var pill in layout.Pills)
        {
            // Pills fill one day column with a 3-unit margin on each side.
            var frame = new Rect(pill.Column * dayWidth + 3, Header + pill.Line * LineHeight,
                dayWidth - 6, PillHeight);
            var view = new EventHost(pill.Occurrence, pill.Occurrence.Id == page.SelectedEventId,
                (selected, hovering) => Pill(pill.Occurrence, selected, hovering));
            Place(canvas, view, frame, pill.Occurrence, row);
        }
        foreach (var more in layout.More)
        {
            var day = days[more.Column];
            var bar = MoreButton(more.Count, day);
            bar.Width = dayWidth - 6;
            bar.Height = PillHeight;
            Canvas.SetLeft(bar, more.Column * dayWidth + 3);
            Canvas.SetTop(bar, Header + more.Line * LineHeight);
            canvas.Children.Add(bar);
        }
    }

    /// Positions an event host in the row, attaches it to the page, and lets a press on an
    /// editable event begin a drag.
    private void Place(Canvas canvas, EventHost view, Rect frame, CalendarOccurrence occurrence, int row)
    {
        hosts.Add(view);
        view.Width = Math.Max(0, frame.Width);
        view.Height = frame.Height;
        Canvas.SetLeft(view, frame.X);
        Canvas.SetTop(view, frame.Y);
        page.Attach(view, occurrence);

        // During a move the original stays in place at low opacity; IsCopy is read at draw time,
        // so pressing or releasing the modifier shows only at the next redraw, which happens when
        // the target day changes.
        if (dragging && dragged?.Id == occurrence.Id && !IsCopy)
            view.Opacity = 0.3;
        // Only editable occurrences get a press handler, so other events never start a drag.
        if (editable.Contains(occurrence.Id))
            view.PointerPressed += (_, e) =>
            {
                var now = e.GetCurrentPoint(weeksGrid);
                if (!now.Properties.IsLeftButtonPressed) return;
                // Remember where inside the card the press began, so the ghost keeps the same
                // place under the pointer rather than snapping its top-left to it.
                var local = e.GetCurrentPoint(view).Position;
                // The card's frame size is passed so the ghost matches the card that was pressed.
                BeginPress(occurrence, now.Position, local, new Size(frame.Width, frame.Height), e.Pointer);
            };
        canvas.Children.Add(view);
    }

    private FrameworkElement DayCell(DateTime day, bool isInMonth, bool isLast, double width, double height)
    {
        bool selected = page.SelectedDay == day, isToday = CalendarTime.IsToday(day);
        var cell = new Grid { Width = width, Height = height, Background = CalendarUi.Brush(Ui.White(selected ? 0.08 : 0)) };
        // Overwrites any cell stored for this day by an earlier draw.
        cells[day] = cell;
        cell.Children.Add(new Border { Height = 1, VerticalAlignment = VerticalAlignment.Top, Background = CalendarUi.Brush(CalendarUi.Separator) });
        if (!isLast) cell.Children.Add(new Border { Width = 1, HorizontalAlignment = HorizontalAlignment.Right, Background = CalendarUi.Brush(CalendarUi.Separator) });
        // The first of each month shows its short month name, so a month boundary inside a row is
        // visible.
        var label = CalendarUi.Text(day.Day == 1 ? CalendarUi.Format(day, "MMM d") : day.Day.ToString(),
            12.5, isToday ? CalendarUi.Semibold : CalendarUi.Regular, isToday ? Microsoft.UI.Colors.White : isInMonth ? Ui.Primary : Ui.Tertiary, true);
        label.VerticalAlignment = VerticalAlignment.Center; label.HorizontalAlignment = HorizontalAlignment.Center;
        // Today's number gets an accent capsule with side padding and a smaller right margin;
        // other days have no background.
        var number = new Border { MinWidth = isToday ? 22 : 0, MinHeight = 22, Padding = new Thickness(isToday ? 6 : 0, 0, isToday ? 6 : 0, 0),
            CornerRadius = new CornerRadius(11), Background = isToday ? CalendarUi.Brush(CalendarUi.Accent) : null,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, isToday ? 2 : 8, 0), Child = label,
            IsHitTestVisible = false };
        cell.Children.Add(number);

        // The hover tint is suppressed during a drag and on the selected day, which keeps its
        // stronger tint.
        cell.PointerEntered += (_, _) => { if (!dragging && page.SelectedDay != day) cell.Background = CalendarUi.Brush(Ui.White(0.045)); };
        // Leaving restores the selected tint or clears it.
        cell.PointerExited += (_, _) => cell.Background = CalendarUi.Brush(Ui.White(page.SelectedDay == day ? 0.08 : 0));
        // Choosing a day clears any selected event.
        cell.Tapped += (_, _) => { page.SelectedEventId = null; page.SelectedDay = day; };
        // Marked handled so the double tap is not processed further.
        cell.DoubleTapped += (_, e) => { page.NewEventAt(CalendarTime.StartOfDay(day), true); e.Handled = true; };
        cell.PointerPressed += (_, e) =>
        {
            var point = e.GetCurrentPoint(weeksGrid);
            // Empty cells start a press with no occurrence and only when the store allows new
            // events; dragging then yields an all-day range, and DrawGhost draws nothing for it.
            if (point.Properties.IsLeftButtonPressed && store.CanStartNewEvent)
                BeginPress(null, point.Position, default, default, e.Pointer);
        };
        ToolTipService.SetToolTip(cell, null);
        return cell;
    }

    private static FrameworkElement Pill(CalendarOccurrence occurrence, bool isSelected, bool isHovering)
    {
        var color = CalendarColors.For(occurrence);
        var grid = new Grid { CornerRadius = new CornerRadius(5), Padding = new Thickness(5, 0, 5, 0), ColumnSpacing = 5 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Selection fills with the calendar colour and draws white on top of it.
        grid.Background = CalendarUi.Brush(isSelected ? color : isHovering ? CalendarUi.WithAlpha(color, 0.14) : Microsoft.UI.Colors.Transparent);
        var dot = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 7, Height = 7, Fill = CalendarUi.Brush(isSelected ? Microsoft.UI.Colors.White : color) };
        dot.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(dot);
        var title = CalendarUi.Text(occurrence.Event.Title, 11.5, null, isSelected ? Microsoft.UI.Colors.White : Ui.Primary);
        title.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(title, 1);
        grid.Children.Add(title);
        var time = CalendarUi.Text(CalendarTime.Time(occurrence.Start), 11, null, isSelected ? Ui.OnColor(0.85) : Ui.Secondary, true);
        time.VerticalAlignment = VerticalAlignment.Center; time.TextTrimming = TextTrimming.None;
        time.Margin = new Thickness(4, 0, 0, 0); Grid.SetColumn(time, 2);
        grid.Children.Add(time);
        // Below 120 wide the time is hidden so the title keeps the room.
        grid.SizeChanged += (_, e) => time.Visibility = e.NewSize.Width < 120 ? Visibility.Collapsed : Visibility.Visible;
        return grid;
    }

    private FrameworkElement MoreButton(int count, DateTime day)
    {
        var capsule = new Border { Height = 16, Padding = new Thickness(7, 0, 7, 0), CornerRadius = new CornerRadius(8), HorizontalAlignment = HorizontalAlignment.Left };
        // The content callback rebuilds the label and sets the hover tint each time it is called;
        // clicking opens the day in day mode.
        var button = CalendarUi.Button(capsule,
            (hovering, _, _) =>
            {
                capsule.Background = CalendarUi.Brush(Ui.White(hovering ? 0.07 : 0.04));
                var label = CalendarUi.Text($"{count} more", 11, CalendarUi.Medium, Ui.Secondary, true);
                label.VerticalAlignment = VerticalAlignment.Center;
                capsule.Child = label;
            },
            () => page.ShowDay(day, CalendarMode.Day), $"Show {CalendarUi.Format(day, "MMMM d")}");
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        return button;
    }

    private static void Skeleton(Canvas canvas, List<DateTime> days, double width, int lines)
    {
        // Placeholder counts come from the day number, so they stay put between redraws. Example:
        // day 9 gets 2 bars (9 % 3 == 0), day 5 gets 1 (5 % 4 == 1), day 2 gets none; all are
        // capped at the visible lines.
        for (int day = 0; day < days.Count; day++)
        {
            int number = days[day].Day;
            int filled = Math.Min(lines, number % 3 == 0 ? 2 : number % 4 == 1 ? 1 : 0);
            for (var line = 0; line < filled; line++)
            {
                // The first bar is 80% of the inner width and the second 55%.
                var bar = new Border { Width = (width - 6) * (line == 0 ? 0.8 : 0.55), Height = 12,
                    CornerRadius = new CornerRadius(6), Background = CalendarUi.Brush(CalendarUi.Quaternary),
                    IsHitTestVisible = false };
                Canvas.SetLeft(bar, day * width + 3);
                Canvas.SetTop(bar, Header + 3 + line * LineHeight);
                canvas.Children.Add(bar);
            }
        }
    }

    // --- Dragging ---------------------------------------------------------------------------

    private bool IsCopy => dragged is not null
        && (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Menu).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)
        || Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down));

    /// <summary>
    /// Records the press without capturing the pointer; dragging stays false until OnPointerMoved
    /// sees enough travel.
    /// </summary>
    private void BeginPress(CalendarOccurrence? occurrence, Point at, Point grabbed, Size size, Microsoft.UI.Xaml.Input.Pointer pointer)
    {
        dragged = occurrence;
        dragStart = at;
        grab = grabbed;
        dragSize = size;
        // DayAt returns null before weeksGrid has a size, and Result then yields no drop.
        dragOrigin = DayAt(at);
        dragTarget = dragOrigin;
        dragging = false;
        cancelled = false;
        this.pointer = pointer.PointerId;
    }

    private DateTime? DayAt(Point point)
    {
        // Row and column come from equal divisions of the grid. Example: a grid 600 tall with 5
        // weeks gives rows 120 tall, so y = 250 falls in row 2; clamping maps points outside the
        // captured grid to the nearest day.
        if (weeks.Count == 0 || weeksGrid.ActualHeight <= 0) return null;
        double rowHeight = weeksGrid.ActualHeight / weeks.Count;
        int row = Math.Clamp((int)Math.Floor(point.Y / rowHeight), 0, weeks.Count - 1);
        int column = Math.Clamp((int)Math.Floor(point.X / (weeksGrid.ActualWidth / 7.0)), 0, 6);
        return weeks[row][column];
    }

    private void OnPointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Moves from other pointers, moves with no pending press and moves after a cancel are
        // ignored.
        if (pointer != e.Pointer.PointerId || dragOrigin is null || cancelled) return;
        var now = e.GetCurrentPoint(weeksGrid).Position;
        // A press that was released between ticks never reached OnPointerReleased, so without this
        // the next hover that happens to cross the four-pixel threshold starts a drag nothing after
        // it can finish. If no button is down, the drag is over.
        if (!dragging && !e.GetCurrentPoint(weeksGrid).Properties.IsLeftButtonPressed)
        { pointer = null; dragOrigin = null; return; }
        if (!dragging)
        {
            // Ignore wobble from an ordinary click.
            if (Math.Abs(now.X - dragStart.X) < 4 && Math.Abs(now.Y - dragStart.Y) < 4) return;
            dragging = true;
            // Capturing keeps move and release events arriving while the pointer is outside the
            // grid.
            weeksGrid.CapturePointer(e.Pointer);
            // Selects the dragged event, or clears the selection for a drag across empty cells.
            page.SelectedEventId = dragged?.Id;
        }
        var day = DayAt(now);
        // All rows are redrawn only when the target day changes, since the highlight and the faded
        // original can span several rows.
        if (day != dragTarget) { dragTarget = day; for (int i = 0; i < rows.Count; i++) DrawRow(i); }
        DrawGhost(now);
    }

    private void OnPointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (pointer != e.Pointer.PointerId) return;
        // A release before the threshold still runs EndDrag, with no drop, to clear the pending
        // press.
        EndDrag(dragging && !cancelled);
    }

    private void DrawGhost(Point at)
    {
        dragLayer.Children.Clear();
        if (dragged is null) return;
        var proxy = CalendarEventViews.DragBar(dragged.Event.Title, CalendarColors.For(dragged), false);
        proxy.Width = dragSize.Width;
        proxy.Height = dragSize.Height;
        // Subtracting the grab offset keeps the pressed spot of the card under the pointer.
        Canvas.SetLeft(proxy, at.X - grab.X);
        Canvas.SetTop(proxy, at.Y - grab.Y);
        dragLayer.Children.Add(proxy);
    }

    private void EndDrag(bool drops)
    {
        // pointer is cleared before ReleasePointerCaptures, so a PointerCaptureLost raised by that
        // call returns here at once.
        if (pointer is null) return;
        // The drop and the copy flag are read before the fields they depend on are cleared below.
        var result = Result();
        var moved = dragged;
        bool copy = IsCopy, wasDragging = dragging;
        pointer = null;
        dragging = false;
        dragged = null;
        dragOrigin = null;
        dragTarget = null;
        dragLayer.Children.Clear();
        weeksGrid.ReleasePointerCaptures();
        // A redraw removes the highlight and the faded original, and only a real drag drew them.
        if (wasDragging) for (int i = 0; i < rows.Count; i++) DrawRow(i);
        // Cancelled drags, presses that never became drags and presses with no resolved day end
        // here without changes.
        if (!drops || result is not { } drop) return;

        // A pressed occurrence is moved or copied; a drag across empty cells creates a new all-day
        // event.
        if (moved is not null) page.DropOccurrence(moved, drop.Start, drop.End, drop.IsAllDay, copy);
        else page.Create(drop.Start, drop.End, true);
    }

    /// Where the drag lands, in whole days. A drag across empty cells becomes an all-day range
    /// over the days it covers.
    private DragResult? Result()
    {
        if (dragOrigin is not { } origin || dragTarget is not { } target) return null;
        if (dragged is null)
        {
            // Example: a drag from the 10th back to the 7th runs from the start of the 7th to the
            // start of the 11th, four days.
            var early = origin < target ? origin : target;
            var late = origin < target ? target : origin;
            return new DragResult(CalendarTime.StartOfDay(early), CalendarTime.StartOfDay(late.AddDays(1)), true);
        }
        var now = DragResult.Of(dragged);
        int days = CalendarTime.DaysBetween(origin, target);
        // A drag that ends on its starting day returns the occurrence's own times unchanged.
        return days == 0 ? now : Shifted(now, days);
    }

    /// Moves a drop by whole days: timed events keep their clock and duration, all-day ranges
    /// keep their length.
    public static DragResult Shifted(DragResult now, int days)
    {
            // All-day ranges keep a whole-day length of at least one. Example: a three-day range
            // shifted by 2 starts two days later and still ends three days after its new start.
            if (now.IsAllDay)
            {
                var first = CalendarTime.Day(now.Start);
                int length = Math.Max(1, (int)Math.Round((now.End - now.Start).TotalDays));
                var moved = first.AddDays(days);
                return new DragResult(CalendarTime.StartOfDay(moved), CalendarTime.StartOfDay(moved.AddDays(length)), true);
            }
            // Timed events keep their clock time and exact duration.
            var start = CalendarTime.AddDays(now.Start, days);
            return new DragResult(start, start + (now.End - now.Start), false);
        }

    /// The strip of this week the current drag would cover, for the highlight.
    private (int First, int Count)? Covered(List<DateTime> week)
    {
        // No drop means no highlight in any row.
        if (Result() is not { } drop) return null;
        // A drag across empty cells has no occurrence; an all-day shell stands in for its footprint.
        var occurrence = (dragged?.Entry is { } entry
            ? new CalendarOccurrence(entry, drop.Start, drop.End)
            : new CalendarOccurrence(new CalendarEntry { Event = new InviteEvent { IsAllDay = true } }, drop.Start, drop.End));
        occurrence = drop.Applied(occurrence);
        var span = new CalendarSpan(occurrence);
        // Offsets are counted from the week's first day, so a span that begins earlier gives a
        // negative first. Example: a span from two days before week[0] through week[2] gives first
        // -2 and last 2, clamped to (0, 3).
        int first = CalendarTime.DaysBetween(week[0], span.First), last = CalendarTime.DaysBetween(week[0], span.Last);
        // A span that ends before this week or starts after it leaves the row without a highlight.
        if (last < 0 || first >= week.Count) return null;
        first = Math.Max(first, 0);
        last = Math.Min(last, week.Count - 1);
        return (first, last - first + 1);
    }
}
