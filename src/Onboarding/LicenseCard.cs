/*
 * Draws a fixed-size accent-gradient card that shows either the key being typed or the saved key,
 * with an activation line below it. Each of the three properties stores its value and then calls
 * Show, which rebuilds both text blocks from the current key, state and saved key, so callers may
 * set them in any order.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Obdevel.Platform;
using Windows.Foundation;
using Windows.UI;

namespace Obdevel.Onboarding;

/// <summary>
/// The licence page's card: the key as it is typed, or the saved one (masked) once the licence
/// is active, and whether it is.
/// </summary>
internal sealed class LicenseCard : UserControl
{
    /// <summary>
    /// White ink at any scheme, because the text sits on the accent gradient, not the window
    /// background.
    /// </summary>
    readonly TextBlock keyText = Ui.Text("", 15, FontWeights.SemiBold, Ui.OnColor(0.95), mono: true);
    readonly TextBlock stateText = Ui.Text("", 12, FontWeights.Medium, Ui.OnColor(0.75));
    string key = "";
    LicenseManager.LicenseState state;
    string? savedKey;

    public LicenseCard()
    {
        IsTabStop = false;
        var (top, bottom) = Look.LogoGradient(Look.Accent);
        var words = new Grid { RowSpacing = 6 };
        words.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The star row takes the spare height, which keeps the title at the top and pushes the key
        // and state rows to the card's bottom edge.
        words.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        words.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        words.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        words.Children.Add(Ui.Text("Obdevel.email · Lifetime License", 13, FontWeights.SemiBold, Ui.OnColor()));
        Grid.SetRow(keyText, 2);
        Grid.SetRow(stateText, 3);
        words.Children.Add(keyText);
        words.Children.Add(stateText);
        Content = new Border
        {
            Width = 320,
            Height = 190,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(20, 18, 20, 18),
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops = { new GradientStop { Color = top, Offset = 0 }, new GradientStop { Color = bottom, Offset = 1 } },
            },
            Child = words,
        };
        // Fills the placeholder before any property has been set.
        Show();
    }

    /// <summary>The key being typed.</summary>
    public string Key { get => key; set { key = value; Show(); } }

    public LicenseManager.LicenseState State { get => state; set { state = value; Show(); } }

    /// <summary>The active key, masked, as the licence keeps it.</summary>
    public string? SavedKey { get => savedKey; set { savedKey = value; Show(); } }

    void Show()
    {
        // Only Licensed counts as active; every other state shows the typed key.
        var active = state == LicenseManager.LicenseState.Licensed;
        // Example: when inactive, " ab12 " shows as "AB12" and an all-blank key shows the
        // placeholder; when active with a null savedKey, the text is empty.
        keyText.Text = active ? savedKey ?? "" : key.Trim().Length > 0 ? key.Trim().ToUpperInvariant() : "XXXX-XXXX-XXXX-XXXX";
        // Only the placeholder is dimmed; an active card stays fully opaque even when its text is
        // empty.
        keyText.Opacity = active || key.Trim().Length > 0 ? 1 : 0.5;
        stateText.Text = active ? "Active on this PC" : "Not activated";
    }
}
