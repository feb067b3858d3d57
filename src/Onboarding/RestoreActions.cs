/*
 * Runs the two onboarding restore prompts as dialogs: one picks a backup file and shows what it
 * contains, the other explains that moving from another device isn't available yet. Both share one
 * static flag, so while either is showing, a second call to either returns at once and does
 * nothing. Neither one restores anything. PickBackup reads the file only through
 * BackupFileInfo.Read and turns the result into dialog text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using Windows.Storage.Pickers;
using Obdevel.Platform;

namespace Obdevel.Onboarding;

/// <summary>Help for getting an existing backup or device onto this PC.</summary>
internal static class RestoreActions
{
    /// <summary>Keeps a second picker or dialog from opening while one is in flight.</summary>
    private static bool isOpen;

    /// <summary>Picks a backup and says what it is, without restoring it until the mail window can run the restore.</summary>
    internal static async Task PickBackup(XamlRoot root)
    {
        if (isOpen)
        {
            return;
        }

        // The flag is set before any await and cleared in the finally, so it is released even when
        // the picker, the read or a dialog throws.
        isOpen = true;
        try
        {
            var picker = new FileOpenPicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                CommitButtonText = "Restore",
            };

            picker.FileTypeFilter.Add("." + BackupFileInfo.FileExtension);
            // .json files are offered alongside the backup extension, because Read judges a file
            // by its content, not by its name.
            picker.FileTypeFilter.Add(".json");

            // In a desktop WinUI app the picker must be tied to a window handle before it is
            // shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, MainWindow.Handle);
            var file = await picker.PickSingleFileAsync();
            if (file is null)
            {
                return;
            }

            BackupFileInfo backup;
            try
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, which creating and
                // showing the ContentDialog below requires.
                var data = await File.ReadAllBytesAsync(file.Path).ConfigureAwait(true);
                backup = BackupFileInfo.Read(data);
            }
            catch (BackupException e)
            {
                await Show(root, "Couldn't open the backup", e.Message, "OK").ConfigureAwait(true);
                return;
            }
            catch (IOException)
            {
                // A file-system failure while reading gets the same wording as
                // BackupException.Unreadable.
                await Show(root, "Couldn't open the backup", "That isn't a Obdevel backup, or it's damaged.", "OK").ConfigureAwait(true);
                return;
            }

            await Show(root,
                title: "Restore this backup?",
                message: Describe(backup),
                close: "Close").ConfigureAwait(true);
        }
        finally
        {
            isOpen = false;
        }
    }

    /// <summary>Explains that moving from another device comes with the mail window.</summary>
    internal static async Task MoveFromDevice(XamlRoot root)
    {
        if (isOpen)
        {
            return;
        }

        isOpen = true;
        try
        {
            await Show(root,
                title: "Move from iPhone or iPad",
                message: "Moving straight from another device comes to Obdevel.email for Windows with the mail window. Until then, make a backup on your other device and choose Restore from Backup.",
                close: "OK").ConfigureAwait(true);
        }
        finally
        {
            isOpen = false;
        }
    }

    private static string Describe(BackupFileInfo backup)
    {
        // For example, an open backup with two accounts gives the date line, a blank line, the two
        // account entries, a blank line and the closing note. A locked backup has no accounts, so
        // "Locked with a password." takes their place.
        var lines = new List<string>
        {
            $"Made {backup.Created.ToLocalTime():f}" +
                (string.IsNullOrEmpty(backup.Device) ? "" : $" on {backup.Device}") +
                $", by Obdevel.email {backup.AppVersion}.",
        };

        if (backup.Accounts.Count > 0)
        {
            lines.Add("");
            lines.AddRange(backup.Accounts);
        }
        else if (backup.IsLocked)
        {
            lines.Add("");
            lines.Add("Locked with a password.");
        }

        lines.Add("");
        lines.Add("Restoring on Windows comes with the mail window. Keep this file; you can restore it from Settings once it's here.");

        return string.Join("\n", lines);
    }

    private static async Task Show(XamlRoot root, string title, string message, string close)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 380 },
            CloseButtonText = close,
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = Look.ElementTheme,
        };
        await dialog.ShowAsync();
    }
}
