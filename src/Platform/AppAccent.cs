namespace Obdevel.Platform;

/// <summary>
/// The app's accent colour.
/// </summary>
internal enum AppAccent
{
    /// <summary>
    /// Custom stands for a colour the user picked rather than a preset.
    /// </summary>
    Multicolour,
    Blue,
    Purple,
    Pink,
    Red,
    Orange,
    Yellow,
    Green,
    Graphite,
    Custom,
}
