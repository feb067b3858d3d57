/*
 * Checks InviteEvent.Occurrences, which expands an event's repeat rule inside a window and returns
 * the start times. The cases cover keeping the local wall-clock hour across daylight-saving
 * changes, exceptions that are skipped but still count toward COUNT, UNTIL ending a series, and a
 * one-off event that overlaps the start of the window.
 */
using Obdevel.Platform.Calendar;
using Xunit;

namespace Obdevel.Tests.Calendar;

/// Expanding repeat rules (InviteEvent.Occurrences), across a daylight-saving change.
public class RecurrenceTests
{
    static readonly TimeZoneInfo Berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");

    [Fact]
    public void Weekly_KeepsTheWallClockAcrossTheSpringChange()
    {
        var invite = ICalendar.Events(IcsTests.Invite)[0];
        // The window is wide enough for all three counted occurrences, so COUNT is what ends the
        // list.
        var starts = invite.Occurrences(new DateTimeOffset(2025, 3, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2025, 5, 1, 0, 0, 0, TimeSpan.Zero));

        // COUNT=3: 24 March is still winter time, 31 March and 7 April summer time, all at 09:00.
        Assert.Equal(new[]
        {
            new DateTimeOffset(2025, 3, 24, 9, 0, 0, TimeSpan.FromHours(1)),
            new DateTimeOffset(2025, 3, 31, 9, 0, 0, TimeSpan.FromHours(2)),
            new DateTimeOffset(2025, 4, 7, 9, 0, 0, TimeSpan.FromHours(2)),
        }, starts);
        // Converting each start back into the zone shows the hour stays at 9 even though the
        // offset changes.
        Assert.All(starts, s => Assert.Equal(9, TimeZoneInfo.ConvertTime(s, Berlin).Hour));
    }

    [Fact]
    public void Daily_SkipsExceptionsWhichStillUseUpTheCount()
    {
        var start = new DateTimeOffset(2025, 10, 24, 18, 0, 0, TimeSpan.FromHours(2));
        var invite = new InviteEvent
        {
            Uid = "d", Start = start, End = start.AddMinutes(30), TimeZone = Berlin,
            Rule = RecurrenceRule.Parse("FREQ=DAILY;COUNT=4", _ => null),
            Exceptions = [new DateTimeOffset(2025, 10, 25, 18, 0, 0, TimeSpan.FromHours(2))],
        };
        var starts = invite.Occurrences(start.AddDays(-1), start.AddDays(10));

        // The clocks go back on 26 October: the 18:00 occurrences after it are at +01:00.
        Assert.Equal(new[]
        {
            start,
            new DateTimeOffset(2025, 10, 26, 18, 0, 0, TimeSpan.FromHours(1)),
            new DateTimeOffset(2025, 10, 27, 18, 0, 0, TimeSpan.FromHours(1)),
        }, starts);
    }

    [Fact]
    public void Until_EndsTheSeries()
    {
        var start = new DateTimeOffset(2025, 1, 6, 10, 0, 0, TimeSpan.Zero);
        var invite = new InviteEvent
        {
            Uid = "u", Start = start, TimeZone = TimeZoneInfo.Utc,
            Rule = RecurrenceRule.Parse("FREQ=WEEKLY;INTERVAL=2;UNTIL=20250210T100000Z", v => new DateTimeOffset(2025, 2, 10, 10, 0, 0, TimeSpan.Zero)),
        };
        // Every second week gives the start, then +14 and +28 days; the next one, at +42, falls
        // after UNTIL.
        Assert.Equal(new[] { start, start.AddDays(14), start.AddDays(28) }, invite.Occurrences(start, start.AddYears(1)));
    }

    [Fact]
    public void Occurrences_KeepsOneThatBeganBeforeTheWindowButRunsIntoIt()
    {
        var start = new DateTimeOffset(2025, 6, 10, 9, 0, 0, TimeSpan.Zero);
        var invite = new InviteEvent { Uid = "o", Start = start, End = start.AddHours(2) };
        // An event from 9 to 11 is kept for a window that opens at 10 because it is still running,
        // but not for one that opens at 11, when it has just ended.
        Assert.Equal(new[] { start }, invite.Occurrences(start.AddHours(1), start.AddHours(5)));
        Assert.Empty(invite.Occurrences(start.AddHours(2), start.AddHours(5)));
    }
}
