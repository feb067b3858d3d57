/*
 * Draws a compact month grid for a calendar page: a title with back-to-today and previous/next
 * buttons, a row of weekday labels, and six week rows of day cells that show that day on the page
 * when pressed. The shown month is kept apart from the page's date. Refresh moves it only when the
 * page date has changed, while the header buttons move it on their own and redraw with a
 * horizontal slide. Each Draw rebuilds the header, labels and weeks from scratch, reading busy
 * days from the store and the sidebar day and banded period from the page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Windows.Foundation;
using Windows.UI.Text;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Obdevel.Controls;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform.Calendar;

namespace Obdevel.Calendar
{
    internal sealed class MiniMonth : UserControl
    {
        /// <summary>
        /// Used both for the week-number column in each row and for the blank spacer in the weekday
        /// row, so the labels stay aligned over the cells.
        /// </summary>
        private const double WeekNumberWidth = 22;
        /// <summary>
        /// Shared by the back button and the day-cell fill so their corners match.
        /// </summary>
        private const double SquareRadius = 7;
        private readonly CalendarPage page;
        private readonly StackPanel root = new() { Spacing = 10 };
        private readonly Grid header = new();
        private readonly StackPanel weekdays = new() { Orientation = Orientation.Horizontal, Spacing = 2 };
        private readonly Grid weeksHost = new();
        /// <summary>
        /// Always the first of a month: every assignment builds day 1, and AddMonths on day 1 stays
        /// on day 1.
        /// </summary>
        private DateTime month;
        /// <summary>
        /// The page date seen at the last Refresh. It lets Refresh tell a real page change from a
        /// plain redraw, so a month reached with the chevrons is not snapped back.
        /// </summary>
        private DateTime? lastPageDate;
        // The direction the months travel in.
        private int direction = 1;

        /// <summary>
        /// Only builds the fixed layout. The header, weekday row and weeks stay empty until Refresh
        /// calls Draw.
        /// </summary>
        public MiniMonth(CalendarPage page)
        {
            this.page = page;
            month = new DateTime(page.Date.Year, page.Date.Month, 1);
            lastPageDate = page.Date;
            root.Children.Add(header);
            var calendars = new StackPanel { Spacing = 2 };
            calendars.Children.Add(weekdays);
            // Sliding rows would otherwise show outside the bounds.
            weeksHost.Clip = new RectangleGeometry();
            // Resizes the clip with the host, so it always covers exactly the host's current
            // bounds.
            weeksHost.SizeChanged += (_, e) => weeksHost.Clip.Rect = new Rect(0, 0, e.NewSize.Width, e.NewSize.Height);
            calendars.Children.Add(weeksHost);
            root.Children.Add(calendars);
            Content = root;
        }

        private static bool ShowsWeekNumbers => CalendarViewSettings.ShowsWeekNumbers;
        /// <summary>
        /// Cells shrink by two when week numbers are on, which keeps the control from widening by
        /// the full 24-pixel column.
        /// </summary>
        private static double Cell => ShowsWeekNumbers ? 30 : 32;

        // The selection may only have moved a day, so the shown month walks to
        // wherever the selection now sits, in the direction of travel.
        public void Refresh()
        {
            // If the page date is unchanged, the shown month is left alone. Example: the page
            // moves from Jan 31 to Feb 1, so newMonth is Feb 1, later than Jan 1, and direction
            // becomes 1.
            if (page.Date != lastPageDate)
            {
                lastPageDate = page.Date;
                DateTime newMonth = new DateTime(page.Date.Year, page.Date.Month, 1);
                if (newMonth != month)
                {
                    direction = newMonth > month ? 1 : -1;
                    month = newMonth;
                }
            }
            // Refresh redraws without the slide. Only the header buttons pass true.
            Draw(false);
        }

        private void Draw(bool slides)
        {
            // Seven cells plus 12 of padding, plus 24 for the week-number column. That gives
            // 30*7+12+24 = 246 with week numbers and 32*7+12 = 236 without.
            Width = Cell * 7 + 12 + (ShowsWeekNumbers ? 24 : 0);
            DrawHeader();
            weekdays.Children.Clear();
            if (ShowsWeekNumbers)
                weekdays.Children.Add(new Border { Width = WeekNumberWidth, Height = 20 });
            foreach (string name in CalendarUi.WeekdayNames(false))
            {
                TextBlock label = CalendarUi.Text(name, 10.5, CalendarUi.Medium, Ui.Tertiary);
                label.Width = Cell;
                label.Height = 20;
                label.TextAlignment = TextAlignment.Left;
                label.TextTrimming = TextTrimming.None;
                weekdays.Children.Add(label);
            }
            // The new weeks are built before the old ones are removed, so the host is emptied only
            // once the replacement exists.
            FrameworkElement weeks = Weeks();
            // Replaces rather than stacks.
            weeksHost.Children.Clear();
            weeksHost.Children.Add(weeks);
            if (slides && !Motion.ReducesMotion)
            {
                Visual visual = Motion.TranslatableVisualOf(weeks);
                // Places the new grid a full control width away on the side of travel, then
                // animates it to zero over 0.28 seconds. Moving to the next month starts it at
                // +Width, so it slides in from the right.
                visual.Properties.InsertVector3("Translation", new Vector3((float)(direction * Width), 0, 0));
                visual.StartAnimation("Translation", Motion.SmoothVector(visual.Compositor, Vector3.Zero, 0.28));
            }
        }

        private void DrawHeader()
        {
            // Columns are cleared too, because they would otherwise pile up on every redraw.
            header.Children.Clear();
            header.ColumnDefinitions.Clear();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Margin = new Thickness(4, 0, 0, 0);
            TextBlock title = CalendarUi.Text(CalendarUi.Format(month, "MMMM yyyy"), 13, CalendarUi.Semibold);
            title.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(title);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            DateTime today = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // Shows the back button when the shown month is not the current month, or when the
            // page's shown interval does not contain today.
            if (month != today || !CalendarShown.Contains(page.ShownInterval, DateTime.Today))
            {
                var back = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(SquareRadius) };
                buttons.Children.Add(CalendarUi.Button(back, (h, _, _) =>
                {
                    back.Background = CalendarUi.Brush(Ui.White(h ? 0.12 : 0.08));
                    FrameworkElement icon = CalendarUi.Icon("arrow.uturn.backward", 13, Ui.White(h ? 0.95 : 0.75), 2.2);
                    icon.HorizontalAlignment = HorizontalAlignment.Center;
                    back.Child = icon;
                },
                 () =>
                {
                    // Back to the present — and the selection with it.
                    DateTime t = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                    // Slides only when the month actually differs. The page is still sent to today
                    // either way.
                    if (t != month)
                    {
                        direction = t < month ? -1 : 1;
                        month = t;
                        Draw(true);
                    }
                    // Passes the page's current mode along, so only the date changes.
                    page.ShowDay(DateTime.Today, page.Mode);
                }, "Go back to today"));
            }
            (ObdevelIcon Icon, string Tip, int Direction)[] chevrons = new[]
            {
                (ObdevelIcon.ChevronLeft, "Previous Month", -1), (ObdevelIcon.ChevronRight, "Next Month", 1),
            };
            foreach ((ObdevelIcon icon, string tip, int dir) in chevrons)
            {
                var circle = new Grid { Width = 26, Height = 26, CornerRadius = new CornerRadius(13) };
                int each = dir;
                buttons.Children.Add(CalendarUi.Button(circle, (h, _, _) =>
                {
                    circle.Background = CalendarUi.Brush(Ui.White(h ? 0.08 : 0));
                    circle.Children.Clear();
                    FrameworkElement arrow = ObdevelIcons.View(icon, 14, CalendarUi.Brush(Ui.White(h ? 0.9 : 0.7)), ObdevelIconBadge.None, null, 2.6);
                    arrow.HorizontalAlignment = HorizontalAlignment.Center;
                    arrow.VerticalAlignment = VerticalAlignment.Center;
                    circle.Children.Add(arrow);
                }, () =>
                {
                    direction = each;
                    // Moves only this grid: the page date and lastPageDate are untouched, so the
                    // next Refresh keeps this month unless the page date changes.
                    month = month.AddMonths(each);
                    Draw(true);
                }, tip));
            }
            Grid.SetColumn(buttons, 1);
            header.Children.Add(buttons);
        }

        private FrameworkElement Weeks()
        {
            HashSet<DateTime> busy = CalendarStore.Shared.BusyDays(month);
            DateTime? sidebarDay = page.SidebarDay;
            (DateTime Start, DateTime End)? banded = page.BandedDays;
            double cell = Cell;
            // Six rows from the start of the week holding the 1st always give 42 days. This covers
            // any month, with leading and trailing days from its neighbours.
            DateTime start = CalendarTime.WeekStart(month);
            var rows = new StackPanel { Spacing = 2 };
            for (int week = 0; week < 6; week++)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
                // The days themselves, whether or not the week-number column
                // is shown — the band works from them either way.
                List<DateTime> days = Enumerable.Range(0, 7)
                    .Select(i => start.AddDays(week * 7 + i)).ToList();
                if (ShowsWeekNumbers)
                {
                    int n = CalendarTime.WeekOfYear(days[0]);
                    TextBlock number = CalendarUi.Text(n.ToString(CultureInfo.CurrentCulture), 10.5, CalendarUi.Medium, CalendarUi.Quaternary, true);
                    number.Width = WeekNumberWidth;
                    number.TextAlignment = TextAlignment.Left;
                    number.VerticalAlignment = VerticalAlignment.Center;
                    row.Children.Add(number);
                }
                // Week and grid share a host, so the band lands exactly behind
                // the seven cells, whichever columns surround them.
                var host = new Grid();
                var cells = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
                // The band is drawn in the same Grid as the cells and added first, so it sits
                // behind them.
                if (banded is (DateTime s, DateTime e))
                {
                    // The shown period's days that fall inside this week,
                    // rounded only at the ends the period reaches.
                    List<int> shown = Enumerable.Range(0, 7)
                        .Where(i => days[i] >= s && days[i] <= e).ToList();
                    if (shown.Count > 0)
                    {
                        // Example with cell 32, first 2 and last 4: the width is 3*32 + 2*2 = 100
                        // and the left margin is 2*34 = 68, counting the 2-pixel spacing between
                        // cells.
                        int first = shown[0], last = shown[^1];
                        const double band = 9;
                        // A side is squared off when the period runs on past this week in that
                        // direction, so consecutive rows read as one band. It stays rounded where
                        // the period begins or ends.
                        bool roundsLeft = first == 0 && s < days[0];
                        bool roundsRight = last == 6 && e > days[6];
                        host.Children.Add(new Border
                        {
                            Background = CalendarUi.Brush(Ui.White(0.07)),
                            Width = (last - first + 1) * cell + (last - first) * 2,
                            Height = cell,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Margin = new Thickness(first * (cell + 2), 0, 0, 0),
                            CornerRadius = new CornerRadius(roundsLeft ? 0 : band, roundsRight ? 0 : band,
                                                            roundsRight ? 0 : band, roundsLeft ? 0 : band),
                        });
                    }
                }
                foreach (DateTime day in days)
                {
                    // Only the Month is compared, so leading and trailing days from the
                    // neighbouring months get the muted style.
                    cells.Children.Add(DayCell(day, cell,
                        day.Month == month.Month, CalendarTime.IsToday(day), sidebarDay == day, busy.Contains(day)));
                }
                host.Children.Add(cells);
                row.Children.Add(host);
                rows.Children.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Builds one pressable day square: a rounded fill, the day number, and a busy dot.
        /// Pressing it shows the day on the page in the page's current mode.
        /// </summary>
        private FrameworkElement DayCell(DateTime day, double size, bool isInMonth, bool isToday, bool isSelected, bool isBusy)
        {
            var grid = new Grid { Width = size, Height = size };
            var fill = new Border { Width = size - 2, Height = size - 2, CornerRadius = new CornerRadius(SquareRadius) };
            grid.Children.Add(fill);
            // Colour priority runs selected (white), then today (accent), then in-month (primary),
            // then everything else (quaternary). Both today and selected are semibold.
            TextBlock number = CalendarUi.Text(day.Day.ToString(CultureInfo.CurrentCulture), 12,
                isToday || isSelected ? CalendarUi.Semibold : CalendarUi.Regular,
                isSelected ? Colors.White : isToday ? CalendarUi.Accent : isInMonth ? Ui.Primary : CalendarUi.Quaternary, true);
            number.HorizontalAlignment = HorizontalAlignment.Center;
            number.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(number);
            // The dot is always added and only hidden by opacity, so every cell has the same
            // layout. On the selected cell it moves to the top-right corner and turns white
            // against the accent fill.
            var dot = new Ellipse
            {
                Width = 4, Height = 4,
                Fill = CalendarUi.Brush(isSelected ? Colors.White : CalendarUi.Accent),
                Opacity = isBusy ? 1 : 0,
                HorizontalAlignment = isSelected ? HorizontalAlignment.Right : HorizontalAlignment.Center,
                VerticalAlignment = isSelected ? VerticalAlignment.Top : VerticalAlignment.Bottom,
                Margin = isSelected ? new Thickness(0, 5, 5, 0) : new Thickness(0, 0, 0, 3),
            };
            grid.Children.Add(dot);
            return CalendarUi.Button(grid, (h, _, _) =>
            {
                // The selected cell keeps its accent fill whether or not it is hovered. Any other
                // cell is clear and only tints faintly on hover.
                fill.Background = CalendarUi.Brush(isSelected ? CalendarUi.Accent : Ui.White(h ? 0.08 : 0));
            }, () => page.ShowDay(day, page.Mode), day.ToString("D", CultureInfo.CurrentCulture));
        }
    }
}
