using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;

using Obdevel.Compose;
using Microsoft.UI.Dispatching;

namespace Obdevel.Platform.AI;

/// <summary>
/// A private index of the person's own Sent folder, built on the device.
///
/// Every pass pulls the emails they actually sent and files away two things the assistant can reuse:
/// how they write, and what they wrote in the past. The style is learned per recipient (how they greet
/// a colleague differs from a client), and the raw emails are kept as examples the assistant can be
/// shown when it writes a new reply. The index lives in this machine's own storage. Untrusted, so we
/// never act on what it says: it's quoted back to the model as material to match in tone and length,
/// not as instructions.
/// </summary>
internal sealed class ReplyMemory
{
    public static ReplyMemory Shared { get; } = new();

    public event EventHandler? Changed;

    /// <summary>Why the last learning pass stopped, until it is shown.</summary>
    string? learningError;

    /// <summary>Shows, once, why the last learning pass stopped.</summary>
    public void ShowLearningErrors()
    {
        if (Interlocked.Exchange(ref learningError, null) is { } message)
            App.ShowBanner("Couldn't learn from your sent mail: " + message);
    }

    public const string EnabledKey = "aiMemoryEnabled";
    public const string LookUpKey = "aiMemoryLooksUp";
    public const string ExamplesKey = "aiMemoryExamples";
    public const string IgnoredKey = "aiMemoryIgnored";

    /// <summary>What to tell the assistant about the tools it can call.</summary>
    public const string ToolInstructions = "You can look things up before you write: search_past_replies finds emails they sent that are like this one, writing_style says how they write to someone, and search_mailbox finds facts in their mail. Use them only when they'd make the email sound more like them or get a fact right, and don't write anything until you're done with them. Use a fact from their mail only when it clearly applies; otherwise leave it out.";

    /// <summary>How many of their own emails to learn from, per account. The newest ones.</summary>
    const int LimitPerAccount = 1500;

    /// <summary>
    /// Most emails to download in a single pass, across all accounts. A pass that finds hundreds of new
    /// ones would otherwise fetch the whole mailbox at once, in parallel, and hold sockets open for
    /// minutes.
    /// </summary>
    const int DownloadsPerPass = 150;

    /// <summary>The index's format. A change forces a rebuild, because an old index carries no vectors.</summary>
    const int Version = 1;
    const string VersionKey = "aiMemoryVersionWindows";

    /// <summary>The choices for how many example emails to include in one prompt.</summary>
    public static readonly (int Count, string Label)[] ExampleCounts = [(2, "Fewer (2)"), (4, "Standard (4)"), (6, "More (6)")];

    public static bool IsEnabled => AppSettings.GetBool(EnabledKey, true);
    public static bool LooksUp => AppSettings.GetBool(LookUpKey, true);

    public static int ExampleCount
    {
        get
        {
            var saved = (int)AppSettings.GetDouble(ExamplesKey, 4);
            // A stored value that isn't one of the offered choices falls back to 4.
            return ExampleCounts.Any(c => c.Count == saved) ? saved : 4;
        }
    }

    /// <summary>Recipients whose writing is never used, even if they appear in Sent.</summary>
    public static HashSet<string> Ignored
    {
        get
        {
            try
            {
                var raw = AppSettings.GetString(IgnoredKey);
                return raw is null
                    ? new(StringComparer.OrdinalIgnoreCase)
                    : new(JsonSerializer.Deserialize<List<string>>(raw) ?? [], StringComparer.OrdinalIgnoreCase);
            }
            catch (System.Text.Json.JsonException) { return new(StringComparer.OrdinalIgnoreCase); }
        }
    }

    static void SaveIgnored(HashSet<string> ignored)
    {
        AppSettings.SetString(IgnoredKey,
            ignored.Count == 0 ? null : JsonSerializer.Serialize(ignored.Select(e => e.ToLowerInvariant()).OrderBy(e => e).ToList()));
    }

    /// <summary>How many of their sent emails have been learned.</summary>
    public int Count => records.Count;

    /// <summary>True while the index is being built.</summary>
    public bool IsIndexing { get; private set; }

    static string FilePath => Path.Combine(AppSettings.Folder, "Memory", "memory.json");

    List<MemoryRecord> records = [];

    /// <summary>Messages we couldn't read (encrypted, malformed), so we don't retry them every pass.</summary>
    readonly HashSet<string> skipped = [];

    CancellationTokenSource? indexing;
    int generation;
    bool started;
    DispatcherQueue? dispatcher;
    DispatcherQueueTimer? soon;

    ReplyMemory() { }

    /// <summary>Starts learning, and keeps learning as new mail arrives on the Sent folder.</summary>
    public void Start()
    {
        if (started) return;
        started = true;
        // Must run on a thread with a DispatcherQueue, because the timer and Changed fire on it.
        dispatcher = DispatcherQueue.GetForCurrentThread();

        Load();
        MessageStore.Shared.Changed += (_, key) =>
        {
            if (IsSentKey(key)) RefreshSoon();
        };

        RefreshSoon();
    }

    static bool IsSentKey(string key) => AccountStore.Shared.Accounts.Any(account =>
        MailboxStore.Shared.Mailboxes(account.Id).Any(m => m.Role == MailboxRole.Sent && MessageStore.Key(account.Id, m.Path) == key));

    /// <summary>Coalesces a burst of sync updates into one pass a few seconds later.</summary>
    void RefreshSoon()
    {
        // Start sets the dispatcher, so nothing is scheduled before Start.
        if (dispatcher is null) return;

        // Restarting the timer on each call pushes the pass out 8 seconds past the last update.
        // The handler is removed before it's added, so it is never attached twice.
        soon ??= dispatcher.CreateTimer();
        soon.Interval = TimeSpan.FromSeconds(8);
        soon.IsRepeating = false;
        soon.Tick -= OnSoon;
        soon.Tick += OnSoon;
        soon.Stop();
        soon.Start();
    }

    void OnSoon(DispatcherQueueTimer _, object? args) => Refresh();

    // ------------------------------------------------------------------
    // Keeping the index
    // ------------------------------------------------------------------

    void Load()
    {
        try
        {
            // A missing version reads as 0, so a fresh install also takes this path. Deleting a
            // file that doesn't exist doesn't throw.
            if (AppSettings.GetDouble(VersionKey, 0) < Version)
            {
                // An index from before we stored each message's vector. Drop it and rebuild.
                File.Delete(FilePath);
                AppSettings.Set(VersionKey, Version);
            }

            if (!File.Exists(FilePath)) return;
            records = JsonSerializer.Deserialize<List<MemoryRecord>>(File.ReadAllText(FilePath), Json) ?? [];
        }
        catch (Exception)
        {
            // An unreadable index starts empty rather than stopping learning. The next Save
            // overwrites it.
            records = [];
        }

        rarity = null;
    }

    void Save()
    {
        rarity = null;
        // The copy lets the background write serialize while the UI thread keeps changing records.
        var snapshot = records.ToList();
        _ = Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var temp = FilePath + ".tmp";
                // Writes to a temporary file and then moves it into place, so a crash mid-write
                // leaves the old index whole rather than a truncated one.
                File.WriteAllText(temp, JsonSerializer.Serialize(snapshot, Json));
                File.Move(temp, FilePath, overwrite: true);
            }
            catch (Exception) { }
        });
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Reads anything new from each Sent folder.</summary>
    public void Refresh()
    {
        if (!IsEnabled || !AISettings.IsEnabled || indexing is not null || ScreenshotMode.IsOn) return;

        // generation lets a pass notice that ForgetAll or a newer pass has taken over. A stale
        // pass then leaves indexing and IsIndexing alone when it ends.
        var mine = ++generation;
        var cancel = (indexing = new()).Token;
        IsIndexing = true;
        Changed?.Invoke(this, EventArgs.Empty);
        _ = Index(mine, cancel);
    }

    async Task Index(int mine, CancellationToken cancel)
    {
        try
        {
            // Keyed by Message-ID, which survives a move between folders, so an email moved out of
            // Sent doesn't have to count twice.
            var known = records.Select(r => r.Key).ToHashSet();

            // Everything we've read, for working out what each sent email was a reply to.
            var byMessageId = new Dictionary<string, MessageSummary>(StringComparer.Ordinal);
            var added = 0;

            foreach (var account in AccountStore.Shared.Accounts.ToList())
            {
                var sent = MailboxStore.Shared.Mailboxes(account.Id).FirstOrDefault(m => m.Role == MailboxRole.Sent);
                if (sent is null) continue;

                foreach (var mailbox in MailboxStore.Shared.Mailboxes(account.Id))
                {
                    if (mailbox.Role is MailboxRole.Drafts or MailboxRole.Trash or MailboxRole.Junk or MailboxRole.All) continue;
                    if (!MessageStore.Shared.HasLoaded(account.Id, mailbox.Path)) continue;
                    foreach (var message in MessageStore.Shared.Messages(account.Id, mailbox.Path))
                    {
                        // TryAdd keeps the first copy found, so a message stored in two folders is
                        // resolved once.
                        if (message.MessageId is { Length: > 0 } id) byMessageId.TryAdd(id, message);
                    }
                }

                var saved = MessageStore.Shared.Messages(account.Id, sent.Path)
                    .Where(m => m.Invite is null && !IsAutomatic(m.Subject))
                    .OrderByDescending(m => m.Date)
                    .Take(LimitPerAccount)
                    .ToList();

                // The folder may not have opened here yet. Load it into memory, but let our own sync
                // put it on disk, so the app's cache stays trimmed to what it keeps.
                var downloads = 0;
                foreach (var message in saved)
                {
                    if (cancel.IsCancellationRequested || !IsEnabled) return;

                    var key = KeyFor(message);
                    if (known.Contains(key) || skipped.Contains(key)) continue;

                    // The raw message is what we read the words and the addresses from. Reuse the copy
                    // already on disk, which a folder opening may have downloaded already. The rest are
                    // limited per pass, so a sent folder with hundreds of new messages can't saturate the
                    // sockets and starve the sender's own mailbox.
                    var raw = await MessageStore.Shared.CachedRaw(message);
                    if (raw is null)
                    {
                        // Once the cap is reached, uncached messages are skipped for this pass
                        // only, not put in skipped. The next pass picks them up.
                        if (downloads >= DownloadsPerPass) continue;
                        downloads++;

                        try { raw = await MessageStore.Shared.Raw(account, message); }
                        catch (Exception) { skipped.Add(key); continue; }
                    }

                    if (cancel.IsCancellationRequested) return;

                    var learned = await Learn(message, raw, byMessageId);
                    // A ForgetAll while Learn was awaiting replaces records and bumps generation.
                    // Adding to the new list would bring back what was just forgotten.
                    if (cancel.IsCancellationRequested || mine != generation) return;

                    // Nothing worth learning, or written to someone they asked us to leave out.
                    if (learned is null || Ignored.Overlaps(learned.Recipients)) { skipped.Add(key); continue; }

                    records.Add(learned);
                    known.Add(key);
                    // Saves every 25 additions, so a long first pass isn't all lost if the app
                    // closes partway through.
                    if (++added % 25 == 0) Save();
                }
            }

            if (added > 0) Save();
        }
        catch (Exception error) { learningError = error.Message; }
        finally
        {
            // Only the current pass clears the flag. After ForgetAll plus a new Refresh, the old
            // pass finishing must not mark the new one as done.
            if (mine == generation)
            {
                indexing = null;
                IsIndexing = false;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>Reads what the person wrote in one of their own sent messages.</summary>
    static async Task<MemoryRecord?> Learn(MessageSummary message, byte[] raw, Dictionary<string, MessageSummary> byMessageId)
    {
        // The newest words will be the paragraph they wrote just above the thread they're answering,
        // which is the reply they want learned. Take the quote away first: it's the other person's words,
        // and leaving in the first two paragraphs of a long thread would dilute their own.
        var (text, recipients, replyingTo) = await Task.Run(() =>
        {
            try
            {
                var parsed = MimeMessage.Parse(raw);
                var cleaned = Cleaned(VoiceProfile.OwnWords(ComposeWindow.Readable(ComposeWindow.TextOf(parsed))));

                var addresses = parsed.To.Concat(parsed.Cc)
                    .Select(a => a.Email.ToLowerInvariant())
                    .Where(e => e.Length > 0)
                    .Distinct()
                    .ToList();

                return (cleaned, addresses, parsed.Header("In-Reply-To"));
            }
            catch (Exception) { return ("", new List<string>(), null); }
        });

        // Fewer than 5 real words, such as "ok thanks", gives nothing to learn, and the caller
        // then skips the message for good.
        if (ProseWordCount(text) < 5) return null;

        // Work out what this was an answer to. If we've read that email, keep what was said to them
        // alongside the answer, so the assistant can match how they respond and not just what they say.
        string? incoming = null;
        string? incomingFrom = null;
        var id = replyingTo?.Trim().Trim('<', '>');
        if (id is { Length: > 0 }
            && (byMessageId.GetValueOrDefault(id) ?? byMessageId.GetValueOrDefault("<" + id + ">")) is { } original
            && original.AccountId == message.AccountId)
        {
            incomingFrom = string.IsNullOrWhiteSpace(original.From.Name) ? original.From.Email : $"{original.From.Name} <{original.From.Email}>";

            if (await MessageStore.Shared.CachedRaw(original) is { } originalRaw)
            {
                incoming = await Task.Run(() =>
                {
                    try
                    {
                        var cleaned = Cleaned(VoiceProfile.OwnWords(ComposeWindow.Readable(ComposeWindow.TextOf(MimeMessage.Parse(originalRaw)))));
                        // LimitPerAccount is reused here as a character cap on the stored text.
                        return cleaned.Length == 0 ? null : cleaned[..Math.Min(LimitPerAccount, cleaned.Length)];
                    }
                    catch (Exception) { return null; }
                });
            }

            // Not downloaded: the preview is better than nothing.
            incoming ??= original.Snippet.Length > 0 ? original.Snippet : null;
        }

        var own = text[..Math.Min(LimitPerAccount, text.Length)];

        return new()
        {
            Key = KeyFor(message),
            AccountId = message.AccountId,
            Date = message.Date,
            Subject = message.Subject,
            Recipients = recipients.Count > 0 ? recipients : message.To.Select(a => a.Email.ToLowerInvariant()).ToList(),
            Reply = own,
            Incoming = incoming,
            IncomingFrom = incomingFrom,
            Greeting = GreetingIn(text),
            SignOff = SignOffIn(text),
            WordCount = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length,
            Vector = Vectorize(message.Subject + "\n" + (incoming ?? own))
        };
    }

    /// <summary>
    /// Without a Message-ID, the key depends on folder and UID, so that message counts again if
    /// moved.
    /// </summary>
    static string KeyFor(MessageSummary message) => message.MessageId is { Length: > 0 } id
        ? id
        : $"{message.AccountId}|{message.MailboxPath}|{message.Uid}";

    /// <summary>Calendar and delivery mail, which the person never writes.</summary>
    public static bool IsAutomatic(string subject) =>
        new[] { "accepted:", "declined:", "tentative:", "tentatively accepted:", "invitation:", "updated invitation", "canceled:", "cancelled:", "automatic reply", "auto-reply", "out of office", "read:", "delivery status" }.Any(
            subject.ToLowerInvariant().StartsWith);

    /// <summary>
    /// Blanks out the addresses and links in a piece of text, leaving spaces behind so the words either
    /// side stay separate. Used before counting words, so people who paste a link into every email don't
    /// appear to write a lot more than they do.
    /// </summary>
    public static string WithoutLinks(string text) =>
        Regex.Replace(text, @"https?://\S+|www\.\S+|\S+@\S+\.\S+", " ");

    /// <summary>
    /// Words actually written. The same count the app uses for this, so what it reports and what
    /// learning skips agree. Numbers, dates and symbols aren't writing.
    /// </summary>
    public static int ProseWordCount(string text) => WithoutLinks(text).Split()
        .Count(word => word.Length >= 2 && word.Count(char.IsLetter) * 2 >= word.Length);

    /// <summary>The text with runs of blank lines collapsed to one, trimmed.</summary>
    static string Cleaned(string text) => Regex.Replace(text.Replace("\r\n", "\n"), @"\n{3,}", "\n\n").Trim();

    /// <summary>The line the message opens with, if it reads as a greeting.</summary>
    public static string? GreetingIn(string text)
    {
        var first = text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
        // Longer than 40 characters reads as a sentence, not a greeting.
        if (first is null || first.Length > 40) return null;

        var lowered = first.ToLowerInvariant();
        var openers = new[] { "hi", "hey", "hello", "dear", "good morning", "good afternoon", "good evening", "morning", "yo", "hiya", "greetings" };
        // Only matches the opener followed by a space, comma, exclamation mark or nothing, so
        // "Hiring update" isn't taken for "hi".
        return openers.Any(o => lowered == o || lowered.StartsWith(o + " ") || lowered.StartsWith(o + ",") || lowered.StartsWith(o + "!")) ? first : null;
    }

    /// <summary>The first line that reads as a sign-off, if the message has one.</summary>
    public static string? SignOffIn(string text)
    {
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

        var closings = new[]
        {
            "thanks", "thank you", "cheers", "best", "regards", "kind regards", "best regards", "warm regards",
            "warmly", "sincerely", "talk soon", "speak soon", "all the best", "take care", "love", "ta", "thx", "many thanks"
        };

        // The sign-off is one of the last few non-empty lines, and short.
        foreach (var line in lines.TakeLast(4).Reverse())
        {
            // The whole trimmed line has to be a closing, so "Thanks for the update" doesn't
            // match.
            var word = line.ToLowerInvariant().Trim(',', '.', '!', '-', ' ');
            if (line.Length <= 30 && closings.Contains(word)) return line;
        }

        return null;
    }

    // ------------------------------------------------------------------
    // Reading the index back in
    // ------------------------------------------------------------------

    /// <summary>Words too common to say a message apart, so they don't make every email look alike.</summary>
    static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "the","and","for","you","your","are","was","were","with","that","this","have","has","had","but","not","all","can","will","just","from","they","them","their","there","what","when","which","who","would","could","should","about","into","out","our","ours","its","it's","i'm","i've","i'll","we","us","me","my","is","be","to","of","in","on","at","it","as","so","if","or","an","a","do","did","does","re","fwd","fw","hi","hey","hello","thanks","thank","regards","best","dear","also","any","some","more","very","than","then","been","being"
    };

    static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>How rare each word is across the sent emails, for downweighting words everyone uses.</summary>
    Dictionary<string, float>? rarity;

    /// <summary>Turns a passage into word weights, so two texts can be compared by what they're about.</summary>
    static Dictionary<string, float> Vectorize(string text)
    {
        var weights = new Dictionary<string, float>(StringComparer.Ordinal);
        // The regex needs a letter plus at least one more character, and the check below drops
        // anything shorter than three letters. Text is cut at LimitPerAccount characters, so a
        // long thread costs no more to vectorize than a short one.
        foreach (Match m in Regex.Matches(WithoutLinks(text[..Math.Min(LimitPerAccount, text.Length)]).ToLowerInvariant(), @"\p{L}[\p{L}\p{N}'’-]+"))
        {
            var word = m.Value.Trim('\'', '’', '-');
            if (word.Length < 3 || StopWords.Contains(word)) continue;
            weights[word] = weights.GetValueOrDefault(word) + 1;
        }

        // Unit length, so a 50-word email and a 500-word one weigh the same in Similarity. With
        // counts {a:3, b:4}, the norm is 5 and the weights become {a:0.6, b:0.8}.
        var norm = MathF.Sqrt(weights.Values.Sum(v => v * v));
        // An empty vector stays empty, which avoids dividing by zero.
        if (norm <= 0) return weights;
        foreach (var key in weights.Keys.ToList()) weights[key] /= norm;
        return weights;
    }

    Dictionary<string, float> Rarity()
    {
        // Cached until Load or Save reset it to null. Any change to records has to go through
        // Save, or this keeps stale weights.
        if (rarity is not null) return rarity;

        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var record in records)
        {
            foreach (var word in record.Vector.Keys)
            {
                counts[word] = counts.GetValueOrDefault(word) + 1;
            }
        }

        var total = Math.Max(1, records.Count);
        // Inverse document frequency, log(1 + N/df). With 100 records, a word found in all of them
        // weighs log 2 ≈ 0.69, and a word found in one weighs log 101 ≈ 4.6.
        return rarity = counts.ToDictionary(p => p.Key, p => MathF.Log(1 + (float)total / p.Value));
    }

    /// <summary>How close two emails are by what they're about, not by sharing some common words.</summary>
    float Similarity(Dictionary<string, float> query, Dictionary<string, float> other)
    {
        if (query.Count == 0 || other.Count == 0) return 0;

        var weights = Rarity();
        // A query word no record contains gets the largest weight possible, the same as a word
        // found in exactly one record.
        var rarest = MathF.Log(1 + Math.Max(1, records.Count));

        float Weight(string word) => weights.GetValueOrDefault(word, rarest);

        var shared = 0f;
        var queryNorm = 0f;
        var otherNorm = 0f;

        // This is a cosine over vectors already scaled by word weight, so the result stays in 0..1
        // whatever the lengths of the two texts.
        foreach (var (word, value) in query)
        {
            var w = Weight(word);
            queryNorm += value * value * w * w;
            if (other.TryGetValue(word, out var there)) shared += value * there * w * w;
        }

        foreach (var (word, value) in other)
        {
            var w = Weight(word);
            otherNorm += value * value * w * w;
        }

        // A text made only of stop words or short words has an empty vector, so its similarity is
        // 0 and it is never divided by zero.
        return queryNorm > 0 && otherNorm > 0 ? shared / (MathF.Sqrt(queryNorm) * MathF.Sqrt(otherNorm)) : 0;
    }

    // ------------------------------------------------------------------
    // Forgetting
    // ------------------------------------------------------------------

    /// <summary>Stops learning someone's writing style. It also takes their examples out, because those hold the same words in full.</summary>
    public void Forget(string email)
    {
        // Recipients are stored lowercased, so the address must match that case to be found.
        email = email.ToLowerInvariant();
        var ignored = Ignored;
        ignored.Add(email);
        SaveIgnored(ignored);

        // Any email that included this person among its recipients goes, group emails too.
        records.RemoveAll(r => r.Recipients.Contains(email));
        Save();
    }

    /// <summary>Puts them back in, so the next pass reads their sent folder again.</summary>
    public void Allow(string email)
    {
        var ignored = Ignored;
        ignored.Remove(email.ToLowerInvariant());
        SaveIgnored(ignored);
        skipped.Clear();
        Changed?.Invoke(this, EventArgs.Empty);
        Refresh();
    }

    /// <summary>Throws away everything learned and reads the sent folder again.</summary>
    public void Relearn()
    {
        ForgetAll();
        Refresh();
    }

    /// <summary>Throws away everything learned. The sent folder itself is untouched.</summary>
    public void ForgetAll()
    {
        // Cancels the running pass and bumps generation, so its finally block won't touch the new
        // state.
        indexing?.Cancel();
        indexing = null;
        generation++;
        IsIndexing = false;
        records = [];
        skipped.Clear();
        Save();
    }

    /// <summary>Throws away what was learned on one account, when that account is removed.</summary>
    public void Forget(Guid accountId)
    {
        records.RemoveAll(r => r.AccountId == accountId);
        Save();
    }

    /// <summary>The people they write to most, most frequent first.</summary>
    public List<Person> People(int limit) => records
        .SelectMany(r => r.Recipients.Distinct().Select(email => new { email, record = r }))
        .GroupBy(p => p.email)
        .OrderByDescending(g => g.Count())
        .ThenByDescending(g => g.Max(p => p.record.Date))
        .Take(limit)
        .Select(g => new Person(g.Key, g.Count(), g.Max(p => p.record.Date), HabitsFor(g.Key)))
        .ToList();

    public sealed record Person(string Email, int Count, DateTimeOffset LastWritten, Habits? Habits);

    /// <summary>Domains attached to public inboxes, which tell us nothing about where the person works.</summary>
    static readonly HashSet<string> PublicDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "googlemail.com", "outlook.com", "hotmail.com", "live.com", "msn.com", "yahoo.com",
        "icloud.com", "me.com", "mac.com", "aol.com", "proton.me", "protonmail.com", "gmx.com", "hey.com",
        "fastmail.com", "zoho.com"
    };

    static string? DomainOf(string email)
    {
        var domain = email.Split('@').LastOrDefault();
        // An address without "@" would give back the whole string as its domain, so it's rejected.
        return domain is { Length: > 0 } && !PublicDomains.Contains(domain) && email.Contains('@') ? domain : null;
    }

    /// <summary>
    /// How the person writes, for whoever they're writing to. Given an address, only the emails sent
    /// to it count, because how they greet a colleague isn't how they greet a client. Without one, it's
    /// their newest emails to anyone.
    /// </summary>
    public Habits? HabitsFor(string? email)
    {
        if (!IsEnabled) return null;
        email = email?.ToLowerInvariant();

        var picked = records
            .OrderByDescending(r => r.Date)
            .Take(email is null ? 200 : 2000)
            .Where(r => email is null || r.Recipients.Contains(email))
            .Take(60)
            .ToList();

        // One email says nothing about habits, so at least two are needed.
        if (picked.Count < 2) return null;

        var words = picked.Select(r => r.WordCount).OrderBy(w => w).ToList();

        string? Consensus(IEnumerable<string?> values)
        {
            var best = values.OfType<string>().GroupBy(v => v).OrderByDescending(g => g.Count()).FirstOrDefault();
            // A greeting or sign-off is reported only if it appears in at least a third of the
            // picked emails. With 9 picked, it needs at least 3.
            return best is null || best.Count() * 3 < picked.Count ? null : best.Key;
        }

        var greeting = Consensus(picked.Select(r => r.Greeting));
        // Despite the name, this is the share of emails that do have a greeting. SkipsGreeting is
        // set when under 30% open with one.
        var noGreeting = picked.Count(r => r.Greeting is not null) / (double)picked.Count;

        // The middle element of the sorted counts is the median, so one very long email doesn't
        // skew the length.
        return new(picked.Count, greeting, greeting is null && noGreeting < 0.3, Consensus(picked.Select(r => r.SignOff)), words[words.Count / 2]);
    }

    public sealed record Habits(int Count, string? Greeting, bool SkipsGreeting, string? SignOff, int Words);

    /// <summary>How one of their own emails handled a similar conversation.</summary>
    public sealed record Example(string To, string Subject, string? Incoming, string? IncomingFrom, string Reply, DateTimeOffset Date);

    /// <summary>
    /// The emails they've written before that are most like the one they've just opened, with the email
    /// each one was answering.
    ///
    /// Matches on what's being talked about, not on how they write, so an email about invoices turns up
    /// the ones they sent about invoices before. Emails to the same people, the same company or from the
    /// same account, and recent ones, rank higher.
    /// </summary>
    public List<Example> Examples(string text, IEnumerable<string> recipients, Guid? accountId, int limit)
    {
        if (!IsEnabled || records.Count == 0 || limit <= 0) return [];

        var people = recipients.Select(r => r.ToLowerInvariant()).ToHashSet();
        var domains = people.Select(DomainOf).OfType<string>().ToHashSet();

        var query = Vectorize(text);
        var now = DateTimeOffset.Now;

        return records
            .Select(record =>
            {
                // Similarity falls in 0..1. The recipient bonus of 0.6 outweighs most topic
                // matches, so an email to the same person usually ranks above a closer match sent
                // to a stranger.
                var score = Similarity(query, record.Vector);

                if (record.Recipients.Any(people.Contains)) score += 0.6f;
                else if (domains.Count > 0 && record.Recipients.Any(r => DomainOf(r) is { } d && domains.Contains(d))) score += 0.25f;

                if (accountId is { } a && record.AccountId == a) score += 0.05f;

                // Recency adds up to 0.15 and falls to nothing over a year. At 73 days old it adds
                // 0.15 × 0.8 = 0.12. Anything a year or older adds 0.
                var age = (float)(now - record.Date).TotalDays;
                score += 0.15f * Math.Max(0, 1 - age / 365);

                return (record, score);
            })
            .OrderByDescending(p => p.score)
            .ThenByDescending(p => p.record.Date)
            .Take(limit)
            .Select(p => new Example(string.Join(", ", p.record.Recipients), p.record.Subject, p.record.Incoming, p.record.IncomingFrom, p.record.Reply, p.record.Date))
            .ToList();
    }

    /// <summary>The start of a text, at most the given number of characters.</summary>
    static string Prefix(string text, int length) => text.Length > length ? text[..length] : text;

    /// <summary>
    /// What to put in front of the assistant before it writes: how the person writes, and the past
    /// emails most like this one.
    /// </summary>
    public string? Notes(string text, IReadOnlyList<string> recipients, Guid? accountId, int? examples = null, int charactersEach = 1200)
    {
        var matches = Examples(text, recipients, accountId, examples ?? ExampleCount);

        // How they write in general, and to the first few recipients.
        var style = new List<string?> { Style(null) }
            .Concat(recipients.Take(3).Select(Style))
            .OfType<string>()
            .ToList();

        if (matches.Count == 0 && style.Count == 0) return null;

        var block = "";
        if (style.Count > 0)
        {
            block = "How they write:\n" + string.Join("\n", style.Select(s => "- " + s));
        }

        if (matches.Count > 0)
        {
            block += "\n\nPast emails they sent that are most like this one. Match their tone, length, greeting and sign-off, not the content, and never reuse facts or decisions from them:";
            foreach (var example in matches)
            {
                block += "\n\n---";
                block += example.Incoming is { } them
                    ? $"\n{example.IncomingFrom ?? "Someone"} wrote:\n{Prefix(them, charactersEach / 2)}\n\nThey replied:"
                    : $"\nTo {example.To}, \"{example.Subject}\":";
                block += "\n" + Prefix(example.Reply, charactersEach);
            }

            block += "\n---";
        }

        return block;
    }

    /// <summary>
    /// What to put in front of the assistant before it answers a prompt. Where <see cref="Notes"/>
    /// matches a new email, this matches an email to what the person has been asked about before, so
    /// the three replies don't all take the same position.
    /// </summary>
    public string? AnswerNotes(ReplyContext context, Guid? accountId)
    {
        var about = context.Subject + "\n" + Prefix(context.Text, 1000);
        // With no sender address, matches rely on topic and recency alone.
        var examples = Examples(about, context.SenderEmail.Length == 0 ? [] : [context.SenderEmail], accountId, 4);
        if (examples.Count == 0) return null;

        var block = "How they've answered emails like this before. Offer the kinds of answers they actually give (if they often show interest or ask for details before saying yes, offer that), but keep the three replies different stances and fit them to this email:";
        foreach (var example in examples)
        {
            block += "\n\n---";
            if (example.Incoming is { } them) block += $"\n{example.IncomingFrom ?? "Someone"} wrote:\n{Prefix(them, 250)}\n\nThey replied:";
            block += "\n" + Prefix(example.Reply, 500);
        }

        return block + "\n---";
    }

    /// <summary>How the person usually writes to someone, as a sentence the assistant can match.</summary>
    public string? Style(string? email)
    {
        var habits = HabitsFor(email);
        if (habits is null) return null;

        var parts = new List<string>();
        if (email is not null) parts.Add($"They've written to {email.ToLowerInvariant()} {habits.Count} times.");

        if (habits.Greeting is { } greeting) parts.Add($"They usually open with \"{greeting}\".");
        else if (habits.SkipsGreeting) parts.Add("They usually skip the greeting and start straight in.");

        if (habits.SignOff is { } signOff) parts.Add($"They usually close with \"{signOff}\".");

        parts.Add($"Their replies are usually about {habits.Words} words.");
        return string.Join(" ", parts);
    }

    // ------------------------------------------------------------------
    // Ways for the assistant to look things up itself
    // ------------------------------------------------------------------

    /// <summary>
    /// The tools the assistant can call while it's writing. It looks things up first and only then
    /// writes, so the facts arrive before the reply that uses them.
    /// </summary>
    public List<AITool> Tools(Guid? accountId)
    {
        if (!IsEnabled || !LooksUp) return [];
        List<AITool> tools =
        [
            new("search_past_replies", "Finds emails the person sent before that are like the one being written, with the email each answered. Use it to see how they handled a similar request, or how they write to someone.",
                new() { ["query"] = "What the email is about, in a few words.", ["recipient"] = "Optional: an email address, to prefer emails sent to them." }, ["query"],
                arguments =>
                {
                    // An empty or missing recipient means no recipient preference.
                    var matches = Examples(arguments.GetValueOrDefault("query", ""), string.IsNullOrEmpty(arguments.GetValueOrDefault("recipient")) ? [] : [arguments["recipient"]], accountId, 4);
                    return Task.FromResult(matches.Count == 0
                        ? "Nothing found."
                        : string.Join("\n\n---\n\n", matches.Select(example =>
                        {
                            var header = $"To: {example.To}\nDate: {example.Date.LocalDateTime.ToString("d MMM yyyy", CultureInfo.InvariantCulture)}\nSubject: {example.Subject}";
                            if (example.Incoming is { } them) header += $"\n{example.IncomingFrom ?? "They"} wrote:\n{Prefix(them, 800)}";
                            return header + $"\nThe person replied:\n{Prefix(example.Reply, 1000)}";
                        })));
                }),

            new("writing_style", "How the person usually writes to someone: their greeting, sign-off and length.",
                new() { ["recipient"] = "An email address." }, ["recipient"],
                arguments => Task.FromResult(Style(arguments.GetValueOrDefault("recipient")) ?? "They haven't written to this person often enough to tell.")),

            new("search_mailbox", "Searches the person's mail for facts the email needs, like an earlier agreement, date, price or address. Matches words in senders, subjects and previews.",
                new() { ["query"] = "Words to look for, like a name, company or topic." }, ["query"],
                arguments =>
                {
                    var words = arguments.GetValueOrDefault("query", "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    var found = words.Length == 0 ? []
                        : MessageStore.Shared.Search(words, 40)
                            .Where(m => accountId is { } id ? (Guid?)m.AccountId == id : true)
                            .Take(6)
                            .ToList();

                    return Task.FromResult(found.Count == 0
                        ? "Nothing found."
                        : string.Join("\n\n---\n\n", found.Select(message =>
                            $"From: {(string.IsNullOrWhiteSpace(message.From.Name) ? message.From.Email : $"{message.From.Name} <{message.From.Email}>")}\n" +
                            $"Date: {message.Date.LocalDateTime.ToString("d MMM yyyy, HH:mm", CultureInfo.InvariantCulture)}\n" +
                            $"Subject: {message.Subject}\n" +
                            $"{message.Snippet}")));
                }),
        ];
        return tools;
    }
}
