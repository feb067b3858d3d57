/*
 * Builds the license onboarding page from a badge, a stack holding the prompt copy and key field,
 * confirmation copy, and a license card, all placed by LicenseLayout. While loaded, it listens to
 * the shared LicenseManager, and Render copies the manager's state into the card and the field.
 * When the state becomes Licensed, PlayActivation runs a timed sequence that swaps the layout and
 * reveals the confirmation, badge and check. ControlsReady is false while that sequence runs. A
 * generation counter lets unloading or a newer run stop an older one between its steps.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.Foundation;
using System.Runtime.CompilerServices;

namespace Obdevel.Onboarding;

internal sealed class LicensePageContent : UserControl
{
    private readonly Obdevel.Platform.LicenseManager license = Obdevel.Platform.LicenseManager.Shared;
    private readonly LicenseLayout layout = new LicenseLayout();
    private readonly Grid badgeSlot = new Grid();
    private readonly Grid originalSlot = new Grid();
    private readonly Grid confirmationSlot = new Grid();
    private readonly Grid cardSlot = new Grid();
    private readonly VerifiedBadge badge = new VerifiedBadge();
    private readonly StackPanel original = new StackPanel { Spacing = 16 };
    private readonly PageCopy confirmation = new PageCopy();
    private readonly LicenseCard card = new LicenseCard();
    private readonly LicenseKeyField field = new LicenseKeyField();
    /// <summary>
    /// Raises Changed whenever it flips, so the host can enable or disable its own controls.
    /// </summary>
    private bool controlsReady = true;
    /// <summary>
    /// True once the check mark has been shown; it keeps repeated Licensed notifications from
    /// replaying the activation.
    /// </summary>
    private bool showsCheck;
    /// <summary>
    /// Generation counter. Each activation run and each unload bumps it, and a run whose captured
    /// value no longer matches stops at its next await.
    /// </summary>
    private int sequence;
    public event EventHandler Changed;
    /// <summary>
    /// Extra elements, supplied by the host, that get the same slide animation during Rearrange.
    /// </summary>
    public Func<IEnumerable<UIElement>> Followers { get; set; }

    public LicensePageContent(OnboardingPage page)
    {
        IsTabStop = false;
        Padding = new Thickness(0);
        PageCopy originalCopy = new PageCopy();
        originalCopy.Show(page.Title, page.Message);
        original.Children.Add(originalCopy);
        original.Children.Add(field);
        originalSlot.Children.Add(original);
        confirmation.Show("License Activated", "Thank you for supporting Obdevel.email. Your lifetime license is now active on this PC.");
        confirmationSlot.Children.Add(confirmation);
        badgeSlot.Children.Add(badge);
        cardSlot.Children.Add(card);
        // The order of these additions matters, because LicenseLayout assigns tops by child index.
        layout.Children.Add(badgeSlot);
        layout.Children.Add(originalSlot);
        layout.Children.Add(confirmationSlot);
        layout.Children.Add(cardSlot);
        Content = layout;
        // Mirrors the typed key onto the card and clears any earlier license error before
        // notifying the host.
        field.KeyChanged += delegate { card.Key = field.Key; license.ClearError(); Changed?.Invoke(this, EventArgs.Empty); };
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Applies the current license state before the control is loaded.
        Render();
    }

    public string Key => this.field.Key;

    public bool ControlsReady
    {
        get { return controlsReady; }
        set { if (controlsReady == value) { return; } controlsReady = value; Changed?.Invoke(this, EventArgs.Empty); }
    }

    internal static global::Windows.UI.Color CircleBottomColor => CircleBottom;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Subscribes only while loaded; OnUnloaded removes the handler from the shared manager.
        license.Changed += OnLicenseChanged;
        if (license.State == Obdevel.Platform.LicenseManager.LicenseState.Licensed)
        {
            // An already licensed PC shows the final activated state immediately, with no
            // animation.
            layout.IsActivated = true;
            SetShown(original, shown: false);
            SetShown(confirmation);
            badge.Show(true, false);
            badge.ShowCheck(true, false);
            showsCheck = true;
            ControlsReady = true;
        }
        else
        {
            SetShown(confirmation, shown: false);
            badge.Show(false, false);
            ControlsReady = true;
            CardEntrance();
            field.FocusSoon();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        license.Changed -= OnLicenseChanged;
        // Any PlayActivation still awaiting sees Superseded and stops. ControlsReady is restored
        // here because that run will no longer do it.
        sequence += 1;
        ControlsReady = true;
    }

    private void OnLicenseChanged(object sender, EventArgs e)
    {
        Render();
        // Render runs on every change, but the activation sequence starts only on the first
        // transition to Licensed.
        if (license.State == Obdevel.Platform.LicenseManager.LicenseState.Licensed && !showsCheck)
        {
            ControlsReady = false;
            _ = PlayActivation();
        }
    }

    private void Render()
    {
        card.State = license.State;
        card.SavedKey = license.MaskedKey;
        field.Update(license);
    }

    private void CardEntrance()
    {
        Visual visual = Obdevel.Controls.Motion.TranslatableVisualOf(card);
        // The visual is fetched before this check. When motion is reduced, the card is simply left
        // at its resting state.
        if (Obdevel.Controls.Motion.ReducesMotion) { return; }
        Compositor compositor = visual.Compositor;
        CubicBezierEasingFunction curve = Obdevel.Controls.Motion.IntroCurve(compositor);
        ScalarKeyFrameAnimation fade = compositor.CreateScalarKeyFrameAnimation();
        fade.InsertKeyFrame(0, 0);
        fade.InsertKeyFrame(1, 1, curve);
        fade.Duration = TimeSpan.FromSeconds(0.9);
        fade.DelayTime = TimeSpan.FromSeconds(0.15);
        // Holds the card at opacity 0 during the 0.15 s delay instead of showing it and then
        // jumping to transparent.
        fade.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
        visual.StartAnimation("Opacity", fade);
        Vector3KeyFrameAnimation rise = compositor.CreateVector3KeyFrameAnimation();
        rise.InsertKeyFrame(0, new Vector3(0, -16, 0));
        rise.InsertKeyFrame(1, Vector3.Zero, curve);
        rise.Duration = TimeSpan.FromSeconds(0.9);
        rise.DelayTime = TimeSpan.FromSeconds(0.15);
        rise.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
        visual.StartAnimation("Translation", rise);
    }

    private async Task PlayActivation()
    {
        // Claims a new generation, so any earlier run still in flight becomes superseded.
        int run = sequence + 1;
        sequence = run;
        // Snaps to the pre-activation look, so the animation always starts from the same state.
        layout.IsActivated = false;
        SetShown(original);
        SetShown(confirmation, shown: false);
        badge.Show(false, false);
        badge.ShowCheck(false, false);
        showsCheck = false;
        if (Obdevel.Controls.Motion.ReducesMotion)
        {
            // With reduced motion, only a short slide is kept; everything else snaps straight to
            // the activated state.
            Rearrange(activated: true, duration: 0.25, delay: 0);
            SetShown(original, shown: false);
            SetShown(confirmation);
            badge.Show(true, false);
            badge.ShowCheck(true, false);
            showsCheck = true;
            ControlsReady = true;
            return;
        }
        // Timeline from here: the prompt fades out over 0.18 s and the slide starts at 0.1 s. The
        // confirmation follows at 520 ms, the badge at 670 ms and the check at 850 ms. Controls
        // are re-enabled at 1050 ms.
        SetShown(original, false, true, 0.18, easeOut: true);
        Rearrange(activated: true, duration: 0.7, delay: 0.1);
        await Task.Delay(520);
        // Each await is followed by this check, so an unload or a newer run stops this sequence
        // before it touches the visuals again.
        if (Superseded(run)) { return; }
        SetShown(confirmation, true, true, 0.5);
        await Task.Delay(150);
        if (Superseded(run)) { return; }
        badge.Show(true, animated: true);
        await Task.Delay(180);
        if (Superseded(run)) { return; }
        badge.ShowCheck(true, animated: true);
        showsCheck = true;
        await Task.Delay(200);
        if (Superseded(run)) { return; }
        ControlsReady = true;
    }

    private void Rearrange(bool activated, double duration, double delay)
    {
        // Old positions are captured, then the layout is switched and each element is offset back
        // to its old spot and animated to its new one.
        List<UIElement> followers = new List<UIElement> { badgeSlot, originalSlot, confirmationSlot, cardSlot };
        if (Followers != null) { followers.AddRange(Followers()); }
        List<double> tops = followers.Select(TopOf).ToList();
        layout.IsActivated = activated;
        // Forces a synchronous layout pass so TopOf reads the new positions. Without it, every
        // delta would be zero.
        XamlRoot?.Content?.UpdateLayout();
        for (int i = 0; i < followers.Count; i++)
        {
            UIElement element = followers[i];
            // Example: an element at 300 that moves to 180 gets delta 120, so it starts drawn 120
            // lower and slides up.
            double delta = tops[i] - TopOf(element);
            CompositionObject visual = Obdevel.Controls.Motion.TranslatableVisualOf(element);
            Compositor compositor = visual.Compositor;
            // Stops any running translation so it cannot overwrite the starting offset inserted
            // next.
            visual.StopAnimation("Translation");
            visual.Properties.InsertVector3("Translation", new Vector3(0, (float)delta, 0));
            Vector3KeyFrameAnimation animation = Obdevel.Controls.Motion.SmoothVector(compositor, Vector3.Zero, duration);
            animation.DelayTime = TimeSpan.FromSeconds(delay);
            visual.StartAnimation("Translation", animation);
        }
    }

    /// <summary>
    /// The vertical position of the element's origin in root content coordinates; 0 when the
    /// control has no XamlRoot.
    /// </summary>
    private double TopOf(UIElement element) => XamlRoot?.Content is { } content
        ? element.TransformToVisual(content).TransformPoint(new Point(0, 0)).Y : 0;

    private static void SetShown(FrameworkElement piece, bool shown = true, bool animated = false, double duration = 0.25, bool easeOut = false)
    {
        // A hidden piece stops taking input, so a transparent copy overlapping a visible one
        // cannot receive clicks.
        piece.IsHitTestVisible = shown;
        Visual visual = Obdevel.Controls.Motion.TranslatableVisualOf(piece);
        float opacity = shown ? 1 : 0;
        // Hidden pieces sit 12 px lower, so showing them also makes them rise.
        Vector3 translation = new Vector3(0, shown ? 0 : 12, 0);
        if (!animated)
        {
            // Running animations are stopped first, or they would overwrite the values set
            // directly.
            visual.StopAnimation("Opacity");
            visual.StopAnimation("Translation");
            visual.Opacity = opacity;
            visual.Properties.InsertVector3("Translation", translation);
            return;
        }
        Compositor compositor = visual.Compositor;
        if (easeOut)
        {
            // These are the standard ease-out control points (0, 0) and (0.58, 1). Only a final
            // key frame is given, so the fade and slide start from the current values.
            CubicBezierEasingFunction curve = compositor.CreateCubicBezierEasingFunction(new Vector2(0, 0), new Vector2(0.58f, 1));
            ScalarKeyFrameAnimation fade = compositor.CreateScalarKeyFrameAnimation();
            fade.InsertKeyFrame(1, opacity, curve);
            fade.Duration = TimeSpan.FromSeconds(duration);
            visual.StartAnimation("Opacity", fade);
            Vector3KeyFrameAnimation rise = compositor.CreateVector3KeyFrameAnimation();
            rise.InsertKeyFrame(1, translation, curve);
            rise.Duration = TimeSpan.FromSeconds(duration);
            visual.StartAnimation("Translation", rise);
            return;
        }
        visual.StartAnimation("Opacity", Obdevel.Controls.Motion.SmoothScalar(compositor, opacity, duration));
        visual.StartAnimation("Translation", Obdevel.Controls.Motion.SmoothVector(compositor, translation, duration));
    }

    private static readonly global::Windows.UI.Color CircleBottom = global::Windows.UI.Color.FromArgb(255, 194, 204, 245);

    /// <summary>
    /// True when a newer run or an unload has bumped sequence past this run's value.
    /// </summary>
    private bool Superseded(int run) => run != sequence;
}
