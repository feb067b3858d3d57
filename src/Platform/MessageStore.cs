using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obdevel.Platform;

/// <summary>
/// The message list a customer sees is <b>never</b> what the server returns.
///
/// It is the last-known state of the mailbox — what's on disk — with
/// everything still in flight laid over it the moment the customer does
/// something: a message they marked read is read before the server has
/// been asked, one they deleted is gone before the server has been
/// spoken to. The network is then asked, and what comes back is merged
/// in behind what the customer is doing, so nothing jumps.
///
/// Pages after the first still come from the server on demand; everything
/// the customer has once opened stays where they left it.
/// </summary>
internal sealed class MessageStore
{
    public const int PageSize = 100;

    public static MessageStore Shared { get; } = new();

    /// <summary>Fires with the folder key whose list changed.</summary>
    public event EventHandler<string>? Changed;

    public static string Key(Guid account, string path) => account.ToString("N") + "/" + path;

    public IReadOnlyList<MessageSummary> Messages(Guid account, string path) => Load(account, path).Messages;

    public bool IsSyncing(Guid account, string path) => syncing.ContainsKey(Key(account, path));

    /// <summary>
    /// A folder counts as loaded if its file exists or its in-memory list reports messages on the
    /// server.
    /// </summary>
    public bool HasLoaded(Guid account, string path) =>
        File.Exists(FileFor(Key(account, path))) ||
        (cache.ContainsKey(Key(account, path)) && Load(account, path).Exists > 0);

    /// <summary>
    /// Why a folder's last refresh failed — a refresh that lost the
    /// connection kept the list on screen, and that is correct, but the
    /// reader still has to find out: a bar gone quiet behind ten old
    /// messages looks exactly like one that's reached the end.
    /// </summary>
    public string? Failure(Guid account, string path) => failures.GetValueOrDefault(Key(account, path));

    public bool HasOlder(Guid account, string path)
    {
        var known = Load(account, path);
        // This is true while fewer messages are held than the server reported.
        return known.Messages.Count < known.Exists;
    }

    /// <summary>
    /// Every cached message of the same conversation across the account's
    /// folders, one copy per message, preferring the copy in the open
    /// message's own folder and taking an All Mail copy last.
    /// </summary>
    public List<MessageSummary> Thread(MessageSummary message)
    {
        var mailboxes = MailboxStore.Shared.Mailboxes(message.AccountId);
        var roleOf = mailboxes.ToDictionary(m => m.Path, m => m.Role);
        var ownRole = roleOf.GetValueOrDefault(message.MailboxPath, MailboxRole.Other);

        foreach (var m in mailboxes)
        {
            if (File.Exists(FileFor(Key(message.AccountId, m.Path))))
                Load(message.AccountId, m.Path);
        }

        var prefix        = message.AccountId.ToString("N") + "/";
        var fromAccount   = cache
            .Where(c => c.Key.StartsWith(prefix, StringComparison.Ordinal))
            .SelectMany(c => c.Value.Messages)
            // Drafts are never part of a conversation; trashed and junk copies
            // only when the open message sits in that same kind of folder.
            .Where(m => m.ThreadKey == message.ThreadKey &&
                        roleOf.GetValueOrDefault(m.MailboxPath, MailboxRole.Other) is var role &&
                        role != MailboxRole.Drafts &&
                        (role is not (MailboxRole.Trash or MailboxRole.Junk) || role == ownRole))
            .ToList();

        // Copies without a MessageId are keyed by folder and UID, so they never merge with
        // anything. Within a group, the open folder ranks 0, other folders 1 and All Mail 2.
        var result = fromAccount
            .GroupBy(m => m.MessageId ?? $"{m.MailboxPath}/{m.Uid}")
            .Select(g => g.OrderBy(m =>
                m.MailboxPath == message.MailboxPath ? 0 :
                roleOf.GetValueOrDefault(m.MailboxPath) == MailboxRole.All ? 2 : 1).First())
            .ToList();

        // The message the customer has open is part of the thread even
        // when its folder hasn't been loaded yet — opening a search hit
        // must never lead nowhere.
        if (!result.Any(m => m.Uid == message.Uid && m.MailboxPath == message.MailboxPath))
        {
            // Other copies of the open message are dropped first so it appears only once.
            result.RemoveAll(m => m.MessageId != null && m.MessageId == message.MessageId);
            result.Add(message);
        }
        return result.OrderBy(m => m.Date).ToList();
    }

    public List<MessageSummary> Search(IReadOnlyList<string> words, int limit)
    {
        var hits = new List<MessageSummary>();
        foreach (var account in AccountStore.Shared.Accounts)
            foreach (var box in MailboxStore.Shared.Mailboxes(account.Id))
            {
                if (!cache.ContainsKey(Key(account.Id, box.Path)) && !File.Exists(FileFor(Key(account.Id, box.Path))))
                    continue;

                foreach (var message in Load(account.Id, box.Path).Messages)
                {
                    var haystack = $"{message.From.Name} {message.From.Email} {message.Subject} {message.Snippet}";
                    if (words.All(w => haystack.Contains(w, StringComparison.CurrentCultureIgnoreCase)))
                        hits.Add(message);
                }
            }

        // Hits are merged per message across folders, preferring the INBOX copy, before the newest
        // are taken up to limit.
        return hits.GroupBy(m => m.MessageId ?? $"{m.AccountId}/{m.MailboxPath}/{m.Uid}")
                   .Select(g => g.OrderBy(m => m.MailboxPath.Equals("INBOX", StringComparison.OrdinalIgnoreCase) ? 0 : 1).First())
                   .OrderByDescending(m => m.Date)
                   .Take(limit).ToList();
    }

    /// <summary>
    /// Everyone the customer has already been mailing, with how often.
    ///
    /// Built from what's on disk, so it covers mail fetched in any session
    /// rather than only what's on screen today.
    ///
    /// Sent weighs most: the people a customer writes to are the ones they
    /// want back. Inbox weighs less, and only from personal or security
    /// mail — automated senders would otherwise fill the list.
    /// </summary>
    public List<(MailAddress Who, double Score)> KnownAddresses()
    {
        var scores = new Dictionary<string, (MailAddress, double)>(StringComparer.OrdinalIgnoreCase);
        var now = DateTimeOffset.Now;

        void Count(MailAddress address, double weight, DateTimeOffset when)
        {
            if (!ServerDiscovery.IsValidEmail(address.Email) ||
                address.Email.Contains("noreply", StringComparison.OrdinalIgnoreCase) ||
                address.Email.Contains("no-reply", StringComparison.OrdinalIgnoreCase))
                return;

            // A person drops out of this over a few weeks of not writing.
            var age = Math.Max(0, (now - when).TotalDays);
            // Recency halves at 30 days: 0 days gives 1, 30 gives 0.5, 90 gives 0.25. The 0.5
            // floor keeps an old contact at a third of a fresh one, for example weight 3 scores
            // 4.5 today and 3 at 30 days.
            var recency = 1 / (1 + age / 30);
            var score = weight * (0.5 + recency);

            scores[address.Email] = scores.TryGetValue(address.Email, out var seen)
                ? (string.IsNullOrWhiteSpace(seen.Item1.Name) ? address : seen.Item1, seen.Item2 + score)
                : (address, score);
        }

        foreach (var account in AccountStore.Shared.Accounts)
        foreach (var box in MailboxStore.Shared.Mailboxes(account.Id)
                                            .Where(m => m.Role is MailboxRole.Inbox or MailboxRole.Sent))
        {
            if (!cache.ContainsKey(Key(account.Id, box.Path)) && !File.Exists(FileFor(Key(account.Id, box.Path))))
                continue;

            foreach (var message in Load(account.Id, box.Path).Messages)
            {
                if (box.Role == MailboxRole.Sent)
                {
                    // A recipient of sent mail counts three times a sender.
                    foreach (var to in message.To) Count(to, 3, message.Date);
                }
                else if (message.Category is "" or "security")
                {
                    Count(message.From, 1, message.Date);
                }
            }
        }

        return scores.Values.ToList();
    }

    public MessageSummary? Find(Guid account, string path, long uid)
        => Load(account, path).Messages.FirstOrDefault(m => m.Uid == uid);

    /// <summary>
    /// Every invitation seen in each account's inbox, collapsed so a cancellation or
    /// an attendee reply replaces its earlier copy rather than adding a second
    /// block to the calendar.
    /// </summary>
    public List<Occurrence> Events(DateTimeOffset from, DateTimeOffset to)
    {
        var invites = new List<(DateTimeOffset Received, Invite Invite)>();
        foreach (var account in AccountStore.Shared.Accounts)
        {
            var path = MailboxStore.Shared.Mailboxes(account.Id)
                .FirstOrDefault(m => m.Role == MailboxRole.Inbox)?.Path ?? "INBOX";
            invites.AddRange(Load(account.Id, path).Messages
                .Where(m => m.Invite != null)
                .Select(m => (m.Date, m.Invite!)));
        }

        // A reschedule is a new copy of the same invitation; the one received
        // last is the one that stands.
        var current = invites.GroupBy(i => (i.Invite.Uid, i.Invite.RecurrenceId))
            .Select(g => g.OrderByDescending(i => i.Received).First().Invite);
        return Invites.Between(current, from, to);
    }

    /// <summary>The whole message as the server holds it — HTML, inline pictures and all.</summary>
    public async Task<byte[]> Raw(MailAccount account, MessageSummary message)
    {
        var file = BodyFile(message);
        if (File.Exists(file))
            try { return await File.ReadAllBytesAsync(file); }
            catch (Exception) { /* damaged — fetch it again */ }

        if (ScreenshotMode.IsOn) throw new AccountException("This sample email has no body.");
        var password = await PasswordOf(account);

        var raw = await Task.Run(async () =>
        {
            await using var session = await ImapSession.Open(account.Incoming, account.Username, password);
            if (!(await session.Run("EXAMINE " + ImapSession.Quote(message.MailboxPath))).Ok)
                throw new AccountException("This email isn't on the server any more.");

            // BODY.PEEK — opening a message off Search doesn't mark it read, same as in the list.
            foreach (var line in (await session.Run($"UID FETCH {message.Uid} (UID BODY.PEEK[])")).Untagged)
            {
                if (line.Count < 3 || !line[1].Is("FETCH")) continue;
                var items = line[2].List;
                if (items is null) continue;
                for (var i = 0; i + 1 < items.Count; i += 2)
                    if (items[i].Atom?.Equals("BODY[]", StringComparison.OrdinalIgnoreCase) == true &&
                        items[i + 1].Data is { } data)
                        return data;
            }
            throw new AccountException("This email isn't on the server any more.");
        });

        try { Directory.CreateDirectory(Path.GetDirectoryName(file)!); await File.WriteAllBytesAsync(file, raw); }
        catch (Exception) { /* disk full — the message itself is all that matters */ }
        return raw;
    }

    /// <summary>
    /// The whole message if a copy is kept on disk, so it opens without a
    /// connection; null when there is none or it can't be read.
    /// </summary>
    public async Task<byte[]?> CachedRaw(MessageSummary message)
    {
        try
        {
            var file = BodyFile(message);
            return File.Exists(file) ? await File.ReadAllBytesAsync(file) : null;
        }
        catch (Exception) { return null; }
    }

    static string BodyFile(MessageSummary message)
    {
        // A hashed name is safe on any file system, whatever the folder is called.
        var name = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            $"{message.MailboxPath}/{message.Uid}/{message.MessageId}")))[..32];
        return Path.Combine(AppSettings.Folder, "Mail", message.AccountId.ToString("N"), "Bodies", name + ".eml");
    }

    static async Task<string> PasswordOf(MailAccount account) =>
        await MailAuth.Secret(account) ??
        throw new AccountException("Obdevel.email can't find this account's password. Remove the account and add it again.");

    public Task SetSeen(MailAccount account, IReadOnlyList<MessageSummary> messages, bool seen) =>
        SetFlag(account, messages.Where(m => m.IsSeen != seen).ToList(), "\\Seen",
                seen, m => m with { IsSeen = seen });

    public Task SetFlagged(MailAccount account, IReadOnlyList<MessageSummary> messages, bool flagged) =>
        SetFlag(account, messages.Where(m => m.IsFlagged != flagged).ToList(), "\\Flagged",
                flagged, m => m with { IsFlagged = flagged });

    async Task SetFlag(MailAccount account, List<MessageSummary> messages, string flag, bool on,
                       Func<MessageSummary, MessageSummary> change)
    {
        if (messages.Count == 0) return;
        var edit = new List<Edit>();

        foreach (var group in messages.GroupBy(m => m.MailboxPath))
        {
            edit.Add(Replace(account.Id, group.Key, group.Select(m => m.Uid).ToHashSet(), change));
            // Marking read lowers the unread count by the group's size and marking unread raises
            // it; only messages whose flag actually changes reach here.
            if (flag == "\\Seen")
                MailboxStore.Shared.AdjustUnread(account.Id, group.Key, on ? -group.Count() : group.Count(), 0);
        }

        // The list shows the change at once; the server is told after.
        if (ScreenshotMode.IsOn) return;
        await OnServer(account, edit, async password =>
        {
            await using var session = await ImapSession.Open(account.Incoming, account.Username, password);
            foreach (var group in messages.GroupBy(m => m.MailboxPath))
            {
                if (!(await session.Run("SELECT " + ImapSession.Quote(group.Key))).Ok)
                    throw AccountException.UnexpectedResponse("IMAP");

                // .SILENT — the server needn't echo the new flags back.
                var uids = string.Join(',', group.Select(m => m.Uid));
                if (!(await session.Run($"UID STORE {uids} {(on ? "+" : "-")}FLAGS.SILENT ({flag})")).Ok)
                    throw AccountException.UnexpectedResponse("IMAP");
            }
        });
    }

    /// <summary>
    /// Moves messages to another folder of the same account: they leave
    /// their lists at once, and the server is told after.
    /// </summary>
    public async Task Move(MailAccount account, IReadOnlyList<MessageSummary> messages, string target)
    {
        var moving = messages.Where(m => m.MailboxPath != target).ToList();
        if (moving.Count == 0) return;
        var edit = new List<Edit>();

        foreach (var group in moving.GroupBy(m => m.MailboxPath))
        {
            edit.Add(Remove(account.Id, group.Key, group.Select(m => m.Uid).ToHashSet()));
            MailboxStore.Shared.AdjustUnread(account.Id, group.Key, -group.Count(m => !m.IsSeen), -group.Count());
        }
        // The target gains what the sources lost.
        MailboxStore.Shared.AdjustUnread(account.Id, target, moving.Count(m => !m.IsSeen), moving.Count);

        if (ScreenshotMode.IsOn) return;
        // Mail moved into the Inbox is remembered, so its arrival there isn't announced as new.
        var ids = MailboxStore.Shared.Mailboxes(account.Id).FirstOrDefault(m => m.Path == target)?.Role == MailboxRole.Inbox
            ? moving.Where(m => m.MessageId != null).Select(m => Key(account.Id, target) + "/" + m.MessageId).ToList()
            : new List<string>();
        // Entries are added before the server is asked, so a refresh landing during the move
        // already sees them.
        returning.UnionWith(ids);
        try
        {
            await OnServer(account, edit, async password =>
            {
                await using var session = await ImapSession.Open(account.Incoming, account.Username, password);
                foreach (var group in moving.GroupBy(m => m.MailboxPath))
                {
                    if (!(await session.Run("SELECT " + ImapSession.Quote(group.Key))).Ok)
                        throw AccountException.UnexpectedResponse("IMAP");
                    var uids = string.Join(',', group.Select(m => m.Uid));

                    if (session.Capabilities.Contains("MOVE"))
                    {
                        if (!(await session.Run($"UID MOVE {uids} {ImapSession.Quote(target)}")).Ok)
                            throw AccountException.UnexpectedResponse("IMAP");
                    }
                    else
                    {
                        // Without MOVE: copy, mark deleted, expunge.
                        if (!(await session.Run($"UID COPY {uids} {ImapSession.Quote(target)}")).Ok ||
                            !(await session.Run($"UID STORE {uids} +FLAGS.SILENT (\\Deleted)")).Ok)
                            throw AccountException.UnexpectedResponse("IMAP");
                        // UID EXPUNGE removes just these UIDs. A plain EXPUNGE also removes any
                        // other message in the folder already marked deleted.
                        await session.Run(session.Capabilities.Contains("UIDPLUS")
                            ? "UID EXPUNGE " + uids
                            : "EXPUNGE");
                    }
                }
            });
        }
        catch
        {
            // The move failed — nothing arrived, so nothing must be skipped.
            returning.ExceptWith(ids);
            throw;
        }
    }

    public async Task DeleteForever(MailAccount account, IReadOnlyList<MessageSummary> messages)
    {
        var edit = new List<Edit>();
        foreach (var group in messages.GroupBy(m => m.MailboxPath))
        {
            edit.Add(Remove(account.Id, group.Key, group.Select(m => m.Uid).ToHashSet()));
            MailboxStore.Shared.AdjustUnread(account.Id, group.Key, -group.Count(m => !m.IsSeen), -group.Count());
        }

        if (ScreenshotMode.IsOn) return;
        await OnServer(account, edit, async password =>
        {
            await using var session = await ImapSession.Open(account.Incoming, account.Username, password);
            foreach (var group in messages.GroupBy(m => m.MailboxPath))
            {
                if (!(await session.Run("SELECT " + ImapSession.Quote(group.Key))).Ok)
                    throw AccountException.UnexpectedResponse("IMAP");
                var uids = string.Join(',', group.Select(m => m.Uid));
                await session.Run($"UID STORE {uids} +FLAGS.SILENT (\\Deleted)");
                await session.Run(session.Capabilities.Contains("UIDPLUS") ? "UID EXPUNGE " + uids : "EXPUNGE");
            }
        });
    }

    async Task OnServer(MailAccount account, List<Edit> made, Func<string, Task> work)
    {
        try
        {
            var password = await PasswordOf(account);
            await Task.Run(() => work(password));
            // Edits are only marked done here. They are removed at the start of the next SyncOnce
            // for their folder.
            made.ForEach(e => e.IsDone = true);
        }
        catch
        {
            edits.RemoveAll(made.Contains);
            throw;
        }
    }

    Edit Replace(Guid account, string path, HashSet<long> uids, Func<MessageSummary, MessageSummary> change)
    {
        var key = Key(account, path);
        var known = Load(account, path);
        var updated = known with
        {
            Messages = known.Messages.Select(m => uids.Contains(m.Uid) ? change(m) : m).ToList()
        };

        // The edit is recorded before the cache changes and before Changed fires, so a refresh
        // merging concurrently already replays it.
        var edit = new Edit(key, uids, change);
        edits.Add(edit);
        cache[key] = updated;
        Save(key, updated);
        Changed?.Invoke(this, key);
        return edit;
    }

    Edit Remove(Guid account, string path, HashSet<long> uids)
    {
        var key = Key(account, path);
        var known = Load(account, path);
        var updated = known with
        {
            Messages = known.Messages.Where(m => !uids.Contains(m.Uid)).ToList(),
            Exists = Math.Max(0, known.Exists - uids.Count)
        };

        var edit = new Edit(key, uids, null);
        edits.Add(edit);
        cache[key] = updated;
        Save(key, updated);
        Changed?.Invoke(this, key);
        return edit;
    }

    /// <summary>What the server would hold, folded in behind whatever is
    /// in front of the customer. A refresh still running is asked again
    /// once it lands rather than asked in parallel.</summary>
    public Task Refresh(MailAccount account, string path)
    {
        // A running refresh is only marked to go again, and the caller waits on that run's
        // completion.
        if (syncing.TryGetValue(Key(account.Id, path), out var running))
        {
            running.Again = true;
            return running.Finished.Task;
        }
        return Sync(account, path, older: false);
    }

    /// <summary>Reached the end of what's been fetched — ask for the rest.</summary>
    public Task LoadOlder(MailAccount account, string path)
    {
        // While anything is syncing this folder, a request for older mail is dropped rather than
        // queued.
        if (!syncing.ContainsKey(Key(account.Id, path))) return Sync(account, path, older: true);
        return Task.CompletedTask;
    }

    async Task Sync(MailAccount account, string path, bool older)
    {
        // Screenshots show the seeded folders, never a fetched one.
        if (ScreenshotMode.IsOn) return;

        var key = Key(account.Id, path);
        // Each run gets its own SyncRun so that callers who joined it can tell whether the entry
        // under this key is still theirs.
        var run = new SyncRun();
        syncing[key] = run;
        try
        {
            // This fires before fetching so that IsSyncing shows the folder as busy at once.
            Changed?.Invoke(this, key);
            do
            {
                // Again is cleared before each pass; a Refresh arriving during the pass sets it
                // again and earns one more pass, however many times it asked.
                run.Again = false;
                await SyncOnce(account, path, older);
                // Only the first pass pages older mail; repeats fetch the newest.
                older = false;
                // Anything that asked while the fetch was running starts again.
                if (!run.Again) syncing.Remove(key);
                Changed?.Invoke(this, key);
            }
            while (run.Again && syncing.GetValueOrDefault(key) == run);
        }
        finally
        {
            // This removes the entry only if it is still this run's, so a newer run under the same
            // key keeps its entry.
            if (syncing.GetValueOrDefault(key) == run) syncing.Remove(key);
            // TrySetResult completes waiters even when a pass threw.
            run.Finished.TrySetResult();
        }
    }

    async Task SyncOnce(MailAccount account, string path, bool older)
    {
        var key = Key(account.Id, path);

        // An action whose confirmation has landed is the server's word on
        // it now, and replaying it over a later change would undo that.
        edits.RemoveAll(e => e.Key == key && e.IsDone);
        try
        {
            var known = Load(account.Id, path);

            // Messages moved or deleted here but not yet confirmed are left out of the fetch.
            var leaving = edits.Where(e => e.Key == key && e.Change == null).SelectMany(e => e.Uids).ToHashSet();
            var password = await PasswordOf(account);
            // Fetching older mail needs a lowest UID to page down from, so an empty list falls
            // back to fetching the newest page.
            var page = await Task.Run(() => older && known.Messages.Count > 0
                ? ImapMessages.Older(account, password, path, known.Messages.Min(m => m.Uid))
                : ImapMessages.Newest(account, password, path, known.Messages, leaving, known.Newest, known.UidValidity));

            // An account removed while the fetch ran keeps nothing of it.
            if (!AccountStore.Shared.Accounts.Any(a => a.Id == account.Id)) return;

            // The folder may have been emptied and refilled since — its
            // contents mean nothing across the change.
            if (page.Flags is null && known.UidValidity != 0 && page.UidValidity != known.UidValidity) return;

            var merged = Merge(key, known, page);
            var newThreads = new List<MessageSummary>();

            // New-mail alerts need a known Newest from before this fetch and a page that neither
            // starts over nor lacks flags. Otherwise a first load or a reset would announce the
            // whole folder.
            if (page.Flags is not null && !page.StartsOver && known.Newest is { } newest)
            {
                var role = MailboxStore.Shared.Mailboxes(account.Id).FirstOrDefault(m => m.Path == path)?.Role;
                // A folder whose role isn't known yet is treated like the Inbox.
                if (role is null or MailboxRole.Inbox)
                {
                    // Only mail above the highest UID known before is new.
                    newThreads = merged.Messages.Where(m => m.Uid > newest).ToList();

                    // Mail moved back into the Inbox from here isn't new.
                    newThreads.RemoveAll(m => m.MessageId is not null && returning.Remove(key + "/" + m.MessageId));
                }
            }

            cache[key] = merged;
            failures.Remove(key);
            // Written back only when something changed, or nothing is on disk yet.
            if (merged with { Messages = known.Messages } != known || !merged.Messages.SequenceEqual(known.Messages) ||
                !File.Exists(FileFor(key)))
                Save(key, merged);

            // Alerts aren't awaited, so rule processing never holds up the refresh.
            if (newThreads.Count > 0) _ = Announce(account, path, newThreads);
        }
        // What's below is still the truest thing there is, and a refresh
        // that failed has to stop there rather than erase it.
        catch (AccountException e) { failures[key] = e.Message; }
        catch (Exception) { failures[key] = "Couldn't connect to " + account.Incoming.Host + "."; }
    }

    MessageStore.Cache Merge(string key, MessageStore.Cache known, ImapMessages.Page page)
    {
        var map = new Dictionary<long, MessageSummary>();

        // A reset starts from the page alone. A page with flags keeps only
        // the known messages it still lists at or above its floor, with the
        // server's flags on them.
        foreach (var m in page.StartsOver ? [] : known.Messages)
        {
            if (page.Flags is null) map[m.Uid] = m;
            else if (m.Uid >= page.Floor && page.Flags.TryGetValue(m.Uid, out var f))
                map[m.Uid] = f == MessageFlags.Of(m) ? m
                    : m with { IsSeen = f.Seen, IsFlagged = f.Flagged, IsAnswered = f.Answered };
        }
        // Messages the page carries win over the known copy of the same UID.
        foreach (var m in page.Messages) map[m.Uid] = m;

        // Edits made since, in order, over whatever the server sent back.
        var exists = page.Exists;
        // Edits replay in the order they were made, so a later edit to the same UID lands on top
        // of an earlier one.
        foreach (var edit in edits.Where(e => e.Key == key))
        {
            foreach (var uid in edit.Uids)
            {
                if (edit.Change is { } change)
                {
                    if (map.TryGetValue(uid, out var message)) map[uid] = change(message);
                }
                // Moved or deleted — counted off only if it was here or the server still lists it.
                else if (map.Remove(uid) is false && page.Flags?.ContainsKey(uid) != true) continue;
                else exists--;
            }
        }
        // The highest UID seen is the largest of the page's UIDs, its flag keys and the known
        // Newest, unless the page starts over; the floor of 0 covers an empty page. For example, a
        // page with 120 and 118 and flags up to 121 over a known 119 gives 121.
        var newest = Math.Max(page.Messages.Select(m => m.Uid)
                                   .Concat(page.Flags?.Keys ?? Enumerable.Empty<long>())
                                   .Append(page.StartsOver ? 0 : known.Newest ?? 0).Max(), 0);
        // The list is newest first, with UID breaking ties on the same date. Exists is never
        // reported below the number of messages held, or HasOlder would compare against too small
        // a count.
        return new Cache(map.Values.OrderByDescending(m => m.Date).ThenByDescending(m => m.Uid).ToList(),
                         Math.Max(exists, map.Count), newest, page.UidValidity);
    }

    static async Task Announce(MailAccount account, string path, List<MessageSummary> arrived)
    {
        var outcome = await RuleEngine.ApplyToNewMail(account, path, arrived);
        var announced = arrived.Where(m => !outcome.Muted.Contains(m.Uid)).ToList();
        if (announced.Count == 0) return;

        AlertHistory.Shared.Record(announced);
        MailAlerts.Show(announced, outcome.Loud);
    }

    Cache Load(Guid account, string path)
    {
        var key = Key(account, path);
        if (cache.TryGetValue(key, out var memory)) return memory;
        Cache value;
        try
        {
            var file = FileFor(key);
            value = File.Exists(file)
                ? JsonSerializer.Deserialize<Cache>(File.ReadAllText(file), Json) ?? new(new List<MessageSummary>(), 0)
                : new(new List<MessageSummary>(), 0);
        }
        catch (Exception) { return cache[key] = new(new List<MessageSummary>(), 0); }
        // Older saved lists carry no Newest, so it is taken from the highest UID held. A saved
        // empty folder with Exists 0 gets 0, which lets the next refresh announce new mail. A
        // missing file leaves it null, so a first load announces nothing.
        if (value.Newest is null && (value.Messages.Count > 0 || value.Exists == 0 && File.Exists(FileFor(key))))
            value = value with { Newest = value.Messages.Select(m => m.Uid).DefaultIfEmpty(0).Max() };
        cache[key] = value;
        return value;
    }

    /// <summary>
    /// What's kept of a folder: its messages, the count the server reported,
    /// the highest UID seen and the folder's UIDVALIDITY. Lists saved before
    /// the highest UID was kept take it from the newest message they hold.
    /// </summary>
    private sealed record Cache(List<MessageSummary> Messages, int Exists, long? Newest = null, long UidValidity = 0);
    static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    static void Save(string key, Cache value)
    {
        try
        {
            var file = FileFor(key);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Writing to a temporary file and then moving it over the original means a crash
            // mid-write leaves the old list whole.
            var temp = file + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
            File.Move(temp, file, overwrite: true);
        }
        catch (Exception) { /* disk full, wrong place — the list just won't survive a restart */ }
    }

    /// <summary>Caches, pending refreshes and queued actions for an account signing out.</summary>
    public void Forget(Guid account)
    {
        foreach (var key in cache.Keys.Where(k => k.StartsWith(account.ToString("N"), StringComparison.Ordinal)).ToList())
        {
            cache.Remove(key);
            failures.Remove(key);
        }
        edits.RemoveAll(e => e.Key.StartsWith(account.ToString("N"), StringComparison.Ordinal));
        returning.RemoveWhere(r => r.StartsWith(account.ToString("N"), StringComparison.Ordinal));

        // Stored lists and bodies go with the account.
        try
        {
            var folder = Path.Combine(AppSettings.Folder, "Mail", account.ToString("N"));
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
        catch (Exception) { /* nothing cached is still nothing cached */ }
    }

    readonly Dictionary<string, Cache> cache = new();
    readonly Dictionary<string, SyncRun> syncing = new();
    readonly Dictionary<string, string> failures = new();
    readonly List<Edit> edits = new();

    /// <summary>Messages moved into an Inbox from here, so their arrival there isn't announced.</summary>
    readonly HashSet<string> returning = new();

    /// <summary>
    /// An action the customer made whose confirmation hasn't landed yet —
    /// replayed over whatever the server says next, which still thinks the
    /// message is where it was. `Change` is null for a move or delete; those
    /// end by leaving the list.
    /// </summary>
    sealed class Edit(string key, HashSet<long> uids, Func<MessageSummary, MessageSummary>? change)
    {
        public string Key => key;
        public HashSet<long> Uids => uids;
        public Func<MessageSummary, MessageSummary>? Change => change;

        /// <summary>Confirmed — nothing replays it from here on.</summary>
        public bool IsDone { get; set; }
    }

    /// <summary>Seeding only.</summary>
    internal static void SeedCache(Guid account, string path, List<MessageSummary> messages)
        => Save(Key(account, path), new(messages.OrderByDescending(m => m.Date).ToList(), messages.Count));

    /// <summary>Seeding only — give a message a body, as a fetch would.</summary>
    internal static void SeedBody(MessageSummary message, byte[] raw)
    {
        var file = BodyFile(message);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, raw);
    }

    static string FileFor(string key)
    {
        // The key is "account/path"; the account part names the directory. The path becomes the
        // first 32 hex characters of its SHA-256, for example "INBOX" always maps to the same
        // 32-character name, whatever characters the path contains.
        var slash = key.IndexOf('/');
        return Path.Combine(AppSettings.Folder, "Mail", key[..slash],
            Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key[(slash + 1)..])))[..32] + ".json");
    }
}
