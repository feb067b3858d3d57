/*
 * Provides a popup that filters and picks a time zone. The constructor builds a text field above a
 * list with a hidden scrollbar, and each edit to the text clears the highlight and rebuilds the
 * list through Draw. Draw fills `shown` with a key, a row and a view for each entry. Highlight and
 * OnKey both find the active row through Current, checked against that list. A pick hands the zone
 * identifier to onPick, and Escape calls onClose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obdevel.Calendar;
using Obdevel.Onboarding;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Ui = Obdevel.Onboarding.Ui;

namespace Obdevel.Calendar;

/// <summary>
/// The filter-and-pick popup for a time zone. With an empty filter it shows the recent picks, then the
/// suggested ones, then all of them. Up/Down move the highlight, Return takes the highlighted row (the
/// top one when none is highlighted), Escape closes. Rows are ordered by the UTC offset, tie-broken by
/// the city.
/// </summary>
internal sealed class CalendarTimeZonePicker : UserControl
{
    /// <summary>
    /// Static cache shared by every instance. It is built on the first read of All and never
    /// rebuilt, so its offsets are the ones in effect at that moment.
    /// </summary>
    private static List<Row>? all;

    private static readonly string[] Suggested =
    { "America/Los_Angeles", "America/New_York", "Europe/London", "Europe/Brussels", "Asia/Kolkata" };

    private readonly Action<string> onPick;
    private readonly Action onClose;

    private readonly TextBox field = new() { PlaceholderText = "Time zone" };
    // Scrolls the rows; its scrollbar is hidden.
    private readonly ScrollViewer scroll;
    private readonly StackPanel list = new() { Padding = new(0, 4, 0, 4) };
    // The rows shown, keys alongside them.
    private List<(string Key, Row Row, FrameworkElement View)> shown = new();
    /// <summary>
    /// Key of the row moved to by the arrow keys or the pointer. Null means Current falls back to
    /// the first shown row.
    /// </summary>
    private string? highlighted;

    private sealed record Row(string Identifier, string Offset, string Name, string City, TimeSpan Seconds);

    private static List<Row> All
    {
        // Zones for which Make returns null are dropped. When several system zones map to the same
        // identifier, only the first is kept. Rows sort by current offset, then by city in
        // current-culture order, so a zone at minus eight hours comes before one at minus five.
        get => all ??= TimeZoneInfo.GetSystemTimeZones()
            .Select(z => Make(Platform.Calendar.CalendarTime.IanaId(z)))
            .Where(r => r != null).Select(r => r!)
            .GroupBy(r => r.Identifier)
            .Select(g => g.First()).OrderBy(r => r.Seconds).ThenBy(r => r.City, StringComparer.CurrentCulture).ToList();
    }

    private static Row? Make(string identifier)
    {
        var zone = Platform.Calendar.CalendarTime.Zone(identifier);
        if (zone == null) return null;
        // The offset is read at the present instant, so it includes any daylight saving in effect
        // now. Seconds holds this TimeSpan.
        var now = zone.GetUtcOffset(DateTimeOffset.Now);
        return new Row(identifier, "GMT" + CalendarTimeZones.Offset(now, true), zone.StandardName, CalendarTimeZones.City(identifier), now);
    }

    public CalendarTimeZonePicker(Action<string> onPick, Action onClose)
    {
        this.onPick = onPick; this.onClose = onClose;
        Width = 420; Height = 380;
        Ui.Plain(field);

        var column = new Grid();
        column.RowDefinitions.Add(new() { Height = new(46) });
        column.RowDefinitions.Add(new() { Height = GridLength.Auto });
        column.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        field.Margin = new(18, 0, 18, 0);
        column.Children.Add(field);
        var line = CalendarUi.Hairline();
        Grid.SetRow(line, 1);
        column.Children.Add(line);
        scroll = new() { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };
        Grid.SetRow(scroll, 2);
        column.Children.Add(scroll);
        Content = column;

        // Clearing the highlight first makes the top row of the new results the active one.
        field.TextChanged += (_, _) => { highlighted = null; Draw(); };
        field.KeyDown += OnKey;
        // Focus moves to the field once the control is loaded, so typing filters straight away.
        Loaded += (_, _) => field.Focus(FocusState.Programmatic);

        Draw();
    }

    /// <summary>
    /// Redraws the rows for the filter — every word must be found, ignoring case, in the offset, the
    /// name, the city or the identifier.
    /// </summary>
    private void Draw()
    {
        // Empty entries are removed, so a blank or all-space filter counts as empty and shows the
        // sectioned lists.
        string[] words = field.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        List<(string Heading, List<Row> Rows, bool Recent)> sections;
        if (words.Length > 0)
        {
            sections = new() { ("matches", All.Where(Match).ToList(), false) };

            bool Match(Row r)
            {
                // Words hold no spaces, so each word must fall inside one field. For example, "new
                // york" matches a row whose identifier contains New_York, because "new" and "york"
                // are each found there.
                var keys = $"{r.Offset} {r.Name} {r.City} {r.Identifier}";
                return words.All(w => keys.Contains(w, StringComparison.CurrentCultureIgnoreCase));
            }
        }
        else
        {
            // Recent identifiers that Make cannot resolve are dropped. The recent section appears
            // only when at least one survives.
            var recent = CalendarTimeZones.Shared.Recent.Select(Make).Where(r => r != null).Select(r => r!).ToList();
            sections = new();
            if (recent.Count > 0) sections.Add(("recent", recent, true));
            sections.Add(("suggested", Suggested.Select(Make).Where(r => r != null).Select(r => r!).ToList(), false));
            sections.Add(("all", All, false));
        }

        list.Children.Clear();
        shown = new();
        bool first = true;
        foreach (var (heading, rows, recent) in sections)
        {
            // Only sections after the first get a divider above them.
            if (!first) { var divider = CalendarUi.Hairline(); divider.Margin = new(0, 4, 0, 4); list.Children.Add(divider); }
            first = false;
            foreach (var row in rows)
            {
                // The heading prefix gives a zone listed under both recent and all two distinct
                // keys, so only one of its rows is highlighted.
                var key = heading + "|" + row.Identifier;
                var view = RowView(row, key, recent);
                shown.Add((key, row, view));
                list.Children.Add(view);
            }
        }

        // The notice is not added to shown, so the arrow keys do nothing and Return picks nothing.
        if (shown.Count == 0)
        {
            var empty = CalendarUi.Text("No Time Zones Found", 13, default, Ui.Secondary, false);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Margin = new(0, 24, 0, 24);
            list.Children.Add(empty);
        }
        Highlight();
    }

    private FrameworkElement RowView(Row row, string key, bool isRecent)
    {
        var grid = new Grid
        {
            Height = 32, ColumnSpacing = 12, Tag = key,
            Padding = new(18, 0, 18, 0),
        };
        grid.ColumnDefinitions.Add(new() { Width = new(86) });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var offset = CalendarUi.Text(row.Offset, 13, default, Ui.Secondary, true);
        offset.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(offset);

        // The name and the city in the primary colour, the dash between in the tertiary one.
        var caption = new TextBlock { FontFamily = Ui.TextFont, FontSize = 13, IsTextScaleFactorEnabled = false,
                                       TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        caption.Inlines.Add(new Run { Text = row.Name, Foreground = CalendarUi.Brush(Ui.Primary) });
        caption.Inlines.Add(new Run { Text = "  –  ", Foreground = CalendarUi.Brush(Ui.Tertiary) });
        caption.Inlines.Add(new Run { Text = row.City, Foreground = CalendarUi.Brush(Ui.Primary) });
        Grid.SetColumn(caption, 1);
        grid.Children.Add(caption);

        if (isRecent)
        {
            var recent = CalendarUi.Icon("clock", 12, Ui.Secondary);
            CalendarUi.Help(recent, "Picked lately");
            Grid.SetColumn(recent, 2);
            grid.Children.Add(recent);
        }

        // onPick receives the identifier, not the key, so a zone reports the same value whichever
        // section it was taken from.
        var button = CalendarUi.Button(grid, (_, _, _) => { }, () => onPick(row.Identifier));
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Hovering moves the highlight, so Return then takes the hovered row.
        button.PointerEntered += (_, _) => { highlighted = key; Highlight(); };
        return button;
    }

    /// <summary>
    /// A null or stale highlight falls back to the first shown key. When shown is empty,
    /// FirstOrDefault yields the default tuple, so the result is null.
    /// </summary>
    private string? Current => highlighted != null && shown.Any(s => s.Key == highlighted) ? highlighted : shown.FirstOrDefault().Key;

    /// <summary>
    /// Tints the highlighted row's backing.
    /// </summary>
    private void Highlight()
    {
        var current = Current;
        // Every row is repainted, so the previous highlight is reset to zero alpha. Only views
        // that are a PlainButton holding a Grid get tinted.
        foreach (var s in shown)
            if (s.View is PlainButton { Content: Grid g })
                g.Background = CalendarUi.Brush(Ui.White(s.Key == current ? 0.07 : 0));
    }

    private void OnKey(object? sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            // The guard covers both keys, so with no rows the arrows are left unhandled.
            case VirtualKey.Up or VirtualKey.Down when shown.Count > 0:
            {
                int index = shown.FindIndex(s => s.Key == Current);
                // With no highlight, Current is row 0, so Down goes to row 1 and Up stays at 0.
                // With five rows and the highlight at index 4, Down clamps to 4.
                index = Math.Clamp(index + (e.Key == VirtualKey.Down ? 1 : -1), 0, shown.Count - 1);
                highlighted = shown[index].Key;
                Highlight();
                shown[index].View.StartBringIntoView(new() { AnimationDesired = false });
                e.Handled = true;
                break;
            }
            case VirtualKey.Enter:
            {
                // With nothing shown, the default tuple has a null Row, so nothing is picked, but
                // the key is still marked handled.
                var picked = shown.FirstOrDefault(s => s.Key == Current);
                if (picked.Row != null) onPick(picked.Row.Identifier);
                e.Handled = true;
                break;
            }
            case VirtualKey.Escape:
                // Closing is left to the owner's callback; the control does not remove itself.
                onClose();
                e.Handled = true;
                break;
        }
    }
}
