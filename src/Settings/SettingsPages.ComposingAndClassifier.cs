/*
 * Builds the Composing and Email Classifier settings pages, plus small layout helpers (numbered
 * steps, copyable code snippets) from shared row, card and group builders. Each picker or switch
 * writes its choice straight to its settings store when changed. The classifier page reads the
 * sorting switch, the classifier kind and the Welrobex key once when it is built, and picks its
 * sections from them. Changes that alter which sections apply are followed by window.Refresh.
 * While the page is loaded it also listens to MailTriage.Shared.Changed and asks the window to
 * refresh on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Obdevel.Mail;
using Obdevel.Onboarding;

namespace Obdevel.Settings;

internal static partial class SettingsPages
{
    private static FrameworkElement StepText(string title, string detail, FrameworkElement? below = null)
    {
        // The title sits above a smaller footnote-style detail line, with an optional extra
        // element stacked under both.
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(Ui.Text(title, 13));
        panel.Children.Add(Footnote(detail));
        if (below is not null)
        {
            // This sets the margin on the caller's own element, so any margin it already had is
            // replaced by a 4-pixel top gap.
            below.Margin = new(0, 4, 0, 0);
            panel.Children.Add(below);
        }
        return panel;
    }

    private static FrameworkElement Step(int number, bool done, FrameworkElement content)
    {
        var grid = new Grid { ColumnSpacing = 12, Padding = new(12, 10, 12, 10) };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

        // A finished step shows a white check mark in place of its number, in a slightly smaller
        // font, so the badge reads as done at a glance.
        var badge = Ui.Text(done ? "✓" : number.ToString(), done ? 11 : 12, FontWeights.SemiBold, done ? Microsoft.UI.Colors.White : Ui.Secondary);
        grid.Children.Add(new Border
        {
            Width = 22, Height = 22, CornerRadius = new(11), VerticalAlignment = VerticalAlignment.Top,
            Background = Ui.Brush(done ? Palette.Green : Ui.White(0.08)),
            Child = SettingsWindow.Centered(badge),
        });
        // The badge stays in the auto-width first column and the content fills the star column, so
        // long content wraps beside the badge.
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);
        return grid;
    }

    private static FrameworkElement Snippet(string text)
    {
        var grid = new Grid { ColumnSpacing = 8, Padding = new(8) };
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // The text is monospaced, wraps and can be selected, so a long command can be read in full
        // or copied by hand as well as with the button.
        grid.Children.Add(new TextBlock
        {
            Text = text, FontFamily = new("Cascadia Mono, Consolas"), FontSize = 12,
            Foreground = Ui.Brush(Ui.Primary), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true,
        });
        var copy = CopyButton(text);
        // Top alignment keeps the copy button level with the first line when the snippet wraps
        // onto several lines.
        copy.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(copy, 1);
        grid.Children.Add(copy);

        return new Border
        {
            CornerRadius = new(6), Background = Ui.Brush(Ui.White(0.05)), Child = grid,
        };
    }

    // ---- Composing ---------------------------------------------------------------------------

    private static FrameworkElement ComposingPage(SettingsWindow window)
    {
        // The detail line is kept in a variable so the placement picker can rewrite its text when
        // the choice changes, without rebuilding the page.
        var placementDetail = Ui.Text(Describe(ReplyPlacement.OpensWindow), 11.5, color: Ui.Secondary);
        // The false value means replies open below the email and true means a separate window,
        // matching ReplyPlacement.OpensWindow.
        var placement = Picker(new[] { ("Below the Email", false), ("Separate Window", true) }, ReplyPlacement.OpensWindow, opens =>
        {
            ReplyPlacement.OpensWindow = opens;
            placementDetail.Text = Describe(opens);
        });

        // A delay of 0 is labelled "Off"; any other value is shown as that many seconds, for
        // example 10 becomes "10 seconds".
        var undoDelay = Picker(
            Outbox.DelayChoices.Select(s => (s == 0 ? "Off" : $"{s} seconds", s)),
            Outbox.UndoDelay, seconds => Outbox.UndoDelay = seconds);

        var groups = Picker(
            FollowUps.DayChoices.Select(d => (FollowUps.Describe(d), d)),
            FollowUps.Days, days => FollowUps.Days = days);

        return Page(SettingsSection.Composing,
            Group("Replies", Card(Row(SettingsSections.Stroke(WindowIcon, 14), Palette.Indigo, "Open replies in", null, placement, null, placementDetail))),
            Group("Sending", Card(
                    Row(SettingsSections.Stroke(UndoSendIcon, 14), Palette.Blue, "Undo Send",
                        "How long a sent message waits before it goes, so you can take it back.", undoDelay),
                    Row(SettingsSections.Stroke(PaperclipIcon, 14), Palette.Gray, "Remind me of forgotten attachments",
                        "Asks before sending when your message says “attached” or “enclosed” but has no file.",
                        Switch(AttachmentReminder.IsEnabled, on => AttachmentReminder.IsEnabled = on))),
                "Messages scheduled with Send Later are sent from this PC, so it needs to be on with Obdevel.email open. Anything due while it's off goes as soon as it's back."),
            Group("Follow-ups", Card(
                Row(SettingsSections.Stroke(ClockIcon, 14), Palette.Orange, "Remind me to follow up",
                    "Emails you sent that ask something and get no answer go in Waiting for Reply.", groups))));
    }

    // ---- Email Classifier ---------------------------------------------------------------

    internal static ComboBox Picker<T>(IEnumerable<(string Label, T Value)> choices, T selected, Action<T> changed)
    {
        // Each item keeps its value in Tag, so the selection handler can hand back the typed value
        // without any lookup by index.
        var box = new ComboBox { MinWidth = 150, FontSize = 13 };
        var index = 0;
        foreach (var (label, value) in choices)
        {
            box.Items.Add(new ComboBoxItem { Content = label, Tag = value });
            // If no choice equals selected the box starts with nothing selected; if several match,
            // the last one is selected.
            if (EqualityComparer<T>.Default.Equals(value, selected)) box.SelectedIndex = index;
            index++;
        }
        // The handler is attached only after the initial selection is set, so building the box
        // does not call changed.
        box.SelectionChanged += (_, _) =>
        {
            // The Tag pattern only passes values of type T, so an item with a missing or
            // mismatched Tag is ignored.
            if (box.SelectedItem is ComboBoxItem { Tag: T value })
                changed(value);
        };
        return box;
    }

    private static FrameworkElement EmailClassifierPage(SettingsWindow window)
    {
        var triage = MailTriage.Shared;
        // Tips show for every layout style other than "minimal", including when no style has been
        // saved.
        var showTips = AppSettings.GetString("mailLayoutStyle") != "minimal";

        var sections = new List<FrameworkElement>();

        if (showTips)
        {
            sections.Add(Group(null, Card(
                Row(Mark("i"), Palette.Gray, "Groups show on Home in the Minimal layout.",
                    "Choose it in Layout settings.",
                    Button("Layout", () => window.Go(new SettingsPage.Section(SettingsSection.Layout)))))));
        }

        // These values are read once at build time; the rows and sections below depend on them, so
        // each change that alters them is followed by window.Refresh.
        var sorting = Welrobex.IsEnabled;
        var classifier = EmailClassifier.Kind;
        var provider = AISettings.Provider;           // names the "AI" choice in the classifier list
        var rows = new List<FrameworkElement>
        {
            Row(SettingsSections.Stroke(TrayIcon, 14), Palette.Orange, "Sort mail with AI",
                "Off, Obdevel sorts what it can on this PC by its own rules.",
                Switch(sorting, on =>
                {
                    AppSettings.Set("welrobexSortsMail", on);
                    window.Refresh();
                })),
        };

        if (sorting)
        {
            // The AI entry is labelled with the current provider's name. If the saved kind is not
            // in AllKinds, IndexOf gives -1.
            rows.Add(Row(null, null, "Classifier", null, Picker(
                EmailClassifier.AllKinds.Select(k =>
                    k == EmailClassifierKind.Ai ? AIProviders.Name(provider) + " (your AI provider)" : EmailClassifier.Name(k)).ToArray(),
                Array.IndexOf(EmailClassifier.AllKinds, classifier),
                index =>
                {
                    // Picking the kind already in use returns early, so existing sorting is kept
                    // and the page is not refreshed for no change.
                    if (EmailClassifier.AllKinds[index] == EmailClassifier.Kind) return;
                    EmailClassifier.Kind = EmailClassifier.AllKinds[index];
                    // Sorting done by the previous classifier is dropped before the refresh, so
                    // the page never shows groups from the old kind.
                    triage.ForgetSorting();
                    window.Refresh();
                }, 240)));
        }

        // With sorting off the group has no footnote. Any classifier other than Welrobex or AI gets the
        // custom-service note.
        sections.Add(Group(null, Card(rows.ToArray()),
            !sorting ? null : classifier switch
            {
                EmailClassifierKind.Welrobex => "Welrobex is made for quick judgments like this: " +
                    "it sorts a batch in about a tenth of a second, with its own key from TypeSafe.",
                EmailClassifierKind.Ai => "The AI chosen in AI settings reads each batch and names a group for every email. " +
                    "Slower than Welrobex, with the key you already use.",
                _ => "Any service that works like OpenAI's API, such as OpenRouter, Groq, or a model on this PC with Ollama or LM Studio.",
            }));

        // With sorting off, only the switch and the optional layout tip are shown.
        if (sorting)
        {
            switch (classifier)
            {
                case EmailClassifierKind.Welrobex:
                    sections.Add(WelrobexKeySection(window));
                    // Photo sending applies only to Welrobex, and only once a key exists.
                    if (Welrobex.ApiKey is not null)
                        sections.Add(Group(null, Card(
                            Row(null, null, "Look at photos",
                                "An email that's mostly a photo, with next to no text, sends its first photo to Welrobex too. Welrobex's pictures are a preview from TypeSafe.",
                                Switch(AppSettings.GetBool("welrobexLooksAtPhotos"), on => AppSettings.Set("welrobexLooksAtPhotos", on))))));
                    break;
                case EmailClassifierKind.Ai:
                    sections.Add(ClassifierAISection(window));
                    break;
                default:
                    sections.Add(ClassifierCustomSection(window));
                    break;
            }

            // The Sort Now and Groups sections come after the classifier-specific section for
            // every classifier kind.
            sections.Add(SortNowSection(window));

            sections.Add(GroupsSection(window));
        }

        var page = Page(SettingsSection.EmailClassifier, sections.ToArray());
        // One delegate instance is kept so Unloaded removes exactly the handler Loaded added.
        // TryEnqueue posts the refresh to the page's dispatcher queue, so it runs on the UI thread
        // whichever thread raises Changed.
        EventHandler changed = (_, _) => page.DispatcherQueue.TryEnqueue(window.Refresh);
        page.Loaded += (_, _) => triage.Changed += changed;
        page.Unloaded += (_, _) => triage.Changed -= changed;
        return page;
    }

    /// Why the model didn't finish a batch, as a row for underneath Your AI.
    private static FrameworkElement? TriageErrorRow()
    {
        // With no recorded error there is no row, and callers skip adding it.
        if (MailTriage.Shared.LastError is not { } problem) return null;
        return Row(Mark("!"), Palette.Orange, problem);
    }

    private static FrameworkElement WelrobexKeySection(SettingsWindow window)
    {
        var rows = new List<FrameworkElement>();

        var mark = SettingsSections.Stroke(KeyIcon, 14);
        if (Welrobex.ApiKey is { } key)
        {
            rows.Add(Row(mark, Palette.Orange, "Welrobex API key",
                "Saved in Credential Manager · ••••" + key[Math.Max(0, key.Length - 4)..],
                RedButton("Remove", () =>
                {
                    // Fall back to the configured AI model, so mail is still sorted.
                    Welrobex.SetApiKey(null); welrobexProblem = null;
                    // Kind is changed together with the key so the page never stays on Welrobex without
                    // a key. ForgetSorting and Refresh then follow as for any classifier change.
                    EmailClassifier.Kind = EmailClassifierKind.Ai;
                    MailTriage.Shared.ForgetSorting();
                    window.Refresh();
                })));
        }
        else
        {
            var field = new PasswordBox { PlaceholderText = "ts-…", Width = 200, FontSize = 13 };
            // The label reflects welrobexChecking when the page is built. A refresh is needed for it to
            // change.
            var save = Button(welrobexChecking ? "Checking…" : "Save", () => SaveWelrobexKey(field.Password.Trim(), window));
            // Save starts disabled because the field is empty when the page is built.
            save.IsEnabled = false;
            // Whitespace-only input keeps Save disabled, and so does a check already in progress
            // when the text changes.
            field.PasswordChanged += (_, _) => save.IsEnabled = field.Password.Trim().Length > 0 && !welrobexChecking;
            // Enter runs the same command as the Save button, when the button has one, so the key
            // can be saved from the keyboard.
            field.PreviewKeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) save.Command?.Execute(null); };

            rows.Add(Row(mark, Palette.Orange, "Welrobex API key", "Paste a key to have Welrobex sort your mail.",
                Inline(field, save)));
        }

        // A Welrobex problem is shown whether or not a key is saved, so a rejected key's message stays
        // visible.
        if (welrobexProblem is not null)
            rows.Add(Row(Mark("!"), Palette.Orange, welrobexProblem));

        var kind = Footnote("Each email's sender, subject and first lines are sent to TypeSafe; without a key, Obdevel sorts what it can on this PC by its own rules.");
        // The link to get a key only appears while no key is saved.
        var link = Welrobex.ApiKey == null
            ? AISummaryBox.Link("Get a TypeSafe API key", null, () => Ui.Open(Welrobex.ConsoleUrl), 12.5)
            : null;
        return Section(new Grid(), Card(rows.ToArray()), kind, link);
    }

    private static FrameworkElement ClassifierAISection(SettingsWindow window)
    {
        var provider = AISettings.Provider;
        // An empty or null model means none is chosen for this provider, and the row then says it
        // follows the provider's own setting.
        var model = AISettings.Model(provider);
        var rows = new List<FrameworkElement>
        {
            Row(ProviderIcon(provider), AIProviders.Tint(provider), AIProviders.Name(provider),
                !string.IsNullOrEmpty(model) ? AIModelCatalog.Shared.NameOf(model, provider) : "As set in " + AIProviders.Name(provider),
                Button("Change", () => window.Go(new SettingsPage.Section(SettingsSection.Ai)),
                    "M4,8 L20,8 M4,16 L20,16 M8,5 L8,11 M16,13 L16,19")),
        };

        // The else-if keeps this to at most one warning: when AI is off, provider problems are not
        // checked at all.
        if (!AISettings.IsEnabled)
            rows.Add(Row(Mark("!"), Palette.Orange, "AI features are off in AI settings, so mail isn't sorted."));
        else if (AISettings.Problem(provider, "sort mail") is { } problem)
            rows.Add(Row(Mark("!"), Palette.Orange, problem.Message));

        // A triage error is added after any setup warning, so a failed batch is reported even when
        // the provider itself looks fine.
        if (TriageErrorRow() is { } error)
            rows.Add(error);

        return Group(null, Card(rows.ToArray()), "Each email's sender, subject and first lines are sent to it.");
    }
}
