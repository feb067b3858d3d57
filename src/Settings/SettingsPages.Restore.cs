using System;
using System.Threading.Tasks;
using Obdevel.Platform;
using Obdevel.Platform.Backups;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Obdevel.Settings;

// The state behind the restore dialog (SettingsPages.BackupAndFolderDialogs.cs ShowRestoreDialog): unlocking the
// backup, the parts to bring back, and the restore itself.
internal static partial class SettingsPages
{
	private sealed class RestoreDialogState
	{
		public BackupContents backup;
		public bool choosesParts;
		public bool isUndo;
		public LockedBackup? locked;
		public (BackupFile Backup, string Password)? unlocked;
		public bool usesRecoveryKey;
		public StackPanel lockPanel;
		public PasswordBox password;
		public TextBox recovery;
		public TextBlock prompt;
		public HyperlinkButton swap;
		public TextBlock problem;
		public RestoreParts parts;
		public ContentDialog dialog;

		/// <summary>Asks for the password, or the recovery key, unless the backup is already open.</summary>
		internal void ShowLock()
		{
			lockPanel.Children.Clear();
			// An open backup without sealed secrets, or an unlocked one, needs nothing more.
			if (unlocked != null || (locked == null && backup.Open?.Secrets == null)) return;
			prompt.Text = usesRecoveryKey ? "Enter the recovery key you saved for your backups." : "Enter the password this backup was made with.";
			lockPanel.Children.Add(prompt);
			lockPanel.Children.Add(usesRecoveryKey ? recovery : password);
			// Only a locked backup can be opened with the recovery key.
			if (locked?.ByRecoveryKey != null)
			{
				swap.Content = usesRecoveryKey ? "Use the password instead" : "Forgot the password? Use the recovery key";
				lockPanel.Children.Add(swap);
			}
		}

		internal void OnSwapClick(object sender, RoutedEventArgs e)
		{
			usesRecoveryKey = !usesRecoveryKey;
			problem.Visibility = Visibility.Collapsed;
			ShowLock();
		}

		internal async void OnRestoreClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
		{
			var deferral = args.GetDeferral();
			try
			{
				var (file, secret) = unlocked
					?? (locked != null
						? Backup.Unlock(locked, usesRecoveryKey ? null : password.Password, usesRecoveryKey ? recovery.Text.Trim() : null)
						: (backup.Open!, password.Password));
				Backup.Restore(file, secret, isUndo, parts);
				await Backup.ActivateRestoredKey();
				Backup.Reopen();
			}
			catch (BackupException error)
			{
				// The dialog stays open with the reason, so another password can be tried.
				problem.Text = error.Message;
				problem.Visibility = Visibility.Visible;
				args.Cancel = true;
			}
			deferral.Complete();
		}
	}

	/// <summary>One part's checkbox in the restore dialog.</summary>
	private sealed class RestorePartToggle
	{
		public RestoreDialogState Owner;
		public RestoreParts each;

		internal void OnChecked(object sender, RoutedEventArgs e) => Owner.parts |= each;

		internal void OnUnchecked(object sender, RoutedEventArgs e) => Owner.parts &= ~each;
	}

	/// <summary>Tries the saved password and recovery key on a locked backup before asking.</summary>
	private sealed class LockedBackupOpener
	{
		public RestoreDialogState Owner;
		public string? saved;
		public string? savedKey;

		internal void Unlock()
		{
			(BackupFile, string)? opened = null;
			try
			{
				if (saved != null || savedKey != null) opened = Backup.Unlock(Owner.locked!, saved, savedKey);
			}
			catch (BackupException)
			{
			}
			Owner.dialog.DispatcherQueue.TryEnqueue(() =>
			{
				Owner.unlocked = opened;
				Owner.ShowLock();
				Owner.dialog.IsPrimaryButtonEnabled = true;
			});
		}
	}
}
