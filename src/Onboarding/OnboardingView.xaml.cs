using Obdevel.Controls;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Numerics;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System;
using LicenseManager = Obdevel.Platform.LicenseManager;

namespace Obdevel.Onboarding;

/// <summary>
/// Pure content. Knows nothing about where it is mounted — the consumer decides that.
/// </summary>
public sealed partial class OnboardingView : UserControl
{
    readonly IReadOnlyList<OnboardingPage> pages = OnboardingPage.All;
    readonly OnboardingPageContent introContent;
    OnboardingPageContent current;
    int index;
    IntroStage introStage = IntroStage.Hidden;

    /// <summary>
    /// The primary button's state, kept as data rather than computed at the point of use.
    /// One place knows what the button does and how it is labelled on each page, so the
    /// title animation reads the state it already applied instead of re-deriving it.
    ///
    /// `Identity` decides whether a change of button is animated. When it is null the
    /// title stands in for it, so any change of title cycles between "Continue",
    /// "Get Started" and so on; buttons that share an identity, like the Licensing
    /// page's, swap their titles without cycling.
    /// </summary>
    sealed record PageAction(
        string Title,
        Action Run,
        string? Identity = null,
        bool IsEnabled = true,
        bool IsCancel = false);

    PageAction primary = new("", () => { });
    PageAction? secondary;

    /// <summary>The identity the primary button last showed, to detect a change.</summary>
    string? primaryIdentity;

    /// <summary>Whether the Back button is committed to being shown, so repeats no-op.</summary>
    bool backShown;

    /// <summary>Whether the secondary button is committed to being shown.</summary>
    bool secondaryShown;

    /// <summary>Notification permission shared with the Settings pane.</summary>
    readonly NotificationPermission notifications = NotificationPermission.Shared;

    /// <summary>License state shared with the Settings pane.</summary>
    readonly LicenseManager license = LicenseManager.Shared;

    /// <summary>The Connect walkthrough drawn over the window, when it is in use.</summary>
    AccountSheet? sheet;

    /// <summary>The Licensing page's content, when the page that is showing has one.</summary>
    LicensePageContent? LicensePage => current.License;

    /// <summary>
    /// Repaints when permission, or licence state, changes elsewhere — for example after
    /// the user allows notifications in Windows Settings and comes back.
    /// </summary>
    void OnNotificationsChanged(object? sender, EventArgs e) => UpdateButtons();

    public OnboardingView()
    {
        InitializeComponent();

        // introContent keeps the first page for the intro stages, even after current moves on to
        // other pages.
        introContent = current = new OnboardingPageContent(pages[0]);
        PageHost.Children.Add(current);
        Indicator.Show(pages.Count, index);
        // This first layout is not animated, so the buttons start in place. ShowIntro(false) then
        // hides the controls until the intro runs.
        UpdateButtons(animated: false);
        ShowIntro(animated: false);

        Loaded += OnLoaded;
        KeyDown += OnKeyDown;

        notifications.Changed += OnNotificationsChanged;
        // Licence changes use the same handler, since both kinds of change only need the buttons
        // recomputed.
        license.Changed += OnNotificationsChanged;
        Unloaded += (_, _) =>
        {
            notifications.Changed -= OnNotificationsChanged;
            license.Changed -= OnNotificationsChanged;
        };

        // Check permission before the first animation frame so the notification page
        // does not briefly show a state it has already moved past.
        notifications.Refresh();
    }

    public event EventHandler? Finished;

    /// <summary>
    /// Clamping keeps Page valid even if index were ever outside the page list.
    /// </summary>
    OnboardingPage Page => pages[Math.Clamp(index, 0, pages.Count - 1)];

    bool IsLastPage => index >= pages.Count - 1;

    /// <summary>
    /// Whether Back is worth offering. The notification step is a one-way door: the system
    /// permission request has already been answered, so going back would only revisit a
    /// screen the user can no longer change.
    /// </summary>
    bool CanGoBack
    {
        get
        {
            // Back is refused on the notification page whatever its index, and on the licensing
            // page while activation is running.
            if (Page.Kind == OnboardingPage.PageKind.Notifications) return false;
            if (Page.Kind == OnboardingPage.PageKind.License && license.IsActivating) return false;
            return index > 0;
        }
    }

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Give the window a breath to finish sizing before anything moves.
        await Task.Delay(350);
        await PlayIntro();
        Focus(FocusState.Programmatic);
    }

    async Task PlayIntro()
    {
        // PlayIntro runs only from the Hidden stage, so firing Loaded again does not replay the
        // intro.
        if (introStage != IntroStage.Hidden) return;

        // With reduced motion the logo, title and message stages are skipped, and only the
        // controls appear after 100 ms.
        var steps = Motion.ReducesMotion
            ? new[] { (IntroStage.Controls, 100) }
            : new[]
            {
                (IntroStage.Logo, 200),
                (IntroStage.Title, 140),
                (IntroStage.Message, 140),
                (IntroStage.Controls, 140),
            };

        foreach (var (stage, delay) in steps)
        {
            await Task.Delay(delay);
            introStage = stage;
            ShowIntro(animated: true);
        }
    }

    void ShowIntro(bool animated)
    {
        introContent.ShowIntro(introStage, animated);
        // The controls and indicator stay hidden until the intro reaches the Controls stage. This
        // relies on the order of the IntroStage values.
        var shown = (int)introStage >= (int)IntroStage.Controls;
        OnboardingPageContent.Apply(ControlsReveal, shown, animated);
        OnboardingPageContent.Apply(IndicatorReveal, shown, animated);
    }

    void Advance()
    {
        if (IsLastPage)
        {
            Finished?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            Go(index + 1);
        }
    }

    void Go(int newIndex)
    {
        newIndex = Math.Clamp(newIndex, 0, pages.Count - 1);
        // Clamping first and then returning on an equal index means that asking to go past either
        // end, or to the current page, does nothing. It starts no slide and builds no page.
        if (newIndex == index) return;

        var forward = newIndex > index;
        index = newIndex;

        var outgoing = current;
        // A fresh content object is built for every visit, so each handler below is attached to
        // this instance only.
        current = new OnboardingPageContent(pages[index]);

        // Only the page being replaced is rebuilt; the controls and indicator carry over
        // untouched.
        if (current.License is { } licensePage)
        {
            licensePage.Changed += (_, _) => UpdateButtons();
            // The licensing page is given the controls and the indicator as elements it may move
            // together with its own content.
            licensePage.Followers = () => new UIElement[] { ControlsReveal, IndicatorReveal };
        }

        if (current.Accounts is { } accountsPage)
        {
            accountsPage.Changed += (_, _) => UpdateButtons();
            accountsPage.SheetRequested += (_, sheet) => ShowSheet(accountsPage, sheet);
        }

        PageHost.Children.Add(current);

        SlideIn(current, forward);
        SlideOut(outgoing, forward);

        Indicator.Show(pages.Count, index);
        UpdateButtons();
    }

    static void SlideIn(UIElement page, bool forward)
    {
        var visual = Motion.TranslatableVisualOf(page);
        var compositor = visual.Compositor;

        visual.Opacity = 0;
        // A forward move brings the new page in from 40 px to the right while the old one leaves
        // 40 px to the left. Going back mirrors both directions.
        visual.Properties.InsertVector3("Translation", new Vector3(forward ? 40 : -40, 0, 0));
        visual.StartAnimation("Opacity", Motion.SmoothScalar(compositor, 1, 0.35));
        visual.StartAnimation("Translation", Motion.SmoothVector(compositor, Vector3.Zero, 0.35));
    }

    void SlideOut(UIElement page, bool forward)
    {
        // The outgoing page stays in the tree while it slides away, so it stops taking input here
        // and cannot receive clicks meant for the incoming page.
        page.IsHitTestVisible = false;

        var visual = Motion.TranslatableVisualOf(page);
        var compositor = visual.Compositor;
        var batch = compositor.CreateScopedBatch(CompositionBatchTypes.Animation);

        visual.StartAnimation("Opacity", Motion.SmoothScalar(compositor, 0, 0.35));
        visual.StartAnimation("Translation",
            Motion.SmoothVector(compositor, new Vector3(forward ? -40 : 40, 0, 0), 0.35));

        // The batch is ended straight after the two animations start, so Completed fires when both
        // the opacity and translation animations are done. The outgoing page is removed from
        // PageHost only after that.
        batch.End();
        batch.Completed += (_, _) => DispatcherQueue.TryEnqueue(
            () => PageHost.Children.Remove(page));
    }

    /// <summary>
    /// The primary button, decided from live state. Called on navigation, permission
    /// changes, what the user types, and anything else that can change the answer — never
    /// polled — but *applied* by <see cref="UpdateButtons"/>, which animates a change of
    /// label rather than snapping to it.
    /// </summary>
    PageAction PrimaryAction()
    {
        if (Page.Kind == OnboardingPage.PageKind.Notifications &&
            notifications.Status != NotificationPermission.PermissionStatus.Allowed)
        {
            return notifications.Status switch
            {
                NotificationPermission.PermissionStatus.Denied =>
                    new PageAction("Open Settings", notifications.OpenSettings, IsEnabled: true),
                _ => new PageAction(
                    notifications.IsWaitingForSettings ? "Open Settings" : "Allow Notifications",
                    () => notifications.Request(),
                    IsEnabled: !notifications.IsRequesting),
            };
        }

        if (Page.Kind == OnboardingPage.PageKind.License && LicensePage is { } licenseContent)
        {
            // Built locally, not from the staged flag: the button is the one thing that can
            // go on being wrong after the controls have already settled, so it is the one
            // that has to be read live.
            if (license.State == LicenseManager.LicenseState.Licensed && !licenseContent.ControlsReady)
            {
                // After activation succeeds, the content keeps ControlsReady false until it has
                // settled. During that time this disabled "Activating…" button keeps the
                // "Activate" identity, so the title does not cycle.
                return new PageAction("Activating…", () => { }, "Activate", IsEnabled: false);
            }

            if (license.State != LicenseManager.LicenseState.Licensed)
            {
                // Trim means a key made only of spaces counts as no key. With no key, the trial
                // button is offered while a trial can start.
                var keyEntered = licenseContent.Key.Trim().Length > 0;

                // This Activate button is also shown, disabled, when no key is typed, no trial can
                // start and none is running.
                if (keyEntered || license.IsActivating || (!license.CanStartTrial && !license.IsInTrial))
                {
                    return new PageAction(
                        license.IsActivating ? "Activating…" : "Activate",
                        ActivateLicense,
                        "Activate",
                        IsEnabled: keyEntered && !license.IsActivating);
                }

                if (license.CanStartTrial)
                {
                    return new PageAction(
                        "Start 7-Day Free Trial",
                        () => { license.StartTrial(); Advance(); },
                        "Activate");
                }
            }
        }

        if (Page.Kind == OnboardingPage.PageKind.Accounts)
        {
            var store = AccountStore.Shared;
            return new PageAction("Continue", Advance,
                IsEnabled: store.Accounts.Count > 0 && !store.IsBusy);
        }

        if (Page.Kind == OnboardingPage.PageKind.Restore)
        {
            return new PageAction("Set Up as New", Advance);
        }

        return new PageAction(IsLastPage ? "Get Started" : "Continue", Advance);
    }

    /// <summary>
    /// The secondary button, offered on the notification step while permission has not
    /// been granted. Null for most pages, which have one way out.
    /// </summary>
    PageAction? SecondaryAction() =>
        Page.Kind == OnboardingPage.PageKind.Notifications &&
        notifications.Status != NotificationPermission.PermissionStatus.Allowed
            ? new PageAction("Not Now", Advance, IsCancel: true)
            : null;

    void ShowSheet(AccountsPageContent page, AccountSheet newSheet)
    {
        // Only one sheet is shown at a time, and any further request while one is open is ignored.
        if (sheet is not null) return;

        sheet = newSheet;
        page.IsSheetOpen = true;
        // A span of 5 covers every row of Root, so the sheet lies over both the pages and the
        // controls.
        Grid.SetRowSpan(sheet, 5);
        sheet.Closed += (_, _) =>
        {
            Root.Children.Remove(newSheet);
            // The sheet is cleared only if it is still the one this handler was attached to.
            if (sheet == newSheet) sheet = null;
            page.IsSheetOpen = false;
            page.Refresh();
            UpdateButtons();
            // Focus goes back to the primary button so that keyboard use continues after the sheet
            // closes.
            PrimaryButton.Focus(FocusState.Programmatic);
        };
        Root.Children.Add(sheet);
    }

    /// <summary>Activates the key typed on the Licensing page.</summary>
    async void ActivateLicense()
    {
        if (LicensePage is not { } licensePage) return;

        // ControlsReady is restored only when activation does not end Licensed. On success it
        // stays false until the content itself reports ready.
        licensePage.ControlsReady = false;
        await license.Activate(licensePage.Key);
        if (license.State != LicenseManager.LicenseState.Licensed)
        {
            licensePage.ControlsReady = true;
        }
    }

    /// <summary>
    /// Recomputes both controls and reconciles them, animating only an actual change.
    ///
    /// This is the one place the button's state is read, so everything that retitles or
    /// pages must funnel through here. `animated` is false only for the first layout,
    /// which sets the buttons in place without animation.
    /// </summary>
    void UpdateButtons(bool animated = true)
    {
        primary = PrimaryAction();
        secondary = SecondaryAction();

        SetPrimary(primary, animated);
        SetBackShown(CanGoBack, animated);
        SetSecondary(secondary, animated);
    }

    /// <summary>
    /// Retitles the primary button and, when it has genuinely changed, fades the new
    /// title in and eases the pill between the two widths.
    ///
    /// The ordering matters. The new title has to be applied *before* its width is
    /// measured, or the button would lurch to the new size first and animate from that.
    /// </summary>
    void SetPrimary(PageAction action, bool animated)
    {
        PrimaryButton.IsEnabled = action.IsEnabled;

        var identity = action.Identity ?? action.Title;
        // The first call, from the constructor, finds primaryIdentity null and so counts as
        // unchanged. The initial title is set in place and never animated from nothing.
        var changed = primaryIdentity is not null && primaryIdentity != identity;
        primaryIdentity = identity;

        // This width is read before the new title is assigned, so it is the old title's width.
        // Reading it after the assignment could already reflect the new size.
        var fromWidth = PrimaryButton.ActualWidth;

        // A button that did not exist before has no width to animate from, so it
        // simply appears. Every button that exists at the moment of the change carries
        // an identity — genuinely new pages and the trial button alike — and cycles.
        PrimaryLabel.Text = action.Title;

        // A width of zero or less means the button has not been laid out yet, so there is nothing
        // to ease from and the title simply appears.
        if (!animated || !changed || fromWidth <= 0) return;

        var labelVisual = Motion.VisualOf(PrimaryLabel);
        var compositor = labelVisual.Compositor;
        var fadeIn = compositor.CreateScalarKeyFrameAnimation();
        fadeIn.InsertKeyFrame(0, 0);
        fadeIn.InsertKeyFrame(1, 1,
            compositor.CreateCubicBezierEasingFunction(new Vector2(0, 0), new Vector2(0.58f, 1)));
        fadeIn.Duration = TimeSpan.FromSeconds(0.25);
        // SetInitialValueBeforeDelay makes the label transparent for the 0.15 s delay too, so the
        // new title does not flash at full opacity before fading in.
        fadeIn.DelayTime = TimeSpan.FromSeconds(0.15);
        fadeIn.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
        labelVisual.StartAnimation("Opacity", fadeIn);

        // NaN clears any fixed width left by an earlier animation, so Measure reports the width
        // the new title wants rather than the old value.
        PrimaryButton.Width = double.NaN;
        PrimaryButton.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var toWidth = PrimaryButton.DesiredSize.Width;
        // Widths within half a pixel of each other are treated as equal. Only the title fades in
        // that case, and no width animation is started.
        if (Math.Abs(toWidth - fromWidth) < 0.5) return;

        var widthAnimation = new DoubleAnimation
        {
            From = fromWidth,
            To = toWidth,
            Duration = new Duration(TimeSpan.FromSeconds(0.4)),
            EnableDependentAnimation = true,
            EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 6 },
        };
        Storyboard.SetTarget(widthAnimation, PrimaryButton);
        Storyboard.SetTargetProperty(widthAnimation, "Width");

        var storyboard = new Storyboard();
        storyboard.Children.Add(widthAnimation);
        // Stopping hands the width back to layout, which sizes the button to its title.
        storyboard.Completed += (_, _) => storyboard.Stop();
        storyboard.Begin();
    }

    /// <summary>
    /// Commits the Back button to shown or hidden, repairing an opposing animation.
    ///
    /// `backShown` is committed synchronously, before the animation runs, so a repeated
    /// call for the same state returns at the top instead of starting a second
    /// animation. That guard is what matters: hidden-and-fading reads as hidden to both
    /// `Visibility` and `Opacity`, so without it a call that arrived mid-fade would see
    /// the button as already gone, and leave it fading out — or fading back in with no
    /// way left to know the direction again.
    /// </summary>
    void SetBackShown(bool shown, bool animated)
    {
        if (shown == backShown) return;
        backShown = shown;

        FadeButton(BackButton, shown, animated, scales: true,
            isStillWanted: () => backShown == shown);
    }

    /// <summary>
    /// As <see cref="SetBackShown"/>, for the secondary button — and the only place the
    /// button's *content* is ever put, since the secondary button, unlike the others, is
    /// chosen rather than fixed to a page. A null action leaves the current content in
    /// place as it fades out, so the label does not change underneath it mid-fade.
    /// </summary>
    void SetSecondary(PageAction? action, bool animated)
    {
        if (action is not null)
        {
            SecondaryLabel.Text = action.Title;
            SecondaryButton.IsEnabled = action.IsEnabled;
        }

        var shown = action is not null;
        if (shown == secondaryShown) return;
        secondaryShown = shown;

        FadeButton(SecondaryButton, shown, animated, scales: false,
            isStillWanted: () => secondaryShown == shown);
    }

    /// <summary>
    /// Fades a button in or out, scaling it about its centre if asked.
    ///
    /// `shown` is passed in as intent — the caller knows which direction it is going —
    /// rather than sampled from `Visibility` or `Opacity` inside, both of which lag the
    /// animation: a button fading out still reads as visible, and one fading back in
    /// still reads as hidden, so sampling either could confuse an animation already
    /// under way with one that has just begun.
    ///
    /// Every hide animation's completion is wrapped in a check against the intent
    /// captured when the call *started*: if the button has since been reshown, the hide
    /// has been overtaken and must not finish the job. The re-show heals itself here
    /// instead: starting the opacity animation is what replaces the hide's, so the hide
    /// is overtaken the instant the show begins.
    /// </summary>
    static void FadeButton(Control button, bool shown, bool animated, bool scales,
        Func<bool> isStillWanted)
    {
        var visual = Motion.VisualOf(button);

        if (!animated)
        {
            // Without animation the visual is reset to full opacity and scale, so a later animated
            // show starts from a known state even after an interrupted fade.
            visual.Opacity = 1;
            visual.Scale = Vector3.One;
            button.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            return;
        }

        var compositor = visual.Compositor;
        // The centre point of 16,16 is the middle of the 32×32 Back button, so the 0.8 scale
        // shrinks it about its middle. The secondary button passes scales: false, so the centre
        // point has no visible effect on it.
        visual.CenterPoint = new Vector3(16, 16, 0);

        if (shown)
        {
            button.Visibility = Visibility.Visible;
            visual.Opacity = 0;
            if (scales) visual.Scale = new Vector3(0.8f, 0.8f, 1);
        }

        var batch = compositor.CreateScopedBatch(CompositionBatchTypes.Animation);
        visual.StartAnimation("Opacity", Motion.SmoothScalar(compositor, shown ? 1 : 0, 0.4));
        if (scales)
            visual.StartAnimation("Scale",
                Motion.SmoothVector(compositor, shown ? Vector3.One : new Vector3(0.8f, 0.8f, 1), 0.4));
        batch.End();

        // Only a hide waits for completion, because Collapsed must not be set until the fade ends.
        // A show becomes Visible at the start, before its opacity animation.
        if (!shown)
            batch.Completed += (_, _) => button.DispatcherQueue.TryEnqueue(() =>
            {
                // If a later call has reversed the direction, isStillWanted is false and this
                // stale hide leaves Visibility alone.
                if (isStillWanted()) button.Visibility = Visibility.Collapsed;
            });
    }

    void OnPrimary(object sender, RoutedEventArgs e) => primary.Run();

    void OnSecondary(object sender, RoutedEventArgs e) => secondary?.Run();

    void OnBack(object sender, RoutedEventArgs e)
    {
        // CanGoBack is checked again here as well as through the button's visibility, because the
        // button may still be visible and clickable while it fades out.
        if (CanGoBack) Go(index - 1);
    }

    void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // While a sheet is open it receives the keys, and Enter, Escape and Left do nothing here.
        if (sheet is not null) return;

        switch (e.Key)
        {
            case VirtualKey.Enter:
                // A focused button receives Enter itself, and pressing it a second time
                // here would run the action twice.
                if (e.OriginalSource is ButtonBase || !primary.IsEnabled) break;
                primary.Run();
                e.Handled = true;
                break;

            case VirtualKey.Escape:
                // Escape runs only a secondary action marked as cancel that is also enabled, which
                // on these pages is "Not Now".
                if (secondary is { IsCancel: true, IsEnabled: true })
                {
                    secondary.Run();
                    e.Handled = true;
                }
                break;

            case VirtualKey.Left:
                if (CanGoBack)
                {
                    Go(index - 1);
                    e.Handled = true;
                }
                break;
        }
    }
}
