namespace Obdevel.Platform.Calendar;

/// <summary>Which instances an edit of a recurring event reaches.</summary>
internal enum RecurrenceScope
{
    /// <summary>Just this instance.</summary>
    ThisEvent,
    /// <summary>This instance onward.</summary>
    FutureEvents,
    /// <summary>The whole series.</summary>
    AllEvents,
}
