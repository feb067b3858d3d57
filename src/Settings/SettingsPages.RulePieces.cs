/*
 * Builds the small WinUI pieces of the rules settings pages: caution notices, one-line icon
 * actions, a pill button and a mini switch, cards for a written rule and for one rule run, and the
 * icons for rule action kinds. Each helper builds and returns a new element tree, and behavior
 * arrives through delegates the caller passes in (action, redraw, changed) rather than through
 * state the class keeps. ActivityRow keeps no expansion state of its own: it reads and toggles a
 * caller-owned set of entry ids and then asks the caller to redraw, so a row stays open only
 * because that set outlives the row. WrittenRuleCard and ActivityRow reuse Captioned, Issue and
 * AddLineWith for their detail lines.
 */
using CoreControls = Microsoft.UI.Xaml.Controls;
using CoreShapes = Microsoft.UI.Xaml.Shapes;
using CoreXaml = Microsoft.UI.Xaml;
using Microsoft.UI.Text;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI;
using Border = Microsoft.UI.Xaml.Controls.Border;
using ColorHelper = Microsoft.UI.ColorHelper;

namespace Obdevel.Settings;

internal static partial class SettingsPages
{
    // A caution as a small inline notice: a colored dot and quiet text.
    private static CoreXaml.FrameworkElement Issue(string text, double size)
    {
        // A horizontal row puts the dot to the left of the text, with 6 between them.
        var row = new CoreControls.StackPanel
        {
            Orientation = CoreControls.Orientation.Horizontal,
            Spacing = 6,
        };
        // The dot is always 8 by 8; the size argument changes only the text, so the dot stays the
        // same at 11.5 or any other size. Centering lines it up with the middle of the text beside
        // it.
        var dot = new CoreShapes.Ellipse { Width = 8, Height = 8 };
        dot.Fill = Ui.Brush(AttentionColor);
        dot.VerticalAlignment = CoreXaml.VerticalAlignment.Center;
        row.Children.Add(dot);
        var words = Ui.Text(text, size, color: AttentionColor);
        words.TextWrapping = CoreXaml.TextWrapping.Wrap;
        row.Children.Add(words);
        return row;
    }

    // A quiet one-line action with an icon in front. The icon is an SVG-path
    // string, the kind MailTopBar.Stroked takes.
    private static CoreXaml.FrameworkElement AddLineWith(string title, string icon, Action action)
    {
        // The icon is drawn at 12 whatever the title, tinted with the accent color like the words.
        const double iconSize = 12;
        var plus = MailTopBar.Stroked(icon, iconSize, Ui.Brush(Ui.Accent));
        plus.VerticalAlignment = CoreXaml.VerticalAlignment.Center;
        var words = Ui.Text(title, 13, color: Ui.Accent);
        words.VerticalAlignment = CoreXaml.VerticalAlignment.Center;
        var stack = new CoreControls.StackPanel
        {
            Orientation = CoreControls.Orientation.Horizontal,
            Spacing = 6,
            Children = { plus, words },
        };
        // Left alignment sizes the button to its icon and title, so an empty stretch of the row
        // beside it is not clickable.
        var line = new PlainButton(animated: true)
        {
            Content = stack,
            HorizontalAlignment = CoreXaml.HorizontalAlignment.Left,
        };
        // Sender and event arguments are dropped; the action runs with nothing passed to it.
        line.Click += (_, _) => action();
        return line;
    }

    // The plain-English starter rules: each names a common job and says what
    // it still needs before it is finished.
    private static RuleStarter[] RuleStarters() =>
    [
        new RuleStarter("Newsletters to a folder", "Pick the folder",
            RuleActionKind.MoveTo, () => MakeRule("Newsletters", RuleMatch.All, [new() { Field = RuleField.MailingList, Comparison = RuleComparison.Is }],
                [new(RuleActionKind.MoveTo), new(RuleActionKind.MarkRead)])),
        new RuleStarter("Star a VIP", "Type who it is",
            RuleActionKind.Star, () => MakeRule("VIP", RuleMatch.All, [new() { Field = RuleField.From, Comparison = RuleComparison.Is }],
                [new(RuleActionKind.Star), new(RuleActionKind.AlwaysNotify)])),
        new RuleStarter("Label receipts", "Ready to use",
            RuleActionKind.AddLabel, () => MakeRule("Receipts", RuleMatch.Any,
            [
                new RuleCondition { Field = RuleField.Category, Comparison = RuleComparison.Is, Value = "receipts" },
                new RuleCondition { Field = RuleField.Subject, Comparison = RuleComparison.Contains, Value = "receipt" },
            ],
            [new(RuleActionKind.AddLabel) { LabelKey = MailLabels.CategoryKey("receipts") }])),
        new RuleStarter("Forward invoices", "Type your accountant's address",
            RuleActionKind.Forward, () => MakeRule("Invoices to my accountant", RuleMatch.All,
            [
                new RuleCondition { Field = RuleField.Subject, Comparison = RuleComparison.Contains, Value = "invoice" },
                new RuleCondition { Field = RuleField.HasAttachments, Comparison = RuleComparison.Is },
            ],
            [new(RuleActionKind.Forward)])),
        new RuleStarter("Silence promotions", "Ready to use",
            RuleActionKind.Mute, () => MakeRule("Quiet promotions", RuleMatch.All, [new RuleCondition
            {
                // With a single condition, matching All or Any gives the same result, so this
                // starter picks promotions by category value alone and only mutes them.
                Field = RuleField.Category,
                Comparison = RuleComparison.Is,
                Value = "promotions",
            }], [new(RuleActionKind.Mute)])),
        new RuleStarter("A company to a folder", "Type its domain, pick the folder", null,
            () => MakeRule("Company mail", RuleMatch.All, [new() { Field = RuleField.From, Comparison = RuleComparison.EndsWith }],
                [new(RuleActionKind.MoveTo)])),
    ];

    // A written rule shown for checking: its title, the sentence it reads as,
    // how much of the Inbox it matches now, the labels it makes and any issues.
    private static CoreXaml.FrameworkElement WrittenRuleCard(WrittenRule written, RuleWritingContext context)
    {
        // The title, sentence, match line, label line and issues stack top to bottom with 6
        // between them, inside the rounded border built at the end.
        var stack = new CoreControls.StackPanel { Spacing = 6, Padding = new CoreXaml.Thickness(12) };
        stack.Children.Add(Ui.Text(written.Rule.Title, 13, FontWeights.Bold));
        // The sentence depends on the context as well as the rule, so the same rule can read
        // differently in another context.
        var words = Ui.Text(RuleWriter.Sentence(written, context), 13);
        words.TextWrapping = CoreXaml.TextWrapping.Wrap;
        stack.Children.Add(words);
        // A rule without usable conditions gets no match line at all, rather than a count.
        if (written.Rule.UsableConditions.Count > 0)
        {
            // The count is taken against the Inbox each time the card is built, so it reflects the
            // Inbox as it is at that moment.
            var matches = RuleEngine.InboxMatchCount(written.Rule);
            // Exactly 1 gives the singular wording and any other count the plural, so 0 reads
            // "Matches 0 emails in your Inbox now". An AI rule hedges the same number with "Could"
            // and "if the AI says so".
            var likely = written.Rule.UsesAI
                ? (matches == 1 ? "Could match 1 email in your Inbox now, if the AI says so" : $"Could match {matches} emails in your Inbox now, if the AI says so")
                : (matches == 1 ? "Matches 1 email in your Inbox now" : $"Matches {matches} emails in your Inbox now");
            // For an AI rule the sparkles path is passed as the stroke, which Captioned draws
            // instead of the Inbox icon; otherwise null falls back to the Inbox icon.
            stack.Children.Add(Captioned(written.Rule.UsesAI ? SparklesIcon : null, ObdevelIcon.Inbox, likely));
        }
        // Only the dictionary's values are shown, sorted by name: values Work and Bills read
        // "Makes the label Bills, Work".
        if (written.NewLabels.Count > 0)
            stack.Children.Add(Captioned(null, ObdevelIcon.Tag,
                "Makes the label " + string.Join(", ", written.NewLabels.Values.OrderBy(n => n))));
        // Each issue gets its own caution row at 11.5, in the order the written rule lists them.
        foreach (var issue in written.Issues)
            stack.Children.Add(Issue(issue, 11.5));
        // A 10 radius and a 5 percent white fill make the card face, the same as the activity rows
        // use.
        return new Border
        {
            CornerRadius = new CoreXaml.CornerRadius(10),
            Background = Ui.Brush(Ui.White(0.05)),
            Child = stack,
        };
    }

    // A small muted line of detail with an icon in front: a stroked path when
    // one is given, otherwise the app icon.
    private static CoreXaml.FrameworkElement Captioned(string? stroke, ObdevelIcon icon, string text)
    {
        var row = new CoreControls.StackPanel
        {
            Orientation = CoreControls.Orientation.Horizontal,
            Spacing = 6,
        };
        // A non-null stroke always wins and the icon argument is then ignored; both kinds are
        // drawn at 12 in the secondary color.
        var badge = stroke != null
            ? MailTopBar.Stroked(stroke, 12, Ui.Brush(Ui.Secondary))
            : ObdevelIcons.View(icon, 12, Ui.Brush(Ui.Secondary));
        badge.VerticalAlignment = CoreXaml.VerticalAlignment.Center;
        row.Children.Add(badge);
        // The caption text matches the 11.5 size of the issue rows, so the details under a card
        // line up in size.
        var words = Ui.Text(text, 11.5, color: Ui.Secondary);
        words.TextWrapping = CoreXaml.TextWrapping.Wrap;
        row.Children.Add(words);
        return row;
    }

    // One recent rule run: which rules ran, when, what they did to how many
    // emails, and the way back.
    private static CoreXaml.FrameworkElement ActivityRow(RuleActivity entry,
        HashSet<Guid> expanded, Action redraw)
    {
        var stack = new CoreControls.StackPanel { Spacing = 4, Padding = new CoreXaml.Thickness(12) };
        // Names take the remaining width and the date sizes to its text on the right, so a long
        // list of rule names is trimmed with an ellipsis instead of pushing the date off.
        var top = new CoreControls.Grid();
        top.ColumnDefinitions.Add(new CoreControls.ColumnDefinition { Width = new CoreXaml.GridLength(1, CoreXaml.GridUnitType.Star) });
        top.ColumnDefinitions.Add(new CoreControls.ColumnDefinition { Width = CoreXaml.GridLength.Auto });
        var title = Ui.Text(string.Join(", ", entry.RuleNames), 13, FontWeights.SemiBold);
        title.TextTrimming = CoreXaml.TextTrimming.CharacterEllipsis;
        top.Children.Add(title);
        var date = Ui.Text(RelativeDate(entry.Date), 11.5, color: Ui.Secondary);
        CoreControls.Grid.SetColumn(date, 1);
        top.Children.Add(date);
        stack.Children.Add(top);
        // The count wording switches on exactly 1: three emails read "3 emails".
        var what = entry.Emails.Count == 1 ? "1 email" : $"{entry.Emails.Count} emails";
        // With summary S, two emails and a manual run, this reads "S: 2 emails, applied by hand";
        // an automatic run has no suffix.
        var summary = Ui.Text(entry.Summary + ": " + what + (entry.WasManual ? ", applied by hand" : ""), 13, color: Ui.Secondary);
        summary.TextWrapping = CoreXaml.TextWrapping.Wrap;
        stack.Children.Add(summary);

        // The emails it handled, folded behind a quiet link, so a single
        // misfire can be seen rather than just trusted.
        var showing = expanded.Contains(entry.Id);
        // A second two-column row: the fold toggle on the left and, on the right, either "Undone",
        // an Undo line or nothing.
        var things = new CoreControls.Grid();
        things.ColumnDefinitions.Add(new CoreControls.ColumnDefinition { Width = new CoreXaml.GridLength(1, CoreXaml.GridUnitType.Star) });
        things.ColumnDefinitions.Add(new CoreControls.ColumnDefinition { Width = CoreXaml.GridLength.Auto });
        // The chevron is chosen once, from the expansion state read when the row is built: it
        // points down when open and right when folded.
        var chevron = MailTopBar.Stroked(showing
            ? "M7,9 L12,14 L17,9"
            : "M9,7 L14,12 L9,17", 10,
            Ui.Brush(Ui.Secondary));
        chevron.VerticalAlignment = CoreXaml.VerticalAlignment.Center;
        var label = Ui.Text("The emails", 11.5);
        label.VerticalAlignment = CoreXaml.VerticalAlignment.Center;
        var toggle = new PlainButton(animated: true)
        {
            Content = new CoreControls.StackPanel
            {
                Orientation = CoreControls.Orientation.Horizontal,
                Spacing = 4,
                Children = { chevron, label },
            },
            HorizontalAlignment = CoreXaml.HorizontalAlignment.Left,
        };
        toggle.Click += (_, _) =>
        {
            // Remove returns false when the id is absent, and then the id is added, so one click
            // flips the state. The row does not change itself; redraw must rebuild it so the new
            // state is read again.
            if (!expanded.Remove(entry.Id)) expanded.Add(entry.Id);
            redraw();
        };
        things.Children.Add(toggle);
        // IsUndone is checked first, so an undone entry shows "Undone" even if CanUndo is also
        // true; when neither holds, the right column stays empty.
        if (entry.IsUndone)
        {
            var done = Ui.Text("Undone", 11.5, color: Ui.Secondary);
            CoreControls.Grid.SetColumn(done, 1);
            things.Children.Add(done);
        }
        else if (entry.CanUndo)
        {
            // The Undo click only calls RuleEngine.Undo for this entry; it does not call redraw.
            var undoLine = AddLineWith("Undo", UndoIcon, () => RuleEngine.Undo(entry));
            // The tooltip mentions the Inbox only when the entry recorded a MovedTo destination.
            CoreControls.ToolTipService.SetToolTip(undoLine,
                entry.MovedTo != null ? "Put these emails back in the Inbox, as they were" : "Put these emails back as they were");
            CoreControls.Grid.SetColumn(undoLine, 1);
            things.Children.Add(undoLine);
        }
        stack.Children.Add(things);
        // The email list is built only when the entry is open. Each row keeps the sender in a
        // fixed 130 column and gives the subject the rest, trimming both.
        if (showing)
        {
            var list = new CoreControls.StackPanel { Spacing = 3, Margin = new CoreXaml.Thickness(0, 2, 0, 0) };
            foreach (var email in entry.Emails)
            {
                var row = new CoreControls.Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new CoreControls.ColumnDefinition { Width = new CoreXaml.GridLength(130) });
                row.ColumnDefinitions.Add(new CoreControls.ColumnDefinition { Width = new CoreXaml.GridLength(1, CoreXaml.GridUnitType.Star) });
                var sender = Ui.Text(email.Sender, 11.5, FontWeights.Medium);
                sender.TextTrimming = CoreXaml.TextTrimming.CharacterEllipsis;
                row.Children.Add(sender);
                var subject = Ui.Text(email.Subject, 11.5, color: Ui.Secondary);
                subject.TextTrimming = CoreXaml.TextTrimming.CharacterEllipsis;
                CoreControls.Grid.SetColumn(subject, 1);
                row.Children.Add(subject);
                list.Children.Add(row);
            }
            stack.Children.Add(list);
        }
        // The same rounded, faintly filled border as the written rule card.
        return new Border
        {
            CornerRadius = new CoreXaml.CornerRadius(10),
            Background = Ui.Brush(Ui.White(0.05)),
            Child = stack,
        };
    }

    // A pill-shaped main button: a plus and a title, its fill darkening when
    // hovered or pressed.
    private static PlainButton ComposePill(string title, double height, double padding, double plusSize, double fontSize, Action action)
    {
        // The plus and the title share the main button ink color so both stay readable on the
        // fill.
        var plus = MailTopBar.Stroked(PlusIcon, plusSize, Ui.Brush(Look.MainButtonInk));
        plus.VerticalAlignment = CoreXaml.VerticalAlignment.Center;
        var words = Ui.Text(title, fontSize, FontWeights.SemiBold, Look.MainButtonInk);
        words.VerticalAlignment = CoreXaml.VerticalAlignment.Center;
        var stack = new CoreControls.StackPanel
        {
            Orientation = CoreControls.Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = CoreXaml.VerticalAlignment.Center,
            Children = { plus, words },
        };
        // A corner radius of half the height rounds the ends fully: a height of 36 gives a radius
        // of 18.
        var face = new Border
        {
            Height = height,
            Padding = new CoreXaml.Thickness(padding, 0, padding, 0),
            CornerRadius = new CoreXaml.CornerRadius(height / 2),
            Child = stack,
        };
        // The fill is set only inside Draw. Pressed is tested before hovering, so a pressed button
        // under the pointer uses 0.8, a hovered one 0.9, and otherwise 1.
        var pill = new PlainButton(animated: false)
        {
            Content = face,
            VerticalAlignment = CoreXaml.VerticalAlignment.Center,
            Draw = (hovering, pressed, _) =>
                face.Background = Ui.Brush(Look.MainButtonFillAt(pressed ? 0.8 : hovering ? 0.9 : 1)),
        };
        pill.Click += (_, _) => action();
        // Screen readers get the title as the button's name; the plus icon adds nothing to it.
        CoreXaml.Automation.AutomationProperties.SetName(pill, title);
        return pill;
    }

    // A small switch for one rule row: a track with a knob inside.
    private static PlainButton MiniSwitch(bool isOn, Action<bool> changed)
    {
        // A local copy of the state, read by Draw; only ApplyState writes it, always from isOn.
        bool on = isOn;

        // A 12 knob in a 26 by 16 track with an 8 corner radius, so the track ends are fully
        // round.
        var knob = new CoreShapes.Ellipse { Width = 12, Height = 12, Fill = Ui.Brush(Colors.White), HorizontalAlignment = CoreXaml.HorizontalAlignment.Left, Margin = new CoreXaml.Thickness(2, 0, 0, 0) };
        var track = new CoreControls.Grid
        {
            Width = 26,
            Height = 16,
            CornerRadius = new CoreXaml.CornerRadius(8),
            Children = { knob },
        };
        var button = new PlainButton(animated: false) { Content = track, VerticalAlignment = CoreXaml.VerticalAlignment.Center };
        // Draw ignores hover and press; track color, knob side and knob offset come only from the
        // on flag.
        button.Draw = (_, _, _) =>
        {
            track.Background = Ui.Brush(on ? Look.OnTrack : Look.OffTrack);
            knob.HorizontalAlignment = on ? CoreXaml.HorizontalAlignment.Right : CoreXaml.HorizontalAlignment.Left;
            knob.RenderTransform = new CoreXaml.Media.TranslateTransform
            {
                X = on ? -2 : 2,
            };
        };
        // The click reports the opposite of the current state to changed, but it does not flip on
        // or redraw. The switch shows a new state only when it is built again with a new isOn.
        button.Click += OnClick;
        // The accessible name is always "On", whether the switch is on or off.
        CoreXaml.Automation.AutomationProperties.SetName(button, "On");
        // The initial paint happens here; ApplyState and OnClick are local functions, so they can
        // be called before their declarations below.
        ApplyState();
        return button;

        void OnClick(object _, CoreXaml.RoutedEventArgs __)
        {
            changed(!on);
        }

        void ApplyState()
        {
            on = isOn;
            button.Draw(false, false, false);
        }
    }

    /// <summary>
    /// Kinds not listed fall through to the loudspeaker; AlwaysNotify, which the VIP starter uses,
    /// is one of them.
    /// </summary>
    private static ObdevelIcon ActionObdevelIcon(RuleActionKind kind) => kind switch
    {
        RuleActionKind.MoveTo => ObdevelIcon.Folder,
        RuleActionKind.CopyTo => ObdevelIcon.MoveToFolder,
        RuleActionKind.Archive => ObdevelIcon.Archive,
        RuleActionKind.Trash => ObdevelIcon.Trash,
        RuleActionKind.Junk => ObdevelIcon.Spam,
        RuleActionKind.MarkRead => ObdevelIcon.Envelope,
        RuleActionKind.Star => ObdevelIcon.Star,
        RuleActionKind.AddLabel => ObdevelIcon.Tag,
        RuleActionKind.Forward => ObdevelIcon.Send,
        RuleActionKind.Reply => ObdevelIcon.Reply,
        RuleActionKind.Mute => ObdevelIcon.Bell,
        _ => ObdevelIcon.Loudspeaker,
    };

    // The icon for an action kind, or the rules mark when there is none.
    private static CoreXaml.FrameworkElement ActionIcon(RuleActionKind? kind, double size, Windows.UI.Color color) =>
        kind is RuleActionKind found
            ? ObdevelIcons.View(ActionObdevelIcon(found), size, Ui.Brush(color))
            : MailTopBar.Stroked(RulesIcon, size, Ui.Brush(color));

    // The card face for the current theme: dark grey or white.
    private static Windows.UI.Color CardColor => Ui.Pick(ColorHelper.FromArgb(255, 42, 42, 44), ColorHelper.FromArgb(255, 255, 255, 255));
}
