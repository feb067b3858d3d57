/*
 * Each test calls a static GoogleCalendar or GoogleRecurrence helper directly and checks the
 * JsonNode or string it returns. The Berlin zone supplies a timed case whose offset isn't zero,
 * and existing attendees are given as parsed JSON, in the same form an event fetched earlier would
 * carry them.
 */
using System.Text.Json.Nodes;
using Obdevel.Platform.Calendar;
using Xunit;

namespace Obdevel.Tests.Calendar;

/// The request bodies Google Calendar is sent, built from an event's fields (GoogleCalendar.Body,
/// TimeBody, FailureFor); the service itself is not reached.
public class GoogleBodyTests
{
    /// <summary>
    /// Looked up by its IANA id, so the test machine must know that zone.
    /// </summary>
    static readonly TimeZoneInfo Berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");

    [Fact]
    public void Body_CarriesOnlyTheFieldsGiven()
    {
        // With only Title set and no existing attendees, the body holds just summary; fields that
        // weren't given are left out entirely.
        var body = GoogleCalendar.Body(new GoogleCalendar.EventFields { Title = "Lunch" }, null);
        Assert.Equal("{\"summary\":\"Lunch\"}", body.ToJsonString());
    }

    [Fact]
    public void TimeBody_WritesTimedTimesInTheirZone()
    {
        // 07:00 UTC is 09:00 in Berlin under summer time, so both ends carry +02:00 along with the
        // zone's name.
        var start = new DateTimeOffset(2025, 3, 31, 7, 0, 0, TimeSpan.Zero);
        var body = GoogleCalendar.TimeBody(new GoogleRecurrence.Times(start, start.AddHours(1), false, Berlin));
        Assert.Equal("2025-03-31T09:00:00+02:00", (string?)body["start"]!["dateTime"]);
        Assert.Equal("2025-03-31T10:00:00+02:00", (string?)body["end"]!["dateTime"]);
        Assert.Equal("Europe/Berlin", (string?)body["start"]!["timeZone"]);
    }

    [Fact]
    public void TimeBody_AnAllDayEventEndsAtLeastADayLater()
    {
        var day = CalendarTime.At(new DateTime(2025, 6, 10));
        // Start and end fall on the same day, so the end date moves to the next day, because an
        // all-day end date is exclusive.
        var body = GoogleCalendar.TimeBody(new GoogleRecurrence.Times(day, day, true));
        Assert.Equal("2025-06-10", (string?)body["start"]!["date"]);
        Assert.Equal("2025-06-11", (string?)body["end"]!["date"]);
    }

    [Fact]
    public void Body_ReplacesGuestsKeepingKnownAnswersAndYourOwnEntry()
    {
        var current = JsonNode.Parse("""
            [{"email":"me@x.org","self":true,"responseStatus":"accepted"},
             {"email":"Ann@x.org","responseStatus":"tentative"},
             {"email":"gone@x.org","responseStatus":"declined"}]
            """)!.AsArray();
        // Matching ignores case and surrounding spaces. The lowercase invitee keeps the existing
        // entry, with its original casing and tentative answer. The two spellings of the new guest
        // become one trimmed entry with no answer. The blank invitee is dropped, the guest not
        // invited again is removed, and the entry marked self stays first.
        var body = GoogleCalendar.Body(new GoogleCalendar.EventFields { Invitees = ["ann@x.org", " bob@x.org ", "BOB@x.org", ""] }, current);

        var guests = body["attendees"]!.AsArray().Select(a => ((string?)a!["email"], (string?)a["responseStatus"])).ToList();
        Assert.Equal(new (string?, string?)[] { ("me@x.org", "accepted"), ("Ann@x.org", "tentative"), ("bob@x.org", null) }, guests);
    }

    /// <summary>
    /// Invitees that are only blanks still produce an attendees array, but an empty one, so the
    /// event's guests are cleared rather than left alone.
    /// </summary>
    [Fact]
    public void Body_NoGuestsLeftRemovesThemAll()
        => Assert.Empty(GoogleCalendar.Body(new GoogleCalendar.EventFields { Invitees = [" "] }, null)["attendees"]!.AsArray());

    [Fact]
    public void FailureFor_TellsAMissingGrantFromAnOrdinaryRefusal()
    {
        // 401 always means the grant is missing. 403 means it only with the
        // insufficientPermissions reason; any other 403 keeps the error's message as Reason.
        Assert.True(GoogleCalendar.FailureFor(401, "").IsNotAllowed);
        Assert.True(GoogleCalendar.FailureFor(403, """{"error":{"errors":[{"reason":"insufficientPermissions"}],"message":"no"}}""").IsNotAllowed);
        var limited = GoogleCalendar.FailureFor(403, """{"error":{"errors":[{"reason":"rateLimitExceeded"}],"message":"Slow down"}}""");
        Assert.False(limited.IsNotAllowed);
        Assert.Equal("Slow down", limited.Reason);
    }

    /// <summary>
    /// 26 characters from the base32hex alphabet, digits followed by a to v.
    /// </summary>
    [Fact]
    public void NewEventId_IsTwentySixBase32HexLetters()
        => Assert.Matches("^[0-9a-v]{26}$", GoogleCalendar.NewEventId());

    /// <summary>
    /// A daily rule with a count of 10, continued after 4 occurrences, keeps 6, and the EXDATE line
    /// is carried over unchanged.
    /// </summary>
    [Fact]
    public void Continuing_KeepsTheExcludedDates()
        => Assert.Equal(new[] { "RRULE:FREQ=DAILY;COUNT=6", "EXDATE:20250610T090000Z" },
            GoogleRecurrence.Continuing(new[] { "RRULE:FREQ=DAILY;COUNT=10", "EXDATE:20250610T090000Z" }, 4));
}
