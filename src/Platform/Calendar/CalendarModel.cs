using System;
using System.Collections.Generic;

namespace Obdevel.Platform.Calendar;

/// <summary>An event not yet saved: its entry and the draft it was made from.</summary>
internal sealed record PendingCalendarEvent(CalendarEntry Entry, CalendarDraft Draft)
{
    /// <summary>
    /// The occurrence spans the entry event's own start and end.
    /// </summary>
    public CalendarOccurrence Occurrence => new(Entry, Entry.Event.Start, Entry.Event.End);
}

/// <summary>One undoable save: the entries written before and after it, with the steps
/// that return each side to the store. <c>Failed</c> means the save wrote nothing.</summary>
internal sealed class CalendarChange
{
    public required string Name { get; init; }
    public System.Guid AccountId { get; init; }
    public string HiddenInvite { get; init; }
    public HashSet<string> LocalUids { get; init; }
    /// <summary>
    /// Before and After are settable lists that start empty, so an entry missing from one side has
    /// nothing to restore on that side.
    /// </summary>
    public List<CalendarEntry> Before { get; set; } = [];
    public List<CalendarEntry> After { get; set; } = [];
    public bool Failed { get; set; }
    /// <summary>
    /// Undo and Redo hold the steps that return each side to Google; LocalBefore and LocalAfter
    /// hold the local store's events for each side.
    /// </summary>
    public List<GoogleCalendar.Step> Undo { get; set; } = [];
    public List<GoogleCalendar.Step> Redo { get; set; } = [];
    public List<LocalCalendar.StoredEvent> LocalBefore { get; init; } = [];
    public List<LocalCalendar.StoredEvent> LocalAfter { get; init; } = [];
}

/// <summary>One sidebar-selectable calendar. <c>AccountId</c> is the owning account;
/// <see cref="Color"/> is the calendar's hex colour, or null when none is known.</summary>
internal sealed record CalendarSource(string Id, System.Guid AccountId, string Name, string Color = null);

/// <summary>A sidebar group of calendars with its title and, when it has one, its account.</summary>
internal sealed record CalendarSidebarGroup(string Id, string Title,
    System.Guid? AccountId, List<CalendarSource> Calendars);
