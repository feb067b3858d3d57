namespace Obdevel.Platform;

/// <summary>
/// The app icon designs the user can pick between.
/// </summary>
internal enum AppIconDesign
{
    /// <summary>
    /// Classic is the first design listed; each value is one selectable icon.
    /// </summary>
    Classic,
    Rose,
    Tangerine,
    Sunflower,
    Teal,
    Mint,
    Grape,
    Slate,
    Midnight,
    Leather,
    Blueprint,
    Cloud,
    Chrome,
    Comic,
    Airmail,
    Bold,
}
