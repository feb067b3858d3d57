/*
 * Keeps a local calendar in one JSON file and turns its rows into calendar entries. Load fills the
 * shared store once at construction, and Reload can fill it again. Every change goes through Save,
 * which writes the whole store and raises Changed. A repeating event is one definition row, whose
 * RecurrenceId is null, plus any number of changed-occurrence rows that share its Uid and carry a
 * RecurrenceId. Edit and Delete choose which of these rows to rewrite, split or remove from the
 * scope the caller asks for.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Obdevel.Platform.Calendar;
internal sealed class LocalCalendar
{
    public const string SourceTitle = "On this PC";
    public static LocalCalendar Shared { get; } = new();
    /// <summary>
    /// Every entry built by Entry carries this one account id, derived from a fixed name.
    /// </summary>
    public static readonly Guid AccountId = CalendarIds.NameBased("obdevel.apple-calendar-source|local");
    public sealed class StoredEvent
    {
        public string Uid { get; set; } = "";
        public string CalendarId { get; set; } = "";
        public string Title { get; set; } = "";
        public string? Location { get; set; }
        public string? Notes { get; set; }
        public string? Url { get; set; }
        public DateTimeOffset Start { get; set; }
        public DateTimeOffset End { get; set; }
        public bool IsAllDay { get; set; }
        public string? TimeZone { get; set; }
        public string? Recurrence { get; set; }
        public List<DateTimeOffset> ExceptionDates { get; set; } = new();
        public DateTimeOffset? RecurrenceId { get; set; }
        public DateTimeOffset LastModified { get; set; }
        /// <summary>
        /// MemberwiseClone alone would share the ExceptionDates list, so the list is copied as
        /// well; edits to a copy's exceptions then leave the original untouched.
        /// </summary>
        public StoredEvent Copy()
        {
            var copy = (StoredEvent)MemberwiseClone();
            copy.ExceptionDates = ExceptionDates.ToList();
            return copy;
        }
        /// <summary>
        /// Falls back to the machine's local zone when TimeZone is null or CalendarTime.Zone gives
        /// no zone for it.
        /// </summary>
        public TimeZoneInfo Zone => CalendarTime.Zone(TimeZone) ?? TimeZoneInfo.Local;
        /// <summary>
        /// Date values inside the rule text are read in one of three ways. A value ending in Z is
        /// UTC. An 8-character date-only value becomes the last second of that day in the event's
        /// zone. Anything else is a wall time in that zone. A value that fits neither format yields
        /// null.
        /// </summary>
        public RecurrenceRule? Rule => Recurrence is null ? null : RecurrenceRule.Parse(Recurrence, value =>
        {
            if (!DateTime.TryParseExact(value.TrimEnd('Z', 'z'), ["yyyyMMdd'T'HHmmss", "yyyyMMdd"],
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var wall)) return null;
            return value.EndsWith('Z') ? new DateTimeOffset(wall, TimeSpan.Zero)
                : CalendarTime.At(value.Length == 8 ? wall.AddDays(1).AddSeconds(-1) : wall, Zone);
        });
    }
    /// <summary>
    /// This is the shape written to and read from the JSON file.
    /// </summary>
    private sealed class Stored
    {
        public List<LocalCalendarInfo> Calendars { get; set; } = new();
        public string? DefaultCalendarId { get; set; }
        public List<StoredEvent> Events { get; set; } = new();
    }
    public event EventHandler? Changed;
    private readonly string file = Path.Combine(AppSettings.Folder, "Calendar", "events.json");
    private Stored stored = new();
    /// <summary>
    /// Set when the file existed but could not be read, so the next Save keeps a backup copy of it
    /// first.
    /// </summary>
    private bool unreadable;
    private LocalCalendar() => Load();
    public IReadOnlyList<LocalCalendarInfo> Calendars => stored.Calendars;
    /// <summary>
    /// Falls back to the first calendar when no default is stored or the stored id is no longer
    /// listed. Load always leaves at least one calendar, so index 0 is present.
    /// </summary>
    public string DefaultCalendarId =>
        stored.DefaultCalendarId is { } id && stored.Calendars.Any(c => c.Id == id) ? id : stored.Calendars[0].Id;
    /// <summary>
    /// Unknown or null ids resolve to the first calendar instead of failing.
    /// </summary>
    public LocalCalendarInfo Calendar(string? id) => stored.Calendars.FirstOrDefault(c => c.Id == id) ?? stored.Calendars[0];
    internal void Reload()
    {
        // The fields are reset before Load, so nothing from the old store or its unreadable flag
        // survives a reload.
        stored = new(); unreadable = false; Load(); Changed?.Invoke(this, EventArgs.Empty);
    }
    private void Load()
    {
        try
        {
            // A missing or unreadable file is left as an empty store. The default calendar is then
            // added below, so a damaged file starts a fresh calendar. The damaged file is copied
            // aside before the next save replaces it.
            if (File.Exists(file) &&
                JsonSerializer.Deserialize<Stored>(File.ReadAllText(file), Json) is { } loaded)
                stored = loaded;
        }
        catch (Exception)
        {
            unreadable = true;
        }
        // An empty store, whether new, missing or damaged, gets one default calendar.
        // DefaultCalendarId and Calendar depend on this.
        if (stored.Calendars.Count == 0)
            stored.Calendars.Add(new() { Id = Guid.NewGuid().ToString("N"), Title = "Calendar", Color = "#63da38" });
    }
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The copy is made before the temporary file replaces the damaged one. The timestamp
            // keeps backups from different saves apart.
            if (unreadable && File.Exists(file))
                File.Copy(file, file + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak", false);
            unreadable = false;
            // Writing to a temporary file and then moving it over the real one means the real file
            // is replaced only after the full text has been written.
            var temporary = file + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(stored, Json));
            File.Move(temporary, file, true);
        }
        catch (Exception) { }
        // Listeners are notified even when writing failed, so the shown state follows the
        // in-memory store.
        Changed?.Invoke(this, EventArgs.Empty);
    }
    public List<CalendarEntry> Entries() => stored.Events.Select(Entry).ToList();
    /// <summary>
    /// Builds a read-only view of one row. An empty title is shown as "No Title" and empty location
    /// or notes become null. The meeting link is searched in the URL, location and notes, skipping
    /// nulls. Repeats is true for a series definition and for a changed occurrence of one.
    /// </summary>
    public CalendarEntry Entry(StoredEvent row)
    {
        var calendar = Calendar(row.CalendarId);
        var rule = row.Rule;
        var invite = new InviteEvent
        {
            Uid = row.Uid, Title = row.Title.Length == 0 ? "No Title" : row.Title, Start = row.Start, End = row.End,
            IsAllDay = row.IsAllDay, Location = string.IsNullOrEmpty(row.Location) ? null : row.Location,
            Notes = string.IsNullOrEmpty(row.Notes) ? null : row.Notes, Method = "PUBLISH", Rule = rule, RuleText = row.Recurrence,
            Exceptions = row.ExceptionDates, RecurrenceId = row.RecurrenceId, TimeZone = row.Zone,
            MeetingUrl = ICalendar.MeetingLink(new[] { row.Url, row.Location, row.Notes }.Where(t => t != null).Select(t => t!))
        };
        return new()
        {
            Event = invite,
            AccountId = AccountId,
            Received = row.LastModified,
            Local = new LocalEventRef { CalendarId = calendar.Id, Uid = row.Uid, Calendar = calendar,
                Repeats = rule is not null || row.RecurrenceId is not null }
        };
    }
    /// <summary>
    /// Returns deep copies of every row, definition or occurrence, whose Uid is listed, so later
    /// edits cannot alter the snapshot.
    /// </summary>
    public List<StoredEvent> Snapshot(IEnumerable<string> uids)
    {
        var chosen = uids.ToHashSet();
        return stored.Events.Where(e => chosen.Contains(e.Uid)).Select(e => e.Copy()).ToList();
    }
    /// <summary>
    /// Removes every row with the listed uids and adds copies of the given rows. Given the same
    /// uids, this puts back what Snapshot captured.
    /// </summary>
    public void Restore(IEnumerable<string> uids, IEnumerable<StoredEvent> rows)
    {
        var drop = uids.ToHashSet();
        stored.Events.RemoveAll(e => drop.Contains(e.Uid));
        stored.Events.AddRange(rows.Select(r => r.Copy()));
        Save();
    }
    public string Create(CalendarDraft draft)
    {
        // An all-day start is moved to the start of its day. The end is clamped to be no earlier
        // than the start, so an end before the start gives a zero-length event.
        var start = draft.IsAllDay ? CalendarTime.StartOfDay(draft.Start, null) : draft.Start;
        var row = new StoredEvent
        {
            Uid = Guid.NewGuid().ToString().ToUpperInvariant() + "@obdevel.email",
            CalendarId = Calendar(draft.Target.CalendarId).Id,
            Title = draft.Title.Trim().Length == 0 ? "New Event" : draft.Title,
            Location = draft.Location.Length == 0 ? null : draft.Location,
            Notes = draft.Notes.Length == 0 ? null : draft.Notes,
            Start = CalendarTime.Trimmed(start),
            End = CalendarTime.Trimmed(draft.End > start ? draft.End : start),
            IsAllDay = draft.IsAllDay,
            Recurrence = draft.Rule?.Text(),
            LastModified = DateTimeOffset.Now
        };
        stored.Events.Add(row);
        Save();
        return row.Uid;
    }
    /// <summary>
    /// A null member means leave unchanged. For Location, Notes and Recurrence, an empty string
    /// clears the value.
    /// </summary>
    public sealed record Fields
    {
        public string? Title { get; init; }
        public string? Location { get; init; }
        public string? Notes { get; init; }
        public GoogleRecurrence.Times? Times { get; init; }
        public string? CalendarId { get; init; }
        public string? Recurrence { get; init; }
        public bool IsEmpty => Title is null && Location is null && Notes is null && Times is null && CalendarId is null && Recurrence is null;
    }
    /// <summary>
    /// Returns every Uid whose rows changed. That is the event's own Uid, plus the new series Uid
    /// when a FutureEvents edit splits the series.
    /// </summary>
    public HashSet<string> Edit(CalendarEntry entry, DateTimeOffset occurrence, Fields fields, RecurrenceScope scope)
    {
        var uid = entry.Event.Uid;
        var touched = new HashSet<string> { uid };
        var definition = stored.Events.FirstOrDefault(e => e.Uid == uid && e.RecurrenceId is null);
        // When the entry is a changed occurrence, its row is found by RecurrenceId within one
        // second; otherwise the definition row is used.
        var row = entry.Event.RecurrenceId is { } named
            ? stored.Events.FirstOrDefault(e => e.Uid == uid
                && e.RecurrenceId is { } recurrenceId && Math.Abs((recurrenceId - named).TotalSeconds) < 1)
            : definition;
        // An unknown event changes nothing and is not saved.
        if (row is null) return touched;
        DateTimeOffset now = DateTimeOffset.Now;
        if (definition is not { Recurrence: not null })
        {
            // Scope never applies to a single event.
            Apply(fields, row, row.Start, occurrence, true);
            row.LastModified = now;
            Save();
            return touched;
        }
        // Changing the repeat rule or the calendar applies to the whole series.
        if (fields.Recurrence is not null || fields.CalendarId is not null) scope = RecurrenceScope.AllEvents;
        var date = entry.Event.RecurrenceId ?? occurrence;
        // A "future" edit from the first occurrence or earlier covers the whole series, so it is
        // handled as AllEvents.
        if (scope == RecurrenceScope.FutureEvents && date <= definition.Start) scope = RecurrenceScope.AllEvents;
        switch (scope)
        {
            case RecurrenceScope.ThisEvent:
                // Editing one plain occurrence first makes it a standalone row: a copy with no
                // rule or exceptions, keyed by its date. It keeps the series length, so a
                // 90-minute event picked at 14:00 becomes a 14:00–15:30 row before the fields are
                // applied.
                if (row == definition)
                {
                    row = definition.Copy();
                    row.Recurrence = null;
                    row.ExceptionDates = [];
                    row.RecurrenceId = date;
                    var length = definition.End - definition.Start;
                    row.Start = occurrence;
                    row.End = occurrence + length;
                    stored.Events.Add(row);
                }
                Apply(fields, row, row.Start, occurrence, true);
                row.LastModified = now;
                break;

            case RecurrenceScope.AllEvents:
            {
                // The new times are worked out relative to the series start, and shift counts the
                // days the picked occurrence moves. Shift is used below to move the rule's
                // weekdays.
                var times = fields.Times is null ? null : GoogleRecurrence.Shifted(definition.Start, date, fields.Times);
                var shift = fields.Times is null ? 0 : GoogleRecurrence.Days(date, fields.Times.Start,
                    fields.Times.IsAllDay ? TimeZoneInfo.Local : fields.Times.Zone);
                var oldStart = definition.Start;
                Apply(fields with { Times = times }, definition, definition.Start, definition.Start, true);

                // Move each exception and changed occurrence along with the series, keeping its distance in days from the start.
                // The shift is measured in calendar days, so a move across the clocks’ change still lands on the same date.
                if (times is not null && definition.Start != oldStart)
                {
                    var zone = definition.Zone;
                    var oldDay = CalendarTime.Wall(oldStart, zone).Date;
                    var newWall = CalendarTime.Wall(definition.Start, zone);
                    // For example, moving a Monday 10:00 series to Wednesday 09:00 sends an
                    // exception two weeks after the old start to the Wednesday two weeks after the
                    // new start, at 09:00.
                    var map = new Func<DateTimeOffset, DateTimeOffset>(named =>
                        CalendarTime.At(newWall.Date.AddDays((CalendarTime.Wall(named, zone).Date - oldDay).Days)
                            + newWall.TimeOfDay, zone));
                    definition.ExceptionDates = definition.ExceptionDates.Select(map).ToList();
                    foreach (var occurrenceRow in stored.Events.Where(e => e.Uid == uid && e.RecurrenceId is not null))
                        occurrenceRow.RecurrenceId = map(occurrenceRow.RecurrenceId!.Value);
                }
                // Weekdays in the rule move only when the caller did not supply a new rule of its
                // own.
                if (shift != 0 && fields.Recurrence is null && definition.Recurrence is not null)
                    definition.Recurrence = GoogleRecurrence.ShiftingWeekdays(["RRULE:" + definition.Recurrence], shift)[0]["RRULE:".Length..];
                definition.LastModified = now;
                foreach (var occurrenceRow in stored.Events.Where(e => e.Uid == uid && e.RecurrenceId is not null))
                {
                    // Changed occurrences take the text and calendar changes but keep their own
                    // times, since setsTimes is false and Times is cleared.
                    Apply(fields with { Times = null, Recurrence = null }, occurrenceRow, occurrenceRow.Start, occurrenceRow.Start, false);
                    occurrenceRow.LastModified = now;
                }
                // A new repeat rule replaces the series, so its exceptions and changed occurrences are dropped.
                if (fields.Recurrence is not null)
                {
                    stored.Events.RemoveAll(e => e.Uid == uid && e.RecurrenceId is not null);
                    definition.ExceptionDates.Clear();
                }
                break;
            }

            case RecurrenceScope.FutureEvents:
            {
                var lines = new[] { "RRULE:" + definition.Recurrence };
                // When the rule reports a count, kept is the number of occurrences from the series
                // start to the split date, counted with exceptions removed. Continuing uses it to
                // form the new series' rule; otherwise kept is 0.
                var kept = GoogleRecurrence.Count(lines) is null ? 0
                    : (Entry(definition).Event with { Exceptions = [] }).Occurrences(definition.Start, date).Count;
                var apart = Guid.NewGuid().ToString().ToUpperInvariant() + "@obdevel.email";
                touched.Add(apart);
                var remainder = GoogleRecurrence.Continuing(lines, kept)[0]["RRULE:".Length..];
                var relocated = definition.Copy();
                relocated.Uid = apart;
                var length = definition.End - definition.Start;
                // Without new times, the new series starts at the split date with the original
                // length and all-day setting.
                var times = fields.Times ?? new GoogleRecurrence.Times(date, date + length, definition.IsAllDay, definition.Zone);
                if (fields.Times is not null)
                {
                    // The weekday shift is measured from the picked occurrence to the new start.
                    var shift = GoogleRecurrence.Days(occurrence, times.Start, times.IsAllDay ? TimeZoneInfo.Local : times.Zone);
                    if (shift != 0) remainder = GoogleRecurrence.ShiftingWeekdays(["RRULE:" + remainder], shift)[0]["RRULE:".Length..];
                }
                relocated.Recurrence = remainder;
                // Exceptions are split at the date: those on or after it go to the new series, and
                // earlier ones stay with the old one.
                relocated.ExceptionDates = definition.ExceptionDates.Where(d => d >= date).ToList();
                Apply(fields with { Times = times }, relocated, relocated.Start, relocated.Start, true);
                relocated.LastModified = now;
                stored.Events.Add(relocated);
                definition.Recurrence = GoogleRecurrence.Ending(lines, date, definition.IsAllDay)[0]["RRULE:".Length..];
                definition.ExceptionDates = definition.ExceptionDates.Where(d => d < date).ToList();
                definition.LastModified = now;
                // Changed occurrences from the split date on are moved to the new Uid and get the
                // same text changes, keeping their own times.
                foreach (var occurrenceRow in stored.Events.Where(e => e.Uid == uid && e.RecurrenceId is { } id && id >= date).ToList())
                {
                    occurrenceRow.Uid = apart;
                    Apply(fields with { Times = null, Recurrence = null }, occurrenceRow, occurrenceRow.Start, occurrenceRow.Start, false);
                    occurrenceRow.LastModified = now;
                }
                break;
            }
        }
        Save();
        return touched;
    }
    /// <summary>
    /// rowStart and occurrence are passed by every caller; only fields, row and setsTimes decide
    /// what changes.
    /// </summary>
    private static void Apply(Fields fields, StoredEvent row, DateTimeOffset rowStart, DateTimeOffset occurrence, bool setsTimes)
    {
        // A blank title becomes "No Title", while empty location, notes or rule clear the value.
        if (fields.Title is not null) row.Title = fields.Title.Trim().Length == 0 ? "No Title" : fields.Title;
        if (fields.Location is not null) row.Location = fields.Location.Length == 0 ? null : fields.Location;
        if (fields.Notes is not null) row.Notes = fields.Notes.Length == 0 ? null : fields.Notes;
        if (fields.CalendarId is not null) row.CalendarId = fields.CalendarId;
        if (fields.Recurrence is not null) row.Recurrence = fields.Recurrence.Length == 0 ? null : fields.Recurrence;
        if (setsTimes && fields.Times is { } times)
        {
            var start = times.IsAllDay ? CalendarTime.StartOfDay(times.Start, null) : times.Start;
            row.Start = CalendarTime.Trimmed(start);
            row.End = CalendarTime.Trimmed(times.End > start ? times.End : start);
            // The zone is cleared only when an all-day event becomes a timed one; the all-day flag
            // is set from the new times in every case.
            if (!times.IsAllDay && row.IsAllDay) row.TimeZone = null; row.IsAllDay = times.IsAllDay;
        }
    }
    public HashSet<string> Delete(CalendarEntry entry, DateTimeOffset occurrence, RecurrenceScope scope)
    {
        var uid = entry.Event.Uid;
        var definition = stored.Events.FirstOrDefault(e => e.Uid == uid && e.RecurrenceId is null);
        var date = entry.Event.RecurrenceId ?? occurrence;
        // Single events, whole-series deletes and "future" deletes from the first occurrence on
        // all remove rows outright.
        if (definition is null || definition.Recurrence is null || scope == RecurrenceScope.AllEvents
            || scope == RecurrenceScope.FutureEvents && date <= definition.Start)
        {
            // A leftover occurrence row whose definition has no rule is removed by itself for
            // ThisEvent; in every other case all rows with the Uid go.
            if (definition is { Recurrence: null } && entry.Event.RecurrenceId is not null && scope == RecurrenceScope.ThisEvent)
                stored.Events.RemoveAll(e => e.Uid == uid && e is { RecurrenceId: { } id } && Math.Abs((id - date).TotalSeconds) < 1);
            else stored.Events.RemoveAll(e => e.Uid == uid);
        }
        else if (scope == RecurrenceScope.ThisEvent)
        {
            // Deleting one occurrence of a series drops any changed row for it and records its
            // date as an exception.
            stored.Events.RemoveAll(e => e.Uid == uid && e.RecurrenceId is { } id && Math.Abs((id - date).TotalSeconds) < 1);
            definition.ExceptionDates.Add(date);
            definition.LastModified = DateTimeOffset.Now;
        }
        else
        {
            // End the series at the occurrence itself, so that occurrence is dropped too.
            definition.Recurrence = GoogleRecurrence.Ending(["RRULE:" + definition.Recurrence], date, definition.IsAllDay)[0]["RRULE:".Length..];
            // Exceptions and changed occurrences from the cut date on are dropped with the ended
            // part of the series.
            definition.ExceptionDates = definition.ExceptionDates.Where(d => d < date).ToList();
            definition.LastModified = DateTimeOffset.Now;
            stored.Events.RemoveAll(e => e.Uid == uid && e.RecurrenceId is { } id && id >= date);
        }
        Save();
        return [uid];
    }
    /// <summary>
    /// An invite whose Uid is already stored is refused and nothing is saved. Otherwise it goes
    /// into the default calendar.
    /// </summary>
    public bool Import(InviteEvent invite)
    {
        if (stored.Events.Any(e => e.Uid == invite.Uid)) return false;
        stored.Events.Add(new StoredEvent
        {
            Uid = invite.Uid,
            CalendarId = DefaultCalendarId,
            Title = invite.Title,
            Location = invite.Location,
            Notes = invite.Notes,
            Url = invite.MeetingUrl,
            Start = invite.Start,
            End = invite.End ?? (invite.IsAllDay ? CalendarTime.AddDays(invite.Start, 1, null) : invite.Start.AddHours(1)),
            IsAllDay = invite.IsAllDay,
            TimeZone = invite.IsAllDay ? null : CalendarTime.IanaId(invite.TimeZone),
            Recurrence = invite.Rule?.Text(),
            ExceptionDates = invite.Exceptions.ToList(),
            LastModified = DateTimeOffset.Now
        });
        Save();
        return true;
    }
}
