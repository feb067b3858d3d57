/*
 * Runs the calendar's right-hand inspector, which switches between an AI chat surface and a Manual
 * view rebuilt from the page's selection, date and search text. The chosen tab and a separate
 * width for each tab are saved in AppSettings. Every tab change follows the same order: set isAi,
 * save the tab, apply that tab's width, redraw the top bar, then call ShowTab. On the Manual side,
 * Refresh picks search results, an event's details or editor, or a day overview, and describes
 * that choice as a key string. Show compares the key with shownKey and rebuilds the manual grid
 * only when they differ, first letting any open editor leave.
 */
using System;
using System.Linq;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Obdevel.Platform.Calendar;
using Obdevel.Settings;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;

namespace Obdevel.Calendar;

// The right-hand panel: an AI tab and a Manual tab over a shared top bar.
// The AI tab is the same chat surface as the mail Assistant. The Manual tab
// shows the day's events and shortcuts, search results, or one event.
sealed class CalendarInspector : UserControl
{
    const string TabKey = "calendarInspectorTab";            // "ai" or "manual"
    const string ManualKey = "columnWidth.calendarManual";   // manual width
    const string AiKey = "columnWidth.calendarAI";           // AI width

    /// <summary>
    /// Each tuple is (Default, Minimum, Maximum), and Range picks one by isAi. A saved Manual width
    /// of 500 comes back as 420, and an AI width with nothing saved comes back as 380.
    /// </summary>
    static readonly (double Default, double Minimum, double Maximum) ManualRange = (288, 260, 420);
    static readonly (double Default, double Minimum, double Maximum) AiRange = (380, 360, 560);

    /// <summary>
    /// The page supplies the selection, mode, date and title request that Refresh reads, and
    /// receives the select, open and menu actions from rows and the back link.
    /// </summary>
    readonly CalendarPage page;
    readonly CalendarStore store = CalendarStore.Shared;
    readonly Grid root = new()
    {
        Background = CalendarUi.Brush(CalendarUi.PanelColor),
        CornerRadius = new CornerRadius(8)
    };
    readonly Grid topBar = new() { Padding = new Thickness(12, 10, 12, 10) };
    readonly Grid searchRow = new() { Visibility = Visibility.Collapsed, Padding = new Thickness(12, 0, 12, 8) };
    readonly TextBox search = new() { PlaceholderText = "Search events" };
    /// <summary>
    /// Holds manual and, once created, chatView; ShowTab chooses between them by visibility instead
    /// of removing either.
    /// </summary>
    readonly Grid body = new();
    /// <summary>
    /// Show and ShowAiOff replace its children wholesale, so it holds one view at a time.
    /// </summary>
    readonly Grid manual = new();

    // The AI conversation, shared with the view, so it survives tab switches.
    readonly AIChat chat = new();
    /// <summary>
    /// Created lazily the first time the AI tab is shown with AI enabled, then kept and only
    /// hidden.
    /// </summary>
    AIChatView chatView;

    /// <summary>
    /// Any saved tab value other than "manual" opens on the AI tab.
    /// </summary>
    bool isAi = AppSettings.GetString(TabKey) != "manual";
    /// <summary>
    /// Has effect only on the Manual tab; the search row is visible when this is true and isAi is
    /// false.
    /// </summary>
    bool showsSearch;
    /// <summary>
    /// Details sets this when a draft is shown, so Refresh can update it in place; Show calls Leave
    /// and clears it before any rebuild.
    /// </summary>
    CalendarEventEditor editor;
    /// <summary>
    /// Describes what manual currently holds. Null forces the next Show to rebuild. "ai-off" marks
    /// the notice from ShowAiOff, and no Refresh key ever equals it.
    /// </summary>
    string shownKey;

    public CalendarInspector(CalendarPage page)
    {
        this.page = page;

        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength (1, GridUnitType.Star) });
        root.Children.Add(topBar);
        Grid.SetRow(searchRow, 1);
        root.Children.Add(searchRow);
        Grid.SetRow(body, 2);
        root.Children.Add(body);
        body.Children.Add(manual);

        Content = root;
        BuildSearch();
        // Installs the calendar tools on the chat with this page before any chat view exists.
        CalendarAITools.Install(chat, page);

        // isAi has already been read from settings, so SavedWidth uses the starting tab's key and
        // range.
        Width = SavedWidth;
        DrawTopBar();
        ShowTab();

        // Selecting an event while on AI moves to Manual with the usual tab-change steps. ShowTab
        // then refreshes, and the Refresh below finds the same key, so the view is not built
        // twice. On AI with no selected id nothing switches, and Refresh returns at once.
        page.SelectionChanged += (_, _) =>
        {
            // Clicking an event must bring the Manual tab forward.
            if (page.SelectedEventId != null && isAi)
            {
                isAi = false;
                AppSettings.SetString (TabKey, "manual");
                ApplyWidth();
                DrawTopBar();
                ShowTab();
            }
            Refresh();
        };
    }

    (double Default, double Minimum, double Maximum) Range
        => isAi ? AiRange : ManualRange;

    /// <summary>
    /// Follows isAi, so reading or saving a width right after a tab change uses the new tab's key.
    /// </summary>
    string WidthKey => isAi ? AiKey : ManualKey;

    /// <summary>
    /// Reads the current tab's saved width, falls back to its default, then clamps it; on AI, a
    /// saved 300 becomes 360.
    /// </summary>
    double SavedWidth
        => Math.Clamp (AppSettings.GetDouble (WidthKey, Range.Default), Range.Minimum, Range.Maximum);

    // Callable while a splitter drag is in progress.
    public void SetWidth(double width)
        => Width = Math.Clamp (width, Range.Minimum, Range.Maximum);

    /// <summary>
    /// Writes Width under the current tab's key without clamping; SetWidth, ResetWidth and
    /// ApplyWidth already keep it in range.
    /// </summary>
    public void SaveWidth()
        => AppSettings.Set (WidthKey, Width);

    /// <summary>
    /// Restores the current tab's default and persists it, so only that tab's width resets.
    /// </summary>
    public void ResetWidth()
    {
        Width = Range.Default;
        SaveWidth();
    }

    // Width follows the tab: Manual's narrower default, AI's wider. The two save
    // separately so each tab keeps the width the person left it at.
    void ApplyWidth()
        => Width = SavedWidth;

    /// <summary>
    /// Rebuilds the whole bar from scratch because Tab and the magnifier capture isAi and
    /// showsSearch when drawn; call it after either one changes.
    /// </summary>
    void DrawTopBar()
    {
        topBar.Children.Clear();
        topBar.ColumnDefinitions.Clear();
        topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) });
        topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var picker = new StackPanel { Orientation = Orientation.Horizontal };
        picker.Children.Add(Tab(true, "AI", "sparkles"));
        picker.Children.Add(Tab(false, "Manual", "slider.horizontal.3"));
        topBar.Children.Add(new Border
        {
            Padding = new Thickness(3),
            CornerRadius = new CornerRadius(16),
            Background = CalendarUi.Brush(Ui.White(0.04)),
            BorderBrush = CalendarUi.Brush(Ui.White(0.06)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = picker
        });

        // This local is the magnifier button and hides the search text box field of the same name.
        // Its last argument is true only while the Manual tab shows the search row.
        var search = CalendarUi.GlassCircle(
            "magnifyingglass", 32, 15, "Search Events",
            ToggleSearch, () => !isAi && showsSearch);
        Grid.SetColumn(search, 1);
        topBar.Children.Add(search);
    }

    FrameworkElement Tab(bool ai, string title, string icon)
    {
        // Captured once per draw; DrawTopBar runs after every switch, so the value matches the tab
        // for the whole life of this button.
        bool isOn = isAi == ai;
        var face = new Border
        {
            Height = 26,
            Padding = new Thickness(12, 0, 12, 0),
            CornerRadius = new CornerRadius(13)
        };

        // The render callback refills face on each call using the hover flag. The active tab uses
        // Primary, a hovered inactive tab uses White at 0.75, and the others use Secondary.
        return CalendarUi.Button(face, (hovering, _, _) =>
        {
            face.Background = CalendarUi.Brush(isOn ? Ui.White(0.10) : Microsoft.UI.Colors.Transparent);
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                VerticalAlignment = VerticalAlignment.Center
            };
            var color = isOn ? Ui.Primary : (hovering ? Ui.White(0.75) : Ui.Secondary);
            content.Children.Add(CalendarUi.Icon(icon, 13, color));
            var label = CalendarUi.Text(
                title, 12.5, isOn ? CalendarUi.Semibold : CalendarUi.Medium, color);
            label.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(label);
            face.Child = content;
        }, () =>
        {
            // Clicking the active tab returns here, so its width and view are not reset.
            if (isAi == ai)
                return;
            isAi = ai;
            AppSettings.SetString (TabKey, ai ? "ai" : "manual");
            // Runs after isAi changes, so WidthKey and Range point at the new tab.
            ApplyWidth();
            DrawTopBar();
            ShowTab();
        });
    }

    // Double-clicking an event jumps here from anywhere.
    public void ShowManual()
    {
        // On Manual already, nothing happens. Otherwise this repeats the tab-change steps, and
        // ShowTab does the refresh.
        if (!isAi)
            return;
        isAi = false;
        AppSettings.SetString (TabKey, "manual");
        ApplyWidth();
        DrawTopBar();
        ShowTab();
    }

    void ShowTab()
    {
        // The magnifier and the Search row belong to Manual. Showing the row in
        // the AI tab left a stale search field over the conversation.
        searchRow.Visibility = !isAi && showsSearch ? Visibility.Visible : Visibility.Collapsed;

        // On AI, the manual grid stays as the fallback surface: it is collapsed when AI is enabled
        // and shows the AI-off notice when it is not.
        if (isAi)
        {
            if (AISettings.IsEnabled)
            {
                chatView ??= new AIChatView (chat, true, false);
                // A chat view made on an earlier visit is already in body, so the Parent check
                // keeps it from being added twice.
                if (chatView.Parent == null)
                    body.Children.Add (chatView);
                chatView.Visibility = Visibility.Visible;
            }
            else
            {
                // With AI off, a chat view left from an earlier visit is hidden; the
                // null-conditional covers the case where none was ever built.
                chatView?.SetValue (UIElement.VisibilityProperty, Visibility.Collapsed);
            }

            manual.Visibility = AISettings.IsEnabled ? Visibility.Collapsed : Visibility.Visible;
            if (!AISettings.IsEnabled)
                ShowAiOff();
            Ui.FadeIn (body);
            return;
        }

        if (chatView != null)
            chatView.Visibility = Visibility.Collapsed;
        manual.Visibility = Visibility.Visible;
        // The AI side may have left the AI-off notice in manual, so clearing shownKey makes
        // Refresh build the Manual view anew.
        shownKey = null;
        Refresh();
        Ui.FadeIn (body);
    }

    /// <summary>
    /// Fills manual directly instead of going through Show, and records "ai-off" as the shown key.
    /// </summary>
    void ShowAiOff()
    {
        manual.Children.Clear();
        var panel = new StackPanel
        {
            Spacing = 10,
            Padding = new Thickness(24),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 40, 0, 0)
        };
        var icon = CalendarUi.Icon("sparkles", 26, Ui.Secondary, 1.6);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(icon);
        var label = CalendarUi.Text("AI is off", 13, CalendarUi.Medium, Ui.Secondary);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(label);
        var detail = CalendarUi.Text(
            "Turn on AI in Settings to ask about your calendar or have it add events.",
            12, color: Ui.Tertiary);
        detail.TextWrapping = TextWrapping.Wrap;
        detail.TextAlignment = TextAlignment.Center;
        panel.Children.Add(detail);
        var button = CalendarUi.Capsule("Open Settings", "gearshape", () =>
            SettingsWindow.Show (SettingsSection.Ai));
        button.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(button);
        manual.Children.Add(panel);
        shownKey = "ai-off";
    }

    /// <summary>
    /// One press either closes an open search on Manual, or, from the AI tab or a closed search,
    /// moves to Manual and opens it.
    /// </summary>
    void ToggleSearch()
    {
        if (!isAi && showsSearch)
        {
            // If there was text, emptying it fires TextChanged, which refreshes the panel away
            // from the results.
            search.Text = "";
            showsSearch = false;
        }
        else
        {
            isAi = false; // Searching lives in the Manual tab
            AppSettings.SetString (TabKey, "manual");
            ApplyWidth();
            showsSearch = true;
        }
        DrawTopBar();
        ShowTab();
        // Focus is requested only after ShowTab has made the search row visible.
        if (showsSearch)
            search.Focus (FocusState.Programmatic);
    }

    /// <summary>
    /// Lays out the magnifier icon, the text box and a clear button in a rounded capsule, then
    /// wires the box's focus, text and Escape handling.
    /// </summary>
    void BuildSearch()
    {
        Ui.Plain(search, 13);

        var content = new Grid { ColumnSpacing = 8 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.Children.Add(CalendarUi.Icon("magnifyingglass", 14, Ui.Secondary, 2));
        Grid.SetColumn(search, 1);
        content.Children.Add(search);

        // The render callback does nothing. A click only empties the text and leaves TextChanged
        // to hide this button and refresh.
        var clear = CalendarUi.Button(new Grid
        {
            Width = 16,
            Height = 16,
            Children = { CalendarUi.FilledIcon("xmark", 14, Ui.Tertiary, CalendarUi.PanelColor) }
        }, (_, _, _) => { }, () => search.Text = "", "Clear Search");
        clear.Visibility = Visibility.Collapsed;
        Grid.SetColumn(clear, 2);
        content.Children.Add(clear);

        var capsule = new Border
        {
            Height = 32,
            Padding = new Thickness(10, 0, 10, 0),
            CornerRadius = new CornerRadius(16),
            BorderBrush = CalendarUi.Brush(Ui.White(0.06)),
            BorderThickness = new Thickness(1),
            Background = CalendarUi.Brush(Ui.White(0.04)),
            Child = content
        };
        search.GotFocus += (_, _) => capsule.Background = CalendarUi.Brush(Ui.White(0.07));
        search.LostFocus += (_, _) => capsule.Background = CalendarUi.Brush(Ui.White(0.04));
        // Every edit clears shownKey, so Show rebuilds whatever key the new text produces.
        search.TextChanged += (_, _) =>
        {
            clear.Visibility = search.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            shownKey = null;
            Refresh();
        };
        search.KeyDown += (_, e) =>
        {
            // Only Escape is handled; every other key passes through.
            if (e.Key != VirtualKey.Escape)
                return;
            // Escape clears text first, then the search itself.
            if (search.Text.Length == 0)
            {
                // With the box already empty, this closes the search row and returns focus to the
                // page. For "lunch", a first Escape empties the box and a second closes the row.
                showsSearch = false;
                DrawTopBar();
                ShowTab();
                page.Focus(FocusState.Programmatic);
            }
            else
            {
                search.Text = "";
            }
            // Marks Escape handled in both cases so nothing else acts on it.
            e.Handled = true;
        };

        searchRow.Children.Add(capsule);
    }

    /// <summary>
    /// Returns at once on the AI tab. Otherwise a non-empty trimmed query wins, then a selected
    /// occurrence, then the overview.
    /// </summary>
    public void Refresh()
    {
        if (isAi)
            return;

        // A search in progress takes over the panel.
        var query = search.Text.Trim();
        if (query.Length > 0)
        {
            // The key carries the query, the entry count and the selected id, so typing, adding or
            // removing an entry, or changing the selection rebuilds the results.
            Show(
                $"search|{query}|{store.Entries.Count}|{page.SelectedEventId}",
                () => SearchResults (query));
            return;
        }

        var selected = page.SelectedOccurrence;
        if (selected != null)
        {
            // The page's title request counts only when its Id equals the selected occurrence. Its
            // value then goes into the key, and a non-empty value makes the editor edit the title.
            var request = page.TitleRequest is { } r && r.Id == selected.Id ? r.Value.ToString() : "";
            // A pending draft wins over a stored one; either puts the panel in edit mode.
            var draft = store.PendingDraft (selected) ?? store.Draft (selected);
            // With no request and no draft the key ends in "||show", so adding a draft gives a
            // different key.
            var key = $"event|{selected.Id}|{request}|{(draft != null ? "edit" : "show")}";

            // An editor already on screen for this draft updates in place.
            if (draft != null && editor != null && shownKey == key)
            {
                // When the same draft and request already have an editor on screen, it takes the
                // fresh occurrence instead of being rebuilt.
                editor.Update (selected);
                return;
            }

            // Details of an unchanged event are not rebuilt, so their scroll
            // position holds.
            if (draft == null && shownKey != null
                && shownKey.StartsWith (key, StringComparison.Ordinal)
                && shownKey == key + "|" + Version (selected))
            {
                return;
            }

            // In show mode the Version suffix is appended, so a title edit, a move or a response
            // change gives a new key and new details. In edit mode the key has no suffix, so such
            // changes don't replace the editor.
            Show(draft == null ? $"{key}|{Version(selected)}" : key, () => Details(selected, draft, request.Length > 0));
        }
        else
        {
            // Mode, day and entry count are in the key, so switching view, moving to another date,
            // or adding or removing an entry rebuilds the overview.
            Show(
                $"overview|{page.Mode}|{page.Date:yyyyMMdd}|{store.Entries.Count}|{store.Entries.Sum(e => e.Event.Start.Ticks % 1000)}",
                Overview);
        }
    }

    // Enough to tell whether the shown event changed under the person's eyes:
    // a title edit, a move, or a response arriving later.
    string Version(CalendarOccurrence occurrence)
        => $"{occurrence.Event.Title}|{occurrence.Start.Ticks}|{store.Response(occurrence.Entry)}|{store.IsResponding(occurrence.Entry)}";

    void Show(string key, Func<FrameworkElement> make)
    {
        // An unchanged view: don't rebuild.
        if (key == shownKey)
            return;
        shownKey = key;

        // The editor only has to leave its focused fields when its content is
        // actually thrown away.
        if (editor != null)
        {
            // Leave runs on the old editor before make is called, because Details may store a new
            // editor in this same field.
            editor.Leave();
            editor = null;
        }

        manual.Children.Clear();
        manual.Children.Add(make());
    }

    // Any opened event fills the panel with a back link above its content.
    FrameworkElement Details(CalendarOccurrence occurrence, CalendarDraft draft, bool editsTitle)
    {
        // A local that hides the root field. Row one holds the back link and row two the scrolling
        // content.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength (1, GridUnitType.Star) });

        var back = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Padding = new Thickness(18, 4, 0, 0)
        };
        // The render callback redraws the chevron and label in Primary while hovered; a click
        // clears the page's selected event id.
        var preview = CalendarUi.Button(back, (hovering, _, _) =>
        {
            back.Children.Clear();
            var secondary = hovering ? Ui.Primary : Ui.Secondary;
            back.Children.Add(CalendarUi.Icon("chevron.left", 11, secondary, 2.6));
            back.Children.Add(CalendarUi.Text("Back", 12, CalendarUi.Medium, secondary));
        }, () => page.SelectedEventId = null, "Back (Esc)");
        preview.HorizontalAlignment = HorizontalAlignment.Left;
        root.Children.Add(preview);

        var panel = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // With a draft, the editor is kept in the field so Refresh can update it and Show can call
        // Leave; otherwise read-only details are shown.
        if (draft != null)
        {
            editor = new CalendarEventEditor(page, occurrence, draft, editsTitle);
            panel.Content = editor;
        }
        else
        {
            panel.Content = new CalendarEventDetails(page, occurrence)
            {
                Padding = new Thickness(18, 14, 18, 14)
            };
        }
        Grid.SetRow(panel, 1);
        root.Children.Add(panel);

        return root;
    }

    FrameworkElement Overview()
    {
        var stack = new StackPanel
        {
            Spacing = 22,
            Padding = new Thickness(6, 8, 6, 16)
        };

        // Day mode puts the day's agenda above the shortcuts; other modes show the shortcuts
        // alone.
        if (page.Mode == CalendarMode.Day)
            stack.Children.Add(DayAgenda(page.Date));
        stack.Children.Add(Shortcuts());

        return new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden
        };
    }

    // The day's events down the panel when no event is selected.
    FrameworkElement DayAgenda(DateTime day)
    {
        var stack = new StackPanel { Spacing = 2 };
        // The heading reads "Today's events" for today and names the weekday on any other day.
        stack.Children.Add(Heading(CalendarTime.IsToday(day)
            ? "Today's events"
            : "Events on " + CalendarUi.Format(day, "dddd")));

        // Covers the day's start up to the next day's start; an empty day shows a hint and no
        // rows.
        var items = CalendarShown.Occurrences(day, day.AddDays(1));
        if (items.Count == 0)
        {
            var none = CalendarUi.Text(
                "Nothing on. Double-click the day to add an event.", 12.5, color: Ui.Tertiary);
            none.TextWrapping = TextWrapping.Wrap;
            none.Margin = new Thickness(12, 0, 12, 0);
            stack.Children.Add(none);
            return stack;
        }

        // Sorted with AgendaOrder before rows are built, and each row selects its occurrence on
        // the page.
        items.Sort(CalendarOccurrence.AgendaOrder);
        foreach (var occurrence in items)
            stack.Children.Add(AgendaRow(occurrence, false, () => page.SelectedEventId = occurrence.Id));

        return stack;
    }

    FrameworkElement SearchResults(string query)
    {
        // Every space-separated word must appear, ignoring case, in the title, location or notes.
        // "team lunch" matches an event titled "Lunch" whose notes mention the team.
        var words = query.Split (' ', StringSplitOptions.RemoveEmptyEntries);
        var matches = store.VisibleEntries.Where(entry =>
        {
            var text = $"{entry.Event.Title}\n{entry.Event.Location}\n{entry.Event.Notes}";
            return words.All(w => text.Contains (w, StringComparison.CurrentCultureIgnoreCase));
        }).ToList();

        // Search ranges are fixed, like Calendar.app: a year back, a year ahead.
        var now = DateTimeOffset.Now;
        // Lists occurrences of the matches only within a year either side of now.
        var occurrences = CalendarStore.Occurrences(matches, now.AddYears(-1), now.AddYears(1));
        // An occurrence counts as upcoming until its end, or its start when it has no end, so one
        // in progress is upcoming. Upcoming runs earliest first and past runs latest first, each
        // capped at 50.
        var upcoming = occurrences.Where(o => (o.End ?? o.Start) >= now)
            .OrderBy(o => o.Start).Take(50).ToList();
        var past = occurrences.Where(o => (o.End ?? o.Start) < now)
            .OrderByDescending(o => o.Start).Take(50).ToList();

        // When both lists are empty, the panel shows a "No Results" note that quotes the query,
        // with no headings.
        if (upcoming.Count == 0 && past.Count == 0)
        {
            var none = new StackPanel
            {
                Spacing = 4,
                Padding = new Thickness(24),
                Margin = new Thickness(0, 40, 0, 0)
            };
            var label = CalendarUi.Text("No Results", 13, CalendarUi.Medium, Ui.Secondary);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            none.Children.Add(label);
            var detail = CalendarUi.Text(
                $"No events in the last or next year match “{query}”.",
                12, color: Ui.Tertiary);
            detail.TextWrapping = TextWrapping.Wrap;
            detail.TextAlignment = TextAlignment.Center;
            none.Children.Add(detail);
            return none;
        }

        var stack = new StackPanel
        {
            Spacing = 18,
            Padding = new Thickness(6, 8, 6, 16)
        };
        // Groups with no rows are skipped, so a search with only past hits shows just "Past".
        foreach (var (title, list) in new[] { ("Upcoming", upcoming), ("Past", past) })
        {
            if (list.Count == 0)
                continue;
            var group = new StackPanel { Spacing = 2 };
            group.Children.Add(Heading(title));
            foreach (var occurrence in list)
                group.Children.Add(AgendaRow(occurrence, true, () => page.OpenFromSearch(occurrence)));
            stack.Children.Add(group);
        }

        return new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden
        };
    }

    static FrameworkElement Heading(string title)
    {
        var heading = CalendarUi.Text(title, 13, CalendarUi.Semibold);
        heading.Margin = new Thickness(12, 0, 12, 6);
        return heading;
    }

    /// <summary>
    /// Builds a row with a colour bar, a title of up to two lines, the time, and the place when
    /// there is one. The time has the date in front when showsDate is set.
    /// </summary>
    FrameworkElement AgendaRow(CalendarOccurrence occurrence, bool showsDate, Action select)
    {
        var color = CalendarColors.For(occurrence);
        var isSelected = occurrence.Id == page.SelectedEventId;
        // Uses the end, or the start when there is no end, so an event under way is not dimmed.
        var past = (occurrence.End ?? occurrence.Start) < DateTimeOffset.Now;

        var fill = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8)
        };

        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength (4) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) });

        row.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(2),
            Background = CalendarUi.Brush(color),
            Margin = new Thickness(0, 2, 0, 2)
        });

        var details = new StackPanel { Spacing = 2 };
        var title = CalendarUi.Text(occurrence.Event.Title, 13, CalendarUi.Semibold);
        title.TextWrapping = TextWrapping.WrapWholeWords;
        title.MaxLines = 2;
        details.Children.Add(title);

        var time = showsDate
            ? CalendarUi.Format(occurrence.Start, "ddd d MMM") + " · " + occurrence.TimeText
            : occurrence.TimeText;
        details.Children.Add(CalendarUi.Text(time, 12, color: Ui.Secondary));
        if (occurrence.PlaceText is { } where)
            details.Children.Add(CalendarUi.Text(where, 12, color: Ui.Tertiary));

        Grid.SetColumn(details, 1);
        row.Children.Add(details);
        fill.Child = row;
        // Past rows drop to 0.55 opacity unless selected.
        fill.Opacity = past && !isSelected ? 0.55 : 1;

        // A selected row takes the event colour at 0.22 alpha, a hovered row takes white at 0.06,
        // and the others get none; a single click runs select.
        var button = CalendarUi.Button(fill, (hovering, _, _) =>
            fill.Background = CalendarUi.Brush(isSelected
                ? CalendarUi.WithAlpha (color, 0.22)
                : Ui.White(hovering ? 0.06 : 0)), select);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Double-tap opens the event. Right-tap shows the page's event menu at the pointer and
        // marks the event handled.
        button.DoubleTapped += (_, _) => page.Open (occurrence.Id);
        button.RightTapped += (_, e) =>
        {
            page.EventMenu (occurrence).ShowAt (button, e.GetPosition (button));
            e.Handled = true;
        };
        return button;
    }

    /// <summary>
    /// Builds the shortcut list from the fixed table below; it reads no instance state, which is
    /// why it can be static.
    /// </summary>
    static FrameworkElement Shortcuts()
    {
        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(Heading("Useful shortcuts"));

        (string Label, string[] Keys)[] rows =
        {
            ("New event", new[] { "Ctrl", "N" }),
            ("Go to today", new[] { "T" }),
            ("Previous or next", new[] { "Ctrl", "arrow.left", "arrow.right" }),
            ("Day, week, month, year", new[] { "D", "W", "M", "Y" }),
            ("Number of days", new[] { "2–9" }),
            ("Weekends", new[] { "Shift", "Ctrl", "E" }),
            ("Show event details", new[] { "return" })
        };
        foreach (var (label, keys) in rows)
        {
            var row = new Grid
            {
                Padding = new Thickness(12, 0, 12, 0),
                MinHeight = 30,
                ColumnSpacing = 8
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var name = CalendarUi.Text(label, 13, color: Ui.Secondary);
            name.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(name);

            var caps = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center
            };
            foreach (var key in keys)
            {
                var cap = new Border
                {
                    MinWidth = 20,
                    MinHeight = 20,
                    CornerRadius = new CornerRadius(5),
                    Background = CalendarUi.Brush(Ui.White(0.08))
                };
                // Key names for which IconData returns data are drawn as icons, and the rest as
                // text.
                if (CalendarUi.IconData (key).Length > 0)
                {
                    var icon = CalendarUi.Icon(key, 11, Ui.Secondary, 2.4);
                    icon.HorizontalAlignment = HorizontalAlignment.Center;
                    cap.Child = icon;
                }
                else
                {
                    var letter = CalendarUi.Text(key, 11.5, CalendarUi.Medium, Ui.Secondary);
                    letter.HorizontalAlignment = HorizontalAlignment.Center;
                    letter.VerticalAlignment = VerticalAlignment.Center;
                    // Multi-character labels such as "Ctrl" get 5 on each side; single characters
                    // fit inside the cap's minimum width of 20.
                    letter.Margin = new Thickness(key.Length > 1 ? 5 : 0, 0, key.Length > 1 ? 5 : 0, 0);
                    cap.Child = letter;
                }
                caps.Children.Add(cap);
            }
            Grid.SetColumn(caps, 1);
            row.Children.Add(caps);
            stack.Children.Add(row);
        }

        return stack;
    }
}
