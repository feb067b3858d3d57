using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Windows.Foundation;

namespace Obdevel.Mail;

/// <summary>
/// The rail's tooltips: one bubble, drawn over the whole window beside the rail item under the
/// pointer. The rail is too narrow for the system tooltips to sit well, so it draws its own.
/// </summary>
internal sealed class RailTooltips : Canvas
{
    private readonly TextBlock label = Ui.Text("", 12);
    private readonly Border bubble;

    public RailTooltips()
    {
        // The layer spans the window; it never takes a click.
        IsHitTestVisible = false;
        bubble = new Border
        {
            Padding = new Thickness(9, 5, 9, 6),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Child = label,
            Visibility = Visibility.Collapsed
        };
        Children.Add(bubble);
    }

    /// <summary>Shows <paramref name="text"/> to the right of <paramref name="anchor"/>, centred on it.</summary>
    public void Show(FrameworkElement anchor, string text)
    {
        if (anchor.XamlRoot == null || XamlRoot == null)
            return;
        label.Text = text;
        label.Foreground = Ui.Brush(Ui.Primary);
        bubble.Background = Ui.Brush(Look.Tooltip);
        bubble.BorderBrush = Ui.Brush(Ui.White(0.1));
        bubble.Visibility = Visibility.Visible;
        // Measured before it is placed, so it can be centred on the anchor in the same pass.
        bubble.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var origin = anchor.TransformToVisual(this).TransformPoint(new Point(0, 0));
        SetLeft(bubble, origin.X + anchor.ActualWidth + 8);
        SetTop(bubble, origin.Y + (anchor.ActualHeight - bubble.DesiredSize.Height) / 2);
    }

    public void Hide() => bubble.Visibility = Visibility.Collapsed;
}
