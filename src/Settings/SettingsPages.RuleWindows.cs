/*
 * Two modal rule dialogs are built here, each following the same pattern: local variables hold the
 * dialog state, a nested Render clears the body panel and rebuilds it from that state, and the
 * ContentDialog is created only after the first Render so it can wrap the filled panel. WriteRule
 * has two stages. First it takes a plain-language description, offers example chips and starter
 * rules, and sends the text to RuleWriter on a background task. Then it shows the returned rules
 * as cards and hands the chosen rules to EditRules. ShowActivity lists the store's recent rule
 * activity and redraws itself whenever the store raises Changed.
 */
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Windows.UI.Text;

namespace Obdevel.Settings;

internal static partial class SettingsPages
{
    // MARK: Rules

    /// Write one or more rules from a single natural-language description.
    internal static void WriteRule(MailRule[] rules, MailRules store, Window window)
    {
        // The dialog stays null until after the first Render, so only click handlers, which can
        // fire only once the dialog exists, dereference it with the null-forgiving operator.
        ContentDialog? dialog = null;
        var body = Panel();

        // Whether this list is empty decides which stage Render draws: empty means the description
        // form, anything else means the review cards.
        var written = new List<WrittenRule>();
        string? note = null;
        string description = "";
        // While this is true every input is disabled and Write refuses to start again, so a second
        // Enter or click cannot start a parallel request.
        bool writing = false;
        string? error = null;
        // A fresh source is made for each Write call. Cancel only flags it, and Write checks the
        // flag after the await to drop a late result.
        CancellationTokenSource? cancel = null;
        // The accounts, folders, labels and senders the rules may name.
        var context = RuleWritingContext.Current();

        // Hides this dialog before opening the editor, so the two dialogs are never shown at the
        // same time.
        void Finish(IEnumerable<MailRule> picked)
        {
            dialog!.Hide();
            EditRules(picked);
        }

        // Called after every state change; it discards all children, so any control or handler
        // from the previous pass is replaced rather than updated.
        void Render()
        {
            // Asked on every rebuild, so a missing AI setup shows up and blocks Create as soon as
            // the dialog is redrawn.
            body.Children.Clear();
            var problem = RuleWriter.Problem();

            // The wand owns the title — the native primary-button slot can't
            // carry an icon, and the glyph is what makes this unmistakably AI.
            var head = new Grid { ColumnSpacing = 12 };
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var tile = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(9),
                Background = SettingsWindow.Gradient(Palette.Orange),
                Child = SettingsWindow.Centered(MailTopBar.Stroked(SparklesIcon, 20, Onboarding.Ui.Brush(Microsoft.UI.Colors.White))),
            };
            head.Children.Add(tile);

            var copy = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            // The title follows the stage and count: 0 rules gives "New Rule", 1 gives "Check Your
            // Rule", and 2 or more give "Check Your Rules".
            copy.Children.Add(Onboarding.Ui.Text(
                written.Count == 0 ? "New Rule" : written.Count == 1 ? "Check Your Rule" : "Check Your Rules",
                17, FontWeights.SemiBold));
            var sub = Onboarding.Ui.Text(
                written.Count == 0
                    ? "Say which emails, and what should happen to them, in your own words."
                    : "Here's what the AI made. Add it, or change what you said.",
                13, color: Onboarding.Ui.Secondary);
            sub.TextWrapping = TextWrapping.Wrap;
            copy.Children.Add(sub);
            Grid.SetColumn(copy, 1);
            head.Children.Add(copy);
            body.Children.Add(head);

            // MARK: Writing (first pass)

            TextBox? box = null;
            if (written.Count == 0)
            {
                // The box is rebuilt on every Render and takes its text from description, so a
                // chip click that sets description appears here on the next pass.
                box = new TextBox
                {
                    Text = description,
                    PlaceholderText = "Move anything from my bank to Finance and mark it read",
                    AcceptsReturn = false,
                    TextWrapping = TextWrapping.Wrap,
                    MinHeight = 64,
                    FontSize = 14,
                    IsEnabled = !writing,
                };
                body.Children.Add(box);

                var example = new StackPanel { Spacing = 6 };
                example.Children.Add(Onboarding.Ui.Text("Try", 11.5, color: Onboarding.Ui.Secondary));
                var chips = new StackPanel { Spacing = 6 };
                StackPanel? chipRow = null;
                double chipRowWidth = 0;
                foreach (var e in RuleExamples)
                {
                    // Chips wrap as a measured row layout — they're a fixed set,
                    // and a WrapPanel would need an explicit width to wrap.
                    double chipWidth = e.Length * 6.2 + 24;
                    // A new row starts when the next chip would push the running width past 500.
                    // With 148-unit chips the third still fits (308 + 148 = 456), but the fourth
                    // would reach 610 and so wraps.
                    if (chipRow is null || chipRowWidth + chipWidth > 500)
                    {
                        chipRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                        chips.Children.Add(chipRow);
                        chipRowWidth = 0;
                    }
                    chipRowWidth += chipWidth + 6;

                    var face = new Border
                    {
                        Padding = new Thickness(9, 5, 9, 5),
                        CornerRadius = new CornerRadius(12),
                        Child = Onboarding.Ui.Text(e, 11.5),
                    };
                    var chip = new PlainButton(pressable: false)
                    {
                        Content = face,
                        IsEnabled = !writing,
                        Draw = (hovering, _, _) => face.Background =
                            Onboarding.Ui.Brush(Onboarding.Ui.White(hovering ? 0.1 : 0.06)),
                    };
                    // Copies the loop value into a local so each click handler keeps its own
                    // example text.
                    string picked = e;
                    chip.Click += (_, _) =>
                    {
                        // Only fills in the description and redraws; the user still has to press
                        // Create or Enter to send it.
                        description = picked;
                        Render();
                    };
                    chipRow.Children.Add(chip);
                }
                example.Children.Add(chips);
                body.Children.Add(example);

                // When RuleWriter reports a problem, its explanation is shown here, and the same
                // check keeps Create disabled further down.
                if (problem is { } missing)
                {
                    body.Children.Add(AISummaryBox.ProblemView(missing));
                }

                if (error is not null)
                {
                    // The error comes from the last failed Write and stays until the next Write
                    // clears it.
                    body.Children.Add(Issue(error, 13));
                }

                var starters = new StackPanel { Spacing = 8 };
                starters.Children.Add(Onboarding.Ui.Text("Or start from one of these", 11.5, color: Onboarding.Ui.Secondary));

                var starterGrid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
                starterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                starterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var options = RuleStarters();
                for (int i = 0; i < options.Length; i++)
                {
                    // Two starters share each row, so a row definition is added on every even
                    // index. Five starters give three rows, with the last one alone in column 0.
                    if (i % 2 == 0)
                    {
                        starterGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    }

                    var starter = options[i];
                    var starterRow = new Grid
                    {
                        ColumnSpacing = 10,
                        Padding = new Thickness(10, 8, 10, 8),
                    };
                    starterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
                    starterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    var pick = starter.Icon is { } pickedIcon
                        ? ActionIcon(pickedIcon, 15, Onboarding.Ui.Accent)
                        : ObdevelIcons.View(ObdevelIcon.People, 15, Onboarding.Ui.Brush(Onboarding.Ui.Accent));
                    pick.VerticalAlignment = VerticalAlignment.Center;
                    starterRow.Children.Add(pick);

                    var starterText = new StackPanel { Spacing = 1 };
                    starterText.Children.Add(Onboarding.Ui.Text(starter.Title, 13, FontWeights.Medium));
                    starterText.Children.Add(Onboarding.Ui.Text(starter.Blank, 11.5, color: Onboarding.Ui.Secondary));
                    Grid.SetColumn(starterText, 1);
                    starterRow.Children.Add(starterText);

                    var starterFace = new Border { CornerRadius = new CornerRadius(9), Child = starterRow };
                    var starterButton = new PlainButton(pressable: false)
                    {
                        Content = starterFace,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        IsEnabled = !writing,
                        Draw = (hovering, _, _) => starterFace.Background =
                            Onboarding.Ui.Brush(Onboarding.Ui.White(hovering ? 0.08 : 0.05)),
                    };
                    // A starter skips the AI entirely and goes straight to the editor with the
                    // single rule it makes.
                    starterButton.Click += (_, _) => Finish(new[] { starter.Make() });

                    Grid.SetRow(starterButton, i / 2);
                    Grid.SetColumn(starterButton, i % 2);
                    starterGrid.Children.Add(starterButton);
                }
                starters.Children.Add(starterGrid);

                body.Children.Add(starters);
            }
            else
            {
                // The note is whatever text came back with the rules from RuleWriter; it is shown
                // above the cards only when present.
                if (note is not null)
                {
                    var noteText = Onboarding.Ui.Text(note, 13, color: Onboarding.Ui.Secondary);
                    noteText.TextWrapping = TextWrapping.Wrap;
                    body.Children.Add(noteText);
                }
                foreach (var w in written)
                {
                    body.Children.Add(WrittenRuleCard(w, context));
                }
            }

            // MARK: Buttons
            var buttons = new Grid { ColumnSpacing = 10 };
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            if (written.Count == 0)
            {
                // Opens the editor on one default MailRule, which bypasses the description
                // completely.
                var manual = Button("Start from Scratch", () => Finish([new MailRule()]), PencilIcon);
                manual.IsEnabled = !writing;
                buttons.Children.Add(manual);
            }
            else
            {
                // Clears only the results and note. The description is kept, so the first stage
                // comes back with the earlier text still in the box.
                buttons.Children.Add(Button("Change Description", () => { written = new List<WrittenRule>(); note = null; Render(); }, PencilIcon));
            }

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            if (writing)
            {
                actions.Children.Add(new ProgressRing
                {
                    Width = RulePanelRadius,
                    Height = RulePanelRadius,
                    IsActive = true,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                var working = Onboarding.Ui.Text("Writing your rule", 13, color: Onboarding.Ui.Secondary);
                working.VerticalAlignment = VerticalAlignment.Center;
                actions.Children.Add(working);
            }
            actions.Children.Add(Button("Cancel", () =>
            {
                // The ?. skips cancellation when no Write has run yet.
                cancel?.Cancel();
                dialog!.Hide();
            }, "M6,6 L18,18 M18,6 L6,18"));
            if (written.Count == 0)
            {
                var create = Button("Create with AI", () => _ = Write(), SparklesIcon);
                // Create needs a description that is not blank after trimming, no reported
                // problem, and no request in flight. A description of only spaces leaves it
                // disabled.
                create.IsEnabled = description.Trim().Length > 0 && problem is null && !writing;
                actions.Children.Add(create);

                if (box is not null)
                {
                    // Typing updates description and Create's enabled state without calling
                    // Render, so the box is not rebuilt mid-typing and keeps its focus and caret.
                    box.TextChanged += (_, _) =>
                    {
                        description = box.Text;
                        // Checks RuleWriter.Problem again here rather than reusing the value from
                        // this pass, so the button reflects the current state while the user
                        // types.
                        create.IsEnabled = description.Trim().Length > 0
                            && RuleWriter.Problem() is null
                            && !writing;
                    };
                    box.KeyDown += (_, e) =>
                    {
                        // AcceptsReturn is off, so Enter submits instead of adding a line. Write's
                        // own guards ignore it when the text is blank or a request is already
                        // running.
                        if (e.Key == Windows.System.VirtualKey.Enter)
                        {
                            e.Handled = true;
                            _ = Write();
                        }
                    };
                }
            }
            else
            {
                // Snapshots the list shown in this pass, so Add hands over exactly the rules on
                // screen even if written is later replaced.
                var keep = written;
                actions.Children.Add(Button(
                    keep.Count == 1 ? "Add Rule" : $"Add {keep.Count} Rules",
                    () => Finish(keep.Select(w => w.Keep())),
                    "M5,12 L10,17 L19,7"));
            }
            Grid.SetColumn(actions, 2);
            buttons.Children.Add(actions);
            body.Children.Add(buttons);

            if (box is not null)
            {
                // Because Render rebuilds the box, focus is placed again once it loads, with the
                // caret at the end of the text. This matters after a chip click has replaced the
                // text.
                box.Loaded += (_, _) =>
                {
                    box.Focus(FocusState.Programmatic);
                    box.SelectionStart = box.Text.Length;
                };
            }
        }

        async Task Write()
        {
            // Trims the text before both checking it and sending it, so surrounding spaces never
            // reach RuleWriter.
            string text = description.Trim();
            if (text.Length == 0 || RuleWriter.Problem() is not null || writing)
            {
                return;
            }

            // Clears the previous error and sets writing before redrawing, so the spinner appears
            // and the inputs lock while the request is out.
            error = null;
            writing = true;
            cancel = new CancellationTokenSource();
            var token = cancel.Token;
            Render();
            try
            {
                var (rulesWritten, noteWritten) = await RuleWriter.Write(text, context);
                // Once Cancel has been pressed, rules that arrive later are thrown away instead of
                // filling the hidden dialog.
                if (!token.IsCancellationRequested)
                {
                    written = rulesWritten;
                    note = noteWritten;
                }
            }
            catch (Exception e)
            {
                // Errors after a cancel are ignored too. Otherwise any error shows its message on
                // the first stage.
                if (!token.IsCancellationRequested)
                {
                    error = e.Message;
                }
            }
            // writing is reset on both success and failure. A redraw happens only when the dialog
            // was not cancelled, because a cancelled dialog has already been hidden.
            writing = false;
            if (!token.IsCancellationRequested)
            {
                Render();
            }
        }

        // Fills the body before the dialog exists, so the first frame already has content.
        Render();
        dialog = new ContentDialog
        {
            Title = null,
            PrimaryButtonText = null,
            CloseButtonText = null,
            DefaultButton = ContentDialogButton.None,
            Background = Onboarding.Ui.Brush(Surface),
            BorderBrush = Onboarding.Ui.Brush(Stroke),
            BorderThickness = new Thickness(1),
            Content = body,
        };
        // A ContentDialog in WinUI needs the XamlRoot of the window it appears over before it can
        // be shown.
        dialog.XamlRoot = window.Content.XamlRoot;
        _ = dialog.ShowAsync();
    }

    // MARK: Rule activity

    /// Recent rule actions, newest first — what each rule did to your mail.
    internal static void ShowActivity(MailRules store, Window window)
    {
        // As in WriteRule, this stays null until after the first Render and is only dereferenced
        // by handlers that run later.
        ContentDialog? dialog = null;
        var body = Panel();

        // Which entries are expanded, kept across rebuilds.
        var expanded = new HashSet<Guid>();

        // Reads entries from MailRules.Shared on every rebuild, so each redraw shows the current
        // activity list.
        void Render()
        {
            body.Children.Clear();
            var store = MailRules.Shared;

            // Same header language as every other confirmation here.
            var head = new Grid { ColumnSpacing = 12 };
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.Children.Add(new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(9),
                Background = SettingsWindow.Gradient(Palette.Orange),
                Child = SettingsWindow.Centered(MailTopBar.Stroked(HistoryIcon, 20, Onboarding.Ui.Brush(Microsoft.UI.Colors.White))),
            });
            var heading = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            heading.Children.Add(Onboarding.Ui.Text("Recent Activity", 17, FontWeights.SemiBold));
            heading.Children.Add(Onboarding.Ui.Text("What your rules did to your mail, newest first.", 13, color: Onboarding.Ui.Secondary));
            Grid.SetColumn(heading, 1);
            head.Children.Add(heading);
            body.Children.Add(head);

            // Entries are listed in the order the store holds them; the dialog does no sorting of
            // its own.
            var entries = store.Activity;
            if (entries.Count == 0)
            {
                var empty = Onboarding.Ui.Text("Nothing yet. When a rule acts on new mail, it shows here.", 13, color: Onboarding.Ui.Secondary);
                empty.TextWrapping = TextWrapping.Wrap;
                empty.TextAlignment = TextAlignment.Center;
                // The 120-unit minimum height gives the empty message room to sit centred instead
                // of collapsing the dialog.
                body.Children.Add(new Grid { MinHeight = 120, Children = { empty } });
                empty.VerticalAlignment = VerticalAlignment.Center;
                empty.HorizontalAlignment = HorizontalAlignment.Center;
            }
            else
            {
                var list = new StackPanel { Spacing = 8 };
                foreach (var entry in entries)
                {
                    // Each row gets the shared expanded set and Render, so expanding a row can
                    // trigger a full rebuild while the set keeps every open entry open.
                    list.Children.Add(ActivityRow(entry, expanded, Render));
                }
                // Scrolling starts once the list is taller than 420 units; short lists still take
                // at least 200.
                body.Children.Add(new ScrollViewer
                {
                    Content = list,
                    MinHeight = 200,
                    MaxHeight = 420,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                });
            }

            // Clear on the left, Done on the right, one line.
            var actions = new Grid();
            // Clear appears only when there is something to clear.
            if (entries.Count > 0)
            {
                actions.Children.Add(Button("Clear", () =>
                {
                    // Clears the store first, then redraws, so the empty message replaces the list
                    // at once.
                    store.ClearActivity();
                    Render();
                }, TrashIcon));
            }
            var done = Button("Done", () => dialog!.Hide(), "M5,12 L10,17 L19,7");
            // Clear and Done share the one cell of the grid; aligning Done to the right is what
            // keeps them apart.
            done.HorizontalAlignment = HorizontalAlignment.Right;
            actions.Children.Add(done);
            body.Children.Add(actions);
        }

        // New activity while the window is up bubbles straight in.
        EventHandler observer = (sender, e) =>
            dialog!.DispatcherQueue.TryEnqueue(Render);

        Render();
        dialog = new ContentDialog
        {
            Title = null,
            PrimaryButtonText = null,
            CloseButtonText = null,
            DefaultButton = ContentDialogButton.None,
            Background = Onboarding.Ui.Brush(Surface),
            BorderBrush = Onboarding.Ui.Brush(Stroke),
            BorderThickness = new Thickness(1),
            Content = body,
        };
        // Subscribed only after the dialog is assigned, because the handler reaches the dialog's
        // DispatcherQueue through it. Queuing onto that dispatcher moves Render to the dialog's UI
        // thread.
        store.Changed += observer;
        // Unsubscribing on close stops the store from calling Render for a dialog that is no
        // longer shown.
        dialog.Closed += (_, _) => store.Changed -= observer;
        dialog.XamlRoot = window.Content.XamlRoot;
        _ = dialog.ShowAsync();
    }
}
