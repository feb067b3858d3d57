using Obdevel.Calendar;
using Obdevel.Platform.Calendar;
using Xunit;

namespace Obdevel.Tests.Calendar;

/// Where overlapping events sit: the day and week grid (TimeGridLayout) and a month row (WeekLayout).
/// Times are local wall times in June, when no common zone changes its clocks.
public class LayoutTests
{
    static DateTimeOffset At(int day, int hour, int minute = 0) => CalendarTime.At(new DateTime(2025, 6, day, hour, minute, 0));

    static CalendarOccurrence Timed(string title, DateTimeOffset start, DateTimeOffset end) =>
        new(new CalendarEntry { Event = new InviteEvent { Uid = title, Title = title, Start = start, End = end } }, start, end);

    static CalendarOccurrence AllDay(string title, int first, int days) =>
        new(new CalendarEntry { Event = new InviteEvent { Uid = title, Title = title, Start = At(first, 0), End = At(first + days, 0), IsAllDay = true } },
            At(first, 0), At(first + days, 0));

    static List<DateTime> Days(int first, int count) => Enumerable.Range(first, count).Select(d => new DateTime(2025, 6, d)).ToList();

    [Fact]
    public void TimeGrid_OverlappingEventsShareTheColumnAndOthersKeepItWhole()
    {
        var layout = new TimeGridLayout(Days(10, 1),
            [Timed("a", At(10, 9), At(10, 10)), Timed("b", At(10, 9, 30), At(10, 11)), Timed("c", At(10, 14), At(10, 15))], 20);

        var blocks = layout.Blocks.ToDictionary(b => b.Occurrence.Event.Title);
        Assert.Equal((0, 2), (blocks["a"].Slot, blocks["a"].Slots));
        Assert.Equal((1, 2), (blocks["b"].Slot, blocks["b"].Slots));
        Assert.Equal((0, 1), (blocks["c"].Slot, blocks["c"].Slots));
        Assert.Equal((570.0, 660.0), (blocks["b"].StartMinutes, blocks["b"].EndMinutes));
    }

    [Fact]
    public void TimeGrid_AShortEventCountsAsTheMinimumForOverlaps()
    {
        var layout = new TimeGridLayout(Days(10, 1), [Timed("short", At(10, 10), At(10, 10, 5)), Timed("next", At(10, 10, 10), At(10, 10, 40))], 30);
        Assert.All(layout.Blocks, b => Assert.Equal(2, b.Slots));
        // Its own end is kept.
        Assert.Equal(605.0, layout.Blocks.Single(b => b.Occurrence.Event.Title == "short").EndMinutes);
    }

    [Fact]
    public void TimeGrid_AnEventPastMidnightIsAPieceInEachDay()
    {
        var layout = new TimeGridLayout(Days(10, 2), [Timed("late", At(10, 23), At(11, 1))], 20);
        Assert.Equal(new[] { (0, 1380.0, 1440.0), (1, 0.0, 60.0) }, layout.Blocks.Select(b => (b.Column, b.StartMinutes, b.EndMinutes)));
        Assert.Empty(layout.Bars);
    }

    [Fact]
    public void TimeGrid_AllDayEventsAreBarsInLanes()
    {
        var layout = new TimeGridLayout(Days(10, 3),
            [AllDay("trip", 9, 3), AllDay("day", 11, 1), Timed("long", At(12, 8), At(13, 9))], 20);

        var bars = layout.Bars.ToDictionary(b => b.Occurrence.Event.Title);
        // Began the day before the grid, so it runs in from the left edge.
        Assert.Equal((0, 1, 0, true, false), (bars["trip"].First, bars["trip"].Last, bars["trip"].Lane, bars["trip"].ContinuesBefore, bars["trip"].ContinuesAfter));
        Assert.Equal((1, 1, 1), (bars["day"].First, bars["day"].Last, bars["day"].Lane));
        // A timed event of a day or more is a bar too, running on past the grid.
        Assert.Equal((2, 2, true), (bars["long"].First, bars["long"].Last, bars["long"].ContinuesAfter));
        Assert.Equal(2, layout.Lanes);
        Assert.Empty(layout.Blocks);
    }

    [Fact]
    public void Month_SpansTakeLinesAboveThePillsAndOverflowBecomesMore()
    {
        var week = Days(9, 7);
        var occurrences = new List<CalendarOccurrence> { AllDay("trip", 10, 2) };
        for (var i = 0; i < 4; i++) occurrences.Add(Timed($"m{i}", At(10, 9 + i), At(10, 10 + i)));

        var layout = new WeekLayout(week, occurrences, 3);

        var bar = Assert.Single(layout.Bars);
        Assert.Equal((1, 2, 0), (bar.First, bar.Last, bar.Line));
        // Column 1 has the bar and four pills for three lines: one pill fits beside the marker.
        Assert.Equal(new[] { ("m0", 1) }, layout.Pills.Select(p => (p.Occurrence.Event.Title, p.Line)));
        var more = Assert.Single(layout.More);
        Assert.Equal((1, 2, 3), (more.Column, more.Line, more.Count));
    }
}
