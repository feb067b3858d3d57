// Stand-in for Win2D's effects (Microsoft.Graphics.Canvas.Effects), which NuGet does not serve here:
// only the members the project calls (Controls/RevealHost.cs, Platform/AppIcon.cs). It carries the effect's settings; it renders nothing, so where
// Windows would build a composition effect from it, the caller's own fallback runs.
using Windows.Graphics.Effects;

namespace Microsoft.Graphics.Canvas.Effects;

public enum EffectBorderMode
{
    Soft,
    Hard,
}

public sealed class GaussianBlurEffect : IGraphicsEffect
{
    public string Name { get; set; } = "";
    public float BlurAmount { get; set; } = 3;
    public EffectBorderMode BorderMode { get; set; }
    public IGraphicsEffectSource? Source { get; set; }
}

public enum EffectOptimization
{
    Speed,
    Balanced,
    Quality,
}

public sealed class ShadowEffect : Microsoft.Graphics.Canvas.ICanvasImage
{
    public IGraphicsEffectSource? Source { get; set; }
    public float BlurAmount { get; set; } = 3;
    public global::Windows.UI.Color ShadowColor { get; set; }
    public EffectOptimization Optimization { get; set; }
}

public sealed class OpacityEffect : Microsoft.Graphics.Canvas.ICanvasImage
{
    public IGraphicsEffectSource? Source { get; set; }
    public float Opacity { get; set; } = 1;
}
