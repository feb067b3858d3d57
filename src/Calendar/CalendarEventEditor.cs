using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Obdevel.Onboarding;
using Obdevel.Platform.Calendar;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;

namespace Obdevel.Calendar;

/// <summary>
/// The details of an event, edited in place: title, time, repeat rule, guests, location,
/// notes and calendar on one surface, no labels — each row carries its own icon — with
/// changes saved as you go.
/// </summary>
internal sealed class CalendarEventEditor : StackPanel
{
    private readonly CalendarPage page;
    private CalendarOccurrence occurrence;
    private readonly CalendarDraft original;
    private CalendarDraft draft;
    private CalendarDraft saved;
    private readonly bool isNew;
    private readonly bool repeats;
    private readonly CalendarStore store = CalendarStore.Shared;
    private readonly DispatcherTimer debounce = new() { Interval = TimeSpan.FromMilliseconds(800) };

    private bool isSettled;

    const double TextInset = 26;

    public CalendarEventEditor(CalendarPage page, CalendarOccurrence occurrence, CalendarDraft draft, bool editsTitle)
    {
        this.page = page;
        this.occurrence = occurrence;
        original = draft;
        this.draft = draft;
        saved = draft;
        isNew = CalendarStore.IsPending(occurrence.Entry);
        repeats = occurrence.Entry.Repeats;

        Children.Add(Heading());
        Children.Add(CalendarUi.Hairline());
        whenHost.Padding = new Thickness(18, 12, 18, 12);
        Children.Add(whenHost);
        Children.Add(CalendarUi.Hairline());
        Children.Add(peopleHost);
        Children.Add(CalendarUi.Hairline());
        Children.Add(NotesSection());
        Children.Add(CalendarUi.Hairline());
        Children.Add(calendarRowHost);
        Children.Add(CalendarUi.Hairline());
        Children.Add(Actions());

        DrawWhen();
        DrawPeople();
        DrawCalendar();

        // A pause in typing saves, unless the guest box still has the focus.
        debounce.Tick += (_, _) => { debounce.Stop(); if (Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(XamlRoot) == newInvitee) return; Save(); };

        // The short delay lets the panel finish layout before focus and select-all, so the new
        // title is ready to type over.
        Loaded += async (_, _) => { if (editsTitle) { await Task.Delay(50); title.Focus(FocusState.Programmatic); title.SelectAll(); } };
        Unloaded += (_, _) => Leave();
    }

    // MARK: Data

    InviteEvent Event => occurrence.Event;

    public void Update(CalendarOccurrence occurrence)
    {
        this.occurrence = occurrence;
    }

    /// <summary>Changes wait out a typing pause before they are saved.</summary>
    private void Changed(CalendarDraft next)
    {
        draft = next;
        // A pending new event is pushed to the store on every change and skips the debounce
        // entirely; it is only written for real by Save.
        if (isNew) { store.UpdatePending(draft); return; }
        // A repeating event gets no timed save, because each save would open a scope prompt
        // mid-typing. Its edits are saved on unload, on Enter in the title for new events, or at
        // once by the repeat menu. An unchanged draft also leaves the timer alone.
        if (repeats || draft.Same(saved)) return;
        // Stop then Start restarts the 800 ms wait, so only the last change in a burst of typing
        // triggers the save.
        debounce.Stop();
        debounce.Start();
    }

    // MARK: Title

    readonly TextBox title = new() { PlaceholderText = "New Event" };
    readonly TextBox location = new() { PlaceholderText = "Location" };
    readonly TextBox notes = new() { PlaceholderText = "Description" };
    readonly TextBox newInvitee = new() { PlaceholderText = "Participants" };
    readonly StackPanel whenHost = new();
    readonly StackPanel peopleHost = new() { Spacing = 2, Padding = new Thickness(0, 8, 0, 8) };
    readonly Grid headingChip = new();
    readonly Grid calendarRowHost = new();

    /// <summary>
    /// A field with no box: the surface is the field.
    /// </summary>
    static void Field(TextBox box, double size)
    {
        Ui.Plain(box, size);
        // Without this the box fills its partition, growing upward, and the fields drift
        // apart as the sheet scrolls. Pinned to its slot so every row holds still.
        box.VerticalAlignment = VerticalAlignment.Center;
    }

    private FrameworkElement Heading()
    {
        Grid heading = new()
        {
            ColumnSpacing = 8,
            Padding = new Thickness(18, 14, 18, 14),
            ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } },
        };
        Field(title, 18);
        title.FontWeight = CalendarUi.Semibold;
        // Wraps rather than scrolling sideways: the last word stays visible while typing.
        title.TextWrapping = TextWrapping.Wrap;
        title.AcceptsReturn = false;
        title.MaxHeight = 78;
        title.Text = draft.Title;
        title.TextChanged += (_, _) => Changed(draft with { Title = title.Text });
        title.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter) return;
            page.Focus(FocusState.Programmatic);
            // For a new event, Enter in the title saves only once there is something worth
            // keeping; otherwise it just moves focus off the field.
            if (isNew && draft.HasDetails) Save();
            e.Handled = true;
        };
        heading.Children.Add(title);
        Grid.SetColumn(headingChip, 1);
        headingChip.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(headingChip);
        return heading;
    }

    /// <summary>One icon, then one field: no boxes and no labels, the symbol says what the field holds.</summary>
    static FrameworkElement FormRow(string icon, FrameworkElement content)
    {
        Grid row = new()
        {
            MinHeight = 32,
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(8, 0, 8, 0),
            CornerRadius = new CornerRadius(8),
            Background = CalendarUi.Brush(Colors.Transparent),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(TextInset) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
            },
        };
        var symbol = CalendarUi.Icon(icon, 14, Ui.Secondary, 1.9);
        symbol.HorizontalAlignment = HorizontalAlignment.Left;
        row.Children.Add(symbol);
        Grid.SetColumn(content, 1);
        row.Children.Add(content);
        row.PointerEntered += (_, _) => row.Background = CalendarUi.Brush(Ui.White(0.05));
        row.PointerExited += (_, _) => row.Background = CalendarUi.Brush(Colors.Transparent);
        return row;
    }

    // MARK: When

    private void DrawWhen()
    {
        whenHost.Children.Clear();
        whenHost.Spacing = 8;

        FrameworkElement Arrow()
        {
            var arrow = CalendarUi.Icon("arrow.right", 12, Ui.Tertiary, 2);
            arrow.Margin = new Thickness(8, 0, 8, 0);
            return arrow;
        }

        // Start → End, then the length.
        StackPanel dates = new() { Orientation = Orientation.Horizontal };
        var clock = CalendarUi.Icon("clock", 14, Ui.Secondary, 1.9);
        clock.Width = TextInset;
        clock.HorizontalAlignment = HorizontalAlignment.Left;
        dates.Children.Add(new Grid { Width = TextInset, Children = { clock } });

        if (draft.IsAllDay)
        {
            dates.Children.Add(DateField(draft.Start, v => SetStart(v)));
            dates.Children.Add(Arrow());
            // All-day ends are exclusive, so the field shows the day before the stored end as the
            // last day.
            dates.Children.Add(DateField(CalendarTime.AddDays(draft.End, -1), v => SetEnd(v)));
        }
        else
        {
            dates.Children.Add(TimeField(draft.Start, v => SetStart(v)));
            dates.Children.Add(Arrow());
            dates.Children.Add(TimeField(draft.End, v => SetEnd(v)));
            TextBlock length = CalendarUi.Text(Length, 12, null, Ui.Secondary);
            length.Margin = new Thickness(8, 0, 0, 0);
            length.VerticalAlignment = VerticalAlignment.Center;
            dates.Children.Add(length);
        }
        whenHost.Children.Add(dates);

        // A timed event shows its day on a line of its own.
        if (!draft.IsAllDay)
        {
            var day = DateField(draft.Start, v => SetStart(v));
            day.Margin = new Thickness(TextInset, 0, 0, 0);
            whenHost.Children.Add(day);
        }

        // "All day" and the recurrence rule are two words side by side: no boxes, no swatches.
        StackPanel second = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Margin = new Thickness(TextInset, 0, 0, 0),
        };
        second.Children.Add(WordToggle("All-day", draft.IsAllDay, () => SetAllDay(!draft.IsAllDay)));
        // The rule can only be edited on a local calendar, and not on a single changed instance of
        // a series. Elsewhere a repeating event only shows a read-only label, and a non-repeating
        // one shows nothing.
        if (draft.Target.Kind != CalendarKind.Local || repeats && Event.RecurrenceId != null) { if (repeats) second.Children.Add(CalendarEventDetails.RepeatsLabel(12.5)); }
        else second.Children.Add(RepeatMenu());
        whenHost.Children.Add(second);
    }

    /// <summary>"2h 30m" — the span the scrubbed time reads as.</summary>
    private string Length
    {
        get
        {
            // A negative span shows as 0m rather than a minus sign. For 150 minutes this gives "2h
            // 30m"; for 60 it gives "1h".
            var minutes = Math.Max(0, (int)(draft.End - draft.Start).TotalMinutes);
            var h = minutes / 60;
            var m = minutes % 60;
            return h != 0 ? m != 0 ? $"{h}h {m}m" : $"{h}h" : $"{m}m";
        }
    }

    /// <summary>
    /// A clock time typed in place: arrow keys step by 15 minutes, and a bad entry snaps
    /// back rather than saving nonsense.
    /// </summary>
    private FrameworkElement TimeField(DateTimeOffset value, Action<DateTimeOffset> set)
    {
        TextBox box = new() { Text = CalendarTime.Time(value), MinWidth = 0 };
        Field(box, 13);
        Typography.SetNumeralAlignment(box, FontNumeralAlignment.Tabular);
        box.KeyDown += (_, e) =>
        {
            // Each arrow press steps from the value the field was built with. Set redraws the row,
            // so the next press starts from the new time.
            if (e.Key is VirtualKey.Up or VirtualKey.Down) { set(value.AddMinutes(e.Key == VirtualKey.Up ? 15 : -15)); e.Handled = true; }
            else if (e.Key == VirtualKey.Enter) { Commit(); e.Handled = true; }
        };
        box.LostFocus += (_, _) => Commit();
        return box;

        void Commit()
        {
            DateTime day = CalendarTime.Day(value);
            // NoCurrentDateDefault keeps a bare time from picking up today's date. Only the time
            // of day is used, placed on the field's own day.
            if (DateTime.TryParse(box.Text, CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out DateTime parsed))
            {
                var edited = CalendarTime.At(day + parsed.TimeOfDay);
                // An unchanged or unparsable entry puts back the formatted time instead of saving.
                if (edited != value) { set(edited); return; }
            }
            box.Text = CalendarTime.Time(value);
        }
    }

    /// <summary>The day as words; clicking it opens a calendar flyout.</summary>
    private FrameworkElement DateField(DateTimeOffset value, Action<DateTimeOffset> set)
    {
        DateTime day = CalendarTime.Day(value);
        TextBlock label = CalendarUi.Text(CalendarUi.Format(day, "ddd d MMM yyyy"), 13, null, Ui.Primary);
        // No box, no frame, no underline: the resting state is the plain text you read.
        // Hovering only highlights it.
        Border face = new() { Padding = new Thickness(2, 3, 2, 3), CornerRadius = new CornerRadius(5), Child = label, HorizontalAlignment = HorizontalAlignment.Left };
        PlainButton button = CalendarUi.Button(face, (hovering, _, _) => face.Background = CalendarUi.Brush(Ui.White(hovering ? 0.06 : 0)), () => { });
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.Click += (_, _) =>
        {
                CalendarView calendar = new()
                {
                    SelectionMode = CalendarViewSelectionMode.Single,
                    FirstDayOfWeek = (Windows.Globalization.DayOfWeek)CalendarTime.FirstWeekday,
                };
                calendar.SetDisplayDate(new DateTimeOffset(day));
                calendar.SelectedDates.Add(new DateTimeOffset(day));
                Flyout flyout = new() { Content = calendar, Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
                calendar.SelectedDatesChanged += (_, e) =>
                {
                    var picked = e.AddedDates.FirstOrDefault();
                    // A cleared selection reports no added date and returns with the flyout still
                    // open.
                    if (picked == default) return;
                    flyout.Hide();
                    DateTime local = picked.Date;
                    set(CalendarTime.At(local + CalendarTime.Wall(value).TimeOfDay));
                };
                flyout.ShowAt(button);
        };
        return button;
    }

    /// <summary>Setting the start keeps the event's length.</summary>
    private void SetStart(DateTimeOffset value)
    {
        var start = draft.IsAllDay ? CalendarTime.StartOfDay(value) : value;
        TimeSpan length = draft.End - draft.Start;
        // An all-day length is counted in whole days (at least one), so moving the start keeps the
        // span even across a daylight-saving shift. A timed event keeps its exact duration.
        var end = draft.IsAllDay ? CalendarTime.AddDays(start, Days(length)) : start + length;
        Changed(draft with { Start = start, End = end });
        DrawWhen();
    }

    private void SetEnd(DateTimeOffset value)
    {
        if (draft.IsAllDay)
        {
            var day = CalendarTime.StartOfDay(value);
            // An all-day run cannot end before it starts: the start follows the end's length.
            var start = day < draft.Start ? CalendarTime.AddDays(day, 1 - Days(draft.End - draft.Start)) : draft.Start;
            // The stored end is exclusive, one day past the last day shown.
            Changed(draft with { Start = start, End = CalendarTime.AddDays(day, 1) });
        }
        else
        {
            // An end at or before the start moves the start back, keeping the length.
            var start = value <= draft.Start ? value - (draft.End - draft.Start) : draft.Start;
            Changed(draft with { Start = start, End = value });
        }
        DrawWhen();
    }

    private void SetAllDay(bool isAllDay)
    {
        if (isAllDay == draft.IsAllDay) return;
        CalendarDraft next;
        if (isAllDay)
        {
            var first = CalendarTime.StartOfDay(draft.Start);
            // The last covered day is taken one second before the end, so an event ending exactly
            // at midnight does not claim the next day. An event with no positive length falls back
            // to its start day.
            var last = CalendarTime.StartOfDay(draft.End.AddSeconds(-1) > draft.Start ? draft.End.AddSeconds(-1) : draft.Start);
            next = draft with { Start = first, End = CalendarTime.AddDays(last, 1), IsAllDay = true };
        }
        else if (saved.IsAllDay)
        {
            // The whole day becomes nine to ten — there is no honest timed span hidden
            // inside a day that was never timed.
            var start = CalendarTime.At(CalendarTime.Day(draft.Start).AddHours(9));
            next = draft with { Start = start, End = start.AddHours(1), IsAllDay = false };
        }
        else
        {
            // An event saved as timed gets its saved time of day and length back.
            var time = CalendarTime.Wall(saved.Start).TimeOfDay;
            var start = CalendarTime.At(CalendarTime.Day(draft.Start) + time);
            next = draft with { Start = start, End = start + (saved.End - saved.Start), IsAllDay = false };
        }
        Changed(next);
        DrawWhen();
    }

    /// <summary>An all-day event's end is exclusive, so its length is whole days.</summary>
    private static int Days(TimeSpan length) => Math.Max(1, (int)Math.Round(length.TotalDays));

    /// <summary>
    /// A word that toggles: no box and no swatch; when it is on it takes the accent.
    /// The state is the word's colour.
    /// </summary>
    private static FrameworkElement WordToggle(string title, bool isOn, Action toggle)
    {
        TextBlock t = CalendarUi.Text(title, 12.5, isOn ? CalendarUi.Medium : CalendarUi.Regular, isOn ? CalendarUi.Accent : Ui.Secondary);
        return CalendarUi.Button(new Grid { Background = CalendarUi.Brush(Colors.Transparent), Children = { t } }, (_, _, _) => { }, toggle);
    }

    /// <summary>Repeat is a menu, not a switch over a second line.</summary>
    private FrameworkElement RepeatMenu()
    {
        RecurrenceRule? rule = draft.Rule;
        var title = rule == null ? "Repeat" : RuleTitle(rule);
        StackPanel value = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
        value.Children.Add(CalendarUi.Icon("repeat", 12.5, rule != null ? CalendarUi.Accent : Ui.Secondary, 2));
        value.Children.Add(CalendarUi.Text(title, 12.5, rule != null ? CalendarUi.Medium : CalendarUi.Regular, rule != null ? CalendarUi.Accent : Ui.Secondary));
        PlainButton button = CalendarUi.Button(new Grid { Background = CalendarUi.Brush(Colors.Transparent), Children = { value } }, (_, _, _) => { }, () => { }, "Repeat");
        button.Click += (_, _) =>
        {
            (string, RecurrenceRule?)[] choices =
            {
                ("Never", null),
                ("Every Day", new RecurrenceRule { Frequency = RecurrenceFrequency.Daily }),
                ("Every Week", new RecurrenceRule { Frequency = RecurrenceFrequency.Weekly }),
                ("Every 2 Weeks", new RecurrenceRule { Frequency = RecurrenceFrequency.Weekly, Interval = 2 }),
                ("Every Month", new RecurrenceRule { Frequency = RecurrenceFrequency.Monthly }),
                ("Every Year", new RecurrenceRule { Frequency = RecurrenceFrequency.Yearly }),
            };
            MenuFlyout menu = new();
            foreach (var each in choices)
                menu.Items.Add(CalendarUi.ToggleItem(each.Item1, (rule?.Text() ?? "") == (each.Item2?.Text() ?? ""), () =>
                {
                    Changed(draft with { Rule = each.Item2 });
                    DrawWhen();
                    // A rule on a stored event is a change to the whole series, so the
                    // edit is written now rather than waiting for the next field to blur.
                    if (!isNew && !draft.Same(saved)) Save(true);
                }));
            menu.ShowAt(button, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft });
        };
        return button;
    }

    static string RuleTitle(RecurrenceRule rule) => rule.Frequency switch
    {
        RecurrenceFrequency.Daily when rule.Interval == 1 => "Every Day",
        RecurrenceFrequency.Daily => $"Every {rule.Interval} Days",
        RecurrenceFrequency.Weekly when rule.Interval == 1 => "Every Week",
        RecurrenceFrequency.Weekly => $"Every {rule.Interval} Weeks",
        RecurrenceFrequency.Monthly when rule.Interval == 1 => "Every Month",
        RecurrenceFrequency.Monthly => $"Every {rule.Interval} Months",
        RecurrenceFrequency.Yearly when rule.Interval == 1 => "Every Year",
        _ => $"Every {rule.Interval} Years",
    };

    /// <summary>People first, without a label: the add box, then the resolved guests.</summary>
    private void DrawPeople()
    {
        peopleHost.Children.Clear();

        // Guests show when the calendar can invite or the event already has some;
        // the add box only when the calendar can invite.
        if (draft.Target.CanInvite || draft.Invitees.Count > 0)
        {
            if (draft.Target.CanInvite)
            {
                // The box is created once and reused across redraws. Its key handler is attached
                // only on the first pass, and later passes move the box out of its old row before
                // placing it in the new one.
                if (newInvitee.Parent == null) { Field(newInvitee, 13); newInvitee.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { AddInvitees(); e.Handled = true; } }; }
                else ((Panel)newInvitee.Parent).Children.Remove(newInvitee);
                var peopleRow = FormRow("person", newInvitee);
                CalendarUi.Help(peopleRow, "Type an email address, or several with commas between");
                peopleHost.Children.Add(peopleRow);
            }

            if (draft.Invitees.Count > 0)
            {
                // No card behind these: a second filled panel here would make two
                // sections out of one field.
                StackPanel peopleList = new() { Spacing = 5, Padding = new Thickness(44, 4, 18, 4) };
                foreach (var email in draft.Invitees)
                {
                    Grid guest = new Grid { ColumnSpacing = 6, ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } } };
                    // A guest not yet on the event shows with a NEEDS-ACTION status; addresses are
                    // matched ignoring case.
                    guest.Children.Add(CalendarEventDetails.InviteeRow(Event.Attendees.FirstOrDefault(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase)) ?? new Attendee(email, null, "NEEDS-ACTION")));
                    if (draft.Target.CanInvite)
                    {
                        PlainButton remove = CalendarUi.Button(new Grid { Children = { CalendarUi.FilledIcon("xmark", 12, Ui.Tertiary, CalendarUi.PanelColor) } }, (_, _, _) => { }, () =>
                        {
                            Changed(draft with { Invitees = draft.Invitees.Where(i => i != email).ToList() });
                            DrawPeople();
                        }, "Remove " + email);
                        Grid.SetColumn(remove, 1);
                        guest.Children.Add(remove);
                    }
                    peopleList.Children.Add(guest);
                }
                peopleHost.Children.Add(peopleList);
            }
        }

        // An existing meeting link joins; otherwise a calendar that can add one offers a toggle.
        if (Event.MeetingUrl is { } link)
            peopleHost.Children.Add(FormRow("video", CalendarEventDetails.Join(link, draft.Start, draft.End, TextInset)));
        else if (draft.Target.CanAddVideoCall)
        {
            ToggleSwitch toggle = new() { IsOn = draft.AddsVideoCall, OnContent = null, OffContent = null, MinWidth = 0 };
            Grid video = new() { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } } };
            var videoLabel = CalendarUi.Text("Add Google Meet", 13, null, draft.AddsVideoCall ? Ui.Primary : Ui.Secondary);
            videoLabel.VerticalAlignment = VerticalAlignment.Center;
            video.Children.Add(videoLabel);
            toggle.RenderTransform = new ScaleTransform { ScaleX = 0.7, ScaleY = 0.7, CenterX = 30, CenterY = 16 };
            Grid.SetColumn(toggle, 1);
            video.Children.Add(toggle);
            toggle.Toggled += (_, _) =>
            {
                Changed(draft with { AddsVideoCall = toggle.IsOn });
                videoLabel.Foreground = CalendarUi.Brush(toggle.IsOn ? Ui.Primary : Ui.Secondary);
            };
            peopleHost.Children.Add(FormRow("video", video));
        }

        if (location.Parent == null)
        {
            Field(location, 13);
            location.Text = draft.Location;
            location.TextChanged += (_, _) => Changed(draft with { Location = location.Text });
            location.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { page.Focus(FocusState.Programmatic); e.Handled = true; } };
        }
        else ((Panel)location.Parent).Children.Remove(location);
        peopleHost.Children.Add(FormRow("mappin.and.ellipse", location));
    }

    /// <summary>"a@x.com, b@x.com" → added guests; duplicates and empty fragments fall away.</summary>
    private void AddInvitees()
    {
        var typed = newInvitee.Text.Split(new[] { ',', ';', ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Contains('@')).ToList();
        newInvitee.Text = "";
        if (typed.Count == 0) return;

        var next = draft.Invitees.ToList();
        foreach (var email in typed)
            if (!next.Any(i => i.Equals(email, StringComparison.OrdinalIgnoreCase))) next.Add(email);
        Changed(draft with { Invitees = next });
        DrawPeople();
        newInvitee.Focus(FocusState.Programmatic);
    }

    // MARK: Notes

    FrameworkElement NotesSection()
    {
        Grid section = new() { Padding = new Thickness(18, 14, 18, 14) };
        // Notes written as markup are shown read-only, as their text.
        if (saved.Notes.Contains('<') && saved.Notes.Contains('>') && CalendarEventDetails.NotesText(saved.Notes) is { } text)
        {
            var notesLabel = CalendarUi.Text(text, 12.5, null, Ui.Secondary);
            notesLabel.TextWrapping = TextWrapping.Wrap;
            notesLabel.IsTextSelectionEnabled = true;
            section.Children.Add(notesLabel);
            return section;
        }
        Field(notes, 13);
        notes.AcceptsReturn = true;
        notes.TextWrapping = TextWrapping.Wrap;
        // Grows with what is written, to a few lines, then scrolls inside the field.
        notes.MinHeight = 38; notes.MaxHeight = 228;
        notes.Text = draft.Notes;
        notes.TextChanged += (_, _) => Changed(draft with { Notes = notes.Text });
        section.Children.Add(notes);
        return section;
    }

    // MARK: Calendar

    /// <summary>The calendars the event may move to, grouped by account.</summary>
    MenuFlyout CalendarMenu()
    {
        var calendars = store.Calendars(original.Target);
        // The current calendar is always listed, even when the store's list for the original
        // calendar leaves it out, so its check mark has a row to sit on.
        if (!calendars.Any(t => t.Id == draft.Target.Id)) calendars.Insert(0, draft.Target);
        MenuFlyout flyout = new();
        // Calendars are grouped under their source title, then their account email, then an empty
        // heading.
        foreach (var group in calendars.GroupBy(t => t.SourceTitle ?? CalendarStore.Account(t.AccountId)?.Email ?? ""))
        {
            if (flyout.Items.Count > 0) flyout.Items.Add(new MenuFlyoutSeparator());
            flyout.Items.Add(new MenuFlyoutItem { Text = group.Key, IsEnabled = false });
            foreach (var each in group)
            {
                var item = new ToggleMenuFlyoutItem { Text = each.Name, IsChecked = each.Id == draft.Target.Id, Icon = CalendarUi.Swatch(CalendarColors.For(each)) };
                item.Click += (_, _) =>
                {
                    // Picking the calendar that is already checked changes nothing.
                    if (each.Id == draft.Target.Id) return;
                    Changed(draft with {
                        Target = each,
                        Invitees = each.CanInvite ? draft.Invitees : draft.Invitees,
                        AddsVideoCall = each.CanAddVideoCall && draft.AddsVideoCall,
                    });
                    // All three areas are redrawn because the calendar decides the chip colour,
                    // whether guests and video appear, and whether the repeat menu is offered.
                    DrawCalendar(); DrawPeople(); DrawWhen();
                };
                flyout.Items.Add(item);
            }
        }
        return flyout;
    }

    /// <summary>The calendar the event belongs to: a dot beside the title and a row of its own.</summary>
    void DrawCalendar()
    {
        var colour = CalendarColors.For(draft.Target);
        headingChip.Children.Clear();
        Grid mark = new() { Width = 20, Height = 20, Background = CalendarUi.Brush(Colors.Transparent) };
        mark.Children.Add(new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(3), Background = CalendarUi.Brush(colour) });
        PlainButton chipButton = CalendarUi.Button(mark, (_, _, _) => { }, () => { }, "Calendar: " + draft.Target.Name);
        chipButton.Click += (_, _) => CalendarMenu().ShowAt(chipButton, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight });
        headingChip.Children.Add(chipButton);

        // One row that opens the same menu.
        calendarRowHost.Children.Clear();
        Grid row = new() { Padding = new Thickness(18, 12, 18, 12), Background = CalendarUi.Brush(Colors.Transparent) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TextInset) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(4), Background = CalendarUi.Brush(colour), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) });
        StackPanel names = new() { Spacing = 2 };
        names.Children.Add(CalendarUi.Text(draft.Target.Name, 13));
        var account = draft.Target.SourceTitle ?? CalendarStore.Account(draft.Target.AccountId)?.Email;
        if (account is not null && account != draft.Target.Name)
            names.Children.Add(CalendarUi.Text(account, 11.5, null, Ui.Secondary));
        Grid.SetColumn(names, 1);
        row.Children.Add(names);
        PlainButton button = CalendarUi.Button(row, (hovering, _, _) => row.Background = CalendarUi.Brush(Ui.White(hovering ? 0.04 : 0)), () => { }, "Move to Another Calendar");
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.Click += (_, _) => CalendarMenu().ShowAt(button, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft });
        calendarRowHost.Children.Add(button);
    }

    // MARK: Actions

    /// <summary>Open in Google Calendar, when the event has a link, and Delete.</summary>
    FrameworkElement Actions()
    {
        Grid row = new()
        {
            Padding = new Thickness(18, 14, 18, 14),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        // The button appears only when the entry has a link.
        if (occurrence.Entry.Google?.Link is { } link)
            row.Children.Add(CalendarUi.Capsule("Open in Google Calendar", "arrow.up.forward.app", () => Ui.Open(new Uri(link)), height: 32));
        var delete = CalendarUi.Capsule("Delete", "trash", () => page.Delete(occurrence), height: 32);
        Grid.SetColumn(delete, 1);
        row.Children.Add(delete);
        return row;
    }

    // MARK: Saving

    /// <summary>
    /// Called when the editor unloads: it saves, unless it holds a pending new event
    /// that is still the page's selection.
    /// </summary>
    public void Leave()
    {
        debounce.Stop();
        // A new event that is still pending and still the page's selection is left alone on
        // unload, so the panel can be rebuilt around it without committing it early; any other
        // case falls through to a save.
        if (isNew && store.Pending is { } pending && pending.Entry.Id == occurrence.Entry.Id && page.SelectedEventId == pending.Occurrence.Id) return;
        Save();
    }

    /// <summary>
    /// Saves when the draft differs from what is stored; a repeating event asks whether the
    /// whole series changes or just this instance. A new event is committed once.
    /// </summary>
    private void Save(bool force = false)
    {
        debounce.Stop();
        CalendarDraft next;
        // Text still in the guest box is folded into the draft before anything is compared or
        // committed.
        AddInviteesQuietly();

        if (isNew)
        {
            // A new event is committed at most once. Later saves from blur, Enter or unload return
            // here, so the store never sees a second commit of the same pending entry.
            if (isSettled) return;
            isSettled = true;
            // The selection is read before the commit because the committed event can come back
            // under a different id; only a panel that was selected moves the selection to it, and
            // a null result clears it.
            var wasSelected = page.SelectedEventId == occurrence.Id;
            var settled = store.CommitPending(draft);
            if (wasSelected) page.SelectedEventId = settled?.Id;
            return;
        }

        next = draft;
        // A title emptied by the user does not overwrite the stored one: a blank or
        // whitespace-only title falls back to the last saved title before the comparison below.
        if (next.Title.Trim().Length == 0) next = next with { Title = saved.Title };
        if (next.Same(saved)) return;
        // The saved snapshot moves forward before the write or the scope question, so a second
        // debounce tick with the same draft compares equal and does not ask again.
        saved = next;

        // The occurrence is captured now, because Update can replace it while the scope prompt is
        // still open.
        var edited = occurrence;
        // A repeating event never writes straight away: the page asks for the scope, and
        // cancelling runs Reset, which puts back the values the editor opened with. A forced save
        // skips the question and writes to the whole series.
        if (repeats && !force) { page.AskScope(false, next.Title, true, scope => Write(edited, next, scope), Reset); return; }
        Write(edited, next, force ? RecurrenceScope.AllEvents : RecurrenceScope.ThisEvent);
    }

    /// <summary>
    /// Guests typed but not yet committed join the event at save — a deferred save is one
    /// write, so a fragment still in the box has no later save of its own.
    /// </summary>
    private void AddInviteesQuietly()
    {
        var typed = newInvitee.Text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Contains('@')).ToList();
        if (typed.Count == 0) return;
        newInvitee.Text = "";
        // Each typed address is added only if no existing guest matches it, ignoring case; the
        // existing order is kept and new ones go at the end.
        draft = draft with { Invitees = draft.Invitees.Concat(typed.Where(t => !draft.Invitees.Any(i => i.Equals(t, StringComparison.OrdinalIgnoreCase)))).ToList() };
    }

    private void Write(CalendarOccurrence edited, CalendarDraft next, RecurrenceScope scope)
    {
        var settled = store.UpdateEvent(edited, next, scope);
        // The selection only follows the write when this occurrence was selected and the store
        // returned a new id; a null result leaves the selection as it was.
        if (page.SelectedEventId == edited.Id && settled != null) page.SelectedEventId = settled;
    }

    private void Reset()
    {
        // Both the draft and the saved snapshot return to the opening values, so the next
        // comparison sees no change and no save follows. The text boxes are set directly, which
        // raises their change handlers against the restored draft.
        draft = original;
        saved = original;
        title.Text = original.Title;
        location.Text = original.Location;
        notes.Text = original.Notes;
        DrawWhen(); DrawPeople(); DrawCalendar();
    }
}
