/*
 * Builds the WinUI pieces that sit under and inside an AI chat answer: the row of answer actions,
 * follow-up question buttons, cards for referenced emails, a collapsible list of tool steps and a
 * shared card background. Every clickable piece is a PlainButton whose Draw callback repaints it
 * for hover and whose Click hands off to chat state through chat.Rate, Regenerate, Send or
 * OpenEmail. The two toggles, shown emails and open steps, flip an id in a per-view set, bump the
 * owning message's Version and call Sync. Labels, colours and tooltips read those sets only while
 * the element is being built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Obdevel.Onboarding;
using Obdevel.Platform.AI;
using Obdevel.Settings;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;

namespace Obdevel.Mail;

internal sealed partial class AIChatView : UserControl
{
    /// <summary>
    /// Builds the row in a fixed order: copy, then regenerate for the last answer only, thumbs up,
    /// thumbs down, an email pill when the answer cites emails, and a timing label when a duration
    /// is known.
    /// </summary>
    private FrameworkElement AnswerActions(AIChat.Message message, bool isLast)
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(-6, 0, 0, 0) };

        // Declared before it is assigned so the click lambda can capture it. The lambda runs only
        // on click, by which point copy holds the button.
        PlainButton? copy = null;
        copy = IconButton("M8,8 L8,5 C8,4.4 8.4,4 9,4 L19,4 C19.6,4 20,4.4 20,5 L20,15 C20,15.6 19.6,16 19,16 L16,16 M5,8 L15,8 C15.6,8 16,8.4 16,9 L16,19 C16,19.6 15.6,20 15,20 L5,20 C4.4,20 4,19.6 4,19 L4,9 C4,8.4 4.4,8 5,8 Z",
            "Copy", false, () =>
        {
            // Replaces each markdown link that uses the obdevel-email: scheme with its link text,
            // so the clipboard gets readable prose. For example, "see
            // [Invoice](obdevel-email:42)" becomes "see Invoice". Other links are left as they
            // are.
            var cleaned = Regex.Replace(message.Text, @"\[([^\]]+)\]\(obdevel-email:[^)]+\)", "$1");
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(cleaned);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            // The tooltip stays "Copied" until this row is rebuilt.
            ToolTipService.SetToolTip(copy, "Copied");
        });
        actions.Children.Add(copy!);

        // Only the newest answer can be regenerated.
        if (isLast)
            actions.Children.Add(IconButton("M20,12 A8,8 0 1 1 17.5,6.2 M20,4 L20,9 L15,9",
                "Write This Answer Again", false, Regenerate));

        // Passing isOn when Rating is 1 keeps the icon in the primary colour even without hover.
        actions.Children.Add(IconButton("M7,11 L7,20 L4,20 L4,11 Z M7,11 L11,3 C12.7,3 13.5,4.2 13.2,5.8 L12.6,9 L18.5,9 C19.9,9 20.9,10.3 20.5,11.6 L18.8,18.4 C18.5,19.4 17.6,20 16.6,20 L7,20",
            "Good Answer", message.Rating == 1, () => chat.Rate(message, 1)));

        // Uses the same path as the thumbs-up icon, mirrored by the transform below to point down.
        var down = IconButton("M7,11 L7,20 L4,20 L4,11 Z M7,11 L11,3 C12.7,3 13.5,4.2 13.2,5.8 L12.6,9 L18.5,9 C19.9,9 20.9,10.3 20.5,11.6 L18.8,18.4 C18.5,19.4 17.6,20 16.6,20 L7,20",
            "Bad Answer", message.Rating == -1, () => chat.Rate(message, -1));
        // Origin 0.5,0.5 flips the icon about its centre, so it stays inside its 28 by 28 box.
        down.RenderTransformOrigin = new Point(0.5, 0.5);
        down.RenderTransform = new ScaleTransform { ScaleY = -1 };
        actions.Children.Add(down);

        if (message.Emails.Count > 0)
        {
            // Negative spacing makes the avatars overlap.
            var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = -6 };
            // Dedupes by address, or by sender when the address is null, and caps the result at
            // three avatars. The count label still uses every email: five emails from two senders
            // show two avatars and "5 emails".
            foreach (var email in message.Emails.DistinctBy(e => e.Address ?? e.Sender).Take(3))
                stack.Children.Add(new Border
                {
                    Padding = new Thickness(1.5),
                    CornerRadius = new CornerRadius(12),
                    Background = Ui.Brush(MessageList.Background),
                    Child = MessageList.Picture(email.Sender, email.Address ?? "", 18)
                });
            // Primary colour marks the pill as toggled on.
            var label = Ui.Text(message.Emails.Count == 1 ? "1 email" : $"{message.Emails.Count} emails",
                12.5, null, shownEmails.Contains(message.Id) ? Ui.Primary : Ui.Secondary);
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7,
                Padding = new Thickness(6, 0, 6, 0), Height = 28 };
            content.Children.Add(Centered(stack));
            content.Children.Add(Centered(label));
            var show = new PlainButton(true) { Content = content, Margin = new Thickness(10, 0, 0, 0) };
            show.Click += (_, _) =>
            {
                // Remove returns false when the id is absent, so a single line toggles either way.
                if (!shownEmails.Remove(message.Id)) shownEmails.Add(message.Id);
                // Bumps Version so Sync treats the message as changed and the emails show or hide.
                message.Version++;
                Sync();
            };
            ToolTipService.SetToolTip(show,
                shownEmails.Contains(message.Id) ? "Hide the Emails This Answer Used" : "Show the Emails This Answer Used");
            actions.Children.Add(show);
        }

        if (message.Duration is { } time)
        {
            var text = Ui.Text("Thought for " + Time(time), 12.5, null, Ui.Tertiary);
            // The email pill already carries a left margin of 10, so the label needs less space
            // after it.
            text.Margin = new Thickness(message.Emails.Count == 0 ? 10 : 4, 0, 0, 0);
            text.VerticalAlignment = VerticalAlignment.Center;
            // Missing counts count as zero. When both are zero, the tooltip falls back to a plain
            // description.
            var read = message.InputTokens ?? 0;
            var wrote = message.OutputTokens ?? 0;
            ToolTipService.SetToolTip(text, read > 0 || wrote > 0
                ? "Read " + TokenCount(read) + " tokens, wrote " + TokenCount(wrote)
                : "How long this answer took");
            actions.Children.Add(text);
        }

        return actions;
    }

    /// <summary>
    /// Draws a stroked icon in a rounded 28 by 28 box. The box background and icon brush change
    /// with hover, and isOn pins the icon to the primary colour.
    /// </summary>
    private static PlainButton IconButton(string data, string help, bool isOn, Action action)
    {
        var box = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(7) };
        PlainButton button = null!;
        button = new PlainButton(false)
        {
            Content = box,
            Draw = (hovering, _, _) =>
            {
                box.Background = Ui.Brush(Ui.White(hovering ? 0.07 : 0));
                // Each Draw builds a new icon element rather than recolouring the old one.
                var icon = MailTopBar.Stroked(data, 13, Ui.Brush(isOn || hovering ? Ui.Primary : Ui.Secondary));
                box.Child = Centered(icon);
            }
        };
        // Paints the resting state once, so the button has content before any pointer event.
        button.Draw(false, false, true);
        button.Click += (_, _) => action();
        ToolTipService.SetToolTip(button, help);
        // Gives screen readers the same text as the tooltip, since the button shows only an icon.
        AutomationProperties.SetName(button, help);
        return button;
    }

    /// <summary>
    /// Builds a titled list of one-line buttons, one per question.
    /// </summary>
    private FrameworkElement FollowUps(List<string> questions)
    {
        var stack = new StackPanel { Spacing = 4, Margin = new Thickness(0, 2, 0, 0) };
        stack.Children.Add(Ui.Text("Follow-ups", 12.5, FontWeights.Medium, Ui.Secondary));
        var list = new StackPanel();
        for (var index = 0; index < questions.Count; index++)
        {
            // Dividers go between rows only, so n questions get n-1 lines and an empty list gets
            // none.
            if (index > 0) list.Children.Add(new Rectangle { Height = 1, Fill = Ui.Brush(Ui.White(0.06)) });
            var question = questions[index];
            var text = Ui.Text(question, 13.5, null, Ui.White(0.85));
            // Long questions are trimmed with an ellipsis, and the tooltip shows the full text.
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            text.VerticalAlignment = VerticalAlignment.Center;
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
                Padding = new Thickness(6, 0, 6, 0), Height = 34 };
            var icon = MailTopBar.Stroked("M20,5 L20,12 C20,13.1 19.1,14 18,14 L5,14 M9,10 L5,14 L9,18", 11,
                Ui.Brush(Ui.Tertiary));
            icon.Width = 14;
            content.Children.Add(Centered(icon));
            content.Children.Add(text);
            var face = new Border { CornerRadius = new CornerRadius(8), Child = content };
            var button = new PlainButton(true) { Content = face, HorizontalAlignment = HorizontalAlignment.Stretch };
            button.Draw = (hovering, _, _) =>
            {
                face.Background = Ui.Brush(Ui.White(hovering ? 0.05 : 0));
                text.Foreground = Ui.Brush(Ui.White(hovering ? 1 : 0.85));
            };
            // Captures the per-iteration local, so each button sends its own question.
            button.Click += (_, _) => Send(question, null);
            ToolTipService.SetToolTip(button, question);
            list.Children.Add(button);
        }
        stack.Children.Add(list);
        return stack;
    }

    /// <summary>
    /// Builds a three-column card: avatar, subject over detail text, and an arrow. A click opens
    /// the email by id.
    /// </summary>
    private FrameworkElement EmailCard(AIChat.EmailRef email)
    {
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(10, 7, 10, 7) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Centered(MessageList.Picture(email.Sender, email.Address ?? "", 24)));
        var text = new StackPanel { Spacing = 1 };
        // An empty subject shows a placeholder instead of a blank line.
        var subject = Ui.Text(email.Subject.Length == 0 ? "(No Subject)" : email.Subject, 12.5, FontWeights.Medium);
        subject.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(subject);
        // When Date is set, the sender is followed by a middle dot and the local date in
        // month-day-year form for the current culture. Otherwise only the sender is shown.
        var detail = Ui.Text(
            email.Date is { } date ? $"{email.Sender} · {date.LocalDateTime.ToString("MMM d, yyyy", CultureInfo.CurrentCulture)}" : email.Sender,
            11, null, Ui.Secondary);
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(detail);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var arrow = Centered(MailTopBar.Stroked("M7,17 L17,7 M9,7 L17,7 L17,15", 10, Ui.Brush(Ui.Tertiary)));
        Grid.SetColumn(arrow, 2);
        grid.Children.Add(arrow);
        var face = new Border { CornerRadius = new CornerRadius(10), Child = grid };
        var button = new PlainButton(false) { Content = face, HorizontalAlignment = HorizontalAlignment.Stretch,
            Draw = (hovering, _, _) => face.Background = Ui.Brush(Ui.White(hovering ? 0.07 : 0.045)) };
        button.Click += (_, _) => OpenEmail(email.Id);
        ToolTipService.SetToolTip(button, "Show This Email");
        return button;
    }

    /// <summary>
    /// Renders a header button for a part's tool steps and, when the part id is in openSteps, the
    /// full step list below it.
    /// </summary>
    private FrameworkElement StepsLine(AIChat.Part part, bool isLive)
    {
        var steps = part.Steps;
        var open = openSteps.Contains(part.Id);
        var stack = new StackPanel { Spacing = 6 };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        // Takes the last unfinished step. A spinner with its title shows only while the answer is
        // live. A finished or stale answer shows the summary instead, with a "!" when any step
        // failed.
        var active = steps.LastOrDefault(s => !s.IsDone);
        if (active is not null && isLive)
        {
            row.Children.Add(Centered(new ProgressRing { IsActive = true, Width = 12, Height = 12,
                Foreground = Ui.Brush(Ui.Secondary) }));
            var title = Ui.Text(active.Title, 12.5, null, Ui.Secondary);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            row.Children.Add(Centered(title));
        }
        else
        {
            if (steps.Any(s => s.Failed))
                row.Children.Add(Centered(Ui.Text("!", 12, FontWeights.Bold, Palette.Orange)));
            row.Children.Add(Centered(Ui.Text(AIChat.StepsSummary(steps), 12.5, null, Ui.Secondary)));
        }
        var chevron = MailTopBar.Stroked("M9,6 L15,12 L9,18", 8.5, Ui.Brush(Ui.Tertiary));
        chevron.RenderTransformOrigin = new Point(0.5, 0.5);
        // Points the chevron down when the steps are open.
        chevron.RenderTransform = new RotateTransform { Angle = open ? 90 : 0 };
        row.Children.Add(Centered(chevron));
        var button = new PlainButton(false) { Content = row, HorizontalAlignment = HorizontalAlignment.Left };
        button.Click += (_, _) =>
        {
            if (!openSteps.Remove(part.Id)) openSteps.Add(part.Id);
            // Finds the message that owns this part by scanning all messages. If none owns it, no
            // Version is bumped, but Sync still runs.
            var message = chat.Messages.FirstOrDefault(m => m.Parts.Contains(part));
            if (message is not null) message.Version++;
            Sync();
        };
        ToolTipService.SetToolTip(button, open ? "Hide Steps" : "Show Steps");
        stack.Children.Add(button);
        if (open)
        {
            var list = new StackPanel { Spacing = 7, Padding = new Thickness(6, 2, 0, 2),
                BorderBrush = Ui.Brush(Ui.White(0.08)), BorderThickness = new Thickness(1, 0, 0, 0) };
            foreach (var step in steps)
            {
                var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                // A failed step always shows "!". Otherwise the glyph follows the tool name, and
                // unknown tools get a plain circle.
                var glyph = Ui.Text(step.Failed ? "!" : step.Tool switch
                {
                    "search_emails" => "⌕", "list_emails" => "▤", "read_email" => "✉", "read_thread" => "☰", _ => "○"
                }, 10.5, null, step.Failed ? Palette.Orange : Ui.Tertiary);
                glyph.Width = 14;
                item.Children.Add(glyph);
                var info = new StackPanel { Spacing = 1 };
                var title = Ui.Text(step.Title, 12, null, Ui.Secondary);
                title.IsTextSelectionEnabled = true;
                info.Children.Add(title);
                if (step.Detail is not null) info.Children.Add(Ui.Text(step.Detail, 12, null, Ui.Tertiary));
                item.Children.Add(info);
                list.Children.Add(item);
            }
            stack.Children.Add(list);
        }
        return stack;
    }

    /// <summary>
    /// With a warning colour, the card keeps its RGB but uses alpha 15 of 255 (about 6%) for the
    /// fill and 77 (about 30%) for the border. Without one, it uses faint white.
    /// </summary>
    private static Border CardBackground(FrameworkElement content, Color? warning = null) => new()
    {
        Padding = new Thickness(16),
        CornerRadius = new CornerRadius(16),
        Background = Ui.Brush(warning is { } color ? Color.FromArgb(15, color.R, color.G, color.B) : Ui.White(0.045)),
        BorderBrush = Ui.Brush(warning is { } edge ? Color.FromArgb(77, edge.R, edge.G, edge.B) : Ui.White(0.09)),
        BorderThickness = new Thickness(1),
        Child = content
    };
}
