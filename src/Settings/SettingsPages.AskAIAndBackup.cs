/*
 * Builds the Ask AI and Backup settings pages as a fresh tree of elements each time they are
 * shown. Every control reads its current value from app settings, the keychain or the backup
 * service, and writes straight back when it changes. Controls whose own subtitle or layout depends
 * on their value call window.Refresh to rebuild the page. The Backup page keeps its typed
 * passwords, reveal state and expanded section in static fields, so these survive rebuilds. It
 * also subscribes once to the shared auto-backup's Changed event, which refreshes whichever window
 * last built the page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Obdevel.Settings;

internal static partial class SettingsPages
{
    // ASK AI

    private static FrameworkElement AskAIPage(SettingsWindow window)
    {
        // Read once per build. When it is false, all four groups are dimmed and Opening gains a
        // footnote pointing to the AI page.
        var isEnabled = Platform.AI.AISettings.IsEnabled;
        var opensWindow = Platform.AI.AskAISettings.OpensWindow;
        // The placement picker refreshes the window after saving, because the row's subtitle is
        // chosen from opensWindow when the page is built. The sidebar switch stores the opposite
        // of what it shows, since its key records that the sidebar is hidden. The shortcut row
        // only displays Ctrl+J, and its Change button sends the window to the Shortcuts section.
        var opening = Group("Opening", Dimmed(Card(
            Row(SettingsSections.Stroke(WindowIcon), Palette.Indigo, "Open Ask AI in", opensWindow
                ? "The sparkle button beside Compose opens a window of its own."
                : "The sparkle button beside Compose shows Ask AI beside your mail. Ctrl-click it for a window of its own.",
                Picker(["Main Window", "Separate Window"], opensWindow ? 1 : 0, i => { SetAskAISetting("aiChatOpensWindow", i == 1); window.Refresh(); }, 170), null, null),
            Row(SettingsSections.Stroke("M4,8 L14,8 L14,18 L4,18 Z M8,4 L20,4 L20,14"), Palette.Blue,
                "Keep the window in front", "The Ask AI window stays above other windows, so it's there while you read or write.",
                Switch(Platform.AI.AskAISettings.Floats, on => SetAskAISetting("askAIFloats", on)), null, null),
            Row(SettingsSections.Stroke("M3,5 L21,5 L21,19 L3,19 Z M9,5 L9,19"), Palette.Gray,
                "Show earlier chats in the window", "A list of your chats down the side of the Ask AI window.",
                Switch(Platform.AI.AskAISettings.ShowsSidebar, on => SetAskAISetting("askAISidebarHidden", !on)), null, null),
            Row(SettingsSections.Stroke("M3,5 L21,5 L21,19 L3,19 Z M15,5 L15,19"), Palette.Mint,
                "Ask AI column in Wide List", "Wide List keeps Ask AI open on the right of your mail.",
                Switch(Platform.AppSettings.GetBool("wideShowsAssistant", true), on => SetAskAISetting("wideShowsAssistant", on)), null, null),
            Row(SettingsSections.Stroke("M3,7 L21,7 L21,17 L3,17 Z M7,11 L7.01,11 M11,11 L11.01,11 M15,11 L15.01,11 M8,14 L16,14"), Palette.Gray,
                "Keyboard shortcut", "Opens and closes Ask AI from anywhere in the mail window.",
                Inline(Onboarding.Ui.Text("Ctrl+J", 13, color: Onboarding.Ui.Secondary), Button("Change",
                    () => window.Go(new SettingsPage.Section(SettingsSection.Shortcuts)))), null, null)), isEnabled),
            isEnabled ? null : "Turn on AI features in AI to use Ask AI.");

        // Stored by key, not by the label shown.
        string[] lengths = ["short", "balanced", "detailed"];
        // A missing value falls back to balanced. Any other string that isn't in the list gives
        // -1, which the picker below turns into index 1, Balanced. For example, a stored "long"
        // shows Balanced and stays stored until a choice is made.
        var currentLength = Array.IndexOf(lengths, Platform.AppSettings.GetString("askAIAnswerLength") ?? "balanced");
        // The length picker saves lengths[i], so its labels must stay in the same order as the key
        // array. The email switch refreshes because its subtitle depends on the setting. The
        // search picker stores true only for index 1, Account You're Viewing.
        var answers = Group("Answers", Card(
            Row(SettingsSections.Stroke("M4,6 L20,6 M4,10 L16,10 M4,14 L20,14 M4,18 L12,18"), Palette.Orange, "Answer length", "How much Ask AI says when you don't ask for more or less.",
                Picker(["Short", "Balanced", "Detailed"], currentLength < 0 ? 1 : currentLength, i => Platform.AppSettings.SetString("askAIAnswerLength", lengths[i]), 150), null, null),
            Row(SettingsSections.Stroke("M4,5 L20,5 L20,16 L9,16 L5,20 L5,16 L4,16 Z M8,9 L16,9 M8,12 L13,12"), Palette.Teal, "Suggest follow-up questions", "Two or three things you might ask next, under each answer.",
                Switch(Platform.AI.AskAISettings.SuggestsFollowUps, on => SetAskAISetting("askAIFollowUps", on)), null, null),
            Row(SettingsSections.Stroke("M3,9 L12,4 L21,9 L21,19 L3,19 Z M3,9 L12,14 L21,9"), Palette.Blue, "Ask about the open email",
                Platform.AI.AskAISettings.IncludesEmail ? "The email you're reading goes with your question, so you can ask about it." : "Questions are about all your mail, never just the email you're reading.",
                Switch(Platform.AI.AskAISettings.IncludesEmail, on => { SetAskAISetting("askAIIncludesEmail", on); window.Refresh(); }), null, null),
            Row(SettingsSections.Stroke("M10,4 A6,6 0 1 1 9.99,4 Z M14.5,14.5 L20,20"), Palette.Gray, "Search", "Which mail Ask AI looks through at first. You can change it in each chat.",
                Picker(["All Accounts", "Account You're Viewing"], Platform.AI.AskAISettings.SearchesViewedAccount ? 1 : 0, i => SetAskAISetting("askAISearchesViewedAccount", i == 1), 210), null, null)));

        // Starts from the stored instructions; a missing value shows as an empty box.
        var instructions = new TextBox
        {
            Text = Platform.AppSettings.GetString("askAIInstructions") ?? "",
            PlaceholderText = "For example: I run a design studio. Answer in bullet points, and call my clients by their first names.",
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 72, MaxHeight = 170, FontSize = 13,
            Margin = new Thickness(12),
        };
        // Once the text passes MaxHeight 170, it scrolls inside the box instead of growing the
        // card.
        ScrollViewer.SetVerticalScrollBarVisibility(instructions, ScrollBarVisibility.Auto);
        // Saved as it's typed, since there's no window left to save on when the page goes.
        instructions.TextChanged += delegate
        {
            // Clearing the box removes the setting rather than storing an empty string.
            Platform.AppSettings.SetString("askAIInstructions", instructions.Text.Length == 0 ? null : instructions.Text);
        };
        var about = Group("Instructions", Card(instructions),
            "Anything Ask AI should know about you, or how you'd like it to answer. It's sent with every question.");

        // Two or three questions offered to someone who hasn't asked anything yet.
        var openCard = new List<FrameworkElement>();
        // The greeting row comes first, followed by one switch for each AskAIStarters entry.
        openCard.Add(Row(Mark("✋", 0.5), Palette.Yellow, "Greeting", "\"Good morning\" and your name above the question box.",
            Switch(Platform.AI.AskAISettings.ShowsGreeting, on => SetAskAISetting("askAIShowsGreeting", on)), null, null));
        foreach (var (key, title, icon, tint) in AskAIStarters)
        {
            // Each starter has its own setting key. A key that was never written reads as on, so
            // every suggestion starts out shown.
            var settingKey = Platform.AI.AskAISettings.ShowsStarterKey(key);
            openCard.Add(Row(SettingsSections.Stroke(icon), tint, title, null,
                Switch(Platform.AppSettings.GetBool(settingKey, true), on => SetAskAISetting(settingKey, on)), null, null));
        }
        var opens = Group("Before your first question", Card([.. openCard]), "Suggestions are questions you can ask with one click.");

        // Opening is already dimmed inside its card, so only the other three groups are wrapped
        // here.
        return Page(SettingsSection.AskAi, [opening, Dimmed(answers, isEnabled), Dimmed(about, isEnabled), Dimmed(opens, isEnabled)]);
    }

    // BACKUP

    private static FrameworkElement BackupPage(SettingsWindow window)
    {
        // Kept in a static field so the Changed handler, which is added only once, refreshes the
        // window that most recently built this page.
        backupWindow = window;
        // Once for the process, because nothing here ever comes off its events.
        if (!watchesAutoBackup)
        {
            watchesAutoBackup = true;
            // TryEnqueue runs the refresh on the window's own UI thread, whichever thread raises
            // Changed. Before any page has been built, the ?. makes this do nothing.
            Platform.Backups.AutoBackup.Shared.Changed += delegate
            {
                backupWindow?.DispatcherQueue.TryEnqueue(SettingsWindowRefresh);
            };
        }

        // The password is kept as it's typed, because the page goes when you click elsewhere.
        backupPassword ??= Platform.Keychain.Get("backup-password") ?? "";
        // The confirmation starts equal to the password, so a password loaded from the keychain
        // counts as ready without being typed twice. Both fields are filled only while they are
        // still null, so what was typed survives rebuilds.
        backupConfirmation ??= backupPassword;
        var icloud = Platform.Backups.BackupFolder.UsesICloud;
        var folder = Platform.Backups.BackupFolder.Folder;
        // Ready means at least 8 characters and an exact match. For example, "abcdefgh" typed
        // twice is ready, but "abcdefg" typed twice is not, and neither is "abcdefgh" with an
        // empty confirmation.
        var passwordIsReady = backupPassword.Length >= 8 && backupPassword == backupConfirmation;
        var key = Platform.Keychain.Get("backup-recovery-key") ?? "";

        var steps = new List<FrameworkElement>();
        // Turning iCloud on puts the password that TurnOnICloud returns into both fields; turning
        // it off only sets backupUsesICloud to false. Either way, the last problem is cleared and
        // the backup state is evaluated again at once with force: true.
        var source = new List<FrameworkElement>
        {
            Row(SettingsSections.Stroke("M7,18 L17,18 C19.8,18 22,15.8 22,13 C22,10.4 20,8.2 17.5,8 C16.6,5.1 14,3 11,3 C7.4,3 4.5,5.8 4.3,9.4 C2.4,10.1 1,11.9 1,14 C1,16.2 2.8,18 5,18 Z", 13), Palette.Blue, "Back up to iCloud automatically", "Every day, into Obdevel's folder in iCloud Drive, locked with a password kept in Windows Credential Manager. Nothing else to set up.",
                Switch(icloud, enabled => { if (enabled) backupPassword = backupConfirmation = Platform.Backups.AutoBackup.Shared.TurnOnICloud(); else Platform.AppSettings.Set("backupUsesICloud", enabled); backupProblem = null; Platform.Backups.AutoBackup.Shared.Evaluate(force: true); }), null, null),
        };
        // iCloud is chosen but no folder was resolved. The note explains what is needed, and steps
        // 2 and 3 stay dimmed because both need a folder.
        if (icloud && folder == null) source.Add(Note("iCloud Drive isn't available. Install iCloud for Windows, sign in to iCloud and turn on iCloud Drive."));
        steps.Add(Group(null, Card([.. source])));

        List<FrameworkElement> where = [];
        // With iCloud the folder is fixed, so only Show in File Explorer is offered. Otherwise
        // Choose Folder becomes Change once a folder exists.
        if (folder != null) where.Add(Button("Show in File Explorer", () => ShowInExplorer(folder), FolderIcon));
        if (!icloud) where.Add(Button(folder == null ? "Choose Folder" : "Change", () => _ = ChooseBackupFolder(window), FolderIcon));
        // The detail covers three cases: iCloud; no reachable folder; and a reachable folder,
        // shown by its short path. With no reachable folder, a remembered ChosenPath means its
        // drive is missing, and no ChosenPath means nothing was chosen. Step 1 is always enabled
        // and counts as done once a folder exists.
        steps.Add(Group(null, Card(BackupStep(1, "Choose where to keep backups", isDone: folder != null, isEnabled: true,
            detail: icloud ? "iCloud Drive, in Obdevel's folder."
                : folder == null ? Platform.Backups.BackupFolder.ChosenPath is { } chosen ? $"{ShortPath(chosen)} can't be reached. Plug in its drive, or choose another folder." : "A folder on this PC, in iCloud Drive or OneDrive, or on an external drive."
                : ShortPath(folder), accessory: where.Count > 0 ? Inline([.. where]) : null))));

        // Both boxes start from the kept values and the current reveal state, so a rebuild shows
        // what was already typed.
        var backupPasswordBox = BackupPasswordBox("At least 8 characters", backupPassword);
        var confirmationBox = BackupPasswordBox("Type it again", backupConfirmation);
        var status = Onboarding.Ui.Text("", 12, color: Onboarding.Ui.Secondary);
        status.TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap;
        status.Margin = new Thickness(14, 0, 14, 10);
        // Shows one message at a time, checking length first. A password of 1 to 7 characters says
        // so. Otherwise, a non-empty confirmation that differs reports a mismatch. An empty
        // password, or an empty confirmation with a long enough password, shows nothing.
        void RefreshBackupStatus() => status.Text = backupPassword.Length > 0 && backupPassword.Length < 8 ? "At least 8 characters."
            : backupConfirmation.Length > 0 && backupPassword != backupConfirmation ? "The passwords don't match." : "";
        // Once it's ready, what is typed is kept where the scheduled backup and the restore dialog read it.
        void Typed()
        {
            RefreshBackupStatus();
            // The keychain is written only when the pair is ready, so a half-typed password never
            // replaces a stored one. The backup state is evaluated again on every keystroke either
            // way.
            if (backupPassword.Length >= 8 && backupPassword == backupConfirmation) Platform.Keychain.Set(Platform.Backups.BackupLock.PasswordAccount, backupPassword);
            Platform.Backups.AutoBackup.Shared.Evaluate(force: true);
        }
        // Each box updates its own static field before Typed checks the pair.
        backupPasswordBox.PasswordChanged += delegate { backupPassword = backupPasswordBox.Password; Typed(); };
        confirmationBox.PasswordChanged += (_, _) => { backupConfirmation = confirmationBox.Password; Typed(); };
        RefreshBackupStatus();
        // The toggle flips the static reveal state and sets both boxes directly, without
        // rebuilding the page.
        var eye = EyeButton(backupIsRevealed, backupIsRevealed ? "Hide password" : "Show password", delegate
        {
            backupIsRevealed = !backupIsRevealed;
            backupPasswordBox.PasswordRevealMode = backupIsRevealed ? PasswordRevealMode.Visible : PasswordRevealMode.Hidden;
            confirmationBox.PasswordRevealMode = backupIsRevealed ? PasswordRevealMode.Visible : PasswordRevealMode.Hidden;
        });
        // Step 2 is enabled only once step 1 has a folder. The empty Border, 28 wide, beside the
        // confirmation box takes the eye button's place so the two boxes line up.
        List<FrameworkElement> locked =
        [
            BackupStep(2, "Set a backup password", "It locks the passwords, API keys and license inside your backups. You'll need it to restore, so keep it somewhere safe.", isDone: passwordIsReady, isEnabled: folder != null, accessory: null),
            Row(null, null, "Password", null, Inline(backupPasswordBox, eye), null, null),
            Row(null, null, "Confirm Password", null, Inline(confirmationBox, new Border { Width = 28 }), null, null),
            status,
        ];
        // The recovery key row appears only when the password is ready and a key is already
        // stored.
        if (passwordIsReady && key.Length > 0) locked.Add(RecoveryKeyRow(key, window));
        steps.Add(Dimmed(Group(null, Card([.. locked])), folder != null));

        // Time counts minutes after midnight. For example, 570 added to today's midnight gives
        // 9:30, printed in the user's short time format.
        var when = DateTime.Today.AddMinutes(Platform.Backups.AutoBackup.Time).ToString("t", CultureInfo.CurrentCulture);
        // Off has no sentence; its null is dropped when the step's detail is joined below.
        var scheduled = Platform.Backups.AutoBackup.Schedule switch
        {
            Platform.Backups.BackupSchedule.Daily => "Backs up every day at " + when + ".",
            Platform.Backups.BackupSchedule.Weekly => "Backs up every week at " + when + ".",
            _ => null,
        };
        var last = Platform.Backups.AutoBackup.LastBackup is { } date
            ? $"Last backed up {date.LocalDateTime:d MMM yyyy} at {date.LocalDateTime:t}."
            : "Saves everything to one file in your folder. Your mail stays on your mail server.";
        var backUpNow = Button("Back Up Now", delegate
        {
            _ = BackUpNow(folder, window);
        }, "M12,3 L12,15 M7,10 L12,15 L17,10 M4,19 L20,19");
        // Enabled only with a folder, a ready password and no backup already running. While a
        // backup runs, a ProgressRing sits beside the button.
        backUpNow.IsEnabled = folder != null && passwordIsReady && !isBackingUp;
        var trailing = isBackingUp ? Inline(new ProgressRing { Width = RulePanelRadius, Height = RulePanelRadius, IsActive = true }, backUpNow) : (FrameworkElement)backUpNow;
        var schedulePicker = new ComboBox { Width = 160, FontSize = 13 };
        foreach (var (title, value) in new[] { ("Off", Platform.Backups.BackupSchedule.Off), ("Every day", Platform.Backups.BackupSchedule.Daily), ("Every week", Platform.Backups.BackupSchedule.Weekly) })
            schedulePicker.Items.Add(new ComboBoxItem { Content = title, Tag = value });
        // The cast uses the schedule's enum value as the item index, so the items must stay in the
        // Off, Daily, Weekly order of that enum. SelectedIndex is set before SelectionChanged is
        // attached, so building the page doesn't write the setting.
        schedulePicker.SelectedIndex = (int)Platform.Backups.AutoBackup.Schedule;
        schedulePicker.SelectionChanged += delegate
        {
            // A missing selection or tag counts as Off.
            Platform.Backups.AutoBackup.Schedule = (Platform.Backups.BackupSchedule)((schedulePicker.SelectedItem as ComboBoxItem)?.Tag ?? Platform.Backups.BackupSchedule.Off);
            Platform.Backups.AutoBackup.Shared.Reschedule();
        };
        List<FrameworkElement> automatic = [];
        // Step 3 is done once any backup has been made. With a daily schedule and no backup yet,
        // the detail reads "Backs up every day at 9:30. Saves everything to one file…".
        automatic.Add(BackupStep(3, "Back up", string.Join(" ", new[] { scheduled, last }.Where(t => t != null)), isDone: Platform.Backups.AutoBackup.LastBackup != null, isEnabled: folder != null && passwordIsReady, accessory: trailing));
        automatic.Add(Row(null, null, "Back up automatically", null, schedulePicker, null, null));
        // The time row appears only when the schedule isn't Off.
        if (Platform.Backups.AutoBackup.Schedule != Platform.Backups.BackupSchedule.Off)
        {
            var clock = new TimePicker { Time = TimeSpan.FromMinutes(Platform.Backups.AutoBackup.Time), MinuteIncrement = 1 };
            clock.SelectedTimeChanged += delegate
            {
                // A cleared picker has no SelectedTime and is ignored. A pick of 18:45 is stored
                // as 1125 minutes.
                if (clock.SelectedTime is { } picked)
                {
                    Platform.Backups.AutoBackup.Time = (int)picked.TotalMinutes;
                    Platform.Backups.AutoBackup.Shared.Reschedule();
                }
            };
            automatic.Add(Row(null, null, "At", null, clock, null, null));
        }
        var eachPicker = new ComboBox { Width = 260, FontSize = 13 };
        eachPicker.Items.Add(new ComboBoxItem { Content = "Makes a new file, keeping the last 30", Tag = false });
        eachPicker.Items.Add(new ComboBoxItem { Content = "Replaces the last one", Tag = true });
        // Tag true means the last file is replaced, shown at index 1. The `is true` check reads a
        // missing tag as false.
        eachPicker.SelectedIndex = Platform.Backups.AutoBackup.ReplacesFile ? 1 : 0;
        eachPicker.SelectionChanged += delegate
        {
            Platform.Backups.AutoBackup.ReplacesFile = (eachPicker.SelectedItem as ComboBoxItem)?.Tag is true;
            Platform.Backups.AutoBackup.Shared.Evaluate(force: true);
        };
        automatic.Add(Row(null, null, "Each backup", null, eachPicker, null, null));
        // Tapping the row flips the static showsIncluded and rebuilds the page, which adds or
        // removes the note below. The chevron and the ItemStatus follow the same flag.
        var what = Row(MailTopBarStroked(showsIncluded ? "M6,9 L12,15 L18,9" : "M9,6 L15,12 L9,18"), null, "What's included", null, null, () => { showsIncluded = !showsIncluded; window.Refresh(); }, null);
        AutomationProperties.SetItemStatus(what, showsIncluded ? "Expanded" : "Collapsed");
        automatic.Add(what);
        if (showsIncluded) automatic.Add(Note("Every setting, your accounts and their passwords, API keys, your license, signatures, templates, labels and which emails have them, snoozes, follow-ups, email classifier groups, Ask AI chats and scheduled emails."));
        // A problem set on this page takes priority over the service's last automatic error. The
        // iCloud switch clears it.
        var problem = backupProblem ?? (Platform.Backups.AutoBackup.LastError is { } failure ? "The last automatic backup didn't work: " + failure : null);
        if (problem != null)
        {
            var warning = Onboarding.Ui.Text("⚠ " + problem, 12.5, color: Onboarding.Ui.Secondary);
            warning.TextWrapping = TextWrapping.Wrap;
            warning.Margin = new Thickness(14, 10, 14, 12);
            automatic.Add(warning);
        }
        // The whole step stays dimmed until there is both a folder and a ready password.
        steps.Add(Dimmed(Group(null, Card([.. automatic])), folder != null && passwordIsReady));

        return Page(SettingsSection.Backup, [.. steps]);
    }

    /// <summary>
    /// Draws the chevron for What's included at size 11 in the secondary colour.
    /// </summary>
    private static FrameworkElement MailTopBarStroked(string data) => Obdevel.Mail.MailTopBar.Stroked(data, 11, Onboarding.Ui.Brush(Onboarding.Ui.Secondary));

    private static void SettingsWindowRefresh()
    {
        // Any exception from Refresh is swallowed, so it never escapes the queued callback.
        try { backupWindow?.Refresh(); } catch { }
    }

    /// A numbered step, with a tick once it's done.
    private static FrameworkElement BackupStep(int number, string title, string detail, bool isDone, bool isEnabled, FrameworkElement? accessory)
    {
        // Three columns: the badge sized to fit, the text taking the rest, and the accessory, if
        // any, sized to fit on the right.
        var grid = new Grid { Padding = new Thickness(12, 12, 12, 12), ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var mark = isDone
            ? Obdevel.Mail.MailTopBar.Stroked("M6,12.5 L10.5,17 L18,8", 12, Onboarding.Ui.Brush(Colors.White))
            : Onboarding.Ui.Text(number.ToString(CultureInfo.CurrentCulture), 13, FontWeights.Bold, Colors.White);
        // Green when done, accent when enabled and faint white otherwise. Done wins even on a
        // disabled step.
        var badge = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), VerticalAlignment = VerticalAlignment.Center, Background = Onboarding.Ui.Brush(isDone ? Palette.Green : isEnabled ? Onboarding.Ui.Accent : Onboarding.Ui.White(0.25)), Child = SettingsWindow.Centered(mark) };
        grid.Children.Add(badge);

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Onboarding.Ui.Text(title, 13.5, FontWeights.SemiBold));
        var subtitle = Onboarding.Ui.Text(detail, 12, color: Onboarding.Ui.Secondary);
        subtitle.TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap;
        text.Children.Add(subtitle);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        // The accessible name carries the number and the state, for example "Step 2: Set a backup
        // password, done".
        AutomationProperties.SetName(text, $"Step {number}: {title}{(isDone ? ", done" : "")}");
        if (accessory != null)
        {
            accessory.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(accessory, 2);
            grid.Children.Add(accessory);
        }
        return grid;
    }

    /// <summary>
    /// Reads the static reveal state, so boxes made during a rebuild match what the eye button last
    /// chose.
    /// </summary>
    private static PasswordBox BackupPasswordBox(string placeholder, string value) => new()
    {
        Password = value, PlaceholderText = placeholder, Width = 220, FontSize = 13,
        PasswordRevealMode = backupIsRevealed ? PasswordRevealMode.Visible : PasswordRevealMode.Hidden,
    };

    /// A flat button with an open or crossed-out eye.
    private static Onboarding.PlainButton EyeButton(bool isOpen, string help, Action action)
    {
        var holder = new Border { Width = 22, Height = 22 };
        // Draw builds the glyph again on each call with the hover flag. It is brighter while
        // hovering (0.85) than at rest (0.55).
        var eye = new Onboarding.PlainButton(false)
        {
            Content = holder,
            Draw = (hovering, _, _) => holder.Child = SettingsWindow.Centered(Obdevel.Mail.MailTopBar.Stroked(
                isOpen ? "M3,3 L21,21 M10.6,6.1 C11.1,6 11.5,6 12,6 C17,6 20.5,10 21.5,12 C21,13 20.2,14.2 19,15.2 M6.6,6.6 C4.6,7.8 3.2,9.7 2.5,12 C3.5,14 7,18 12,18 C13.8,18 15.4,17.5 16.7,16.7 M9.9,9.9 C9.3,10.5 9,11.2 9,12 C9,13.7 10.3,15 12,15 C12.8,15 13.5,14.7 14.1,14.1"
                : "M2.5,12 C3.5,10 7,6 12,6 C17,6 20.5,10 21.5,12 C20.5,14 17,18 12,18 C7,18 3.5,14 2.5,12 Z M12,9 A3,3 0 1 1 11.99,9 Z", 14, Onboarding.Ui.Brush(Onboarding.Ui.White(hovering ? 0.85 : 0.55)))),
        };
        eye.Click += (_, _) => action();
        ToolTipService.SetToolTip(eye, help);
        // The button shows only an icon, so the help text serves as both its tooltip and its
        // accessible name.
        AutomationProperties.SetName(eye, help);
        return eye;
    }
}
