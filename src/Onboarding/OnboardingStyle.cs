namespace Obdevel.Onboarding;

/// <summary>
/// Dimensions the first-launch intro shares.
/// </summary>
internal static class OnboardingStyle
{
    /// <summary>The intro window size.</summary>
    public const double WindowWidth = 980;
    /// <summary>
    /// Both sizes are in device-independent units, giving a 980 by 620 window.
    /// </summary>
    public const double WindowHeight = 620;
}
