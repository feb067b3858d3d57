/*
 * Holds a dragged occurrence's start, end and all-day flag, and writes such a span back onto an
 * occurrence. Of supplies an end when one is missing or not after the start.
 */
using Obdevel.Platform.Calendar;

namespace Obdevel.Calendar;

readonly record struct DragResult(DateTimeOffset Start, DateTimeOffset End, bool IsAllDay)
{
    public static DragResult Of(CalendarOccurrence occurrence)
    {
        var allDay = occurrence.Event.IsAllDay; DateTimeOffset end;
        // An end equal to the start counts as missing, so a 9:00–9:00 timed event becomes
        // 9:00–10:00, and an all-day one gets a one-day span.
        if (occurrence.End is { } e && e > occurrence.Start) end = e;
        else if (allDay) end = CalendarTime.AddDays(occurrence.Start, 1);
        else end = occurrence.Start.AddHours(1);
        return new(occurrence.Start, end, allDay);
    }

    /// <summary>The occurrence moved to this time.</summary>
    public CalendarOccurrence Applied(CalendarOccurrence occurrence) =>
        new(occurrence.Entry with { Event = occurrence.Event with { Start = Start, End = End, IsAllDay = IsAllDay } }, Start, End);
}
