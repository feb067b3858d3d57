using Microsoft.UI.Xaml.Controls;

namespace Obdevel.Platform;

/// <summary>
/// Asks about a new version that a check nobody asked for has found: update now, or not this
/// version. AppUpdater only offers each version once.
/// </summary>
internal static class UpdatePrompt
{
    private static bool isOpen;

    public static async void Offer()
    {
        if (isOpen || MainWindow.Shared?.Content?.XamlRoot is not { } root) return;
        isOpen = true;
        try
        {
            var answer = await new ContentDialog
            {
                XamlRoot = root,
                Title = "Version " + AppUpdater.Shared.NewVersion + " is available",
                Content = "Obdevel.email closes, updates, then opens again.",
                PrimaryButtonText = "Update Now",
                CloseButtonText = "Not Now",
                DefaultButton = ContentDialogButton.Primary,
                RequestedTheme = Look.ElementTheme,
            }.ShowAsync();
            if (answer == ContentDialogResult.Primary) AppUpdater.Shared.UpdateNow();
            else AppUpdater.Shared.Decline();
        }
        catch (Exception)
        {
            // Another dialog already open on the window: the update stays offered in Settings.
        }
        finally { isOpen = false; }
    }
}
