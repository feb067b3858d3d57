/*
 * Builds the settings window's setup pages out of cards: the CLI install card, the AI key and
 * email-sorting provider cards, the triage group editor, and one folder card per mail account.
 * Each card is created from current settings and from static fields of this class. Most handlers
 * change a setting or one of those fields and then call window.Refresh, so what the user sees
 * comes from the next build and not from edits to the old controls. The statics carry state that
 * lives only in the UI between builds, such as whether the CLI manual is open, the last error, a
 * running check, and each account's folder selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Obdevel.Platform.Backups;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using static Obdevel.Onboarding.Ui;
namespace Obdevel.Settings;

internal static partial class SettingsPages
{
    /// <summary>
    /// Registers four pages in the order they appear. Each page's cards are built right here from
    /// the current state.
    /// </summary>
    public static void Setup(SettingsWindow window)
    {
        window.AddPage("User Setup", "Settings · User setup", [
            Reminders(window),
            Devices(window),
            Updates(),
            Startup(),
            Backups(window),
            Notifications(window)]);

        // The local mailbox card comes first. The spread adds one card per shared mailbox account,
        // titled with that account's login.
        window.AddPage("Folder Management", "Settings · Folder management", [
            ReviewBanner(window),
            MailboxCard("Local Mail", Platform.MailAccount.Local, window),
            .. Platform.Accounts.Shared.Mailboxes.Select(a => MailboxCard(a.Login, a, window))]);

        window.AddPage("AI Setup", "Settings · AI setup", [AI(window), Typing(window), Voice(window)]);
        window.AddPage("Manage Triager", "Settings · Manage triager", [Triager(window)]);
    }

    #region User setup
    /// <summary>
    /// These are statics rather than locals, so the open manual and the last install error stay in
    /// place when the card is built again after window.Refresh.
    /// </summary>
    static bool showsCliManual = false;
    static string? cliInstallError = null;

    /// <summary>
    /// Builds the CLI card. The manual appears as the card's Description only while showsCliManual
    /// is set, which either the toggle button or a failed install or remove can do.
    /// </summary>
    static Settings.SettingsCard Devices(SettingsWindow window)
    {
        // Shared by Install, Reinstall and Remove. Any exception stores its message and opens the
        // manual, so the manual symlink command shows up as the fallback. The refresh then redraws
        // the buttons from the new Installed state.
        void Run(bool installing)
        {
            // The old error is cleared first, so a success wipes out a message left by an earlier
            // failure.
            cliInstallError = null;
            try
            {
                if (installing) Platform.CLI.ObdevelCLIInstall.Install();
                else Platform.CLI.ObdevelCLIInstall.Remove();
            }
            catch (Exception e) { cliInstallError = e.Message; showsCliManual = true; }
            window.Refresh();
        }

        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Children = { Icon("M1.5,7.5 L4,5 M14.5,9.5 L17,7 M6,13 L12,7 M9.5,5.5 L12.5,8.5", 18), new TextBlock { Text = "CLI tool", FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center } } };
        label.PointerEntered += (_, _) => label.Opacity = 0.8;
        label.PointerExited += (_, _) => label.Opacity = 1;

        // Installed is read once per build. The button labels and the Remove state only change
        // when the card is built again.
        var installed = Platform.CLI.ObdevelCLIInstall.Installed;
        var install = installed ? Button("Reinstall", () => Run(true)) : Button("Install", () => Run(true));
        var remove = Button("Remove", () => Run(false));
        // Remove is enabled and styled as secondary only when the CLI is installed.
        remove.Tag = installed ? "secondary" : null;
        remove.IsEnabled = installed;
        var manual = new PlainButton { Content = showsCliManual ? "Hide Manual" : "Show Manual" };
        manual.Click += (_, _) => { showsCliManual = !showsCliManual; window.Refresh(); };

        var cliLine = new Grid { ColumnSpacing = 14, Children = { label, Right(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { install, remove, manual } }) } };

        // The error card takes the second slot only when an error is stored. In the other case,
        // null goes into PageItems.
        var withError = PageItems([cliLine, cliInstallError is not null ? ErrorCard(cliInstallError) : null]);

        return showsCliManual
            ? new Settings.SettingsCard { Header = withError, Description = CliManual(), ContentAlignment = ContentAlignment.Vertical }
            : new Settings.SettingsCard { Header = withError };
    }

    /// <summary>
    /// Builds the manual panel with a ready-made symlink command and a Copy button that confirms in
    /// the status line below.
    /// </summary>
    static UIElement CliManual()
    {
        // The link target is the obdevel file next to the running executable, quoted so spaces in
        // the path survive. For example, a process at /Applications/X.app/Contents/MacOS/X yields
        // ln -s "/Applications/X.app/Contents/MacOS/obdevel" ~/.local/bin/.
        var command = $"ln -s \"{System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Environment.ProcessPath)!, "obdevel")}\" ~/.local/bin/";
        var panel = new StackPanel { Spacing = 0 };
        var output = new TextBlock { Text = "", Foreground = Secondary, FontSize = 12.5, IsTextSelectionEnabled = true, ContextFlyout = null, Margin = new Thickness(0, 12, 0, 0) };

        panel.Children.Add(Wrapped("Building obdevel only creates the CLI at Contents/MacOS/obdevel inside the app. It's not symlinked anywhere, so ~/.local/bin stays empty. Copy this command into Terminal and run it. The symlink then points there and keeps working after each rebuild.", Secondary));
        var copy = new PlainButton { Content = "Copy" };
        copy.Click += (_, _) => { Copy(command); output.Text = "Copied to clipboard."; output.Foreground = Accent; };
        panel.Children.Add(new Grid { ColumnSpacing = 12, Margin = new Thickness(0, 12, 0, 0), Children =
        {
            new TextBlock { FontFamily = new FontFamily("Menlo"), FontSize = 12, Text = command, TextWrapping = TextWrapping.Wrap },
            Right(copy)
        } });
        panel.Children.Add(output);

        return panel;
    }
    #endregion
    #region AI setup
    /// <summary>
    /// These hold the last key-check error and whether a check is in progress, so the results
    /// outlive the rebuild that each Refresh causes.
    /// </summary>
    static string? welrobexProblem = null;
    static bool welrobexChecking = false;
    /// <summary>
    /// Builds the API key card. Valid is read once per build and picks the status text and its
    /// colour.
    /// </summary>
    static Settings.SettingsCard AI(SettingsWindow window)
    {
        var valid = Platform.AI.Welrobex.Configured;
        var field = new PasswordBox { PlaceholderText = "Get API key from api-portal.example, then paste here", Margin = new Thickness(16, 0, 16, 0) };
        PlainButton? save = null;

        // This is async void because it runs from a button and a key handler. The key is saved
        // only if Test finishes without throwing, and a thrown message becomes welrobexProblem.
        async void Save()
        {
            var key = field.Password.Trim();
            // Empty input and re-entry while a check is running are ignored. Without the
            // welrobexChecking guard, a second Enter could start an overlapping Test.
            if (key.Length is 0 || welrobexChecking) return;
            welrobexChecking = true;
            welrobexProblem = null;
            window.Refresh();
            try { await Platform.AI.Welrobex.Test(key); Platform.AI.Welrobex.SetApiKey(key); }
            catch (Exception e) { welrobexProblem = e.Message; }
            finally { welrobexChecking = false; }
            window.Refresh();
        }

        // Save is enabled only while the trimmed text is non-empty and no check is running. The
        // null-forgiving save! holds because save is assigned below, before any typing can raise
        // this event.
        field.PasswordChanged += (_, _) => save!.IsEnabled = field.Password.Trim().Length > 0 && !welrobexChecking;
        field.KeyDown += (_, e) => { if (e.Key is Windows.System.VirtualKey.Enter) { Save(); e.Handled = true; } };
        save = Button("Save", Save);
        save.IsEnabled = false;

        var text = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children =
        {
            new TextBlock { Text = valid ? "✓ obdevel's API is working!" : "Saving API key activates obdevel's AI model in settings.", Foreground = valid ? Accent : Secondary, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center },
            Button("Remove", () => { Platform.AI.Welrobex.SetApiKey(null); window.Refresh(); })
        } };
        var link = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new TextBlock { Text = "Get it at: ", Foreground = Secondary, FontSize = 12.5 }, InLine("api-portal.example", "https://api-portal.example") } };

        return new Settings.SettingsCard
        {
            Header = PageItems([new TextBlock { Text = "API key saves in device's keychain. It's never sent to obdevel or any other servers.", Foreground = Secondary, FontSize = 12.5, TextWrapping = TextWrapping.Wrap }, link,
                new Grid { ColumnSpacing = 8, Children = { field, Right(save) } }, text.WithVisible(Platform.AI.Welrobex.Configured), welrobexProblem is { } p ? Wrapped(p, Color.FromArgb(255, 237, 106, 94)) : null
            ]),
            ContentAlignment = ContentAlignment.Vertical
        };
    }

    static string? classifierCustomStatus = null;
    static List<AIModel> classifierCustomModels = [];
    static bool classifierCustomFailed = false;

    /// <summary>
    /// The toggle writes the chosen tag, default or custom, under the classifier's mode key. The
    /// description either embeds the custom provider card or gives a one-line note.
    /// </summary>
    static Settings.SettingsCard Typing(SettingsWindow window)
    {
        ToggleSwitch toggle = Toggle([("Default", "default" ), ("Custom Provider", "custom")], EmailClassifier.Mode, (sender, _) => { Platform.AppSettings.SetString(EmailClassifier.ModeKey, ((ToggleSwitch)sender).Tag as string); window.Refresh(); });
        return new()
        {
            Header = Titled("Email Sorting", toggle),
            Description = EmailClassifier.Mode == "custom" ? Page("You typed emails go through this model to sort each one.", ClassifierCustom(window), PrivacyNote("Sorting runs on your Mac. All AI runs are visible via API usage on your provider's website.")) : new StackPanel { Children = { new TextBlock { Text = "You typed emails go through obdevel's AI model to sort each one.", Foreground = Secondary, FontSize = 12.5, TextWrapping = TextWrapping.Wrap } } }
        };
    }

    /// <summary>
    /// Has two branches. Without a custom API key it shows the setup form and the provider presets.
    /// With a key it shows the model picker and the test controls. Both branches share the same
    /// Test routine and model box.
    /// </summary>
    static Settings.SettingsCard ClassifierCustom(SettingsWindow window)
    {
        var baseUrl = EmailClassifier.CustomBaseUrl;
        var model = new TextBox { PlaceholderText = "gpt-4.1-mini", Text = EmailClassifier.CustomModel, MaxLength = 180, MinWidth = 180 };
        // Each keystroke saves the trimmed model name straight away, so there is no separate Save
        // for the model.
        model.TextChanged += (_, _) => Platform.AppSettings.SetString("classifierCustom.model", model.Text.Trim());

        // The string "checking" works as an in-progress marker in classifierCustomStatus. A second
        // Test while it is set, or a Test with no base URL, returns without doing anything.
        async void Test()
        {
            var url = EmailClassifier.CustomBaseUrl;
            if (url is null || classifierCustomStatus is "checking") return;
            classifierCustomStatus = "checking";
            window.Refresh();
            try
            {
                classifierCustomModels = await AIClient.Models(AIProvider.Custom, EmailClassifier.CustomApiKey, url);
                classifierCustomFailed = false;
                // An empty list still counts as a connection, because a call that does not throw
                // means the server answered.
                classifierCustomStatus = classifierCustomModels.Count == 0 ? "✓ Connected" : $"✓ Connected · {classifierCustomModels.Count} models";
                // If no model is set and the server lists exactly one, that model is picked on its
                // own. With two or more, the user has to choose.
                if (EmailClassifier.CustomModel.Length == 0 && classifierCustomModels.Count == 1) Platform.AppSettings.SetString("classifierCustom.model", classifierCustomModels[0].Id);
            }
            catch (Exception e) { classifierCustomFailed = true; classifierCustomStatus = e.Message; }
            window.Refresh();
        }

        if (EmailClassifier.CustomApiKey is null)
        {
            var field = new PasswordBox { PlaceholderText = "Model API key", MaxLength = 1000, MinWidth = 180 };
            // A blank or whitespace-only key is ignored. After saving, the refresh builds the
            // other branch, because CustomApiKey is no longer null.
            System.Action save = () => { var key = field.Password.Trim(); if (key.Length > 0) { Platform.AI.EmailClassifier.SetCustomApiKey(key); window.Refresh(); } };
            field.KeyDown += (_, e) => { if (e.Key is Windows.System.VirtualKey.Enter) { save(); e.Handled = true; }};

            var serverUrl = baseUrl is null ? (FrameworkElement)InLine("Not set yet.") : InLine(
                $"{baseUrl.GetLeftPart(UriPartial.Authority)}/v1",
                baseUrl.GetLeftPart(UriPartial.Authority));
            var items = new StackPanel { Spacing = 12, Children = { PageItems([new TextBlock { Text = "Set up", Foreground = Secondary, FontSize = 12, Margin = new Thickness(2, 2, 2, 6) },
                Titled("Name", new TextBox { Text = EmailClassifier.CustomName, PlaceholderText = "Provider name", MaxLength = 120, MinWidth = 180 }), Titled("API key", field), Titled("Model", model),
                Titled("Server", serverUrl), new TextBlock { Text = "The OpenAI API path /v1/chat/completions is added after the Server.", Foreground = Secondary, FontSize = 10.5, Margin = new Thickness(2, -2, 0, 2), TextWrapping = TextWrapping.Wrap }]) } };
            // Presets are listed only while no test status is stored, so they disappear once a
            // test has started or finished.
            if (classifierCustomStatus is null)
            foreach (var p in CustomAI.Presets)
            {
                var setUp = new PlainButton { Content = "Set up" };
                // A preset writes its name and base URL and clears the model. It also clears the
                // status and the model list, so results from the previous server are not shown for
                // the new one.
                setUp.Click += (_, _) => { Platform.AppSettings.SetString("classifierCustom.name", p.Name); Platform.AppSettings.SetString("classifierCustom.baseURL", p.BaseUrl); Platform.AppSettings.SetString("classifierCustom.model", null); classifierCustomStatus = null; classifierCustomModels = new List<AIModel>(); window.Refresh(); };
                var row = Titled(p.Name, setUp);
                items.Children.Add(row);
            }
            var test = Button("Test", Test);
            test.IsEnabled = classifierCustomStatus != "checking";
            // Status colour: grey while checking or before any test, the failure colour after an
            // exception, and the accent colour after a success.
            return new() { Header = new StackPanel { Spacing = 12, Children = { items, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { test, InLine(classifierCustomStatus ?? "Not working yet. Provide API key, verify the model exists, dial in the API server.", classifierCustomStatus is "checking" or null ? Secondary : classifierCustomFailed ? Couldnt : Accent, 1000) } } } }, ContentAlignment = ContentAlignment.Vertical };
        }

        // The flyout lists the models from the last successful Test. Before any test the list is
        // empty and the Models button is disabled.
        var models = new MenuFlyout();
        foreach (var m in classifierCustomModels)
        {
            var id = m.Id;
            var item = new MenuFlyoutItem { Text = id };
            // Setting model.Text raises TextChanged, which saves the id. Earlier sorting is
            // dropped because it came from a different model.
            item.Click += (_, _) => { model.Text = id; MailTriage.Shared.ForgetSorting(); };
            models.Items.Add(item);
        }

        // A known preset is named by matching its normalized base URL against the stored one. In
        // the other case the raw authority is shown.
        var details = PageItems([Titled("Model:", model), CustomAI.Presets.FirstOrDefault(p => CustomAI.Normalized(p.BaseUrl) == baseUrl) is { } preset ? Wrapped($"Server: {preset.Name}") : Wrapped($"Custom server is {baseUrl?.GetLeftPart(UriPartial.Authority) ?? "not set yet"}")]);
        return new() { Header = new StackPanel { Spacing = 12, Children = { new TextBlock { Text = EmailClassifier.CustomApiKey is null ? "Provider API key" : "Your API key is saved away.", Foreground = EmailClassifier.CustomApiKey is null ? Couldnt : Accent, FontWeight = FontWeights.SemiBold }, details, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new PlainButton { Content = "Models...", Flyout = models, IsEnabled = classifierCustomModels.Count > 0 }, Button("Test", Test), Button("Remove Key", () => { Platform.AI.EmailClassifier.SetCustomApiKey(null); window.Refresh(); }), InLine(EmailClassifier.CustomApiKey is null ? "Provide API key" : classifierCustomStatus ?? (classifierCustomModels.Count == 0 ? "The custom API isn't set up yet." : $"✓ Connected · {classifierCustomModels.Count} models"), EmailClassifier.CustomApiKey is null ? Couldnt : classifierCustomFailed ? Couldnt : classifierCustomStatus?.StartsWith("checking") is true ? Secondary : Accent, spacing: 12) } } } }, ContentAlignment = ContentAlignment.Vertical };
    }
    #endregion
    #region Triager
    /// <summary>
    /// Builds the triager card, which has a sorting-mode toggle and an in-place editor for the list
    /// of triage groups. The editor checks the list and saves it on every edit.
    /// </summary>
    static Settings.SettingsCard Triager(SettingsWindow window)
    {
        var question = new TextBlock { Text = "How do you want sorting to work?", Foreground = Secondary, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 2, 0, 0) };
        // Any stored mode other than svm shows as the llm option.
        var toggle = Toggle([("LLM sorting Default", "svm" ), ("Custom LLM Sorting", "llm")], AppSettings.GetString(MailTriage.ModeKey) is "svm" ? "svm" : "llm", (sender, _) =>
        {
            // Only svm is stored. Choosing llm removes the key, which the read above already
            // treats as llm.
            AppSettings.SetString(MailTriage.ModeKey, ((ToggleSwitch)sender).Tag as string is "svm" ? "svm" : null);
            MailTriage.Shared.ForgetSorting();
            window.Refresh();
        });

        // Groups is the working copy that all the closures below share. Restore reassigns it, and
        // the closures see the new list because they capture the variable itself.
        var groups = TriageGroups.Load();
        var problemText = new TextBlock { Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 140, 130)), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        ContentDialog? dialog = null;
        PlainButton? add = null, restore = null;

        // Trims names and criteria for checking and saving. The unchanged text stays in groups so
        // the text boxes are not rewritten while the user types.
        List<TriageGroup> Cleaned() => groups.Select(g => g with { Name = g.Name.Trim(), Criteria = g.Criteria.Trim() }).ToList();

        // Checks in a fixed order: a missing name first, then a duplicate name, then missing
        // criteria. Names "Work" and " work" trim and lowercase to the same value, so together
        // they give the duplicate message.
        string? Problem()
        {
            var cleaned = Cleaned();
            if (cleaned.Any(g => g.Name.Length is 0)) return "Every group needs a name.";
            if (cleaned.Select(g => g.Name.ToLowerInvariant()).Distinct().Count() < cleaned.Count) return "Two groups have the same name.";
            return cleaned.Any(g => g.Criteria.Length is 0) ? "Describe what belongs in every group." : null;
        }

        // Runs after every edit and every rebuild. It updates the error line and the button
        // states, and saves only when Problem returns null.
        void Validate()
        {
            var problem = Problem();
            problemText.Text = problem ?? "";
            problemText.Visibility = problem is null ? Visibility.Collapsed : Visibility.Visible;
            if (dialog is not null) dialog.IsPrimaryButtonEnabled = problem is null;
            // Adding is capped at 24 groups.
            if (add is not null) add.IsEnabled = groups.Count < 24;
            // Restore is enabled only when the list differs from the defaults in content or in
            // order.
            if (restore is not null) restore.IsEnabled = !groups.SequenceEqual(TriageGroup.Defaults);
            // A list with no problem is saved as it stands; a change to the groups drops the sorting made for the old ones.
            if (problem is null && TriageGroup.Save(Cleaned())) MailTriage.Shared.ForgetSorting();
        }

        var list = new StackPanel { Spacing = 16 };

        // Rebuilds every row from groups. Each handler captures its own index, so Move, Delete and
        // text edits reach the right element until the next rebuild.
        void Rebuild()
        {
            list.Children.Clear();
            for (var i = 0; i < groups.Count; i++)
            {
                var index = i;
                var group = groups[i];

                var row = new Grid { ColumnSpacing = 8, ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto }
                } };

                // Move Up swaps with the previous group and rebuilds. It is disabled on the first
                // row, so index - 1 is never out of range. Move Down is limited on the last row in
                // the same way.
                var up = Button("", () => { var tmp = groups[index - 1]; groups[index - 1] = groups[index]; groups[index] = tmp; Rebuild(); }, "M6,15 L12,9 L18,15");
                up.IsEnabled = index > 0;
                ToolTipService.SetToolTip(up, "Move Up");
                var down = Button("", () => { var tmp = groups[index + 1]; groups[index + 1] = groups[index]; groups[index] = tmp; Rebuild(); }, "M6,9 L12,15 L18,9");
                down.IsEnabled = index < groups.Count - 1;
                ToolTipService.SetToolTip(down, "Move Down");
                row.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Children = { up, down } });

                var name = new TextBox { Text = group.Name, PlaceholderText = "e.g. Work, Travel, Receipts", FontSize = 13, FontWeight = FontWeights.SemiBold };
                // Text edits write to groups in place and check without rebuilding. A rebuild on
                // every keystroke would replace the box being typed in.
                name.TextChanged += (_, _) => { groups[index] = groups[index] with { Name = name.Text }; Validate(); };
                Grid.SetColumn(name, 1);
                row.Children.Add(name);

                var full = new CheckBox { Content = "Show in full", IsChecked = group.ShowsInFull, MinWidth = 0 };
                ToolTipService.SetToolTip(full, "Every email shows, with its first lines. Off, the newest few show by subject.");
                full.Click += (_, _) => { groups[index] = groups[index] with { ShowsInFull = full.IsChecked == true }; Validate(); };
                Grid.SetColumn(full, 2);
                row.Children.Add(full);

                var delete = Button("", () => { groups.RemoveAt(index); Rebuild(); }, "M5,7 L19,7 M10,11 L10,17 M14,11 L14,17 M6,7 L7,20 L17,20 L18,7 M9,7 L9,4 L15,4 L15,7");
                // Delete is disabled when only one group is left, so the editor never empties the
                // list.
                delete.IsEnabled = groups.Count > 1;
                ToolTipService.SetToolTip(delete, "Delete Group");
                Grid.SetColumn(delete, 3);
                row.Children.Add(delete);

                var criteria = new TextBox { Text = group.Criteria, PlaceholderText = "e.g. Anything from my team at work: questions, plans, reviews.", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 52, FontSize = 12.5, Margin = new Thickness(62, 0, 0, 0) };
                criteria.TextChanged += (_, _) => { groups[index] = groups[index] with { Criteria = criteria.Text }; Validate(); };

                list.Children.Add(new StackPanel { Spacing = 6, Children = { row, criteria } });
            }
            Validate();
        }

        // A new group gets an upper-case GUID id and an empty name and criteria. Problem therefore
        // reports a missing name, and nothing is saved until the group is filled in.
        add = Button("Add Group...", () => { groups.Add(new(Guid.NewGuid().ToString().ToUpperInvariant(), "", "", false)); Rebuild(); }, "M20 12V5H5v14h7 M15 16h6 M18 13v6");
        // ToList copies the defaults, so later edits never change TriageGroup.Defaults.
        restore = Button("Restore Default", () => { groups = TriageGroup.Defaults.ToList(); Rebuild(); });
        Rebuild();

        return new() { Header = Page(
            Wrapped("Obdevel sorts automatically with a local AI, and community patterns help to strengthen individual choices."), toggle,
            Disclosure("Near-Duplicate Detection", PrivacyNote("Obdevel remembers the content of threads the user has seen, tried, committed, to only show novel threads once.")),
            AppSettings.GetString(MailTriage.ModeKey) is "svm" ? Wrapped("One pattern-learning with the 54 categories Obdevel sorts by.") : Wrapped("This sorting is completely local, and runs on the Mac, but if you provide an API key above, the obdevel model is used.")
            , question, Wrapped("Name each group of incoming mail and the kind of email that belongs there. Every email is sorted into one. Nothing leaves your Mac."), list, problemText, new Grid { ColumnSpacing = 12, Children = { Left(add), Right(restore) } }) };
    }
    #endregion
    #region Folder Management
    /// <summary>Each account card's own selection, since the same folder name can be in several accounts.</summary>
    static readonly Dictionary<Guid, HashSet<string>> selectedFoldersByAccount = [];
    /// <summary>
    /// Builds one account's folder card. It lists the folder tree as checkable rows that show their
    /// hidden state, and offers Show, Hide, Delete and selection tools for the checked folders.
    /// </summary>
    static Settings.SettingsCard MailboxCard(string name, Platform.MailAccount account, SettingsWindow window)
    {
        var id = account.Id;
        // Gets the account's stored selection, or creates and stores an empty one. The assignment
        // expression returns the new set, so the card and the dictionary share one set.
        var selectedFolders = selectedFoldersByAccount.TryGetValue(id, out var picked) ? picked : selectedFoldersByAccount[id] = [];
        var visibility = Platform.FolderVisibility.Shared;
        var tree = Platform.MailboxStore.Shared.Folders(account);
        // Working is true for any provider other than Local. It hides the add-folder row and shows
        // the fetching message.
        var working = account.Provider is not Platform.MailProvider.Local;
        var refresh = new PlainButton { Content = "Refresh Folders" };
        refresh.IsEnabled = account.Provider is not Platform.MailProvider.Local or Platform.MailProvider.Apple;
        // The button turns itself off while the refresh is running. The window refresh afterwards
        // builds a new button in the enabled state.
        refresh.Click += async (_, _) => { refresh.IsEnabled = false; await Platform.MailboxStore.Shared.Refresh(account); window.Refresh(); };

        var addFolder = Button("+ Folder", () => ShowFolderEditor(window, account, null, null));
        addFolder.Tag = "accent";

        var items = PageItems([
            new TextBlock { Text = name, FontSize = 14, FontWeight = FontWeights.SemiBold },
            working ? null : SheetActionRow("Folder", addFolder, paddingTop: 0),
            account.Provider is Platform.MailProvider.Google or Platform.MailProvider.Microsoft ? Wrapped("Delete is only active for custom folders.") : null,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { refresh, InLine(working ? "Fetching folders from server..." : "IMAP server folder listed shown here.", spacing: 12) } }]);

        bool IsHidden(Platform.FolderNode n) => visibility.IsLeftOut(n.Mailbox, id);

        // Walks the tree depth-first, yielding each parent before its children. A with children B
        // and C yields A, B, C.
        static IEnumerable<Platform.FolderNode> Walk(IEnumerable<Platform.FolderNode> nodes)
        {
            foreach (var n in nodes)
            {
                yield return n;
                foreach (var child in Walk(n.Children)) yield return child;
            }
        }

        List<(Platform.FolderNode, FrameworkElement, TextBlock)> rows = [];
        var empty = WidthEmptyState("No folders found yet");

        var pane = new StackPanel { Spacing = 6 };
        foreach (var node in Walk(tree))
        {
            var folder = node.Mailbox;
            var hidden = IsHidden(node);
            var mark = new TextBlock { Text = hidden ? "Show" : "Hide", Foreground = Secondary, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            // selectedFolders is this account's alone, keyed by folder name.
            var pick = new CheckBox { Content = folder, IsChecked = selectedFolders.Contains(folder), MinWidth = 0 };
            // Checking or unchecking a folder changes only this account's set, then refreshes so
            // the bulk actions appear or disappear.
            pick.Click += (_, _) => { if (pick.IsChecked == true) selectedFolders.Add(folder); else selectedFolders.Remove(folder); window.Refresh(); };
            var row = new Grid { ColumnSpacing = 12, Opacity = hidden ? 0.48 : 1, Children = { pick, Right(mark) } };
            rows.Add((node, row, mark));
            pane.Children.Add(row);
        }
        // The selection keeps only the folders this account still has.
        selectedFolders.IntersectWith(rows.Select(r => r.Item1.Mailbox));
        // With no folders the empty state is shown, and the selection intersected above is empty
        // too, so the bulk bar stays hidden.
        if (rows.Count == 0) pane.Children.Add(empty);

        var selectAll = new TextBlock { Text = "Select All", FontSize = 12.5 };
        selectAll.PointerEntered += (_, _) => selectAll.Opacity = 0.8;
        selectAll.PointerExited += (_, _) => selectAll.Opacity = 1;
        var selectAllButton = new PlainButton { Content = selectAll, Tag = "secondary" };
        // Adds every listed folder to the selection. Folders already selected are left as they
        // are.
        selectAllButton.Click += (_, _) => { foreach (var (node, _, _) in rows) if (!selectedFolders.Contains(node.Mailbox)) selectedFolders.Add(node.Mailbox); window.Refresh(); };

        // A copy of the selection is passed on, so later checkbox changes do not alter the list
        // being confirmed.
        var delete = Button("Delete...", () => ConfirmDeleteFolders(window, account, selectedFolders.ToList()));
        delete.Tag = "danger";
        delete.IsEnabled = selectedFolders.Count > 0;

        // The bulk actions are visible only while at least one folder is selected. Show and Hide
        // pass a copy of the selection along with this account's id.
        var bulk = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Visibility = selectedFolders.Count > 0 ? Visibility.Visible : Visibility.Collapsed, Children =
        {
            Button("Show", () => { visibility.SetHidden(false, selectedFolders.ToList(), id); window.Refresh(); }),
            Button("Hide", () => { visibility.SetHidden(true, selectedFolders.ToList(), id); window.Refresh(); }),
            delete,
            Button("Deselect All", () => { selectedFolders.Clear(); window.Refresh(); })
        } };

        var tools = new Grid { ColumnSpacing = 12, Children = { Left(selectAllButton), Right(bulk) } };

        return new() { Header = items, Description = pane, ExtraContent = tools, ContentAlignment = ContentAlignment.Vertical };
    }
    #endregion
}
