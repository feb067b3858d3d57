namespace Obdevel.Platform;

/// <summary>
/// Which of a row's three hover actions an option page is editing.
/// </summary>
internal enum HoverSlot
{
    /// <summary>
    /// The three hover slots are listed from top to bottom.
    /// </summary>
    Top,
    Middle,
    Bottom,
}
