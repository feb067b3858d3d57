namespace Obdevel.Platform;

/// <summary>
/// The colour scheme — Auto follows the system.
/// </summary>
internal enum ColorTheme
{
    /// <summary>
    /// Auto follows the system; Light and Dark fix the scheme.
    /// </summary>
    Auto,
    Light,
    Dark,
}
