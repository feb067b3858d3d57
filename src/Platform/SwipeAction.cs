namespace Obdevel.Platform;

/// <summary>
/// The swipe positions on a message row.
/// </summary>
internal enum SwipeSlot
{
    /// <summary>
    /// Outer and Inner name positions on each side of a row.
    /// </summary>
    RightOuter, RightInner, LeftOuter, LeftInner,
}

/// <summary>
/// A swipe or hover action. <see cref="None"/> means no action.
/// </summary>
internal enum SwipeAction
{
    /// <summary>
    /// None leaves the swipe or hover slot without an action.
    /// </summary>
    None, ToggleRead, Archive, Delete, Flag, Junk, Move,
}
