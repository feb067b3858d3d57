namespace Obdevel.Platform;

/// <summary>
/// The typeface the app's interface is drawn in.
/// </summary>
internal enum AppFontChoice
{
    /// <summary>
    /// System is the platform's default interface typeface.
    /// </summary>
    System,
    Rounded,
    Serif,
    Monospaced,
    Avenir,
    Helvetica,
    GillSans,
    Georgia,
}
