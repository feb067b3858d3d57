using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Obdevel.Onboarding;
using Obdevel.Platform.Calendar;

namespace Obdevel.Calendar;

/// <summary>
/// The year: twelve small months, busy days dotted. A click picks a day, a double-click opens it
/// in the day view, and a month's name opens that month.
/// </summary>
internal sealed class CalendarYearView : ICalendarView
{
    /// <summary>
    /// Cell size in pixels; seven columns give a 182 px month.
    /// </summary>
    private const double Cell = 26;

    private readonly CalendarPage page;
    private readonly Grid months = new() { Padding = new Thickness(16), RowSpacing = 24, ColumnSpacing = 24 };
    private readonly ScrollViewer root;
    private readonly Dictionary<DateTime, Border> cells = [];

    public CalendarYearView(CalendarPage page)
    {
        this.page = page;
        // Four columns by three rows of months.
        for (var i = 0; i < 4; i++) months.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < 3; i++) months.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root = new ScrollViewer { Content = months, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Refresh();
    }

    public CalendarMode Mode => CalendarMode.Year;
    public FrameworkElement Element => root;

    public void Refresh()
    {
        months.Children.Clear();
        // Maps each shown date to its cell, so ShowSelection can repaint without a rebuild.
        cells.Clear();
        for (var i = 0; i < 12; i++)
        {
            // Always January to December of the page date's year.
            var month = Month(new DateTime(page.Date.Year, i + 1, 1));
            Grid.SetColumn(month, i % 4);
            Grid.SetRow(month, i / 4);
            months.Children.Add(month);
        }
    }

    public bool CancelDrag() => false;

    public void ShowSelection()
    {
        foreach (var (day, cell) in cells)
            cell.Background = page.SelectedDay == day ? CalendarUi.Brush(Ui.White(0.10)) : null;
    }

    private FrameworkElement Month(DateTime month)
    {
        var busy = CalendarStore.Shared.BusyDays(month);
        var panel = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
        var title = CalendarUi.Text(CalendarUi.MonthName(month), 15, CalendarUi.Semibold,
            month.Year == DateTime.Today.Year && month.Month == DateTime.Today.Month ? CalendarUi.Accent : Ui.Primary);
        title.Margin = new Thickness(4, 0, 0, 4);
        // Tapping the month's name opens the month view.
        title.Tapped += (_, _) => page.ShowDay(month, CalendarMode.Month);
        panel.Children.Add(title);

        var grid = new Grid();
        for (var i = 0; i < 7; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Cell) });
        // An 18 px weekday header row, then six week rows.
        for (var i = 0; i < 7; i++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(i == 0 ? 18 : Cell) });
        var names = CalendarUi.WeekdayNames(true);
        for (var i = 0; i < 7; i++)
        {
            var name = CalendarUi.Text(names[i], 10.5, CalendarUi.Medium, Ui.Tertiary);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(name, i);
            grid.Children.Add(name);
        }
        // Six rows, whichever weekday the month starts on; only the month's own days are shown.
        var start = CalendarTime.WeekStart(month);
        for (var i = 0; i < 42; i++)
        {
            var day = start.AddDays(i);
            if (day.Month != month.Month) continue;
            var cell = Day(day, busy.Contains(day));
            Grid.SetColumn(cell, i % 7);
            // The +1 skips the weekday header row.
            Grid.SetRow(cell, i / 7 + 1);
            grid.Children.Add(cell);
        }
        panel.Children.Add(grid);
        return panel;
    }

    private FrameworkElement Day(DateTime day, bool isBusy)
    {
        var isToday = CalendarTime.IsToday(day);
        var number = CalendarUi.Text(day.Day.ToString(CultureInfo.CurrentCulture), 11.5,
            isToday ? CalendarUi.Semibold : CalendarUi.Regular, isToday ? Microsoft.UI.Colors.White : Ui.Primary, true);
        number.HorizontalAlignment = HorizontalAlignment.Center;
        number.VerticalAlignment = VerticalAlignment.Center;
        // A 22 px circle behind the number, filled only for today.
        var face = new Grid { Width = Cell - 4, Height = Cell - 4, CornerRadius = new CornerRadius((Cell - 4) / 2),
            Background = isToday ? CalendarUi.Brush(CalendarUi.Accent) : null, Children = { number } };
        var dot = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 3, Height = 3, Fill = CalendarUi.Brush(CalendarUi.Accent),
            Opacity = isBusy ? 1 : 0, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom };
        var cell = new Border { CornerRadius = new CornerRadius(6), Background = page.SelectedDay == day ? CalendarUi.Brush(Ui.White(0.10)) : null,
            Child = new Grid { Background = CalendarUi.Brush(Microsoft.UI.Colors.Transparent), Children = { face, dot } } };
        cells[day] = cell;
        // Picking a day clears any selected event.
        cell.Tapped += (_, _) => { page.SelectedEventId = null; page.SelectedDay = day; };
        // Marked handled so the double-click goes no further up.
        cell.DoubleTapped += (_, e) => { page.ShowDay(day, CalendarMode.Day); e.Handled = true; };
        // The tooltip shows the long date in the current culture.
        ToolTipService.SetToolTip(cell, day.ToString("D", CultureInfo.CurrentCulture));
        return cell;
    }
}
