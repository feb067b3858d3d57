using System;
using System.Collections.Generic;
using System.Linq;

namespace Obdevel.Platform.Calendar;

/// <summary>One editable event as the event dialog holds it: <c>Target</c> identifies the
/// calendar it lands in.</summary>
internal sealed record CalendarDraft
{
    /// <summary>
    /// Title, location and notes start empty rather than null, so the length checks and comparisons
    /// below never meet a null string.
    /// </summary>
    public string Title { get; init; } = "";
    public string Location { get; init; } = "";
    public string Notes { get; init; } = "";
    public DateTimeOffset Start { get; init; }
    public DateTimeOffset End { get; init; }
    public bool IsAllDay { get; init; }
    /// <summary>
    /// Only the target's Id takes part in the comparison, so a target with a changed name or colour
    /// still counts as the same calendar.
    /// </summary>
    public required CalendarTarget Target { get; init; }
    public IReadOnlyList<string> Invitees { get; init; } = [];
    public bool AddsVideoCall { get; init; }
    /// <summary>The repeat rule, or <c>null</c> for a single event.</summary>
    public RecurrenceRule Rule { get; init; }
    /// <summary>Anything worth a real event over a bare block.</summary>
    public bool HasDetails => Title.Trim().Length > 0 || Location.Length > 0 || Notes.Length > 0
        || Invitees.Count > 0 || AddsVideoCall;

    /// <summary>
    /// Field-by-field comparison for change detection; record equality would compare the invitee
    /// list by reference and the rule by instance. Invitees must match in the same order, and two
    /// null rules count as equal.
    /// </summary>
    public bool Same(CalendarDraft other) =>
        Title == other.Title && Location == other.Location && Notes == other.Notes
        && Start == other.Start && End == other.End && IsAllDay == other.IsAllDay
        && Target.Id == other.Target.Id && Invitees.SequenceEqual(other.Invitees)
        && AddsVideoCall == other.AddsVideoCall
        // Rules are compared by their text.
        && (Rule?.Text()) == (other.Rule?.Text());
}
