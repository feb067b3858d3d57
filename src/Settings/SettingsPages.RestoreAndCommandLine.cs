/*
 * Builds the Restore and Command Line settings pages, along with the recovery key row, the backup
 * runner and the event reminder picker. Controls hold no state of their own: click handlers flip
 * static fields such as showsRecoveryKey, showsCliManual, restoreProblem and cliInstallError, then
 * call window.Refresh, and the next build reads those fields back. Async work (backing up, opening
 * a backup, installing the command) records its outcome in those fields before refreshing, so
 * warnings appear on the rebuilt page. The Command Line page also redraws whenever the MCP server
 * reports a change, but only while it is loaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.Backups;
using Obdevel.Platform.Calendar;
using Obdevel.Platform.CLI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Color = Windows.UI.Color;
using BackupException = Obdevel.Platform.Backups.BackupException;

namespace Obdevel.Settings;

static partial class SettingsPages
{
    // The recovery key, hidden until it's revealed, with buttons to copy it or
    // save it to a file.
    static FrameworkElement RecoveryKeyRow(string recoveryKey, SettingsWindow window)
    {
        // The real key appears only when showsRecoveryKey is set; otherwise twelve bullets show,
        // whatever the key's length.
        var label = Ui.Text(showsRecoveryKey ? recoveryKey : new string('•', 12), 13, null, Ui.Primary,
            new FontFamily("Cascadia Mono, Consolas"));
        // Selection lets the revealed key be copied by hand; while masked, only the bullets can be
        // selected.
        label.IsTextSelectionEnabled = true;
        // Toggling flips the shared flag and refreshes the window, so the row is rebuilt rather
        // than updated in place.
        var eye = EyeButton(showsRecoveryKey,
            showsRecoveryKey ? "Hide recovery key" : "Show recovery key",
            () => { showsRecoveryKey = !showsRecoveryKey; window.Refresh(); });
        // Copies the real key even while the label is masked.
        var copy = Button("Copy", () =>
        {
            var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
            data.SetText(recoveryKey);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
        }, "M8,8 L8,5 C8,4.4 8.4,4 9,4 L19,4 C19.6,4 20,4.4 20,5 L20,15 C20,15.6 19.6,16 19,16 L16,16 M5,8 L15,8 C15.6,8 16,8.4 16,9 L16,19 C16,19.6 15.6,20 15,20 L5,20 C4.4,20 4,19.6 4,19 L4,9 C4,8.4 4.4,8 5,8 Z");
        // The task is discarded, so the click returns at once while saving carries on.
        var save = Button("Save", () => _ = SaveRecoveryKey(window, recoveryKey), "M12,4 L12,15 M7.5,10.5 L12,15 L16.5,10.5 M5,19 L19,19");

        // Row 0 holds the title and note; row 1 holds the key and its buttons, right-aligned.
        var grid = new Grid { Padding = new Thickness(12, 10, 12, 10), RowSpacing = 8 };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var text = new StackPanel { Spacing = 1 };
        text.Children.Add(Ui.Text("Recovery key"));
        var note = Ui.Text("Opens your backups if you forget the password. Save it somewhere away from this PC, like a password manager.", 11.5, color: Ui.Secondary);
        note.TextWrapping = TextWrapping.Wrap;
        text.Children.Add(note);
        grid.Children.Add(text);

        var buttons = Inline(label, eye, copy, save);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetRow(buttons, 1);
        grid.Children.Add(buttons);
        return grid;
    }

    // How a folder appears: the home part shortened to ~, and anything else
    // left as it is.
    static string ShortPath(string path)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The match ignores case. With home C:\Users\x, the path C:\Users\x\Backups becomes
        // ~\Backups, and D:\Backups comes back unchanged.
        return path.StartsWith(home, StringComparison.OrdinalIgnoreCase) ? "~" + path[home.Length..] : path;
    }

    static void ShowInExplorer(string folder)
    {
        // The quotes keep a folder with spaces as one argument; any failure to start Explorer is
        // ignored and nothing is shown.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true }); }
        catch (Exception) { }
    }

    static async Task BackUpNow(string? folder, SettingsWindow window)
    {
        // Returns without changes when no folder is set or a backup is already running, so
        // repeated clicks don't start a second one.
        if (folder is null || isBackingUp)
            return;
        // The flag is set and any old problem is cleared before the first refresh, so the page
        // shows the backup as in progress while it runs.
        isBackingUp = true;
        backupProblem = null;
        window.Refresh();
        try
        {
            // When no password is stored, an empty string is passed.
            await AutoBackup.BackUp(folder, backupPassword ?? "");
        }
        catch (Exception error)
        {
            // Only backup, IO and access errors show their own message; anything else gets the
            // generic sentence.
            backupProblem = error is BackupException or IOException or UnauthorizedAccessException
                ? error.Message
                : "The backup couldn't be made.";
        }
        // Reached after success and after any caught failure alike, so the busy flag is always
        // cleared and the page redrawn.
        isBackingUp = false;
        window.Refresh();
    }

    // The Restore page: undoing the last restore, the newest backups in the
    // backup folder, and restoring from any other file.
    static FrameworkElement RestorePage(SettingsWindow window)
    {
        var sections = new List<FrameworkElement>();

        // The undo card appears only while the undo file exists, and its date is that file's last
        // write time.
        if (File.Exists(Backup.UndoFile))
        {
            var undoDate = File.GetLastWriteTime(Backup.UndoFile);
            sections.Add(Group(null, Card(Row(Mark("↶"), Palette.Gray, "Undo last restore",
                $"Puts back the settings and accounts you had before restoring, " +
                $"{undoDate.ToString("d MMM yyyy", CultureInfo.CurrentCulture)} at {undoDate.ToString("t", CultureInfo.CurrentCulture)}. Obdevel reopens.",
                control: Button("Undo Restore",
                    () => _ = OpenBackup(Backup.UndoFile, window, isUndo: true),
                    "M9,14 L4,9 L9,4 M4,9 L15,9 C18.3,9 21,11.7 21,15 C21,18.3 18.3,21 15,21 L11,21")))));
        }

        // At most ten, each labelled with the device and version that made it,
        // or its file name when it can't be read.
        var folder = BackupFolder.Folder;
        // Without a folder the list stays empty, which leads to the note below; otherwise the
        // first ten are kept in the order BackupFolder.Backups returns them.
        var backups = folder is not null
            ? BackupFolder.Backups(folder).Take(10).ToList()
            : new List<(string, DateTime)>();
        var entries = new List<FrameworkElement>();
        // The note tells apart no folder chosen at all (no chosen path and no iCloud) from a
        // folder that holds no backups yet.
        if (backups.Count == 0)
            entries.Add(Note(BackupFolder.ChosenPath is null && !BackupFolder.UsesICloud
                ? "Choose a backup folder in Backup, and the backups in it show here."
                : "No backups in your backup folder yet."));
        foreach (var (file, date) in backups)
        {
            string label;
            try
            {
                // Each listed backup is read in full just for its label. With device "Laptop" and
                // version 2.1 the label is "Laptop · Obdevel 2.1"; without a device it is "Obdevel
                // 2.1".
                var contents = Backup.Read(file);
                var device = contents.Device;
                label = device is not null ? device + " · Obdevel " + contents.AppVersion : "Obdevel " + contents.AppVersion;
            }
            catch (Exception)
            {
                // Any read failure, not only a BackupException, falls back to the bare file name,
                // so one bad file doesn't break the page.
                label = Path.GetFileName(file);
            }
            entries.Add(Row(ObdevelIconsView(ObdevelIcon.Archive), Palette.Orange,
                date.ToString("D", CultureInfo.CurrentCulture) + " at " + date.ToString("t", CultureInfo.CurrentCulture),
                label,
                control: Button("Restore", () => _ = OpenBackup(file, window, isUndo: false), "M4,12 A8,8 0 1 0 6.3,6.3 M4,4 L4,9 L9,9")));
        }
        sections.Add(Group("In your backup folder", Card(entries.ToArray())));

        sections.Add(Group(null, Card(Row(Mark("↺"), Palette.Orange,
                "Restore from another file",
                "Brings back everything in a backup, then Obdevel reopens and activates its license if this PC has none. Accounts already here stay as they are.",
            control: Button("Choose File", () => _ = PickBackupToRestore(window), FolderIcon)))));

        // Set by OpenBackup when a file can't be read, and shown until a later successful read
        // clears it.
        if (restoreProblem is not null)
            sections.Add(Group(null, Card(Note("⚠ " + restoreProblem))));

        return Page(SettingsSection.Restore, [.. sections]);
    }

    static FrameworkElement ObdevelIconsView(ObdevelIcon icon)
        => ObdevelIcons.View(icon, 14, Ui.Brush(Colors.White), ObdevelIconBadge.None, null, 1.5);

    // Reads a backup and shows what restoring it does, or says why it can't be read.
    static async Task OpenBackup(string path, SettingsWindow window, bool isUndo = false)
    {
        // Only BackupException is caught here; its message is stored and the page refreshed to
        // show it.
        BackupContents backup;
        try
        {
            backup = Backup.Read(path);
            // Clearing the problem does not refresh on its own; the warning goes away on the next
            // rebuild.
            restoreProblem = null;
        }
        catch (BackupException error)
        {
            restoreProblem = error.Message;
            window.Refresh();
            return;
        }
        // Without a page root no sheet opens. Parts can be chosen unless this is an undo.
        if (window.PageRoot is { } root)
            await ShowRestoreDialog(backup, !isUndo, isUndo, root);
    }

    /// <summary>
    /// 13-point text in the given color that wraps instead of being cut off.
    /// </summary>
    static TextBlock Wrapped(string text, Color color)
    {
        var block = Ui.Text(text, 13, null, color);
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    // How long before an event its reminder comes, or none at all.
    static FrameworkElement EventRemindersGroup()
    {
        // Each item's Tag carries its minutes as an int, and 0 reads as Off.
        var picker = new ComboBox { Width = 160, FontSize = 13 };
        foreach (var minutes in EventReminders.Choices)
            picker.Items.Add(new ComboBoxItem { Content = minutes == 0 ? "Off" : $"{minutes} min before", Tag = minutes });
        // When the stored minutes aren't among the choices, IndexOf gives -1 and Max selects the
        // first item instead.
        picker.SelectedIndex = Math.Max(0, Array.IndexOf(EventReminders.Choices, EventReminders.Minutes));
        picker.SelectionChanged += (_, _) =>
        {
            // Only items with an int Tag change the setting, so a cleared selection leaves it as
            // it is.
            if (picker.SelectedItem is ComboBoxItem { Tag: int minutes })
                EventReminders.Minutes = minutes;
        };
        return Group(null, Card(Row(ObdevelIconsView(ObdevelIcon.Calendar), Palette.Orange,
            "Event reminders",
            "A heads-up before events on your calendar, with Join for calls, as a Windows notification.",
            control: picker)));
    }

    // The Command Line page: the obdevel command, setting it up, which accounts it
    // sees and what it may do.
    static FrameworkElement CommandLinePage(SettingsWindow window)
    {
        var server = Obdevel.Platform.MCP.MCPService.Shared;
        var enabled = Obdevel.Platform.MCP.MCPService.IsEnabledFor(Obdevel.Platform.MCP.MCPService.Client.Cli);
        // With the command line turned off, the page shows Off whatever the server is doing.
        var status = enabled ? server.Status : new Obdevel.Platform.MCP.MCPService.ServerStatus.Off();
        // Only a failed status brings a detail line, its reason; running shows green, failed
        // orange, and anything else a plain secondary-colored Off.
        var (summary, color, detail) = status switch
        {
            Obdevel.Platform.MCP.MCPService.ServerStatus.Running => ("✓ Ready", (Color?)Palette.Green, null),
            Obdevel.Platform.MCP.MCPService.ServerStatus.Failed failed => ("⚠ Not running", (Color?)Palette.Orange, failed.Reason),
            _ => ("Off", null, null),
        };

        var sections = new List<FrameworkElement>
        {
            Group(null, Card(Row(SettingsWindow.Centered(SettingsSections.Icon(SettingsSection.CommandLine, 14)), SettingsSections.Tint(SettingsSection.CommandLine),
                "Let the command line use your mail",
                "The obdevel command can list, search and read your mail in a terminal, organise it, and draft emails, as you choose below.",
                control: Switch(enabled, on =>
                {
                    // The setting is saved first, then the server is updated to match it, then the
                    // page is rebuilt to show or hide the sections below.
                    Obdevel.Platform.MCP.MCPService.SetEnabled(Obdevel.Platform.MCP.MCPService.Client.Cli, on);
                    server.Update();
                    window.Refresh();
                })),
            Row(null, null, "Status", detail, Ui.Text(summary, 13, FontWeights.Medium, color ?? Ui.Secondary))),
                "obdevel talks to Obdevel.email on this PC only: your mail never passes through Obdevel.email's servers. Obdevel has to be open, and obdevel opens it if it isn't. Separate from AI apps in Settings → MCP.")
        };

        // Setup steps, accounts, permissions and activity appear only while the command line is
        // enabled.
        if (enabled)
        {
            var install = ObdevelCLIInstall.Status;
            // Step 1 shows as done when installed, step 2 when the folder is on PATH, and step 3
            // never does.
            sections.Add(Group("Set It Up", Card(
                Step(1, install == ObdevelCLIInstall.InstallStatus.Installed, InstallStep(install, window)),
                Step(2, ObdevelCLIInstall.IsOnPath, StepText("Check the terminal finds it",
                    "Open a new terminal window and run obdevel help. If " +
                    $"it says it isn't recognised, {ObdevelCLIInstall.DisplayFolder} isn't on your PATH yet: run this once in PowerShell.",
                    Snippet(ObdevelCLIInstall.PathCommand))),
                Step(3, false, StepText("Try it", "Some things to start with. obdevel help lists every command.",
                    Snippet(CliExamples)))),
                "Every command can answer with --json, for scripts. Sending always asks in the terminal first, unless you add --yes."));

            // One switch per account.
            var hidden = Obdevel.Platform.MCP.MCPService.HiddenAccountsFor(Obdevel.Platform.MCP.MCPService.Client.Cli);
            // Hidden accounts are stored as id strings, so each switch is on unless its id's
            // string is in that set.
            var accountRows = AccountStore.Shared.Accounts.Select<MailAccount, FrameworkElement>(account =>
            {
                var id = account.Id;
                return Row(AccountTile(account, 22), null, account.DisplayName,
                    account.DisplayName == account.Email ? null : account.Email,
                    control: Switch(!hidden.Contains(id.ToString()), on => Obdevel.Platform.MCP.MCPService.SetAccount(id, on, Obdevel.Platform.MCP.MCPService.Client.Cli)));
            }).ToArray();
            // The Accounts group is left out when there are no accounts.
            if (accountRows.Length > 0)
                sections.Add(Group("Accounts", Card(accountRows),
                    "obdevel never sees Trash, never deletes mail for good, never sends unless you turn it on below, and never shows one-time codes or links that sign in, confirm or reset an account."));

            sections.Add(Group("What obdevel can do", Card(
                Row(null, null, "Search and read email", "Lists mailboxes, searches, and reads emails and conversations.", control: Value("Always")),
                Permission("Organise email", "Archives, moves, marks and flags emails, and moves them to Trash or Junk. Undo works as when you do it.", "mcpAllowsChanges"),
                Permission("Draft emails", "Opens a new email or a reply in Obdevel with the text you give it, for you to review and send.", "mcpAllowsDrafts"),
                Permission("Send email", "Sends new emails and replies as you, with your signature, after asking in the terminal. Undo Send and scheduling work as when you send.", "mcpAllowsSending"),
                Permission("Change settings", "Changes how Obdevel looks and behaves. Never your accounts, keys or privacy settings.", "mcpAllowsSettings"))));

            // At most the first 30 entries in the order ActivityOf returns them, each with how
            // long ago it happened.
            var history = server.ActivityOf(Obdevel.Platform.MCP.MCPService.Client.Cli);
            if (history.Count > 0)
                sections.Add(Group("Recent activity", Card(history.Take(30).Select(entry => Row(null, null, entry.Summary, null,
                    control: Value(Ago(entry.Date)))).ToArray())));
        }

        var page = Page(SettingsSection.CommandLine, [.. sections]);
        // One delegate instance is kept so that Unloaded removes the same handler Loaded added; a
        // fresh lambda would never unsubscribe.
        EventHandler changed = (_, _) => window.Refresh();
        // Subscribing only while loaded stops pages that have been replaced from refreshing the
        // window.
        page.Loaded += (_, _) => server.Changed += changed;
        page.Unloaded += (_, _) => server.Changed -= changed;
        return page;

        // A switch for one of the command line's permissions.
        FrameworkElement Permission(string title, string detail, string key)
            => Row(null, null, title, detail,
                control: Switch(Obdevel.Platform.MCP.MCPService.Allows(Obdevel.Platform.MCP.MCPService.Client.Cli, key), on => Obdevel.Platform.MCP.MCPService.SetAllows(Obdevel.Platform.MCP.MCPService.Client.Cli, key, on)));
    }

    // The first step: installing the obdevel command, updating it, or removing it.
    static FrameworkElement InstallStep(Obdevel.Platform.CLI.ObdevelCLIInstall.InstallStatus install, SettingsWindow window)
    {
        // Installed, Elsewhere and NotInstalled each get their own text; any other status means
        // another command already sits at the path.
        var words = install == Obdevel.Platform.CLI.ObdevelCLIInstall.InstallStatus.Installed
            ? $"Installed at {Obdevel.Platform.CLI.ObdevelCLIInstall.DisplayPath}."
            : install == Obdevel.Platform.CLI.ObdevelCLIInstall.InstallStatus.Elsewhere
            ? $"{Obdevel.Platform.CLI.ObdevelCLIInstall.DisplayPath} is from another copy of Obdevel, or an earlier version. Update it to use this one."
            : install == Obdevel.Platform.CLI.ObdevelCLIInstall.InstallStatus.NotInstalled
            ? $"Puts a small obdevel.cmd that starts {App} at {Obdevel.Platform.CLI.ObdevelCLIInstall.DisplayPath}."
            : $"Another command is already at {Obdevel.Platform.CLI.ObdevelCLIInstall.DisplayPath}, so Obdevel leaves it be. Install it by hand below instead.";
        // That last case gets no button: action stays null and only the text is shown.
        var action = install == Obdevel.Platform.CLI.ObdevelCLIInstall.InstallStatus.Installed
            ? RedButton("Remove", Remove)
            : install == Obdevel.Platform.CLI.ObdevelCLIInstall.InstallStatus.Elsewhere
            ? Button("Update", Install, SortIcon)
            : install == Obdevel.Platform.CLI.ObdevelCLIInstall.InstallStatus.NotInstalled ? Button("Install", Install, "M12,4 L12,15 M7,10 L12,15 L17,10 M5,20 L19,20") : null;

        var stack = new StackPanel { Spacing = 8 };
        var row = new Grid { ColumnSpacing = 12 };
        // The text takes the remaining width and the button keeps its natural size on the right.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(StepText("Install the obdevel command", words));
        if (action is not null)
        {
            action.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(action, 1);
            row.Children.Add(action);
        }
        stack.Children.Add(row);
        // The last install or remove error shows under the row until a later attempt replaces or
        // clears it.
        if (cliInstallError is not null)
            stack.Children.Add(Footnote("⚠ " + cliInstallError, true));

        // For people who'd rather do it themselves: the exact command to run.
        var manualToggle = new PlainButton(false) { HorizontalAlignment = HorizontalAlignment.Left };
        // The chevron points down while the manual steps are open and right while they are closed.
        var chevron = MailTopBar.Stroked(showsCliManual ? "M6,9 L12,15 L18,9" : "M9,6 L15,12 L9,18", 10, Ui.Brush(Ui.Secondary));
        chevron.VerticalAlignment = VerticalAlignment.Center;
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
            Children = { chevron, Ui.Text("Install It by Hand", 12.5, color: Ui.Secondary) } };
        manualToggle.Content = label;
        // The Draw callback only recolors the label's text: white on hover, secondary color
        // otherwise.
        manualToggle.Draw = (hovered, _, _) =>
        {
            if (label.Children[1] is TextBlock text)
                text.Foreground = Ui.Brush(hovered ? Colors.White : Ui.Secondary);
        };
        // Flips the shared flag and rebuilds, which adds or drops the footnote and command below.
        manualToggle.Click += (_, _) => { showsCliManual = !showsCliManual; window.Refresh(); };
        stack.Children.Add(manualToggle);
        if (showsCliManual)
        {
            stack.Children.Add(Footnote($"To put it in WindowsApps instead, which every terminal finds without changing your PATH, run this in PowerShell.", false));
            stack.Children.Add(Snippet(Obdevel.Platform.CLI.ObdevelCLIInstall.ManualCommand));
        }
        return stack;

        // As an async void it has no caller to catch errors, so every failure except out-of-memory
        // is caught here and stored as cliInstallError. For Elsewhere, the old copy is removed
        // before installing the new one. Install returns a failure or null, and null clears the
        // error.
        async void Install()
        {
            try
            {
                if (install == Obdevel.Platform.CLI.ObdevelCLIInstall.InstallStatus.Elsewhere)
                    ObdevelCLIInstall.Remove();
                cliInstallError = await ObdevelCLIInstall.Install() is { } failure ? Filled(failure, "It couldn't be installed", ".") : null;
            }
            catch (Exception error) when (error is not OutOfMemoryException) { cliInstallError = $"It couldn't be installed: {error.Message}"; }
            window.Refresh();
        }

        // A successful removal clears any earlier error; a failed one stores its message. Either
        // way the page is rebuilt.
        void Remove()
        {
            try { ObdevelCLIInstall.Remove(); cliInstallError = null; }
            catch (Exception error) when (error is not OutOfMemoryException)
            { cliInstallError = $"It couldn't be removed: {error.Message}."; }
            window.Refresh();
        }
    }
}
