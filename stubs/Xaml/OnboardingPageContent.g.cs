// Stand-in, for builds off Windows only: what the WinUI XAML compiler (a Windows program) would generate
// for src/Onboarding/OnboardingPageContent.xaml. InitializeComponent loads the page itself with
// Application.LoadComponent, finds the named elements and wires the Click handlers the XAML names (the two
// unnamed buttons inside RestoreButtons, in their order). On Windows the .xaml is a Page item and the real
// generated code is used instead.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Obdevel.Controls;

namespace Obdevel.Onboarding;

partial class OnboardingPageContent
{
    internal RevealHost HeroReveal = null!;
    internal Grid HeroFrame = null!;
    internal Image WelcomeLogo = null!;
    internal Canvas RestoreHero = null!;
    internal ContentControl HeroSlot = null!;
    internal PageCopy Copy = null!;
    internal StackPanel RestoreButtons = null!;
    internal NotificationStatusLabel NotificationStatus = null!;

    bool contentLoaded;

    public void InitializeComponent()
    {
        if (contentLoaded) return;
        contentLoaded = true;
        Application.LoadComponent(this, new System.Uri("ms-appx:///Onboarding/OnboardingPageContent.xaml"));
        HeroReveal = (RevealHost)FindName(nameof(HeroReveal));
        HeroFrame = (Grid)FindName(nameof(HeroFrame));
        WelcomeLogo = (Image)FindName(nameof(WelcomeLogo));
        RestoreHero = (Canvas)FindName(nameof(RestoreHero));
        HeroSlot = (ContentControl)FindName(nameof(HeroSlot));
        Copy = (PageCopy)FindName(nameof(Copy));
        RestoreButtons = (StackPanel)FindName(nameof(RestoreButtons));
        NotificationStatus = (NotificationStatusLabel)FindName(nameof(NotificationStatus));
        ((Button)RestoreButtons.Children[0]).Click += OnMoveFromDevice;
        ((Button)RestoreButtons.Children[1]).Click += OnRestoreFromBackup;
    }
}
