using System.Globalization;

namespace Obdevel.Platform.Calendar;

/// <summary>A target calendar with a known account id.</summary>
internal sealed record CalendarTarget
{
    /// <summary>The id of the account that owns the calendar, or the empty guid for the local calendar.</summary>
    public Guid AccountId { get; init; }
    /// <summary>The calendar id on the account, or the local calendar name.</summary>
    public string CalendarId { get; init; } = "";
    /// <summary>The calendar's title.</summary>
    public string Name { get; init; } = "";
    /// <summary>The calendar's colour in "#rrggbb", or <c>null</c> for the account default.</summary>
    public string? ColorHex { get; init; }
    /// <summary>Whether this is the account's primary calendar.</summary>
    public bool IsPrimary { get; init; }
    /// <summary>What sort of calendar this is.</summary>
    public CalendarKind Kind { get; init; }
    /// <summary>The service's title for it, when that differs from the name given locally.</summary>
    public string? SourceTitle { get; init; }

    /// <summary>The calendar's id, unique across accounts.</summary>
    public string Id => Kind == CalendarKind.Local ? "local|" + CalendarId : $"{AccountId}|{CalendarId}";
    /// <summary>Whether the service can send invitations for events in it.</summary>
    public bool CanInvite => Kind == CalendarKind.Google;
    /// <summary>Whether the service puts a video call on the event when asked.</summary>
    public bool CanAddVideoCall => Kind == CalendarKind.Google;
    /// <summary>Whether an event can move between the given calendars.</summary>
    public bool CanMove(CalendarTarget other) => Kind == other.Kind && (Kind == CalendarKind.Local || AccountId == other.AccountId);
}

/// <summary>An event applied to an account's calendar.</summary>
internal sealed record CalendarEntry
{
    /// <summary>The event this copy describes.</summary>
    public required InviteEvent Event { get; init; }
    /// <summary>The message that carried it, or <c>null</c> for an event that came from a calendar.</summary>
    public MessageSummary? Message { get; init; }
    /// <summary>The account that holds this copy of the event.</summary>
    public Guid AccountId { get; init; }
    /// <summary>When the copy arrived.</summary>
    public DateTimeOffset Received { get; init; }

    /// <summary>The remote copy this account has of the event, when this entry came from its linked calendar.</summary>
    public GoogleEventRef? Google { get; init; }
    /// <summary>The row in the shared local calendar this entry came from, when it came from there.</summary>
    public LocalEventRef? Local { get; init; }

    /// <summary>Whether the copy is a reply.</summary>
    public bool IsReply => Event.Kind == "REPLY";
    /// <summary>Whether the event repeats, whether the service or the local calendar says so of it.</summary>
    public bool Repeats => Google?.SeriesId != null || Local?.Repeats == true;

    /// <summary>The uid and, for one occurrence of a recurring event, the occurrence it stands for.</summary>
    public string Id => Event.Uid + "|" + (Event.RecurrenceId?.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) ?? "-1");
}

/// <summary>One occurrence of a <see cref="CalendarEntry"/> that falls within a period asked about.</summary>
internal sealed record CalendarOccurrence(CalendarEntry Entry, DateTimeOffset Start, DateTimeOffset? End)
{
    /// <summary>The event.</summary>
    public InviteEvent Event => Entry.Event;
    /// <summary>The entry and the occurrence's start together, as the row is keyed.</summary>
    public string Id => Entry.Id + "|" + Start.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
    /// <summary>When it starts and ends, as this machine sees the moment, or "All day".</summary>
    public string TimeText
    {
        get
        {
            if (Event.IsAllDay) return "All day";
            // A missing end, or one not after the start, shows the start time alone rather than a
            // range that runs backwards.
            if (End is not { } end || end <= Start) return CalendarTime.Time(Start);
            // The same exclusive-end rule decides whether one date suffices: 09:00 to 00:00 the
            // next day shows only the times, with no month or day.
            return CalendarTime.SameDay(Start, end.AddSeconds(-1))
                ? CalendarTime.Time(Start) + " – " + CalendarTime.Time(end)
                : $"{CalendarTime.Wall(Start).ToString("MMM d", CultureInfo.CurrentCulture)}, {CalendarTime.Time(Start)} – {CalendarTime.Wall(end).ToString("MMM d", CultureInfo.CurrentCulture)}, {CalendarTime.Time(end)}";
        }
    }
    /// <summary>Where it is, as the place was named or as the service named the meeting's place.</summary>
    public string? PlaceText
    {
        get
        {
            var where = Event.Location;
            // A location that is itself a meeting link is shown as the service's name, and falls
            // back to the raw text when the meeting URL names no known service.
            if (where is { Length: > 0 })
                return ICalendar.MeetingLink(new[] { where }) == null
                    ? where
                    : ICalendar.MeetingService(Event.MeetingUrl) ?? where;
            // With no location, only a meeting URL can give a place; with neither there is none.
            return Event.MeetingUrl == null ? null : ICalendar.MeetingService(Event.MeetingUrl);
        }
    }
    /// <summary>The date and time as the detail row names them, with the days long as the event is.</summary>
    public string DetailDateText
    {
        get
        {
            var span = new CalendarSpan(this);
            var culture = CultureInfo.CurrentCulture;
            var date = CalendarTime.Wall(Start).ToString("dddd d MMM yyyy", culture);
            // All-day dates come from the span's day count, so an all-day event spanning midnight
            // in another zone is not stretched by a day here.
            if (Event.IsAllDay)
                return span.IsSeveralDays
                    ? $"{span.First.ToString("d MMM", culture)} – {span.Last.ToString("d MMM yyyy", culture)}" + "  All day"
                    : date + "  All day";
            // As in the time text, a missing or non-positive length gives the start time alone.
            if (End is not { } end || end <= Start)
                return date + "  " + CalendarTime.Time(Start);
            return span.IsSeveralDays
                ? $"{CalendarTime.Wall(Start).ToString("ddd d MMM yyyy", culture)}, {CalendarTime.Time(Start)} – {CalendarTime.Wall(end).ToString("ddd d MMM yyyy", culture)}, {CalendarTime.Time(end)}"
                : $"{date}  {CalendarTime.Time(Start)} – {CalendarTime.Time(end)}";
        }
    }

    /// <summary>The order the agenda lists things in: all-day events first, then the day's moments in order.</summary>
    public static int AgendaOrder(CalendarOccurrence a, CalendarOccurrence b)
    {
        // All-day events sort ahead of timed ones whatever their start, as a comparison delegate
        // this must stay antisymmetric.
        if (a.Event.IsAllDay != b.Event.IsAllDay)
            return a.Event.IsAllDay ? -1 : 1;
        // Occurrences at the same moment are ordered by title in the current culture, so the list
        // is stable between refreshes when titles differ.
        return a.Start == b.Start ? string.Compare(a.Event.Title, b.Event.Title, StringComparison.CurrentCulture) : a.Start.CompareTo(b.Start);
    }
}

/// <summary>The days one <see cref="CalendarOccurrence"/> spans in the machine's time, which for an all-day event
/// are counted from its length in days rather than from the local days its instants fall on.</summary>
internal readonly struct CalendarSpan
{
    /// <summary>The first day.</summary>
    public DateTime First { get; }
    /// <summary>The last day.</summary>
    public DateTime Last { get; }

    /// <summary>The days the occurrence covers.</summary>
    public CalendarSpan(CalendarOccurrence occurrence)
    {
        // The first day is the local day of the start, so it can differ from the day named in the
        // event's own zone.
        First = CalendarTime.Day(occurrence.Start);
        if (occurrence.Event.IsAllDay && occurrence.End is { } all && all > occurrence.Start)
        {
            // The span's length in days is rounded, so a 23- or 25-hour day across a clock change
            // still counts as one; Math.Max keeps a span under half a day from counting as none. A
            // 48-hour span gives 2 days, so Last is First plus one.
            var days = Math.Max(1, (int)Math.Round((all - occurrence.Start).TotalDays));
            Last = First.AddDays(days - 1);
        }
        else if (occurrence.End is { } end && end > occurrence.Start)
        {
            // The end is exclusive, so an event ending exactly at midnight stays on the day it
            // started; one second is taken off before the day is found.
            var last = CalendarTime.Day(end.AddSeconds(-1));
            // Last never falls before First, even when the end's local day would come out earlier.
            Last = last > First ? last : First;
        }
        else
            Last = First;
    }

    /// <summary>Whether the occurrence runs over more than one day.</summary>
    public bool IsSeveralDays => Last > First;

    /// <summary>Whether it is set against any of the given days, which are given in order.</summary>
    public bool Overlaps(IReadOnlyList<DateTime> days)
        => days.Count > 0 && First <= days[^1] && Last >= days[0];
}
