using Obdevel.Platform;

namespace Obdevel.Calendar;

/// <summary>The preferences the calendar views read as they draw — how
/// many days a view shows, whether weekend days do, and whether week
/// numbers are shown.</summary>
internal static class CalendarViewSettings
{
    /// <summary>
    /// Weekends and week numbers both default to shown while their keys are unset.
    /// </summary>
    public const string WeekendsKey = "calendarShowsWeekends";
    public const string DayCountKey = "calendarDayCount";
    public const string WeekNumbersKey = "calendarShowsWeekNumbers";

    public static bool ShowsWeekends
    {
        get => AppSettings.GetBool(WeekendsKey, true);
        set => AppSettings.Set(WeekendsKey, value);
    }

    public static int DayCount
    {
        // Stored as a double and truncated; a stored 0 or 40 reads back as 1 or 31.
        get => Math.Clamp((int)AppSettings.GetDouble(DayCountKey, 7), 1, 31);
        set => AppSettings.Set(DayCountKey, value);
    }

    public static bool ShowsWeekNumbers
    {
        get => AppSettings.GetBool(WeekNumbersKey, true);
        set => AppSettings.Set(WeekNumbersKey, value);
    }
}
