using Obdevel.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Obdevel.Onboarding;

public sealed partial class OnboardingPageContent : UserControl
{
    internal OnboardingPageContent(OnboardingPage page)
    {
        InitializeComponent();
        Page = page;
        Copy.Show(page.Title, page.Message);
        // Kinds without a case here show only the copy, with every hero piece left collapsed.
        switch (page.Kind)
        {
            case OnboardingPage.PageKind.Welcome:
                WelcomeLogo.Visibility = Visibility.Visible;
                HeroReveal.Visibility = Visibility.Visible;
                break;
            case OnboardingPage.PageKind.Notifications:
                // The notification step uses HeroSlot rather than HeroReveal, so ShowIntro's hero
                // stage does not animate its preview.
                HeroSlot.Content = new NotificationPreview();
                HeroSlot.Visibility = Visibility.Visible;
                NotificationStatus.Visibility = Visibility.Visible;
                break;
            case OnboardingPage.PageKind.Restore:
                RestoreHero.Visibility = Visibility.Visible;
                HeroReveal.Visibility = Visibility.Visible;
                RestoreButtons.Visibility = Visibility.Visible;
                break;
            case OnboardingPage.PageKind.License:
                // License and Accounts hide the shared copy and draw their own title and message
                // inside their content.
                Copy.Visibility = Visibility.Collapsed;
                License = new LicensePageContent(page);
                // The page owns the gap between the copy and its content,
                // so there's only ever one of them in play.
                HeroSlot.Margin = new Thickness(0);
                HeroSlot.Content = License;
                HeroSlot.Visibility = Visibility.Visible;
                break;
            case OnboardingPage.PageKind.Accounts:
                Copy.Visibility = Visibility.Collapsed;
                Accounts = new AccountsPageContent(page);
                // The page owns the gap between the copy and its content,
                // so there's only ever one of them in play.
                HeroSlot.Margin = new Thickness(0);
                HeroSlot.Content = Accounts;
                HeroSlot.Visibility = Visibility.Visible;
                break;
        }
    }

    internal OnboardingPage Page { get; }

    internal LicensePageContent? License { get; }

    internal AccountsPageContent? Accounts { get; }

    void OnMoveFromDevice(object sender, RoutedEventArgs e) => RestoreActions.MoveFromDevice(XamlRoot);

    void OnRestoreFromBackup(object sender, RoutedEventArgs e) => RestoreActions.PickBackup(XamlRoot);

    /// <summary>
    /// Reveal (or hide) the intro pieces by stage: the hero first, then the
    /// heading, then the descriptive copy underneath.
    /// </summary>
    internal void ShowIntro(IntroStage stage, bool animated)
    {
        // Each piece is shown once the stage reaches its level, so a later stage keeps earlier
        // pieces visible and an earlier one hides later pieces.
        Apply(HeroReveal, stage >= IntroStage.Logo, animated);
        Apply(Copy.Title, stage >= IntroStage.Title, animated);
        Apply(Copy.Message, stage >= IntroStage.Message, animated);
    }

    /// <summary>Reveal a piece, or hide it.</summary>
    internal static void Apply(Obdevel.Controls.RevealHost piece, bool visible, bool animated)
    {
        // Hiding takes no animated flag; only reveals animate.
        if (visible)
        {
            piece.Reveal(animated);
            return;
        }
        piece.Hide();
    }
}
