using System.Globalization;
using System.Text.RegularExpressions;

namespace Obdevel.Platform;

/// Calendar invitations: find the event in iCalendar text, read when it
/// happens, where to join it and whether we're going, and expand its
/// recurrences. CANCEL is the host withdrawing it.
internal static partial class Invites
{
    /// Hosts whose links are the invitation's join target.
    private static readonly string[] MeetingHosts =
    [
        "meet.google.com", "zoom.us", "zoomgov.com", "teams.microsoft.com",
        "teams.live.com", "webex.com", "whereby.com", "meet.jit.si",
        "facetime.apple.com", "around.co",
    ];

    /// The service behind a join link, for a button's label. The host when
    /// nobody's heard of it - better than claiming it's something else.
    public static string Service(string? url)
    {
        if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        var host = uri.Host.ToLowerInvariant();
        return new[]
            {
                ("meet.google.com", "Google Meet"),
                ("zoom.us", "Zoom"), ("zoomgov.com", "Zoom"),
                ("teams.microsoft.com", "Microsoft Teams"), ("teams.live.com", "Microsoft Teams"),
                ("webex.com", "Webex"), ("whereby.com", "Whereby"), ("meet.jit.si", "Jitsi"),
                ("facetime.apple.com", "FaceTime"), ("around.co", "Around"),
            }
            .FirstOrDefault(s => host == s.Item1 || host.EndsWith("." + s.Item1, StringComparison.Ordinal)).Item2
            ?? uri.Host;
    }

    public static Invite Parse(string text, string me)
    {
        var lines = Unfold(text);
        var method = lines.FirstOrDefault(l => l.Name == "METHOD")?.Value?.Trim().ToUpperInvariant();

        bool inEvent = false;
        List<Line> fields = [];
        foreach (var line in lines)
        {
            if (line.Name == "BEGIN" && line.Value.Equals("VEVENT", StringComparison.OrdinalIgnoreCase))
                { inEvent = true; fields.Clear(); continue; }
            // Only the first VEVENT is read; the loop stops at its END, and a BEGIN:VEVENT before
            // it restarts the collected fields.
            if (line.Name == "END" && line.Value.Equals("VEVENT", StringComparison.OrdinalIgnoreCase)) break;
            if (inEvent) fields.Add(line);
        }
        // Text with no event in it gives null, as does an event without a readable DTSTART.
        if (fields.Count == 0) return null;

        Line Field(string name) => fields.FirstOrDefault(f => f.Name == name);
        string FieldValue(string name) => Field(name)?.Value;

        DateTimeOffset? Time(string name)
        {
            var line = fields.FirstOrDefault(f => f.Name == name);
            return line == null ? null : ParseTime(line);
        }

        if (Time("DTSTART") is not { } start) return null;
        bool allDay = fields.FirstOrDefault(f => f.Name == "DTSTART")?.Parameters
                              .GetValueOrDefault("VALUE")?.Equals("DATE", StringComparison.OrdinalIgnoreCase) == true
                      || fields.FirstOrDefault(f => f.Name == "DTSTART")?.Value.Trim().Length == 8;

        var end = Time("DTEND");
        if (end == null)
        {
            var dur = fields.FirstOrDefault(f => f.Name == "DURATION");
            // DTEND wins; DURATION is used only when DTEND is absent, and End stays null if
            // neither can be read.
            if (dur != null && ParseDuration(dur.Value) is { } d) end = start + d;
        }

        string JoinFrom()
        {
            // Sources in order of preference: the conference property, the
            // event's URL, the location, the body, then Teams' own property.
            // The first link that points at a meeting host wins.
            var sources = new[] { "X-GOOGLE-CONFERENCE", "URL", "LOCATION",
                                  "DESCRIPTION", "X-MICROSOFT-SKYPETEAMSMEETINGURL" };
            var values = sources.Select(FieldValue).Where(v => v != null).Select(Unescape);
            foreach (var value in values)
                foreach (Match match in Link().Matches(value))
                    if (Uri.TryCreate(match.Value.TrimEnd('.', ',', ')', '>'), UriKind.Absolute, out var u)
                        && MeetingHosts.Any(h => u.Host.Equals(h, StringComparison.OrdinalIgnoreCase)
                                           || u.Host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase)))
                        return u.ToString();
            return null;
        }

        var join = JoinFrom();

        // Whether *we* are going: our own PARTSTAT, if we're among the
        // attendees.
        var attendee = fields
            .Where(f => f.Name == "ATTENDEE")
            .FirstOrDefault(f => f.Value.Replace("mailto:", "", StringComparison.OrdinalIgnoreCase)
                                    .Trim().Equals(me, StringComparison.OrdinalIgnoreCase));
        string mine = attendee?.Parameters.GetValueOrDefault("PARTSTAT")?.ToUpperInvariant();

        // Either the whole message withdrawing the event or the event's own STATUS marks it
        // cancelled.
        bool cancelled = method == "CANCEL"
            || fields.FirstOrDefault(f => f.Name == "STATUS")?.Value.Trim()
                     .Equals("CANCELLED", StringComparison.OrdinalIgnoreCase) == true;

        string freq = null;
        int interval = 1;
        List<string> days = null;
        DateTimeOffset? until = null;
        if (Field("RRULE")?.Value is { } rule)
        {
            var parts = rule.Split(';').Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
                            .ToDictionary(p => p[0].ToUpperInvariant(), p => p[1]);
            freq = parts.GetValueOrDefault("FREQ")?.ToUpperInvariant();
            if (parts.TryGetValue("INTERVAL", out var i) && int.TryParse(i, out var n) && n > 0) interval = n;
            if (parts.TryGetValue("BYDAY", out var d))
                days = d.Split(',').Select(d => d.Length < 2 ? d : d[^2..].ToUpperInvariant()).ToList();
            if (parts.TryGetValue("UNTIL", out var u)) until = ParseTime(new Line("UNTIL", [], u));
        }

        // One EXDATE may list several times; each keeps the line's TZID, and unreadable ones are
        // dropped.
        var exceptions = fields.Where(f => f.Name == "EXDATE")
            .SelectMany(f => f.Value.Split(',').Select(v => ParseTime(f with { Value = v })))
            .Where(d => d != null).Select(d => d.Value).ToList();

        return new Invite(
            Uid: FieldValue("UID")?.Trim() ?? Guid.NewGuid().ToString(),
            Title: Unescape(FieldValue("SUMMARY") ?? "Event").Trim(),
            Start: start,
            End: end,
            IsAllDay: allDay,
            MeetingUrl: join,
            IsCancelled: cancelled,
            MyStatus: mine,
            Frequency: freq,
            Interval: interval,
            Days: days,
            Until: until,
            Exceptions: exceptions.Count > 0 ? exceptions : null,
            RecurrenceId: Time("RECURRENCE-ID"));
    }

    /// Every occurrence of every invitation that falls inside the window,
    /// cancelled and declined events excluded. Recurrences are expanded from
    /// the rule itself: daily and weekly, with exceptions. A single
    /// occurrence filed on its own names the series' slot it replaces by
    /// its RECURRENCE-ID, so that slot is left out of the series' expansion.
    public static List<Occurrence> Between(IEnumerable<Invite> invites, DateTimeOffset from, DateTimeOffset to)
    {
        var all = invites.ToList();
        var singles = all.Where(i => i.RecurrenceId != null).ToList();
        var output = new List<Occurrence>();

        foreach (var invite in all.Where(i => i.RecurrenceId == null))
        {
            if (invite.IsCancelled || invite.MyStatus == "DECLINED") continue;

            // Without an end, an all-day event lasts 24 hours and any other one hour.
            var end = invite.End ?? invite.Start.AddHours(invite.IsAllDay ? 24 : 1);
            var duration = end - invite.Start;

            // A little earlier than the window start too, for a recurrence
            // whose occurrence began before it but is still running.
            foreach (var start in Starts(invite, from - duration, to))
            {
                // A slot replaced by a separately filed occurrence is skipped here; that
                // occurrence is added in its own pass below.
                if (singles.Any(o => o.Uid == invite.Uid && o.RecurrenceId == start)) continue;
                // Starts are produced from before the window, so each is kept only if its span
                // overlaps the window at all.
                if (start + duration <= from || start >= to) continue;
                output.Add(new Occurrence(invite, start, start + duration));
            }
        }
        // A single occurrence of a recurring event, changed on its own: its
        // own entry, alongside the series.
        foreach (var invite in singles.Where(o => !o.IsCancelled && o.MyStatus != "DECLINED"))
        {
            var end = invite.End ?? invite.Start.AddHours(invite.IsAllDay ? 24 : 1);
            if (end > from && invite.Start < to)
                output.Add(new Occurrence(invite, invite.Start, end));
        }

        return output.OrderBy(o => o.Start).ToList();
    }

    private static IEnumerable<DateTimeOffset> Starts(Invite invite, DateTimeOffset from, DateTimeOffset to)
    {
        // Anything but DAILY or WEEKLY, including no rule at all, yields the first start alone;
        // the caller's window check decides whether it shows.
        if (invite.Frequency is not ("DAILY" or "WEEKLY"))
        {
            yield return invite.Start;
            yield break;
        }

        // Walk in local time from the day before the window's start (or the
        // first occurrence, if later). DAILY steps by days and WEEKLY by
        // weeks - both in wall-clock terms, so a daylight-saving change
        // doesn't shift the time of day.
        var first = invite.Start.ToLocalTime();
        // Starting a day early lets an occurrence that began before the window, but is still
        // running into it, be found.
        var day = (from.ToLocalTime().Date).AddDays(-1);
        if (day < first.Date) day = first.Date;
        var last = to.ToLocalTime().Date;

        for (; day <= last; day = day.AddDays(1))
        {
            // Days are counted from the first occurrence's local date and weeks from the Monday of
            // its week, so with INTERVAL=2 a weekly event falls in calendar weeks 0, 2, 4 from it.
            int stepDays = (day - first.Date).Days;
            bool due = invite.Frequency == "DAILY"
                ? stepDays % invite.Interval == 0
                : (stepDays + ((int)first.DayOfWeek + 6) % 7) / 7 % invite.Interval == 0
                  && (invite.Days ?? [Code(first.DayOfWeek)]).Contains(Code(day.DayOfWeek));
            if (!due) continue;

            // The offset is looked up for each day, so a 09:00 event stays at 09:00 on both sides
            // of a daylight-saving change while its UTC instant moves by an hour.
            var start = new DateTimeOffset(day + first.TimeOfDay, TimeZoneInfo.Local.GetUtcOffset(day + first.TimeOfDay));
            // Days are walked in order, so the first start past UNTIL ends the series.
            if (invite.Until is { } u && start > u) yield break;
            // Within a minute counts as a match, so an exception written in another zone or
            // rounded to the minute still removes its slot.
            if (invite.Exceptions?.Any(e => Math.Abs((e - start).TotalMinutes) < 1) == true) continue;
            yield return start;
        }
    }

    private static string Code(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => "MO", DayOfWeek.Tuesday => "TU", DayOfWeek.Wednesday => "WE",
        DayOfWeek.Thursday => "TH", DayOfWeek.Friday => "FR", DayOfWeek.Saturday => "SA",
        _ => "SU",
    };

    // -- iCalendar plumbing ---------------------------------------------

    private sealed record Line(string Name, Dictionary<string, string> Parameters, string Value);

    private static List<Line> Unfold(string text)
    {
        // A folded line is continued by a leading space or tab.
        var folded = new List<string>();
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            // Only the first whitespace character of a continuation is removed, as folding inserts
            // exactly one.
            if (raw is [' ' or '\t', ..] && folded.Count > 0)
                folded[^1] = folded[^1] + raw[1..];
            else
                folded.Add(raw);
        }

        var lines = new List<Line>();
        foreach (var raw in folded)
        {
            bool quoted = false;
            int split = -1;
            for (int i = 0; i < raw.Length; i++)
            {
                // A colon inside a quoted parameter value, such as a URL in ALTREP, does not end
                // the name part.
                if (raw[i] == '"') quoted = !quoted;
                else if (raw[i] == ':' && !quoted) { split = i; break; }
            }
            // Lines with no colon or an empty name are skipped.
            if (split <= 0) continue;

            var head = raw[..split].Split(';');
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var param in head.Skip(1))
            {
                int equals = param.IndexOf('=');
                if (equals > 0) parameters[param[..equals]] = param[(equals + 1)..].Trim('"');
            }
            lines.Add(new Line(head[0].ToUpperInvariant(), parameters, raw[(split + 1)..]));
        }
        return lines;
    }

    private static DateTimeOffset? ParseTime(Line line)
    {
        var value = line.Value.Trim();

        // yyyyMMdd - a whole day.
        if (value.Length == 8 && DateTime.TryParseExact(value, "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            return new DateTimeOffset(day, TimeZoneInfo.Local.GetUtcOffset(day));

        bool utc = value.EndsWith('Z');
        var raw = value.TrimEnd('Z');
        if (!DateTime.TryParseExact(raw, "yyyyMMdd'T'HHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var clock))
            return null;

        if (utc) return new DateTimeOffset(clock, TimeSpan.Zero);

        // A zone the system doesn't know is read as local - off by however
        // much the host zone differs, which is still nearer than nothing.
        var zone = line.Parameters.TryGetValue("TZID", out var tz) ? tz : null;
        var timeZone = TimeZoneInfo.Local;
        if (zone != null)
        {
            try { timeZone = TimeZoneInfo.FindSystemTimeZoneById(zone.Trim('/')); }
            catch (Exception) { }
        }
        return new DateTimeOffset(clock, timeZone.GetUtcOffset(clock));
    }

    private static TimeSpan? ParseDuration(string value)
    {
        // P[nW][nD][T[nH][nM][nS]] - the shape DURATION actually takes.
        var match = Duration().Match(value.Trim());
        if (!match.Success) return null;
        // With P1DT2H, groups give 0 weeks, 1 day, 2 hours, so the span is 26 hours; a leading
        // minus sign is accepted but ignored.
        int Get(int group) => match.Groups[group].Success ? int.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture) : 0;
        return new TimeSpan(Get(1) * 7 + Get(2), Get(3), Get(4), Get(5));
    }

    private static string Unescape(string value) =>
        value.Replace("\\n", "\n").Replace("\\N", "\n").Replace("\\,", ",").Replace("\\;", ";").Replace("\\\\", "\\");

    [GeneratedRegex(@"https?://[^\s<>""\\]+", RegexOptions.IgnoreCase)]
    private static partial Regex Link();

    [GeneratedRegex(@"^-?P(?:(\d+)W)?(?:(\d+)D)?(?:T(?:(\d+)H)?(?:(\d+)M)?(?:(\d+)S)?)?$")]
    private static partial Regex Duration();
}
