/*
 * Builds a home page from the newest mail in the folders a ListSource names: a greeting sentence
 * about today's arrivals by triage group, an optional reminders card, group tabs, and one section
 * of conversation rows per group. Rebuild clears the page and recreates every child each time.
 * Store, triage and look changes only queue a rebuild through RebuildSoon, so a burst of changes
 * becomes one pass. Each rebuild also starts a sort of any messages that have no group yet. The
 * tab strip is built twice, once in the page and once in an overlay that Pin shows while the
 * in-page strip is scrolled above the window.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Shapes = Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using GridLength = Microsoft.UI.Xaml.GridLength;
using GridUnitType = Microsoft.UI.Xaml.GridUnitType;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using Thickness = Microsoft.UI.Xaml.Thickness;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;
using WinColors = Microsoft.UI.Colors;
using WinVisibility = Microsoft.UI.Xaml.Visibility;

namespace Obdevel.Mail;

/// The window with nothing open: one sentence about today's mail, what is
/// due today, and the recent conversations by group.
internal sealed class MinimalHome : UserControl
{
    /// The page scrolls under a copy of the group tabs, which is shown over
    /// its top while the tabs in the page are above the window.
    private readonly StackPanel page = new() { MaxWidth = 760, Padding = new Thickness(40, 44, 40, 40) };
    /// <summary>
    /// Overlay holding the second tab strip. It shares the frame Grid's cell with the scroller and
    /// is added after it, so it draws on top. It stays collapsed until Pin finds the in-page tabs
    /// above the viewport.
    /// </summary>
    private readonly Border pinned = new() { VerticalAlignment = VerticalAlignment.Top, Visibility = WinVisibility.Collapsed };
    private readonly ListSource source;
    /// <summary>
    /// The scroller whose viewport Pin and Pick measure the in-page tabs against.
    /// </summary>
    private readonly ScrollViewer scroll;
    /// <summary>
    /// The strip inside the page from the last rebuild, or null when fewer than two groups had
    /// mail.
    /// </summary>
    private FrameworkElement? tabsInPage;
    /// <summary>
    /// Id of the selected group tab; null means All. An id that matches no present group also shows
    /// every group, because Rebuild then finds no tabbed group.
    /// </summary>
    private string? tab;
    /// <summary>
    /// Set while a low-priority rebuild is queued, so RebuildSoon keeps at most one in the queue.
    /// </summary>
    private bool isQueued;
    /// <summary>
    /// Prevents a second sort from starting while one is still being awaited.
    /// </summary>
    private bool isSorting;
    /// <summary>
    /// Ids of groups whose Show all link was clicked. They stay expanded across rebuilds for the
    /// life of the control.
    /// </summary>
    private readonly HashSet<string> expanded = new();

    public string Identity => source.Identity;

    public event EventHandler<MessageSummary>? Opened;

    /// Asks for the list of sent mail that is still waiting for a reply.
    public event EventHandler? WaitingRequested;

    /// <summary>
    /// Builds the fixed frame once: the scroller with the centred page, and the pinned overlay
    /// above it. The page content itself is filled by Rebuild.
    /// </summary>
    public MinimalHome(ListSource source)
    {
        this.source = source;

        IsTabStop = false;
        var frame = new Grid { Background = Ui.Brush(Look.List) };
        scroll = new ScrollViewer { Content = new Grid { Children = { page } }, VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled };
        page.HorizontalAlignment = HorizontalAlignment.Center;
        // Detaches before attaching, so a second Loaded without an Unloaded in between cannot
        // subscribe the handlers twice. With false it only detaches. The local functions capture
        // one closure, so the removed delegates compare equal to the added ones.
        void Neutral(bool on)
        {
            MessageStore.Shared.Changed -= stored;
            MailTriage.Shared.Changed -= changed;
            Look.Changed -= changed;
            if (on)
            {
                MessageStore.Shared.Changed += stored;
                MailTriage.Shared.Changed += changed;
                Look.Changed += changed;
            }
        }
        // Only a change to one of the folders shown here rebuilds the page.
        void stored(object? _, string key)
        {
            // The store reports a key, and each shown account id and mailbox pair is turned into a
            // key with MessageStore.Key for comparison.
            if (source.Places.Any(p => MessageStore.Key(p.Account.Id, p.Mailbox) == key))
            {
                RebuildSoon();
            }
        }
        void changed(object? _, EventArgs __) => RebuildSoon();
        // Scrolling or resizing can move the in-page tabs across the top edge, so both re-run Pin.
        scroll.ViewChanged += (_, _) => Pin();
        scroll.SizeChanged += (_, _) => Pin();
        frame.Children.Add(scroll);
        frame.Children.Add(pinned);
        Content = frame;
        // Subscribing and building on every load means a control that was unloaded and loaded
        // again shows current mail.
        Loaded += (_, _) => { Neutral(true); Rebuild(); };
        // If the control is already loaded again by the time Unloaded runs, the subscriptions are
        // kept.
        Unloaded += (_, _) => { if (!IsLoaded) Neutral(false); };
    }

    /// <summary>
    /// Coalesces change notifications. The first call queues a low-priority Rebuild, and later
    /// calls return until that callback clears the flag. For example, three store changes before
    /// the queue runs give one rebuild.
    /// </summary>
    private void RebuildSoon()
    {
        if (isQueued)
        {
            return;
        }

        isQueued = true;
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => { isQueued = false; Rebuild(); });
    }

    /// <summary>
    /// Merges the messages of every shown folder, newest first, and keeps the 400 newest.
    /// Everything on the page, today's counts included, comes from this slice.
    /// </summary>
    private List<MessageSummary> Messages() => source.Places.SelectMany(p => MessageStore.Shared.Messages(p.Account.Id, p.Mailbox)).OrderByDescending(m => m.Date).Take(400).ToList();

    /// <summary>
    /// Groups conversations, then refills the page in order: greeting, reminders, tabs, sections,
    /// and an empty notice. It finishes by queueing Pin and starting a sort.
    /// </summary>
    private void Rebuild()
    {
        var messages = Messages();

        // One entry per conversation, the newest of it.
        var seen = new HashSet<(Guid, string)>();
        // HashSet.Add returns false for a pair it already holds. Because the list is newest first,
        // the message kept for each account and thread key is that conversation's newest. The same
        // thread key in two accounts gives two conversations.
        var distinct = messages.Where(m => seen.Add((m.AccountId, m.ThreadKey))).ToList();
        // Other is appended after the current groups. This list's order sets the order of the
        // tabs, the sections and the phrases in the greeting.
        var order = TriageGroup.Current.Append(TriageGroup.Other).ToList();
        var groups = distinct.GroupBy(m => TriageGroup.Of(m, order).Id).ToDictionary(g => g.Key, g => g.ToList());
        // Only groups holding at least one conversation get a tab or a section.
        var present = order.Where(g => groups.ContainsKey(g.Id)).ToList();
        // A selected group that has no conversations now yields null, and the page shows all
        // groups.
        var tabbed = present.FirstOrDefault(g => g.Id == tab);

        // Only the tab and expanded fields carry over from the previous pass.
        page.Children.Clear();
        var greeting = Greeting(groups, order);
        greeting.Margin = new Thickness(0, 0, 0, 28);
        page.Children.Add(greeting);
        if (Reminders(groups, messages) is { } reminders)
        {
            page.Children.Add(reminders);
        }

        // Both are cleared first, so a page with one group or none leaves Pin nothing to show.
        tabsInPage = null;
        pinned.Child = null;
        // With a single group the tabs could only offer All and that group, so they are left out.
        if (present.Count > 1)
        {
            tabsInPage = Tabs(present, groups, distinct.Count);
            page.Children.Add(tabsInPage);
            // A separate strip is built for the overlay because one XAML element can have only one
            // parent.
            pinned.Child = Tabs(present, groups, distinct.Count);
            pinned.Padding = new Thickness(40, 0, 40, 0);
        }

        // A selected tab shows only its own section, in full. Otherwise every present group gets a
        // section, in order.
        foreach (var group in tabbed is not null ? new List<TriageGroup> { tabbed } : present)
        {
            var section = Section(group, groups[group.Id], tabbed is not null);
            section.Margin = new Thickness(0, 0, 0, 36);
            page.Children.Add(section);
        }

        // Distinct is empty only when no shown folder returned any message.
        if (distinct.Count == 0)
        {
            page.Children.Add(Ui.Text("Nothing in your Inbox.", 14, color: Ui.Secondary));
        }

        // Queued rather than called, because the new strip has no layout position until a layout
        // pass has run.
        DispatcherQueue.TryEnqueue(Pin);
        // The full 400-message slice is passed, not just the conversation heads.
        Sort(messages);
    }

    /// Sort whatever has not been sorted yet; the page rebuilds when the
    /// sorting changes.
    private async void Sort(List<MessageSummary> messages)
    {
        // Returns early while a sort is running or once every message has a sorted group. This
        // keeps rebuilds that follow a finished sort from starting another.
        if (isSorting || messages.All(m => MailTriage.Shared.SortedGroup(m) is not null))
        {
            return;
        }

        isSorting = true;
        // Clearing the flag in finally means a failed sort does not block later ones.
        try { await MailTriage.Shared.Sort(messages); }
        catch (Exception) { /* It sorts again the next time the page is rebuilt. */ }
        finally { isSorting = false; }
    }

    /// Shows the pinned copy of the tabs while the tabs in the page are above
    /// the top of the window, at the same width and horizontal position.
    private void Pin()
    {
        // The overlay's child is also the element whose width is set below.
        if (tabsInPage is null || pinned.Child is not FrameworkElement measure)
        {
            pinned.Visibility = WinVisibility.Collapsed;
            return;
        }

        // Y of the strip's top-left in scroller coordinates. A negative value, such as -40 after
        // scrolling 40 pixels past it, means its top is above the viewport.
        var top = tabsInPage.TransformToVisual(scroll).TransformPoint(new Point(0, 0)).Y;
        pinned.Visibility = top < 0 ? WinVisibility.Visible : WinVisibility.Collapsed;
        // Reapplied on each call so the overlay follows the current Look colour and rows do not
        // show through it.
        pinned.Background = Ui.Brush(Look.List);
        // The page is centred under a maximum width, so its left edge moves with the window. For
        // example, a 1000-wide viewport and the 760-wide page put the strip at about 120 plus the
        // page's 40 padding, 160.
        var inset = tabsInPage.TransformToVisual(scroll).TransformPoint(new Point(0, 0)).X;
        measure.Width = tabsInPage.ActualWidth;
        measure.HorizontalAlignment = HorizontalAlignment.Left;
        // Replaces the 40-pixel padding set in Rebuild with the measured inset. A negative X is
        // clamped to 0.
        pinned.Padding = new Thickness(Math.Max(0, inset), 0, 0, 0);
    }

    /// <summary>
    /// Uses the local hour: 0–11 is morning, 12–16 afternoon and 17–23 evening. So 16:59 reads
    /// afternoon and 17:00 reads evening.
    /// </summary>
    private static string TimeOfDay
    {
        get
        {
            var hour = DateTime.Now.Hour;
            return hour >= 12 ? hour >= 17 ? "Good evening" : "Good afternoon" : "Good morning";
        }
    }

    /// <summary>
    /// Builds two or three lines. The first greets by time and name. The second names up to three
    /// groups that need attention with their counts for today. The third counts the rest that can
    /// wait.
    /// </summary>
    private FrameworkElement Greeting(Dictionary<string, List<MessageSummary>> groups, List<TriageGroup> order)
    {
        // With exactly one account behind the places, that account is used. With several, or with
        // no places, the first stored account is used. Places[0] is only read when the count is
        // one.
        var account = source.Places.Select(p => p.Account).Distinct().Count() == 1
            ? source.Places[0].Account
            : AccountStore.Shared.Accounts.FirstOrDefault();
        // When no first name comes back, the greeting ends with a full stop and shows no picture.
        var name = MessageList.FirstName(account);
        // Only what arrived today is counted, per group.
        var additions = order.Select(g => (group: g,
            sent: groups.GetValueOrDefault(g.Id, [])
                .Where(m => m.Date.LocalDateTime.Date == DateTime.Today)
                .ToList()))
            .Where(g => g.sent.Count > 0)
            .ToList();
        // Groups that can wait are left out of the sentence, and only the first three others in
        // order are named.
        var said = additions.Where(g => !g.group.CanWait)
            .Take(3)
            .ToList();
        var count = said.Sum(g => g.sent.Count);
        // Everything else from today, whether in a can-wait group or a fourth or later group, goes
        // into rest. For example, non-waiting groups of 2, 1, 4 and 3 plus 5 that can wait give
        // count 7 and rest 8.
        var rest = additions.Sum(g => g.sent.Count) - count;

        var lines = new StackPanel { Spacing = 10 };

        var who = Line();
        who.Children.Add(Words(TimeOfDay + (name is null ? "." : ","), Ui.Secondary));
        if (name is not null && account is not null)
        {
            who.Children.Add(Face(MessageList.Picture(name, account.Email, 24)));
            who.Children.Add(Words(name + ".", Ui.Primary));
        }
        lines.Children.Add(Shrinking(who));

        var weight = Line();
        if (said.Count == 0)
        {
            // When no group is named, any arrival today must be in a can-wait group. So rest 0
            // means nothing arrived, and more than 0 means only mail that can wait arrived.
            weight.Children.Add(Words(rest == 0 ? "Nothing new today." : "Nothing today needs you.", Ui.Secondary));
        }
        else
        {
            weight.Children.Add(Words("Today you have", Ui.Secondary));
            for (var i = 0; i < said.Count; i++)
            {
                if (i > 0)
                {
                    // A comma goes before every phrase except the last, which takes and, giving
                    // "A, B and C". The comma's -7 left margin cancels the row spacing so it sits
                    // against the previous word.
                    var between = Words(i == said.Count - 1 ? "and" : ",", Ui.Secondary);
                    if (i != said.Count - 1)
                    {
                        between.Margin = new Thickness(-7, 0, 0, 0);
                    }

                    weight.Children.Add(between);
                }

                // Up to three sender pictures from that group's arrivals come before its phrase.
                weight.Children.Add(FaceStack(said[i].sent.Take(3)));
                weight.Children.Add(Words(Phrase(said[i].group, said[i].sent.Count), Ui.Primary));
            }

            var stop = Words(".", Ui.Secondary);
            // The same -7 margin pulls the full stop against the last phrase.
            stop.Margin = new Thickness(-7, 0, 0, 0);
            weight.Children.Add(stop);
        }
        lines.Children.Add(Shrinking(weight));

        if (rest > 0)
        {
            var more = Ui.Text(rest == 1 ? "And 1 more that can wait." : $"And {rest} more that can wait.", 15, color: Ui.Tertiary);
            more.TextTrimming = TextTrimming.CharacterEllipsis;
            lines.Children.Add(more);
        }
        return lines;
    }

    /// <summary>
    /// Horizontal row with 7-pixel spacing. The -7 margins on commas and the stop in Greeting are
    /// sized to cancel it.
    /// </summary>
    private static StackPanel Line() => new() { Orientation = Orientation.Horizontal, Spacing = 7 };

    /// Every line of the greeting is set in the same size.
    private static TextBlock Words(string text, global::Windows.UI.Color color)
    {
        var words = Ui.Text(text, 21, color: color);
        words.VerticalAlignment = VerticalAlignment.Center;
        return words;
    }

    /// Shrink to what fits rather than wrapping a phrase across the window.
    private static FrameworkElement Shrinking(FrameworkElement line)
    {
        // DownOnly lets the Viewbox shrink the line but never enlarge it beyond its natural size.
        var box = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Left, Child = line };
        var frame = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, Children = { box } };
        // Shrink, but never to less than 60% of what the natural line needs.
        frame.SizeChanged += (_, e) =>
        {
            // Measuring with unlimited space gives the line's natural width, whatever the box
            // currently allows.
            line.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            box.MaxHeight = double.PositiveInfinity;
            // The width is the natural width, capped by the frame, but never below 60% of natural.
            // A 500-wide line gets 400 in a 400 frame, and 300 in a 250 frame, where it overflows.
            box.Width = Math.Min(line.DesiredSize.Width, Math.Max(e.NewSize.Width, line.DesiredSize.Width * 0.6));
        };
        return frame;
    }

    private static FrameworkElement Face(FrameworkElement picture)
    {
        picture.VerticalAlignment = VerticalAlignment.Center;
        return picture;
    }

    /// The senders' pictures overlapping rather than in a row, each with a
    /// ring in the page colour around it.
    private static FrameworkElement FaceStack(IEnumerable<MessageSummary> messages)
    {
        // Negative spacing makes each 24-pixel picture overlap the previous one by 9 pixels.
        const double size = 24;
        const double depth = 9;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = -depth, VerticalAlignment = VerticalAlignment.Center };
        foreach (var message in messages)
        {
            // Falls back to the address when the display name is blank.
            var name = string.IsNullOrWhiteSpace(message.From.Name) ? message.From.Email : message.From.Name;
            // The cell is 3 pixels larger than the picture. The page-coloured ellipse behind the
            // centred picture leaves a 1.5-pixel ring that separates overlapping faces.
            var keyline = new Grid { Width = size + 3, Height = size + 3 };
            keyline.Children.Add(new Shapes.Ellipse { Fill = Ui.Brush(Look.List) });
            keyline.Children.Add(new Border { Width = size, Height = size, Child = MessageList.Picture(name, message.From.Email, size) });
            row.Children.Add(keyline);
        }
        return row;
    }

    /// What a group holds, said as part of a sentence: "2 bills to pay"
    /// rather than "2 Bills".
    private static string Phrase(TriageGroup group, int count)
    {
        // A group matches a built-in only when both id and name match, so a group with a built-in
        // id but another name gets the generic wording.
        bool Is(TriageGroup builtIn) => group.Id == builtIn.Id && group.Name == builtIn.Name;
        if (Is(TriageGroup.People)) return count == 1 ? "1 letter" : $"{count} letters";
        if (Is(TriageGroup.Reading)) return $"{count} to read";
        if (Is(TriageGroup.Customers)) return $"{count} from customers";
        if (Is(TriageGroup.Team)) return $"{count} from your team";
        if (Is(TriageGroup.Investors)) return $"{count} from investors";
        if (Is(TriageGroup.Leads)) return count == 1 ? "1 lead" : $"{count} leads";
        if (Is(TriageGroup.Bills)) return count == 1 ? "1 bill to pay" : $"{count} bills to pay";
        if (Is(TriageGroup.Meetings)) return count == 1 ? "1 meeting" : $"{count} meetings";
        // Any other group reads, for example, "3 in Travel" for a group named Travel with count 3.
        return $"{count} in {group.Name}";
    }

    /// Today's events from the store, sent mail still waiting for a reply and
    /// unopened bills; nothing when there is none of them.
    private FrameworkElement? Reminders(Dictionary<string, List<MessageSummary>> groups, List<MessageSummary> messages)
    {
        var now = DateTimeOffset.Now;
        // Local midnight with today's UTC offset. Events are asked for over the 24 hours that
        // follow it.
        var midnight = new DateTimeOffset(DateTime.Today, TimeZoneInfo.Local.GetUtcOffset(DateTime.Today));
        // What has already ended is not something you are reminded of.
        var today = MessageStore.Shared.Events(midnight, midnight.AddDays(1))
            .Where(o => o.End > now)
            .OrderBy(o => o.Start)
            .Take(3)
            .ToList();
        // Counts waiting sent mail across the distinct accounts behind the shown places.
        var waiting = FollowUps.Waiting(source.Places.Select(p => p.Account).Distinct().ToList()).Count;
        // Taken from the deduplicated groups, so each unseen bill conversation counts once.
        var bills = groups.GetValueOrDefault(TriageGroup.Bills.Id, []).Where(m => !m.IsSeen).ToList();
        if (today.Count == 0 && waiting == 0 && bills.Count == 0)
        {
            return null;
        }

        var lines = new StackPanel { Spacing = 2 };
        var label = Ui.Text("Don't forget", 12.5, FontWeights.SemiBold, Ui.Tertiary);
        label.Margin = new Thickness(0, 0, 0, 4);
        lines.Children.Add(label);
        // The culture's short time pattern with any ":ss" part removed.
        var clock = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern
            .Replace(":ss", "");
        foreach (var occurrence in today)
        {
            // All-day events read Today instead of a start time.
            var when = occurrence.Invite.IsAllDay ? "Today" : occurrence.Start.LocalDateTime.ToString(clock, CultureInfo.CurrentCulture);
            lines.Children.Add(ReminderRow(ObdevelIcon.Calendar, global::Windows.UI.Color.FromArgb(255, 255, 69, 58), $"{when}: {occurrence.Invite.Title}", () =>
            {
                // Opens the newest loaded message whose invite has the same Uid. If none is among
                // the 400 messages, the click does nothing.
                var newest = messages.Where(m => m.Invite?.Uid == occurrence.Invite.Uid).MaxBy(m => m.Date);
                if (newest is not null)
                {
                    Opened?.Invoke(this, newest);
                }
            }));
        }

        if (waiting > 0)
        {
            // Only raises WaitingRequested; showing the waiting list is left to the handler.
            lines.Children.Add(ReminderRow(ObdevelIcon.Waiting, global::Windows.UI.Color.FromArgb(255, 191, 90, 242), waiting == 1 ? "1 email you sent is still waiting for a reply" : $"{waiting} emails you sent are still waiting for a reply", () => WaitingRequested?.Invoke(this, EventArgs.Empty)));
        }

        if (bills.Count > 0)
        {
            lines.Children.Add(ReminderRow(ObdevelIcon.Document, global::Windows.UI.Color.FromArgb(255, 255, 159, 10), bills.Count == 1 ? "1 bill to pay you haven't opened" : $"{bills.Count} bills to pay you haven't opened", () =>
            {
                // Selects the Bills tab and rebuilds. Even without a tab strip, the tab field
                // limits the page to the Bills section.
                tab = TriageGroup.Bills.Id;
                Rebuild();
            }));
        }
        // A rule at the side sets the reminders off from the sections below.
        var card = new Grid { ColumnSpacing = 14, Margin = new Thickness(0, 0, 0, 24) };
        // A 3-pixel column for the amber rule and a star column for the reminder lines.
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        card.Children.Add(new Border { Width = 3, CornerRadius = new CornerRadius(1.5), Background = Ui.Brush(global::Windows.UI.Color.FromArgb(204, 255, 159, 10)) });
        Grid.SetColumn(lines, 1);
        card.Children.Add(lines);
        return card;
    }

    /// One reminder: a tinted icon and a line of text that brightens on hover.
    private static PlainButton ReminderRow(ObdevelIcon icon, global::Windows.UI.Color tint, string text, Action action)
    {
        // A fixed 16-pixel icon column and a 26-pixel row height keep every reminder aligned.
        var row = new Grid { ColumnSpacing = 9, Height = 26 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var glyph = ObdevelIcons.View(icon, 14, Ui.Brush(tint));
        glyph.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(glyph);
        var words = Ui.Text(text, 14.5, color: Ui.White(0.8));
        words.TextTrimming = TextTrimming.CharacterEllipsis;
        words.TextWrapping = TextWrapping.NoWrap;
        words.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        var content = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, Children = { row } };
        content.Background = Ui.Brush(WinColors.Transparent);
        // Hover only raises the text from 80% to full white. The transparent background makes the
        // whole row hit-testable, not just the text.
        var button = new PlainButton(focus: true)
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Draw = (hovering, _, _) => words.Foreground = Ui.Brush(Ui.White(hovering ? 1 : 0.8)),
        };
        button.Click += (_, _) => action();
        // Screen readers get the same text the row shows.
        AutomationProperties.SetName(button, text);
        return button;
    }

    /// The groups as tabs: "All" first, then each group with its count; the
    /// one being read is a light pill.
    private FrameworkElement Tabs(List<TriageGroup> present, Dictionary<string, List<MessageSummary>> groups, int all)
    {
        // Vertical padding gives the strip height, so its pinned copy covers rows scrolling
        // beneath it.
        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Padding = new Thickness(0, 10, 0, 10) };
        // All counts every conversation, so it equals the sum of the group counts.
        strip.Children.Add(HomeTab("All", all, tab is null, () => Pick(null)));
        foreach (var group in present)
        {
            var id = group.Id;
            // Clicking the selected group's tab again clears the selection and returns to All.
            strip.Children.Add(HomeTab(group.Name, groups[id].Count, tab == id, () => Pick(tab == id ? null : id)));
        }

        // A horizontal scroller lets a long row of tabs scroll sideways instead of wrapping. Its
        // solid background hides rows behind the pinned copy.
        var row = new ScrollViewer
        {
            Content = strip,
            HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Hidden,
            HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Auto,
            VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled,
            VerticalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled,
            Background = Ui.Brush(Look.List),
            Margin = new Thickness(0, 0, 0, 18),
        };
        return row;
    }

    /// <summary>
    /// Changes the selection, rebuilds, then scrolls back up to the tabs if the reader was below
    /// them.
    /// </summary>
    private void Pick(string? id)
    {
        tab = id;
        Rebuild();
        // Back to where the tabs begin, rather than keeping the depth the last
        // screen had.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (tabsInPage is not null)
            {
                // The target is the strip's top in page coordinates. The view jumps there only
                // when it is scrolled further down, so a reader above the tabs stays put.
                var top = tabsInPage.TransformToVisual(page).TransformPoint(new Point(0, 0)).Y;
                if (scroll.VerticalOffset > top)
                {
                    scroll.ChangeView(null, top, null, disableAnimation: true);
                }
            }
        });
    }

    private static PlainButton HomeTab(string title, int count, bool isSelected, Action action)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // On the light selected pill the text uses the page colour; otherwise it is 75% white.
        var ink = isSelected ? Look.List : Ui.White(0.75);
        stack.Children.Add(Ui.Text(title, 13, FontWeights.Medium, ink));
        var count_ = Ui.Text(count.ToString(CultureInfo.CurrentCulture), 12, FontWeights.Medium, ink);
        count_.Opacity = 0.6;
        stack.Children.Add(count_);
        // The selected tab is light on dark.
        var pill = new Border
        {
            Height = 30,
            Padding = new Thickness(12, 0, 12, 0),
            CornerRadius = new CornerRadius(15),
            Child = stack,
        };
        var button = new PlainButton(focus: false)
        {
            Content = pill,
            Draw = (hovering, _, _) => pill.Background = Ui.Brush(isSelected ? Ui.White(0.9) : Ui.White(hovering ? 0.10 : 0.06)),
        };
        button.Click += (_, _) => action();
        // The accessible name pairs title and count, for example "Bills, 2".
        AutomationProperties.SetName(button, $"{title}, {count}");
        return button;
    }

    private FrameworkElement Section(TriageGroup group, List<MessageSummary> items, bool showsAll)
    {
        const int shown = 6;
        // The section shows in full when it is alone under its tab, when the group asks for it, or
        // after Show all was clicked. Otherwise it shows six. For example, ten items not expanded
        // show six rows and a Show all 10 link.
        var all = showsAll || group.ShowsInFull || expanded.Contains(group.Id) ? items.Count : shown;

        var section = new StackPanel { Spacing = 2 };
        var header = Line();
        header.Margin = new Thickness(0, 0, 0, 10);
        // The catch-all group is always headed Other, whatever its name.
        header.Children.Add(Ui.Text(group.Id == TriageGroup.Other.Id ? "Other" : group.Name, 14, color: Ui.Tertiary));
        header.Children.Add(Ui.Text(items.Count.ToString(CultureInfo.CurrentCulture), 14, color: Ui.Tertiary));
        section.Children.Add(header);

        foreach (var message in items.Take(all))
        {
            // Groups shown in full also show the preview text in place of the subject.
            section.Children.Add(HomeRow(message, group.ShowsInFull));
        }

        if (items.Count > all)
        {
            var more = Ui.Text($"Show all {items.Count}", 13, color: Ui.Secondary);
            var extend = new PlainButton(focus: true) { Content = more, Margin = new Thickness(52, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            extend.Draw = (hovering, _, _) => more.Foreground = Ui.Brush(hovering ? Ui.Primary : Ui.Secondary);
            // The expansion is stored before rebuilding, so it survives this and later rebuilds.
            extend.Click += (_, _) => { expanded.Add(group.Id); Rebuild(); };
            section.Children.Add(extend);
        }

        return section;
    }

    /// One recent message: the sender's picture, name and date, and under
    /// them the subject, or the preview where the group shows it.
    private PlainButton HomeRow(MessageSummary message, bool showsPreview)
    {
        // Falls back to the address when the display name is blank.
        var name = string.IsNullOrWhiteSpace(message.From.Name) ? message.From.Email : message.From.Name;
        var row = new Grid { ColumnSpacing = 14, Padding = new Thickness(12, 11, 12, 11) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var picture = MessageList.Picture(name, message.From.Email, 32);
        picture.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(picture);

        var lines = new StackPanel { Spacing = 4 };
        var top = new Grid { ColumnSpacing = 12 };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Unread senders are set semibold, and read ones normal.
        var sender = Ui.Text(name, 14.5, message.IsSeen ? FontWeights.Normal : FontWeights.SemiBold);
        sender.TextTrimming = TextTrimming.CharacterEllipsis;
        sender.TextWrapping = TextWrapping.NoWrap;
        top.Children.Add(sender);
        var when = Ui.Text(MessageList.ShortDate(message.Date.LocalDateTime), 12.5, color: Ui.Tertiary);
        when.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(when, 1);
        top.Children.Add(when);
        lines.Children.Add(top);

        var subject = string.IsNullOrWhiteSpace(message.Subject) ? "(No Subject)" : message.Subject;
        // Preview groups show the snippet, or the subject when the snippet is empty. Others show
        // the subject. Unread text is 85% white, read text 60%.
        var quote = Ui.Text(showsPreview ? message.Snippet.Length == 0 ? subject : message.Snippet : subject, 14, color: Ui.White(message.IsSeen ? 0.6 : 0.85));
        quote.TextTrimming = TextTrimming.CharacterEllipsis;
        quote.TextWrapping = TextWrapping.NoWrap;
        lines.Children.Add(quote);

        Grid.SetColumn(lines, 1);
        row.Children.Add(lines);

        var card = new Border
        {
            CornerRadius = new CornerRadius(10),
            Child = row,
        };
        var button = new PlainButton(focus: false)
        {
            Content = card,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            // The card reaches past the page by its own padding, so its text
            // lines up with the rest of the page.
            Margin = new Thickness(-12, 0, -12, 0),
            Draw = (hovering, _, _) => card.Background = Ui.Brush(Ui.White(hovering ? 0.045 : 0)),
        };
        button.Click += (_, _) => Opened?.Invoke(this, message);
        // Read as "Unread, sender, subject" for unread mail, and without the prefix once it is
        // seen.
        AutomationProperties.SetName(button, (message.IsSeen ? "" : "Unread, ") + name + ", " + subject);

        return button;
    }
}
