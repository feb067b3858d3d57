/*
 * Hosts one child, measuring and arranging it in the real space divided by Zoom, then scaling it
 * back up with a render transform. A larger zoom gives the child less layout room but draws it
 * bigger, so the host keeps its own size.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace Obdevel.Controls;

/// <summary>Lays its content out at a virtual width and scales it to fit the real one, so zooming grows the content while the host keeps its size.</summary>
internal sealed class ZoomHost : Panel
{
    double scale = 1;

    public UIElement? Child
    {
        get => Children.Count > 0 ? Children[0] : null;
        set
        {
            Children.Clear();
            if (value is not null) Children.Add(value);
        }
    }

    public double Zoom
    {
        get => scale;
        set
        {
            // Changes under 0.0001 are ignored, so near-equal values trigger no relayout.
            if (Math.Abs(value - scale) < 0.0001) return;
            scale = value;
            InvalidateMeasure();
            InvalidateArrange();
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Child is not { } child) return new Size(0, 0);
        // With 800 available and Zoom 2, the child lays out in 400, and its desired 400 is
        // reported as 800, capped at the space given.
        child.Measure(new Size(availableSize.Width / scale, availableSize.Height / scale));
        return new Size(Math.Min(availableSize.Width, child.DesiredSize.Width * scale),
                        Math.Min(availableSize.Height, child.DesiredSize.Height * scale));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Child is { } child)
        {
            child.Arrange(new Rect(0, 0, finalSize.Width / scale, finalSize.Height / scale));
            // At a zoom of 1 the transform is cleared rather than set to an identity scale.
            child.RenderTransform = Math.Abs(scale - 1) < 0.0001 ? null : new ScaleTransform { ScaleX = scale, ScaleY = scale };
        }
        return finalSize;
    }
}
