/*
 * Reads iCalendar text into InviteEvent records and writes calendars back out. Events unfolds
 * continuation lines, splits each line into a Property, and collects the top-level properties of
 * each VEVENT. It hands them to Event, which resolves dates, duration, recurrence, attendees and a
 * conferencing link through the helpers below. Reply and Publish work the other way: they assemble
 * line lists, pass each line through Fold and join them with CRLF. Publish returns the stored
 * source text with its METHOD line rewritten whenever that text is available. The static
 * MeetingHosts list and the LinkPattern regex are shared by MeetingLink and Links.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
namespace Obdevel.Platform.Calendar;

static partial class ICalendar
{
	/// <summary>
	/// Holds one content line split into an uppercased name, a parameter map and the raw value
	/// after the first unquoted colon, plus the untouched line, which ReplyLines later copies
	/// verbatim.
	/// </summary>
	private sealed record Property(string Name, Dictionary<string, string> Parameters, string Value, string Line)
	{
		public static Property? Parse(string line)
		{
			// The flag toggles on each double quote, so a colon inside a quoted parameter value is
			// not taken as the name/value separator.
			bool quoted = false;
			int separator = -1;
			for (int i = 0; i < line.Length; i++)
			{
				if (line[i] == '"')
				{
					quoted = !quoted;
				}
				if (line[i] == ':' && !quoted)
				{
					separator = i;
					break;
				}
			}
			// A line with no unquoted colon, or one whose colon comes first, has no name and is
			// rejected; Events then skips it.
			if (separator <= 0)
			{
				return null;
			}
			string[] parts = line.Substring(0, separator).Split(';');
			if (parts[0].Length == 0)
			{
				return null;
			}
			// Keys are stored uppercased and looked up case-insensitively, and a repeated
			// parameter keeps its last value. For "SUMMARY;LANGUAGE=en:Hi" this yields name
			// SUMMARY, parameter LANGUAGE=en and value "Hi".
			Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (string part in parts.Skip(1))
			{
				string[] pair = part.Split('=', 2);
				// A parameter piece without '=' is ignored rather than failing the whole line.
				if (pair.Length == 2)
				{
					parameters[pair[0].ToUpperInvariant()] = pair[1].Trim('"');
				}
			}
			return new Property(parts[0].ToUpperInvariant(), parameters, line.Substring(separator + 1), line);
		}
	}

	/// <summary>
	/// Hosts accepted by MeetingLink, matched exactly or as a subdomain; MeetingService keeps its
	/// own table that adds display names.
	/// </summary>
	private static readonly string[] MeetingHosts = new string[10] { "meet.google.com", "zoom.us", "zoomgov.com", "teams.microsoft.com", "teams.live.com", "webex.com", "whereby.com", "meet.jit.si", "facetime.apple.com", "around.co" };

	/// <summary>
	/// Every VEVENT in a calendar with its details read.
	/// </summary>
	public static List<InviteEvent> Events(string text)
	{
		// Works as a small state machine over the unfolded lines. current is null outside a VEVENT
		// and collects properties inside one. depth counts nested components such as alarms, so
		// their lines neither close the event nor get collected.
		List<string> lines = Unfold(text);
		// Used when the calendar has no METHOD line; only a METHOD read outside an event replaces
		// it, and it applies to the events that follow.
		string method = "PUBLISH";
		List<InviteEvent> events = new List<InviteEvent>();
		List<Property>? current = null;
		int depth = 0;
		foreach (string line in lines)
		{
			Property? property = Property.Parse(line);
			if (property == null)
			{
				continue;
			}
			// Trimmed and uppercased only for comparing BEGIN, END and METHOD values; the Property
			// itself keeps the raw value.
			string value = property.Value.Trim().ToUpperInvariant();
			if (!(property.Name == "METHOD") || current != null)
			{
				if (property.Name == "BEGIN" && value == "VEVENT" && current == null)
				{
					current = new List<Property>();
					depth = 0;
					continue;
				}
				// The event closes only on END:VEVENT at depth zero; any other BEGIN or END inside
				// an event just moves depth, which is clamped so it never drops below zero.
				if (!(property.Name == "END") || !(value == "VEVENT") || depth != 0 || current == null)
				{
					if (property.Name == "BEGIN" && current != null)
					{
						depth++;
					}
					else if (property.Name == "END" && current != null)
					{
						depth = Math.Max(0, depth - 1);
					}
					else if (depth == 0)
					{
						// Outside an event current is null, so calendar-level properties other
						// than METHOD are discarded here.
						current?.Add(property);
					}
					continue;
				}
				// An event whose DTSTART is missing or unreadable yields null and is skipped; each
				// kept event carries the whole input text so Publish can return it.
				InviteEvent? invite = Event(current, method);
				if (invite != null)
				{
					events.Add(invite with
					{
						CalendarText = text
					});
				}
				current = null;
			}
			else
			{
				method = value;
			}
		}
		return events;
	}

	/// <summary>
	/// Builds one InviteEvent from an event's collected properties. The local Find returns the
	/// first property with a given name, so only the first occurrence of a repeated property is
	/// read.
	/// </summary>
	private static InviteEvent? Event(List<Property> properties, string method)
	{
		Property? startProperty = Find("DTSTART");
		if (startProperty == null || !(Date(startProperty) is { } startDate))
		{
			return null;
		}
		DateTimeOffset start = startDate.value;
		bool isAllDay = startDate.allDay;
		Property? endProperty = Find("DTEND");
		// End comes from DTEND when it parses; otherwise a positive DURATION is added to the
		// start, and with neither End stays null.
		DateTimeOffset? end = ((endProperty == null) ? null : Date(endProperty)?.value);
		if (!end.HasValue)
		{
			Property? durationProperty = Find("DURATION");
			if (durationProperty != null)
			{
				double? seconds = Seconds(durationProperty.Value);
				if (seconds.HasValue)
				{
					end = start.AddSeconds(seconds.GetValueOrDefault());
				}
			}
		}
		string? status = Find("STATUS")?.Value.Trim().ToUpperInvariant();
		// EXDATE values may be comma lists; each piece is parsed with its own property's
		// parameters, so one TZID applies to every date in the list, and pieces that fail to parse
		// are dropped.
		List<DateTimeOffset> exceptions = properties.Where((Property p) => p.Name == "EXDATE").SelectMany((Property p) => p.Value.Split(',').Select((string v) => Date(p with
		{
			Value = v
		})?.value)).Where((DateTimeOffset? d) => d.HasValue)
			.Select((DateTimeOffset? d) => d!.Value)
			.ToList();
		Property? organizer = Find("ORGANIZER");
		// The rule is parsed with a date reader that reuses DTSTART's parameters, so rule date
		// values are read with the start's TZID and VALUE.
		Property? rule = Find("RRULE");
		Property? summary = Find("SUMMARY");
		// A missing SUMMARY gives "Untitled Event"; the fallback UID below uses the raw SUMMARY
		// text, not this unescaped title.
		string title = ((summary != null) ? Unescape(summary.Value) : "Untitled Event");
		string? uid = Find("UID")?.Value.Trim();
		// A blank or missing UID becomes the start's Unix seconds, a hyphen and the summary. An
		// unparseable SEQUENCE reads as 0. MeetingUrl checks the conference properties, then URL,
		// LOCATION and DESCRIPTION, and the first matching link wins. Attendees without '@' are
		// dropped, and a missing PARTSTAT reads as NEEDS-ACTION. ReplyLines keeps the raw
		// identifying lines in source order.
		return new InviteEvent
		{
			Uid = ((uid != null && uid.Length > 0) ? uid : $"{start.ToUnixTimeSeconds()}-{Find("SUMMARY")?.Value ?? ""}"),
			Title = title,
			Start = start,
			End = end,
			IsAllDay = isAllDay,
			Location = Find("LOCATION") is { } location && Unescape(location.Value) is { Length: >0 } place ? place : null,
			Organizer = ((organizer != null) ? OrganizerName(organizer) : null),
			Sequence = (int.TryParse(Find("SEQUENCE")?.Value.Trim(), out var sequence) ? sequence : 0),
			Method = method,
			IsCancelled = (method == "CANCEL" || status == "CANCELLED"),
			Rule = ((rule != null) ? RecurrenceRule.Parse(rule.Value, (string v) => Date(startProperty with
			{
				Value = v
			})?.value) : null),
			Exceptions = exceptions,
			RecurrenceId = Find("RECURRENCE-ID") is { } recurrence ? Date(recurrence)?.value : null,
			TimeZone = Zone(startProperty),
			MeetingUrl = MeetingLink(from p in new string[5] { "X-GOOGLE-CONFERENCE", "X-MICROSOFT-SKYPETEAMSMEETINGURL", "URL", "LOCATION", "DESCRIPTION" }.Select(Find)
				where p != null
				select Unescape(p!.Value)),
			OrganizerEmail = ((organizer != null) ? Address(organizer.Value) : null),
			Attendees = properties.Where((Property p) => p.Name == "ATTENDEE").Select<Property, Attendee?>((Property p) => Address(p.Value) switch
			{
				string address => new Attendee(address, p.Parameters.GetValueOrDefault("CN"), p.Parameters.GetValueOrDefault("PARTSTAT")?.ToUpperInvariant() ?? "NEEDS-ACTION"), 
				_ => null, 
			}).Where((Attendee? a) => a != null)
				.Select((Attendee? a) => a!)
				.ToList(),
			ReplyLines = properties.Where((Property p) => p.Name switch
			{
				"UID" => true, 
				"DTSTART" => true, 
				"SUMMARY" => true, 
				"DTEND" => true, 
				"DURATION" => true, 
				"SEQUENCE" => true, 
				"RECURRENCE-ID" => true, 
				"ORGANIZER" => true, 
				_ => false, 
			}).Select((Property p) => p.Line)
				.ToList(),
			RuleText = rule?.Value,
			Notes = ((Find("DESCRIPTION") is { } description && Unescape(description.Value) is { Length: >0 } notes) ? notes : null),
			IsWrittenInUtc = (!isAllDay && startProperty.Value.Trim().ToUpperInvariant().EndsWith('Z'))
		};
		Property? Find(string name)
		{
			return properties.FirstOrDefault((Property p) => p.Name == name);
		}
	}

	/// <summary>
	/// An invalid or relative URL returns null. The host is lowercased and compared ordinally,
	/// either exactly or as a subdomain ending in "." plus a listed host. When nothing matches,
	/// FirstOrDefault returns a default tuple whose Name is null.
	/// </summary>
	public static string? MeetingService(string? url)
	{
		if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out var address))
		{
			return null;
		}
		string host = address.Host.ToLowerInvariant();
		return new (string Host, string Name)[10]
		{
			("meet.google.com", "Google Meet"),
			("zoom.us", "Zoom"),
			("zoomgov.com", "Zoom"),
			("teams.microsoft.com", "Microsoft Teams"),
			("teams.live.com", "Microsoft Teams"),
			("webex.com", "Webex"),
			("whereby.com", "Whereby"),
			("meet.jit.si", "Jitsi"),
			("facetime.apple.com", "FaceTime"),
			("around.co", "Around")
		}.FirstOrDefault(((string Host, string Name) service) => host == service.Host || host.EndsWith("." + service.Host, StringComparison.Ordinal)).Name;
	}

	/// <summary>
	/// Texts are searched in the order given, and the first http or https link whose host is in
	/// MeetingHosts wins. Trailing . , ) &gt; ; are trimmed first, so a link that ends a sentence
	/// or closes a bracket still parses.
	/// </summary>
	public static string? MeetingLink(IEnumerable<string> texts)
	{
		foreach (string text in texts)
		{
			foreach (Match match in LinkPattern().Matches(text))
			{
				if (Uri.TryCreate(match.Value.TrimEnd('.', ',', ')', '>', ';'), UriKind.Absolute, out var uri) && (uri.Scheme == "https" || uri.Scheme == "http") && MeetingHosts.Any((string host) => uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith("." + host, StringComparison.OrdinalIgnoreCase)))
				{
					return uri.ToString();
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Yields every http or https match, not only meeting hosts. index is the match start and
	/// length is that of the trimmed url, so trailing punctuation stays outside the span.
	/// </summary>
	public static IEnumerable<(int index, int length, string url)> Links(string text)
	{
		foreach (Match match in LinkPattern().Matches(text))
		{
			string value = match.Value.TrimEnd('.', ',', ')', '>', ';');
			yield return (index: match.Index, length: value.Length, url: value);
		}
	}

	/// <summary>
	/// Matches from the scheme up to whitespace, an angle bracket, a double quote or a backslash,
	/// so an escaped \n or \, after a link in a calendar value ends the link.
	/// </summary>
	[GeneratedRegex("https?://[^\\s<>\"\\\\]+", RegexOptions.IgnoreCase)]
	private static partial Regex LinkPattern();

	/// <summary>
	/// Normalises CRLF and lone CR to LF. Each line that begins with a space or tab is appended,
	/// minus that one character, to the previous line. Empty lines are dropped, and a continuation
	/// with nothing before it is kept as its own line.
	/// </summary>
	private static List<string> Unfold(string text)
	{
		List<string> lines = new List<string>();
		string[] rawLines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
		for (int i = 0; i < rawLines.Length; i++)
		{
			if (rawLines[i].Length > 0 && (rawLines[i][0] == ' ' || rawLines[i][0] == '\t') && lines.Count > 0)
			{
				lines[lines.Count - 1] += rawLines[i].Substring(1, rawLines[i].Length - 1);
			}
			else if (rawLines[i].Length > 0)
			{
				lines.Add(rawLines[i]);
			}
		}
		return lines;
	}

	/// <summary>
	/// The result is trimmed, so leading or trailing whitespace in a value is lost.
	/// </summary>
	public static string Unescape(string text)
	{
		return text.Replace("\\n", "\n").Replace("\\N", "\n").Replace("\\,", ",")
			.Replace("\\;", ";")
			.Replace("\\\\", "\\")
			.Trim();
	}

	/// <summary>
	/// Backslashes are doubled first so the escapes added afterwards are not doubled again; CRLF is
	/// replaced before lone LF so one line break becomes one \n.
	/// </summary>
	public static string Escape(string text)
	{
		return text.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
			.Replace("\r\n", "\\n")
			.Replace("\n", "\\n");
	}

	/// <summary>
	/// Strips a leading "mailto:" in any case and returns null unless what remains contains '@'.
	/// </summary>
	private static string? Address(string value)
	{
		string trimmed = value.Trim();
		string address = (trimmed.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? trimmed.Substring(7, trimmed.Length - 7) : trimmed);
		if (!address.Contains('@'))
		{
			return null;
		}
		return address;
	}

	/// <summary>
	/// Prefers a non-empty CN parameter, then the value without its "mailto:" prefix, then the raw
	/// value.
	/// </summary>
	private static string? OrganizerName(Property property)
	{
		if (property.Parameters.GetValueOrDefault("CN") is { Length: >0 } name)
		{
			return name;
		}
		string value = property.Value;
		if (!value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
		{
			return value;
		}
		return value.Substring(7, value.Length - 7);
	}

	/// <summary>
	/// A UTC value ending in Z reports the local zone; otherwise the TZID is resolved through
	/// CalendarTime.Zone, with local time used when it is absent or unknown.
	/// </summary>
	private static TimeZoneInfo Zone(Property property)
	{
		if (property.Value.Trim().ToUpperInvariant().EndsWith('Z'))
		{
			return TimeZoneInfo.Local;
		}
		return CalendarTime.Zone(property.Parameters.GetValueOrDefault("TZID")) ?? TimeZoneInfo.Local;
	}

	/// <summary>
	/// A value is read as all-day when VALUE=DATE is set or it is exactly eight characters, taking
	/// the first eight as yyyyMMdd. Otherwise its first fifteen characters must match
	/// yyyyMMdd'T'HHmmss. A trailing Z makes the time UTC; without one it is placed in the TZID
	/// zone or local time. Unparseable input returns null.
	/// </summary>
	private static (DateTimeOffset value, bool allDay)? Date(Property property)
	{
		string value = property.Value.Trim();
		if (property.Parameters.GetValueOrDefault("VALUE")?.Equals("DATE", StringComparison.OrdinalIgnoreCase) is true || value.Length == 8)
		{
			if (value.Length < 8 || !DateTime.TryParseExact(value.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
			{
				return null;
			}
			return (value: CalendarTime.At(day, null), allDay: true);
		}
		if (value.Length < 15 || !DateTime.TryParseExact(value.Substring(0, 15), "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var timestamp))
		{
			return null;
		}
		if (value.ToUpperInvariant().EndsWith('Z'))
		{
			return (value: new DateTimeOffset(timestamp, TimeSpan.Zero), allDay: false);
		}
		TimeZoneInfo zone = CalendarTime.Zone(property.Parameters.GetValueOrDefault("TZID")) ?? TimeZoneInfo.Local;
		return (value: CalendarTime.At(timestamp, zone), allDay: false);
	}

	/// <summary>
	/// Sums a DURATION by collecting digits and, at each letter, multiplying them by that unit's
	/// seconds; letters with no digits, such as P and T, add nothing. "PT1H30M" gives 3600 + 1800 =
	/// 5400. A total of zero or less returns null, so callers leave End unset.
	/// </summary>
	private static double? Seconds(string text)
	{
		double seconds = 0.0;
		string number = "";
		string upper = text.ToUpperInvariant();
		for (int i = 0; i < upper.Length; i++)
		{
			char character = upper[i];
			if (char.IsDigit(character))
			{
				number += character;
				continue;
			}
			double amount = (double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0.0);
			seconds += character switch
			{
				'W' => amount * 604800.0, 
				'D' => amount * 86400.0, 
				'H' => amount * 3600.0, 
				'M' => amount * 60.0, 
				'S' => amount, 
				_ => 0.0, 
			};
			number = "";
		}
		if (!(seconds > 0.0))
		{
			return null;
		}
		return seconds;
	}

	/// <summary>
	/// Writes the instant as a UTC basic-format timestamp with a Z suffix, whatever offset it
	/// carries.
	/// </summary>
	private static string Stamp(DateTimeOffset date)
	{
		return date.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
	}

	/// <summary>A METHOD:REPLY calendar — the attendee's PARTSTAT — to the organizer's .ics.</summary>
	public static string Reply(InviteEvent invite, string email, string? name, InviteResponse response, DateTimeOffset? now = null)
	{
		// Quotes are removed because CN is written inside quotes below; an empty or missing name
		// leaves CN out altogether.
		string? commonName = name?.Replace("\"", "").Trim();
		string attendee = (string.IsNullOrEmpty(commonName) ? "" : ";CN=\"" + commonName + "\"");
		List<string> lines = new List<string>
		{
			"BEGIN:VCALENDAR", "PRODID:-//obdevel//obdevel.email//EN", "VERSION:2.0", "CALSCALE:GREGORIAN", "METHOD:REPLY", "BEGIN:VEVENT"
		};
		// The event's identifying lines are copied verbatim so the organizer's client can match
		// the reply; now lets callers fix DTSTAMP.
		lines.AddRange(invite.ReplyLines);
		lines.Add("DTSTAMP:" + Stamp(now ?? DateTimeOffset.UtcNow));
		lines.Add($"ATTENDEE{attendee};PARTSTAT={InviteResponses.Raw(response)}:mailto:{email}");
		lines.Add("END:VEVENT");
		lines.Add("END:VCALENDAR");
		// Each line is folded separately, then the lines are joined with CRLF and the calendar
		// ends with a final CRLF.
		return string.Join("\r\n", lines.Select(Fold)) + "\r\n";
	}

	public static string Publish(InviteEvent invite)
	{
		// With source text available, it is returned unchanged except that every METHOD line
		// becomes METHOD:PUBLISH; text with no METHOD line comes back as it is.
		if (invite.CalendarText.Length > 0)
		{
			return MethodLine().Replace(invite.CalendarText, "METHOD:PUBLISH");
		}
		List<string> lines = new List<string>
		{
			"BEGIN:VCALENDAR", "PRODID:-//obdevel//obdevel.email//EN", "VERSION:2.0", "CALSCALE:GREGORIAN", "METHOD:PUBLISH", "BEGIN:VEVENT"
		};
		lines.Add("UID:" + invite.Uid);
		lines.Add("DTSTAMP:" + Stamp(DateTimeOffset.UtcNow));
		// Without an end, an all-day event lasts one day and a timed one lasts one hour.
		DateTimeOffset end = invite.End ?? (invite.IsAllDay ? CalendarTime.AddDays(invite.Start, 1, null) : invite.Start.AddHours(1.0));
		if (invite.IsAllDay)
		{
			lines.Add($"DTSTART;VALUE=DATE:{CalendarTime.Day(invite.Start):yyyyMMdd}");
			lines.Add($"DTEND;VALUE=DATE:{CalendarTime.Day(end):yyyyMMdd}");
		}
		else
		{
			// Timed start and end are converted to UTC by Stamp.
			lines.Add("DTSTART:" + Stamp(invite.Start));
			lines.Add("DTEND:" + Stamp(end));
		}
		lines.Add("SUMMARY:" + Escape(invite.Title));
		if (invite.Location is { Length: >0 } location)
		{
			lines.Add("LOCATION:" + Escape(location));
		}
		if (invite.Notes is { Length: >0 } notes)
		{
			lines.Add("DESCRIPTION:" + Escape(notes));
		}
		if (invite.MeetingUrl is string url)
		{
			lines.Add("URL:" + url);
		}
		if (invite.Rule is { } rule)
		{
			// The stored RRULE text is preferred over regenerating it from the parsed rule.
			lines.Add("RRULE:" + (invite.RuleText ?? rule.Text()));
		}
		foreach (Attendee attendee in invite.Attendees)
		{
			string name = (string.IsNullOrEmpty(attendee.Name) ? "" : ";CN=\"" + attendee.Name.Replace("\"", "") + "\"");
			lines.Add($"ATTENDEE{name};PARTSTAT={attendee.Status}:mailto:{attendee.Email}");
		}
		lines.Add("END:VEVENT");
		lines.Add("END:VCALENDAR");
		return string.Join("\r\n", lines.Select(Fold)) + "\r\n";
	}

	[GeneratedRegex("(?m)^METHOD:.*$")]
	private static partial Regex MethodLine();

	/// <summary>
	/// Breaks the line before any text element that would push it past 75 UTF-8 bytes, inserting
	/// CRLF and a space. The space counts as the first byte of the new line, leaving 74 bytes for
	/// content. Elements are never split, so multibyte characters and combining sequences stay
	/// whole. An 80-byte ASCII line becomes 75 bytes, then CRLF, a space and the last 5.
	/// </summary>
	private static string Fold(string line)
	{
		StringBuilder output = new StringBuilder();
		int written = 0;
		TextElementEnumerator elements = StringInfo.GetTextElementEnumerator(line);
		while (elements.MoveNext())
		{
			string element = elements.GetTextElement();
			int size = Encoding.UTF8.GetByteCount(element);
			if (written + size > 75)
			{
				output.Append("\r\n ");
				written = 1;
			}
			output.Append(element);
			written += size;
		}
		return output.ToString();
	}
}
