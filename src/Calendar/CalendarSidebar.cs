/*
 * Builds a fixed-width left rail: a mini month on top, a hairline, then a scrolling stack of
 * calendar groups from the shared store, ending with an add-account row. Refresh redraws the month
 * and then the groups. DrawGroups first builds a text key from everything the groups show and
 * skips the rebuild when that key matches the last drawn one. Collapsed group ids persist in app
 * settings, and heading clicks flip them. Row clicks either toggle a calendar's visibility in the
 * store or open the Accounts section of Settings.
 */
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.Calendar;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Obdevel.Calendar;

/// <summary>The left rail: mini month, then the store's calendar groups, then Add Account. Grouping and ordering are the store's.</summary>
internal sealed class CalendarSidebar : UserControl
{
    public const double SidebarWidth = 264;

    private readonly CalendarPage page; private readonly CalendarStore store = CalendarStore.Shared;
    private readonly MiniMonth month; private readonly StackPanel groups = new() { Spacing = 4, Padding = new Thickness(8, 8, 8, 12) };

    /// <summary>
    /// Each get parses a fresh set from settings, with a missing setting giving an empty set and
    /// blank lines dropped. The setter sorts ordinally, so the same set always saves as the same
    /// newline-joined text.
    /// </summary>
    private static HashSet<string> Collapsed
    {
        get => [.. (AppSettings.GetString("calendarSidebarCollapsedGroups") ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries)];
        set => AppSettings.SetString("calendarSidebarCollapsedGroups", string.Join("\n", value.OrderBy(v => v, StringComparer.Ordinal)));
    }

    /// <summary>The last sidebar shape that was drawn, so an unchanged shape is not rebuilt.</summary>
    private string? drawn;

    public CalendarSidebar(CalendarPage page)
    {
        this.page = page;
        Width = SidebarWidth;
        month = new(page) { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 10) };

        // Rows are the mini month (row 0 by default), the divider (row 1) and the scrolling
        // groups, which take all remaining height (row 2).
        Grid content = new()
        {
            Background = CalendarUi.Brush(CalendarUi.PanelColor),
            CornerRadius = new CornerRadius(8),
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
            }
        };
        content.Children.Add(month);
        Border divider = CalendarUi.Hairline();
        divider.Margin = new Thickness(14, 0, 14, 0);
        Grid.SetRow(divider, 1);
        content.Children.Add(divider);
        ScrollViewer scroller = new()
        {
            Content = groups,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(scroller, 2);
        content.Children.Add(scroller);
        Content = content;
        // Runs once here so the rail is filled before it is first shown.
        Refresh();
    }

    public void Refresh()
    {
        // The month always refreshes, while DrawGroups may return early when nothing it shows has
        // changed.
        month.Refresh();
        DrawGroups();
    }

    private void DrawGroups()
    {
        HashSet<string> collapsed = Collapsed;
        // Null when the store has no default target. Otherwise each calendar's id is compared with
        // it to decide which row gets the Default label.
        string? defaultSource = store.DefaultTarget is { } t ? CalendarStore.SourceId(t) : null;
        List<CalendarSidebarGroup> view = store.SidebarGroups();
        // The key covers group id, title, collapse state, account status, each calendar's id,
        // name, color and visibility, the default source and the loading flag. For example, one
        // expanded group with no status and one shown calendar gives
        // "g1:Work:False::c1=Team/<color>/True|<default id>|False".
        string shape = string.Join(";", view.Select(g => $"{g.Id}:{g.Title}:{collapsed.Contains(g.Id)}:{StatusKey(g.AccountId)}:" +
            string.Join(",", g.Calendars.Select(c => $"{c.Id}={c.Name}/{c.Color}/{store.IsShown(c)}")))) +
            "|" + defaultSource + "|" + store.IsLoading;
        // Any change to a part of the key forces a full rebuild. A change outside it, such as a
        // different page, does not redraw the groups.
        if (shape == drawn) return;
        drawn = shape;

        // Clearing also removes the add-account row, which is added back after the last group.
        groups.Children.Clear();
        foreach (var group in view)
        {
            bool isCollapsed = collapsed.Contains(group.Id);
            StackPanel section = new() { Spacing = 1 };
            section.Children.Add(Heading(group.Title, isCollapsed, () =>
            {
                // Reads the saved set again rather than reusing the captured one, so toggles made
                // on other headings since this draw are kept. Remove returns false when the id was
                // absent, in which case the id is added.
                HashSet<string> current = Collapsed;
                if (!current.Remove(group.Id)) current.Add(group.Id);
                Collapsed = current;
                // The collapse state is part of the key, so this redraw is never skipped.
                DrawGroups();
            }));
            // A collapsed group shows only its heading, with neither the warning nor calendar
            // rows.
            if (!isCollapsed)
            {
                // A warning appears only when the group has an account, the store holds a status
                // for it, and Warning returns a panel.
                if (group.AccountId is { } account &&
                    store.GoogleStatus.TryGetValue(account, out GoogleCalendarStatus? status) &&
                    Warning(status) is { } warning) section.Children.Add(warning);
                foreach (CalendarSource source in group.Calendars)
                    section.Children.Add(SourceRow(source, source.Id == defaultSource));
            }
            groups.Children.Add(section);
        }
        groups.Children.Add(AddAccountRow());
    }

    /// <summary>
    /// Gives an empty string when there is no account or no stored status, so the key stays stable
    /// for those groups.
    /// </summary>
    private string StatusKey(Guid? account) => account is { } id && store.GoogleStatus.TryGetValue(id, out GoogleCalendarStatus? s) ? s.ToString()! : "";

    /// <summary>The account warning: one calm line inside the rail plus one way to fix it.</summary>
    private FrameworkElement? Warning(GoogleCalendarStatus status)
    {
        bool needsSignIn = status is GoogleCalendarStatus.NeedsSignIn;
        // Returns null unless sign-in is needed or a failure message is present.
        if (!needsSignIn && status.Failure is null) return null;
        StackPanel panel = new() { Spacing = 8, Padding = new Thickness(11, 2, 11, 6) };
        StackPanel line = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        line.Children.Add(CalendarUi.Icon("exclamationmark.triangle", 13, CalendarUi.Orange, 1.8));
        line.Children.Add(CalendarUi.Text(needsSignIn ? "Calendar access needed" : "Couldn’t load calendar", 12.5, null, Ui.Secondary, false));
        // Shows the failure text as help when there is one, and otherwise the sign-in explanation.
        CalendarUi.Help(line, status.Failure ?? "Sign in again and allow Calendar to see and change your Google events here.");
        panel.Children.Add(line);
        PlainButton action = CalendarUi.Capsule(needsSignIn ? "Sign In Again" : "Retry",
            needsSignIn ? "person.crop.circle" : "arrow.clockwise",
            () => { if (needsSignIn) Settings.SettingsWindow.Show(Settings.SettingsSection.Accounts); else store.Load(); });
        // Retry is disabled while the store is loading. IsLoading is in the draw key, so this
        // state is rebuilt when loading starts or stops.
        action.IsEnabled = needsSignIn || !store.IsLoading;
        panel.Children.Add(action);
        return panel;
    }

    /// <summary>One calendar row: a full-color checkbox, the name, and — on the default one — a quiet "Default" label. A click toggles visibility.</summary>
    private FrameworkElement SourceRow(CalendarSource source, bool isDefault)
    {
        bool shown = store.IsShown(source);
        var net = CalendarColors.For(source);

        Border fill = new() { Height = 32, CornerRadius = new CornerRadius(9), Padding = new Thickness(11, 0, 11, 0) };
        Grid row = new() { ColumnSpacing = 9 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The border always uses the calendar color. The fill uses it only when the calendar is
        // shown and is transparent otherwise, and the white checkmark is added only when shown.
        Grid check = new()
        {
            Width = 15, Height = 15, CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1.5), BorderBrush = CalendarUi.Brush(net),
            Background = CalendarUi.Brush(shown ? net : Colors.Transparent),
            VerticalAlignment = VerticalAlignment.Center
        };
        if (shown)
        {
            FrameworkElement mark = CalendarUi.Icon("checkmark", 11, Colors.White, 3.4);
            mark.HorizontalAlignment = HorizontalAlignment.Center;
            check.Children.Add(mark);
        }
        row.Children.Add(check);
        TextBlock title = CalendarUi.Text(source.Name, 14);
        title.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(title, 1);
        row.Children.Add(title);
        if (isDefault)
        {
            TextBlock label = CalendarUi.Text("Default", 12, null, Ui.Tertiary);
            label.VerticalAlignment = VerticalAlignment.Center;
            CalendarUi.Help(label, "New events go in this calendar");
            Grid.SetColumn(label, 2);
            row.Children.Add(label);
        }
        fill.Child = row;

        // Hover sets a 6% white overlay. A click asks the store to toggle this calendar, and the
        // redraw that follows is left to the next Refresh. The last argument appends ", default"
        // to the name for the default calendar.
        FrameworkElement button = CalendarUi.Button(fill,
            (hovering, _, _) => fill.Background = CalendarUi.Brush(Ui.White(hovering ? 0.06 : 0)),
            () => store.Toggle(source), isDefault ? $"{source.Name}, default" : source.Name);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        return button;
    }

    /// <summary>The rail's last row: add a provider account, which Settings owns.</summary>
    private static FrameworkElement AddAccountRow()
    {
        Border fill = new() { Height = 32, CornerRadius = new CornerRadius(9), Padding = new Thickness(11, 0, 11, 0) };
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 9 };
        row.Children.Add(CalendarUi.Icon("plus", 15, Ui.Secondary, 2.2));
        TextBlock text = CalendarUi.Text("Add Calendar Account", 14, null, Ui.Secondary);
        text.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(text);
        fill.Child = row;
        FrameworkElement button = CalendarUi.Button(fill,
            (hovering, _, _) => fill.Background = CalendarUi.Brush(Ui.White(hovering ? 0.06 : 0)),
            () => Settings.SettingsWindow.Show(Settings.SettingsSection.Accounts),
            "Add an account in Accounts settings");
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        return button;
    }

    /// <summary>A group heading that collapses and expands its calendars.</summary>
    private static FrameworkElement Heading(string title, bool isCollapsed, Action toggle)
    {
        Border fill = new() { Height = 28, CornerRadius = new CornerRadius(9), Padding = new Thickness(11, 0, 11, 0) };
        Grid row = new() { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fill.Child = row;

        // The label and chevron are created only inside this hover callback, which clears and
        // re-adds them each time because the title color depends on hover.
        FrameworkElement button = CalendarUi.Button(fill,
            (hovering, _, _) =>
            {
                fill.Background = CalendarUi.Brush(Ui.White(hovering ? 0.06 : 0));
                row.Children.Clear();
                TextBlock label = CalendarUi.Text(title, 12, CalendarUi.Semibold, hovering ? Ui.Primary : Ui.Secondary);
                label.TextTrimming = TextTrimming.CharacterEllipsis;
                label.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(label);
                FrameworkElement chevron = CalendarUi.Icon("chevron.right", 9, Ui.Tertiary, 3.2);
                chevron.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
                // Rotation is around the center because of the 0.5 origin. At 0° the chevron
                // points right for a collapsed group, and at 90° it points down for an expanded
                // one.
                chevron.RenderTransform = new RotateTransform { Angle = isCollapsed ? 0 : 90 };
                Grid.SetColumn(chevron, 1);
                row.Children.Add(chevron);
            }, toggle, isCollapsed ? "Show Calendars" : "Hide Calendars");
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        return button;
    }
}
