namespace Obdevel.Platform;

/// <summary>
/// The shortcut presets on offer.
/// </summary>
internal enum ShortcutPreset
{
    /// <summary>
    /// Each preset is one set of shortcut bindings the user can pick.
    /// </summary>
    Obdevel,
    AppleMail,
    Gmail,
    Superhuman,
}
