namespace Obdevel.Platform;

/// <summary>
/// Which new messages raise an alert.
/// </summary>
internal enum AlertMode
{
    /// <summary>
    /// Smart lies between All and Off and alerts on only some new messages.
    /// </summary>
    All,
    Smart,
    Off,
}
