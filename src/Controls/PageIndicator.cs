using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Obdevel.Controls;

/// <summary>
/// The centred dot strip: one small dot per page, the current one opaque.
/// </summary>
public class PageIndicator : StackPanel
{
    const double Dim = 0.3;
    const double Lit = 1d;

    int count;
    int current;

    public PageIndicator()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 5d;
        HorizontalAlignment = HorizontalAlignment.Center;
    }

    /// <summary>
    /// The count change rebuilds the dots and resets current to −1, so the first call after a
    /// rebuild snaps the opacities instead of fading them.
    /// </summary>
    public void Show(int count, int current)
    {
        // Rebuild only when the count changed.
        if (count != this.count)
        {
            this.count = count;
            Children.Clear();
            for (var i = 0; i < count; i++)
                Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 5d, Height = 5d, Fill = new SolidColorBrush(Colors.White), Opacity = Dim });
            this.current = -1;
        }

        // Animating only after a page has already been shown stops the initial state from fading
        // in.
        var animated = this.current >= 0;
        this.current = current;
        for (var i = 0; i < Children.Count; i++)
            Fade((Microsoft.UI.Xaml.Shapes.Ellipse)Children[i], i == current ? Lit : Dim, animated);

        // The dots are decoration; the page reads as a whole, not as "dot 2".
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(this, $"Page {current + 1} of {count}");
    }

    /// The dim step uses the expo curve (pow 5, ease out) and a quarter
    /// second: `0.25s easeOut`.
    static void Fade(UIElement dot, double opacity, bool animated)
    {
        // Near-equal opacities skip the storyboard, so dots that do not change start no animation.
        if (!animated || Math.Abs(dot.Opacity - opacity) < 1e-3) { dot.Opacity = opacity; return; }
        var animation = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            To = opacity,
            Duration = TimeSpan.FromSeconds(0.25),
            EasingFunction = new Microsoft.UI.Xaml.Media.Animation.ExponentialEase
            {
                EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut,
                Exponent = 5d,
            },
        };
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(animation, dot);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(animation, "Opacity");
        var board = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        board.Children.Add(animation);
        // Pin the end value once the fade lands.
        board.Completed += (_, _) => dot.Opacity = opacity;
        board.Begin();
    }
}
