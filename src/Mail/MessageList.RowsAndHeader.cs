/*
 * Turns the current listing into the visible message list and its header. RebuildRows pages the
 * listing and clears the old content. It then shows an empty state or skeleton, or adds day
 * headings and rows, links adjacent rows and restores the selection from the pending, selected and
 * picked keys, and ends with a footer. BuildHeader draws the compact title bar with message counts
 * and a cluster of quick-filter buttons, or hands the wide styles to their own header. The date
 * helpers word headings and row dates in the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Obdevel.Platform;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Obdevel.Onboarding;
using static Obdevel.Onboarding.Ui;

namespace Obdevel.Mail;

internal sealed partial class MessageList : UserControl
{
    private void RebuildRows()
    {
        ListingResult result = Listing();
        var paged = Paged(result);

        // The header tracks the unread badge, but only the header.
        BuildHeader(result.Unread);
        rows.Children.Clear();
        shown.Clear();
        // Everything in body after its first child is removed, which drops an empty state or
        // skeleton left by an earlier rebuild.
        while (body.Children.Count > 1)
        {
            body.Children.RemoveAt(body.Children.Count - 1);
        }

        // With no source the header was already cleared by BuildHeader and the rows stay empty.
        if (source is null)
        {
            return;
        }

        if (paged.Count == 0)
        {
            // The empty state or a skeleton is one child, replacing the rows rather than sitting under them.
            // The skeleton stands while a place is syncing or has never been refreshed.
            bool nothingPulled = source.Places.Count > 0
                && source.Places.All(p => store.Messages(p.Account.Id, p.Mailbox).Count == 0)
                && source.Places.Any(p => store.IsSyncing(p.Account.Id, p.Mailbox)
                    || !LastRefresh.ContainsKey(MessageStore.Key(p.Account.Id, p.Mailbox)));
            // Label lists never get the skeleton. For example, two places with no messages where
            // one has never been refreshed show a skeleton for a mailbox list but the empty state
            // for a label list.
            body.Children.Add(nothingPulled && source.Kind != ListKind.Label
                ? Skeleton() : EmptyState());
            return;
        }

        // A conversation keeps the picked selection across the rebuild the way the others do.
        HashSet<string> held = picked.Concat(ticked).ToHashSet();
        string? heading = null;
        foreach (var (message, depth, unread) in paged)
        {
            string? title = DayTitle(message.Date.LocalDateTime);
            // The Line style has no day headings. In the other styles a heading is added only when
            // a row's title differs from the previous row's, so consecutive rows from one day
            // share one heading.
            if (title != heading && RowStyle != ListStyle.Line)
            {
                heading = title;
                rows.Children.Add(DayHeading(title, RowStyle));
            }

            // A remembered key keeps the reading opening on the copy the user chose, not on whichever
            // the thread's first row happens to hold.
            MessageSummary summary = message;
            // Only a thread row (depth above 1) looks for a member while a pending or selected key
            // exists. It prefers the pending key, then the selected key, then any held key, and
            // otherwise uses the thread's own message.
            if (depth > 1 && (pending ?? selected) != null)
            {
                IReadOnlyList<MessageSummary> members = result.Members(message);
                summary = members.FirstOrDefault(m => KeyOf(m) == pending)
                    ?? members.FirstOrDefault(m => KeyOf(m) == selected)
                    ?? members.FirstOrDefault(m => held.Contains(KeyOf(m)))
                    ?? message;
            }

            var row = new Row(this, message, depth, unread, summary);
            shown.Add(row);
            rows.Children.Add(row.View);
        }

        for (int i = 0; i < shown.Count; i++)
        {
            // Next is set only when the following row's view sits directly after this one in rows.
            // A day heading between them leaves Next null: a row at index 3 and the next at index
            // 5, with a heading at 4, are not linked.
            shown[i].Next = i + 1 < shown.Count && rows.Children.IndexOf(shown[i + 1].View) == rows.Children.IndexOf(shown[i].View) + 1
                ? shown[i + 1] : null;
            Row? below = shown[i].Next;
            if (below is not null)
            {
                // Previous is assigned only here, so it is set only on rows that have a linked row
                // above them.
                below.Previous = shown[i];
            }
        }

        MessageSummary? opened = null;
        if (pending is not null)
        {
            // A pending key that is not among the shown rows stays pending, so a later rebuild can
            // still honour it.
            if (shown.FirstOrDefault(r => r.Key == pending) is { } wanted)
            {
                selected = pending;
                pending = null;
                picked.Clear();
                anchor = selected;
                opened = RowStyle != ListStyle.Line ? wanted.Message : null;
                // The scroll is queued on the dispatcher so it runs after this rebuild. A ratio of
                // 0.3 places the row about a third of the way down the viewport.
                DispatcherQueue.TryEnqueue(() => wanted.View.StartBringIntoView(
                    new BringIntoViewOptions { AnimationDesired = false, VerticalAlignmentRatio = 0.3 }));
            }
        }
        // A sync or a reload can carry the selected message out of the page; the keyboard selection
        // stays where this position was rather than falling to the top.
        if (selected is not null && shown.All(r => r.Key != selected))
        {
            if (selectedIndex >= 0 && shown.Count > 0)
            {
                // The index is clamped to the last row. With selectedIndex 12 and 8 rows shown,
                // the selection moves to shown[7].
                var moved = shown[Math.Min(selectedIndex, shown.Count - 1)];
                selected = moved.Key;
            }
            else
            {
                // A negative index or an empty page drops the selection entirely.
                selected = null;
            }
        }

        // A kept index re-highlights, rather than waiting for the next hover.
        KeepPicked();

        foreach (Row r in shown)
        {
            r.Draw();
        }
        Announce();
        // The wide styles build their header again once the rows are in.
        if (RowStyle != ListStyle.Line)
        {
            BuildHeader(result.Unread);
        }
        if (opened is not null)
        {
            // Opened is raised only after the rows are drawn and the header rebuilt, and only for
            // a pending key that was found in a wide style.
            Opened?.Invoke(this, opened);
        }

        // Only the first failure reported among the places is shown.
        string? failure = source.Places
            .Select(p => store.Failure(p.Account.Id, p.Mailbox))
            .FirstOrDefault(f => f is not null);
        bool syncing = source.Places.Any(p => store.IsSyncing(p.Account.Id, p.Mailbox));
        bool older = syncing && source.Places.Any(p => store.HasOlder(p.Account.Id, p.Mailbox));
        // The spinner takes precedence over a failure message. It appears only while a place is
        // syncing, some place has older messages, and the list is scrolled away from the top.
        if (syncing && older && scroll.VerticalOffset > 0)
        {
            // Footer spinner while older messages load.
            var spinner = new ProgressRing { Width = 16, Height = 16, IsActive = true,
                Margin = new(0, 12, 0, 16), Foreground = Ui.Brush(Ui.White(0.5)) };
            rows.Children.Add(spinner);
        }
        else if (failure is not null)
        {
            var text = Text(failure, 12, foreground: Ui.White(0.5));
            text.TextWrapping = TextWrapping.Wrap;
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.TextAlignment = TextAlignment.Center;
            text.Margin = new(24, 12, 24, 16);
            rows.Children.Add(text);
        }
        else
        {
            // Padding below the last row.
            rows.Children.Add(new Border { Height = 8 });
        }
    }

    /// <summary>
    /// Future dates give a negative day difference, so tomorrow also gets a weekday name. Dates
    /// seven or more days back use month and day, with the year added when it differs from this
    /// year. The day comes first when the culture's month-day pattern starts with 'd'.
    /// </summary>
    private static string DayTitle(DateTime date)
    {
        DateTime today = DateTime.Today;
        if (date.Date == today)
        {
            return "Today";
        }
        if (date.Date == today.AddDays(-1))
        {
            return "Yesterday";
        }
        if ((today - date.Date).TotalDays < 7)
        {
            return date.ToString("dddd", CultureInfo.CurrentCulture);
        }
        bool dayFirst = CultureInfo.CurrentCulture.DateTimeFormat.MonthDayPattern.StartsWith('d');
        string pattern = dayFirst ? "d MMMM" : "MMMM d";
        return date.Year != today.Year
            ? date.ToString(pattern + ", yyyy", CultureInfo.CurrentCulture)
            : date.ToString(pattern, CultureInfo.CurrentCulture);
    }

    /// <summary>The list's date, for callers outside the list.</summary>
    internal static string ShortDate(DateTime date) => ListDate(date);

    /// <summary>The list's date: the time for today, "Yesterday", the weekday name within the last week,
    /// day and month within this year, and the short date before that.</summary>
    private static string ListDate(DateTime date)
    {
        DateTime today = DateTime.Today;
        if (date.Date == today)
        {
            // Removing ":ss" drops seconds from a short time pattern that includes them, so
            // today's rows show hours and minutes.
            return date.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Replace(":ss", ""),
                CultureInfo.CurrentCulture);
        }
        if (date.Date == today.AddDays(-1))
        {
            return "Yesterday";
        }
        if ((today - date.Date).TotalDays < 7)
        {
            return date.ToString("dddd", CultureInfo.CurrentCulture);
        }
        if (date.Year == today.Year)
        {
            bool dayFirst = CultureInfo.CurrentCulture.DateTimeFormat.MonthDayPattern.StartsWith('d');
            return date.ToString(dayFirst ? "d MMM" : "MMM d", CultureInfo.CurrentCulture);
        }
        // Dates from earlier years, and future dates in a later year, fall through to the
        // culture's short date.
        return date.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// The Card style uses a semibold title indented 18. The other styles use medium weight
    /// indented 52. The text sits at the bottom of a 34-high grid.
    /// </summary>
    private static FrameworkElement DayHeading(string title, ListStyle style)
    {
        var text = Text(title, 13, style == ListStyle.Card ? FontWeights.SemiBold : FontWeights.Medium, Secondary);
        text.VerticalAlignment = VerticalAlignment.Bottom;
        text.Margin = new(style == ListStyle.Card ? 18 : 52, 0, 0, 4);
        return new Grid { Height = 34, Children = { text } };
    }

    private void BuildHeader(Dictionary<string, int> tabUnread)
    {
        // The theme scope lasts until the method returns, so every element built here, including
        // the wide header, is made under the list surface.
        using var surface = Look.On(ThemeSurface.List);
        header.Children.Clear();
        if (source is null)
        {
            return;
        }

        // The wide styles build their own header.
        if (RowStyle != ListStyle.Line)
        {
            BuildWideHeader(tabUnread);
            return;
        }

        // The title takes the star column and the action cluster the auto column.
        var bar = new Grid { Height = 64, Padding = new(16, 0, 16, 0), ColumnSpacing = 8 };
        bar.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var titleColumn = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        var titleRow = new Grid { ColumnSpacing = 10 };
        titleRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        titleRow.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // A label list shows its tag before the title.
        if (source.Kind == ListKind.Label)
        {
            // The tag sits in column 0. The title is always placed in column 1, so without a tag
            // the auto column stays empty.
            titleRow.Children.Add(ObdevelIcons.View(ObdevelIcon.Tag, 20, Ui.Brush(Ui.White(0.6)), ObdevelIconBadge.None, null, 1.5));
        }
        var title = Text(source.Title, 17, FontWeights.Bold);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.TextWrapping = TextWrapping.NoWrap;
        Grid.SetColumn(title, 1);
        titleRow.Children.Add(title);
        titleColumn.Children.Add(titleRow);
        var counts = Text(Counts(), 12, foreground: Secondary);
        counts.TextTrimming = TextTrimming.CharacterEllipsis;
        counts.TextWrapping = TextWrapping.NoWrap;
        titleColumn.Children.Add(counts);
        bar.Children.Add(titleColumn);

        if (source.Kind != ListKind.Label)
        {
            var actions = Actions();
            Grid.SetColumn(actions, 1);
            bar.Children.Add(actions);
            // Each rebuild makes a new bar, so the size handler is attached once per bar and
            // reports its width to Fits.
            bar.SizeChanged += (_, e) => Fits(e.NewSize.Width);
        }

        header.Children.Add(bar);
        // Tabs are hidden while a quick filter is on.
        if (HasTabs && filter is null)
        {
            header.Children.Add(Tabs(tabUnread));
        }
    }
    private string Counts()
    {
        if (source is null)
        {
            return "";
        }

        string Messages(int count) => count == 1
            ? "1 message"
            : $"{count.ToString("N0", CultureInfo.CurrentCulture)} messages";

        // A folder's counts come from the mailbox store: the figures the sidebar badges.
        if (source.Kind == ListKind.Mailbox)
        {
            // Places whose mailbox is not yet in the mailbox store are skipped rather than counted
            // as zero.
            var loaded = source.Places.Select(p => mailboxes.Mailboxes(p.Account.Id).FirstOrDefault(m => m.Path == p.Mailbox)).Where(m => m is not null).ToList();
            int total = loaded.Sum(m => m!.Total);
            int unread = loaded.Sum(m => m!.Unread);
            // Unread is left out when it is zero or the list shows recipients. For example, totals
            // of 1234 and 5 give "1,234 messages, 5 unread" in an English culture.
            return unread <= 0 || source.ShowsRecipients
                ? Messages(total) : $"{Messages(total)}, {unread.ToString("N0", CultureInfo.CurrentCulture)} unread";
        }

        ListingResult listing = Listing();
        // Item3 of each listing row is its unread flag.
        int count = listing.Rows.Count(r => r.Item3);
        return count <= 0 ? Messages(listing.Rows.Count) : $"{Messages(listing.Rows.Count)}, {count} unread";
    }

    private FrameworkElement Actions(bool showsUnreadFilter = true)
    {
        // circles is cleared here because each CircleButton call appends its circle, so the list
        // matches only the current cluster.
        circles.Clear();
        var cluster = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        bool noRecipients = !source!.ShowsRecipients && showsUnreadFilter;
        bool hasUnread = source.Kind == ListKind.Mailbox
            ? source.Places.Sum(p => mailboxes.Mailboxes(p.Account.Id).FirstOrDefault(m => m.Path == p.Mailbox)?.Unread ?? 0) > 0
            : Listing().Rows.Any(r => r.Item3);
        // The mark-all button needs unread mail, no recipient column and the unread filter
        // allowed, and it is never offered for Drafts or Sent.
        bool canMarkAll = noRecipients && hasUnread
            && source.Role is not (MailboxRole.Drafts or MailboxRole.Sent);
        if (canMarkAll)
        {
            var markAll = CircleButton(brush => Stroked(EnvelopeOpen, 18, brush), "Mark All as Read", false, () => { });
            markAll.IsEnabled = false;
            markAll.Opacity = 0.45;
            cluster.Children.Add(markAll);
        }
        // One button is made per QuickFilter value, in declaration order, except Unread where
        // recipients are shown.
        foreach (QuickFilter kind in Enum.GetValues<QuickFilter>())
        {
            // The unread filter is left out where the list shows recipients.
            if (kind == QuickFilter.Unread && !noRecipients)
            {
                continue;
            }
            bool isOn = filter == kind;
            // Any kind other than Unread and Attachments falls to the star icon and the starred
            // help text.
            Func<Brush, FrameworkElement> icon = kind switch
            {
                QuickFilter.Unread => brush => ObdevelIcons.View(ObdevelIcon.Envelope, 18, brush, ObdevelIconBadge.Dot, Ui.Brush(Background), 1.5),
                QuickFilter.Attachments => brush => Stroked(Paperclip, 17, brush),
                _ => brush => ObdevelIcons.View(ObdevelIcon.Star, 18, brush, ObdevelIconBadge.None, null, 1.5),
            };
            string help = isOn ? "Show All Messages" : kind switch
            {
                QuickFilter.Unread => "Show Unread Only",
                QuickFilter.Attachments => "Show Messages with Attachments Only",
                _ => "Show Starred Only",
            };
            cluster.Children.Add(CircleButton(icon, help, isOn, () =>
            {
                // Clicking an active filter turns it off, and clicking an inactive one replaces
                // whichever filter was on. The jump to the top is unanimated, and Rebuild
                // recreates the buttons with the new state.
                filter = isOn ? null : kind;
                scroll.ChangeView(null, 0, null, true);
                Rebuild();
            }));
        }
        return new Border
        {
            Padding = new(3),
            CornerRadius = new(20),
            Background = Ui.Brush(Ui.White(0.06)),
            BorderBrush = Ui.Brush(Ui.White(0.08)),
            BorderThickness = new(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = cluster,
        };
    }
    /// <summary>
    /// isOn is fixed when the button is built, so the accent changes only through a rebuild. Draw
    /// makes a fresh glyph on every call, with the hover fill decided by the hovering flag.
    /// </summary>
    private PlainButton CircleButton(Func<Brush, FrameworkElement> icon, string help, bool isOn, Action action)
    {
        var circle = new Border { Width = 34, Height = 34, CornerRadius = new(17) };
        circles.Add(circle);
        // A faint fill on hover; the glyph takes the accent once its filter is on.
        var button = new PlainButton(false)
        {
            Content = circle,
            Draw = (hovering, _, _) =>
            {
                circle.Background = Ui.Brush(Ui.White(hovering ? 0.08 : 0));
                var glyph = icon(Ui.Brush(isOn ? Ui.Accent : Ui.White(0.75)));
                glyph.HorizontalAlignment = HorizontalAlignment.Center;
                glyph.VerticalAlignment = VerticalAlignment.Center;
                circle.Child = glyph;
            },
        };
        button.Click += (_, _) => action();
        // The same help text serves as both the tooltip and the name read by assistive technology.
        ToolTipService.SetToolTip(button, help);
        AutomationProperties.SetName(button, help);
        return button;
    }
}
