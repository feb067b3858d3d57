/*
 * Builds the details pane for one calendar occurrence as a vertical stack of blocks: heading,
 * time, join and reply buttons, people, notes and actions, with dividers between them. Draw clears
 * and rebuilds every child, and the only state it reads besides the occurrence and the shared
 * store is showsAllInvitees, which the "More" button sets before calling Draw again. The static
 * builders (Row, RepeatsLabel, InviteeRow, Join, Responses, NotesText, Divider) take no pane
 * state, so other views can use them. Notes pass through NotesText, which strips HTML, and then
 * NotesBlock, which turns link spans into hyperlinks. The action buttons sit on one line that
 * switches to a column whenever its measured width exceeds the panel's.
 */
using System.Text.RegularExpressions;
using Obdevel.Onboarding;
using Obdevel.Platform.Calendar;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Windows.UI.Text;

namespace Obdevel.Calendar;

/// <summary>The event pane: what it is, when it is, its place, who is on it, whether you are going, what it says about itself, and what can be
/// done with it.</summary>
sealed partial class CalendarEventDetails : StackPanel
{
    /// <summary>
    /// Used only by the open button in Actions, which hands the occurrence back to the page.
    /// </summary>
    readonly CalendarPage page;
    /// <summary>
    /// Supplies the event, the store entry and the start and end times that every block reads.
    /// </summary>
    readonly CalendarOccurrence occurrence;

    public CalendarEventDetails(CalendarPage page, CalendarOccurrence occurrence)
    {
        this.page = page;
        this.occurrence = occurrence;
        // The constructor draws at once, so the pane is complete as soon as it is built.
        Spacing = 12;
        Draw();
    }

    InviteEvent Event => occurrence.Event;
    /// <summary>
    /// The shared store is captured once and then asked about responses and accounts.
    /// </summary>
    readonly CalendarStore store = CalendarStore.Shared;
    /// <summary>
    /// Starts false, so People shows at most five guests; only the "More" button sets it, and Draw
    /// leaves it untouched, so a redraw keeps the full list.
    /// </summary>
    bool showsAllInvitees;

    /// <summary>Whether this can be answered — someone else's invite, and not one already over.</summary>
    bool CanRespond => store.CanRespond(occurrence.Entry) && (occurrence.End ?? occurrence.Start) > DateTimeOffset.Now;

    /// <summary>
    /// Clearing first makes a second call replace the pane instead of appending a copy, and each
    /// divider is added only ahead of a block that is present.
    /// </summary>
    void Draw()
    {
        Children.Clear();
        Children.Add(Heading());
        Children.Add(Divider());
        Children.Add(When());
        // CanRespond compares against the current time, so it is evaluated afresh here and again
        // below.
        if (Event.MeetingUrl != null || CanRespond)
        {
            var call = new StackPanel { Spacing = 10 };
            if (Event.MeetingUrl is { } url)
                call.Children.Add(Join(url, occurrence.Start, occurrence.End ?? occurrence.Start.AddHours(1)));
            if (CanRespond)
                call.Children.Add(Responses(store.Response(occurrence.Entry), response => store.Respond(response, occurrence.Entry)));
            Children.Add(call);
        }
        // The people block appears when any of the organizer name, organizer email or attendees
        // exists; if every attendee is the organizer, it holds only the organizer row.
        if (Event.Organizer != null || Event.OrganizerEmail != null || Event.Attendees.Count > 0)
        {
            Children.Add(Divider());
            Children.Add(People());
        }
        // NotesText returns null for blank notes and for HTML that is empty once stripped, so no
        // empty notes block is drawn.
        var notes = NotesText(Event.Notes);
        if (notes != null)
        {
            Children.Add(Divider());
            Children.Add(Row("text.alignleft", NotesBlock(notes)));
        }
        Children.Add(Divider());
        Children.Add(Actions());
    }

    /// <summary>Line between the blocks.</summary>
    public static Border Divider() => CalendarUi.Hairline();

    /// <summary>One block of the pane, laid out: an icon in its place on the first line, leaving the content every column over — that is what makes a
    /// piece of it wrap under itself rather than meet its icon.</summary>
    public static FrameworkElement Row(string icon, params FrameworkElement[] content)
    {
        var row = new Grid { ColumnSpacing = 8 };
        // A fixed 16-wide icon column followed by a star column that takes the rest of the width.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var glyph = CalendarUi.Icon(icon, 13, Ui.Secondary, 1.9);
        glyph.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top;
        // The icon is top-aligned and nudged down 2 so it stays level with the first text line,
        // however tall the content grows.
        glyph.Margin = new Thickness(0, 2, 0, 0);
        row.Children.Add(glyph);
        var stack = new StackPanel { Spacing = 3 };
        foreach (var element in content)
            stack.Children.Add(element);
        Grid.SetColumn(stack, 1);
        row.Children.Add(stack);
        return row;
    }

    /// <summary>Selectable, wrapping text — the pane's words wrap rather than end ("Conec...").</summary>
    static TextBlock Wrapped(string text, double size, Color? color = null, FontWeight? weight = null)
    {
        // CalendarUi.Text takes weight before color, the reverse of Wrapped's own parameter order.
        var l = CalendarUi.Text(text, size, weight, color);
        l.TextWrapping = TextWrapping.Wrap;
        // Trimming is turned off so that long text wraps onto new lines instead of being cut with
        // an ellipsis.
        l.TextTrimming = TextTrimming.None;
        l.IsTextSelectionEnabled = true;
        return l;
    }

    /// <summary>The title, then — wrapping, not ellipsized — the room or place.</summary>
    FrameworkElement Heading()
    {
        var stack = new StackPanel { Spacing = 6 };
        // The star column lets a long title wrap before the auto-sized colour swatch rather than
        // push it out of view.
        var head = new Grid { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(Wrapped(Event.Title, 16, weight: CalendarUi.Semibold));
        var color = new Border
        {
            Width = 11, Height = 11, CornerRadius = new CornerRadius(3),
            Background = CalendarUi.Brush(CalendarColors.For(occurrence)),
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top,
            Margin = new Thickness(0, 5, 0, 0),
        };
        // The swatch's tooltip is the local calendar's title, else the account's email, else an
        // empty string.
        CalendarUi.Help(color, occurrence.Entry.Local?.Calendar.Title ?? CalendarStore.Account(occurrence.Entry.AccountId)?.Email ?? "");
        Grid.SetColumn(color, 1);
        head.Children.Add(color);
        stack.Children.Add(head);
        // The place row appears only when the occurrence has place text.
        if (occurrence.PlaceText is { } place)
            stack.Children.Add(Row("mappin.and.ellipse", Wrapped(place, 12.5, Ui.Secondary)));
        return stack;
    }

    /// <summary>When it is; "Repeats" under it for a recurring one.</summary>
    FrameworkElement When()
    {
        var content = new List<FrameworkElement> { Wrapped(occurrence.DetailDateText, 12.5) };
        // "Repeats" is shown for an event with a recurrence rule and also for one that carries a
        // recurrence id.
        if (Event.Rule != null || Event.RecurrenceId != null) content.Add(RepeatsLabel(11.5));
        return Row("clock", content.ToArray());
    }

    /// <summary>"Repeats" under a glyph, asking nothing.</summary>
    public static FrameworkElement RepeatsLabel(double size) => new StackPanel
    {
        Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 4,
        Children = { CalendarUi.Icon("repeat", size, Ui.Secondary, 2), CalendarUi.Text("Repeats", size, CalendarUi.Medium, Ui.Secondary) },
    };

    /// <summary>Who is on it — organizer first, everyone else behind it. An organizer is not also on the list as an
    /// attendee, however the event put them there.</summary>
    FrameworkElement People()
    {
        var stack = new StackPanel { Spacing = 10 };
        // Attendees whose email matches the organizer's, ignoring case, are dropped; when the
        // organizer email is null, only attendees with an empty email match.
        var guests = Event.Attendees.Where(a => !a.Email.Equals(Event.OrganizerEmail ?? "", StringComparison.OrdinalIgnoreCase)).ToList();
        // With 8 guests and the list collapsed, 5 are shown and the button reads "3 More".
        var visible = showsAllInvitees ? guests : guests.Take(5).ToList();
        // The organizer's name is preferred over their email, and the email, when known, becomes
        // the tooltip.
        var organizer = Event.Organizer ?? Event.OrganizerEmail;
        if (organizer != null)
        {
            var name = Wrapped(organizer, 12.5);
            CalendarUi.Help(name, Event.OrganizerEmail ?? "");
            stack.Children.Add(Row("person", Caption("Organizer"), name));
        }
        if (guests.Count > 0)
        {
            var invitees = new StackPanel { Spacing = 4 };
            foreach (var attendee in visible)
                invitees.Children.Add(InviteeRow(attendee));
            var content = new List<FrameworkElement> { Caption("Invitees"), invitees };
            // Once showsAllInvitees is true, visible holds every guest, so after the redraw this
            // button is gone.
            if (guests.Count > visible.Count)
            {
                // The empty second callback leaves the face unchanged on hover; the third callback
                // runs on click.
                var more = CalendarUi.Button(new StackPanel
                {
                    Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 4,
                    Margin = new Thickness(0, 1, 0, 0),
                    Children =
                    {
                        CalendarUi.Text($"{guests.Count - visible.Count} More", 11.5, CalendarUi.Medium, CalendarUi.Accent),
                        CalendarUi.Icon("chevron.down", 10, CalendarUi.Accent, 2.6),
                    },
                }, (_, _, _) => { }, () =>
                {
                    showsAllInvitees = true;
                    // The whole pane is rebuilt, and this time People shows every guest.
                    Draw();
                });
                more.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;
                content.Add(more);
            }
            stack.Children.Add(Row("person.2", content.ToArray()));
        }
        return stack;
    }

    static TextBlock Caption(string title) => CalendarUi.Text(title, 11.5, CalendarUi.Medium, Ui.Secondary);

    /// <summary>A guest and where they are — the same icon for where they are as the banner showing it, so the two cannot say anything different.</summary>
    public static FrameworkElement InviteeRow(Attendee attendee)
    {
        var row = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
        // Matching is exact and case-sensitive; any other value, null included, falls to "No
        // answer yet".
        var (symbol, color, title) = attendee.Participation switch
        {
            "ACCEPTED" => ("checkmark", CalendarUi.Green, "Going"),
            "TENTATIVE" => ("questionmark", CalendarUi.Orange, "Maybe"),
            "DECLINED" => ("xmark", CalendarUi.Red, "Not going"),
            _ => ("circle", Ui.Secondary, "No answer yet"),
        };
        // An unanswered guest gets an outlined circle, and every other state gets a filled glyph.
        var symbolView = symbol == "circle"
            ? CalendarUi.Icon("circle", 13, color, 2)
            : CalendarUi.FilledIcon(symbol, 13, color, Colors.Black);
        // A fixed width keeps the names lined up whichever glyph comes before them.
        symbolView.Width = 14;
        CalendarUi.Help(symbolView, title);
        row.Children.Add(symbolView);
        // When the name is null or empty, the email stands in for it.
        var name = CalendarUi.Text(string.IsNullOrEmpty(attendee.Name) ? attendee.Email : attendee.Name, 12.5);
        CalendarUi.Help(name, attendee.Email);
        row.Children.Add(name);
        return row;
    }

    /// <summary>Join the meeting — a button, filled from ten minutes before the start until the end. The <paramref name="height"/>
    /// lets it stand its own height without asking what the field around it is like.</summary>
    public static FrameworkElement Join(string url, DateTimeOffset start, DateTimeOffset end, double height = 26)
    {
        // Fixed when the button is built: for a 10:00–10:30 meeting it is filled from 09:50 until
        // just before 10:30, and it does not change on its own as time passes until the pane is
        // redrawn.
        var isNow = DateTimeOffset.Now >= start.AddMinutes(-10) && DateTimeOffset.Now < end;
        var face = new Border
        {
            Height = height, Padding = new Thickness(14, 0, 14, 0),
            CornerRadius = new CornerRadius(height / 2), HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
        };
        var button = CalendarUi.Button(face, (hovering, _, _) =>
        {
            // A filled button keeps the same background on hover; an unfilled one darkens its tint
            // from 0.14 to 0.20.
            face.Background = CalendarUi.Brush(isNow ? CalendarUi.Accent : CalendarUi.WithAlpha(CalendarUi.Accent, hovering ? 0.20 : 0.14));
            var content = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 5, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
            var color = isNow ? Colors.White : CalendarUi.Accent;
            content.Children.Add(CalendarUi.Icon("video", 12, color, 2.2));
            content.Children.Add(CalendarUi.Text("Join", 12, CalendarUi.Semibold, color));
            face.Child = content;
        },
        () =>
        {
            // A URL that does not parse as absolute makes the click do nothing.
            if (Uri.TryCreate(url, UriKind.Absolute, out var real)) Onboarding.Ui.Open(real);
        },
        help: "Join on " + (ICalendar.MeetingService(url) ?? (Uri.TryCreate(url, UriKind.Absolute, out var host) ? host.Host : url)));
        button.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;
        return button;
    }

    /// <summary>The yes-or-no of an invitation, with yours shown as yours — for the banner and for the event's page.</summary>
    public static FrameworkElement Responses(InviteResponse? response, Action<InviteResponse> pick)
    {
        var row = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
        var heading = CalendarUi.Text("Going?", 11.5, CalendarUi.Medium, Ui.Secondary);
        heading.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        heading.Margin = new Thickness(0, 0, 2, 0);
        row.Children.Add(heading);
        (InviteResponse value, string title, string symbol)[] choices =
        [
            (InviteResponse.Accepted, "Yes", "checkmark"),
            (InviteResponse.Tentative, "Maybe", "questionmark"),
            (InviteResponse.Declined, "No", "xmark"),
        ];
        foreach (var (each, title, symbol) in choices)
        {
            // A null response equals none of the choices, so no button is marked.
            var isPicked = response == each;
            var face = new Border
            {
                Height = 22, Padding = new Thickness(10, 0, 10, 0),
                CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1),
            };
            row.Children.Add(CalendarUi.Button(face, (hovering, _, _) =>
            {
                face.Background = CalendarUi.Brush(isPicked ? CalendarUi.Accent : Ui.White(hovering ? 0.07 : 0.04));
                // The picked button drops its border and relies on the solid accent fill.
                face.BorderBrush = CalendarUi.Brush(isPicked ? Colors.Transparent : Ui.White(0.06));
                var content = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 4, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
                content.Children.Add(isPicked ? CalendarUi.FilledIcon(symbol, 11, Colors.White, CalendarUi.Accent) : CalendarUi.Icon(symbol, 10.5, Ui.Primary, 2.6));
                content.Children.Add(CalendarUi.Text(title, 11.5, CalendarUi.Medium, isPicked ? Colors.White : Ui.Primary));
                face.Child = content;
            },
            () =>
            {
                // Clicking the answer already given does nothing, so pick runs only for a change.
                if (!isPicked) pick(each);
            }));
        }
        return row;
    }

    static FrameworkElement NotesBlock(string notes)
    {
        var text = new RichTextBlock { FontFamily = Ui.TextFont, FontSize = 12.5, Foreground = CalendarUi.Brush(Ui.Secondary), IsTextScaleFactorEnabled = false, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        var paragraph = new Paragraph();
        var cursor = 0;
        // Text between spans is written only when a span starts past the cursor, so the spans are
        // expected in order; for 20 characters with one span (4, 6), this gives text 0–4, a link
        // over 4–10, then text 10–20.
        foreach (var (start, length, target) in ICalendar.Links(notes))
        {
            if (start > cursor)
                paragraph.Inlines.Add(new Run { Text = notes[cursor..start] });
            // A span whose target is not an absolute URI keeps its text as a plain run.
            if (Uri.TryCreate(target, UriKind.Absolute, out var uri))
            {
                var link = new Hyperlink { NavigateUri = uri, Foreground = CalendarUi.Brush(CalendarUi.Accent) };
                link.Inlines.Add(new Run { Text = notes.Substring(start, length) });
                paragraph.Inlines.Add(link);
            }
            else paragraph.Inlines.Add(new Run { Text = notes.Substring(start, length) });
            cursor = start + length;
        }
        // Whatever follows the last span, or the whole note when there are no spans, is added
        // here.
        if (cursor < notes.Length) paragraph.Inlines.Add(new Run { Text = notes[cursor..] });
        text.Blocks.Add(paragraph);
        return text;
    }

    /// <summary>
    /// Returns null for null or whitespace-only input and for input that is empty after stripping;
    /// otherwise it returns the trimmed text.
    /// </summary>
    public static string? NotesText(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var text = raw!;
        // A description may come as HTML: line breaks stay, tags and entities go.
        if (text.Contains('<') && text.Contains('>'))
        {
            // Breaks are turned into newlines before tags are removed, or they would disappear
            // with the tags: "a<br>b</p>" becomes "a\nb\n", then "a\nb" after trimming.
            text = Breaks().Replace(text, "\n");
            text = Tags().Replace(text, "");
            // "&amp;" is decoded first, so "&amp;lt;" becomes "&lt;" and then "<"; the decoding is
            // applied again to what it has produced.
            foreach (var (entity, decoded) in new[] { ("&amp;", "&"), ("&lt;", "<"), ("&gt;", ">"), ("&quot;", "\""), ("&#39;", "'"), ("&nbsp;", " ") })
                text = text.Replace(entity, decoded);
        }
        text = text.Trim();
        return text.Length == 0 ? null : text;
    }

    /// <summary>
    /// Matches &lt;br&gt;, &lt;br/&gt; and &lt;br /&gt; as well as closing p, div and li tags,
    /// ignoring case.
    /// </summary>
    [GeneratedRegex(@"<br\s*/?>|</p>|</div>|</li>", RegexOptions.IgnoreCase)]
    private static partial Regex Breaks();

    /// <summary>
    /// Removes anything from a "&lt;" to the next "&gt;", whatever is between them.
    /// </summary>
    [GeneratedRegex("<[^>]+>")]
    private static partial Regex Tags();

    /// <summary>
    /// Open in the mail, add to your calendar. When there is no room for two side by side, they
    /// stack rather than clip.
    /// </summary>
    FrameworkElement Actions()
    {
        var panel = new StackPanel { Spacing = 8 };
        var line = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        var entry = occurrence.Entry;
        // The envelope icon is used when the entry has no Google link; whether the button is
        // enabled depends on CalendarPage.CanOpen.
        var open = CalendarUi.Capsule(CalendarPage.OpenTitle(entry), entry.Google == null ? "envelope" : "arrow.up.forward.app",
            () => page.OpenSource(occurrence), height: 32);
        open.IsEnabled = CalendarPage.CanOpen(entry);
        line.Children.Add(open);
        // "Add to Calendar" is offered only when the entry has neither a Google nor a Local part.
        if (entry.Google == null && entry.Local == null)
        {
            // The capsule's own action is empty; the Click handler below builds a fresh flyout on
            // each click.
            var add = CalendarUi.Capsule("Add to Calendar", "calendar", () => { }, height: 32);
            add.Click += (_, _) =>
            {
                var flyout = new MenuFlyout();
                foreach (var destination in CalendarExport.All)
                    flyout.Items.Add(CalendarUi.MenuItem(CalendarExport.Title(destination), "calendar.badge.plus",
                        () => CalendarExport.Add(entry, destination, CalendarStore.Account(entry.AccountId)?.Email)));
                flyout.ShowAt(add, new Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions
                {
                    Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedLeft,
                });
            };
            line.Children.Add(add);
        }
        panel.Children.Add(line);
        // Measuring is queued on the dispatcher rather than done inside the handler, so it and any
        // orientation change happen after the current layout pass.
        panel.SizeChanged += (_, _) => panel.DispatcherQueue.TryEnqueue(() =>
        {
            // Before the panel has been laid out its width is zero, and there is nothing to
            // compare against.
            if (panel.ActualWidth <= 0) return;
            var width = 0.0;
            foreach (var child in line.Children)
            {
                if (child is FrameworkElement e) e.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;
                // Measuring with unlimited space gives each button its natural width, so a line
                // that has become vertical can still switch back once there is room again.
                child.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
                width += child.DesiredSize.Width;
            }
            // n buttons have n−1 gaps: widths of 120 and 140 plus 8 come to 268, so a 250-wide
            // panel stacks them.
            width += line.Spacing * Math.Max(0, line.Children.Count - 1);
            var orientation = width > panel.ActualWidth
                ? Microsoft.UI.Xaml.Controls.Orientation.Vertical
                : Microsoft.UI.Xaml.Controls.Orientation.Horizontal;
            // The orientation is set only when it differs, so a resize that keeps the same fit
            // leaves the line alone.
            if (line.Orientation != orientation)
                line.Orientation = orientation;
        });
        return panel;
    }
}
