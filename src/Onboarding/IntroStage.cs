namespace Obdevel.Onboarding;

/// <summary>
/// Where the intro's reveal has got to.
/// </summary>
internal enum IntroStage
{
    /// <summary>
    /// The reveal stages. Hidden comes before anything shows, and Controls is last.
    /// </summary>
    Hidden,
    Logo,
    Title,
    Message,
    Controls,
}
