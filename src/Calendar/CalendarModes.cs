/*
 * Gives each calendar view mode a title, a one-letter shortcut key and a lowercase name, and reads
 * back the saved mode from app settings.
 */
using Obdevel.Platform;

namespace Obdevel.Calendar;

/// <summary>The calendar's view modes: their titles, shortcut keys and the saved choice.</summary>
internal static class CalendarModes
{
    public const string StorageKey = "calendarMode";
    public static readonly CalendarMode[] All = { CalendarMode.Day, CalendarMode.Week, CalendarMode.Month, CalendarMode.Year };

    /// <summary>
    /// Any mode other than Day, Week or Month, including values outside the enum, falls through to
    /// "Year"; Key does the same with 'y'.
    /// </summary>
    public static string Title(this CalendarMode mode) => mode switch
    {
        CalendarMode.Day => "Day",
        CalendarMode.Week => "Week",
        CalendarMode.Month => "Month",
        _ => "Year",
    };

    public static char Key(this CalendarMode mode) => mode switch
    {
        CalendarMode.Day => 'd',
        CalendarMode.Week => 'w',
        CalendarMode.Month => 'm',
        _ => 'y',
    };

    /// <summary>
    /// A missing or unrecognised stored string falls back to Month, and so does "month" itself.
    /// </summary>
    public static CalendarMode Saved => AppSettings.GetString(StorageKey) switch
    {
        "day" => CalendarMode.Day,
        "week" => CalendarMode.Week,
        "year" => CalendarMode.Year,
        _ => CalendarMode.Month,
    };

    /// <summary>
    /// For example, Week becomes "week", the form Saved matches.
    /// </summary>
    public static string Raw(this CalendarMode mode) => mode.ToString().ToLowerInvariant();
}
