namespace Obdevel.Platform.Calendar;

/// <summary>
/// How often a recurring event repeats.
/// </summary>
internal enum RecurrenceFrequency
{
    /// <summary>
    /// The units a recurring event repeats in.
    /// </summary>
    Daily,
    Weekly,
    Monthly,
    Yearly,
}
