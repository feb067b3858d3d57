/*
 * Checks ICalendar reading and writing iCalendar text. Events turns .ics text into InviteEvent
 * values, Reply builds an answer to an invite, and Publish writes an event out again. Each
 * calendar that is written is fed back through Events, so the writers and the reader check each
 * other. The shared Invite text is also expanded by RecurrenceTests.
 */
using Obdevel.Platform.Calendar;
using Xunit;

namespace Obdevel.Tests.Calendar;

/// Invites read from .ics text (ICalendar.Events) and the calendars written back (Reply, Publish).
public class IcsTests
{
    /// <summary>
    /// Lines end in CRLF, the summary escapes a comma with a backslash, and the start and end carry
    /// a TZID, so the reader has to resolve a named zone.
    /// </summary>
    internal const string Invite =
        "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nMETHOD:REQUEST\r\nBEGIN:VEVENT\r\n" +
        "UID:abc-123@example.com\r\nSEQUENCE:2\r\n" +
        "DTSTART;TZID=Europe/Berlin:20250324T090000\r\nDTEND;TZID=Europe/Berlin:20250324T100000\r\n" +
        "SUMMARY:Weekly sync\\, team\r\nLOCATION:https://meet.google.com/abc-defg-hij\r\n" +
        "RRULE:FREQ=WEEKLY;COUNT=3\r\n" +
        "ORGANIZER;CN=Ann Lee:mailto:ann@example.com\r\n" +
        "ATTENDEE;CN=Bob;PARTSTAT=NEEDS-ACTION:mailto:bob@example.com\r\n" +
        "BEGIN:VALARM\r\nTRIGGER:-PT15M\r\nSUMMARY:Alarm\r\nEND:VALARM\r\n" +
        "END:VEVENT\r\nEND:VCALENDAR\r\n";

    [Fact]
    public void Events_ReadsTheInvite()
    {
        var invite = Assert.Single(ICalendar.Events(Invite));

        Assert.Equal("abc-123@example.com", invite.Uid);
        Assert.Equal("Weekly sync, team", invite.Title);
        Assert.Equal("REQUEST", invite.Kind);
        Assert.Equal(2, invite.Sequence);
        // 09:00 in the Berlin zone during winter time is at offset +01:00.
        Assert.Equal(new DateTimeOffset(2025, 3, 24, 9, 0, 0, TimeSpan.FromHours(1)), invite.Start);
        Assert.Equal(TimeSpan.FromHours(1), invite.End - invite.Start);
        Assert.Equal("ann@example.com", invite.OrganizerEmail);
        Assert.Equal("Ann Lee", invite.Organizer);
        var bob = Assert.Single(invite.Attendees);
        Assert.Equal(("bob@example.com", "NEEDS-ACTION"), (bob.Email, bob.Participation));
        Assert.Equal("https://meet.google.com/abc-defg-hij", invite.MeetingUrl);
        // The RRULE is parsed into Rule, and RecurrenceTests expands it.
        Assert.Equal(RecurrenceFrequency.Weekly, invite.Rule?.Frequency);
    }

    [Fact]
    public void Events_DropsAnEventWithoutAStart()
        => Assert.Empty(ICalendar.Events("BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:x\r\nSUMMARY:No start\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n"));

    [Fact]
    public void Events_ReadsCancelledAndAllDay()
    {
        // METHOD:CANCEL on the calendar marks its event as cancelled, and a VALUE=DATE start makes
        // it all-day.
        var invite = Assert.Single(ICalendar.Events(
            "BEGIN:VCALENDAR\r\nMETHOD:CANCEL\r\nBEGIN:VEVENT\r\nUID:y\r\nDTSTART;VALUE=DATE:20250601\r\nSUMMARY:Off\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n"));
        Assert.True(invite.IsCancelled);
        Assert.True(invite.IsAllDay);
    }

    [Fact]
    public void Reply_AnswersTheOrganizerWithTheInvitesIdentity()
    {
        var invite = ICalendar.Events(Invite)[0];
        // The display name contains quotes; the ATTENDEE check shows it is written quoted, with
        // the inner quotes removed.
        var reply = ICalendar.Reply(invite, "bob@example.com", "Bob \"B\"", InviteResponse.Accepted, new DateTimeOffset(2025, 3, 20, 12, 0, 0, TimeSpan.Zero));

        Assert.Contains("METHOD:REPLY\r\n", reply);
        Assert.Contains("UID:abc-123@example.com\r\n", reply);
        // The reply keeps the invite's UID, SEQUENCE and ORGANIZER, and DTSTAMP comes from the
        // time passed in, written in UTC.
        Assert.Contains("SEQUENCE:2\r\n", reply);
        Assert.Contains("ORGANIZER;CN=Ann Lee:mailto:ann@example.com\r\n", reply);
        Assert.Contains("DTSTAMP:20250320T120000Z\r\n", reply);
        Assert.Contains("ATTENDEE;CN=\"Bob B\";PARTSTAT=ACCEPTED:mailto:bob@example.com\r\n", reply);
        // The reply is itself readable, and is one event.
        Assert.Equal("REPLY", Assert.Single(ICalendar.Events(reply)).Kind);
    }

    [Fact]
    public void Publish_ReturnsTheReceivedCalendarAsPublish()
    {
        var published = ICalendar.Publish(ICalendar.Events(Invite)[0]);
        Assert.Contains("METHOD:PUBLISH", published);
        // Only the method changes; the event reads back with the same title.
        Assert.DoesNotContain("METHOD:REQUEST", published);
        Assert.Equal("Weekly sync, team", Assert.Single(ICalendar.Events(published)).Title);
    }

    [Fact]
    public void Publish_WritesAnEventThatCameFromNoFile()
    {
        var start = new DateTimeOffset(2025, 6, 10, 8, 0, 0, TimeSpan.Zero);
        // A semicolon and a comma in the title and a non-ASCII location test escaping and encoding
        // on the way out and back.
        var invite = new InviteEvent { Uid = "local-1", Title = "Lunch; with, Anna", Start = start, Location = "Café" };
        var read = Assert.Single(ICalendar.Events(ICalendar.Publish(invite)));

        Assert.Equal("Lunch; with, Anna", read.Title);
        Assert.Equal(start, read.Start);
        // With no end, a timed event lasts an hour.
        Assert.Equal(start.AddHours(1), read.End);
        Assert.Equal("Café", read.Location);
    }
}
