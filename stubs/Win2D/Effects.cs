// Stand-in for Win2D's effects (Microsoft.Graphics.Canvas.Effects), which NuGet does not serve here:
// only the members the project calls. It carries the effect's settings; it renders nothing, so where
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
