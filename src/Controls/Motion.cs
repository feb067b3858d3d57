/*
 * Helpers for composition animation: they get an element's Visual, read the system animation
 * setting and build eased animations. SmoothScalar and SmoothVector key-frame a move to a Final
 * parameter along one sampled spring curve. Each frame is an expression based on StartingValue, so
 * the move starts from wherever the property currently is.
 */
using System.Globalization;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Hosting;

namespace Obdevel.Controls;

/// <summary>
/// Shared choreography: project UI onto the composition layer and move it
/// there.
/// </summary>
internal static class Motion
{
    /// <summary>
    /// True when Windows has animations turned off; if the setting can't be read, it reports false
    /// and motion stays on.
    /// </summary>
    public static bool ReducesMotion
    {
        get
        {
            try { return !new Windows.UI.ViewManagement.UISettings().AnimationsEnabled; }
            catch (Exception) { return false; }
        }
    }

    public static Visual VisualOf(UIElement element) => ElementCompositionPreview.GetElementVisual(element);

    /// Enables the element's Translation property before handing back its visual.
    public static Visual TranslatableVisualOf(UIElement element)
    {
        ElementCompositionPreview.SetIsTranslationEnabled(element, true);
        return VisualOf(element);
    }

    /// The intro curve: (0.16, 1, 0.3, 1) — a strong ease-out with a
    /// barely-there tail.
    public static CubicBezierEasingFunction IntroCurve(Compositor compositor)
        => compositor.CreateCubicBezierEasingFunction(new System.Numerics.Vector2(0.16f, 1f), new System.Numerics.Vector2(0.3f, 1f));

    public static ScalarKeyFrameAnimation SmoothScalar(Compositor compositor, float to, double duration)
    {
        var animation = compositor.CreateScalarKeyFrameAnimation();
        animation.SetScalarParameter("Final", to);
        // Each frame moves from StartingValue toward Final by the curve's fraction at time t.
        foreach (var (t, value) in SpringCurve())
            animation.InsertExpressionKeyFrame(t, "this.StartingValue + (Final - this.StartingValue) * " + Number(value));
        animation.Duration = System.TimeSpan.FromSeconds(duration);
        return animation;
    }

    public static Vector3KeyFrameAnimation SmoothVector(Compositor compositor, System.Numerics.Vector3 to, double duration)
    {
        var animation = compositor.CreateVector3KeyFrameAnimation();
        animation.SetVector3Parameter("Final", to);
        foreach (var (t, value) in SpringCurve())
            animation.InsertExpressionKeyFrame(t, "this.StartingValue + (Final - this.StartingValue) * " + Number(value));
        animation.Duration = System.TimeSpan.FromSeconds(duration);
        return animation;
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator, since a comma would break the
    /// expression text.
    /// </summary>
    static string Number(float value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    static IEnumerable<(float, float)> SpringCurve()
    {
        const int steps = 24;
        for (int i = 1; i <= steps; i++)
        {
            var t = (float)i / steps;
            var theta = 2 * Math.PI * t;
            // Uses 1 − (1 + θ)e^−θ with θ = 2πt. At t = 1/24 this gives about 0.029, but at t = 1
            // it gives only about 0.986, so the last frame is set to exactly 1 to land on Final.
            var value = i == steps ? 1.0 : 1 - (1 + theta) * Math.Exp(-theta);
            yield return (t, (float)value);
        }
    }
}
