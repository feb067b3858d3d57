/*
 * Shows a dialog that gets a Gemini API key from the user, checks it and saves it. The panel
 * offers a button that opens the key page and a password box, and Connect is enabled only while
 * that box holds non-blank text. On Connect, the dialog is held open while the key is tested with
 * a models request. Only a key that passes is stored, made the active provider and used to reload
 * the model catalog.
 */
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Obdevel.Controls;

/// <summary>Two clicks from "I don't have a key" to answering with AI: open Google's free key page, paste, done. An invalid key is rejected here rather than failing mid-reply.</summary>
internal static class GeminiSetup
{
    public static readonly Uri KeysUrl = new("https://aistudio.google.com/apikey");

    /// <summary>
    /// Set just before ShowAsync and cleared in its finally block, so a second Show call while the
    /// dialog is up returns at once.
    /// </summary>
    static bool isShowing;

    /// <summary>
    /// True whenever AISettings reports a problem for the current provider; a null result means no
    /// setup is needed.
    /// </summary>
    public static bool IsNeeded => AISettings.Problem(AISettings.Provider, "use AI") is not null;

    public static async Task Show(XamlRoot? root)
    {
        // A ContentDialog needs a XamlRoot to show, so without one the call returns quietly.
        if (root is null || isShowing) return;

        var panel = new StackPanel { Spacing = 14, Width = 420 };
        var intro = Ui.Text("Google gives a free Gemini key: no card, no payment. It's yours alone, and Obdevel keeps it in Windows Credential Manager.", 13,
            color: Ui.Secondary);
        intro.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(intro);
        panel.Children.Add(Ui.Text("1.  Get your free key", 14, Microsoft.UI.Text.FontWeights.SemiBold));
        var steps = Ui.Text("Sign in with your Google account, click Create API key, and copy it. It starts with AIza.", 12.5,
            color: Ui.Secondary);
        steps.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(steps);
        var open = new Button { Content = "Open Google AI Studio", HorizontalAlignment = HorizontalAlignment.Left };
        open.Click += (_, _) => Ui.Open(KeysUrl);
        panel.Children.Add(open);
        panel.Children.Add(Ui.Text("2.  Paste it here", 14, Microsoft.UI.Text.FontWeights.SemiBold));
        var field = new PasswordBox { PlaceholderText = "AIza…", FontSize = 13 };
        panel.Children.Add(field);
        var status = Ui.Text("", 12.5, color: Ui.ErrorText);
        status.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(status);

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Set Up Free AI",
            Content = panel,
            PrimaryButtonText = "Connect",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Look.ElementTheme,
            IsPrimaryButtonEnabled = false,
        };
        // Trimming means pasted whitespace alone leaves Connect disabled.
        field.PasswordChanged += (_, _) => dialog.IsPrimaryButtonEnabled = field.Password.Trim().Length > 0;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral stops the dialog closing until Complete runs, which happens after both
            // the success path and the catch.
            var deferral = args.GetDeferral();
            var key = field.Password.Trim();
            dialog.IsPrimaryButtonEnabled = false;
            status.Foreground = Ui.Brush(Ui.Secondary);
            status.Text = "Checking the key with Google…";
            try
            {
                await AIClient.Models(AIProvider.Gemini, key);   // a cheap authenticated call: a wrong key fails here
                // Saving comes after the check, so a rejected key is never stored, and the
                // provider switches only once its key is saved.
                AISettings.SetApiKey(key, AIProvider.Gemini);
                AISettings.Provider = AIProvider.Gemini;
                // Forcing the reload makes the catalog list models for the newly saved key.
                AIModelCatalog.Shared.Load(AIProvider.Gemini, force: true);
            }
            catch (Exception exception)
            {
                status.Foreground = Ui.Brush(Ui.ErrorText);
                status.Text = exception.Message + " Check you copied the whole key.";
                // Setting Cancel stops the dialog closing on a failed check.
                args.Cancel = true;   // keep the dialog open to retry
                dialog.IsPrimaryButtonEnabled = true;
            }
            deferral.Complete();
        };

        isShowing = true;
        try { await dialog.ShowAsync(); }
        finally { isShowing = false; }
    }
}
