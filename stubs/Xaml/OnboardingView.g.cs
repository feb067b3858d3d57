// Stand-in, for builds off Windows only: what the WinUI XAML compiler (a Windows program) would generate
// for src/Onboarding/OnboardingView.xaml. InitializeComponent loads the page itself with
// Application.LoadComponent, finds the named elements and wires the Click handlers the XAML names.
// On Windows the .xaml is a Page item and the real generated code is used instead.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Obdevel.Controls;

namespace Obdevel.Onboarding;

partial class OnboardingView
{
    internal Grid Root = null!;
    internal Grid PageHost = null!;
    internal RevealHost ControlsReveal = null!;
    internal RevealHost IndicatorReveal = null!;
    internal PageIndicator Indicator = null!;
    internal Button PrimaryButton = null!;
    internal TextBlock PrimaryLabel = null!;
    internal Button BackButton = null!;
    internal HandCursorButton SecondaryButton = null!;
    internal TextBlock SecondaryLabel = null!;

    bool contentLoaded;

    public void InitializeComponent()
    {
        if (contentLoaded) return;
        contentLoaded = true;
        Application.LoadComponent(this, new System.Uri("ms-appx:///Onboarding/OnboardingView.xaml"));
        Root = (Grid)FindName(nameof(Root));
        PageHost = (Grid)FindName(nameof(PageHost));
        ControlsReveal = (RevealHost)FindName(nameof(ControlsReveal));
        IndicatorReveal = (RevealHost)FindName(nameof(IndicatorReveal));
        Indicator = (PageIndicator)FindName(nameof(Indicator));
        PrimaryButton = (Button)FindName(nameof(PrimaryButton));
        PrimaryLabel = (TextBlock)FindName(nameof(PrimaryLabel));
        BackButton = (Button)FindName(nameof(BackButton));
        SecondaryButton = (HandCursorButton)FindName(nameof(SecondaryButton));
        SecondaryLabel = (TextBlock)FindName(nameof(SecondaryLabel));
        PrimaryButton.Click += OnPrimary;
        BackButton.Click += OnBack;
        SecondaryButton.Click += OnSecondary;
    }
}
