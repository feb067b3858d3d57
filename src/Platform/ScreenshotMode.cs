/*
 * Builds a complete sample world for a run started with the screenshot argument and keeps that run
 * off the network. Seed clears a fixed temp folder and writes settings, a month of calendar events
 * and three mail accounts, and puts sample values into the in-memory Secrets dictionary. Each
 * Sample record goes through SeedAccount, which turns it into a MessageSummary plus a raw message
 * built by Eml, then groups the messages by mailbox for MessageStore and MailboxStore.
 * ScriptedAnswer supplies AI replies picked by matching phrases in the request and streams them
 * word by word. OfflineHandler makes every HTTP send fail.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Obdevel.Platform.AI;
using Obdevel.Platform.Calendar;

namespace Obdevel.Platform;

// Seed for marketing screenshots. Launching with `--screenshots` writes a believable world
// (three seeded accounts, a mail cache, a validated licence, the AI setting) into a temporary
// folder; in this mode the network is cut off and the assistant answers with scripted replies
// written at a steady pace.
internal static class ScreenshotMode
{
    /// <summary>
    /// Compared case-insensitively with each whole process argument, so a form such as
    /// "--screenshots=1" does not count.
    /// </summary>
    public const string Argument = "--screenshots";
    public const int WindowWidth = 1600;
    public const int WindowHeight = 1000;

    /// <summary>
    /// Read once when the type is first used, so the mode is fixed for the life of the process.
    /// </summary>
    public static bool IsOn { get; } = Environment.GetCommandLineArgs()
        .Contains(Argument, StringComparer.OrdinalIgnoreCase);

    // --fresh leaves onboarding in place instead of seeding mail, for a first-run lineup.
    public static bool IsFresh { get; } = IsOn && Environment.GetCommandLineArgs()
        .Contains("--fresh", StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The name is fixed, so every screenshot run reuses the same folder, and Seed deletes it
    /// first.
    /// </summary>
    public static string Folder { get; } = Path.Combine(Path.GetTempPath(), "Obdevel.email-screenshots");
    /// <summary>
    /// Keys come from AccountStore.SecretAccount, AIProviders.KeyAccount and the two fixed licence
    /// names; Seed fills them and nothing here removes them.
    /// </summary>
    public static Dictionary<string, string> Secrets { get; } = new();

    /// <summary>
    /// The display name for the "me" address in every seeded account, and the sender name of the
    /// sent samples.
    /// </summary>
    private const string Me = "Pranav Patel";
    /// <summary>
    /// These are seconds, as Sample.Age expects, so Hour makes a message one hour old. SeedCalendar
    /// passes Minute as a duration in minutes, so there it gives a 60-minute meeting.
    /// </summary>
    private const double Minute = 60, Hour = 3_600, Day = 86_400;

    /// <summary>
    /// The email address is passed both as the address and in the fourth position; the servers come
    /// from the provider's defaults.
    /// </summary>
    private static MailAccount Account(string id, string email, MailProvider provider)
    {
        // Takes the incoming and outgoing servers that MailProviders lists for this provider.
        var (incoming, outgoing) = MailProviders.Servers(provider).Value;
        return new MailAccount(Guid.Parse(id), email, provider, email, incoming, outgoing);
    }

    /// <summary>
    /// The GUIDs are fixed, so account ids, the message ids built from them and the secret keys are
    /// the same on every run.
    /// </summary>
    public static readonly MailAccount Gmail =
        Account("5A3D0001-0000-4000-8000-000000000001", "pranav@obdevel.email", MailProvider.Google);
    public static readonly MailAccount Outlook =
        Account("5A3D0002-0000-4000-8000-000000000002", "pranav@meridianhq.com", MailProvider.Microsoft);
    public static readonly MailAccount ICloud =
        Account("5A3D0003-0000-4000-8000-000000000003", "pranav.patel@icloud.com", MailProvider.ICloud);

    public static void Seed()
    {
        // A folder left by an earlier run is removed; a failed delete does not stop the seed.
        try { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); } catch { }
        // Recreated after the delete, so the calendar file written later always has a parent
        // folder.
        Directory.CreateDirectory(Folder);

        // `--light` or `--auto` on the command line sets the colour theme for the run.
        foreach (var theme in new[] { "light", "auto" })
            if (Environment.GetCommandLineArgs().Contains("--" + theme, StringComparer.OrdinalIgnoreCase))
                AppSettings.SetString("colorTheme", theme);

        // A first run: only the AI setting is seeded, onboarding stays.
        if (IsFresh)
        {
            AppSettings.Set("aiEnabled", true);
            AppSettings.SetString("aiProvider", AIProviders.RawValue(AIProvider.Anthropic));
            Secrets[AIProviders.KeyAccount(AIProvider.Anthropic)] = "sample";
            return;
        }

        // Only the full seed marks onboarding as done; the fresh path returns before this line and
        // leaves onboarding untouched.
        AppSettings.HasCompletedOnboarding = true;
        // A local calendar with a seeded month of meetings, so Calendar has something to
        // show on any machine regardless of Windows' own calendar data.
        SeedCalendar();

        // All three accounts are saved as one JSON string setting.
        var accounts = new List<MailAccount> { Gmail, Outlook, ICloud };
        // JsonStringEnumConverter writes the provider as its enum name instead of a number.
        AppSettings.SetString("mailAccounts", JsonSerializer.Serialize(
            accounts, new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } }));
        // One sample secret per account, keyed the way AccountStore looks it up.
        foreach (var account in accounts)
            Secrets[AccountStore.SecretAccount(account)] = "sample";

        // A licence key that was just validated.
        Secrets["license-key"] = "SAMPLE-0000-0000-0000";
        // The "o" round-trip format keeps the offset, and the invariant culture keeps the text the
        // same on any locale. Using the current time makes the validation look fresh.
        Secrets["license-last-validated"] = DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture);

        // AI switched on, with a key in place.
        AppSettings.Set("aiEnabled", true);
        // These lines repeat the fresh path's AI setup, so both modes start with the assistant on.
        AppSettings.SetString("aiProvider", AIProviders.RawValue(AIProvider.Anthropic));
        Secrets[AIProviders.KeyAccount(AIProvider.Anthropic)] = "sample";

        // Each tuple holds a mailbox path and a special-use role, and an empty role means none.
        // "Clients/Acme" is nested, so SeedAccount shows it as "Acme".
        SeedAccount(Gmail, new[]
        {
            ("INBOX", ""), ("Drafts", "\\Drafts"), ("Sent Messages", "\\Sent"), ("Archive", "\\Archive"),
            ("Junk", "\\Junk"), ("Deleted Messages", "\\Trash"), ("Clients", ""), ("Clients/Acme", ""), ("Receipts", ""),
        }, GmailSamples());
        // Same shape, with this provider's folder names. Sent samples must name "Sent Items" to
        // land in a listed mailbox.
        SeedAccount(Outlook, new[]
        {
            ("INBOX", ""), ("Drafts", "\\Drafts"), ("Sent Items", "\\Sent"), ("Archive", "\\Archive"),
            ("Junk Email", "\\Junk"), ("Deleted Items", "\\Trash"), ("Projects", ""),
        }, OutlookSamples());
        // "Travel" is listed so that the one sample filed there gets a mailbox.
        SeedAccount(ICloud, new[]
        {
            ("INBOX", ""), ("Drafts", "\\Drafts"), ("Sent Messages", "\\Sent"), ("Archive", "\\Archive"),
            ("Junk", "\\Junk"), ("Deleted Messages", "\\Trash"), ("Travel", ""),
        }, ICloudSamples());
    }

    // A month of meetings in the app's local calendar: a recurring work week plus a few
    // specials. Written straight into the local calendar's file, so no platform calendar
    // store is needed. Times are local; some carry a meeting link.
    private static void SeedCalendar()
    {
        // The ids here are the CalendarId values passed to Sample and SampleAllDay; an event whose
        // id matched none of them would have no calendar.
        var calendars = new[]
        {
            new LocalCalendarInfo { Id = "sample-work", Title = "Work", Color = "#0a84ff" },
            new LocalCalendarInfo { Id = "sample-team", Title = "Team", Color = "#bf5af2" },
            new LocalCalendarInfo { Id = "sample-personal", Title = "Personal", Color = "#63da38" },
            new LocalCalendarInfo { Id = "sample-travel", Title = "Travel", Color = "#ff9f0a" },
        };

        var now = DateTime.Now;
        // The first of the current month at midnight. Every event is placed relative to this date,
        // so the seed always fills the month the app is run in.
        var firstDay = new DateTime(now.Year, now.Month, 1);
        var daysInMonth = DateTime.DaysInMonth(now.Year, now.Month);
        // Filled by the local functions Sample and SampleAllDay, which capture this list along
        // with firstDay and daysInMonth.
        var events = new List<LocalCalendar.StoredEvent>();

        // the recurring rhythm of a busy work week: Teams standups (some joinable), a
        // fortnightly client call, and a quick catch-up most days
        for (int day = 1; day <= daysInMonth; day++)
        {
            // Zero-based week of the month counted from day 1, not by calendar week. Days 1 to 7
            // give 0 and days 8 to 14 give 1, so week % 2 alternates the fortnightly events.
            var week = (day - 1) / 7;
            // The weekday of each date picks that day's events, so the same rules fit any month.
            switch (firstDay.AddDays(day - 1).DayOfWeek)
            {
                case DayOfWeek.Monday:
                    // A 15-minute event with a location and a join URL.
                    Sample(day, 9, 30, 15, "Team standup", "sample-team", location: "Microsoft Teams", url: "https://teams.microsoft.com/l/meetup-join/sample");
                    Sample(day, 11, 0, Minute, "Weekly planning", "sample-work");
                    break;
                case DayOfWeek.Tuesday:
                    // Week 0 (days 1 to 7) gets the first title and week 1 (days 8 to 14) the
                    // second. The odd weeks also get a review at 11:00.
                    Sample(day, 14, 0, 45, week % 2 == 0 ? "Client call: Acme" : "Client call: Northwind", "sample-work", location: "Zoom", url: "https://zoom.us/j/0000000000");
                    if (week % 2 == 1) Sample(day, 11, 0, Minute, "Design review", "sample-team");
                    break;
                case DayOfWeek.Wednesday:
                    Sample(day, 10, 0, 30, "Product sync", "sample-team");
                    Sample(day, 16, 0, 30, "1:1 with Maya", "sample-work");
                    break;
                case DayOfWeek.Thursday:
                    Sample(day, 15, 0, 45, "Marketing sync", "sample-team");
                    // Only even weeks get this hour-long meeting with a link.
                    if (week % 2 == 0) Sample(day, 11, 0, Minute, "Investor update", "sample-work", location: "Google Meet", url: "https://meet.google.com/abc-defg-hij");
                    break;
                case DayOfWeek.Friday:
                    // Even weeks give 15:00 on the team calendar, and odd weeks give 13:00 on the
                    // personal one. Title, hour and calendar all switch on the same test.
                    Sample(day, week % 2 == 0 ? 15 : 13, 0, Minute, week % 2 == 0 ? "Demo day" : "Team lunch", week % 2 == 0 ? "sample-team" : "sample-personal");
                    break;
                case DayOfWeek.Saturday:
                    // Weekend events alternate, so each weekend day has an event only every other
                    // week.
                    if (week % 2 == 0) Sample(day, 9, 0, Minute, "Gym", "sample-personal");
                    break;
                case DayOfWeek.Sunday:
                    if (week % 2 == 1) Sample(day, 19, 0, 90, "Family dinner", "sample-personal");
                    break;
            }
        }

        // a few specials that give the month its shape
        Sample(10, 10, 0, Minute, "Q1 planning", "sample-work", location: "Conference room B", notes: "Goals for next quarter, the hiring plan, launch dates and budget.", url: "https://meet.google.com/xyz-abcd-efg");
        // All the fixed special days are 26 or lower, and every month has at least 28 days, so
        // none is dropped by the range check.
        Sample(12, 18, 30, 120, "Dinner with Sam", "sample-personal", location: "Olive & Vine");
        // A three-day all-day event from day 18; its End is midnight at the start of day 21.
        SampleAllDay(18, 3, "Berlin offsite", "sample-travel");
        Sample(24, 17, 0, Minute, "Year-end retro", "sample-team");
        SampleAllDay(26, 1, "Product launch", "sample-work");

        // A failed write or reload is swallowed, so calendar seeding never stops the mail seeding
        // that follows.
        try
        {
            var dir = Path.Combine(Folder, "Calendar");
            Directory.CreateDirectory(dir);
            // camelCase names, and null fields left out, so events without a location, notes or
            // URL have no such keys.
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            };
            // The root object holds calendars, calendarOrder and events, and the names follow the
            // naming policy.
            File.WriteAllText(Path.Combine(dir, "events.json"),
                JsonSerializer.Serialize(new { calendars, calendarOrder = "sample-work", events }, options));
            // Reload runs after the write so the shared calendar picks up the new file now.
            LocalCalendar.Shared.Reload();
        }
        catch { /* screenshot scaffolding */ }

        // Builds a timed event from a day of the month, a start hour and minute, and a length in
        // minutes.
        void Sample(int day, int hour, int minute, double minutes, string title, string calendar,
            string? location = null, string? notes = null, string? url = null)
        {
            // Days outside the current month are skipped silently instead of rolling into the next
            // month.
            if (day < 1 || day > daysInMonth) return;
            // The offset is the local zone's offset at midnight of that day, so events follow
            // daylight saving by date. All events on one day share that offset.
            var start = new DateTimeOffset(new DateTime(firstDay.Year, firstDay.Month, day, hour, minute, 0),
                TimeZoneInfo.Local.GetUtcOffset(firstDay.AddDays(day - 1)));
            // A new GUID on every run, so event ids are never stable between launches.
            events.Add(new LocalCalendar.StoredEvent { Uid = Guid.NewGuid().ToString(), CalendarId = calendar,
                Title = title, Location = location, Notes = notes, Url = url,
                Start = start, End = start.AddMinutes(minutes), LastModified = DateTimeOffset.Now });
        }

        // All-day events start at local midnight and end "days" later, an exclusive end date.
        void SampleAllDay(int day, int days, string title, string calendar)
        {
            if (day < 1 || day > daysInMonth) return;
            // Uses the same midnight offset rule as Sample.
            var start = new DateTimeOffset(new DateTime(firstDay.Year, firstDay.Month, day), TimeZoneInfo.Local.GetUtcOffset(firstDay.AddDays(day - 1)));
            events.Add(new LocalCalendar.StoredEvent { Uid = Guid.NewGuid().ToString(), CalendarId = calendar,
                Title = title, Start = start, End = start.AddDays(days), IsAllDay = true, LastModified = DateTimeOffset.Now });
        }

    }

    // Mail for an account added during a screenshot run, so it does not come up empty.
    public static void SeedAdded(MailAccount account) => SeedAccount(account, new[]
    {
        ("INBOX", ""), ("Drafts", "\\Drafts"), ("Sent", "\\Sent"), ("Archive", "\\Archive"),
        ("Junk", "\\Junk"), ("Trash", "\\Trash"),
    }, new List<Sample>
    {
        new("Hana Kim", "hana@kimstudio.co", "Welcome aboard!",
            "So glad you're joining the project. I've shared the brief and the timeline; let's catch up on Monday.", 1_200, false),
        new("Diego Alvarez", "diego@alvarez.dev", "Photos from the weekend",
            "Here they are! The sunset one turned out even better than I hoped.", 10_800, false, Attachment: "Weekend photos.pdf"),
        new("Calendar", "calendar-notification@google.com", "Reminder: Team lunch on Friday",
            "Team lunch · Friday 12:30 · The Green Table", 25_200, IsBulk: true),
    });

    // Streams a scripted answer a word at a time, growing the text with each step; the
    // answer is picked by the wording of the request.
    public static async IAsyncEnumerable<string> ScriptedAnswer(
        Obdevel.Platform.AI.AIRequest request, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancel)
    {
        // The chat script is checked first, against the prompt only. The general Script then sees
        // the instructions and the prompt together.
        var toolAnswer = ChatScript(request.Prompt);
        var text = toolAnswer
            ?? Script(request.Instructions + "\n" + request.Prompt);
        // Splitting on single spaces keeps newlines inside words, so line breaks and blank lines
        // pass through in the streamed text.
        var words = text.Split(' ');
        var builder = new StringBuilder();
        // Each step yields the whole text so far, not a delta. For example, "Sounds good" yields
        // "Sounds" and then "Sounds good".
        for (int i = 0; i < words.Length; i++)
        {
            // 25 ms before each word, so a 40-word reply takes about a second. A cancelled token
            // makes Task.Delay throw and ends the stream.
            await Task.Delay(25, cancel);
            builder.Append(i == 0 ? "" : " ").Append(words[i]);
            yield return builder.ToString();
        }
    }

    // Canned replies for the chat questions, with inline emphasis (**bold**); anything
    // unrecognised returns null and falls through to Script.
    private static string? ChatScript(string? prompt)
    {
        // A null prompt is treated as empty, which matches no phrase and returns null.
        prompt ??= "";
        // Checked before "Catch me up", so a prompt with both phrases gets this reply.
        if (prompt.Contains("waiting for a reply", StringComparison.OrdinalIgnoreCase))
            return "Three emails are waiting on you:\n\n"
                 + "1. **Ava Martin** · Q4 roadmap review: she'd like your feedback before Thursday, and offered a call.\n"
                 + "2. **Priya Shah** · Launch deck: the final version is due Friday, ahead of Monday's leadership review.\n"
                 + "3. **Maya Rodriguez** · Intro to Daniel at Ledgerly: a quick hello would close the loop.\n\n"
                 + "Want me to draft replies to all three?";
        if (prompt.Contains("Catch me up", StringComparison.OrdinalIgnoreCase))
            return "Here's your day so far:\n\n"
                 + "• **Standup** starts in a few minutes on Teams.\n"
                 + "• **Ava** sent the updated Q4 roadmap for review.\n"
                 + "• **Priya** needs the launch deck by Friday.\n"
                 + "• **Mom** is asking about Diwali plans 🪔\n\n"
                 + "Everything else is newsletters and notifications.";
        return null;
    }

    /// <summary>
    /// Picks a reply by phrases in the instructions and prompt together. Order matters: the
    /// short-reply request wins, then the summary instruction, and anything else gets a drafted
    /// reply.
    /// </summary>
    private static string Script(string asked)
    {
        // The three suggestions are separated by newlines, one per line.
        if (asked.Contains("three short replies", StringComparison.OrdinalIgnoreCase))
        {
            return asked.Contains("roadmap", StringComparison.OrdinalIgnoreCase)
                ? "Looks great, I'll review today\nCan we talk on Wednesday?\nI need a few more days"
                : "Sounds good to me\nTell me more\nNot this time, thanks";
        }
        // "roadmap" anywhere in the instructions or the prompt switches both the summary and the
        // draft to the roadmap variant.
        var roadmap = asked.Contains("roadmap", StringComparison.OrdinalIgnoreCase);
        if (asked.Contains("You summarise emails", StringComparison.OrdinalIgnoreCase))
            return roadmap
                ? "Ava shared the updated Q4 roadmap: the sync engine ships in November with push for every provider, "
                  + "the assistant panel moves to December, and launch pricing stays at $4.99. "
                  + "She'd like your review before Thursday and offered a call."
                : "A short note asking for your thoughts, with nothing due right away.";
        // The fallback: any request that matches nothing above gets a drafted reply.
        return roadmap
            ? "Hi Ava,\n\nThanks for pulling this together, it looks great. I'll go through the roadmap today and send "
              + "you my notes well before Thursday.\n\nBest,\nPranav"
            : "Thanks for the note. I'll take a look today and get back to you by tomorrow.\n\nBest,\nPranav";
    }

    // Writes an account's messages, their bodies and its mailbox list into the caches, so
    // the first read is a cache hit even in screenshot mode.
    private static void SeedAccount(MailAccount account, (string Path, string Role)[] mailboxes, List<Sample> samples)
    {
        // One timestamp for all messages, so ages stay exact relative to each other.
        var now = DateTimeOffset.Now;
        var me = new MailAddress(Me, account.Email);
        var messages = new List<MessageSummary>();
        // Shared by all of the account's mailboxes, so UIDs are unique within the account and not
        // only within one folder.
        var count = 0;  // UIDs count down from 500, newest first
        // Sorted by age ascending, so the newest message gets UID 500, the next 499 and so on.
        // OrderBy is stable, so equal ages keep their list order.
        foreach (var s in samples.OrderBy(x => x.Age))
        {
            long uid = 500 - count++;
            // True only for samples with an explicit recipient, which are the sent ones.
            var toMe = s.To != null;
            // Newlines become spaces and double spaces are collapsed in one pass. "\n\n" becomes
            // two spaces and then one.
            var text = s.Text.Replace("\n", " ").Replace("  ", " ");
            // The preview is capped at 200 characters; the raw body built by Eml still holds the
            // full text.
            text = text.Length > 200 ? text[..200] : text;
            // Without a Thread value, the thread id is the account email plus the UID, which gives
            // each message its own thread. The Message-ID uses the first eight characters of the
            // account GUID in lower case, so "5A3D0001-…" gives "sample-5a3d0001-500@…".
            var message = new MessageSummary(
                account.Id, s.Mailbox, uid,
                now.AddSeconds(-s.Age),
                new MailAddress(s.Name, s.Email),
                new List<MailAddress> { s.To ?? me },
                s.Subject,
                text,
                s.Seen, s.Flagged, false, s.Attachment != null,
                // Only received mail gets a category; sent mail is left without one.
                toMe ? "" : MailCategories.Classify(s.Email, s.Name, s.Subject, text, s.IsBulk) ?? "",
                s.Thread ?? $"{account.Email}-{uid}",
                $"<sample-{account.Id.ToString()[..8].ToLowerInvariant()}-{uid}@obdevel.email>",
                s.Invite,
                null, null,
                s.Attachment == null ? new List<string>() : new List<string> { s.Attachment },
                s.IsBulk);
            messages.Add(message);
            // The raw body goes into the store alongside each summary, so opening a message needs
            // no fetch.
            MessageStore.SeedBody(message, Eml(message, s));
        }
        var infos = new List<MailboxInfo>();
        foreach (var (path, role) in mailboxes)
        {
            // Matching is exact on the path, so a sample whose Mailbox is not in the list ends up
            // in no mailbox cache.
            var inBox = messages.Where(m => m.MailboxPath == path).ToList();
            var roles = role.Length == 0 ? new List<string>() : new List<string> { role };
            // The display name is the last path segment ("Clients/Acme" gives "Acme"), with "/" as
            // the delimiter. The counts are the unread and total messages seeded into that
            // mailbox.
            infos.Add(new MailboxInfo(path, path.Split('/')[^1], "/",
                MailboxRoles.Of(path, roles), true, inBox.Count(m => !m.IsSeen), inBox.Count));
            // Each listed mailbox gets a cache entry, even an empty one, so empty folders also
            // read from the cache.
            MessageStore.SeedCache(account.Id, path, inBox);
        }

        // Written after every mailbox is built, so the saved list carries the final counts.
        MailboxStore.SeedSaved(account.Id, infos);
    }

    // A raw message as a provider would serve it: an encoded-word subject, a
    // List-Unsubscribe header for bulk senders, and a multipart body when there is an
    // attachment.
    private static byte[] Eml(MessageSummary message, Sample sample)
    {
        // Quotes the display name when there is one; otherwise the header shows only the bare
        // address.
        static string Format(MailAddress a) => string.IsNullOrEmpty(a.Name) ? a.Email : $"\"{a.Name}\" <{a.Email}>";
        // The subject is always a Base64 UTF-8 encoded-word, so characters such as emoji or arrows
        // survive a plain header.
        var headers = new List<string>
        {
            $"From: {Format(message.From)}",
            $"To: {string.Join(", ", message.To.Select(Format))}",
            $"Subject: =?utf-8?B?{Convert.ToBase64String(Encoding.UTF8.GetBytes(message.Subject))}?=",
            $"Date: {message.Date.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture)}{(message.Date.Offset < TimeSpan.Zero ? "-" : "+")}{message.Date.Offset:hhmm}",
            $"Message-ID: {message.MessageId}",
            "MIME-Version: 1.0",
        };
        if (sample.IsBulk)
        {
            // The unsubscribe targets use the part of the sender address after the last "@".
            var domain = sample.Email.Split('@')[^1];
            headers.Add($"List-Unsubscribe: <https://{domain}/unsubscribe?u=sample>, <mailto:unsubscribe@{domain}>");
        }
        // Body lines get CRLF endings to match the header separators.
        var body = sample.Text.Replace("\n", "\r\n");
        string payload;
        // Multipart with the boundary "b": a plain-text part first, then the base64 attachment,
        // then the closing "--b--".
        if (sample.Attachment != null)
        {
            headers.Add("Content-Type: multipart/mixed; boundary=\"b\"");
            // A stand-in PDF of 182 000 filler bytes, so the attachment chip has something
            // to open and save.
            var attachment = Convert.ToBase64String(Enumerable.Repeat((byte)0x25, 182_000).ToArray(),
                Base64FormattingOptions.InsertLineBreaks);
            payload = $"--b\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n{body}\r\n\r\n--b\r\n"
                    + $"Content-Type: application/pdf; name=\"{sample.Attachment}\"\r\nContent-Disposition: attachment; filename=\"{sample.Attachment}\"\r\n"
                    + $"Content-Transfer-Encoding: base64\r\n\r\n{attachment}\r\n--b--\r\n";
        }
        else
        {
            headers.Add("Content-Type: text/plain; charset=utf-8");
            payload = body;
        }
        // A blank line (CRLF CRLF) separates the headers from the payload.
        return Encoding.UTF8.GetBytes(string.Join("\r\n", headers) + "\r\n\r\n" + payload);
    }

    // A meeting invite with a join link, accepted by default.
    private static Invite Meeting(string title, DateTimeOffset start, double minutes, string url, string status = "ACCEPTED") =>
        new(Guid.NewGuid().ToString(), title, start, start.AddMinutes(minutes), false, url, false, status, null, 1, null, null, null, null);

    private static List<Sample> GmailSamples()
    {
        // A Teams link of the usual shape, for the seeded standup invite.
        const string teamsUrl = "https://teams.microsoft.com/l/meetup-join/sample";

        // The standup starts 15 minutes after the current five-minute mark.
        var now = DateTimeOffset.Now;
        // Rounds the minute down to a multiple of five and drops the seconds, then adds 15
        // minutes. At 10:47:30 this gives 10:45 and then 11:00, so the invite always starts 10 to
        // 15 minutes ahead.
        var start = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, now.Minute / 5 * 5, 0, now.Offset).AddMinutes(15);
        // The recipient for the sent samples in the roadmap thread, which sets their To field and
        // keeps them out of categorising.
        var ava = new MailAddress("Ava Martin", "ava@northwind.co");
        // Ages are seconds before now. Messages sharing a Thread value, received or sent, appear
        // as one conversation.
        return new List<Sample>
        {
            new("Ava Martin", "ava@northwind.co", "Q4 roadmap review",
                "Hi Pranav,\n\nI've attached the updated roadmap with the changes we talked about on Monday:\n\n"
                + "• Sync engine ships in November, with push for every provider\n"
                + "• The assistant panel moves to December so we can design it properly\n"
                + "• Launch pricing stays at $4.99, one-time\n\n"
                + "Could you take a look before Thursday? Happy to jump on a call if anything's unclear.\n\nThanks,\nAva",
                720, false, true, Attachment: "Q4 Roadmap.pdf", Thread: "ava-roadmap"),
            new("Ava Martin", "ava@northwind.co", "Re: Q4 roadmap review", "Here's a first pass. Sync and search are in for October; calendar slips to December. Marcus is adding the infra numbers, so hold off on costs for now.", 93_600, true, Thread: "ava-roadmap"), // 26 hours
            new("Marcus Chen", "marcus@acme.io", "Re: Q4 roadmap review", "Infra numbers are in, on the Costs tab. Short version: we stay under budget if push sync ships before the holidays.", 79_200, true, Thread: "ava-roadmap"), // 22h
            new("Leo Brooks", "leo@acme.io", "Invitation: Standup",
                "Leo Brooks has invited you to Standup on Microsoft Teams.\n\nJoin: https://teams.microsoft.com/l/meetup-join/sample",
                2_400, // 40 min
                Invite: Meeting("Standup", start, 15, teamsUrl)),
            new("Maya Rodriguez", "maya@brightline.vc", "Intro: Pranav ↔ Daniel (Ledgerly)",
                "Daniel, meet Pranav. He's building Obdevel, the email app I keep telling you about. Pranav, Daniel runs product at Ledgerly and has opinions about email. I'll let you two take it from here!", 6_000, false), // 100 min
            new("Marcus Chen", "marcus@acme.io", "Re: Contract renewal", "Thanks for the quick turnaround. Legal signed off this morning, so we're good to go from our side.", 18_000), // 5 hours ago
            new("Kenji Watanabe", "kenji@kenjiw.design", "App icon, round two", "Took your notes on the envelope shape. Three options attached; I think B reads best at 16 px. Want to pick one tomorrow morning?", 25_200, Attachment: "Icon options.pdf"), // 7 hours
            new("Jordan Lee", "jordan.lee@gmail.com", "Climbing on Sunday?", "Gym at 10, then brunch at that place with the good pancakes? Bring the new shoes, I want to see if they're worth the hype.", 32_400, false), // 9 hours
            new("Google", "no-reply@accounts.google.com", "Security alert", "A new sign-in on Windows. We noticed a new sign-in to your Google Account on a Windows device. If this was you, you don't need to do anything.", 100_800, IsBulk: true), // 28 hours
            new("Lena Fischer", "lena@studio-fischer.de", "Brand refresh – first concepts", "Here are three directions for the new identity. My favourite is the second one, but I'd love to hear what you think.", 180_000, Flagged: true, Attachment: "Brand concepts.pdf", Thread: "lena-brand"), // 2 days
            new("Fatima Al-Sayed", "fatima@tidewater.studio", "Love Obdevel, one small request", "I switched from Outlook last week and haven't looked back. Any chance of a shortcut for snoozing? It's the one thing I reach for and miss.", 194_400, false), // 2 days 6 hours
            new("Chris Okoye", "chris@foundry.fm", "Would you come on the show?", "We're doing an episode on indie apps and your name came up twice. Recording is in our studio and takes about an hour. Interested?", 432_000, Thread: "chris-podcast"), // 5 days
            new("Sam Patel", "sam@patel.family", "Dinner on Saturday?", "We're thinking 7pm at the new Thai place downtown. Let me know if that works for you two!", 432_000), // 5 days
            new("GitHub", "noreply@github.com", "[obdevel] Pull request #142 merged", "Your pull request \"Sync engine: CONDSTORE support\" was merged into main.", 3_000, false, IsBulk: true), // 50 min
            new("LinkedIn", "notifications-noreply@linkedin.com", "You appeared in 37 searches this week", "See who's been looking: product managers, founders and recruiters found your profile this week.", 9_000, false, IsBulk: true), // 2.5 hours
            new("Stripe", "receipts@stripe.com", "Your receipt from Obdevel.email", "Amount paid $4.99 · Date paid Oct 27, 2026 · Payment method Visa ending 4242", 93_600), // 1d 2h
            new("Indie Apps Weekly", "indieapps@substack.com", "Issue #84: The return of the native app", "This week: why small teams are going native again, a look at three new mail apps, and the best tray utilities of the month.", 108_000, false, IsBulk: true), // 30 hours
            new("Linear", "changelog@linear.app", "What shipped in October", "Faster search, a new Triage view and 14 fixes. Here's everything that shipped this month.", 158_400, false, IsBulk: true), // ~1.8 days
            new("Ridgeline Outfitters", "deals@ridgelineoutfitters.com", "Last chance: 30% off winter layers", "Our end-of-season sale ends tonight. Jackets, fleeces and base layers, all 30% off. Free shipping over $50.", 288_000, false, IsBulk: true), // ~3.3 days
            new("Medium Daily Digest", "noreply@medium.com", "Daily digest: Why every developer should build one desktop app", "Stories picked for you: building for the desktop in 2026, the quiet joy of keyboard shortcuts, and more.", 360_000, false, IsBulk: true), // 4.2 days
            new("Uber Eats", "uber@uber.com", "This weekend: $10 off your next order", "Limited-time offer: get $10 off orders over $25 from your favourite restaurants, this weekend only.", 540_000, false, IsBulk: true), // 6.25 days
            new("Notion", "team@makenotion.com", "Weekly digest", "3 pages were updated in your workspace this week, including Launch checklist and Hiring plan.", 612_000, IsBulk: true), // 7 days
            new(Me, Gmail.Email, "Q4 roadmap review",
                "Ava, can you send over the latest roadmap draft when you get a chance? I want to review it before the planning meeting.\n\nPranav",
                108_000, Mailbox: "Sent Messages", To: ava, Thread: "ava-roadmap"), // 30 hours
            new(Me, Gmail.Email, "Re: Q4 roadmap review",
                "Thanks both, this is really helpful. Ava, could you fold Marcus's numbers into the deck? Then I'll do a proper read before Thursday.\n\nPranav",
                72_000, Mailbox: "Sent Messages", To: ava, Thread: "ava-roadmap"), // 20 hours
            // the answer to Chris' question, in the same thread
            new(Me, Gmail.Email, "Re: Would you come on the show?",
                "Hi Chris, I'd love to! Would Tuesday the 10th or Thursday the 12th work for recording? Happy to come to the studio.\n\nPranav",
                345_600, Mailbox: "Sent Messages", To: new MailAddress("Chris Okoye", "chris@foundry.fm"), Thread: "chris-podcast"), // 4 days
        };
    }

    /// <summary>
    /// The one sent sample is filed in "Sent Items", matching this account's folder list.
    /// </summary>
    private static List<Sample> OutlookSamples() => new()
    {
        new("Priya Shah", "priya.shah@meridianhq.com", "Launch deck, need it by Friday", "Hey Pranav, can you send me the final launch deck by Friday? The leadership review moved to Monday at 9, so I'd like a day to go through it first.", 2_100, false, true), // 35 min
        new("Microsoft Teams", "noreply@email.teams.microsoft.com", "You have 3 new messages in #design-review", "Leo Park: \"Pushed the new onboarding flow, take a look when you can.\" and 2 more messages.", Hour, false, IsBulk: true), // 1h
        new("Leo Park", "leo.park@meridianhq.com", "Design review notes", "Notes from today's review are attached. The big one: we're cutting onboarding down to three screens. Shout if you disagree before Thursday.", 10_800, Attachment: "Design review notes.pdf"), // 3 hours
        new("Daniel Okafor", "daniel.okafor@meridianhq.com", "Offsite in Lisbon: vote on dates", "Two options: 3–5 March or 10–12 March. Vote in the thread by Wednesday so we can book flights and the venue.", 21_600, false), // 6 hours
        new("Sofia Martínez", "sofia.martinez@meridianhq.com", "Customer interviews: recordings are up", "All six interviews are in the Research folder, with notes. The big theme: people want one inbox for work and personal, but kept apart.", 32_400, Attachment: "Interview notes.pdf"), // 9 hours
        new("Ben Carter", "ben.carter@meridianhq.com", "Lunch Thursday?", "New ramen place opened across the street. Thursday at 12:30? I'll grab a table.", 72_000, false), // 20 hours
        new("Hana Kim", "hana.kim@meridianhq.com", "Re: Q4 hiring plan", "Approved on my side. Let's open the two engineering roles this week and the designer role in January.", 93_600), // 26 hours
        new("IT Help Desk", "it@meridianhq.com", "Laptop refresh: pick your new PC", "Your laptop is due for a refresh. Choose between a 14-inch or 16-inch model by 15 November.", 172_800), // 2 days
        new(Me, Outlook.Email, "Re: Launch deck", "Priya, the first draft is in the shared folder. I'll tidy up the pricing slides and send the final version by Friday.\n\nPranav", 259_200, Mailbox: "Sent Items", To: new MailAddress("Priya Shah", "priya.shah@meridianhq.com")), // 3 days
    };

    /// <summary>
    /// One sample is filed in "Travel" instead of INBOX, so that folder opens with mail in it.
    /// </summary>
    private static List<Sample> ICloudSamples() => new()
    {
        new("Mom", "neha.patel@icloud.com", "Diwali plans 🪔", "Beta, are you and Anaya coming on Friday or Saturday? Dad wants to know how many sweets to order 😄", 7_200, false), // 2 hours
        new("Airbnb", "automated@airbnb.com", "Your reservation in Kyoto is confirmed", "Pack your bags! Your stay at Machiya by the Kamo River is confirmed for 4–9 December. Check-in is after 3pm.", 18_000, IsBulk: true), // 5 hours
        new("Anaya Rao", "anaya.rao@me.com", "Farmers market Saturday?", "The cider stand is back! 9am? I'll bring coffee if you bring the big tote bag.", 79_200, false), // 22 hours
        new("Ravi Patel", "ravi.patel@icloud.com", "Fantasy league draft is Sunday", "Draft starts at 6pm sharp. You're picking third, so no excuses this year. Loser buys the first round.", 93_600), // 26 hours
        new("Anaya Rao", "anaya.rao@me.com", "Kyoto packing list", "Started a list for the trip: adapters, rail passes, the good walking shoes. Add anything I've missed?", 144_000, Mailbox: "Travel"), // 40 hours
        new("Theo Nakamura", "theo.nakamura@icloud.com", "Photos from the hike", "Finally got these off my camera. The one at the ridge is going on my wall. Back up there in spring?", 172_800, Attachment: "Hike photos.pdf"), // 2 days
        new(Me, ICloud.Email, "Re: Diwali plans", "Mom, we'll come on Saturday morning and stay for dinner. Tell Dad to order the kaju katli.\n\nPranav", 259_200, Mailbox: "Sent Messages", To: new MailAddress("Mom", "neha.patel@icloud.com")), // 3 days
    };

    /// <summary>
    /// By default a sample is read, unflagged and in INBOX. Setting To marks it as sent mail, and
    /// Age is its age in seconds before the seed time.
    /// </summary>
    private sealed record Sample(string Name, string Email, string Subject, string Text, double Age, bool Seen = true, bool Flagged = false, string? Attachment = null, bool IsBulk = false, string Mailbox = "INBOX", MailAddress? To = null, string? Thread = null, Invite? Invite = null);

    /// <summary>
    /// An HTTP handler that never reaches the network, so any client built on it fails at once.
    /// </summary>
    public sealed class OfflineHandler : HttpMessageHandler
    {
        /// <summary>
        /// The expression body throws when SendAsync is called rather than returning a faulted
        /// task. Callers see HttpRequestException for every request.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            throw new HttpRequestException("Screenshot mode: no network.");
    }
}
