/*
 * Builds the app's single calendar view from three sources: events read from Google Calendar per
 * account, events in the local calendar, and invitations found in cached mail. Merged and
 * LatestVersions combine these into one sorted Entries list, and Changed tells listeners when it
 * moves. Edits, deletes and creates change Entries at once, record a CalendarChange for undo and
 * redo, and push any Google write through one serial task queue that rolls the display back on
 * failure. A generation counter, bumped by every update except a load, lets LoadGoogle notice that
 * a read it just made is out of date. Invite replies, hidden invites and hidden calendars persist
 * as JSON in app settings, and an unsaved new event lives in Pending until it is committed or
 * discarded.
 */
using System.Text;
using System.Text.Json;
using Microsoft.UI.Dispatching;

namespace Obdevel.Platform.Calendar;

sealed class CalendarStore
{
    /// <summary>
    /// InviteLimit caps how many invite messages one load reads, newest first. DownloadLimit caps
    /// how many raw bodies one load may fetch for recent invites that have no cached copy.
    /// </summary>
    const int InviteLimit = 1000,
              DownloadLimit = 60;
    public const int UndoLimit = 50;
    /// <summary>
    /// UIDs of an event that doesn't exist yet.
    /// </summary>
    public const string PendingPrefix = "pending";

    /// <summary>
    /// Invites received within Lookback are kept as they are and may be downloaded. Older ones, up
    /// to SeriesLookback back, are kept only while they still have an occurrence in the next 366
    /// days.
    /// </summary>
    static readonly TimeSpan Lookback = TimeSpan.FromDays(180);
    static readonly TimeSpan SeriesLookback = TimeSpan.FromDays(730);
    /// <summary>
    /// The window read from Google Calendar: 90 days back and 365 days ahead. Settle uses the same
    /// window when it re-reads a series.
    /// </summary>
    public static readonly TimeSpan GooglePast = TimeSpan.FromDays(90);
    public static readonly TimeSpan GoogleAhead = TimeSpan.FromDays(365);

    /// <summary>
    /// Something changed while a load is running, so one more pass follows it.
    /// </summary>
    bool reloadWanted;
    /// <summary>
    /// When the last load finished.
    /// </summary>
    DateTimeOffset? lastLoad;

    /// <summary>
    /// Holds the reply the user chose for each entry Id, persisted under calendarResponses.
    /// Response checks it before the attendee status carried in the event.
    /// </summary>
    readonly Dictionary<string, InviteResponse> responses;
    /// <summary>
    /// Uids dropped from Entries in Recompose, persisted under calendarHiddenInvites so HideInvite
    /// survives a restart.
    /// </summary>
    readonly HashSet<string> hiddenInvites;

    /// <summary>
    /// Bumped by everything but a load, so loading can tell its read is out of date.
    /// </summary>
    int generation;
    /// <summary>
    /// How many writes are running.
    /// </summary>
    int inFlight;
    /// <summary>
    /// Stays true while a QueueReload timer is pending, so a burst of triggers starts only one
    /// timer.
    /// </summary>
    bool reloadQueued;

    /// <summary>
    /// Load checks this to turn a re-entrant call into one more pass of the running load.
    /// </summary>
    public bool IsLoading { get; private set; }

    /// <summary>
    /// An unsaved new event. It is never in Entries; VisibleEntries appends it so the panes can
    /// draw it.
    /// </summary>
    public PendingCalendarEvent? Pending { get; private set; }

    /// <summary>
    /// Ids in the format SourceId builds. VisibleEntries filters them out, and Toggle persists the
    /// set.
    /// </summary>
    public HashSet<string> HiddenSources { get; }

    /// <summary>
    /// Captured on the thread that first creates Shared. When it is null, QueueReload does nothing
    /// and OnUi runs actions inline.
    /// </summary>
    readonly DispatcherQueue? dispatcher = DispatcherQueue.GetForCurrentThread();

    /// <summary>
    /// Account ids at the end of the last load. Refresh forces a load when the current list
    /// differs, and the comparison is order-sensitive.
    /// </summary>
    List<Guid> lastAccounts = new();

    /// <summary>
    /// The last result of ReadInvites. Recompose merges it with googleEntries and the local
    /// calendar.
    /// </summary>
    List<CalendarEntry> invites = new();
    /// <summary>
    /// Per account, the entries last read from Google plus any optimistic changes Apply has
    /// mirrored in. Its keys also tell ReadInvites which accounts to skip.
    /// </summary>
    readonly Dictionary<Guid, List<CalendarEntry>> googleEntries = new();
    /// <summary>
    /// The calendar list from the last successful read of each account. GoogleSources falls back to
    /// Entries for an account that has none here.
    /// </summary>
    public Dictionary<Guid, List<GoogleCalendar.Source>> GoogleCalendars { get; } = new();
    /// <summary>
    /// Why an account has no events, when it has none.
    /// </summary>
    public Dictionary<Guid, GoogleCalendarStatus> GoogleStatus { get; } = new();

    /// <summary>
    /// Sending, by the event's <see cref="CalendarEntry.Id"/>.
    /// </summary>
    readonly HashSet<string> responding = new();

    /// <summary>
    /// Every change this run made, oldest first.
    /// </summary>
    readonly List<CalendarChange> undoStack = new();
    /// <summary>
    /// Changes that were undone, newest last. Remember clears it whenever a new change is recorded.
    /// </summary>
    readonly List<CalendarChange> redoStack = new();

    /// <summary>
    /// Every write, one at a time, in the order made.
    /// </summary>
    Task queue = Task.CompletedTask;
    /// <summary>
    /// New events whose create failed.
    /// </summary>
    readonly HashSet<string> abandoned = new();

    /// <summary>
    /// What we've already read, keyed like <see cref="MessageKey"/>.
    /// </summary>
    readonly HashSet<string> seenInvites = new();

    /// <summary>
    /// Private, so Shared is the only instance. The constructor restores the persisted choices.
    /// Stored responses whose raw text InviteResponses.FromRaw can't parse are dropped. It also
    /// subscribes to message changes and account changes, and account changes go through the
    /// 3-second debounce in QueueReload.
    /// </summary>
    CalendarStore()
    {
        var saved = ReadJson<Dictionary<string, string>>("calendarResponses");
        responses = saved?.Select(p => (p.Key, Raw: InviteResponses.FromRaw(p.Value))).Where(p => p.Raw != null)
                          .ToDictionary(p => p.Key, p => p.Raw!.Value) ?? new Dictionary<string, InviteResponse>();
        hiddenInvites = ReadJson<List<string>>("calendarHiddenInvites")?.ToHashSet() ?? [];
        HiddenSources = ReadJson<List<string>>("calendarHiddenSources")?.ToHashSet() ?? [];

        MessageStore.Shared.Changed += OnMessagesChanged;
        AccountStore.Shared.Changed += (_, _) => QueueReload();
    }

    /// <summary>
    /// Returns default when the key is absent or the JSON fails to parse, so damaged settings fall
    /// back to empty collections in the constructor.
    /// </summary>
    static T? ReadJson<T>(string key)
    {
        try { var data = AppSettings.GetString(key); return data is null ? default : JsonSerializer.Deserialize<T>(data); }
        catch (Exception) { return default; }
    }

    static void WriteJson<T>(string key, T value) => AppSettings.SetString(key, JsonSerializer.Serialize(value));

    public event EventHandler? Changed;

    /// <summary>
    /// A line for the status bar. The bool is an error.
    /// </summary>
    public event EventHandler<(string Message, bool IsError)>? Notice;

    public event EventHandler<Dictionary<string, string>>? Renamed;

    void Notify() => Changed?.Invoke(this, EventArgs.Empty);
    void Say(string text, bool isError = false) => Notice?.Invoke(this, (text, isError));
    /// <summary>
    /// Runs the action at once when there is no dispatcher or the caller is already on the UI
    /// thread; otherwise it posts the action. Apply relies on this because it can run from
    /// continuations of the write queue.
    /// </summary>
    void OnUi(Action action)
    {
        if (dispatcher is null || dispatcher.HasThreadAccess) { action(); return; }
        dispatcher.TryEnqueue(() => action());
    }

    public List<CalendarEntry> Entries { get; private set; } = new();

    public static MailAccount? Account(Guid id) => AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == id);

    /// <summary>
    /// A call made while a load is running only sets reloadWanted and returns at once, without
    /// waiting for that load. Each pass reads Google, recomposes so Google events appear before the
    /// slower invite scan, then reads invites for accounts Google doesn't cover. The loop repeats
    /// while anything asked for another pass during the current one. The finally block records the
    /// time and the account ids even when a pass throws.
    /// </summary>
    public async Task Load()
    {
        if (IsLoading) { reloadWanted = true; return; }

        IsLoading = true;
        Notify();

        try
        {
            do
            {
                reloadWanted = false;
                // LoadGoogle must finish first, because the keys of googleEntries decide which
                // accounts ReadInvites skips.
                await LoadGoogle();
                Recompose();
                var found = await ReadInvites(googleEntries.Keys.ToHashSet());
                Compose(found);
            }
            while (reloadWanted);
        }
        finally
        {
            IsLoading = false;
            lastLoad = DateTimeOffset.Now;
            lastAccounts = AccountStore.Shared.Accounts.Select(a => a.Id).ToList();
            Notify();
        }
    }

    /// <summary>
    /// Loads if the last load is older than <paramref name="age"/> or used other accounts.
    /// </summary>
    public async Task Refresh(TimeSpan? age = null)
    {
        // A null age counts as zero, and Now minus the last load is never under zero, so Refresh()
        // with no argument always loads. With age set to five minutes, a load two minutes ago over
        // the same accounts returns without loading.
        if (IsLoading) return;
        if (lastLoad is { } last && DateTimeOffset.Now - last < (age ?? TimeSpan.Zero)
            && lastAccounts.SequenceEqual(AccountStore.Shared.Accounts.Select(a => a.Id)))
        { return; }
        await Load();
    }

    /// <summary>
    /// Debounces reloads into one load three seconds after the first trigger. If a load is already
    /// running when the timer fires, Load turns the call into another pass.
    /// </summary>
    void QueueReload()
    {
        if (reloadQueued || dispatcher is null) return;
        reloadQueued = true;
        var timer = dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(3);
        timer.IsRepeating = false;
        timer.Tick += async (_, _) => { reloadQueued = false; await Load(); };
        timer.Start();
    }

    /// <summary>
    /// Does nothing before the first load. The key is expected as an account Guid in "N" format,
    /// then a slash, then a mailbox path. Splitting at the first slash keeps any slashes in the
    /// path. A reload is queued only if that mailbox now holds an invite message that ReadInvites
    /// hasn't seen.
    /// </summary>
    void OnMessagesChanged(object? sender, string key)
    {
        if (lastLoad is null) return;
        var parts = key.Split('/', 2);
        if (parts.Length != 2 || !Guid.TryParseExact(parts[0], "N", out var accountId)) return;
        if (MessageStore.Shared.Messages(accountId, parts[1]).Any(m => m.Invite is not null && !seenInvites.Contains(MessageKey(m))))
        { QueueReload(); }
    }

    /// <summary>
    /// Keys by Message-ID when there is one, so the same message filed in several folders counts
    /// once. Without one, the key is account, mailbox and UID, which differ for each copy.
    /// </summary>
    static string MessageKey(MessageSummary message) => message.MessageId is { } id
        ? $"{message.AccountId:N}|{id}" : $"{message.AccountId:N}/{message.MailboxPath}/{message.Uid}";

    /// <summary>
    /// Collects invite messages from 730 days back in every loaded mailbox that isn't drafts, sent
    /// or archive. An account whose mailbox list hasn't synced falls back to INBOX. The messages
    /// are de-duplicated and capped, then each one is expanded into events. An invite older than
    /// 180 days is kept only if it still occurs within the next 366 days.
    /// </summary>
    async Task<List<CalendarEntry>> ReadInvites(HashSet<Guid> skipping)
    {
        var since = DateTimeOffset.Now - SeriesLookback;
        var recent = DateTimeOffset.Now - Lookback;
        var candidates = new List<MessageSummary>();
        foreach (var account in AccountStore.Shared.Accounts)
        {
            if (skipping.Contains(account.Id)) continue;   // Google Calendar has these.
            foreach (var location in MailboxStore.Shared.Mailboxes(account.Id))
            {
                if (location.Role is MailboxRole.Drafts or MailboxRole.Sent or MailboxRole.Archive) continue;
                if (!MessageStore.Shared.HasLoaded(account.Id, location.Path)) continue;
                candidates.AddRange(MessageStore.Shared.Messages(account.Id, location.Path)
                    .Where(m => m.Invite is not null && m.Date > since));
            }
            if (!MailboxStore.Shared.Mailboxes(account.Id).Any()) // not synced yet
            { candidates.AddRange(MessageStore.Shared.Messages(account.Id, "INBOX").Where(m => m.Invite is not null && m.Date > since)); }
        }
        // Several folders hold the same message.
        var seen = new HashSet<string>();
        // Sorting before the de-duplicating Where keeps the newest copy of each message, and Take
        // applies after de-duplication, so the 1000 slots go to distinct messages.
        var messages = candidates.OrderByDescending(m => m.Date)
            .Where(m => seen.Add(MessageKey(m))).Take(InviteLimit).ToList();

        var found = new List<CalendarEntry>();
        var now = DateTimeOffset.Now;
        var downloads = 0;
        foreach (var message in messages)
        {
            seenInvites.Add(MessageKey(message));
            // The limit check runs before the call, and FullInvite calls the counter only when it
            // actually tries a download. With 60 downloads done, later recent messages use only
            // their cached bodies or their summaries.
            var events = (await FullInvite(message, message.Date > recent && downloads < DownloadLimit, () => downloads++))
                .Select(e => new CalendarEntry { Event = e, Message = message, AccountId = message.AccountId, Received = message.Date })
                .ToList();
            var ids = new HashSet<string>();
            // Removes events that repeat an Id within one message, so a body with two copies of
            // the same VEVENT yields one entry.
            events = events.Where(e => ids.Add(e.Id)).ToList();
            found.AddRange(message.Date > recent ? events : events.Where(e => e.Event.Occurrences(now, now.AddDays(366)).Count > 0));
        }
        return found;
    }

    /// <summary>
    /// Prefers the cached raw message. It downloads only when allowed, outside screenshot mode, and
    /// when the account still exists, and a failed download is treated as no body. MIME parsing
    /// runs off the calling thread. Every calendar attachment is decoded as UTF-8 and its events
    /// collected, and any parse error yields none. When the body yields no events, the summary's
    /// own Invite becomes one event.
    /// </summary>
    static async Task<List<InviteEvent>> FullInvite(MessageSummary message, bool mayDownload, Action counted)
    {
        var raw = await MessageStore.Shared.CachedRaw(message);
        if (raw is null && mayDownload && !ScreenshotMode.IsOn && AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == message.AccountId) is { } account)
        {
            try { counted(); raw = await MessageStore.Shared.Raw(account, message); } catch (Exception) { raw = null; }
        }
        if (raw is not null)
        {
            var found = await Task.Run(() =>
            {
                try { return MimeMessage.Parse(raw).Attachments.Where(IsCalendar)
                    .SelectMany(a => ICalendar.Events(Encoding.UTF8.GetString(a.Data))).ToList(); }
                catch (Exception) { return new List<InviteEvent>(); }
            });
            if (found.Count > 0) return found;
        }
        return message.Invite is { } i
            ? [FromSummary(i, message, Account(message.AccountId)?.Email ?? "")]
            : new List<InviteEvent>();
    }

    /// <summary>
    /// A calendar attachment, by its type or by an .ics name.
    /// </summary>
    public static bool IsCalendar(MimeAttachment attachment)
    {
        // Lowercasing the type first makes both prefix checks case-insensitive. A generic type
        // such as application/octet-stream still counts when the filename ends in .ics.
        var mime = attachment.MimeType.ToLowerInvariant();
        return mime.StartsWith("text/calendar", StringComparison.Ordinal) ||
               mime.StartsWith("application/ics", StringComparison.Ordinal) ||
               attachment.Filename.EndsWith(".ics", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only DAILY and WEEKLY frequencies become a RecurrenceRule; any other frequency leaves the
    /// event as a single instance. Any day code other than the six listed maps to Sunday, and every
    /// weekday is paired with 0.
    /// </summary>
    static InviteEvent FromSummary(Invite invite, MessageSummary message, string me)
    {
        RecurrenceRule? rule = invite.Frequency is "DAILY" or "WEEKLY"
            ? new RecurrenceRule
            {
                Frequency = invite.Frequency == "DAILY" ? RecurrenceFrequency.Daily : RecurrenceFrequency.Weekly,
                Interval = invite.Interval, Until = invite.Until,
                Weekdays = (invite.Days ?? []).Select(d => d switch
                {
                    "MO" => DayOfWeek.Monday, "TU" => DayOfWeek.Tuesday, "WE" => DayOfWeek.Wednesday,
                    "TH" => DayOfWeek.Thursday, "FR" => DayOfWeek.Friday, "SA" => DayOfWeek.Saturday, _ => DayOfWeek.Sunday,
                }).Select(d => (d, 0)).ToList(),
            } : null;
        // The organizer is the sender's display name, or their address when the name is blank. The
        // attendee list holds only the user, and only when both a status and the account address
        // are known.
        var parsed = new InviteEvent
        {
            Uid = invite.Uid, Title = invite.Title, Start = invite.Start, End = invite.End, IsAllDay = invite.IsAllDay,
            Method = invite.IsCancelled ? "CANCEL" : "REQUEST", IsCancelled = invite.IsCancelled,
            Rule = rule, Exceptions = invite.Exceptions ?? [], RecurrenceId = invite.RecurrenceId,
            MeetingUrl = invite.MeetingUrl,
            Organizer = string.IsNullOrWhiteSpace(message.From.Name) ? message.From.Email : message.From.Name,
            Attendees = invite.MyStatus is not null && me.Length > 0 ? [new Attendee(me, null, invite.MyStatus)] : [],
        };
        return parsed;
    }

    void Compose(List<CalendarEntry> found)
    {
        invites = found;
        Recompose();
    }

    /// <summary>
    /// Rebuilds Entries from scratch: merged sources, latest version per Id, minus hidden invite
    /// Uids. Because of this, an optimistic Google change survives only if Apply also mirrored it
    /// into googleEntries.
    /// </summary>
    void Recompose()
    {
        var google = googleEntries.Values.SelectMany(e => e).ToList();
        Entries = LatestVersions(Merged(invites, google, LocalCalendar.Shared.Entries())).Where(e => !hiddenInvites.Contains(e.Event.Uid)).ToList();
        EventReminders.Shared.Reschedule();
        Notify();
    }

    /// <summary>
    /// Google's events, local events Google doesn't have, and invites neither has.
    /// </summary>
    public static List<CalendarEntry> Merged(List<CalendarEntry> invites, List<CalendarEntry> google, List<CalendarEntry> local)
    {
        // Precedence is by Uid: Google first, then local events Google lacks, then invites neither
        // has. For example, an invite and a Google event sharing Uid X yield only the Google
        // entry. A local event with Uid Y that Google lacks is kept, and any invite with Uid Y is
        // dropped.
        var fromGoogle = google.Select(e => e.Event.Uid).ToHashSet();
        var importedHere = local.Where(e => !fromGoogle.Contains(e.Event.Uid)).ToList();
        var known = fromGoogle.Concat(importedHere.Select(e => e.Event.Uid)).ToHashSet();
        return google.Concat(importedHere).Concat(invites.Where(e => !known.Contains(e.Event.Uid))).ToList();
    }

    /// <summary>
    /// One per event, the latest version, with cancelled series dropped.
    /// </summary>
    public static List<CalendarEntry> LatestVersions(List<CalendarEntry> entries)
    {
        // For each Id, the highest Sequence wins. Ties go to a non-reply over a reply, then to the
        // most recently received. A cancelled master (no RecurrenceId) then removes every entry
        // with its Uid, overrides included.
        var latest = entries.GroupBy(e => e.Id)
            .Select(g => g.OrderByDescending(e => e.Event.Sequence).ThenBy(e => e.IsReply ? 1 : 0)
                          .ThenByDescending(e => e.Received).First()).ToList();
        var cancelled = latest.Where(e => e.Event.RecurrenceId is null && e.Event.IsCancelled).Select(e => e.Event.Uid).ToHashSet();
        return [.. latest.Where(e => !cancelled.Contains(e.Event.Uid)).OrderBy(e => e.Event.Start)];
    }

    public static List<CalendarOccurrence> Occurrences(IEnumerable<CalendarEntry> entries, DateTimeOffset from, DateTimeOffset to)
    {
        // Materializes once, because the entries are walked twice.
        var list = entries as IList<CalendarEntry> ?? entries.ToList();
        // The first pass records, per Uid, the RecurrenceId of every override, cancelled ones
        // included. That lets the second pass hide the master's original slot even when the
        // override itself produces nothing.
        var moved = new Dictionary<string, List<DateTimeOffset>>();
        foreach (var entry in list)
        {
            if (entry.Event.RecurrenceId is { } at)
            {
                if (!moved.TryGetValue(entry.Event.Uid, out var ids)) moved[entry.Event.Uid] = ids = [];
                ids.Add(at);
            }
        }
        var found = new List<CalendarOccurrence>();
        foreach (var entry in list)
        {
            var invite = entry.Event;
            if (invite.RecurrenceId is not null && invite.IsCancelled) continue;
            var length = invite.End is { } end ? end - invite.Start : (TimeSpan?)null;
            // Only a master looks up overrides; for an override, and for a master with none,
            // overridden is null. For example, a weekly Monday 9:00 master with an override at
            // RecurrenceId Monday 9:00 moved to Tuesday drops its Monday instance, and the
            // override's own expansion supplies Tuesday.
            if (invite.RecurrenceId is not null || !moved.TryGetValue(invite.Uid, out var overridden)) { overridden = null; }
            foreach (var start in invite.Occurrences(from, to))
            {
                if (overridden is not null && overridden.Any(s => invite.IsOccurrence(start, s))) continue;
                found.Add(new CalendarOccurrence(entry, start, length is { } l ? start + l : null));
            }
        }
        return found.OrderBy(o => o.Start).ToList();
    }

    /// <summary>
    /// Expands only the current day and drops occurrences that have already ended. An occurrence
    /// without an end counts as 24 hours if all-day and one hour otherwise. Declined ones are left
    /// out, and all-day ones come first. It reads Entries, so hidden calendars still count here.
    /// </summary>
    public List<CalendarOccurrence> Today(DateTimeOffset? at = null)
    {
        var now = at ?? DateTimeOffset.Now;
        var today = CalendarTime.StartOfDay(now);
        return Occurrences(Entries, today, CalendarTime.AddDays(today, 1))
            .Where(o => (o.End ?? o.Start.AddHours(o.Event.IsAllDay ? 24 : 1)) > now && Response(o.Entry) != InviteResponse.Declined)
            .OrderBy(o => o.Event.IsAllDay ? 0 : 1) // all-day first
            .ThenBy(o => o.Start).ToList();
    }

    public bool ShowsDeclined
    {
        // Defaults to showing declined events when the setting has never been written.
        get => AppSettings.GetBool("calendarShowsDeclined", true);
        set { AppSettings.Set("calendarShowsDeclined", value); Notify(); }
    }

    /// <summary>
    /// Reads each account that GoogleCalendar.Reads accepts, after dropping the data of accounts
    /// that no longer exist. A missing token or a NotAllowed failure clears the account and marks
    /// it as needing sign-in. Any other failure only records the message, so the previously read
    /// entries stay in place.
    /// </summary>
    async Task LoadGoogle()
    {
        var accounts = AccountStore.Shared.Accounts.Where(GoogleCalendar.Reads).ToList();
        foreach (var gone in googleEntries.Keys.Where(id => accounts.All(a => a.Id != id)).ToList()) { googleEntries.Remove(gone); GoogleCalendars.Remove(gone); GoogleStatus.Remove(gone); }
        var from = DateTimeOffset.Now - GooglePast;
        var to = DateTimeOffset.Now + GoogleAhead;

        foreach (var account in accounts)
        {
            try
            {
                var token = await Token(account) ?? throw GoogleCalendar.Failure.NotAllowed();
                // Captured just before the read. If any edit or queued write bumps generation
                // while the read is out, the events read may miss or contradict that change.
                var edits = generation;
                var read = await GoogleCalendar.ReadAll(token, from, to, account.Email);
                GoogleCalendars[account.Id] = read.Calendars;
                GoogleStatus[account.Id] = new GoogleCalendarStatus.Ready(read.Calendars.Count(c => c.Info.CanWrite));
                // The calendar list and status from the stale read are still stored, but its
                // events are thrown away. Another pass is asked for only when no write is in
                // flight.
                if (edits != generation) { if (inFlight == 0) reloadWanted = true; continue; }
                // Entries from calendars the read reports as skipped are carried over from the
                // previous read. Every other entry is replaced by what was just read.
                var skipped = (googleEntries.GetValueOrDefault(account.Id) ?? new()).Where(e => e.Google is not null && read.Skipped.ContainsKey(e.Google.CalendarId)).ToList();
                googleEntries[account.Id] = skipped.Concat(read.Events.Select(e => new CalendarEntry { Event = e.Invite, AccountId = account.Id, Received = e.Updated, Google = e.Ref })).ToList();
            }
            catch (GoogleCalendar.Failure f) when (f.IsNotAllowed)
            {
                googleEntries.Remove(account.Id); GoogleCalendars.Remove(account.Id); GoogleStatus[account.Id] = new GoogleCalendarStatus.NeedsSignIn();
            }
            catch (Exception e) { GoogleStatus[account.Id] = new GoogleCalendarStatus.Failed(e.Message); }
        }
    }

    /// <summary>
    /// Yields null when no token provider is set or the provider throws; callers turn null into a
    /// NotAllowed failure.
    /// </summary>
    static async Task<string?> Token(MailAccount account) { try { return GoogleCalendar.TokenProvider is { } read ? await read(account) : null; } catch (Exception) { return null; } }

    /// <summary>
    /// Replies are offered only for non-local REQUEST events that aren't cancelled, whose account
    /// exists, whose organizer is someone other than the account, and that can be answered, either
    /// through Google or through the invite's reply data.
    /// </summary>
    public bool CanRespond(CalendarEntry entry) => entry.Local is null && (Account(entry.AccountId) is { } account)
        && entry.Event.OrganizerEmail is { } organizer && entry.Event.Kind == "REQUEST" && !entry.Event.IsCancelled
        && (entry.Google is not null || entry.Event.ReplyLines.Count > 0)
        && !organizer.Equals(account.Email, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Your last choice, the account's own line when there is none, unanswered otherwise.
    /// </summary>
    public InviteResponse? Response(CalendarEntry entry)
    {
        // A stored choice wins. Otherwise the answer is the status on the attendee whose address
        // matches the account, compared case-insensitively, or null when the account is gone or
        // the invite has no such line.
        if (responses.TryGetValue(entry.Id, out var chosen)) return chosen;
        if (Account(entry.AccountId) is not { } account) return null;
        return InviteResponses.FromRaw(entry.Event.Attendees.FirstOrDefault(a => a.Email.Equals(account.Email, StringComparison.OrdinalIgnoreCase))?.Status);
    }

    public bool IsResponding(CalendarEntry entry) => responding.Contains(entry.Id);

    /// <summary>
    /// The choice is stored and shown before sending, and a failure restores the previous stored
    /// choice (or removes it) and shows the error as a notice. The responding set stops a second
    /// reply to the same entry while one is in flight. Google events answer through the API. Other
    /// invites get a mail reply with an iCalendar REPLY attachment, threaded to the original
    /// Message-ID and sent over SMTP on a background task.
    /// </summary>
    public async Task Respond(InviteResponse response, CalendarEntry entry)
    {
        if (!CanRespond(entry) || Account(entry.AccountId) is not { } account || entry.Event.OrganizerEmail is not { } organizer) return;
        if (!responding.Add(entry.Id)) return;
        var previous = responses.TryGetValue(entry.Id, out var old) ? (InviteResponse?)old : null;
        SetResponse(response, entry.Id);
        try
        {
            if (entry.Google is { } reference)
            {
                var token = await Token(account) ?? throw GoogleCalendar.Failure.NotAllowed();
                await GoogleCalendar.Respond(response, reference, token);
                Say(SentText(response, entry.Event.Title));
            }
            else
            {
                // Uses the address as the invite spells it, so the REPLY names the same attendee,
                // and falls back to the account address.
                var me = entry.Event.Attendees.FirstOrDefault(a => a.Email.Equals(account.Email, StringComparison.OrdinalIgnoreCase))?.Email ?? account.Email;
                var alias = string.IsNullOrWhiteSpace(account.Label) ? null : account.Label;
                var reply = new OutgoingMessage(new MailAddress("", account.Email)) { To = [new MailAddress("", organizer)], Subject = $"{InviteResponses.SubjectPrefix(response)}: {entry.Event.Title}",
                    PlainText = response switch { InviteResponse.Accepted => $"{me} has accepted this invitation.", InviteResponse.Tentative => $"{me} has tentatively accepted this invitation.", _ => $"{me} has declined this invitation." } };
                var text = ICalendar.Reply(entry.Event, me, alias, response);
                reply.Attachments.Add(new("invite.ics", $"text/calendar; method=REPLY; charset=utf-8", Encoding.UTF8.GetBytes(text)));
                var id = entry.Message?.MessageId;
                if (id is not null) { reply.InReplyTo = id; reply.References = [id]; }
                // Screenshot mode reports success without sending, and the finally block still
                // clears responding and notifies.
                if (ScreenshotMode.IsOn) { Say(SentText(response, entry.Event.Title)); return; }
                var password = await MailAuth.Secret(account) ?? throw new AccountException("Obdevel.email can't find this account's password.");
                var data = MimeBuilder.Build(reply);
                await Task.Run(() => SmtpSender.Send(account, password, data, account.Email, reply.AllRecipients));
                Say(SentText(response, entry.Event.Title));
            }
        }
        catch (Exception error) { SetResponse(previous, entry.Id); Say(error.Message, true); }
        finally { responding.Remove(entry.Id); Notify(); }
    }

    /// <summary>
    /// A null response removes the stored choice. The whole dictionary is rewritten each time, and
    /// reminders are rescheduled because declined events may drop out.
    /// </summary>
    void SetResponse(InviteResponse? response, string id)
    {
        if (response is { } chosen) responses[id] = chosen; else responses.Remove(id);
        WriteJson("calendarResponses", responses.ToDictionary(p => p.Key, p => InviteResponses.Raw(p.Value)));
        EventReminders.Shared.Reschedule();
        Notify();
    }

    static string SentText(InviteResponse response, string title) => response switch
    {
        InviteResponse.Accepted => $"Accepted “{title}”", InviteResponse.Tentative => $"Replied Maybe to “{title}”", _ => $"Declined “{title}”",
    };

    /// <summary>
    /// What every pane shows instead of <see cref="Entries"/>: declined events left out per the
    /// switch and hidden calendars dropped.
    /// </summary>
    public List<CalendarEntry> VisibleEntries
    {
        get
        {
            bool declined = ShowsDeclined;
            // When nothing is hidden and declined events show, Entries is used as it is.
            // WithoutCopies always returns a new list, so adding Pending never changes Entries.
            var shown = HiddenSources.Count == 0 & declined ? Entries
                : Entries.Where(e => !HiddenSources.Contains(SourceId(e)) && (declined || Response(e) != InviteResponse.Declined)).ToList();
            var result = WithoutCopies(shown);
            if (Pending is not null) result.Add(Pending.Entry);
            return result;
        }
    }

    public bool IsShown(CalendarSource source) => !HiddenSources.Contains(source.Id);

    public void Toggle(CalendarSource source)
    {
        // Remove returns false when the source wasn't hidden, in which case it is added; one call
        // flips the state. Sorting gives stable persisted JSON.
        if (!HiddenSources.Remove(source.Id)) HiddenSources.Add(source.Id);
        WriteJson("calendarHiddenSources", HiddenSources.OrderBy(s => s, StringComparer.Ordinal).ToList());
        Notify();
    }

    /// <summary>
    /// Collapses entries that look identical: same trimmed lowercase title, UTC start and end,
    /// all-day flag, lowercase location and recurrence id, with -1 standing for a missing end or
    /// recurrence id. The first copy keeps its place. A later copy replaces it only when the kept
    /// one can't be edited and the later one can, so an editable Google copy beats an invite copy
    /// of the same meeting.
    /// </summary>
    List<CalendarEntry> WithoutCopies(List<CalendarEntry> entries)
    {
        var kept = new List<CalendarEntry>(entries.Count);
        var atOf = new Dictionary<string, int>();
        foreach (var entry in entries)
        {
            var e = entry.Event;
            var key = string.Join("|", e.Title.Trim().ToLowerInvariant(), e.Start.UtcTicks, e.End?.UtcTicks ?? -1,
                e.IsAllDay ? "1" : "0", (e.Location ?? "").ToLowerInvariant(), e.RecurrenceId?.UtcTicks ?? -1);
            if (atOf.TryGetValue(key, out var at))
            { if (!CanEdit(kept[at]) && CanEdit(entry)) kept[at] = entry; }
            else
            {
                atOf[key] = kept.Count;
                kept.Add(entry);
            }
        }
        return kept;
    }

    /// <summary>
    /// The ids built here must match those made in SidebarGroups and SourceId(CalendarTarget),
    /// because HiddenSources stores them. Account ids are upper-cased in every form.
    /// </summary>
    public static string SourceId(CalendarEntry entry)
    {
        if (entry.Local is { } local) return LocalSourceId(local.CalendarId);
        if (entry.Google is { } reference) return entry.AccountId.ToString().ToUpperInvariant() + "|google|" + reference.CalendarId;
        return entry.AccountId.ToString().ToUpperInvariant() + "|invites";
    }

    public static string LocalSourceId(string calendarId) => "apple|" + calendarId;

    public static string SourceId(CalendarTarget target)
        => target.Kind == CalendarKind.Local ? LocalSourceId(target.CalendarId) : target.AccountId.ToString().ToUpperInvariant() + "|google|" + target.CalendarId;
    /// <summary>
    /// The first group lists local calendars sorted by title. Each account then gets only the
    /// Google calendars that have entries in Entries, in first-seen order, using the calendar info
    /// from the first entry that carries it. They are ordered primary first, named before unnamed,
    /// then by name or id. Unnamed ones become "Shared", "Shared 2" and so on. An Invites source is
    /// added when the account has entries with neither reference, or no Google calendars at all.
    /// </summary>
    public List<CalendarSidebarGroup> SidebarGroups()
    {
        var groups = new List<CalendarSidebarGroup>
        {
            new("apple|local", "On this PC", null, LocalCalendar.Shared.Calendars.OrderBy(c => c.Title, StringComparer.CurrentCultureIgnoreCase)
                .Select(c => new CalendarSource(LocalSourceId(c.Id), LocalCalendar.AccountId, c.Title, c.Color)).ToList()),
        };
        foreach (var account in AccountStore.Shared.Accounts)
        {
            var mine = Entries.Where(e => e.AccountId == account.Id).ToList();
            var held = new List<string>();
            var info = new Dictionary<string, GoogleCalendarInfo>();
            foreach (var reference in mine.Select(e => e.Google).Where(g => g is not null).Select(g => g!))
            {
                if (!held.Contains(reference.CalendarId)) held.Add(reference.CalendarId);
                if (reference.Calendar is not null && !info.ContainsKey(reference.CalendarId)) info[reference.CalendarId] = reference.Calendar;
            }
            var bare = mine.Any(e => e.Google is null && e.Local is null);
            var calendars = held.Select(id => (id, Name: info.GetValueOrDefault(id)?.Name ?? CalendarName(id, account),
                    Primary: info.GetValueOrDefault(id)?.IsPrimary ?? id.Equals(account.Email, StringComparison.OrdinalIgnoreCase))).ToList();
            int shared = 0;
            var sources = calendars.OrderBy(c => c.Primary ? 0 : 1).ThenBy(c => c.Name is null ? 1 : 0).ThenBy(c => c.Name ?? c.id, StringComparer.CurrentCultureIgnoreCase)
                .Select(c =>
                {
                    var named = c.Name;
                    if (named is null) named = ++shared == 1 ? "Shared" : $"Shared {shared}";
                    return new CalendarSource(account.Id.ToString().ToUpperInvariant() + "|google|" + c.id, account.Id, named, info.GetValueOrDefault(c.id)?.Color);
                }).ToList();
            if (bare || held.Count == 0) sources.Add(new(account.Id.ToString().ToUpperInvariant() + "|invites", account.Id, "Invites", null));
            groups.Add(new(account.Id.ToString().ToUpperInvariant(), account.DisplayName, account.Id, sources));
        }
        return groups;
    }

    /// <summary>
    /// The account's own address names its primary calendar. Ids containing the holiday, contacts
    /// or weather markers get fixed names. Group and import ids return null, which SidebarGroups
    /// turns into "Shared". Anything else shows the raw id.
    /// </summary>
    static string? CalendarName(string id, MailAccount account)
    {
        var lower = id.ToLowerInvariant();
        if (lower == account.Email.ToLowerInvariant()) return account.Email;
        if (lower.Contains("#holiday")) return "Holidays";
        if (lower.Contains("#contacts")) return "Birthdays";
        if (lower.Contains("#weather")) return "Weather";
        if (lower.Contains("@group.") || lower.Contains("@import.")) return null;
        return id;
    }

    /// <summary>
    /// The month grid is 42 days, six weeks, starting on the week start that contains the 1st. Each
    /// visible occurrence marks every day of its span inside the grid. For example, with the grid
    /// starting Jan 29, an event from Jan 30 to Feb 2 marks Jan 30, Jan 31, Feb 1 and Feb 2.
    /// </summary>
    public HashSet<DateTime> BusyDays(DateTime month)
    {
        var firstGrid = CalendarTime.WeekStart(new DateTime(month.Year, month.Month, 1));
        var afterGrid = firstGrid.AddDays(42);
        var busy = new HashSet<DateTime>();
        foreach (var occurrence in Occurrences(VisibleEntries, CalendarTime.StartOfDay(firstGrid), CalendarTime.StartOfDay(afterGrid)))
        {
            var span = new CalendarSpan(occurrence);
            for (var day = span.First < firstGrid ? firstGrid : span.First; day <= span.Last && day < afterGrid; day = day.AddDays(1))
                busy.Add(day);
        }
        return busy;
    }

    public List<CalendarTarget> WritableCalendars => [.. GoogleWritable, .. LocalTargets];

    List<CalendarTarget> GoogleWritable
    {
        get
        {
            // Writable calendars across every account, primaries first, otherwise in the order
            // GoogleSources gives.
            var all = AccountStore.Shared.Accounts.SelectMany(account => GoogleSources(account.Id).Where(s => s.Info.CanWrite).Select(s => Target(s, account.Id))).ToList();
            return [.. all.Where(t => t.IsPrimary), .. all.Where(t => !t.IsPrimary)];
        }
    }

    List<CalendarTarget> LocalTargets
    {
        get
        {
            var calendar = LocalCalendar.Shared;
            var all = calendar.Calendars.Select(c => LocalTarget(c, c.Id == calendar.DefaultCalendarId)).ToList();
            return [.. all.Where(t => t.IsPrimary), .. all.Where(t => !t.IsPrimary)];
        }
    }

    static CalendarTarget LocalTarget(LocalCalendarInfo info, bool isDefault)
        => new() { AccountId = LocalCalendar.AccountId, CalendarId = info.Id, Name = info.Title, ColorHex = info.Color, IsPrimary = isDefault, Kind = CalendarKind.Local, SourceTitle = "On this PC" };

    /// <summary>
    /// Preference order: the local default calendar, then the first writable Google calendar, then
    /// any local calendar. Null leaves CanStartNewEvent false.
    /// </summary>
    public CalendarTarget? DefaultTarget => LocalTargets.FirstOrDefault(t => t.IsPrimary) ?? GoogleWritable.FirstOrDefault() ?? LocalTargets.FirstOrDefault();

    /// <summary>
    /// A new event needs a calendar to land in.
    /// </summary>
    public bool CanStartNewEvent => DefaultTarget is not null;

    /// <summary>
    /// The calendars <paramref name="movableFrom"/> can be saved to.
    /// </summary>
    public List<CalendarTarget> Calendars(CalendarTarget movableFrom) => WritableCalendars.Where(movableFrom.CanMove).ToList();

    /// <summary>
    /// Uses the list from the last read when there is one. Otherwise it derives one source per
    /// calendar id from entries that carry calendar info, primary first then by name, each given
    /// the local time zone.
    /// </summary>
    List<GoogleCalendar.Source> GoogleSources(Guid accountId)
    {
        if (GoogleCalendars.TryGetValue(accountId, out var full)) return full;
        var seen = new HashSet<string>();
        return Entries.Where(e => e.AccountId == accountId && e.Google?.Calendar is not null && seen.Add(e.Google.CalendarId))
            .Select(e => new GoogleCalendar.Source(e.Google!.CalendarId, e.Google.Calendar!, TimeZoneInfo.Local)).OrderBy(s => s.Info.IsPrimary ? 0 : 1).ThenBy(s => s.Info.Name).ToList();
    }

    static CalendarTarget Target(GoogleCalendar.Source source, Guid accountId) => new()
    { AccountId = accountId, CalendarId = source.Id, Name = source.Info.Name, ColorHex = source.Info.Color, IsPrimary = source.Info.IsPrimary };

    /// <summary>
    /// The calendar this event is in.
    /// </summary>
    public CalendarTarget? TargetOf(CalendarEntry entry)
    {
        if (entry.Local is { } local)
        {
            var c = LocalCalendar.Shared; var info = c.Calendar(local.CalendarId);
            return LocalTarget(info, info.Id == c.DefaultCalendarId);
        }
        if (entry.Google is not { } reference) return null;
        if (GoogleSources(entry.AccountId).FirstOrDefault(s => s.Id == reference.CalendarId) is { } source) return Target(source, entry.AccountId);
        // A calendar missing from the known list still gets a target, built from the reference,
        // named by its id when there is no info, and non-primary by default.
        return new() { AccountId = entry.AccountId, CalendarId = reference.CalendarId, Name = reference.Calendar?.Name ?? reference.CalendarId, ColorHex = reference.Calendar?.Color, IsPrimary = reference.Calendar?.IsPrimary ?? false };
    }

    GoogleCalendarInfo? Info(CalendarTarget target) => GoogleSources(target.AccountId).FirstOrDefault(s => s.Id == target.CalendarId)?.Info;

    /// <summary>
    /// Local events are editable unless cancelled. A Google event needs the user as organizer, a
    /// live account and a writable calendar, judged from the calendar list first and then from the
    /// reference's own info. With neither known, the answer is false.
    /// </summary>
    public bool CanEdit(CalendarEntry entry)
    {
        if (entry.Local is not null) return !entry.Event.IsCancelled;
        if (entry.Google is not { IsOrganizer: true } reference || entry.Event.IsCancelled || Account(entry.AccountId) is null) return false;
        return (GoogleSources(entry.AccountId).FirstOrDefault(s => s.Id == reference.CalendarId)?.Info ?? reference.Calendar)?.CanWrite ?? false;
    }

    public CalendarDraft? Draft(CalendarOccurrence occurrence)
    {
        if (!CanEdit(occurrence.Entry) || TargetOf(occurrence.Entry) is not { } target) return null;
        return Draft(occurrence, target, Account(occurrence.Entry.AccountId)?.Email ?? "");
    }

    /// <summary>
    /// A missing end defaults to one day for all-day events and one hour otherwise. The user's own
    /// address is left out of the invitees. Only local masters carry their rule into the draft, so
    /// Google events and overrides are edited without one.
    /// </summary>
    public static CalendarDraft Draft(CalendarOccurrence occurrence, CalendarTarget target, string me)
    {
        var invite = occurrence.Event;
        var end = occurrence.End ?? (invite.IsAllDay ? CalendarTime.AddDays(occurrence.Start, 1) : occurrence.Start.AddHours(1));
        return new() { Title = invite.Title, Location = invite.Location ?? "", Notes = invite.Notes ?? "",
            Start = occurrence.Start, End = end, IsAllDay = invite.IsAllDay, Target = target,
            Invitees = invite.Attendees.Select(a => a.Email).Where(e => !e.Equals(me, StringComparison.OrdinalIgnoreCase)).ToList(),
            AddsVideoCall = invite.MeetingUrl is not null,
            Rule = occurrence.Entry.Local is not null && invite.RecurrenceId is null ? invite.Rule : null };
    }

    /// <summary>
    /// An all-day start snaps to the start of its day. The default end is one day later, or one
    /// hour after the requested start for a timed event.
    /// </summary>
    public CalendarDraft? NewDraft(DateTimeOffset start, DateTimeOffset? end = null, bool isAllDay = false)
    {
        if (DefaultTarget is not { } target) return null;
        var clipped = isAllDay ? CalendarTime.StartOfDay(start) : start;
        return new() { Title = "New Event", Start = clipped, End = end ?? (isAllDay ? CalendarTime.AddDays(clipped, 1) : start.AddHours(1)),
            IsAllDay = isAllDay, Target = target };
    }

    /// <summary>
    /// Writes a new event to the draft's own calendar.
    /// </summary>
    public CalendarOccurrence? CreateEvent(CalendarDraft draft)
    {
        // Local creates are synchronous. The change records the created Uid and its snapshot, and
        // the master entry is looked up again after Recompose to build the returned occurrence.
        if (draft.Target.Kind == CalendarKind.Local)
        {
            var uid = LocalCalendar.Shared.Create(draft);
            var localChange = new CalendarChange { Name = "New Event", AccountId = LocalCalendar.AccountId,
                LocalUids = [uid], LocalAfter = LocalCalendar.Shared.Snapshot([uid]) };
            Remember(localChange);
            Recompose();
            var entry = Entries.FirstOrDefault(e => e.Event.Uid == uid && e.Event.RecurrenceId is null);
            return entry is null ? null : new CalendarOccurrence(entry, entry.Event.Start, entry.Event.End);
        }
        if (Account(draft.Target.AccountId) is not { } account) return null;
        // The event id is made here, so the optimistic entry and the server's event share it, and
        // the abandoned set can be keyed on it if the create fails.
        var eventId = GoogleCalendar.NewEventId();
        var fields = Fields(draft);
        var created = NewEntry(draft, eventId, Info(draft.Target), account.Email, null);
        var change = new CalendarChange { Name = "New Event", AccountId = account.Id, After = [created] };
        Commit(change, eventId, $"Couldn’t save “{created.Event.Title}” to Google Calendar",
            token => GoogleCalendar.Create(fields, eventId, draft.Target.CalendarId, created.Google?.Calendar, account.Email, token));
        return new CalendarOccurrence(created, created.Event.Start, created.Event.End);
    }

    /// <summary>
    /// Keeps the copy in the same calendar when that calendar is writable, otherwise uses the
    /// default. Invitees and rule are dropped, and CreateEvent makes the copy undoable.
    /// </summary>
    public CalendarOccurrence? DuplicateEvent(CalendarOccurrence occurrence)
    {
        var me = Account(occurrence.Entry.AccountId)?.Email ?? "";
        var target = TargetOf(occurrence.Entry) is { } here && WritableCalendars.Any(w => w.Id == here.Id)
            ? here : DefaultTarget;
        if (target is null) return null;
        var copy = (Draft(occurrence, target, me) with { Invitees = [], Rule = null });
        return CreateEvent(copy);
    }

    public string? UpdateEvent(CalendarOccurrence occurrence, CalendarDraft draft, RecurrenceScope scope)
        => Edit(occurrence, draft, scope, "Edit Event");

    /// <summary>
    /// Reuses Edit with only the times changed. It returns null when the occurrence isn't editable.
    /// </summary>
    public string? MoveEvent(CalendarOccurrence occurrence, DateTimeOffset start, DateTimeOffset end, bool isAllDay, RecurrenceScope scope)
        => Draft(occurrence) is { } current ? Edit(occurrence, current with { Start = start, End = end, IsAllDay = isAllDay }, scope, "Move Event") : null;

    /// <summary>
    /// Returns the id of the occurrence to select after the edit, or null. For local events, each
    /// field is set only when it changed; an empty Recurrence string clears the rule, and a
    /// non-repeating event is always edited as ThisEvent. For Google events, new versions of every
    /// affected member are shown at once and the write is queued; Settle may later rename the
    /// returned id through Renamed.
    /// </summary>
    string? Edit(CalendarOccurrence occurrence, CalendarDraft draft, RecurrenceScope scope, string name)
    {
        if (!CanEdit(occurrence.Entry) || Draft(occurrence) is not { } current) return null;
        if (!current.Target.CanMove(draft.Target)) { Say("Events can only move to a calendar of the same account", true); return null; }
        var entry = occurrence.Entry;
        if (entry.Local is not null)
        {
            var fields = new LocalCalendar.Fields
            {
                Title = draft.Title != current.Title ? draft.Title : null,
                Location = draft.Location != current.Location ? draft.Location : null,
                Notes = draft.Notes != current.Notes ? draft.Notes : null,
                Times = (draft.Start != current.Start || draft.End != current.End || draft.IsAllDay != current.IsAllDay)
                    ? new(draft.Start, draft.End, draft.IsAllDay) : null,
                CalendarId = draft.Target.CalendarId != current.Target.CalendarId ? draft.Target.CalendarId : null,
                Recurrence = draft.Rule?.Text() != current.Rule?.Text() ? (draft.Rule?.Text() ?? "") : null,
            };
            // Nothing changed, so the original occurrence stays selected and no undo step is
            // recorded.
            if (fields.IsEmpty) return occurrence.Id;
            var events = LocalCalendar.Shared;
            var before = events.Snapshot([entry.Event.Uid]);
            var touched = events.Edit(entry, occurrence.Start, fields, entry.Repeats ? scope : RecurrenceScope.ThisEvent);
            Remember(new CalendarChange { Name = name, AccountId = LocalCalendar.AccountId, LocalUids = touched, LocalBefore = before, LocalAfter = events.Snapshot(touched) });
            Recompose();
            return Follow(occurrence, draft.Start, touched);
        }
        if (entry.Google is not { } reference || Account(entry.AccountId) is not { } account) return null;
        var googleFields = Fields(current, draft, entry.Event.MeetingUrl is not null);
        var destination = draft.Target.CalendarId == reference.CalendarId ? null : draft.Target.CalendarId;
        if (googleFields.IsEmpty && destination is null) return occurrence.Id;
        // Moving one member of a series to another calendar isn't offered, so any calendar change
        // to a series applies to all of it.
        if (destination is not null && reference.SeriesId is not null) scope = RecurrenceScope.AllEvents;
        var members = Members(entry, Entries, scope);
        var afterVersions = members.Select(m => Applying(googleFields, m, occurrence.Start, destination is null ? null : (destination, Info(draft.Target)!), account.Email)).ToList();
        var change = new CalendarChange { Name = name, AccountId = entry.AccountId, Before = members, After = afterVersions };
        Commit(change, reference.EventId, $"Couldn’t save “{draft.Title}” to Google Calendar",
            token => GoogleCalendar.Update(reference, occurrence.Start, entry.Event.RecurrenceId, googleFields, destination, scope, account.Email, token));
        return new CalendarOccurrence(entry, draft.Start, draft.End).Id;
    }

    /// <summary>
    /// Searches the touched Uids from the day before the new start to two days after it. An
    /// occurrence at exactly the new start wins, otherwise the nearest one. For example, a move to
    /// Tuesday 10:00 searches Monday 00:00 to Thursday 00:00.
    /// </summary>
    string? Follow(CalendarOccurrence occurrence, DateTimeOffset start, HashSet<string> touched)
    {
        var day = CalendarTime.StartOfDay(start);
        var occurrences = Occurrences(Entries.Where(e => touched.Contains(e.Event.Uid)), CalendarTime.AddDays(day, -1), CalendarTime.AddDays(day, 2));
        var match = occurrences.FirstOrDefault(o => o.Start == start)
            ?? occurrences.OrderBy(o => Math.Abs((o.Start - start).TotalSeconds)).FirstOrDefault();
        return match?.Id;
    }

    /// <summary>
    /// A non-repeating local event is deleted with AllEvents. For Google, the affected members are
    /// removed from view at once and the delete is queued.
    /// </summary>
    public void DeleteEvent(CalendarOccurrence occurrence, RecurrenceScope scope)
    {
        var entry = occurrence.Entry;
        if (!CanEdit(entry)) return;
        if (entry.Local is not null)
        {
            var events = LocalCalendar.Shared;
            var beforeEdit = events.Snapshot([entry.Event.Uid]);
            var touched = events.Delete(entry, occurrence.Start, entry.Repeats ? scope : RecurrenceScope.AllEvents);
            Remember(new CalendarChange { Name = "Delete Event", AccountId = LocalCalendar.AccountId,
                LocalUids = touched, LocalBefore = beforeEdit, LocalAfter = events.Snapshot(touched) });
            Recompose();
            return;
        }
        if (entry.Google is not { } reference) return;
        var members = Members(entry, Entries, scope);
        var change = new CalendarChange { Name = "Delete Event", AccountId = entry.AccountId, Before = members };
        Commit(change, reference.EventId, $"Couldn’t delete “{entry.Event.Title}” from Google Calendar",
            token => GoogleCalendar.Delete(reference, entry.Event.RecurrenceId, scope, token));
    }

    /// <summary>
    /// Hides every entry with this Uid without any network call. Undo and redo toggle the hidden
    /// flag through Replay.
    /// </summary>
    public void HideInvite(CalendarEntry entry)
    {
        var uid = entry.Event.Uid;
        var before = Entries.Where(e => e.Event.Uid == uid).ToList();
        var change = new CalendarChange { Name = "Delete Event", AccountId = entry.AccountId, Before = before, HiddenInvite = uid };
        SetHidden(uid, true);
        Apply(change.After, change.Before, change.AccountId);
        Remember(change);
    }

    public bool CanUndo => undoStack.Count > 0;
    public bool CanRedo => redoStack.Count > 0;
    public string? UndoName => undoStack.LastOrDefault()?.Name;
    public string? RedoName => redoStack.LastOrDefault()?.Name;

    /// <summary>
    /// The change moves to the redo stack before Replay runs, which lets a failed replay know which
    /// stack to put it back on.
    /// </summary>
    public void Undo()
    {
        if (undoStack.Count == 0) return;
        var change = undoStack[^1];
        undoStack.RemoveAt(undoStack.Count - 1);
        redoStack.Add(change);
        Replay(change, forward: false);
    }

    public void Redo()
    {
        if (redoStack.Count == 0) return;
        var change = redoStack[^1];
        redoStack.RemoveAt(redoStack.Count - 1);
        undoStack.Add(change);
        Replay(change, forward: true);
    }

    /// <summary>
    /// A local change restores the matching snapshot. Otherwise the before and after lists swap
    /// roles by direction and are applied at once, and a hidden-invite change ends there. A Google
    /// change then queues its stored operations. Because the queue is serial, the original write
    /// has stored Undo and Redo, or marked itself Failed, before this job runs. On failure the
    /// display reverts, and the change is dropped and put back on the stack it came from.
    /// </summary>
    void Replay(CalendarChange change, bool forward)
    {
        if (change.LocalUids is { } local)
        {
            LocalCalendar.Shared.Restore(local, forward ? change.LocalAfter : change.LocalBefore);
            Recompose(); return;
        }
        var (from, to) = forward ? (change.Before, change.After) : (change.After, change.Before);
        if (change.HiddenInvite is { } uid) SetHidden(uid, forward);
        Apply(to, from, change.AccountId);
        if (change.HiddenInvite is not null) { Recompose(); return; }
        Send(change.AccountId, async token =>
        {
            if (change.Failed) return;
            await GoogleCalendar.Run(forward ? change.Redo : change.Undo, token);
        }, _ => { Apply(from, to, change.AccountId); Forget(change); (forward ? redoStack : undoStack).Add(change); Say($"Couldn’t undo {change.Name} in Google Calendar", true); });
    }

    /// <summary>
    /// Keeps at most 50 changes by dropping the oldest, and any new change clears the redo history.
    /// </summary>
    void Remember(CalendarChange change)
    {
        undoStack.Add(change);
        if (undoStack.Count > UndoLimit) undoStack.RemoveAt(0);
        redoStack.Clear();
    }

    void Forget(CalendarChange change)
    {
        undoStack.Remove(change);
        redoStack.Remove(change);
    }

    /// <summary>
    /// Shows the change and records it before any network work. The queued job first checks whether
    /// this event's create already failed; if so, the change is dropped unsent. On failure, a
    /// failed create adds its id to abandoned so later edits to it are skipped. The display reverts
    /// only when the change isn't on the redo stack, since an undone change already shows Before.
    /// </summary>
    void Commit(CalendarChange change, string eventId, string failure, Func<string, Task<GoogleCalendar.Change>> work)
    {
        Apply(change.After, change.Before, change.AccountId);
        Remember(change);
        // Only a create has an empty Before list.
        var isNew = change.Before.Count == 0;
        Send(change.AccountId, async token =>
        {
            if (abandoned.Contains(eventId)) { change.Failed = true; Forget(change); return; }
            var result = await work(token);
            change.Undo = result.Undo; change.Redo = result.Redo;
            await Settle(change, result, token);
        }, _ =>
        {
            change.Failed = true;
            if (isNew) abandoned.Add(eventId);
            if (!redoStack.Contains(change)) Apply(change.Before, change.After, change.AccountId);
            Forget(change);
            Say(failure, true);
        });
    }

    /// <summary>
    /// One write at a time, in the order made.
    /// </summary>
    void Send(Guid accountId, Func<string, Task> work, Action<Exception> failed)
    {
        // Each job awaits the one before it, ignoring that job's exceptions, so writes run in
        // order and one failure doesn't stop the rest. inFlight counts jobs queued or running.
        // Bumping generation after each job tells an overlapping LoadGoogle that its read may be
        // stale. The token is fetched when the job runs, and a missing account or token goes to
        // the failure callback as NotAllowed.
        var previous = queue;
        inFlight++;
        queue = RunQueued();
        return;
        async Task RunQueued()
        {
            try { await previous; } catch (Exception) { }
            try
            {
                var token = AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == accountId) is { } account ? await Token(account) : null;
                if (token is null) throw GoogleCalendar.Failure.NotAllowed();
                await work(token);
            }
            catch (Exception e) { failed(e); }
            finally { inFlight--; generation++; }
        }
    }

    /// <summary>
    /// Replaces the optimistic entries with what the server returned: the single event, plus every
    /// instance of each touched series re-read within the Google window. Any failed series read
    /// leaves the optimistic entries as they are. Unless the change was undone meanwhile, the
    /// optimistic entries and older members of those series are swapped for the fresh ones. Renamed
    /// maps old occurrence ids to new ones, and change.After is updated so later undo and redo swap
    /// the server's versions.
    /// </summary>
    async Task Settle(CalendarChange change, GoogleCalendar.Change result, string token)
    {
        if (AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == change.AccountId) is not { } account) return;
        var fresh = new List<CalendarEntry>();
        if (result.Event is { } event1) fresh.Add(new() { Event = event1.Invite, AccountId = account.Id, Received = event1.Updated, Google = event1.Ref });
        var seriesIds = result.Series.Select(s => s.Item2).ToHashSet();
        foreach (var (calendarId, seriesId) in result.Series)
        {
            var info = GoogleSources(account.Id).FirstOrDefault(s => s.Id == calendarId)?.Info;
            try
            {
                var re = await GoogleCalendar.Instances(seriesId, calendarId, info, DateTimeOffset.Now - GooglePast, DateTimeOffset.Now + GoogleAhead, account.Email, token);
                fresh.AddRange(re.Select(e => new CalendarEntry { Event = e.Invite, AccountId = account.Id, Received = e.Updated, Google = e.Ref }));
            }
            catch (Exception) { return; }
        }
        if (result.Event is null && result.Series.Count == 0) return;
        var stale = Entries.Where(e => e.AccountId == account.Id && e.Google?.SeriesId is { } s && seriesIds.Contains(s)).ToList();
        if (!redoStack.Contains(change))
        {
            var renamed = RenamedOccurrences([.. change.After, .. stale], fresh);
            Apply(fresh, [.. change.After, .. stale], account.Id);
            if (renamed.Count > 0) Renamed?.Invoke(this, renamed);
        }
        change.After = fresh;
    }

    /// <summary>
    /// Matches entries by calendar id and start time in whole Unix seconds. For example, an
    /// optimistic entry in calendar c starting at second 1000 maps to whichever fresh entry has key
    /// c|1000, if that entry's occurrence id differs. When several fresh entries share a key, the
    /// last one wins.
    /// </summary>
    public static Dictionary<string, string> RenamedOccurrences(List<CalendarEntry> shown, List<CalendarEntry> fresh)
    {
        static string OccurrenceId(CalendarEntry l) => new CalendarOccurrence(l, l.Event.Start, l.Event.End).Id;
        static string CalendarKey(CalendarEntry m) => m.Google?.CalendarId ?? m.Local?.CalendarId ?? "";
        var byStart = new Dictionary<string, string>();
        foreach (var e in fresh) byStart[$"{CalendarKey(e)}|{e.Event.Start.ToUnixTimeSeconds()}"] = OccurrenceId(e);
        var renamed = new Dictionary<string, string>();
        foreach (var entry in shown)
        {
            var id = OccurrenceId(entry);
            if (byStart.TryGetValue($"{CalendarKey(entry)}|{entry.Event.Start.ToUnixTimeSeconds()}", out var moved) && moved != id)
                renamed[id] = moved;
        }
        return renamed;
    }

    /// <summary>
    /// Generation is bumped first, so a LoadGoogle already in flight discards its read.
    /// Google-backed entries are mirrored into googleEntries so the next Recompose keeps them, but
    /// only for an account that already has entries stored there.
    /// </summary>
    void Apply(List<CalendarEntry> added, List<CalendarEntry> removed, Guid accountId)
    {
        generation++;
        Entries = Swapping(Entries, removed, added);
        var gone = removed.Where(e => e.Google is not null).ToList();
        var came = added.Where(e => e.Google is not null).ToList();
        if (gone.Count > 0 || came.Count > 0)
        {
            if (googleEntries.TryGetValue(accountId, out var store))
                googleEntries[accountId] = Swapping(store, gone, came);
        }
        EventReminders.Shared.Reschedule();
        OnUi(Notify);
    }

    void SetHidden(string uid, bool hidden)
    {
        if (hidden) hiddenInvites.Add(uid); else hiddenInvites.Remove(uid);
        WriteJson("calendarHiddenInvites", hiddenInvites.OrderBy(u => u, StringComparer.Ordinal).ToList());
    }

    /// <summary>
    /// Both removed and added keys are removed before the added entries are appended, so re-adding
    /// an entry replaces it rather than duplicating it. For example, removing nothing and adding an
    /// entry with the same account and Id as an existing one leaves exactly one. The result is
    /// sorted by start.
    /// </summary>
    public static List<CalendarEntry> Swapping(List<CalendarEntry> entries, List<CalendarEntry> removed, List<CalendarEntry> added)
    {
        static string Key(CalendarEntry e) => $"{e.AccountId}|{e.Id}";
        var gone = removed.Concat(added).Select(Key).ToHashSet();
        return entries.Where(e => !gone.Contains(Key(e))).Concat(added).OrderBy(e => e.Event.Start).ToList();
    }

    /// <summary>
    /// ThisEvent, or an entry outside any Google series, affects only the entry. AllEvents takes
    /// every entry of the same account, calendar and series. Any other scope takes members whose
    /// recurrence id, or start when there is none, is at or after this one's. The entry itself is
    /// always included.
    /// </summary>
    public static List<CalendarEntry> Members(CalendarEntry entry, List<CalendarEntry> entries, RecurrenceScope scope)
    {
        if (scope == RecurrenceScope.ThisEvent || SeriesKey(entry) is not { } key) return [entry];
        var from = entry.Event.RecurrenceId ?? entry.Event.Start;
        var family = entries.Where(e => e.AccountId == entry.AccountId && SeriesKey(e) == key).ToList();
        var result = scope == RecurrenceScope.AllEvents ? family
            : family.Where(e => (e.Event.RecurrenceId ?? e.Event.Start) >= from).ToList();
        if (!result.Any(e => e.Id == entry.Id)) result.Add(entry);
        return result;
    }

    static string? SeriesKey(CalendarEntry entry) => entry.Google is { SeriesId: { } id } g ? "google|" + g.CalendarId + "|" + id : null;

    /// <summary>
    /// An empty title becomes "No Title", and an empty location or notes becomes null. New times
    /// come from GoogleRecurrence.Shifted, given the member's own start, the occurrence the edit
    /// started from and the new times, so each member of a series is shifted rather than pinned to
    /// one time. A calendar move rewrites the reference's calendar id and info.
    /// </summary>
    public static CalendarEntry Applying(GoogleCalendar.EventFields fields, CalendarEntry entry, DateTimeOffset movedFrom, (string Id, GoogleCalendarInfo Info)? calendar, string me)
    {
        var invite = entry.Event;
        if (fields.Title is { } title) invite = invite with { Title = title.Length == 0 ? "No Title" : title };
        if (fields.Location is { } location) invite = invite with { Location = location.Length == 0 ? null : location };
        if (fields.Notes is { } notes) invite = invite with { Notes = notes.Length == 0 ? null : notes };
        if (fields.Times is { } times)
        {
            var shifted = GoogleRecurrence.Shifted(invite.Start, movedFrom, times);
            invite = invite with { Start = shifted.Start, End = shifted.End, IsAllDay = shifted.IsAllDay, TimeZone = shifted.Zone };
        }
        if (fields.Invitees is { } invitees) invite = invite with { Attendees = Attendees(invitees, invite.Attendees, me) };
        var result = entry with { Event = invite, Received = DateTimeOffset.Now };
        if (calendar is { } to && entry.Google is { } reference) result = result with { Google = reference with { CalendarId = to.Id, Calendar = to.Info } };
        return result;
    }

    /// <summary>
    /// The guest list the form has, organizer first; others stay as they were, a new one asked with needs-action.
    /// </summary>
    public static List<Attendee> Attendees(IEnumerable<string> invitees, IReadOnlyList<Attendee> current, string me)
    {
        // An empty guest list yields no attendees at all, organizer included. Otherwise the user
        // comes first, with their existing record or as ACCEPTED, and duplicate addresses,
        // compared case-insensitively and including the user's own, are dropped. For example,
        // "a@x", "A@x" and the user's address yield the organizer plus one guest.
        var addresses = invitees.Select(i => i.Trim()).Where(i => i.Length > 0).ToList();
        if (addresses.Count == 0) return [];
        var organizer = current.FirstOrDefault(a => a.Email.Equals(me, StringComparison.OrdinalIgnoreCase)) ?? new Attendee(me, null, "ACCEPTED");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { me };
        var guests = addresses.Where(seen.Add).Select(email =>
            current.FirstOrDefault(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase)) ?? new Attendee(email, null, "NEEDS-ACTION"));
        return [organizer, .. guests];
    }

    /// <summary>
    /// Sends every field, as a create needs.
    /// </summary>
    public static GoogleCalendar.EventFields Fields(CalendarDraft draft) => new()
    {
        Title = draft.Title, Location = draft.Location, Notes = draft.Notes, Times = new(draft.Start, draft.End, draft.IsAllDay), Invitees = draft.Invitees,
        AddsVideoCall = draft.AddsVideoCall,
    };

    /// <summary>
    /// Only what the edit changed.
    /// </summary>
    public static GoogleCalendar.EventFields Fields(CalendarDraft current, CalendarDraft draft, bool hasVideoCall) => new()
    {
        Title = draft.Title != current.Title ? draft.Title : null,
        Location = draft.Location != current.Location ? draft.Location : null,
        Notes = draft.Notes != current.Notes ? draft.Notes : null,
        Times = draft.Start != current.Start || draft.End != current.End || draft.IsAllDay != current.IsAllDay
            ? new(draft.Start, draft.End, draft.IsAllDay) : null,
        Invitees = !draft.Invitees.Select(i => i.ToLowerInvariant()).ToHashSet().SetEquals(current.Invitees.Select(i => i.ToLowerInvariant()))
            ? draft.Invitees : null,
        AddsVideoCall = draft.AddsVideoCall && !hasVideoCall,
    };

    /// <summary>
    /// A local event uses the event id as its Uid; a Google event's Uid is derived by
    /// GoogleCalendar.Uid. An all-day start snaps to its day. An empty me leaves OrganizerEmail
    /// null.
    /// </summary>
    public static CalendarEntry NewEntry(CalendarDraft draft, string eventId, GoogleCalendarInfo? info = null, string me = "", string? name = null)
    {
        var invite = new InviteEvent
        {
            Uid = draft.Target.Kind == CalendarKind.Local ? eventId : GoogleCalendar.Uid(eventId),
            Title = draft.Title.Length == 0 ? "No Title" : draft.Title,
            Start = draft.IsAllDay ? CalendarTime.StartOfDay(draft.Start) : draft.Start,
            End = draft.End, IsAllDay = draft.IsAllDay,
            Location = draft.Location.Length == 0 ? null : draft.Location,
            Organizer = name ?? me, OrganizerEmail = me.Length == 0 ? null : me,
            Notes = draft.Notes.Length == 0 ? null : draft.Notes,
            Attendees = Attendees(draft.Invitees, Array.Empty<Attendee>(), me), Rule = draft.Rule,
        };
        if (draft.Target.Kind == CalendarKind.Local)
        {
            var calendar = LocalCalendar.Shared.Calendar(draft.Target.CalendarId);
            return new CalendarEntry { Event = invite, AccountId = LocalCalendar.AccountId, Received = DateTimeOffset.Now,
                Local = new LocalEventRef { CalendarId = calendar.Id, Uid = eventId, Calendar = calendar } };
        }
        return new CalendarEntry { Event = invite, AccountId = draft.Target.AccountId, Received = DateTimeOffset.Now,
            Google = new GoogleEventRef { CalendarId = draft.Target.CalendarId, EventId = eventId, Calendar = info, IsOrganizer = true } };
    }

    /// <summary>
    /// The draft's title is cleared unless keepsTitle is set, while the shown entry reads "New
    /// Event". The pending Uid prefix lets IsPending recognize it.
    /// </summary>
    public CalendarOccurrence? BeginNewEvent(CalendarDraft draft, bool keepsTitle = false)
    {
        if (!keepsTitle) draft = draft with { Title = "" };
        var titled = draft.Title.Length == 0 ? draft with { Title = "New Event" } : draft;
        var uid = PendingPrefix + Guid.NewGuid().ToString("N");
        var entry = NewEntry(titled, uid, null, Account(draft.Target.AccountId)?.Email ?? "", null);
        Pending = new PendingCalendarEvent(entry, draft);
        Notify();
        return Pending.Occurrence;
    }

    public static bool IsPending(CalendarEntry entry)
        => entry.Event.Uid.StartsWith(PendingPrefix, StringComparison.Ordinal)
           || (entry.Google?.EventId.StartsWith(PendingPrefix, StringComparison.Ordinal) ?? false);

    public bool IsPending(CalendarOccurrence occurrence) => IsPending(occurrence.Entry);
    public CalendarDraft? PendingDraft(CalendarOccurrence occurrence)
        => Pending is { } p && p.Entry.Id == occurrence.Entry.Id ? p.Draft : null;

    /// <summary>
    /// Notifies only when the title or span changes, so typing in other fields doesn't redraw every
    /// pane.
    /// </summary>
    public void UpdatePending(CalendarDraft draft)
    {
        if (Pending is not { } pending) return;
        var titled = draft.Title.Length == 0 ? draft with { Title = "New Event" } : draft;
        var invite = pending.Entry.Event with
        {
            Title = titled.Title, Start = draft.IsAllDay ? CalendarTime.StartOfDay(draft.Start) : draft.Start,
            End = draft.End, IsAllDay = draft.IsAllDay,
        };
        bool spanChanged = pending.Entry.Event.Start != invite.Start
            || pending.Entry.Event.IsAllDay != invite.IsAllDay
            || pending.Entry.Event.End != invite.End;
        Pending = new PendingCalendarEvent(pending.Entry with { Event = invite }, draft);
        if (spanChanged || pending.Entry.Event.Title != invite.Title) Notify();
    }

    public CalendarOccurrence? MovePending(DateTimeOffset start, DateTimeOffset end, bool isAllDay)
    {
        if (Pending is not { } pending) return null;
        var draft = pending.Draft with { Start = start, End = end, IsAllDay = isAllDay };
        var invite = pending.Entry.Event with
        {
            Start = isAllDay ? CalendarTime.StartOfDay(start) : start, End = end, IsAllDay = isAllDay,
        };
        Pending = new PendingCalendarEvent(pending.Entry with { Event = invite }, draft);
        Notify();
        return Pending.Occurrence;
    }

    /// <summary>
    /// Ends the editing session: a drafted event with details is written, one with none becomes
    /// nothing, and the return value is null when nothing was written.
    /// </summary>
    public CalendarOccurrence? CommitPending(CalendarDraft draft)
    {
        Pending = null;
        if (!draft.HasDetails) { Notify(); return null; }
        var created = CreateEvent(draft);
        Notify();
        return created;
    }

    public void DiscardPending()
    {
        if (Pending is null) return;
        Pending = null;
        Notify();
    }

    public bool ImportToLocal(InviteEvent invite)
    {
        var uid = invite.Uid;
        // The snapshot taken before the import lets undo restore whatever was already stored under
        // this Uid.
        var before = LocalCalendar.Shared.Snapshot([uid]);
        if (!LocalCalendar.Shared.Import(invite)) return false;
        Remember(new CalendarChange { Name = "New Event", AccountId = LocalCalendar.AccountId,
            LocalUids = [uid], LocalBefore = before, LocalAfter = LocalCalendar.Shared.Snapshot([uid]) });
        Recompose();
        return true;
    }

    /// <summary>
    /// Created on first use, on whichever thread touches the type first, which is where the
    /// dispatcher is captured.
    /// </summary>
    public static CalendarStore Shared { get; } = new();
}
