namespace Obdevel.Platform;

/// <summary>
/// The shortcut list's sections, in this order.
/// </summary>
internal enum ShortcutGroup
{
    /// <summary>
    /// The sections display in declaration order, so reordering these reorders the list.
    /// </summary>
    Writing,
    Organizing,
    Moving,
    App,
    ComposeWindow,
}
