namespace Obdevel.Platform;

/// <summary>
/// When selecting an unread message marks it read.
/// </summary>
internal enum MarkReadDelay
{
    /// <summary>
    /// The delays increase in order; Never leaves the message unread.
    /// </summary>
    Immediately,
    OneSecond,
    ThreeSeconds,
    FiveSeconds,
    TenSeconds,
    Never,
}
