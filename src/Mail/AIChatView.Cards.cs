/*
 * Builds the chat card for a mail change the assistant proposes: archive, trash, junk, not-junk,
 * move, mark read or unread, flag or unflag. ActionCard derives a tint, an icon and the wording
 * from the change kind. While the action is pending, it builds a header, an email list from
 * EmailList and a footer whose two capsules report the answer through chat.Decide with the part's
 * id. Any other state goes straight to ActionResult, which draws a smaller summary row instead.
 * EmailList reads openEmailLists to tell whether a card's list is expanded, and its Show More
 * button calls ToggleEmailList with the same part id, so expansion is tracked per card.
 */
using System;
using System.Collections.Generic;
using Obdevel.Onboarding;
using Obdevel.Platform.AI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using System.Linq;
using Windows.UI;

namespace Obdevel.Mail;

internal sealed partial class AIChatView : UserControl
{
    // ---- Proposed changes --------------------------------------------
    // One card, one shape for every change the assistant can propose:
    // the header names the change and says what it undoes, a short list of
    // the affected emails (capped, with Show More), and — only while the
    // answer is still open — the two choices.

    private FrameworkElement ActionCard(AIChat.Part part)
    {
        var action = part.Action;
        // Trash and Junk are red, Flag and Unflag orange, and every other kind uses the accent
        // colour. The same tint colours the icon badge and the confirm capsule, and it goes to
        // CardBackground for Trash and Junk only.
        var tint = action.Kind is MailToolbox.Change.Trash or MailToolbox.Change.Junk
            ? Ui.Red
            : action.Kind is MailToolbox.Change.Flag or MailToolbox.Change.Unflag
                ? Obdevel.Settings.Palette.Orange
                : Ui.Accent;
        // Flag and Unflag share the star icon, while MarkRead, MarkUnread and any unlisted kind
        // fall to the envelope.
        var icon = action.Kind switch
        {
            MailToolbox.Change.Archive => ObdevelIcon.Archive,
            MailToolbox.Change.Trash => ObdevelIcon.Trash,
            MailToolbox.Change.Junk => ObdevelIcon.Spam,
            MailToolbox.Change.NotJunk => ObdevelIcon.Inbox,
            MailToolbox.Change.Move => ObdevelIcon.MoveToFolder,
            MailToolbox.Change.Flag or MailToolbox.Change.Unflag => ObdevelIcon.Star,
            _ => ObdevelIcon.Envelope,
        };
        var count = action.Emails.Count;

        // A done, cancelled or failed action never reaches the question wording, the buttons or
        // the keyboard hints below.
        if (action.State != AIChat.ActionState.Pending) return ActionResult(action, tint, icon);

        // A count of 1 gives "this email" and a count of 4 gives "these 4 emails", so a Trash
        // title reads "Move these 4 emails to Trash?".
        var noun = count == 1 ? "this email" : $"these {count} emails";
        // Move without a folder name falls back to generic wording, and any kind not listed here
        // gets "Change …?".
        string title = action.Kind switch
        {
            MailToolbox.Change.Archive => $"Archive {noun}?",
            MailToolbox.Change.Trash => $"Move {noun} to Trash?",
            MailToolbox.Change.Junk => $"Move {noun} to Junk?",
            MailToolbox.Change.NotJunk => $"Move {noun} out of Junk?",
            MailToolbox.Change.MarkRead => $"Mark {noun} as read?",
            MailToolbox.Change.MarkUnread => $"Mark {noun} as unread?",
            MailToolbox.Change.Flag => $"Flag {noun}?",
            MailToolbox.Change.Unflag => $"Unflag {noun}?",
            MailToolbox.Change.Move => action.Folder is null
                ? $"Move {noun} to another folder?"
                : $"Move {noun} to {action.Folder}?",
            _ => $"Change {noun}?",
        };

        // The note under the title: the assistant's reason, or else where the
        // emails end up and how to get them back.
        var itsOne = count == 1;
        // A non-empty Reason always wins, and an empty string counts as no reason. Otherwise only
        // Trash, Junk and Archive get a default note, so other kinds end with a null note and no
        // second line.
        var note = (action.Reason is { Length: > 0 } reason ? (string?)reason : null)
            ?? (action.Kind is MailToolbox.Change.Trash
                    ? (itsOne ? "It goes to Trash, where you can still get it back." : "They go to Trash, where you can still get them back.")
                    : action.Kind is MailToolbox.Change.Junk
                        ? (itsOne ? "It goes to Junk, and can be moved back." : "They go to Junk, and can be moved back.")
                        : action.Kind is MailToolbox.Change.Archive
                            ? (itsOne ? "It leaves the Inbox but stays in your mail." : "They leave the Inbox but stay in your mail.")
                            : null);
        // The default arm labels both Move and any unlisted kind "Move".
        string doIt = action.Kind switch
        {
            MailToolbox.Change.Archive => "Archive",
            MailToolbox.Change.Trash => "Move to Trash",
            MailToolbox.Change.Junk => "Move to Junk",
            MailToolbox.Change.NotJunk => "Not Spam",
            MailToolbox.Change.MarkRead => "Mark as Read",
            MailToolbox.Change.MarkUnread => "Mark as Unread",
            MailToolbox.Change.Flag => "Flag",
            MailToolbox.Change.Unflag => "Unflag",
            _ => "Move",
        };

        var content = new StackPanel();

        // Header: what it does, and what undoes it.
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        // The badge fill is the tint at alpha 36 of 255. It is centred beside a lone title but
        // pinned to the top when a note may wrap under it.
        header.Children.Add(new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(10),
            Background = Ui.Brush(Windows.UI.Color.FromArgb(36, tint.R, tint.G, tint.B)),
            Child = Centered(ObdevelIcons.View(icon, 20, Ui.Brush(tint))),
            VerticalAlignment = note is null ? VerticalAlignment.Center : VerticalAlignment.Top,
        });
        var words = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        var heading = Ui.Text(title, 14.5, FontWeights.SemiBold);
        heading.TextWrapping = TextWrapping.Wrap;
        words.Children.Add(heading);
        if (note is not null)
        {
            var why = Ui.Text(note, 13, color: Ui.Secondary);
            why.TextWrapping = TextWrapping.Wrap;
            words.Children.Add(why);
        }
        Grid.SetColumn(words, 1);
        header.Children.Add(words);
        content.Children.Add(header);

        // Passing the part id lets EmailList look up and toggle this card's own expanded state.
        content.Children.Add(EmailList(part.Id, action.Emails));

        // Below the email list: what undoes it, and the two ways to answer.
        // The keyboard hints show only on the card that is waiting.
        var focused = ReferenceEquals(chat.WaitingCard, part);
        string undo = action.Kind switch
        {
            MailToolbox.Change.Trash => "Can be taken back out of Trash",
            MailToolbox.Change.Junk => "Can be moved back from Junk",
            _ => "Easy to undo",
        };
        // Cancel answers false and the confirm capsule answers true. The confirm capsule is the
        // filled one, with a white icon.
        content.Children.Add(CardFooter(CardNote(undo, "↶"),
            Capsule("Cancel", MailTopBar.Stroked("M7,7 L17,17 M17,7 L7,17", 10, Ui.Brush(Ui.Primary)), false, tint, () => chat.Decide(part.Id, false), focused ? "Esc" : null),
            Capsule(doIt, ObdevelIcons.View(icon, 13, Ui.Brush(Colors.White)), true, tint, () => chat.Decide(part.Id, true), focused ? "↵" : null)));

        // Only Trash and Junk pass their tint to CardBackground; the other kinds pass null.
        return CardBackground(content, action.Kind is MailToolbox.Change.Trash or MailToolbox.Change.Junk ? tint : null);
    }

    // The emails the change would touch: a few at first, the rest behind
    // Show More.
    private FrameworkElement EmailList(Guid partId, List<AIChat.EmailRef> emails)
    {
        // A collapsed list shows at most this many rows.
        const int limit = 3;
        // openEmailLists holds the part ids whose lists the user has expanded.
        var open = openEmailLists.Contains(partId);

        // Each row is its message-list counterpart at a glance: who, about
        // what, and when — so you see enough to recognise the email without
        // opening it. One line each, because a card isn't where you read it.
        var list = new StackPanel();
        // Collapsed with 5 emails, the list takes the first 3, and the button below reads "Show 2
        // More".
        var shown = open ? emails : emails.Take(limit).ToList();
        for (var i = 0; i < shown.Count; i++)
        {
            // A divider goes before every row except the first. Its 42 left margin is 12 padding
            // plus the 20-wide picture plus 10 column spacing, so the line starts under the sender
            // name.
            if (i > 0)
                list.Children.Add(new Rectangle { Height = 1, Fill = Ui.Brush(Ui.White(0.07)), Margin = new Thickness(42, 0, 0, 0) });
            var email = shown[i];
            var row = new Grid { Height = 36, Padding = new Thickness(12, 0, 12, 0), ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            // A missing address is passed to the picture as an empty string.
            row.Children.Add(Centered(MessageList.Picture(email.Sender, email.Address ?? "", 20)));
            var who = Ui.Text(email.Sender, 13, FontWeights.Medium);
            // Capping the sender at 180 keeps room in the star column for the subject, and both
            // trim with an ellipsis.
            who.MaxWidth = 180;
            who.TextTrimming = TextTrimming.CharacterEllipsis;
            who.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(who, 1);
            row.Children.Add(who);
            // An empty subject shows "(No Subject)" rather than a blank gap.
            var subject = Ui.Text(email.Subject.Length == 0 ? "(No Subject)" : email.Subject, 13, color: Ui.Secondary);
            subject.TextTrimming = TextTrimming.CharacterEllipsis;
            subject.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(subject, 2);
            row.Children.Add(subject);
            // The date column is added only when the email has a date. It is shown in local time
            // as day and short month, using the current culture.
            if (email.Date is { } when)
            {
                var date = Ui.Text(when.LocalDateTime.ToString("d MMM", System.Globalization.CultureInfo.CurrentCulture), 12, color: Ui.Tertiary);
                date.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(date, 3);
                row.Children.Add(date);
            }
            list.Children.Add(row);
        }

        // The 216 maximum height equals six 36-high rows, which matches the threshold of more than
        // 6 emails.
        var layout = new StackPanel();
        // Only a list that's expanded and long gets its own scrolling, so it
        // doesn't bury the question under it; that's how you reach what
        // Show More revealed.
        layout.Children.Add(open && emails.Count > 6
            ? (FrameworkElement)new ScrollViewer { Content = list, MaxHeight = 216 }
            : list);
        // The toggle row appears only when there are more emails than the limit. Its label and
        // chevron flip between the down-pointing "Show N More" and the up-pointing "Show Fewer".
        if (emails.Count > limit)
        {
            layout.Children.Add(new Rectangle { Height = 1, Fill = Ui.Brush(Ui.White(0.07)) });
            var more = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Padding = new Thickness(12, 0, 12, 0), Height = 32 };
            more.Children.Add(Centered(Ui.Text(open ? "Show Fewer" : $"Show {emails.Count - limit} More", 12.5, FontWeights.Medium, Ui.Secondary)));
            more.Children.Add(Centered(MailTopBar.Stroked(
                open ? "M6,15 L12,9 L18,15" : "M6,9 L12,15 L18,9",
                9,
                Ui.Brush(Ui.Secondary))));
            var button = new PlainButton(highlightOnPress: true) { Content = more, HorizontalAlignment = HorizontalAlignment.Stretch };
            button.Click += (_, _) => ToggleEmailList(partId);
            layout.Children.Add(button);
        }

        // The list sits on the message-list background at alpha 153 of 255, 12 below the header.
        return new Border
        {
            Margin = new Thickness(0, 12, 0, 0),
            CornerRadius = new CornerRadius(10),
            Background = Ui.Brush(Windows.UI.Color.FromArgb(153, MessageList.Background.R, MessageList.Background.G, MessageList.Background.B)),
            Child = layout,
        };
    }

    // What the card said, once it has been answered. Quiet, because it's done.
    private static FrameworkElement ActionResult(AIChat.Action action, Windows.UI.Color tint, ObdevelIcon icon)
    {
        // Only Done gets the tint, a primary-coloured title and the green check; every other state
        // is drawn grey or secondary.
        var done = action.State == AIChat.ActionState.Done;
        var what = action.Kind switch
        {
            MailToolbox.Change.Archive => "Archived",
            MailToolbox.Change.Trash => "Moved to Trash",
            MailToolbox.Change.Junk => "Moved to Junk",
            MailToolbox.Change.NotJunk => "Moved to Inbox",
            MailToolbox.Change.MarkRead => "Marked as read",
            MailToolbox.Change.MarkUnread => "Marked as unread",
            MailToolbox.Change.Flag => "Flagged",
            MailToolbox.Change.Unflag => "Unflagged",
            _ => $"Moved to {action.Folder}",
        };
        // Failed, and any state that is neither Done nor Cancelled, shows the action's Outcome or
        // else a generic failure line.
        var title = action.State switch
        {
            AIChat.ActionState.Done => what,
            AIChat.ActionState.Cancelled => "Cancelled, nothing changed",
            _ => action.Outcome ?? "This couldn't be done",
        };
        // One email gives "Sender · Subject", or just the sender when there is no subject. Two
        // give "Sender and 1 other" and five give "Sender and 4 others". With no emails, the
        // detail falls back to Outcome or an empty string.
        var first = action.Emails.FirstOrDefault();
        var detail = first is null
            ? action.Outcome ?? ""
            : action.Emails.Count == 1
                ? (first.Subject.Length == 0 ? first.Sender : first.Sender + " · " + first.Subject)
                : action.Emails.Count == 2
                    ? $"{first.Sender} and 1 other"
                    : $"{first.Sender} and {action.Emails.Count - 1} others";

        var content = new Grid { ColumnSpacing = 10, Padding = new Thickness(12, 10, 12, 10) };
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

        // The 33-square grid holds a 30 circle at the top left and leaves 3 of overhang for the
        // status dot at the bottom right.
        var badge = new Grid { Width = 33, Height = 33 };
        badge.Children.Add(new Ellipse { Width = 30, Height = 30, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Fill = Ui.Brush(done ? Windows.UI.Color.FromArgb(36, tint.R, tint.G, tint.B) : Ui.White(0.07)) });
        var glyph = ObdevelIcons.View(icon, 15, Ui.Brush(done ? tint : Ui.Secondary));
        // A 15 glyph offset by 7.5 sits centred in the 30 circle, since 7.5 + 15 + 7.5 = 30.
        glyph.Margin = new Thickness(7.5, 7.5, 0, 0);
        glyph.HorizontalAlignment = HorizontalAlignment.Left;
        glyph.VerticalAlignment = VerticalAlignment.Top;
        badge.Children.Add(glyph);
        // The mark is ✓ on a green dot for Done, ! on orange for Failed, and × on grey otherwise.
        // The dot's border uses the list background colour so it separates from the circle behind
        // it.
        var mark = Ui.Text(done ? "✓" : action.State == AIChat.ActionState.Failed ? "!" : "×", 8.5, FontWeights.Bold, Colors.White);
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.VerticalAlignment = VerticalAlignment.Center;
        badge.Children.Add(new Border
        {
            Width = 14,
            Height = 14,
            CornerRadius = new CornerRadius(7),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = Ui.Brush(done ? Obdevel.Settings.Palette.Green : action.State == AIChat.ActionState.Failed ? Obdevel.Settings.Palette.Orange : Obdevel.Settings.Palette.Gray),
            BorderBrush = Ui.Brush(MessageList.Background),
            BorderThickness = new Thickness(1.5),
            Child = mark,
        });
        content.Children.Add(Centered(badge));

        var words = new StackPanel { Spacing = 2 };
        words.Children.Add(Ui.Text(title, 13, FontWeights.SemiBold, done ? Ui.Primary : Ui.Secondary));
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The small sender picture appears only when the action has at least one email.
        if (first is not null)
            line.Children.Add(Centered(MessageList.Picture(first.Sender, first.Address ?? "", 14)));
        var detailText = Ui.Text(detail, 12, color: Ui.Secondary);
        detailText.TextTrimming = TextTrimming.CharacterEllipsis;
        line.Children.Add(Centered(detailText));
        words.Children.Add(line);
        Grid.SetColumn(words, 1);
        content.Children.Add(words);

        // The answered row uses its own faint fill and hairline border, with a corner radius of
        // 14, rather than going through CardBackground.
        return new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = Ui.Brush(Ui.White(0.03)),
            BorderBrush = Ui.Brush(Ui.White(0.07)),
            BorderThickness = new Thickness(1),
            Child = content,
        };
    }
}
