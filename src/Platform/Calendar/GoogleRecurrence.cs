namespace Obdevel.Platform.Calendar;

// Calendar events repeat through RRULE lines (RFC 5545) instead of a recurrence array. Three
// operations.
//
// ENDING (This and following, delete). The rule has to rename its own end. Any UNTIL and
// COUNT it already carries are dropped before the new UNTIL is appended, since
// "'UNTIL' and 'COUNT' MUST NOT occur in the same 'recur'".
//
// SHIFTING (move this one). Move the series to the dragged day rather than leaving it put
// while the body moves. A rule is anchored at the series start and has no notion of "this
// instance was moved".
//
// CONTINUING. The new half keeps COUNT for the events that remain in it, reduced by the
// events the first half already holds and never below one.
internal static class GoogleRecurrence
{
    /// <summary>The first half of a divided series.</summary>
    public static List<string> Ending(IEnumerable<string> lines, DateTimeOffset split, bool isAllDay) =>
        lines.Select(line =>
        {
            var parts = RuleParts(line);
            // Lines that are not RRULE lines, such as EXDATE, are passed through unchanged.
            if (parts is null) return line;
            // Removing both UNTIL and COUNT first means the rule ends up with exactly one
            // terminator, the new UNTIL.
            return Rule(parts.Where(p => Name(p) is not ("UNTIL" or "COUNT")).Append("UNTIL=" + UntilText(split, isAllDay)));
        }).ToList();

    /// <summary>The second half, which owns what the first one loses.</summary>
    public static List<string> Continuing(IEnumerable<string> lines, int countBefore) =>
        lines.Where(line => !line.StartsWith("RDATE", StringComparison.OrdinalIgnoreCase))
            .Select(line => RuleParts(line) is not { } parts ? line
            : Rule(parts.Select(part =>
            {
                // The slice from index 6 assumes "COUNT=" is exactly six characters. A COUNT that
                // fails to parse is kept as it is.
                if (Name(part) == "COUNT" && int.TryParse(part[6..], out var count))
                    return $"COUNT={Math.Max(1, count - countBefore)}";
                return part;
            })))
            .ToList();

    /// <summary>The series' own COUNT, when it has one.</summary>
    public static int? Count(IEnumerable<string> lines)
    {
        var parts = lines.Select(RuleParts).FirstOrDefault(p => p is not null)?
            .FirstOrDefault(p => Name(p) == "COUNT");
        return parts is not null && int.TryParse(parts[6..], out var value) ? value : null;
    }

    /// <summary>
    /// The BYDAY list slid along with a moved instance, so that every rule instance moves by
    /// the same amount. Every entry ending in a weekday code is moved, including the "2TU"
    /// form, which keeps its leading position.
    /// </summary>
    public static List<string> ShiftingWeekdays(IEnumerable<string> lines, int days)
    {
        string[] names = ["SU", "MO", "TU", "WE", "TH", "FR", "SA"];
        // Folds any integer, including negative ones, into 0..6. For example, -1 gives 6 and 9
        // gives 2, so a move back one day is the same as a move forward six.
        var shift = ((days % 7) + 7) % 7;
        // A whole number of weeks leaves every weekday code in place, so the lines come back as
        // they were.
        if (shift == 0) return lines.ToList();

        return lines.Select(line =>
        {
            var parts = RuleParts(line);
            if (parts is null) return line;
            return Rule(parts.Select(part =>
            {
                if (Name(part) != "BYDAY") return part;
                var days = part[6..].Split(',').Select(day =>
                {
                    var code = day.Length >= 2 ? day[^2..].ToUpperInvariant() : day;
                    var index = Array.IndexOf(names, code);
                    // Only the last two characters are replaced, so a leading position such as "2"
                    // in "2TU" or "-1" in "-1FR" stays as it is. Entries without a known weekday
                    // code pass through unchanged.
                    return index >= 0 ? day[..^2] + names[(index + shift) % 7] : day;
                });
                return "BYDAY=" + string.Join(",", days);
            }));
        }).ToList();
    }

    /// <summary>
    /// UNTIL is inclusive, and must be UTC for timed events. For a date-based event it is the
    /// day before the split's day (yyyyMMdd, no "Z"); for a timed event it is one second
    /// before the split, in UTC. The length of the event is ignored.
    /// </summary>
    public static string UntilText(DateTimeOffset split, bool isAllDay)
    {
        if (isAllDay)
            return CalendarTime.Day(split).AddDays(-1).ToString("yyyyMMdd",
                System.Globalization.CultureInfo.InvariantCulture);
        return split.AddSeconds(-1).UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'",
            System.Globalization.CultureInfo.InvariantCulture);
    }

    public static int Days(DateTimeOffset start, DateTimeOffset end, TimeZoneInfo zone) =>
        (int)Math.Round((CalendarTime.Wall(end, zone).Date - CalendarTime.Wall(start, zone).Date).TotalDays);

    public sealed record Times(
        DateTimeOffset Start,
        DateTimeOffset End,
        bool IsAllDay,
        TimeZoneInfo? TimeZone = null)
    {
        public TimeZoneInfo Zone => TimeZone ?? TimeZoneInfo.Local;
    }

    public static Times Shifted(DateTimeOffset seriesStart, DateTimeOffset occurrence, Times times)
    {
        var zone = times.IsAllDay ? TimeZoneInfo.Local : times.Zone;
        // This is the number of days the instance was dragged, measured on wall dates in the zone,
        // so clock-time differences do not change it.
        var days = Days(occurrence, times.Start, zone);
        var start = CalendarTime.Wall(seriesStart, zone).Date.AddDays(days);
        if (times.IsAllDay)
        {
            // An all-day event always keeps at least one day, even when its start and end fall on
            // the same date.
            var span = Math.Max(1, Days(times.Start, times.End, zone));
            return new Times(CalendarTime.At(start, zone), CalendarTime.At(start.AddDays(span), zone),
                true, times.TimeZone);
        }
        var startAt = CalendarTime.At(start + CalendarTime.Wall(times.Start, zone).TimeOfDay, zone);
        // A timed event keeps its exact duration, even when its start moves to another day.
        return new Times(startAt, startAt + (times.End - times.Start), false, times.TimeZone);
    }

    private static string[]? RuleParts(string line) =>
        line.StartsWith("RRULE:", StringComparison.OrdinalIgnoreCase) ? line[6..].Split(';', StringSplitOptions.RemoveEmptyEntries) : null;
    private static string Rule(IEnumerable<string> parts) => "RRULE:" + string.Join(";", parts);
    /// <summary>
    /// Part names are compared case-insensitively, while the values keep their original text.
    /// </summary>
    private static string Name(string part) => new string(part.TakeWhile(c => c != '=').ToArray()).ToUpperInvariant();
}
