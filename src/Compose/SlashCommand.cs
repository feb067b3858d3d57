namespace Obdevel.Compose;

/// <summary>
/// A "/" command offered by the in-compose shortcut picker.
/// </summary>
internal enum SlashCommand
{
    // Text.
    Divider,
    /// <summary>
    /// Bullets and Numbers start lists; Link inserts a hyperlink at the caret.
    /// </summary>
    Bullets,
    Numbers,
    Link,
    // Pictures.
    PictureFile,
    /// <summary>
    /// PictureWeb inserts a picture from the web rather than a local file.
    /// </summary>
    PictureWeb,
    // Text size.
    Large,
    Huge,
    /// <summary>
    /// Normal returns text to the default size after Large, Huge or Small.
    /// </summary>
    Normal,
    Small,
    // Alignment.
    Center,
    Left,
    Right,
    /// <summary>
    /// Clear sits with the alignment commands in this list.
    /// </summary>
    Clear,
    // Templates.
    Layouts
}
