/*
 * Builds the settings dialogs for backups, mail folders and the app icon. A backup file chosen in
 * a picker goes to OpenBackup. ShowRestoreDialog keeps its controls in a RestoreDialogState, and
 * checkbox and unlock helpers report back to that state through their Owner field. The folder
 * dialog works the same way through a FolderEditor. ShowAppIcon keeps rendered PNG bytes in the
 * shared IconCache, so repeat requests for the same icon skip rendering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.Backups;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Obdevel.Settings;

internal static partial class SettingsPages
{
	/// <summary>
	/// Cancelling the picker gives a null file and does nothing. Any exception, from the picker or
	/// from OpenBackup, is swallowed, so the caller never sees a failure.
	/// </summary>
	internal static async Task PickBackupToRestore(SettingsWindow window)
	{
		try
		{
			var picker = new FileOpenPicker
			{
				SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
				CommitButtonText = "Restore",
				FileTypeFilter = { ".bloopbackup", ".json" },
			};
			// A picker in a desktop WinUI app needs its owner window handle before it can be
			// shown.
			InitializeWithWindow.Initialize(picker, window.Handle);
			StorageFile file = await picker.PickSingleFileAsync();
			if (file != null)
				await OpenBackup(file.Path, window, false);
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Each call gets its own RestoreDialogState, which the dialog's controls and event handlers
	/// share. The task completes when the dialog closes.
	/// </summary>
	internal static async Task ShowRestoreDialog(BackupContents backup, bool choosesParts, bool isUndo, XamlRoot root)
	{
		var state = new RestoreDialogState();
		state.backup = backup;
		state.choosesParts = choosesParts;
		state.isUndo = isUndo;
		DateTime created = state.backup.Created.LocalDateTime;
		// The "D" and "t" patterns give the long date and short time in the user's culture, but
		// the joining " at " is always English.
		string when = created.ToString("D", CultureInfo.CurrentCulture) + " at " + created.ToString("t", CultureInfo.CurrentCulture);
		var content = new StackPanel { Spacing = 10, Width = 420 };
		var about = new StackPanel { Spacing = 4 };
		string device = state.backup.Device;
		// With a null or empty device name, the "on …" part is left out.
		about.Children.Add(Wrapped(device != null && device.Length > 0
			? $"Made {when} on {device}, by Obdevel {state.backup.AppVersion}"
			: "Made " + when + " by Obdevel " + state.backup.AppVersion, Ui.Secondary));
		BackupFile open = state.backup.Open;
		// The summary lines appear only when the backup has an Open section. The accounts line is
		// skipped when the list is empty.
		if (open != null)
		{
			if (open.Accounts.Count > 0)
				about.Children.Add(Wrapped("Accounts: " + string.Join(", ", open.Accounts), Ui.Secondary));
			about.Children.Add(Wrapped($"{open.Labels.Count} labels, on {open.MessageLabels.Count} emails", Ui.Secondary));
		}
		content.Children.Add(about);

		// Every lock control is created, and the swap link wired, before ShowLock fills lockPanel.
		// The problem line starts hidden.
		state.unlocked = null;
		state.usesRecoveryKey = false;
		state.lockPanel = new StackPanel { Spacing = 6 };
		state.password = new PasswordBox { PlaceholderText = "Backup password" };
		state.recovery = new TextBox { PlaceholderText = "XXXX-XXXX-XXXX-XXXX-XXXX-XXXX", FontFamily = new FontFamily("Cascadia Mono, Consolas") };
		state.prompt = Wrapped("", Ui.Primary);
		state.swap = new HyperlinkButton { Padding = new Thickness(0), FontSize = 12.5 };
		state.problem = Wrapped("", Ui.ErrorText);
		state.problem.Visibility = Visibility.Collapsed;
		state.swap.Click += state.OnSwapClick;
		state.ShowLock();
		content.Children.Add(state.lockPanel);

		// Checkboxes appear only for a part-choosing restore that is not an undo. Otherwise parts
		// stays at All.
		state.parts = RestoreParts.All;
		if (state.choosesParts && !state.isUndo)
		{
			var choices = new StackPanel { Spacing = 0 };
			choices.Children.Add(Ui.Text("Bring back", 13, FontWeights.SemiBold, null, null));
			foreach (var (label, part, tip) in new (string, RestoreParts, string)[]
			{
				("Accounts and their passwords", RestoreParts.Accounts, null),
				("Settings and signatures", RestoreParts.Settings, "Every setting, signatures, snoozes and follow-ups, API keys and your license."),
				("Labels", RestoreParts.Labels, null),
				("Templates, chats and scheduled emails", RestoreParts.Files, null),
			})
			{
				// Each checkbox gets its own RestorePartToggle that records which part it stands
				// for, so its handlers can update the owner's parts. Boxes start checked, in line
				// with parts starting at All.
				var toggle = new RestorePartToggle();
				toggle.Owner = state;
				var box = new CheckBox { Content = label, IsChecked = true, FontSize = 13, MinHeight = 28 };
				if (tip != null)
					ToolTipService.SetToolTip(box, tip);
				toggle.each = part;
				box.Checked += toggle.OnChecked;
				box.Unchecked += toggle.OnUnchecked;
				choices.Children.Add(box);
			}
			content.Children.Add(choices);
		}

		content.Children.Add(Wrapped("Its settings replace the ones here, and Obdevel reopens. Your mail downloads again from your accounts; nothing on your mail servers changes.", Ui.Secondary));
		content.Children.Add(state.problem);

		state.dialog = new ContentDialog
		{
			XamlRoot = root,
			Title = state.isUndo ? "Undo the last restore?" : "Restore this backup?",
			Content = new ScrollViewer { Content = content, MaxHeight = 520 },
			PrimaryButtonText = "Restore and Reopen",
			CloseButtonText = "Cancel",
			DefaultButton = ContentDialogButton.Primary,
			RequestedTheme = Look.ElementTheme,
		};

		// For a locked backup, Restore is disabled and a spinner replaces the lock prompt. The
		// saved password comes from a separate keychain entry for an undo. Unlock then runs on a
		// thread-pool task that is not awaited, so the dialog can open at once.
		state.locked = state.backup.Locked;
		if (state.locked != null)
		{
			var opener = new LockedBackupOpener();
			opener.Owner = state;
			opener.Owner.dialog.IsPrimaryButtonEnabled = false;
			opener.Owner.lockPanel.Children.Clear();
			opener.Owner.lockPanel.Children.Add(Inline(new FrameworkElement[]
			{
				new ProgressRing { Width = RulePanelRadius, Height = RulePanelRadius, IsActive = true },
				Wrapped("Opening the backup…", Ui.Secondary),
			}));
			opener.saved = Keychain.Get(opener.Owner.isUndo ? "backup-undo-password" : "backup-password");
			opener.savedKey = Keychain.Get("backup-recovery-key");
			Task.Run(opener.Unlock);
		}

		state.dialog.PrimaryButtonClick += state.OnRestoreClick;
		await state.dialog.ShowAsync();
	}

	/// <summary>
	/// Cancelling gives a null file, and errors are swallowed. The file holds a heading, the key
	/// and a reminder note, separated by CRLF line breaks.
	/// </summary>
	internal static async Task SaveRecoveryKey(SettingsWindow window, string recoveryKey)
	{
		try
		{
			var picker = new FileSavePicker
			{
				SuggestedFileName = "Obdevel Recovery Key",
				SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
			};
			picker.FileTypeChoices.Add("Text", new List<string> { ".txt" });
			InitializeWithWindow.Initialize(picker, window.Handle);
			StorageFile file = await picker.PickSaveFileAsync();
			if (file != null)
				await FileIO.WriteTextAsync(file, "Obdevel backup recovery key\r\n\r\n" + recoveryKey + "\r\n\r\nIt opens your Obdevel backups if you forget their password. Keep it private.\r\n");
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// A null editing means a new folder. Nothing is shown when the window has no PageRoot. Closing
	/// with the primary button refreshes the window.
	/// </summary>
	internal static async Task ShowFolderDialog(string editing, string parent, MailAccount account, SettingsWindow window)
	{
		var state = new FolderEditor();
		state.editing = editing;
		state.parent = parent;
		state.account = account;
		XamlRoot root = window.PageRoot;
		if (root == null)
			return;
		state.id = state.account.Id;

		var content = new StackPanel { Spacing = 18, Width = 356 };
		var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
		FrameworkElement icon = ObdevelIcons.View(ObdevelIcon.Folder, 17, Ui.Brush(Ui.Primary), ObdevelIconBadge.None, null, 1.5);
		icon.VerticalAlignment = VerticalAlignment.Center;
		header.Children.Add(icon);
		TextBlock title = Ui.Text(state.editing == null ? "New Folder" : "Edit Folder", 17, FontWeights.Bold, null, null);
		title.VerticalAlignment = VerticalAlignment.Center;
		header.Children.Add(title);
		content.Children.Add(header);

		state.name = new TextBox { PlaceholderText = "e.g. Clients, Receipts, 2026", FontSize = 14 };
		if (state.editing != null)
		{
			// The name field shows the last path component, split on the account's delimiter. If
			// there are no components, it shows the whole path decoded from IMAP-style modified
			// UTF-7. When editing, the parent is recomputed from the path and replaces the one
			// passed in.
			List<string> components = MailFolders.Components(state.editing, MailFolders.Delimiter(state.id));
			state.name.Text = components.Count > 0 ? components[components.Count - 1] : ModifiedUtf7.Decode(state.editing);
			state.parent = MailFolders.ParentOf(state.editing, state.id);
		}
		content.Children.Add(Labelled("Name", state.name, 6));

		state.delimiter = MailFolders.Delimiter(state.id);
		// Only folders that pass CanHold are offered as parents. Each is indented four spaces per
		// depth level, so depth 2 gets 8 spaces. Tag holds the path, and Top Level has a null Tag.
		List<FolderNode> folders = MailFolders.Tree(state.id).Where(state.CanHold).ToList();
		state.inside = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, FontSize = 13 };
		state.inside.Items.Add(new ComboBoxItem { Content = "Top Level", Tag = null });
		foreach (FolderNode folder in folders)
			state.inside.Items.Add(new ComboBoxItem { Content = new string(' ', folder.Depth * 4) + folder.Name, Tag = folder.Path });
		// Item 0 is Top Level, so folders[i] sits at index i+1. A parent at folders[3] selects 4.
		// A parent that isn't found gives -1+1 = 0, which is Top Level.
		state.inside.SelectedIndex = state.parent == null ? 0 : Math.Max(0, folders.FindIndex(state.IsParent) + 1);
		content.Children.Add(Labelled("Inside", state.inside, 6));

		state.problemText = Ui.Text("", 12.5, null, Palette.Red, null);
		state.problemText.TextWrapping = TextWrapping.Wrap;
		content.Children.Add(state.problemText);

		state.dialog = new ContentDialog
		{
			XamlRoot = root,
			Content = content,
			PrimaryButtonText = state.editing == null ? "Create Folder" : "Save",
			CloseButtonText = "Cancel",
			DefaultButton = ContentDialogButton.Primary,
			RequestedTheme = Look.ElementTheme,
		};
		// These handlers are attached after SelectedIndex is set, so the initial selection does
		// not fire InsideChanged. UpdateProblem is therefore called once by hand.
		state.name.TextChanged += state.NameChanged;
		state.inside.SelectionChanged += state.InsideChanged;
		state.UpdateProblem();
		state.dialog.PrimaryButtonClick += state.PrimaryClicked;
		state.dialog.Opened += state.Opened;
		if (await state.dialog.ShowAsync() == ContentDialogResult.Primary)
			window.Refresh();
	}

	/// <summary>
	/// Renders at twice the requested size, so 32 becomes 64 pixels. The cache key includes the
	/// gradient's first colour, so a changed colour for the same accent makes a new entry. Failures
	/// are swallowed and leave the image unchanged.
	/// </summary>
	internal static async Task ShowAppIcon(double size, AppIconDesign design, AppAccent accent, Image image)
	{
		try
		{
			int pixels = (int)Math.Round(size * 2);
			string key = $"{design}|{accent}|{Look.Hex(Look.LogoGradient(accent).Item1)}|{pixels}";
			if (!IconCache.TryGetValue(key, out byte[] png))
			{
				png = await AppIcon.Png(design, accent, pixels);
				IconCache[key] = png;
			}
			using var stream = new InMemoryRandomAccessStream();
			await stream.WriteAsync(png.AsBuffer());
			// After writing, the stream is rewound so SetSourceAsync reads the PNG from its first
			// byte.
			stream.Seek(0);
			var bitmap = new BitmapImage();
			await bitmap.SetSourceAsync(stream);
			image.Source = bitmap;
		}
		catch (Exception)
		{
		}
	}
}
