using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obdevel.Platform.Calendar;

/// <summary>Reads and writes the user's Google Calendar through the REST API: the calendar list, the
/// meetings on it, invitation answers, and event creation, edits, moves and deletions with undo/redo
/// steps for each change.</summary>
internal static class GoogleCalendar
{
    private const string Base = "https://www.googleapis.com/calendar/v3";

    /// <summary>Hands the calendar a current OAuth2 access token for an account. By default it reads the
    /// account's stored secret and returns it only when it is a token; null when the account doesn't sign
    /// in with its provider, screenshot mode is on, or nothing is stored.</summary>
    public static Func<MailAccount, Task<string?>>? TokenProvider { get; set; } = async account =>
    {
        // The keychain is checked first so that no secret fetch is attempted for an account that
        // has nothing stored.
        if (account.SignsInWithProvider is not true || ScreenshotMode.IsOn
            || Keychain.Get(AccountStore.SecretAccount(account)) is null) return null;
        var secret = await MailAuth.Secret(account);
        return secret != null && MailAuth.IsToken(secret, out var token) ? token : null;
    };

    /// <summary>
    /// One client is shared across all calls. Each request, paging calls included, may take up to
    /// 60 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>Whether the calendar can be read for the account at all — Google only, and only once the
    /// account signs in with its provider.</summary>
    public static bool Reads(MailAccount account) => TokenProvider is not null
        && account.Provider == MailProvider.Google
        && account.SignsInWithProvider == true;

    /// <summary>A calendar the account shows: its id, its display info and its own time zone.</summary>
    public sealed record Source(string Id, GoogleCalendarInfo Info, TimeZoneInfo TimeZone);

    /// <summary>A rejected Calendar API request. <see cref="IsNotAllowed"/> marks one where the grant, not
    /// the server, is what has to change.</summary>
    public sealed class Failure(bool isNotAllowed, int status, string? reason) : Exception
    {
        public bool IsNotAllowed { get; } = isNotAllowed;
        public int Status { get; } = status;
        public string? Reason { get; } = reason;

        public static Failure NotAllowed(int status = 0) => new(true, status, null);

        public static Failure Failed(int status, string? reason = null) => new(false, status, reason);
    }

    /// <summary>The result of one read: the calendars, the meetings read from them, and the calendars that
    /// couldn't be read, by id.</summary>
    public sealed record Read(List<Source> Calendars, List<Event> Events, Dictionary<string, Failure> Skipped);

    /// <summary>The account's whole Google Calendar read in one pass: every calendar it shows, each with the
    /// meetings between <paramref name="from"/> and <paramref name="to"/>. A calendar whose events fail to
    /// read is recorded as skipped rather than failing the read; a failure to list the calendars, or one
    /// that is not allowed, is thrown.</summary>
    public static Task<Read> ReadAll(string token, DateTimeOffset from, DateTimeOffset to, string me)
        => Task.Run(async () =>
        {
            var found = new List<Event>();
            var skipped = new Dictionary<string, Failure>();

            var calendars = await Calendars(token);
            foreach (var calendar in calendars)
            {
                // A not-allowed failure is not caught here, so it ends the whole read: every
                // calendar would fail the same way.
                try { found.AddRange(await Events(calendar, token, from, to, me)); }
                catch (Failure failure) when (!failure.IsNotAllowed) { skipped[calendar.Id] = failure; }
                catch (JsonException) { skipped[calendar.Id] = Failure.Failed(0, "Google sent events that couldn’t be read"); }
            }
            return new Read(calendars, found, skipped);
        });

    /// <summary>The account's calendar list, page by page: every calendar that is selected or primary and
    /// neither hidden nor deleted, the primary one first.</summary>
    private static async Task<List<Source>> Calendars(string token)
    {
        var sources = new List<(Source Source, bool IsPrimary)>();
        string? pageToken = null;
        do
        {
            var suffix = pageToken is null ? "" : "&pageToken=" + Uri.EscapeDataString(pageToken);
            var root = JsonNode.Parse(await Send(new HttpRequestMessage(HttpMethod.Get,
                $"{Base}/users/me/calendarList?maxResults=250{suffix}"), token)) as JsonObject;
            foreach (var node in root?["items"] as JsonArray ?? [])
            {
                if (node is not JsonObject item) continue;
                var isPrimary = Bool(item["primary"]);
                // The primary calendar is kept even when it isn't selected.
                if ((!Bool(item["selected"]) && !isPrimary) || Bool(item["hidden"])
                    || Bool(item["deleted"])) continue;
                if (Text(item["id"]) is not { } id) continue;
                var info = new GoogleCalendarInfo(
                    new[] { Text(item["summaryOverride"]), Text(item["summary"]) }
                        .FirstOrDefault(n => !string.IsNullOrEmpty(n)) ?? id,
                    Text(item["backgroundColor"]), isPrimary, Text(item["accessRole"]));
                sources.Add((new Source(id, info,
                    CalendarTime.Zone(Text(item["timeZone"])) ?? TimeZoneInfo.Local), isPrimary));
            }
            pageToken = Text(root?["nextPageToken"]);
        } while (pageToken is not null);

        // OrderBy is stable, so calendars after the primary keep the order Google listed them in.
        return sources.OrderBy(e => e.IsPrimary ? 0 : 1).Select(e => e.Source).ToList();
    }

    /// <summary>One calendar's events in the window, page by page, with recurring events expanded into
    /// their single occurrences.</summary>
    private static async Task<List<Event>> Events(Source calendar, string token, DateTimeOffset from, DateTimeOffset to, string me)
    {
        List<Event> found = [];
        string? pageToken = null;
        do
        {
            // orderBy=startTime is only accepted together with singleEvents=true, which also
            // expands series into occurrences.
            var query = $"singleEvents=true&orderBy=startTime&timeMin={Uri.EscapeDataString(Rfc3339(from))}&timeMax={Uri.EscapeDataString(Rfc3339(to))}&maxResults=2500";
            if (pageToken != null) query += "&pageToken=" + Uri.EscapeDataString(pageToken);
            var root = JsonNode.Parse(await Send(new HttpRequestMessage(HttpMethod.Get,
                $"{Base}/calendars/{Escaped(calendar.Id)}/events?{query}"), token)) as JsonObject;
            foreach (var node in root?["items"] as JsonArray ?? [])
                if (node is JsonObject item && Occurrence(item, calendar.Id, calendar.Info, calendar.TimeZone, me) is { } occurrence)
                    found.Add(occurrence);
            pageToken = Text(root?["nextPageToken"]);
        } while (pageToken != null);
        return found;
    }

    /// <summary>Decodes one API event together with where it lives; null for an event without an id or one
    /// <see cref="Invite"/> leaves out.</summary>
    private static Event? Occurrence(JsonObject item, string calendarId, GoogleCalendarInfo info, TimeZoneInfo zone, string me)
    {
        if (Text(item["id"]) is not { } eventId || Invite(item, zone, me) is not { } invite) return null;
        var reference = new GoogleEventRef
        {
            CalendarId = calendarId, EventId = eventId, Link = Text(item["htmlLink"]),
            Calendar = info, SeriesId = Text(item["recurringEventId"]),
            IsOrganizer = IsOwn(item, calendarId),
        };
        // An event without a readable update time gets the minimum date, so it sorts as the
        // oldest.
        return new Event(invite, reference, Text(item["updated"]) is { } updated && Date(updated) is { } date
            ? date : DateTimeOffset.MinValue);
    }

    /// <summary>Whether the item is the signed-in user's own: it names no organizer, the organizer is
    /// flagged <c>self</c> or is the calendar itself, or the user created it without being one of its
    /// attendees.</summary>
    public static bool IsOwn(JsonObject item, string calendarId)
    {
        if (item["organizer"] is not JsonObject organizer) return true;
        if (Bool(organizer["self"])) return true;
        if (Text(organizer["email"]) is { } email
            && string.Equals(email, calendarId, StringComparison.OrdinalIgnoreCase)) return true;
        var invited = item["attendees"] is JsonArray attendees
            && attendees.OfType<JsonObject>().Any(p => Bool(p["self"]));
        // A self-created event counts as the user's only when the user is not also among its
        // attendees.
        return item["creator"] is JsonObject creator && Bool(creator["self"]) && !invited;
    }

    /// <summary>Maps a Calendar API event onto an invite. Cancelled events, working-location entries and
    /// events without a readable start are left out.</summary>
    private static InviteEvent? Invite(JsonObject item, TimeZoneInfo zone, string me)
    {
        if (Text(item["status"]) == "cancelled" || Text(item["eventType"]) == "workingLocation"
            || Time(item["start"]) is not { } start) return null;

        var attendees = (item["attendees"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        var list = attendees.Where(p => Text(p["email"]) != null)
            .Select(p => new Attendee(
                Bool(p["self"]) ? me : Text(p["email"])!, Text(p["displayName"]),
                Partstat(Text(p["responseStatus"]))))
            .ToList();
        var organizer = item["organizer"] as JsonObject;
        // A request is an event the user is a guest of but doesn't organize.
        var asRequest = attendees.Any(p => Bool(p["self"])) && !(organizer != null && Bool(organizer["self"]));

        // A Hangout's own link, or else the video entry point of the event's conference.
        var meetingUrl = Text(item["hangoutLink"]);
        if (meetingUrl == null && item["conferenceData"] is JsonObject conference
            && conference["entryPoints"] is JsonArray points)
        {
            meetingUrl = (points.OfType<JsonObject>().FirstOrDefault(e => Text(e["entryPointType"]) == "video"))
                is { } video ? Text(video["uri"]) : null;
        }

        // The original start of an occurrence of a series.
        var recurrenceId = Text(item["recurringEventId"]) is null ? null
            : (Time(item["originalStartTime"]) is { } original ? original.Item1 : (DateTimeOffset?)null);

        return new InviteEvent
        {
            Uid = Text(item["iCalUID"]) ?? Text(item["id"]) ?? "",
            Title = Text(item["summary"]) is { Length: > 0 } title ? title : "No Title",
            Start = start.Item1,
            End = Time(item["end"])?.Item1,
            IsAllDay = start.Item2,
            Location = Text(item["location"]) is { Length: > 0 } loc ? loc : null,
            Organizer = organizer != null ? Text(organizer["displayName"]) ?? Text(organizer["email"]) : null,
            Sequence = item["sequence"] is JsonValue s && s.TryGetValue<int>(out var n) ? n : 0,
            Method = asRequest ? "REQUEST" : "PUBLISH",
            RecurrenceId = recurrenceId,
            TimeZone = CalendarTime.Zone(Text((item["start"] as JsonObject)?["timeZone"])) ?? zone,
            MeetingUrl = meetingUrl,
            OrganizerEmail = organizer != null ? Text(organizer["email"]) : null,
            Attendees = list,
            Notes = Text(item["description"]) is { Length: > 0 } notes ? notes : null,
        };
    }

    private static string Partstat(string? status) => status switch
    {
        "accepted" => "ACCEPTED", "declined" => "DECLINED", "tentative" => "TENTATIVE", _ => "NEEDS-ACTION",
    };

    /// <summary>A start or end element: a timed one as its instant, an all-day one as the start of its date
    /// and flagged all-day.</summary>
    private static (DateTimeOffset, bool)? Time(JsonNode? node)
    {
        if (node is not JsonObject point) return null;
        if (Text(point["dateTime"]) is { } dateTime)
            return Date(dateTime) is { } instant ? (instant, false) : null;
        if (Text(point["date"]) is { } date
            && DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            return (CalendarTime.At(day, null), true);
        return null;
    }

    private static DateTimeOffset? Date(string text)
        => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date)
            ? date : null;

    private static string Rfc3339(DateTimeOffset date)
        => date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private static string EventUrl(string calendarId, string eventId)
        => $"{Base}/calendars/{Escaped(calendarId)}/events/{Escaped(eventId)}";

    /// <summary>Percent-escapes an id for a URL path, keeping ASCII letters, digits and <c>-._~@</c>.</summary>
    private static string Escaped(string id)
    {
        var escaped = new StringBuilder();
        // Escaping works on UTF-8 bytes, not characters. A byte above 127 cast to char is never an
        // ASCII letter or digit, so each byte of a non-ASCII character is escaped on its own. A
        // space becomes %20, and "é" becomes %C3%A9.
        foreach (var b in Encoding.UTF8.GetBytes(id))
        {
            var c = (char)b;
            if (char.IsAsciiLetterOrDigit(c) || "-._~@".Contains(c)) escaped.Append(c);
            else escaped.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return escaped.ToString();
    }

    /// <summary>Records the user's answer on the event: reads its guest list, sets the response of the
    /// attendee flagged <c>self</c>, and patches the whole list back, notifying the guests.</summary>
    public static async Task Respond(InviteResponse response, GoogleEventRef reference, string token)
    {
        var url = EventUrl(reference.CalendarId, reference.EventId);
        // The answer needs the event's existing guest list. An event without attendees can't be
        // answered, and fails with status 0.
        var root = JsonNode.Parse(await Send(new HttpRequestMessage(HttpMethod.Get, url), token)) as JsonObject
            ?? throw Failure.Failed(0);
        if (root["attendees"] is not JsonArray attendees) throw Failure.Failed(0);

        var status = response switch
        {
            InviteResponse.Accepted => "accepted", InviteResponse.Tentative => "tentative", _ => "declined",
        };
        foreach (var node in attendees.OfType<JsonObject>())
            if (node["self"] is { } self && self.GetValueKind() == JsonValueKind.True)
                node["responseStatus"] = status;

        await Send(new HttpRequestMessage(HttpMethod.Patch, url + "?sendUpdates=all")
            { Content = Json(new JsonObject { ["attendees"] = attendees.DeepClone() }) }, token);
    }

    /// <summary>Which elements of a Google event a write sets. A null element is left as it is.</summary>
    public sealed record EventFields
    {
        public string? Title { get; init; }
        public string? Location { get; init; }
        public string? Notes { get; init; }
        public GoogleRecurrence.Times? Times { get; init; }
        public IReadOnlyList<string>? Invitees { get; init; }
        /// <summary>Asks Google to add a Google Meet link to the event.</summary>
        public bool AddsVideoCall { get; init; }
        public bool IsEmpty => Title == null && Location == null && Notes == null
                               && Times == null && Invitees == null && !AddsVideoCall;
    }

    /// <summary>One write step a change can be redone or undone with.</summary>
    public abstract record Step
    {
        public sealed record Patch(string CalendarId, string EventId, string Body, bool Notify) : Step;
        public sealed record Delete(string CalendarId, string EventId, bool Notify) : Step;
        public sealed record Restore(string CalendarId, string EventId, bool Notify) : Step;
        public sealed record Move(string EventId, string From, string To) : Step;
    }

    /// <summary>A change made to Google: the steps that redo and undo it, the event as written, and the
    /// series it touched.</summary>
    public sealed class Change
    {
        public GoogleCalendar.Event? Event { get; set; }

        /// <summary>Records one patch: the body as sent for redo, and for undo a patch with the previous
        /// value of each element the body names. A start or end in the undo names date, dateTime and
        /// timeZone explicitly, null where the previous value had none.</summary>
        public void AppendPatch(JsonObject body, JsonObject previousEvent, string calendarId, string eventId, bool notify)
        {
            // For every element the redo body sets, the undo gets the element's previous value, or
            // null when the event had none. A PATCH with null clears the element, so undo also
            // removes what redo added.
            JsonObject echo = [];
            foreach (var (key, _) in body)
            {
                // A JsonNode can belong to only one parent, so the value is cloned rather than
                // taken out of the previous event.
                echo[key] = previousEvent[key]?.DeepClone();
            }
            // A PATCH merges into the stored start and end. Naming the missing parts as null is
            // what lets the undo turn an all-day start back into a timed one, or the reverse,
            // without leaving the other kind's fields behind.
            foreach (var key in new[] { "start", "end" })
            {
                if (body[key] != null && echo[key] is JsonObject point)
                {
                    foreach (var part in new[] { "date", "dateTime", "timeZone" })
                        if (!point.ContainsKey(part)) point[part] = null;
                }
            }
            Redo.Add(new GoogleCalendar.Step.Patch(calendarId, eventId, body.ToJsonString(), notify));
            Undo.Add(new GoogleCalendar.Step.Patch(calendarId, eventId, echo.ToJsonString(), notify));
        }

        public List<GoogleCalendar.Step> Redo { get; set; } = [];
        public List<GoogleCalendar.Step> Undo { get; set; } = [];

        /// <summary>Every Google series this change touches, by calendar and event id.</summary>
        public List<(string Calendar, string Id)> Series { get; set; } = [];
    }

    /// <summary>Creates an event with the given id; guests are notified when there are invitees. Undo
    /// deletes the event, redo restores it.</summary>
    public static async Task<Change> Create(EventFields fields, string id, string calendarId,
        GoogleCalendarInfo info, string me, string token)
    {
        var body = Body(fields, null);
        body["id"] = id;
        var notify = fields.Invitees is { Count: > 0 };
        var created = await Write(HttpMethod.Post, calendarId, null, body, notify, token);
        return new Change
        {
            Redo = { new Step.Restore(calendarId, id, notify) },
            Undo = { new Step.Delete(calendarId, id, notify) },
            Event = Decoded(created, calendarId, info, me),
        };
    }

    /// <summary>Edits an event, optionally moving it to <paramref name="destination"/> first. When a step
    /// fails, the steps already taken are undone, last first, before the failure is rethrown.</summary>
    public static async Task<Change> Update(GoogleEventRef reference, DateTimeOffset start, DateTimeOffset? originalStart,
        EventFields fields, string? destination, RecurrenceScope scope, string me, string token)
    {
        var done = new Change();
        try
        {
            return await Update(reference, start, originalStart, fields, destination, scope, me, token, done);
        }
        catch (Exception)
        {
            // Each step is added to Undo in the order it was taken and is only reversed on
            // success. Here a reversed copy is run, so the last write is undone first: the
            // continuing series is deleted before the old series gets its recurrence back, and a
            // move is undone last.
            try
            {
                var undo = done.Undo.ToList();
                undo.Reverse();
                await Run(undo, token);
            }
            catch (Exception) { }
            throw;
        }
    }

    /// <summary>The writes of an edit, recorded into <paramref name="change"/> as they happen. A single
    /// event is patched; a whole series is patched on its master, its times shifted from the series start;
    /// "this and following" ends the series before the occurrence and creates a continuing series.</summary>
    private static async Task<Change> Update(GoogleEventRef reference, DateTimeOffset start, DateTimeOffset? originalStart,
        EventFields fields, string? destination, RecurrenceScope scope, string me, string token, Change change)
    {
        var calendarId = reference.CalendarId;
        // For "this event" the occurrence is treated as a standalone event even when it belongs to
        // a series.
        var seriesId = scope == RecurrenceScope.ThisEvent ? null : reference.SeriesId;
        if (destination != null && destination != calendarId)
        {
            // A single occurrence, or a "this and following" part of a series, can't move to
            // another calendar alone; only a whole series moves, via its master's id.
            if (reference.SeriesId != null && scope != RecurrenceScope.AllEvents) throw Failure.Failed(400);
            var moved = seriesId ?? reference.EventId;
            await Run([new Step.Move(moved, calendarId, destination)], token);
            change.Redo.Add(new Step.Move(moved, calendarId, destination));
            change.Undo.Add(new Step.Move(moved, destination, calendarId));
            calendarId = destination;
        }
        // A pure move is complete here. Undo is reversed so callers always receive it in
        // last-first order, as on every other return.
        if (fields.IsEmpty)
        {
            change.Undo.Reverse();
            return change;
        }

        if (seriesId == null)
        {
            var current = await Get(calendarId, reference.EventId, token);
            var body = Body(fields, current["attendees"] as JsonArray);
            // Guests are notified when the stored event already has any, or when the edit names at
            // least one invitee.
            var notify = HasGuests(current) || fields.Invitees is { Count: > 0 };
            var written = await Write(HttpMethod.Patch, calendarId, reference.EventId, body, notify, token);
            change.AppendPatch(body, current, calendarId, reference.EventId, notify);
            change.Event = Decoded(written, calendarId, reference.Calendar, me);
            change.Undo.Reverse();
            return change;
        }

        var master = await Get(calendarId, seriesId, token);
        if (Time(master["start"]) is not { } seriesStart) throw Failure.Failed(0);
        // Splitting needs the occurrence's original start to lie after the series start. A split
        // at or before the start would leave nothing behind, so the whole series is edited
        // instead.
        var splits = scope == RecurrenceScope.FutureEvents && originalStart is { } original
            && original > seriesStart.Item1;
        var seriesNotify = HasGuests(master) || fields.Invitees is { Count: > 0 };
        var lines = (master["recurrence"] as JsonArray)?.Select(n => Text(n)).Where(t => t != null)
            .Select(t => t!).ToList() ?? [];
        // Times are handled apart from the other fields: for a whole series they are shifted from
        // the master's start, and for a continuation they apply to the new series.
        var others = fields with { Times = null };

        if (!splits)
        {
            var body = Body(others, master["attendees"] as JsonArray);
            if (fields.Times is { } revised)
            {
                foreach (var (key, node) in TimeBody(GoogleRecurrence.Shifted(seriesStart.Item1, start, revised)))
                    body[key] = node?.DeepClone();
                // When the edit moves the start to another day, weekday rules in the recurrence
                // are shifted by the same number of days. A move from Monday to Wednesday gives an
                // offset of 2, and BYDAY rules shift with it.
                var offset = GoogleRecurrence.Days(start, revised.Start, revised.IsAllDay ? TimeZoneInfo.Local : revised.Zone);
                if (offset != 0 && lines.Count > 0)
                    body["recurrence"] = new JsonArray(GoogleRecurrence.ShiftingWeekdays(lines, offset)
                        .Select(l => (JsonNode?)JsonValue.Create(l)).ToArray());
            }
            await Write(HttpMethod.Patch, calendarId, seriesId, body, seriesNotify, token);
            change.AppendPatch(body, master, calendarId, seriesId, seriesNotify);
            change.Series = [(calendarId, seriesId)];
            change.Undo.Reverse();
            return change;
        }

        var splitAt = originalStart!.Value;
        // Instances before the split are counted, deleted ones included, only when the recurrence
        // yields a count. That number is passed to Continuing, so the new series doesn't repeat
        // occurrences the old one already used.
        var before = GoogleRecurrence.Count(lines) is null ? 0 : await InstanceCount(seriesId, calendarId, splitAt, token);
        var ending = new JsonObject
        {
            ["recurrence"] = new JsonArray(GoogleRecurrence.Ending(lines, splitAt, seriesStart.Item2)
                .Select(l => (JsonNode?)JsonValue.Create(l)).ToArray()),
        };
        // The old series is ended before the continuation is created. Undo therefore holds the
        // patch first and the delete second, and reversal runs the delete first.
        await Write(HttpMethod.Patch, calendarId, seriesId, ending, seriesNotify, token);
        change.AppendPatch(ending, master, calendarId, seriesId, seriesNotify);

        var newId = NewEventId();
        var continued = Continuation(master);
        // The id is chosen here, not by Google, so the redo and undo steps can name the new event
        // before it exists.
        continued["id"] = newId;
        var continuing = GoogleRecurrence.Continuing(lines, before);
        var seriesEnd = Time(master["end"]) is { } end ? end.Item1 : seriesStart.Item1;
        var zone = CalendarTime.Zone(Text((master["start"] as JsonObject)?["timeZone"])) ?? TimeZoneInfo.Local;
        // Without new times, the continuation starts at the split occurrence and keeps the series'
        // length. A 09:00–10:00 series split at a later 09:00 continues 09:00–10:00 from that day.
        var times = fields.Times
            ?? new GoogleRecurrence.Times(splitAt, splitAt + (seriesEnd - seriesStart.Item1), seriesStart.Item2, zone);
        if (fields.Times != null)
        {
            var days = GoogleRecurrence.Days(start, times.Start, times.IsAllDay ? TimeZoneInfo.Local : times.Zone);
            if (days != 0) continuing = GoogleRecurrence.ShiftingWeekdays(continuing, days);
        }
        continued["recurrence"] = new JsonArray(continuing.Select(l => (JsonNode?)JsonValue.Create(l)).ToArray());
        foreach (var (key, node) in TimeBody(times))
            continued[key] = node?.DeepClone();
        foreach (var (key, node) in Body(others, master["attendees"] as JsonArray))
            continued[key] = node?.DeepClone();
        await Write(HttpMethod.Post, calendarId, null, continued, seriesNotify, token);
        // Redo restores the continuation by its id after an undo has deleted it, rather than
        // creating it again.
        change.Redo.Add(new Step.Restore(calendarId, newId, seriesNotify));
        change.Undo.Add(new Step.Delete(calendarId, newId, seriesNotify));
        change.Series = [(calendarId, seriesId), (calendarId, newId)];
        change.Undo.Reverse();
        return change;
    }

    /// <summary>Deletes an event, a whole series, or — for "this and following" after the series start —
    /// ends the series before the occurrence. <paramref name="scope"/> and
    /// <paramref name="originalStart"/> mean what they mean for <see cref="Update"/>.</summary>
    public static async Task<Change> Delete(GoogleEventRef reference, DateTimeOffset? originalStart, RecurrenceScope scope, string token)
    {
        var calendarId = reference.CalendarId;
        // "This event", or an event outside any series, deletes just that event. The event is read
        // only to decide whether guests are told.
        if (scope == RecurrenceScope.ThisEvent || reference.SeriesId is not { } seriesId)
        {
            var notify = HasGuests(await Get(calendarId, reference.EventId, token));
            await Run([new Step.Delete(calendarId, reference.EventId, notify)], token);
            return new Change
            {
                Redo = { new Step.Delete(calendarId, reference.EventId, notify) },
                Undo = { new Step.Restore(calendarId, reference.EventId, notify) },
            };
        }

        var master = await Get(calendarId, seriesId, token);
        var seriesNotify = HasGuests(master);
        // Without a usable split point after the series start, "this and following" deletes the
        // whole series.
        if (scope != RecurrenceScope.FutureEvents || originalStart is not { } splitAt
            || Time(master["start"]) is not { } seriesStart || splitAt <= seriesStart.Item1)
        {
            await Run([new Step.Delete(calendarId, seriesId, seriesNotify)], token);
            return new Change
            {
                Redo = { new Step.Delete(calendarId, seriesId, seriesNotify) },
                Undo = { new Step.Restore(calendarId, seriesId, seriesNotify) },
            };
        }

        var lines = (master["recurrence"] as JsonArray)?.Select(n => Text(n)).Where(t => t != null)
            .Select(t => t!).ToList() ?? [];
        var ending = new JsonObject
        {
            ["recurrence"] = new JsonArray(GoogleRecurrence.Ending(lines, splitAt, seriesStart.Item2)
                .Select(l => (JsonNode?)JsonValue.Create(l)).ToArray()),
        };
        await Write(HttpMethod.Patch, calendarId, seriesId, ending, seriesNotify, token);
        var change = new Change { Series = [(calendarId, seriesId)] };
        change.AppendPatch(ending, master, calendarId, seriesId, seriesNotify);
        return change;
    }

    /// <summary>Runs recorded steps in order: each patch sends its body; each delete tolerates an event
    /// that is already gone (410); each restore sets the event back to confirmed; each move moves the
    /// event between calendars without notifying anyone.</summary>
    public static async Task Run(IEnumerable<Step> steps, string token)
    {
        foreach (var step in steps)
        {
            switch (step)
            {
                case Step.Patch patch:
                    await Send(new HttpRequestMessage(HttpMethod.Patch,
                        WriteUrl(patch.CalendarId, patch.EventId, patch.Notify))
                    { Content = new StringContent(patch.Body, Encoding.UTF8, "application/json") }, token);
                    break;
                case Step.Delete delete:
                    try
                    {
                        await Send(new HttpRequestMessage(HttpMethod.Delete,
                            WriteUrl(delete.CalendarId, delete.EventId, delete.Notify)), token);
                    }
                    catch (Failure failure) when (failure.Status == (int)HttpStatusCode.Gone) { }
                    break;
                case Step.Restore restore:
                    // A deleted Calendar event comes back when its status is set to confirmed, so
                    // restoring keeps its id.
                    await Write(HttpMethod.Patch, restore.CalendarId, restore.EventId,
                        new JsonObject { ["status"] = "confirmed" }, restore.Notify, token);
                    break;
                case Step.Move move:
                    // The move notifies nobody, because moving is not a change the guests need to
                    // hear about.
                    var url = $"{Base}/calendars/{Escaped(move.From)}/events/{Escaped(move.EventId)}/move"
                        + $"?destination={Uri.EscapeDataString(move.To)}&sendUpdates=none";
                    await Send(new HttpRequestMessage(HttpMethod.Post, url), token);
                    break;
            }
        }
    }

    /// <summary>Every occurrence of a series in the window, dated in the local zone; an empty list when the
    /// series is not found or gone.</summary>
    public static async Task<List<Event>> Instances(string seriesId, string calendarId, GoogleCalendarInfo info, DateTimeOffset from, DateTimeOffset to, string me, string token)
    {
        List<Event> found = [];
        string? pageToken = null;
        do
        {
            var query = $"timeMin={Uri.EscapeDataString(Rfc3339(from))}&timeMax={Uri.EscapeDataString(Rfc3339(to))}&maxResults=2500";
            if (pageToken != null) query += "&pageToken=" + Uri.EscapeDataString(pageToken);
            string data;
            try
            {
                data = await Send(new HttpRequestMessage(HttpMethod.Get,
                    $"{Base}/calendars/{Escaped(calendarId)}/events/{Escaped(seriesId)}/instances?{query}"), token);
            }
            catch (Failure failure) when (failure.Status == 404 || failure.Status == 410)
            {
                // A series that is missing or deleted yields no occurrences rather than failing.
                return [];
            }
            var root = JsonNode.Parse(data) as JsonObject;
            foreach (var node in root?["items"] as JsonArray ?? [])
                if (node is JsonObject item && Occurrence(item, calendarId, info, TimeZoneInfo.Local, me) is { } occurrence)
                    found.Add(occurrence);
            pageToken = Text(root?["nextPageToken"]);
        } while (pageToken != null);
        return found;
    }

    /// <summary>A fresh Calendar event id: a random GUID written in lowercase base32hex, the alphabet event
    /// ids allow.</summary>
    public static string NewEventId()
    {
        // Only the digits and the letters a–v appear, each letter standing for five bits.
        const string Hex = "0123456789abcdefghijklmnopqrstuv";
        var buffer = Guid.NewGuid().ToByteArray();
        int bits = 0, bitCount = 0;
        StringBuilder letters = new();
        foreach (var b in buffer)
        {
            // Only the last 16 bits are kept. That is enough because at most 4 unused bits carry
            // over between bytes, and 8 new bits are added each time. The 16 GUID bytes give 128
            // bits: 25 full letters, then 3 bits left.
            bits = ((bits << 8) | b) & 0xFFFF;
            bitCount += 8;
            while (bitCount >= 5)
            {
                letters.Append(Hex[(bits >> (bitCount - 5)) & 31]);
                bitCount -= 5;
            }
        }
        // The leftover 3 bits are padded with two zero bits into a 26th letter, so every id is 26
        // characters long.
        if (bitCount > 0) letters.Append(Hex[(bits << (5 - bitCount)) & 31]);
        return letters.ToString();
    }

    /// <summary>The UID Google gives an event with this id.</summary>
    public static string Uid(string eventId) => eventId + "@google.com";

    /// <summary>The API body a write sends: only the elements the fields carry. Invitees replace the guest
    /// list: the current entries of the user and of every invitee are kept as they are, and each new
    /// address is added once.</summary>
    public static JsonObject Body(EventFields fields, JsonArray? current)
    {
        JsonObject body = [];
        if (fields.Title != null) body["summary"] = fields.Title;
        if (fields.Location != null) body["location"] = fields.Location;
        if (fields.Notes != null) body["description"] = fields.Notes;
        if (fields.Times is { } times)
            foreach (var (key, node) in TimeBody(times))
                body[key] = node?.DeepClone();
        if (fields.Invitees is { } invitees)
        {
            // Blank addresses are dropped. When no address remains, attendees becomes an empty
            // array, which removes every guest.
            var addresses = invitees.Select(i => i.Trim()).Where(i => i.Length > 0).ToList();
            JsonArray attendees = [];
            if (addresses.Count > 0)
            {
                var keep = addresses.Select(a => a.ToLowerInvariant()).ToHashSet();
                // The user's own entry and the stored entries of invitees are kept whole, with
                // their responses. Matching is case-insensitive.
                foreach (var node in (current ?? []).OfType<JsonObject>())
                    if (Bool(node["self"]) || keep.Contains((Text(node["email"]) ?? "").ToLowerInvariant()))
                        attendees.Add(node.DeepClone());
                var existing = attendees.OfType<JsonObject>()
                    .Select(r => (Text(r["email"]) ?? "").ToLowerInvariant())
                    .ToHashSet();
                var added = new HashSet<string>();
                // Each new address is added once, however its case differs across duplicates.
                foreach (var address in addresses)
                    if (!existing.Contains(address.ToLowerInvariant())
                        && added.Add(address.ToLowerInvariant()))
                        attendees.Add(new JsonObject { ["email"] = address });
            }
            body["attendees"] = attendees;
        }
        if (fields.AddsVideoCall)
            body["conferenceData"] = new JsonObject
            {
                ["createRequest"] = new JsonObject
                {
                    ["requestId"] = Guid.NewGuid().ToString(),
                    ["conferenceSolutionKey"] = new JsonObject { ["type"] = "hangoutsMeet" },
                },
            };
        return body;
    }

    /// <summary>The start and end elements of a write: an all-day one names dates alone, at least one day
    /// apart; a timed one names the local time in the times' zone together with that zone's IANA id, and
    /// never ends before it starts.</summary>
    public static JsonObject TimeBody(GoogleRecurrence.Times times)
    {
        if (times.IsAllDay)
        {
            var day = CalendarTime.Day(times.Start);
            var last = CalendarTime.Day(times.End);
            // The all-day end date is exclusive, so it is at least one day after the start. A
            // one-day event on day D is written with start D and end D+1.
            if (last < day.AddDays(1)) last = day.AddDays(1);
            return new JsonObject
            {
                ["start"] = new JsonObject { ["date"] = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["dateTime"] = null, ["timeZone"] = null },
                ["end"] = new JsonObject { ["date"] = last.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["dateTime"] = null, ["timeZone"] = null },
            };
        }
        var zone = times.Zone;
        // The local time carries its offset, as in "T09:00:00+02:00", together with the zone id.
        string Format(DateTimeOffset date) => TimeZoneInfo.ConvertTime(date, zone).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        // An end before the start is written as the start, giving a zero-length event.
        var end = times.End > times.Start ? times.End : times.Start;
        var id = CalendarTime.IanaId(zone);
        return new JsonObject
        {
            ["start"] = new JsonObject { ["dateTime"] = Format(times.Start), ["timeZone"] = id, ["date"] = null },
            ["end"] = new JsonObject { ["dateTime"] = Format(end), ["timeZone"] = id, ["date"] = null },
        };
    }

    /// <summary>The elements of a series master that a continuing series copies. Attendees keep their
    /// email, name and optional flag; only the user's own entry keeps its response.</summary>
    private static JsonObject Continuation(JsonObject master)
    {
        JsonObject copy = [];
        foreach (var key in new[] { "summary", "description", "location", "colorId",
            "transparency", "visibility", "reminders", "guestsCanInviteOthers",
            "guestsCanModify", "guestsCanSeeOtherGuests", "source" })
            if (master[key] != null) copy[key] = master[key]!.DeepClone();
        if (master["attendees"] is JsonArray attendees)
        {
            JsonArray kept = [];
            foreach (var node in attendees.OfType<JsonObject>())
            {
                JsonObject copyOfPerson = [];
                foreach (var key in new[] { "email", "displayName", "optional" })
                    if (node[key] != null) copyOfPerson[key] = node[key]!.DeepClone();
                // Only the user's own response carries over. Every other guest of the continuing
                // series starts with no answer.
                if (Bool(node["self"]) && node["responseStatus"] is { } response)
                    copyOfPerson["responseStatus"] = response.DeepClone();
                kept.Add(copyOfPerson);
            }
            copy["attendees"] = kept;
        }
        return copy;
    }

    /// <summary>Whether the event has any attendee besides the user.</summary>
    private static bool HasGuests(JsonObject item)
        => item["attendees"] is JsonArray attendees && attendees.OfType<JsonObject>().Any(p => !Bool(p["self"]));

    /// <summary>How many instances a series has before a date, deleted ones included.</summary>
    private static async Task<int> InstanceCount(string seriesId, string calendarId, DateTimeOffset date, string token)
    {
        int count = 0;
        string? pageToken = null;
        do
        {
            // showDeleted includes cancelled instances, so exceptions removed from the series
            // still count.
            var query = $"timeMax={Uri.EscapeDataString(Rfc3339(date))}&showDeleted=true&maxResults=2500";
            if (pageToken != null) query += "&pageToken=" + Uri.EscapeDataString(pageToken);
            var root = JsonNode.Parse(await Send(new HttpRequestMessage(HttpMethod.Get,
                $"{Base}/calendars/{Escaped(calendarId)}/events/{Escaped(seriesId)}/instances?{query}"), token)) as JsonObject;
            count += (root?["items"] as JsonArray)?.Count ?? 0;
            pageToken = Text(root?["nextPageToken"]);
        } while (pageToken != null);
        return count;
    }

    /// <summary>Decodes the event a write returned, or null when the reply can't be read.</summary>
    private static Event? Decoded(string data, string calendarId, GoogleCalendarInfo info, string me)
    {
        try
        {
            return JsonNode.Parse(data) is JsonObject item
                ? Occurrence(item, calendarId, info, TimeZoneInfo.Local, me) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>One event off the Calendar API: the invite it maps to, where it lives, and when it was last
    /// updated.</summary>
    public sealed record Event(InviteEvent Invite, GoogleEventRef Ref, DateTimeOffset Updated);

    // MARK: - Writes

    /// <summary>Reads one event as it is stored.</summary>
    private static async Task<JsonObject> Get(string calendarId, string eventId, string token)
        => JsonNode.Parse(await Send(new HttpRequestMessage(HttpMethod.Get,
            WriteUrl(calendarId, eventId, null)), token)) as JsonObject
        ?? throw Failure.Failed(0);

    private static Task<string> Write(HttpMethod method, string calendarId, string? eventId,
        JsonObject body, bool notify, string token)
        => Send(new HttpRequestMessage(method, WriteUrl(calendarId, eventId, notify))
            { Content = Json(body) }, token);

    private static string WriteUrl(string calendarId, string? eventId, bool? notify) =>
        $"{Base}/calendars/{Escaped(calendarId)}/events{(eventId != null ? "/" + Escaped(eventId) : "")}"
        // conferenceDataVersion 1 lets the API accept a conferenceData element.
        + (notify is { } on ? "?sendUpdates=" + (on ? "all" : "none") + "&conferenceDataVersion=1" : "");

    // MARK: - Helpers

    private static async Task<string> Send(HttpRequestMessage request, string token)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await Http.SendAsync(request);
        // The body is read before the status check so that a rejection's error body reaches
        // FailureFor.
        var body = await response.Content.ReadAsStringAsync();
        var status = (int)response.StatusCode;
        if (status is < 200 or >= 300) throw FailureFor(status, body);
        return body;
    }

    /// <summary>The failure a rejected request stands for, read from Google's error body as well as the
    /// status: a 401 is not allowed, and so is a 403 that names no reason or a missing grant.</summary>
    public static Failure FailureFor(int status, string body)
    {
        string? message = null;
        HashSet<string> codes = [];
        try
        {
            if (JsonNode.Parse(body)?["error"] is JsonObject error)
            {
                message = Text(error["message"]) is { Length: > 0 } t ? t : null;
                foreach (var part in new JsonNode?[] { error["errors"], error["details"] })
                    foreach (var entry in (part as JsonArray)?.OfType<JsonObject>() ?? [])
                        if (Text(entry["reason"]) is { } reason) codes.Add(reason);
            }
        }
        catch (JsonException) { }
        if (status == 401) return Failure.NotAllowed(status);
        // A 401 always means the grant must change. A 403 counts as not allowed when its body
        // names no reason and no message, which includes a body that isn't JSON at all, or when it
        // names one of these grant or credential reasons. Any other 403 is an ordinary failure.
        if (status == 403 && (codes.Count == 0 && message == null
            || codes.Overlaps(["insufficientPermissions", "ACCESS_TOKEN_SCOPE_INSUFFICIENT",
                               "authError", "CREDENTIALS_MISSING"])))
            return Failure.NotAllowed(status);
        return Failure.Failed(status, message);
    }

    private static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static bool Bool(JsonNode? node) => node is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    private static StringContent Json(JsonNode body) => new(body.ToJsonString(), Encoding.UTF8, "application/json");
}
