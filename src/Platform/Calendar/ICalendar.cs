/*
 * Parses calendar text into InviteEvent values and serialises them back. Unfold joins continuation
 * lines, and Property.Parse splits each line into name, parameters and value. Events tracks which
 * lines belong to a top-level VEVENT before Event turns them into one record. Date, Seconds, Zone,
 * Address and the link helpers do the field-level reading. Reply and Publish build line lists that
 * Fold wraps and CRLF joins; MeetingHosts and LinkPattern are read-only statics shared by the link
 * helpers.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Obdevel.Platform.Calendar;

/// <summary>The iCalendar meeting invite — the VEVENT that rides alongside an invitation email.</summary>
static partial class ICalendar
{
    /// <summary>
    /// One content line: an uppercased name, a parameter map, the raw value text after the
    /// separator, and the original line kept for verbatim reuse in replies.
    /// </summary>
    sealed record Property(string Name, Dictionary<string, string> Parameters, string Value, string Line)
    {
        public static Property? Parse(string line)
        {
            // Quote state flips on every double quote, so a quoted parameter holding a URI with a
            // colon stays part of the parameters, and the first colon outside quotes is the
            // separator.
            var quoted = false;
            var separator = -1;
            for (var i = 0; i < line.Length; i++)
            {
                if (line[i] == '"') quoted = !quoted;
                if (line[i] == ':' && !quoted) { separator = i; break; }
            }
            // No unquoted colon, or an empty name before it, means the line is not a property and
            // null is returned.
            if (separator <= 0) return null;

            var parts = line[..separator].Split(';');
            if (parts[0].Length == 0) return null;
            // Parameter names are uppercased and matched case-insensitively. Quotes are trimmed
            // from values, pieces without '=' are skipped, and a later duplicate overwrites an
            // earlier one.
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in parts.Skip(1))
            {
                var pair = part.Split('=', 2);
                if (pair.Length == 2) parameters[pair[0].ToUpperInvariant()] = pair[1].Trim('"');
            }
            // The value is kept untrimmed; callers trim wherever they compare.
            return new(parts[0].ToUpperInvariant(), parameters, line[(separator + 1)..], line);
        }
    }

    /// <summary>
    /// Conferencing hosts for MeetingLink; a subdomain of any entry also matches.
    /// </summary>
    static readonly string[] MeetingHosts = ["meet.google.com", "zoom.us", "zoomgov.com", "teams.microsoft.com",
        "teams.live.com", "webex.com", "whereby.com", "meet.jit.si", "facetime.apple.com", "around.co"];

    /// <summary>Every VEVENT in a calendar with its details read.</summary>
    public static List<InviteEvent> Events(string text)
    {
        // METHOD defaults to PUBLISH and is only taken from lines read outside an event, so a
        // calendar-level METHOD applies to the events after it.
        var method = "PUBLISH";
        var events = new List<InviteEvent>();
        List<Property>? current = null;
        // Counts components nested in the current VEVENT, such as alarms; while it is above zero
        // their lines are neither collected nor allowed to close the event.
        var depth = 0;
        foreach (var line in Unfold(text))
        {
            // Lines that are not properties are skipped without changing any state.
            if (Property.Parse(line) is not { } property) continue;
            var value = property.Value.Trim().ToUpperInvariant();
            if (property.Name == "METHOD" && current == null) method = value;
            else if (property.Name == "BEGIN" && value == "VEVENT" && current == null) { current = []; depth = 0; }
            else if (property.Name == "END" && value == "VEVENT" && depth == 0 && current != null)
            {
                // Events without a readable DTSTART are dropped; each kept one records the full
                // calendar text for Publish.
                if (Event(current, method) is { } invite) events.Add(invite with { CalendarText = text });
                current = null;
            }
            else if (property.Name == "BEGIN" && current != null) depth++;
            else if (property.Name == "END" && current != null) depth = Math.Max(0, depth - 1);
            else if (depth == 0) current?.Add(property);
        }
        return events;
    }

    /// <summary>
    /// Maps one VEVENT's properties onto an InviteEvent and returns null when DTSTART is absent or
    /// unreadable. Find takes the first property of a name, so later duplicates are ignored.
    /// </summary>
    static InviteEvent? Event(List<Property> properties, string method)
    {
        Property? Find(string name) => properties.FirstOrDefault(p => p.Name == name);

        var startProperty = Find("DTSTART");
        if (startProperty == null || Date(startProperty) is not { } start) return null;
        // DTEND wins when it parses; otherwise a positive DURATION is added to the start, and with
        // neither End stays null. For DURATION:PT45M the end is the start plus 2700 seconds.
        var end = Find("DTEND") is { } endProperty ? Date(endProperty)?.value : null;
        if (end == null && Find("DURATION") is { } duration && Seconds(duration.Value) is { } seconds)
            end = start.value.AddSeconds(seconds);
        var status = Find("STATUS")?.Value.Trim().ToUpperInvariant();
        // Each EXDATE may list several comma-separated dates. Copying the property with a new
        // Value reuses its TZID and VALUE for every piece, and unreadable pieces are silently
        // dropped.
        var exceptions = properties.Where(p => p.Name == "EXDATE")
            .SelectMany(p => p.Value.Split(',').Select(v => Date(p with { Value = v })?.value))
            .Where(d => d.HasValue).Select(d => d!.Value).ToList();
        var organizer = Find("ORGANIZER");
        var rule = Find("RRULE");
        var summary = Find("SUMMARY");
        // The title is unescaped, but the UID fallback below uses the raw SUMMARY value.
        var title = summary != null ? Unescape(summary.Value) : "Untitled Event";
        var uid = Find("UID")?.Value.Trim();

        // A missing or blank UID is replaced by the start's Unix seconds, a hyphen and the
        // summary. MeetingUrl searches the conference properties, then URL, LOCATION and
        // DESCRIPTION, and takes the first matching link. ATTENDEE values without '@' are dropped,
        // and a missing PARTSTAT reads as NEEDS-ACTION. The rule's date reader reuses DTSTART's
        // parameters. ReplyLines keeps the raw identifying lines in source order.
        return new InviteEvent
        {
            Uid = uid is { Length: > 0 } ? uid : $"{start.value.ToUnixTimeSeconds()}-{Find("SUMMARY")?.Value ?? ""}",
            Title = title,
            Start = start.value,
            End = end,
            IsAllDay = start.allDay,
            Location = Find("LOCATION") is { } location && Unescape(location.Value) is { Length: > 0 } place ? place : null,
            Organizer = organizer != null ? OrganizerName(organizer) : null,
            Sequence = int.TryParse(Find("SEQUENCE")?.Value.Trim(), out var sequence) ? sequence : 0,
            Method = method,
            IsCancelled = method == "CANCEL" || status == "CANCELLED",
            Rule = rule != null ? RecurrenceRule.Parse(rule.Value, v => Date(startProperty with { Value = v })?.value) : null,
            Exceptions = exceptions,
            RecurrenceId = Find("RECURRENCE-ID") is { } recurrence ? Date(recurrence)?.value : null,
            TimeZone = Zone(startProperty),
            MeetingUrl = MeetingLink(new[] { "X-GOOGLE-CONFERENCE", "X-MICROSOFT-SKYPETEAMSMEETINGURL", "URL", "LOCATION", "DESCRIPTION" }
                .Select(Find).Where(p => p != null).Select(p => Unescape(p!.Value))),
            OrganizerEmail = organizer != null ? Address(organizer.Value) : null,
            Attendees = properties.Where(p => p.Name == "ATTENDEE")
                .Select(p => Address(p.Value) is { } address
                    ? new Attendee(address, p.Parameters.GetValueOrDefault("CN"),
                        p.Parameters.GetValueOrDefault("PARTSTAT")?.ToUpperInvariant() ?? "NEEDS-ACTION")
                    : null)
                .Where(a => a != null).Select(a => a!).ToList(),
            ReplyLines = properties
                .Where(p => p.Name is "UID" or "DTSTART" or "SUMMARY" or "DTEND" or "DURATION" or "SEQUENCE" or "RECURRENCE-ID" or "ORGANIZER")
                .Select(p => p.Line).ToList(),
            RuleText = rule?.Value,
            Notes = Find("DESCRIPTION") is { } description && Unescape(description.Value) is { Length: > 0 } notes ? notes : null,
            IsWrittenInUtc = !start.allDay && startProperty.Value.Trim().ToUpperInvariant().EndsWith('Z'),
        };
    }

    /// <summary>The name of the web-conferencing service hosting <paramref name="url"/>, or null.</summary>
    public static string? MeetingService(string? url)
    {
        // An unparseable or relative URL yields null. The host is lowercased and compared
        // ordinally, exactly or as a subdomain suffix; when nothing matches, FirstOrDefault's
        // default tuple supplies a null Name.
        if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out var address)) return null;
        var host = address.Host.ToLowerInvariant();
        return new (string Host, string Name)[]
        {
            ("meet.google.com", "Google Meet"), ("zoom.us", "Zoom"), ("zoomgov.com", "Zoom"),
            ("teams.microsoft.com", "Microsoft Teams"), ("teams.live.com", "Microsoft Teams"), ("webex.com", "Webex"),
            ("whereby.com", "Whereby"), ("meet.jit.si", "Jitsi"), ("facetime.apple.com", "FaceTime"),
            ("around.co", "Around"),
        }.FirstOrDefault(service => host == service.Host || host.EndsWith("." + service.Host, StringComparison.Ordinal)).Name;
    }

    /// <summary>The web-conferencing link announced in the texts, or null.</summary>
    public static string? MeetingLink(IEnumerable<string> texts)
    {
        // Earlier texts take priority, and within a text the first qualifying match wins; the
        // Uri's normalised string form is returned.
        foreach (var text in texts)
            foreach (Match match in LinkPattern().Matches(text))
            {
                // Trailing . , ) > ; are stripped so a link ending a sentence or closed by a
                // bracket still parses.
                var raw = match.Value.TrimEnd('.', ',', ')', '>', ';');
                if (Uri.TryCreate(raw, UriKind.Absolute, out var uri) && (uri.Scheme == "https" || uri.Scheme == "http")
                    && MeetingHosts.Any(host => uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase)
                        || uri.Host.EndsWith("." + host, StringComparison.OrdinalIgnoreCase)))
                    return uri.ToString();
            }
        return null;
    }

    /// <summary>(index, length, url) for each invitation link in the text — the message view draws them as links.</summary>
    public static IEnumerable<(int index, int length, string url)> Links(string text)
    {
        // Every http or https match is yielded whether or not its host is a meeting host; length
        // is measured after trimming, so the span stops before trailing punctuation.
        foreach (Match match in LinkPattern().Matches(text))
        {
            var raw = match.Value.TrimEnd('.', ',', ')', '>', ';');
            yield return (match.Index, raw.Length, raw);
        }
    }

    /// <summary>
    /// Stops at whitespace, angle brackets, double quotes and backslashes, so an escaped \n or \,
    /// that follows a link in a calendar value ends it.
    /// </summary>
    [GeneratedRegex(@"https?://[^\s<>""\\]+", RegexOptions.IgnoreCase)]
    private static partial Regex LinkPattern();

    /// <summary>
    /// Line endings are normalised to LF first. A line starting with a space or tab continues the
    /// previous one with that single character removed. Empty lines vanish, and a continuation with
    /// no predecessor is kept whole.
    /// </summary>
    static List<string> Unfold(string text)
    {
        var lines = new List<string>();
        foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            if (raw.Length > 0 && (raw[0] == ' ' || raw[0] == '\t') && lines.Count > 0)
                lines[^1] += raw[1..];
            else if (raw.Length > 0)
                lines.Add(raw);
        }
        return lines;
    }

    /// <summary>
    /// Unescapes an iCalendar text value — \ , ; \n \N \\.
    /// </summary>
    public static string Unescape(string text) =>
        text.Replace("\\n", "\n").Replace("\\N", "\n").Replace("\\,", ",").Replace("\\;", ";").Replace("\\\\", "\\").Trim();

    /// <summary>Escapes a text value for an iCalendar file — \ , ; \n \N \\ — as <see cref="Unescape"/> reads it.</summary>
    public static string Escape(string text) =>
        text.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n");

    /// <summary>
    /// Drops a case-insensitive seven-character "mailto:" prefix and rejects anything lacking '@'.
    /// </summary>
    static string? Address(string value)
    {
        var trimmed = value.Trim();
        var address = trimmed.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? trimmed[7..] : trimmed;
        return address.Contains('@') ? address : null;
    }

    /// <summary>
    /// A non-empty CN wins; otherwise the value is returned with any "mailto:" prefix removed.
    /// </summary>
    static string? OrganizerName(Property property)
    {
        if (property.Parameters.GetValueOrDefault("CN") is { Length: > 0 } name) return name;
        var value = property.Value;
        return value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? value[7..] : value;
    }

    /// <summary>
    /// UTC values report the local zone; otherwise TZID is resolved through CalendarTime.Zone, and
    /// an absent or unknown TZID also gives local.
    /// </summary>
    static TimeZoneInfo Zone(Property property)
    {
        if (property.Value.Trim().ToUpperInvariant().EndsWith('Z')) return TimeZoneInfo.Local;
        return CalendarTime.Zone(property.Parameters.GetValueOrDefault("TZID")) ?? TimeZoneInfo.Local;
    }

    /// <summary>
    /// Returns the instant and whether it is all-day, or null when the value cannot be parsed.
    /// </summary>
    static (DateTimeOffset value, bool allDay)? Date(Property property)
    {
        var value = property.Value.Trim();
        // Any eight-character value counts as a date even without VALUE=DATE, and such a day is
        // placed with CalendarTime.At with no zone.
        var allDay = property.Parameters.GetValueOrDefault("VALUE")?.Equals("DATE", StringComparison.OrdinalIgnoreCase) is true
            || value.Length == 8;
        if (allDay)
        {
            if (value.Length < 8 || !DateTime.TryParseExact(value[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)) return null;
            return (CalendarTime.At(day, null), true);
        }
        // Characters after the fifteenth, such as a Z, are ignored by the parse and checked
        // separately below.
        if (value.Length < 15 || !DateTime.TryParseExact(value[..15], "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var timestamp)) return null;
        if (value.ToUpperInvariant().EndsWith('Z')) return (new DateTimeOffset(timestamp, TimeSpan.Zero), false);
        // Times with a TZID and floating times both go through CalendarTime.At in the resolved
        // zone, which is local when TZID is missing or unknown.
        var zone = CalendarTime.Zone(property.Parameters.GetValueOrDefault("TZID")) ?? TimeZoneInfo.Local;
        return (CalendarTime.At(timestamp, zone), false);
    }

    /// <summary>
    /// Each letter closes the digits gathered since the previous letter and scales them by its
    /// unit; P and T carry no digits, and unknown letters add 0. P1DT2H gives 86400 + 7200 = 93600.
    /// Returns null when the total is not positive.
    /// </summary>
    static double? Seconds(string text)
    {
        double seconds = 0;
        var number = "";
        var upper = text.ToUpperInvariant();
        for (var i = 0; i < upper.Length; i++)
        {
            var character = upper[i];
            if (char.IsDigit(character)) { number += character; continue; }
            var amount = double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
            seconds += character switch
            {
                'W' => amount * 604800, 'D' => amount * 86400, 'H' => amount * 3600, 'M' => amount * 60, 'S' => amount, _ => 0,
            };
            number = "";
        }
        return seconds > 0 ? seconds : null;
    }

    /// <summary>
    /// Converts to UTC before formatting, so the Z suffix always matches the written time.
    /// </summary>
    static string Stamp(DateTimeOffset date) =>
        date.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

    /// <summary>A METHOD:REPLY calendar — the attendee's PARTSTAT — to the organizer's .ics.</summary>
    public static string Reply(InviteEvent invite, string email, string? name, InviteResponse response, DateTimeOffset? now = null)
    {
        // Double quotes are stripped because the CN is written inside quotes; an empty name leaves
        // CN out.
        var commonName = name?.Replace("\"", "").Trim();
        var attendee = string.IsNullOrEmpty(commonName) ? "" : ";CN=\"" + commonName + "\"";

        // The reply keeps the invitation's UID, start and identifying properties (RFC 5546), so the
        // organizer's client matches the answer to the event instead of starting a second one.
        var lines = new List<string>
        {
            "BEGIN:VCALENDAR", "PRODID:-//obdevel//obdevel.email//EN", "VERSION:2.0", "CALSCALE:GREGORIAN",
            "METHOD:REPLY", "BEGIN:VEVENT",
        };
        lines.AddRange(invite.ReplyLines);
        // now lets callers pin DTSTAMP; otherwise the current UTC time is written.
        lines.Add("DTSTAMP:" + Stamp(now ?? DateTimeOffset.UtcNow));
        lines.Add($"ATTENDEE{attendee};PARTSTAT={InviteResponses.Raw(response)}:mailto:{email}");
        lines.Add("END:VEVENT");
        lines.Add("END:VCALENDAR");

        // Folding happens per line before the CRLF join, and the calendar ends with a CRLF.
        return string.Join("\r\n", lines.Select(Fold)) + "\r\n";
    }

    /// <summary>A METHOD:PUBLISH calendar — the detected invite as it was emailed — to add as a .ics file.</summary>
    public static string Publish(InviteEvent invite)
    {
        // The original text comes back verbatim — attachments, render notes and every property the
        // parse didn't keep all survive the round trip, and whoever opens the file can RSVP.
        if (invite.CalendarText.Length > 0)
            return MethodLine().Replace(invite.CalendarText, "METHOD:PUBLISH");

        var lines = new List<string>
        {
            "BEGIN:VCALENDAR", "PRODID:-//obdevel//obdevel.email//EN", "VERSION:2.0", "CALSCALE:GREGORIAN",
            "METHOD:PUBLISH", "BEGIN:VEVENT",
        };
        lines.Add("UID:" + invite.Uid);
        lines.Add("DTSTAMP:" + Stamp(DateTimeOffset.UtcNow));
        // A missing end becomes the next day for all-day events and one hour after the start for
        // timed ones.
        var end = invite.End ?? (invite.IsAllDay ? CalendarTime.AddDays(invite.Start, 1, null) : invite.Start.AddHours(1));
        if (invite.IsAllDay)
        {
            // All-day values are written as plain dates through CalendarTime.Day, while timed
            // values are written in UTC.
            lines.Add($"DTSTART;VALUE=DATE:{CalendarTime.Day(invite.Start):yyyyMMdd}");
            lines.Add($"DTEND;VALUE=DATE:{CalendarTime.Day(end):yyyyMMdd}");
        }
        else
        {
            lines.Add("DTSTART:" + Stamp(invite.Start));
            lines.Add("DTEND:" + Stamp(end));
        }
        lines.Add("SUMMARY:" + Escape(invite.Title));
        if (invite.Location is { Length: > 0 } location) lines.Add("LOCATION:" + Escape(location));
        if (invite.Notes is { Length: > 0 } notes) lines.Add("DESCRIPTION:" + Escape(notes));
        if (invite.MeetingUrl is { } url) lines.Add("URL:" + url);
        // The original RRULE text is written when it was kept; otherwise the parsed rule is
        // regenerated.
        if (invite.Rule is { } rule) lines.Add("RRULE:" + (invite.RuleText ?? rule.Text()));
        foreach (var attendee in invite.Attendees)
        {
            // Quotes are removed from names because CN is quoted.
            var name = string.IsNullOrEmpty(attendee.Name) ? "" : ";CN=\"" + attendee.Name.Replace("\"", "") + "\"";
            lines.Add($"ATTENDEE{name};PARTSTAT={attendee.Status}:mailto:{attendee.Email}");
        }
        lines.Add("END:VEVENT");
        lines.Add("END:VCALENDAR");

        return string.Join("\r\n", lines.Select(Fold)) + "\r\n";
    }

    /// <summary>
    /// Multiline mode makes ^ and $ match at every line, so each METHOD line in the text is
    /// replaced; text without one is returned unchanged.
    /// </summary>
    [GeneratedRegex(@"(?m)^METHOD:.*$")]
    private static partial Regex MethodLine();

    // iCalendar lines fold at 75 octets, continuing with a space. A multibyte character stays whole.
    static string Fold(string line)
    {
        // written counts UTF-8 bytes on the current physical line, and after a break it starts at
        // 1 for the leading space, leaving 74 bytes for content. An 80-byte ASCII line becomes 75
        // bytes, CRLF, a space and the remaining 5.
        var output = new StringBuilder();
        var written = 0;
        // Enumerating text elements keeps surrogate pairs and combining sequences together across
        // a break.
        var elements = StringInfo.GetTextElementEnumerator(line);
        while (elements.MoveNext())
        {
            var character = elements.GetTextElement();
            var size = Encoding.UTF8.GetByteCount(character);
            if (written + size > 75) { output.Append("\r\n "); written = 1; }
            output.Append(character);
            written += size;
        }
        return output.ToString();
    }
}
