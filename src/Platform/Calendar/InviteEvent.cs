using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Obdevel.Platform.Calendar;

/// <summary>One calendar event — the single shape every invite format is parsed into.</summary>
internal sealed record InviteEvent
{
    /// Stable identity across METHOD:REQUEST and METHOD:CANCEL. A reschedule keeps the UID and
    /// bumps <see cref="Sequence"/>.
    public string Uid { get; init; } = "";
    public string Title { get; init; } = "";
    public DateTimeOffset Start { get; init; }
    /// The event occurs for the half-open range [Start, End).
    public DateTimeOffset? End { get; init; }
    public bool IsAllDay { get; init; }
    public string? Location { get; init; }
    public string? Organizer { get; init; }
    public int Sequence { get; init; }
    public string Method { get; init; } = "PUBLISH";

    /// A cancelled event removes the matching UID from the calendar.
    public bool IsCancelled { get; init; }

    // ---- recurrence ---------------------------------------------------------------------------

    /// The recurrence rule. Null for one-off events.
    public RecurrenceRule? Rule { get; init; }
    /// EXDATE instants — dates the rule generates but that are excluded.
    public IReadOnlyList<DateTimeOffset> Exceptions { get; init; } = Array.Empty<DateTimeOffset>();
    /// Set on the per-occurrence event of a recurring series.
    public DateTimeOffset? RecurrenceId { get; init; }

    // ---- fields the email UI reads -------------------------------------------------------------

    public TimeZoneInfo TimeZone { get; init; } = TimeZoneInfo.Local;
    public string? MeetingUrl { get; init; }
    public string? OrganizerEmail { get; init; }
    public IReadOnlyList<Attendee> Attendees { get; init; } = Array.Empty<Attendee>();
    public IReadOnlyList<string> ReplyLines { get; init; } = Array.Empty<string>();
    public string? RuleText { get; init; }
    public string? Notes { get; init; }
    /// The raw iCalendar body, for the "Add to Calendar" hand-off.
    public string CalendarText { get; init; } = "";
    /// The writer did not write a TZID for a timed event, so the wall clock rides as UTC and
    /// must be displayed as UTC.
    public bool IsWrittenInUtc { get; init; }

    /// <summary>
    /// Upper-cased so comparisons with REQUEST, CANCEL and PUBLISH ignore how the method was cased.
    /// </summary>
    public string Kind => Method.ToUpperInvariant();

    // ---- occurrences -------------------------------------------------------------------------

    /// Expands the recurrence into the occurrences that start inside [lower, upper), in order.
    /// An occurrence that started before the window but runs into it counts.
    public List<DateTimeOffset> Occurrences(DateTimeOffset lower, DateTimeOffset upper)
    {
        if (Rule is null)
        {
            // A one-off event that began before lower but ends after it still overlaps the window;
            // with no End it is a single instant and never straddles.
            var straddles = Start < lower && (End ?? Start) > lower;
            return (Start >= lower && Start < upper) || straddles
                ? new List<DateTimeOffset> { Start }
                : new List<DateTimeOffset>();
        }

        // Every occurrence keeps the first event's length; with no End it is zero.
        var duration = ((End ?? Start) - Start);
        var result = new List<DateTimeOffset>();
        var generated = 0;

        var slack = ClockChangeSlack;

        // Caps expansion at 5000 terms so a rule that never reaches upper or UNTIL still ends.
        for (var term = 0; term < 5000; term++)
        {
            // The first generated start marks the term; a term that generates none falls back
            // to the rule's own step from Start.
            var starts = Rule.Starts(term, Start, TimeZone);
            // Each term is placed by its first start, which is what the UNTIL and upper checks
            // below test.
            var date = starts.Count > 0 ? starts[0] : Rule.Add(Start, term * Rule.Interval, TimeZone);

            // An UNTIL is compared with the clock-change slack, so a UTC-written series whose last
            // start slid an hour past UNTIL across a daylight-saving change still reaches it.
            if (Rule.Until is { } until && date > until.Add(slack))
            {
                break;
            }
            // Terms are taken in rising order, so once a term starts at or past upper none later
            // can fall inside the window.
            if (date >= upper)
            {
                break;
            }

            foreach (var generatedStart in starts)
            {
                if (generatedStart < Start)
                {
                    continue;    // the event itself gates the first instant
                }
                // Starts arrive in order, so the first one past UNTIL ends the whole expansion.
                if (Rule.Until is { } sliding && generatedStart > sliding.Add(slack))
                {
                    return result;
                }
                generated++;
                // COUNT counts every generated start from Start onward, including excluded and
                // out-of-window ones, so exceptions use up the count rather than extend the
                // series.
                if (Rule.Count is { } count && generated > count)
                {
                    return result;
                }
                if (Exceptions.Any(e => IsOccurrence(generatedStart, e)))
                {
                    continue;
                }
                // A start before the window is kept only while it still runs past lower; with a
                // one-hour duration, a 09:00 start and a 09:30 lower bound, the 09:00 occurrence
                // is returned.
                if (generatedStart + duration <= lower && generatedStart < lower)
                {
                    continue;
                }
                if (generatedStart >= upper)
                {
                    continue;
                }
                result.Add(generatedStart);
            }
        }
        return result;
    }

    /// A generated date within the clock-change slack (at least half a second) of a named
    /// instant is that same occurrence.
    public bool IsOccurrence(DateTimeOffset date, DateTimeOffset named) =>
        Math.Abs((date - named).TotalSeconds) <= Math.Max(ClockChangeSlack.TotalSeconds, 0.5);

    /// A recurring series written in UTC may shift by an hour across a daylight-saving change.
    /// TZID'd date-times get no slack.
    private TimeSpan ClockChangeSlack => IsWrittenInUtc && Rule is not null
        ? TimeSpan.FromHours(1)
        : TimeSpan.Zero;
}

internal sealed record Attendee(string Email, string Name, string Status)
{
    /// PARTSTAT value for an iTIP REPLY, from the status the way the wire spelled it.
    public string Participation => Status.ToUpperInvariant() switch
    {
        "ACCEPTED" => "ACCEPTED",
        "TENTATIVE" => "TENTATIVE",
        "DECLINED" => "DECLINED",
        "DELEGATED" => "DELEGATED",
        _ => "NEEDS-ACTION",
    };
}
