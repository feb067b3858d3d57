namespace Obdevel.Platform.Calendar;

/// <summary>Where the workspace stands with Google Calendar: ready with a count of writable
/// calendars, waiting for a sign-in, or failed with a reason.</summary>
internal abstract record GoogleCalendarStatus
{
    /// <summary>
    /// Writable is the count of calendars the account can write to.
    /// </summary>
    public sealed record Ready(int Writable) : GoogleCalendarStatus;
    public sealed record NeedsSignIn : GoogleCalendarStatus;
    public sealed record Failed(string Reason) : GoogleCalendarStatus;

    /// <summary>
    /// Null for every state except Failed, so callers can read a reason without matching on the
    /// type.
    /// </summary>
    public string Failure => (this as Failed)?.Reason;
}
