/*
 * Stacks four children vertically, each centered horizontally, in one of two arrangements chosen
 * by IsActivated. Measure computes every child's top into tops, and arrange places the children at
 * those tops. Children are read by index, so at least four must be present in a fixed order.
 * Children 1 and 2 always share a top, so they occupy the same spot.
 */
using Microsoft.UI.Xaml;
using System.Linq;

namespace Obdevel.Onboarding;

internal sealed class LicenseLayout : Microsoft.UI.Xaml.Controls.Panel
{
    private const double HeroToCopy = 32;
    private const double CopyToCard = 24;
    private bool isActivated;
    /// <summary>
    /// Top offset per child index. It is rewritten on each measure pass and read by
    /// ArrangeOverride.
    /// </summary>
    private double[] tops = new double[4];

    public bool IsActivated
    {
        get { return isActivated; }
        // Both invalidations are needed because tops is only recomputed during measure.
        set { if (isActivated == value) { return; } isActivated = value; InvalidateMeasure(); InvalidateArrange(); }
    }

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
    {
        // The infinite constraint lets each child report its natural size.
        foreach (UIElement child in Children) { child.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity)); }
        Windows.Foundation.Size[] sizes = Children.Select(c => c.DesiredSize).ToArray();
        Windows.Foundation.Size original = sizes[0], confirmation = sizes[1], badge = sizes[2], card = sizes[3];
        tops = new double[4];
        if (isActivated)
        {
            // Example: if child 0 is 60 high and child 2 is 100 high, child 2 goes at 92, child 3
            // at 216, and the panel is 216 plus child 3's height.
            tops[0] = 0; tops[2] = original.Height + HeroToCopy; tops[3] = tops[2] + badge.Height + CopyToCard;
            double acrossHeights = tops[3] + card.Height;
            tops[1] = tops[2];
            return new Windows.Foundation.Size(sizes.Max(s => s.Width), acrossHeights);
        }
        // Child 3 moves to the top and child 0 is centered vertically over it; the rest start 32
        // below child 3.
        tops[3] = 0; tops[0] = (card.Height - original.Height) / 2; tops[2] = card.Height + HeroToCopy;
        double originalHeights = tops[2] + confirmation.Height;
        tops[1] = tops[2];
        return new Windows.Foundation.Size(sizes.Max(s => s.Width), originalHeights);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size finalSize)
    {
        for (int i = 0; i < Children.Count && i < tops.Length; i++)
        {
            UIElement child = Children[i];
            Windows.Foundation.Size size = child.DesiredSize;
            child.Arrange(new Windows.Foundation.Rect((finalSize.Width - size.Width) / 2, tops[i], size.Width, size.Height));
        }
        return finalSize;
    }
}
