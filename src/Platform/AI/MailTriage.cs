/*
 * Assigns mail messages to triage groups with a classifier and keeps the answers in a dictionary
 * that is loaded lazily from triage.json and written back in the background. Sort handles the
 * newest few unsorted messages, while SortAll gathers every account's inbox with progress and
 * cancellation. Both feed Run, which sends fixed-size batches, stores only group ids that are
 * still valid and raises Changed. The asking set is shared between overlapping runs and marks keys
 * already in flight. The sortAllRun counter lets a stopped or replaced SortAll finish without
 * touching Progress.
 */
using System.Text.Json;

namespace Obdevel.Platform.AI;

internal sealed class MailTriage
{
    public static MailTriage Shared { get; } = new();
    /// <summary>
    /// Keys of messages currently sent to the classifier; Sort skips these so two calls don't ask
    /// about the same message.
    /// </summary>
    private readonly HashSet<string> asking = new();
    private Dictionary<string, string> sorted;
    private CancellationTokenSource sortingAll;
    /// <summary>
    /// Generation number of SortAll; a run whose captured value no longer matches has been replaced
    /// or stopped.
    /// </summary>
    private int sortAllRun;
    /// <summary>
    /// Caps photos per batch and also scales Sort's batch: with route.Batch of 10, Sort takes at
    /// most 40 messages.
    /// </summary>
    private const int PhotosPerBatch = 4;

    public string LastError { get; private set; }
    public (int Done, int Total)? Progress { get; private set; }
    public event EventHandler Changed;

    private static string FilePath => Path.Combine(AppSettings.Folder, "triage.json");

    // Loaded from disk on first use.
    private Dictionary<string, string> Sorted
    {
        get
        {
            if (sorted is not null) return sorted;
            // A missing file, unreadable JSON or a literal null all end in an empty dictionary,
            // because the exception is swallowed and ??= fills in.
            try
            {
                sorted = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                    : null;
            }
            catch { }
            return sorted ??= new();
        }
    }

    private void Save()
    {
        // The copy is taken on the caller's thread so the background write never enumerates the
        // live dictionary while it changes.
        var snapshot = new Dictionary<string, string>(Sorted);
        Task.Run(
            () =>
            {
                try
                {
                    Directory.CreateDirectory(AppSettings.Folder);
                    File.WriteAllText(FilePath, JsonSerializer.Serialize(snapshot));
                }
                catch { }
            }
        );
    }

    /// <summary>
    /// Without a Message-ID the key is built from account, mailbox and UID, e.g. "a1|INBOX|57".
    /// </summary>
    private static string Key(MessageSummary message) =>
        string.IsNullOrEmpty(message.MessageId)
            ? $"{message.AccountId}|{message.MailboxPath}|{message.Uid}"
            : message.MessageId;

    public string SortedGroup(MessageSummary message) =>
        Sorted.GetValueOrDefault(Key(message));

    // Sorts the newest few at a time; the list refreshes as the answers arrive.
    public async Task Sort(IReadOnlyList<MessageSummary> messages)
    {
        if (!Welrobex.IsEnabled) return;
        var route = EmailClassifier.CurrentRoute;
        if (route is null) return;
        // Runs once, when the stored version is below 4; saved answers are dropped only if the
        // user still has the default groups.
        if (AppSettings.GetDouble("welrobexGroupsDefaultsVersion") < 4)
        {
            AppSettings.Set("welrobexGroupsDefaultsVersion", 4d);
            if (TriageGroup.UsesDefaults) ForgetSorting(); // drop answers given to the old groups
        }
        // Newest first, so with a cap of 40 the 40 most recent unsorted, not-in-flight messages
        // are asked.
        var pending = messages
            .Where(m => !Sorted.ContainsKey(Key(m)) && !asking.Contains(Key(m)))
            .OrderByDescending(m => m.Date)
            .Take(route.Batch * PhotosPerBatch)
            .ToList();
        if (pending.Count > 0) await Run(pending, route, null, CancellationToken.None);
    }

    // Sorts every message in every inbox, newest first, a batch at a time.
    public async void SortAll()
    {
        // Cancels any earlier SortAll and claims a new generation before doing work.
        sortingAll?.Cancel();
        var source = sortingAll = new();
        var mine = ++sortAllRun;
        try
        {
            var route = EmailClassifier.CurrentRoute;
            if (route is null) return;
            var messages = new List<MessageSummary>();
            foreach (var account in AccountStore.Shared.Accounts)
            {
                var inbox = MailboxStore.Shared.Mailboxes(account.Id)
                    .FirstOrDefault(m => m.Role == MailboxRole.Inbox);
                if (inbox is not null)
                    messages.AddRange(MessageStore.Shared.Messages(account.Id, inbox.Path));
            }
            messages = messages.OrderByDescending(m => m.Date).ToList();
            Progress = (0, messages.Count);
            Changed?.Invoke(this, EventArgs.Empty);
            await Run(messages, route, done =>
            {
                // Progress from a superseded run is ignored so it can't overwrite a newer run's
                // counts.
                if (sortAllRun != mine) return;
                Progress = (done, messages.Count);
                Changed?.Invoke(this, EventArgs.Empty);
            }, source.Token);
        }
        finally
        {
            // Only the current run resets state; a replaced run must not clear the newer run's
            // progress or source.
            if (sortAllRun == mine)
            {
                Progress = null;
                sortingAll = null;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public void StopSortingAll()
    {
        sortingAll?.Cancel();
        sortingAll = null;
        sortAllRun++; // invalidates whatever run is still finishing up
        Progress = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task Run(
        List<MessageSummary> messages,
        EmailClassifier.Route route,
        Action<int> progress,
        CancellationToken cancel)
    {
        var kind = EmailClassifier.Kind;
        var groups = TriageGroup.Current;
        var batch = route.Batch;
        // Only keys this run adds are released at the end, so claims held by an overlapping run
        // stay in place.
        var fresh = messages.Select(Key).Where(k => !asking.Contains(k)).ToHashSet();
        asking.UnionWith(fresh);
        // Photos are sent only to the Welrobex classifier, and only when the user has enabled it.
        var looksAtPhotos = kind == EmailClassifierKind.Welrobex
            && AppSettings.GetBool("welrobexLooksAtPhotos");
        var done = 0;
        try
        {
            // Messages go out in slices of route.Batch: 25 messages with a batch of 10 give chunks
            // of 10, 10 and 5.
            for (var start = 0; start < messages.Count; start += batch)
            {
                if (cancel.IsCancellationRequested) break;
                var chunk = messages.Skip(start).Take(batch).ToList();
                var emails = new List<ClassifierEmail>();
                var photos = 0;
                foreach (var message in chunk)
                {
                    var sender = string.IsNullOrWhiteSpace(message.From.Name)
                        ? message.From.Email
                        : $"{message.From.Name} <{message.From.Email}>";
                    var subject = message.Subject;
                    // Long previews are cut to their first 280 characters.
                    var snippet = message.Snippet.Length > 280 ? message.Snippet[..280] : message.Snippet;
                    var automatic = TriageGroup.IsAutomatic(message.From.Email);
                    var broadcast = message.Category is "newsletters" or "promotions";
                    var email = new ClassifierEmail(sender, subject, snippet, automatic, broadcast);
                    // A photo is slow to read, so only the few that look as if the photo is all there is.
                    if (looksAtPhotos && photos < PhotosPerBatch
                        && message.HasAttachments && message.Snippet.Trim().Length < 60
                        && await FirstPhoto(message) is { } picture)
                    {
                        email = email with { Photo = picture };
                        photos++;
                    }
                    emails.Add(email);
                }
                try
                {
                    var ids = await EmailClassifier.Sort(emails, groups, route, cancel);
                    if (cancel.IsCancellationRequested || !TriageGroup.Current.SequenceEqual(groups) || EmailClassifier.Kind != kind)
                        return; // the groups or the classifier changed mid-flight; these answers are stale
                    // Answers pair with messages by position; a short reply leaves the remaining
                    // messages unsorted, and null or unknown ids are skipped.
                    for (var index = 0; index < chunk.Count && index < ids.Count; index++)
                    {
                        var id = ids[index];
                        if (id is null || !groups.Any(g => g.Id == id)) continue;
                        Sorted[Key(chunk[index])] = id;
                    }
                    LastError = null;
                }
                catch (Exception x)
                {
                    // A cancel through this run's own token is not reported as an error; any other
                    // failure sets LastError.
                    if (x is not OperationCanceledException || !cancel.IsCancellationRequested) LastError = x.Message;
                    return; // there is nothing to gain by asking the rest of them
                }
                // Counts every message in the chunk, including those that got no usable answer.
                done += chunk.Count;
                progress?.Invoke(done);
                // Saving after each batch means answers survive if a later batch fails or is
                // stopped.
                Save();
            }
        }
        finally
        {
            // Runs on every exit path, including early returns for stale answers or errors.
            asking.ExceptWith(fresh);
            Save();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public void ForgetSorting()
    {
        // Empties the cache and persists the empty dictionary so old answers are not reloaded.
        Sorted.Clear();
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Yields null when the raw message isn't cached, no image attachment under 16,000,000 bytes
    /// exists, or parsing or conversion throws; parsing runs off the calling thread.
    /// </summary>
    private static async Task<WelrobexPicture> FirstPhoto(MessageSummary message)
    {
        var raw = await MessageStore.Shared.CachedRaw(message);
        if (raw is null) return null;
        try
        {
            var parsed = await Task.Run(() => MimeMessage.Parse(raw));
            var picture = parsed.Attachments.FirstOrDefault(a =>
                a.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                && a.Data.Length < 16_000_000);
            return picture is null ? null : await WelrobexPicture.Make(picture.Data);
        }
        catch { return null; }
    }
}
