/*
 * Lays out its first child at a width chosen so that wrapped lines come out about even. Measuring
 * first sizes the child with no limits to find its single-line width, then derives the balanced
 * width and measures the child again at that width. Arranging centers the child in the final space
 * at the stored width. Any further children are ignored.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace Obdevel.Controls;

/// <summary>
/// A Panel that wraps a TextBlock to a width adjusted so the lines come out
/// roughly even.
/// </summary>
public class BalancedText : Panel
{
    public static readonly DependencyProperty MaxLineWidthProperty =
        DependencyProperty.Register(nameof(MaxLineWidth), typeof(double), typeof(BalancedText),
            new PropertyMetadata(410.0, (d, _) => ((BalancedText)d).InvalidateMeasure()));

    public double MaxLineWidth
    {
        get => (double)GetValue(MaxLineWidthProperty);
        set => SetValue(MaxLineWidthProperty, value);
    }

    /// <summary>
    /// Written by MeasureOverride and read by ArrangeOverride, so it reflects the latest measure
    /// pass.
    /// </summary>
    private double balancedWidth;

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Children.Count == 0)
        {
            return new Size();
        }

        var text = Children[0];
        balancedWidth = BalancedWidth(text);
        text.Measure(new Size(balancedWidth, double.PositiveInfinity));
        return text.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Children.Count == 0)
        {
            return finalSize;
        }

        var text = Children[0];
        var height = text.DesiredSize.Height;
        // The child is centered on both axes; offsets go negative when the final size is smaller
        // than the child.
        text.Arrange(new Rect((finalSize.Width - balancedWidth) / 2, (finalSize.Height - height) / 2, balancedWidth, height));
        return finalSize;
    }

    private double BalancedWidth(UIElement text)
    {
        text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var natural = text.DesiredSize.Width;
        if (natural <= MaxLineWidth)
        {
            // Rounded up so the child gets no less than its natural width.
            return Math.Ceiling(natural);
        }

        // Example: a natural width of 900 with a limit of 410 needs 3 lines, giving 900 / 3 + 28 =
        // 328; the extra 28 leaves slack for word breaks, and the result is capped at the limit.
        var lines = Math.Ceiling(natural / MaxLineWidth);
        return Math.Min(MaxLineWidth, natural / lines + 28);
    }
}
