using System.Numerics;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Windows.Graphics.Effects;

namespace Obdevel.Controls;

/// <summary>
/// Plays a glass reveal over content: it fades and rises into place while a
/// blurred twin of the content sharpens and hands over to it.
///
/// The twin is the content itself blurred by 8 and pinned 24pt outside on each
/// side, so the blur's edges have room to spread.
/// </summary>
[Microsoft.UI.Xaml.Markup.ContentProperty(Name = nameof(Child))]
public class RevealHost : Grid
{
    const float HiddenOffset = 20f;
    const float HiddenBlur = 8f;
    const float BlurMargin = 24f;
    static readonly TimeSpan Duration = TimeSpan.FromSeconds(1.1);

    readonly Grid inner = new();
    readonly Grid content = new();
    SpriteVisual? blurred;

    public bool IsRevealed { get; private set; } = true;

    public RevealHost()
    {
        inner.Children.Add(content);
        Children.Add(inner);
    }

    public UIElement? Child
    {
        get => content.Children.Count > 0 ? content.Children[0] : null;
        set
        {
            content.Children.Clear();
            if (value is not null) content.Children.Add(value);
        }
    }

    /// Snap to the hidden state, ready to `Reveal`. Running opacity and
    /// translation animations are stopped first.
    public void Hide()
    {
        IsRevealed = false;
        // Translation has to be enabled before the hidden offset is written, or the offset has no
        // effect.
        var visual = Motion.TranslatableVisualOf(this);
        // Stopping the running animations first keeps an unfinished reveal from overwriting the
        // hidden values.
        visual.StopAnimation("Opacity");
        visual.StopAnimation("Translation");
        visual.Opacity = 0f;
        visual.Properties.InsertVector3("Translation", new Vector3(0f, HiddenOffset, 0f));
    }

    /// Animate opacity and offset with the intro curve; the blur and the
    /// sharp layer's dip come from key-framed scalars in the same batch.
    /// A no-op once revealed.
    public void Reveal(bool animated = true)
    {
        // Guarded so a repeated call never restarts the animation midway.
        if (IsRevealed) return;
        IsRevealed = true;
        var visual = Motion.TranslatableVisualOf(this);
        if (!animated)
        {
            visual.Opacity = 1f;
            visual.Properties.InsertVector3("Translation", System.Numerics.Vector3.Zero);
            return;
        }
        var compositor = visual.Compositor;
        var curve = Motion.IntroCurve(compositor);
        var batch = compositor.CreateScopedBatch(CompositionBatchTypes.Animation);

        var opacity = compositor.CreateScalarKeyFrameAnimation();
        opacity.InsertKeyFrame(0f, 0f);
        opacity.InsertKeyFrame(1f, 1f, curve);
        opacity.Duration = Duration;
        visual.StartAnimation("Opacity", opacity);

        var translation = compositor.CreateVector3KeyFrameAnimation();
        translation.InsertKeyFrame(0f, new System.Numerics.Vector3(0f, HiddenOffset, 0f));
        translation.InsertKeyFrame(1f, System.Numerics.Vector3.Zero, curve);
        translation.Duration = Duration;
        visual.StartAnimation("Translation", translation);

        // Started inside the scoped batch, so the batch's Completed event also waits for the blur
        // and the fades.
        StartUnblurring(compositor, curve);

        batch.End();
        // Completed is handled through the dispatcher queue so teardown of the twin happens on the
        // UI thread.
        batch.Completed += (_, _) => DispatcherQueue.TryEnqueue(StopBlurring);
    }

    /// The backdrop twin: the content's live surface, blurred. If visual
    /// surfaces or effects are unavailable the reveal still works — the
    /// sharp layer fades and rises in without the unblur.
    void StartUnblurring(Compositor compositor, CompositionEasingFunction curve)
    {
        var width = (float)content.ActualWidth;
        var height = (float)content.ActualHeight;
        // Before layout the size is zero and there is nothing to blur; the reveal then goes ahead
        // without the twin.
        if (width <= 0 || height <= 0) return;
        try
        {
            // For a 300×100 content, the twin is 348×148 and sits 24 to the left and above.
            var padded = new System.Numerics.Vector2(width, height) + new System.Numerics.Vector2(BlurMargin * 2, BlurMargin * 2);

            var surface = compositor.CreateVisualSurface();
            surface.SourceVisual = Motion.VisualOf(content);
            surface.SourceOffset = new System.Numerics.Vector2(-BlurMargin, -BlurMargin);
            surface.SourceSize = padded;

            var brush = compositor.CreateSurfaceBrush(surface);
            brush.Stretch = CompositionStretch.None;

            var graph = new GaussianBlurEffect
            {
                Name = "Blur", BlurAmount = HiddenBlur, BorderMode = EffectBorderMode.Soft,
                Source = new CompositionEffectSourceParameter("Source"),
            };
            // Naming Blur.BlurAmount as animatable is required for StartAnimation on the brush to
            // work.
            var factory = compositor.CreateEffectFactory(graph, new[] { "Blur.BlurAmount" });
            var effectBrush = factory.CreateBrush();
            effectBrush.SetSourceParameter("Source", brush);

            var visual = compositor.CreateSpriteVisual();
            visual.Brush = effectBrush;
            visual.Size = padded;
            visual.Offset = new System.Numerics.Vector3(-BlurMargin, -BlurMargin, 0f);
            ElementCompositionPreview.SetElementChildVisual(this, visual);
            blurred = visual;

            var blur = compositor.CreateScalarKeyFrameAnimation();
            blur.InsertKeyFrame(0f, HiddenBlur);
            blur.InsertKeyFrame(1f, 0f, curve);
            blur.Duration = Duration;
            effectBrush.StartAnimation("Blur.BlurAmount", blur);

            // The sharp layer stays hidden until 45% through, then fades in over the next 30% as
            // the twin fades out; at 1.1 s that hand-over runs from about 0.50 s to 0.83 s.
            var dip = compositor.CreateScalarKeyFrameAnimation();
            dip.InsertKeyFrame(0f, 0f);
            dip.InsertKeyFrame(0.45f, 0f);
            dip.InsertKeyFrame(0.75f, 1f);
            dip.Duration = Duration;
            Motion.VisualOf(inner).StartAnimation("Opacity", dip);

            var sublayer = compositor.CreateScalarKeyFrameAnimation();
            sublayer.InsertKeyFrame(0f, 1f);
            sublayer.InsertKeyFrame(0.45f, 1f);
            sublayer.InsertKeyFrame(0.75f, 0f);
            sublayer.Duration = Duration;
            visual.StartAnimation("Opacity", sublayer);
        }
        catch (Exception)
        {
            // Effects can throw on exotic GPUs; show the sharp content instead.
            StopBlurring();
        }
    }

    /// <summary>
    /// Also runs on the error path, so the sharp layer always ends up fully opaque whether or not
    /// the twin was ever made.
    /// </summary>
    void StopBlurring()
    {
        var visual = Motion.VisualOf(inner);
        visual.StopAnimation("Opacity");
        visual.Opacity = 1f;
        if (blurred is not null)
        {
            ElementCompositionPreview.SetElementChildVisual(this, null);
            // The brush is disposed as well as the visual so the effect and surface do not outlive
            // the reveal.
            blurred.Brush?.Dispose();
            blurred.Dispose();
            blurred = null;
        }
    }
}
