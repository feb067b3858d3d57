/*
 * Converts invite responses to and from their uppercase raw text and subject prefixes, and parses,
 * expands and re-serializes a subset of recurrence rules. RecurrenceRule.Parse builds a rule from
 * semicolon-separated KEY=VALUE text. Starts calls Add to reach a period and then expands it into
 * concrete start times in a time zone. Text writes the rule back in the same key format. Date
 * arithmetic runs on the zone's wall-clock values through CalendarTime.Wall, with CalendarTime.At
 * converting results back.
 */
using System.Globalization;

namespace Obdevel.Platform.Calendar;

internal static class InviteResponses
{
    /// <summary>
    /// Any value other than Accepted or Tentative, including undefined enum values, falls through
    /// to "DECLINED".
    /// </summary>
    public static string Raw(this InviteResponse response) => response switch
    {
        InviteResponse.Accepted => "ACCEPTED",
        InviteResponse.Tentative => "TENTATIVE",
        _ => "DECLINED",
    };

    /// <summary>
    /// Matching ignores case; null or unrecognised text yields null rather than a fallback, unlike
    /// Raw.
    /// </summary>
    public static InviteResponse? FromRaw(string? raw) => raw?.ToUpperInvariant() switch
    {
        "ACCEPTED" => InviteResponse.Accepted,
        "TENTATIVE" => InviteResponse.Tentative,
        "DECLINED" => InviteResponse.Declined,
        _ => null,
    };

    public static string SubjectPrefix(this InviteResponse response) => response switch
    {
        InviteResponse.Accepted => "Accepted",
        InviteResponse.Tentative => "Tentatively Accepted",
        _ => "Declined",
    };
}

/// <summary>An RRULE, restricted to the FREQ/INTERVAL/COUNT/UNTIL/BYDAY subset we support.</summary>
internal sealed record RecurrenceRule
{
    /// <summary>
    /// Used both to read BYDAY suffixes in Parse and, by reverse lookup, to write them in Text.
    /// </summary>
    private static readonly Dictionary<string, DayOfWeek> Names = new()
    {
        ["SU"] = DayOfWeek.Sunday,
        ["MO"] = DayOfWeek.Monday,
        ["TU"] = DayOfWeek.Tuesday,
        ["WE"] = DayOfWeek.Wednesday,
        ["TH"] = DayOfWeek.Thursday,
        ["FR"] = DayOfWeek.Friday,
        ["SA"] = DayOfWeek.Saturday,
    };

    public RecurrenceFrequency Frequency { get; init; }
    public int Interval { get; init; } = 1;
    public int? Count { get; init; }
    public DateTimeOffset? Until { get; init; }
    /// <summary>
    /// Ordinal 0 means every such weekday in the period; positive counts from the period's start,
    /// negative from its end.
    /// </summary>
    public IReadOnlyList<(DayOfWeek Day, int Ordinal)> Weekdays { get; init; } = [];

    public static RecurrenceRule? Parse(string text, Func<string, DateTimeOffset?> parseUntil)
    {
        // A later duplicate key overwrites an earlier one; pieces without '=' are dropped.
        var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var piece in text.Split(';'))
        {
            var pair = piece.Split('=', 2);
            if (pair.Length == 2) parts[pair[0].Trim().ToUpperInvariant()] = pair[1].Trim();
        }

        var frequency = parts.GetValueOrDefault("FREQ")?.ToUpperInvariant() switch
        {
            "DAILY" => RecurrenceFrequency.Daily,
            "WEEKLY" => RecurrenceFrequency.Weekly,
            "MONTHLY" => RecurrenceFrequency.Monthly,
            "YEARLY" => RecurrenceFrequency.Yearly,
            _ => (RecurrenceFrequency?)null,
        };
        // A missing or unknown FREQ makes the whole rule unparseable.
        if (frequency is null) return null;

        var days = new List<(DayOfWeek Day, int Ordinal)>();
        foreach (var part in (parts.GetValueOrDefault("BYDAY") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var token = part.Trim().ToUpperInvariant();
            if (token.Length < 2) continue;
            // Tokens whose last two letters are not a known day, such as "1XX", are skipped
            // silently.
            if (!Names.TryGetValue(token[^2..], out var day)) continue;
            var digits = token[..^2];   // "1MO" is first Monday, "-1TU" is last Tuesday
            // An empty or non-numeric prefix gives ordinal 0, so "MO" means every Monday;
            // AllowLeadingSign lets "+2WE" read as 2 and "-1TU" as -1.
            days.Add((day, int.TryParse(digits, NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out var n) ? n : 0));
        }

        // INTERVAL values of zero or below are raised to 1, an unparsable COUNT stays null, and
        // UNTIL is left to the caller's parser.
        return new RecurrenceRule
        {
            Frequency = frequency.Value,
            Interval = Math.Max(1, int.TryParse(parts.GetValueOrDefault("INTERVAL"),
                out var i) ? i : 1),
            Count = int.TryParse(parts.GetValueOrDefault("COUNT"), out var c) ? c : null,
            Until = parts.TryGetValue("UNTIL", out var until) ? parseUntil(until) : null,
            Weekdays = days,
        };
    }

    /// <summary>Advances a start time by <paramref name="amount"/> of this rule's frequency.</summary>
    public DateTimeOffset Add(DateTimeOffset start, int amount, TimeZoneInfo zone)
    {
        // The step is applied to the local wall-clock value, then At turns the result back into an
        // offset time.
        var local = CalendarTime.Wall(start, zone);
        var next = Frequency switch
        {
            RecurrenceFrequency.Daily => local.AddDays(amount),
            RecurrenceFrequency.Weekly => local.AddDays(7 * amount),
            RecurrenceFrequency.Monthly => local.AddMonths(amount),
            _ => local.AddYears(amount),
        };
        return CalendarTime.At(next, zone);
    }

    /// <summary>
    /// The starts within the <paramref name="period"/>-th period after one starting at
    /// <paramref name="start"/>: the single occurrence for an unrestricted rule, or for a
    /// weekly/monthly rule with BYDAY, every matching day within that week or month.
    /// </summary>
    public List<DateTimeOffset> Starts(int period, DateTimeOffset start, TimeZoneInfo zone)
    {
        // The target period begins period * Interval units after start; for example Interval 2 and
        // period 3 step six units ahead.
        var day = CalendarTime.Wall(Add(start, period * Interval, zone), zone);
        // Every generated start reuses the original start's local time of day.
        var time = CalendarTime.Wall(start, zone).TimeOfDay;
        switch (Frequency)
        {
            case RecurrenceFrequency.Weekly when Weekdays.Count > 0:
                // Steps back to the Monday of the week: for a Wednesday, (7+3-1)%7 = 2 days, and
                // for a Sunday, (7+0-1)%7 = 6, so weeks run Monday to Sunday.
                var monday = day.Date.AddDays(-((7 + (int)day.DayOfWeek - (int)DayOfWeek.Monday) % 7));
                return Weekdays.Select(w => At(monday.AddDays((7 + (int)w.Day - (int)DayOfWeek.Monday) % 7)))
                    .OrderBy(d => d).ToList();
            case RecurrenceFrequency.Monthly when Weekdays.Count > 0:
                // Expansion uses the target period's whole month, not the original start's day.
                var first = new DateTime(day.Year, day.Month, 1);
                var days = Enumerable.Range(0, DateTime.DaysInMonth(day.Year, day.Month))
                    .Select(i => first.AddDays(i)).ToList();
                var starts = new List<DateTimeOffset>();
                foreach (var (weekday, ordinal) in Weekdays)
                {
                    var matching = days.Where(d => d.DayOfWeek == weekday).ToList();
                    if (ordinal == 0) starts.AddRange(matching.Select(At));
                    else
                    {
                        // With five Tuesdays in the month, -1 gives index 4; an ordinal of 5 when
                        // only four match falls out of range and adds nothing.
                        var index = ordinal > 0 ? ordinal - 1 : matching.Count + ordinal;
                        if (index >= 0 && index < matching.Count) starts.Add(At(matching[index]));
                    }
                }
                // Sorting is needed because BYDAY entries may come in any order; overlapping
                // entries such as "MO,1MO" can leave duplicates.
                return starts.OrderBy(d => d).ToList();
            default:
                // DateTime.AddMonths clamps to the month's last day, so a start on the 31st lands
                // on a shorter month's end; the day mismatch detects this and yields no
                // occurrence.
                if (Frequency == RecurrenceFrequency.Monthly &&
                    day.Day != CalendarTime.Wall(start, zone).Day)
                    return [];   // no 31 February
                return [At(day)];
        }

        DateTimeOffset At(DateTime date) => CalendarTime.At(date.Date + time, zone);
    }

    public string Text()
    {
        // The enum name is uppercased, for example Weekly becomes WEEKLY, which Parse reads back.
        var parts = new List<string> { $"FREQ={Frequency.ToString().ToUpperInvariant()}" };
        // An interval of 1 is the default, so it is left out.
        if (Interval > 1)
            parts.Add($"INTERVAL={Interval.ToString(CultureInfo.InvariantCulture)}");
        if (Weekdays.Count > 0)
            parts.Add("BYDAY=" + string.Join(",",
                Weekdays.Select(w => (w.Ordinal != 0
                    ? w.Ordinal.ToString(CultureInfo.InvariantCulture) : "")
                    + Names.First(n => n.Value == w.Day).Key)));
        if (Count is { } count)
            parts.Add("COUNT=" + count.ToString(CultureInfo.InvariantCulture));
        if (Until is { } until)
            parts.Add("UNTIL=" + until.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'",
                CultureInfo.InvariantCulture));
        return string.Join(";", parts);
    }
}
