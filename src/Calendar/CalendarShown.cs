using Obdevel.Platform;
using Obdevel.Platform.Calendar;

namespace Obdevel.Calendar;

/// <summary>
/// Date arithmetic shared by the calendar views — turning a month, a week,
/// a day or a year into its dates and span, and stepping between spans.
/// </summary>
internal static class CalendarShown
{
    public const int Week = 7;

    /// <summary>The day counts a view can be set to show.</summary>
    public static readonly int[] DayCounts = Enumerable.Range(2, 8).ToArray();

    /// <summary>
    /// Clamps to 3..7: showing 1 gives 3, showing 5 gives 5, showing 10 gives 7.
    /// </summary>
    public static int Buffer(int showing) => Math.Min(Math.Max(showing, 3), 7);

    public static DateTime WeekStart(DateTime date) => CalendarTime.WeekStart(date);

    /// <summary>One step by <paramref name="days"/> days, skipping weekends
    /// if they're hidden.</summary>
    public static DateTime Advance(DateTime date, int days, bool weekends)
    {
        // Drops the time, so the result is always midnight; days of 0 returns that date unchanged.
        var value = date.Date;
        var remaining = Math.Abs(days);
        while (remaining > 0)
        {
            value = value.AddDays(days > 0 ? 1 : -1);
            // A hidden weekend day is passed over without using up a step: Friday plus one with
            // weekends hidden lands on Monday.
            if (!weekends && CalendarTime.IsWeekend(value)) continue;
            remaining--;
        }
        return value;
    }

    /// <summary>Which days a span shows: consecutive, though skipping
    /// weekends means seven of them cover more than a week.</summary>
    public static List<DateTime> Days(DateTime date, int count, bool weekends)
    {
        var result = new List<DateTime>();
        // Starts on date itself even if it is a hidden weekend day, then skips to the first shown
        // day.
        for (var day = date.Date; result.Count < count; day = day.AddDays(1))
            if (weekends || !CalendarTime.IsWeekend(day)) result.Add(day);
        return result;
    }

    /// <summary>The extent a span shows — from its first day, up to but
    /// not including the day after its last. A week is the shown days from
    /// <paramref name="date"/>, a day is that date, a month and a year are
    /// the whole month or year it falls in.</summary>
    public static (DateTime from, DateTime to) Interval(CalendarMode mode, DateTime date, int count, bool weekends)
    {
        switch (mode)
        {
            case CalendarMode.Week:
                var days = Days(date, count, weekends);
                // The end is the day after the last shown day, so hidden weekends inside the span
                // are still covered.
                return (days[0], days[^1].AddDays(1));
            case CalendarMode.Day:
                return (date.Date, date.Date.AddDays(1));
            case CalendarMode.Month:
                var first = new DateTime(date.Year, date.Month, 1);
                return (first, first.AddMonths(1));
            default:
                var year = new DateTime(date.Year, 1, 1);
                return (year, year.AddYears(1));
        }
    }

    public static bool Contains(this (DateTime from, DateTime to) interval, DateTime day)
        => day.Date >= interval.from && day.Date < interval.to;

    /// <summary>Steps a span's reference day that many of its own span.</summary>
    public static DateTime Step(CalendarMode mode, DateTime date, int steps, int count, bool weekends) => mode switch
    {
        CalendarMode.Week => Advance(date, steps * count, weekends),
        CalendarMode.Day => date.AddDays(steps),
        CalendarMode.Month => date.AddMonths(steps),
        _ => date.AddYears(steps),
    };

    /// <summary>The occurrences of the visible entries between the start
    /// of <paramref name="from"/>'s day and the start of <paramref name="to"/>'s.</summary>
    public static List<CalendarOccurrence> Occurrences(DateTime from, DateTime to) =>
        CalendarStore.Occurrences(CalendarStore.Shared.VisibleEntries, CalendarTime.StartOfDay(from), CalendarTime.StartOfDay(to));
}
