/*
 * Builds the chat cards where the assistant waits on the user: confirming an email to send or
 * schedule, answering a multiple-choice question, and sending feedback to the team. Each card
 * checks `chat.WaitingCard == part` and shows key hints only on the card currently awaited. Each
 * button hands its decision back to `chat` through `Decide`, `Edit`, `Answer`, `SetFeedback` or
 * `EditFeedback`. Once a part is settled, its card collapses to a one-line note. `SendFeedback`
 * turns a feedback part into an outbox item and moves it through Sending to Sent or Failed.
 */
using Obdevel.Compose;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Obdevel.Settings;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;

namespace Obdevel.Mail;

/// <summary>
/// The chat pane itself: what you've asked, what the assistant answered, and where the assistant is
/// waiting on you. Only the <see cref="AIChat.WaitingCard"/> shows keyboard shortcuts on its buttons.
/// </summary>
sealed partial class AIChatView : UserControl
{
    /// <summary>
    /// Each starter pairs a key, a short title and a fuller prompt wording with vector path data
    /// for its icon and a tint colour.
    /// </summary>
    static readonly Starter[] AllStarters =
    [
        new("needsReply", "What needs a reply?", "Which emails from the last few days are still waiting for a reply from me?", "M9,7 L4,12 L9,17 M4,12 L15,12 C18,12 20,14 20,17 L20,19", Palette.Blue),
        new("catchUp", "Catch me up on today", "Catch me up on what came in today: who wrote and what they want.", "M12,8 A4,4 0 1 1 11.99,8 Z M12,2 L12,4 M12,20 L12,22 M4.9,4.9 L6.3,6.3 M17.7,17.7 L19.1,19.1 M2,12 L4,12 M20,12 L22,12 M4.9,19.1 L6.3,17.7 M17.7,6.3 L19.1,4.9", Palette.Orange),
        new("urgent", "Anything urgent?", "Is there anything urgent or with a deadline in my inbox?", "M12,3 A9,9 0 1 1 11.99,3 Z M12,7.5 L12,13 M12,16.5 L12.01,16.5", Palette.Red),
        new("newsletters", "Clear out newsletters", "Find newsletters and promotions from the past week that I haven't opened, and offer to archive them.", "M5,4 L17,4 L17,20 L7,20 C5.9,20 5,19.1 5,18 Z M17,9 L20,9 L20,18 C20,19.1 19.1,20 18,20 M8,8 L14,8 M8,12 L14,12 M8,16 L12,16", Palette.Purple)
    ];
    sealed partial record Starter(string Key, string Title, string Prompt, string Icon, Color Tint);

    /// <summary>
    /// Status phrases in a mail-room voice.
    /// </summary>
    static readonly string[] Words =
    [
        "Sorting the post", "Skimming", "Steaming envelopes", "Licking stamps", "Postmarking", "Reading between the lines",
        "Untangling threads", "Rummaging", "Filing", "Sifting", "Combing the inbox", "Weighing words", "Unfolding",
        "Sealing", "Bundling", "Fetching", "Following up", "Connecting the dots", "Squinting at subjects", "Dusting off old mail",
        "Tidying", "Mulling", "Brewing a reply", "Sharpening pencils", "Checking the outbox", "Shuffling letters", "Sniffing out spam", "Decoding signatures", "Counting unreads",
        "Popping bubbles",
    ];
    /// <summary>
    /// Ten glyphs that rise to `✽` and then run back down in mirror order.
    /// </summary>
    static readonly string[] Marks = ["·", "✢", "✳", "✶", "✻", "✽", "✻", "✶", "✳", "✢"];

    /// <summary>
    /// Builds the confirmation card while the send is Pending, and a compact status row for every
    /// other state.
    /// </summary>
    FrameworkElement SendCard(AIChat.Part part)
    {
        var sending = part.Sending!;
        // A reply is titled from the original's subject, as in `Reply to “Lunch?”`; otherwise the
        // draft's own subject is used, with `(No Subject)` standing in when it is empty.
        var what = sending.ReplyTo is { } to ? "Reply to “" + (to.Subject.Length == 0 ? "(No Subject)" : to.Subject) + "”" : sending.Subject.Length == 0 ? "(No Subject)" : sending.Subject;
        // With one file this yields `" with 1 file"`, with three `" with 3 files"`, and with no or
        // empty attachments an empty string.
        var attached = sending.Attachments is { Count: > 0 } shared ? " with " + shared.Count + " file" + (shared.Count == 1 ? "" : "s") : "";
        if (sending.State is not AIChat.SendingState.Pending)
        {
            var (mark, tone, line) = sending.State switch
            {
                AIChat.SendingState.Sent => ("➤", Palette.Green, "Sent “" + what + "” to " + sending.To + attached),
                AIChat.SendingState.Scheduled => ("◷", Palette.Orange, "Scheduled “" + what + "” for " + sending.SendAt?.LocalDateTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture) + attached),
                AIChat.SendingState.Failed => ("⚠", Ui.Red, "Couldn't send “" + what + "”. " + sending.Outcome),
                AIChat.SendingState.Opened => ("✎", Ui.Accent, "Opened “" + what + "” in Compose to change it"),
                AIChat.SendingState.Sending => ("…", Ui.Secondary, "Sending “" + what + "”…"),
                _ => ("⊗", Ui.Secondary, "Not sent: “" + what + "”"),
            };
            var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            statusRow.Children.Add(Ui.Text(mark, 13, null, tone));
            var rest = Ui.Text(line, 13, null, sending.State is AIChat.SendingState.Cancelled ? Ui.Secondary : Ui.Primary);
            rest.TextWrapping = TextWrapping.Wrap;
            rest.MaxLines = 2;
            statusRow.Children.Add(rest);
            return statusRow;
        }

        var content = new StackPanel();
        // The clock icon and "Schedule" wording appear whenever `SendAt` is set; otherwise the
        // card uses the send icon.
        var icon = ObdevelIcons.View(sending.SendAt is null ? ObdevelIcon.Send : ObdevelIcon.Clock, 18, Ui.Brush(Ui.Accent));
        content.Children.Add(CardTitle(icon, sending.SendAt is null ? "Send this email?" : "Schedule this email?", what));

        var addresses = new StackPanel { Spacing = 6, Margin = new Thickness(0, 12, 0, 0) };
        addresses.Children.Add(AddressRow("From", PersonChip(sending.From, sending.From)));
        addresses.Children.Add(AddressRow("To", People(sending.To)));
        if (sending.Cc.Length > 0) addresses.Children.Add(AddressRow("Cc", People(sending.Cc)));
        // The send time is formatted with "g", the current culture's short date and time, and
        // shown as a chip with no address.
        if (sending.SendAt is { } on) addresses.Children.Add(AddressRow("When", PersonChip(on.LocalDateTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture), "")));
        content.Children.Add(addresses);
        content.Children.Add(BodyBox(sending.Body));
        if (sending.Attachments is { Count: > 0 } carried) content.Children.Add(FilesRow(carried));

        var waiting = chat.WaitingCard == part;
        // Worked through: with no `SendAt` and an `UndoDelay` of 5, it reads "You can undo it for
        // a few seconds after". With `SendAt` set, it reads "Waits in the Outbox until then". With
        // no `SendAt` and no positive delay, it reads "It goes as soon as you send it".
        var notice = Outbox.UndoDelay is > 0 || sending.SendAt is not null ? sending.SendAt is null ? "You can undo it for a few seconds after" : "Waits in the Outbox until then" : "It goes as soon as you send it";
        // Cancel and Send both go through `Decide` with false or true, and Edit hands the part to
        // `Compose` through `chat.Edit`.
        content.Children.Add(CardFooter(CardNote(notice, "↶"),
            Capsule("Cancel", MailTopBar.Stroked("M7,7 L17,17 M17,7 L7,17", 10, Ui.Brush(Ui.Primary)), prominent: false, tint: Ui.Accent, action: () => chat.Decide(part.Id, false), key: waiting ? "Esc" : null),
            Capsule("Edit in Compose", MailTopBar.Stroked("M4,20 L8,19 L19,8 L16,5 L5,16 Z", 14, Ui.Brush(Ui.Primary)), prominent: false, tint: Ui.Accent, action: () => chat.Edit(part.Id)),
            Capsule(sending.SendAt is null ? "Send" : "Schedule", ObdevelIcons.View(sending.SendAt is null ? ObdevelIcon.Send : ObdevelIcon.Clock, 14, Ui.Brush(Microsoft.UI.Colors.White)), prominent: true, tint: Ui.Accent,
                    action: () => chat.Decide(part.Id, true), key: waiting ? "Ctrl ↵" : null)));
        return CardBackground(content);
    }

    FrameworkElement QuestionCard(AIChat.Part part)
    {
        var question = part.Question!;
        // An answered question shrinks to its text plus the chosen answer; a null answer means it
        // was skipped.
        if (question.IsAnswered)
        {
            var line = new StackPanel { Spacing = 3 };
            var said = Ui.Text(question.Text, 12.5, null, Ui.Secondary);
            said.TextWrapping = TextWrapping.Wrap;
            line.Children.Add(said);
            line.Children.Add(Ui.Text(question.Answer ?? "Skipped", 13, Microsoft.UI.Text.FontWeights.Medium, question.Answer is null ? Ui.Secondary : Ui.Primary));
            return new Border { Padding = new Thickness(12, 10, 12, 10), CornerRadius = new CornerRadius(14), Background = Ui.Brush(Ui.White(0.03)), BorderBrush = Ui.Brush(Ui.White(0.07)), BorderThickness = new Thickness(1), Child = line };
        }

        var waiting = chat.WaitingCard == part;
        var content = new StackPanel();
        var title = Ui.Text(question.Text, 14.5, Microsoft.UI.Text.FontWeights.SemiBold);
        title.TextWrapping = TextWrapping.Wrap;
        title.Margin = new Thickness(0, 0, 0, 8);
        content.Children.Add(title);

        // Each one announces itself with a number, so pressing 1 answers it the same way clicking it does.
        for (var i = 0; i < question.Choices.Count; i++)
        {
            var choice = question.Choices[i];
            // Labels are 1-based, so the first choice shows "1".
            var number = Ui.Text(i + 1 + "", 11, Microsoft.UI.Text.FontWeights.SemiBold, Ui.Secondary);
            // Quiet until you're looking at which one is which, so the choices read as the answer
            // rather than as a row of buttons competing with the Answer below.
            var numberBox = new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(6), Child = Centered(number), Opacity = waiting && i < 9 ? 1 : 0.6 };
            var text = Ui.Text(choice, 13.5);
            text.TextWrapping = TextWrapping.Wrap;
            text.VerticalAlignment = VerticalAlignment.Center;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Padding = new Thickness(8, 6, 8, 6) };
            row.Children.Add(numberBox);
            row.Children.Add(text);
            // The negative side margin lets the hover fill reach 8 past the column, which the
            // row's 8 padding offsets, so the number lines up with the title.
            var face = new Border { CornerRadius = new CornerRadius(9), Child = row, Margin = new Thickness(-8, 0, -8, 0) };
            var option = new PlainButton(animated: true) { Content = face, HorizontalAlignment = HorizontalAlignment.Stretch };
            // Repaints on hover; the other two callback arguments are ignored.
            option.Draw = (hovering, _, _) =>
            {
                face.Background = Ui.Brush(Ui.White(hovering ? 0.06 : 0));
                numberBox.Background = Ui.Brush(hovering ? Ui.Accent : Ui.White(0.07));
                number.Foreground = Ui.Brush(hovering ? Ui.OnColor() : Ui.Secondary);
                numberBox.Opacity = hovering || waiting ? 1 : 0.6;
            };
            // `choice` is declared inside the loop, so each button answers with its own text.
            option.Click += (_, _) => chat.Answer(part.Id, choice);
            if (waiting && i < 9) ToolTipService.SetToolTip(option, "Press " + (i + 1) + " to answer with this");
            content.Children.Add(option);
        }

        // Skip answers with null, which the answered view shows as "Skipped".
        var footer = CardFooter(CardNote("Or type your own answer below", "⌨"),
            Capsule("Skip", MailTopBar.Stroked("M7,7 L17,17 M17,7 L7,17", 10, Ui.Brush(Ui.Primary)), prominent: false, tint: Ui.Accent, action: () => chat.Answer(part.Id, null), key: waiting ? "Esc" : null));
        footer.Margin = new Thickness(0, 12, 0, 0);
        content.Children.Add(footer);
        return CardBackground(content);
    }

    /// <summary>Like <see cref="SendCard"/>, for feedback instead: an editable card while it waits, and
    /// a plain note of what happened to it afterwards.</summary>
    FrameworkElement FeedbackCard(AIChat.Part part)
    {
        var feedback = part.Feedback!;
        // The noun fills the card's sentences and the tint colours its buttons.
        var (what, tone) = feedback.Kind switch
        {
            AIChat.FeedbackKind.Bug => ("bug report", Ui.Red),
            AIChat.FeedbackKind.Feature => ("feature idea", Palette.Purple),
            AIChat.FeedbackKind.Help => ("question", Ui.Accent),
            _ => ("feedback", Palette.Orange),
        };

        // Sent and Cancelled collapse to a single wrapped line; Pending, Sending and Failed keep
        // the full editable card.
        if (feedback.State is AIChat.FeedbackState.Sent or AIChat.FeedbackState.Cancelled)
        {
            var kept = feedback.State is AIChat.FeedbackState.Sent
                ? "Sent your " + what + " to the Obdevel team from " + feedback.From + ". Their answer comes to that address."
                : "Not sent: your " + what + ".";
            var done = Ui.Text((feedback.State is AIChat.FeedbackState.Sent ? "✓ " : "⊗ ") + kept, 13, null, feedback.State is AIChat.FeedbackState.Sent ? Ui.Primary : Ui.Secondary);
            done.TextWrapping = TextWrapping.Wrap;
            return done;
        }

        // The first account is shown as sender; with no accounts the From row is left out.
        var from = AccountStore.Shared.Accounts.FirstOrDefault();
        var content = new StackPanel();
        content.Children.Add(Ui.Text("Send this " + what + " to the Obdevel team?", 14.5, Microsoft.UI.Text.FontWeights.SemiBold));

        var addresses = new StackPanel { Spacing = 6, Margin = new Thickness(0, 12, 0, 0) };
        if (from is not null) addresses.Children.Add(AddressRow("From", PersonChip(from.Email, from.Email)));
        addresses.Children.Add(AddressRow("To", PersonChip("Obdevel team", "support@feedback.example")));
        content.Children.Add(addresses);

        // Disabled while Sending, so the text cannot change under a delivery in flight.
        var words = new TextBox { Text = feedback.Text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, IsEnabled = feedback.State != AIChat.FeedbackState.Sending };
        Ui.Plain(words);
        words.Margin = new Thickness(0, 12, 0, 12);
        // Edits reach `chat` on focus loss. The Send action also pushes the box's text first, so a
        // send made while the box still has focus carries the latest wording.
        words.LostFocus += (_, _) => chat.EditFeedback(part.Id, words.Text);
        content.Children.Add(words);

        if (feedback.Attachments is { Count: > 0 } carried) content.Children.Add(FilesRow(carried));

        // A failure keeps the card editable and shows the error, so Send can be pressed again.
        if (feedback.State is AIChat.FeedbackState.Failed)
        {
            var failed = Ui.Text("⚠ It couldn't be sent. " + feedback.Failure, 12, null, Ui.Secondary);
            failed.TextWrapping = TextWrapping.Wrap;
            content.Children.Add(failed);
        }

        var waiting = chat.WaitingCard == part;
        content.Children.Add(CardFooter(
            CardNote("Sent from your own account", "ⓘ"),
            Capsule("Cancel", MailTopBar.Stroked("M7,7 L17,17 M17,7 L7,17", 10, Ui.Brush(Ui.Primary)), prominent: false, tint: tone, action: () => chat.SetFeedback(part.Id, AIChat.FeedbackState.Cancelled), key: waiting ? "Esc" : null),
            Capsule(feedback.State is AIChat.FeedbackState.Sending ? "Sending…" : "Send", ObdevelIcons.View(ObdevelIcon.Send, 14, Ui.Brush(Microsoft.UI.Colors.White)), prominent: true, tint: tone,
                    action: () => { chat.EditFeedback(part.Id, words.Text); _ = SendFeedback(part); }, key: waiting ? "↵" : null)));
        return CardBackground(content);
    }

    /// <summary>
    /// Sets the part to Sending before awaiting delivery, and ends in Sent or Failed.
    /// </summary>
    async Task SendFeedback(AIChat.Part part)
    {
        var feedback = part.Feedback!;
        // Returns without changing state if a send is already running or no account exists.
        // Because of this, a second press cannot queue a duplicate.
        if (feedback.State is AIChat.FeedbackState.Sending || AccountStore.Shared.Accounts.FirstOrDefault() is not { } account) return;
        chat.SetFeedback(part.Id, AIChat.FeedbackState.Sending);

        // If the version is null, the `?.` parts become empty strings in the footer.
        var version = typeof(App).Assembly.GetName().Version;
        var what = feedback.Kind switch { AIChat.FeedbackKind.Bug => "Bug report", AIChat.FeedbackKind.Feature => "Feature idea", AIChat.FeedbackKind.Help => "Question", _ => "Feedback" };
        // Build is clamped at zero because an assembly version without a build part reports it as
        // -1. For version 2.4.17 on Windows 10.0.22631 the footer line reads "Obdevel.email
        // 2.4.17 on Windows 10.0.22631".
        var plainText = feedback.Text + "\n\n—\nObdevel.email " + version?.Major + "." + version?.Minor + "." + Math.Max(0, version?.Build ?? 0) + " on Windows " + Environment.OSVersion.Version;
        // The message is built only for its generated `MessageId` and `From`; the sender's display
        // name is empty.
        var message = new OutgoingMessage(new MailAddress("", account.Email));
        // `SendAt` is now, so the item is due at once. Each plain-text line becomes an
        // HTML-encoded div, and blank lines become `<br>`: "Hi\n\nBye" gives
        // `<div>Hi</div><div><br></div><div>Bye</div>`. Null attachments become an empty list.
        var outbox = new OutboxItem
        {
            AccountId = account.Id,
            SendAt = DateTimeOffset.Now,
            MessageId = message.MessageId,
            From = message.From,
            To = [new MailAddress("Obdevel.email", "support@feedback.example")],
            Subject = what,
            PlainText = plainText,
            Html = RichText.Page(string.Concat(plainText.Split('\n').Select(l => "<div>" + (l.Length == 0 ? "<br>" : System.Net.WebUtility.HtmlEncode(l)) + "</div>"))),
            Attachments = feedback.Attachments ?? [],
        };
        // On success the account address is stored, so the Sent note can name it. Any exception
        // marks the part Failed with its message, which the card then shows.
        try
        {
            await Outbox.Deliver(outbox);
            chat.SetFeedback(part.Id, AIChat.FeedbackState.Sent, account.Email);
        }
        catch (Exception error) { chat.SetFeedback(part.Id, AIChat.FeedbackState.Failed, failure: error.Message); }
    }
}
