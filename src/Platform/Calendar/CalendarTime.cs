using System.Globalization;

namespace Obdevel.Platform.Calendar;

/// <summary>Time helpers: every instant is a single uniform-offset <see cref="DateTimeOffset"/> measured
/// on the local zone. A "floating" time is read as a local wall clock, so a floating day maps onto a
/// real instant.</summary>
internal static class CalendarTime
{
    /// <summary>The zone this machine observes.</summary>
    public static TimeZoneInfo Local => TimeZoneInfo.Local;

    /// <summary>The instant a wall clock falls on, in <paramref name="zone"/> (local when omitted)
    /// — the conversion from floating to real time. An ambiguous hour reads as the occurrence with the
    /// larger offset; an invalid one (spring forward) shifts forward an hour.</summary>
    public static DateTimeOffset At(DateTime wall, TimeZoneInfo? zone = null)
    {
        var z = zone ?? TimeZoneInfo.Local;
        // Dropping the kind makes the zone checks read the value as a bare wall clock; a Utc or
        // Local kind would be treated as an instant in that zone instead.
        wall = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
        // A spring-forward gap has no instant, so the reading moves one hour later: 02:30 in a
        // skipped 02:00–03:00 hour becomes 03:30.
        if (z.IsInvalidTime(wall)) wall = wall.AddHours(1);
        // In a repeated fall-back hour the larger offset is the earlier of the two instants, so
        // 01:30 lands on its first occurrence.
        var offset = z.IsAmbiguousTime(wall)
            ? z.GetAmbiguousTimeOffsets(wall).Max()
            : z.GetUtcOffset(wall);
        // The offset always comes from the zone's rule for this wall time, so the constructor
        // never sees an offset that disagrees with the zone.
        return new DateTimeOffset(wall, offset);
    }

    /// <summary>The wall-clock reading (<see cref="DateTimeKind.Unspecified"/>) an instant reads as in
    /// <paramref name="zone"/> — local when omitted.</summary>
    public static DateTime Wall(DateTimeOffset instant, TimeZoneInfo? zone = null)
        => DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(instant, zone ?? TimeZoneInfo.Local).DateTime,
                                DateTimeKind.Unspecified);

    /// <summary>The instant's local date, as a plain date.</summary>
    public static DateTime Day(DateTimeOffset instant) => Wall(instant).Date;

    /// <summary>Midnight of the local day that <paramref name="instant"/> falls on — or of that day in <paramref name="zone"/>.</summary>
    public static DateTimeOffset StartOfDay(DateTimeOffset instant, TimeZoneInfo? zone = null)
        => At(Wall(instant, zone).Date, zone);

    /// <summary>Midnight of the local day that <paramref name="day"/> names.</summary>
    public static DateTimeOffset StartOfDay(DateTime day) => At(day.Date, null);

    /// <summary><paramref name="instant"/> shifted by whole local days — in <paramref name="zone"/> when one is given.</summary>
    public static DateTimeOffset AddDays(DateTimeOffset instant, int days, TimeZoneInfo? zone = null)
        => At(Wall(instant, zone).AddDays(days), zone);

    /// <summary><paramref name="instant"/> shifted by whole local months.</summary>
    public static DateTimeOffset AddMonths(DateTimeOffset instant, int months)
        => At(Wall(instant).AddMonths(months));

    /// <summary><paramref name="instant"/> shifted by whole local years.</summary>
    public static DateTimeOffset AddYears(DateTimeOffset instant, int years)
        => At(Wall(instant).AddYears(years));

    /// <summary>Whether two instants fall on the same local day.</summary>
    public static bool SameDay(DateTimeOffset a, DateTimeOffset b) => Day(a) == Day(b);

    /// <summary>Whether <paramref name="instant"/> falls on the current local day.</summary>
    public static bool IsToday(DateTimeOffset instant) => Day(instant) == DateTime.Today;

    /// <summary>Whether <paramref name="day"/> is the current local day.</summary>
    public static bool IsToday(DateTime day) => day.Date == DateTime.Today;

    /// <summary>Whole days from <paramref name="from"/> to <paramref name="to"/> by local calendar day.</summary>
    public static int DaysBetween(DateTimeOffset from, DateTimeOffset to)
        => (int)Math.Round((Day(to) - Day(from)).TotalDays);

    /// <summary>Whole days between two dates.</summary>
    public static int DaysBetween(DateTime from, DateTime to) => (int)Math.Round((to.Date - from.Date).TotalDays);

    /// <summary>The first day of the week, per the current culture.</summary>
    public static DayOfWeek FirstWeekday => CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;

    /// <summary>Midnight of the first weekday that starts the week containing <paramref name="day"/>.</summary>
    public static DateTime WeekStart(DateTime day)
    {
        // Adding 7 keeps the difference non-negative before the modulo: a Sunday with a Monday
        // first weekday gives (0 - 1 + 7) % 7 = 6 days back.
        var offset = ((int)day.DayOfWeek - (int)FirstWeekday + 7) % 7;
        return day.Date.AddDays(-offset);
    }

    /// <summary>Midnight of the first weekday that starts <paramref name="instant"/>'s week.</summary>
    public static DateTimeOffset WeekStart(DateTimeOffset instant) => StartOfDay(WeekStart(Day(instant)));

    /// <summary>Saturday or Sunday.</summary>
    public static bool IsWeekend(DateTime day) => day.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday;

    /// <summary>The current culture's week-of-year number for <paramref name="day"/>.</summary>
    public static int WeekOfYear(DateTime day)
    {
        // Rule and first day come from the same culture as the calendar, so week numbers can
        // differ between cultures for the same date.
        var info = CultureInfo.CurrentCulture.DateTimeFormat;
        return CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(day, info.CalendarWeekRule, info.FirstDayOfWeek);
    }

    /// <summary>The seven weekdays in order, starting from the culture's first day.</summary>
    public static IEnumerable<DayOfWeek> WeekdaysInOrder()
        => Enumerable.Range(0, 7).Select(i => (DayOfWeek)(((int)FirstWeekday + i) % 7));

    /// <summary>Minutes from local midnight to this instant, in local time.</summary>
    public static double Minutes(DateTimeOffset instant)
    {
        var wall = Wall(instant);
        // Seconds count as a fraction, so 09:30:30 gives 570.5 minutes.
        return wall.Hour * 60 + wall.Minute + wall.Second / 60d;
    }

    /// <summary>The instant a given day at a given minutes-from-midnight falls on; a full day or more
    /// lands on the next midnight.</summary>
    public static DateTimeOffset On(DateTime day, double minutes)
    {
        // Anything at or past 1440 maps to the next midnight instead of adding minutes past the
        // end of the day.
        if (minutes >= 1440) return At(day.Date.AddDays(1), null);
        // Negative minutes clamp to the day's midnight, and fractions round to the nearest whole
        // minute before the wall clock is built.
        var whole = (int)Math.Round(Math.Max(minutes, 0));
        return At(day.Date.AddMinutes(whole), null);
    }

    /// <summary>The instant rounded down to whole seconds, keeping the offset it was written in.</summary>
    public static DateTimeOffset Trimmed(DateTimeOffset instant)
        => new(instant.Ticks - instant.Ticks % TimeSpan.TicksPerSecond, instant.Offset);

    /// <summary>The zone for an IANA or Windows id; null when we don't know it.</summary>
    public static TimeZoneInfo? Zone(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        // Quotes and a leading slash are stripped so that the lookups below see the bare id.
        id = id.Trim().Trim('"').TrimStart('/');          // ids are sometimes quoted or slash-prefixed
        // A Windows id, or an IANA id the system resolves directly, succeeds here; a lookup that
        // throws falls through to the IANA conversion.
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); } catch { }
        try
        {
            if (TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var windows))
                return TimeZoneInfo.FindSystemTimeZoneById(windows);
        }
        catch { }
        // Unknown ids give null rather than throwing, so callers must handle a missing zone.
        return null;
    }

    /// <summary>The IANA name of a zone, converting a Windows id when that's all we have.</summary>
    public static string IanaId(TimeZoneInfo zone)
        => zone.HasIanaId ? zone.Id : (TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : zone.Id);

    /// <summary>The culture's short time format ("3:00 PM" or "15:00").</summary>
    public static string Time(DateTimeOffset instant)
        => Wall(instant).ToString("t", CultureInfo.CurrentCulture);

    /// <summary>True when the time format carries an AM/PM designator.</summary>
    public static bool UsesAmPm => CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('t');
}
