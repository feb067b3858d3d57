namespace Obdevel.Platform;

/// <summary>
/// One meeting, which a recurring one can hold as many times as anyone wanted.
/// </summary>
/// <param name="Uid">Identifies the occurrences together with <see cref="RecurrenceId"/>, which is how a changed occurrence -- one which has
/// been moved or cancelled on its own, while the rest keep the time they had -- is recognised against the rule that produced it.</param>
/// <param name="Start">First or only occurrence.</param>
/// <param name="RecurrenceId">Set where this line describes one occurrence of a rule rather than the invite itself.</param>
internal sealed record Invite(
    string Uid,
    string Title,
    DateTimeOffset Start,
    DateTimeOffset? End,
    bool IsAllDay,
    string? MeetingUrl,
    bool IsCancelled,
    string? MyStatus,
    string? Frequency = null,
    int Interval = 1,
    List<string>? Days = null,
    DateTimeOffset? Until = null,
    List<DateTimeOffset>? Exceptions = null,
    DateTimeOffset? RecurrenceId = null);

/// <summary>
/// One meeting as it appears on the calendar: an occurrence of one that is repeated, or the meeting itself where it is not.
/// </summary>
internal sealed record Occurrence(Invite Invite, DateTimeOffset Start, DateTimeOffset End);
