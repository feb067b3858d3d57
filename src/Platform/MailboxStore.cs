using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obdevel.Platform;

/// <summary>
/// Each account's mailboxes with their counts, as last listed. The list is kept on disk
/// beside the account's messages, so the sidebar has its folders before the server has
/// answered; a refresh lists them again over IMAP and says how that went.
/// </summary>
internal sealed class MailboxStore
{
    public static MailboxStore Shared { get; } = new();

    /// <summary>Fires with the account whose list, counts or sync status changed.</summary>
    public event EventHandler<Guid>? Changed;

    /// <summary>How an account's last listing went: null once it has finished well.</summary>
    public abstract record SyncStatus
    {
        public sealed record Syncing : SyncStatus;
        public sealed record Failed(string Message) : SyncStatus;
    }

    readonly ConcurrentDictionary<Guid, List<MailboxInfo>> lists = new();
    readonly ConcurrentDictionary<Guid, SyncStatus> status = new();
    readonly ConcurrentDictionary<Guid, DateTimeOffset> checkedAt = new();
    readonly Dictionary<Guid, Task> running = new();

    public IReadOnlyList<MailboxInfo> Mailboxes(Guid account) => lists.GetOrAdd(account, Load);

    public SyncStatus? Status(Guid account) => status.GetValueOrDefault(account);

    public DateTimeOffset? LastChecked(Guid account) => checkedAt.TryGetValue(account, out var at) ? at : null;

    /// <summary>
    /// Lists the account's mailboxes again. A listing already running is joined rather
    /// than started twice; a failure keeps the last list and is told through <see cref="Status"/>.
    /// </summary>
    public Task Refresh(MailAccount account)
    {
        // Screenshots show the seeded folders, never fetched ones.
        if (ScreenshotMode.IsOn) return Task.CompletedTask;
        lock (running)
        {
            if (running.TryGetValue(account.Id, out var busy)) return busy;
            var listing = List(account);
            // One that finished at once, say without a password, has nothing to join.
            if (!listing.IsCompleted) running[account.Id] = listing;
            return listing;
        }
    }

    async Task List(MailAccount account)
    {
        status[account.Id] = new SyncStatus.Syncing();
        Changed?.Invoke(this, account.Id);
        try
        {
            var password = await MailAuth.Secret(account)
                ?? throw new AccountException("Obdevel.email can't find this account's password. Remove the account and add it again.");
            var listed = await Task.Run(() => ImapMailboxes.List(account.Incoming, account.Username, password));

            // An account removed while the listing ran keeps nothing of it.
            if (!AccountStore.Shared.Accounts.Any(a => a.Id == account.Id)) return;
            Keep(account.Id, listed);
            status.TryRemove(account.Id, out _);
            checkedAt[account.Id] = DateTimeOffset.Now;
        }
        catch (AccountException e) { status[account.Id] = new SyncStatus.Failed(e.Message); }
        catch (Exception) { status[account.Id] = new SyncStatus.Failed($"Couldn't connect to {account.Incoming.Host}."); }
        finally
        {
            lock (running) running.Remove(account.Id);
            Changed?.Invoke(this, account.Id);
        }
    }

    /// <summary>
    /// Counts a change the customer made before the server has been told, so the
    /// sidebar's numbers move with the list. Neither count goes below zero.
    /// </summary>
    public void AdjustUnread(Guid account, string path, int unreadDelta, int totalDelta)
    {
        var list = Mailboxes(account).ToList();
        var i = list.FindIndex(m => m.Path == path);
        if (i < 0) return;
        list[i] = list[i] with
        {
            Unread = Math.Max(0, list[i].Unread + unreadDelta),
            Total = Math.Max(0, list[i].Total + totalDelta),
        };
        Keep(account, list);
        Changed?.Invoke(this, account);
    }

    /// <summary>An account signing out: its list, status and saved copy go.</summary>
    public void Forget(Guid account)
    {
        lists.TryRemove(account, out _);
        status.TryRemove(account, out _);
        checkedAt.TryRemove(account, out _);
        try { File.Delete(FileFor(account)); }
        catch (Exception) { /* nothing saved is still nothing saved */ }
        Changed?.Invoke(this, account);
    }

    /// <summary>Seeding only — a listing as a refresh would have saved it.</summary>
    internal static void SeedSaved(Guid account, List<MailboxInfo> mailboxes) => Shared.Keep(account, mailboxes);

    void Keep(Guid account, IEnumerable<MailboxInfo> mailboxes)
    {
        var list = mailboxes.Select(m => m with { AccountId = account }).ToList();
        lists[account] = list;
        try
        {
            var file = FileFor(account);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Written beside and moved over, so a crash mid-write leaves the old list whole.
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(list, Json));
            File.Move(file + ".tmp", file, overwrite: true);
        }
        catch (Exception) { /* the list just won't survive a restart */ }
    }

    static List<MailboxInfo> Load(Guid account)
    {
        try
        {
            var file = FileFor(account);
            return File.Exists(file) ? JsonSerializer.Deserialize<List<MailboxInfo>>(File.ReadAllText(file), Json) ?? new() : new();
        }
        catch (Exception) { return new(); }
    }

    static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    static string FileFor(Guid account) => Path.Combine(AppSettings.Folder, "Mail", account.ToString("N"), "Mailboxes.json");
}
