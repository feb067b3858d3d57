using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obdevel.Compose;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.UI.Text;

namespace Obdevel.Mail;

sealed partial class AIChatView : UserControl
{
    // =============================================================================================
    // Draft parts (AIChatView+Draft.swift)
    // =============================================================================================

    /// Buttons laid out in the card's right column beside a note on the left (the macOS ChatView+Draft's
    /// FooterRow).
    static FrameworkElement CardFooter(FrameworkElement note, params FrameworkElement[] buttons)
    {
        Grid grid = new() { ColumnSpacing = 8, Margin = new(0, 16, 0, 0) };
        // The note takes the star column and trims, while the buttons keep their natural width in
        // the auto column.
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        note.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(note);

        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (FrameworkElement button in buttons)
            actions.Children.Add(button);
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);
        return grid;
    }

    static FrameworkElement CardNote(string text, string symbol)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        panel.Children.Add(Centered(Onboarding.Ui.Text(symbol, 12, color: Onboarding.Ui.Secondary)));
        TextBlock note = Onboarding.Ui.Text(text, 12, color: Onboarding.Ui.Secondary);
        // Trimming keeps a long note on one line so it can't push the buttons.
        note.TextTrimming = TextTrimming.CharacterEllipsis;
        panel.Children.Add(Centered(note));
        return panel;
    }

    /// A button in the font macOS's draft-card footer uses (AIChatView+Draft.swift's Capsule).
    /// <paramref name="prominent"/> is the filled tinted button: white type, a fill which lifts on hover.
    static PlainButton Capsule(string title, FrameworkElement? icon, bool prominent, Windows.UI.Color tint, Action action, string? key = null)
    {
        StackPanel content = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (icon is not null) content.Children.Add(Centered(icon));
        content.Children.Add(Centered(Onboarding.Ui.Text(title, 13, FontWeights.Medium,
            prominent ? Microsoft.UI.Colors.White : Onboarding.Ui.Primary)));
        if (key is not null)
            content.Children.Add(Centered(Onboarding.Ui.Text(key, 10, FontWeights.SemiBold,
                prominent ? Onboarding.Ui.OnColor(0.7) : Onboarding.Ui.Secondary)));
        Border face = new()
        {
            Height = 30,
            Padding = new(14, 0, 14, 0),
            CornerRadius = new(15),
            Child = content,
        };
        PlainButton button = new(false)
        {
            Content = face,
            Draw = (hovering, pressed, enabled) =>
            {
                if (prominent)
                {
                    face.Background = Onboarding.Ui.Brush(Windows.UI.Color.FromArgb(
                        (byte)(pressed ? 204 : hovering ? 235 : 255), tint.R, tint.G, tint.B));
                    face.BorderThickness = new(0);
                }
                else
                {
                    // macOS's filled graphite capsule: a soft wash that deepens on hover, nothing else.
                    face.Background = Onboarding.Ui.Brush(Onboarding.Ui.White(pressed ? 0.1 : hovering ? 0.06 : 0));
                    face.BorderBrush = Onboarding.Ui.Brush(Onboarding.Ui.White(0.18));
                    face.BorderThickness = new(1);
                }
                // A disabled button dims to 45% rather than changing its colours.
                face.Opacity = enabled ? 1 : 0.45;
            },
        };
        button.Click += (_, _) => action();
        AutomationProperties.SetName(button, title);
        return button;
    }

    // =============================================================================================
    // Compose/form rows (AIChatView+Draft.swift)
    // =============================================================================================

    static FrameworkElement AddressRow(string label, FrameworkElement content)
    {
        // The label's height is the field's own (26) and it hugs the top, so a wrapping field's second
        // line lines up with its own text instead of dropping below it.
        Grid row = new() { ColumnSpacing = 8 };
        // A fixed 50-wide label column keeps every row's field starting at the same x.
        row.ColumnDefinitions.Add(new() { Width = new(50) });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        TextBlock title = Onboarding.Ui.Text(label, 12.5, color: Onboarding.Ui.Secondary);
        title.Height = 26;
        title.Padding = new(0, 5, 0, 0);
        row.Children.Add(title);
        Grid.SetColumn(content, 1);
        row.Children.Add(content);
        return row;
    }

    /// A recipient chip — avatar from the message list's own palette and, when the name is real, the
    /// address beside it (the macOS ChatView+Draft.swift Person).
    static FrameworkElement PersonChip(string name, string email)
    {
        StackPanel content = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(Centered(MessageList.Picture(name, email, 16)));
        content.Children.Add(Centered(Onboarding.Ui.Text(name, 12.5, FontWeights.Medium)));
        // The address appears only when it adds something: not empty, and not the same as the
        // shown name, ignoring case.
        if (email.Length > 0 && !string.Equals(email, name, StringComparison.OrdinalIgnoreCase))
        {
            TextBlock address = Onboarding.Ui.Text(email, 12.5, color: Onboarding.Ui.Secondary);
            address.TextTrimming = TextTrimming.CharacterEllipsis;
            address.MaxWidth = 200;
            content.Children.Add(Centered(address));
        }
        return new Border
        {
            Height = 26,
            Padding = new(5, 0, 9, 0),
            CornerRadius = new(13),
            Background = Onboarding.Ui.Brush(Onboarding.Ui.White(0.07)),
            BorderBrush = Onboarding.Ui.Brush(Onboarding.Ui.White(0.06)),
            BorderThickness = new(1),
            Child = content,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    /// Parsed people as chips — the model writes "Name <a@b>, c@d"; this shows them as chips, not raw.
    static FrameworkElement People(string list)
    {
        WrapPanel panel = new() { Spacing = 6 };
        foreach (MailAddress address in AddressBook.Parse(list))
            panel.Children.Add(PersonChip(string.IsNullOrWhiteSpace(address.Name) ? address.Email
                : address.Name, address.Email));
        return panel;
    }

    /// The files a draft's attached, in the same row shape its text rows wear — label beside a fill — so
    /// it lines up with the other rows instead of standing off to the left.
    static FrameworkElement FilesRow(List<OutgoingAttachment> files)
    {
        StackPanel chips = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (OutgoingAttachment file in files)
            chips.Children.Add(FileChip(file, null));
        // One row tall, side-scrollable — more files than fit (a drop can bring many) don't push the card
        // taller.
        ScrollViewer strip = new()
        {
            Content = chips,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Auto,
            VerticalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled,
        };
        // The label is singular for exactly one file and plural otherwise.
        FrameworkElement row = AddressRow(files.Count == 1 ? "File" : "Files", strip);
        row.Margin = new(0, 10, 0, 0);
        return row;
    }

    static FrameworkElement BodyBox(string text)
    {
        // macOS: NSTextView in a slightly darker rounded box.
        TextBlock body = Onboarding.Ui.Text(text, 13.5);
        body.TextWrapping = TextWrapping.Wrap;
        body.IsTextSelectionEnabled = true;
        // Loose enough for the line itself to stand off the next (macOS's NSTextView at 13.5pt).
        body.LineHeight = 19.375;
        body.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        return new Border
        {
            Margin = new(0, 10, 0, 0),
            Padding = new(12),
            CornerRadius = new(10),
            Background = Onboarding.Ui.Brush(Windows.UI.Color.FromArgb(153, MessageList.Background.R, MessageList.Background.G, MessageList.Background.B)),
            Child = new ScrollViewer { Content = body, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
    }

    /// The card's title row (the macOS ChatView+Cards.swift's CardTitle): an icon plus the headline, a
    /// second line under it that trims to one.
    static FrameworkElement CardTitle(FrameworkElement icon, string title, string? subtitle)
    {
        Grid header = new() { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        header.Children.Add(Centered(icon));

        StackPanel text = new() { Spacing = 1 };
        TextBlock heading = Onboarding.Ui.Text(title, 14.5, FontWeights.SemiBold);
        heading.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(heading);
        if (subtitle is not null)
        {
            TextBlock detail = Onboarding.Ui.Text(subtitle, 12, color: Onboarding.Ui.Secondary);
            detail.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Children.Add(detail);
        }
        Grid.SetColumn(text, 1);
        header.Children.Add(text);
        return header;
    }

    FrameworkElement DraftCard(AIChat.Part part)
    {
        // A part shown as a draft card must carry a Draft. The null-forgiving operator throws
        // later if it doesn't.
        AIChat.Draft draft = part.Draft!;
        StackPanel stack = new();
        // Headline: a reply reads Reply to “Subject” (Reply All to … when replying to all) and
        // uses "(No Subject)" for an empty subject. A new email with no subject reads "New Email".
        string? replyTo = draft.ReplyTo is { } reply
            ? ((draft.ReplyAll ? "Reply All to " : "Reply to ") + "“" + (reply.Subject.Length == 0 ? "(No Subject)" : reply.Subject) + "”")
            : draft.Subject.Length == 0 ? "New Email"
            : draft.Subject;
        // A reply addresses the original sender. A new draft with an empty To gives null, which
        // leaves the title without a second line.
        string? toLine = draft.ReplyTo is { } r ? "To " + r.Sender
            : draft.To.Length == 0 ? null : "To " + draft.To;
        stack.Children.Add(CardTitle(ObdevelIcons.View(draft.ReplyTo is null ? ObdevelIcon.Compose : ObdevelIcon.Reply, 15, Onboarding.Ui.Brush(Onboarding.Ui.Accent), ObdevelIconBadge.None, null, 1.5),
            replyTo, toLine));
        stack.Children.Add(BodyBox(draft.Body));
        if (draft.Attachments is { Count: > 0 } attached)
            stack.Children.Add(FilesRow(attached));
        // The block stays collapsed and empty until OpenDraft puts a problem in it.
        TextBlock problem = Onboarding.Ui.Text("", 12, color: Onboarding.Ui.Secondary);
        problem.TextWrapping = TextWrapping.Wrap;
        problem.Visibility = Visibility.Collapsed;
        problem.Margin = new(0, 12, 0, 0);
        stack.Children.Add(problem);

        // The footer: the note says where the button goes, and the button is named for that — the draft
        // creates nothing on its own. Open in Compose becomes Open Again once it's there, in the same place.
        PlainButton? copy = null;
        // copy is declared first so the click handler can refer to the button itself. It's
        // assigned before any click can fire.
        copy = Capsule("Copy", null, prominent: false, Onboarding.Ui.Accent, () =>
        {
            Windows.ApplicationModel.DataTransfer.DataPackage package = new();
            package.SetText(draft.Body);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            // The tooltip only changes after a copy, so hovering then confirms it.
            ToolTipService.SetToolTip(copy!, "Copied");
        });
        PlainButton open = Capsule(draft.IsOpened ? "Open Again" : "Open in Compose",
            // A pencil, stroked white for the filled button.
            MailTopBar.Stroked("M4,20 L8,19 L19,8 L16,5 L5,16 Z", 14,
                Onboarding.Ui.Brush(Microsoft.UI.Colors.White)), prominent: true, Onboarding.Ui.Accent, () => _ = OpenDraft(part, problem));
        stack.Children.Add(CardFooter(
            CardNote(draft.IsOpened ? "Opened in Compose" : "Nothing is sent until you send it",
                draft.IsOpened ? "✓" : "ⓘ"), copy, open));
        return CardBackground(stack);
    }

    /// Opens the draft in Compose as an outbox item scheduled at DateTimeOffset.MaxValue, so it stays
    /// unsent and editable until the user sends it, then marks the draft as opened.
    async Task OpenDraft(AIChat.Part part, TextBlock problem)
    {
        AIChat.Draft draft = part.Draft!;

        // A reply is the toolbox's plan — the same path the model's own send call takes — a new draft is
        // assembled here from the draft's fields.
        MailToolbox tools = new(AccountStore.Shared.Accounts);
        OutboxItem item;
        try
        {
            // A reply is planned through PlanSend with string arguments, so reply_all must be the
            // text "true" or "false".
            item = draft.ReplyTo is not null
                ? (await tools.PlanSend(new Dictionary<string, string>
                {
                    ["body"] = draft.Body,
                    ["reply_to_id"] = draft.ReplyTo.Id,
                    ["reply_all"] = draft.ReplyAll ? "true" : "false",
                })).Item
                : new OutboxItem
                {
                    AccountId = AccountStore.Shared.Accounts.FirstOrDefault()?.Id ?? Guid.Empty,
                    MessageId = new OutgoingMessage(new MailAddress("", AccountStore.Shared.Accounts.FirstOrDefault()?.Email ?? "obdevel.email")).MessageId,
                    To = AddressBook.Parse(draft.To), Cc = AddressBook.Parse(draft.Cc),
                    Subject = draft.Subject, WrittenRtf = MailToolbox.Rtf(draft.Body),
                };
        }
        catch (Exception error)
        {
            // On a reply, a ToolException means the answered email can't be found, so it gets a
            // plain sentence. Any other failure shows its own message. Both overwrite the same
            // block, so a second failure replaces the first.
            problem.Text = "⚠ " + (draft.ReplyTo is not null && error is MailToolbox.ToolException
                ? "The email this answers isn't in Obdevel any more." : error.Message);
            problem.Visibility = Visibility.Visible;
            // Returning here skips MarkOpened, so a failed open leaves the card reading "Open in
            // Compose".
            return;
        }

        // The draft's files travel along after the item's own.
        if (draft.Attachments is { Count: > 0 } attachments)
            item = item with { Attachments = item.Attachments.Concat(attachments).ToList() };
        // SendAt is set last, on the final copy, so it overrides whatever the planned item
        // carried. DateTimeOffset.MaxValue keeps the item unsent in Compose until the user sends
        // it.
        ComposeWindow.Show(new ComposeRequest.FromOutbox(item with { SendAt = DateTimeOffset.MaxValue }));
        // This runs only after Compose has been shown, so the draft is marked opened only when an
        // item reached the window.
        chat.MarkOpened(part.Id);
    }
}
