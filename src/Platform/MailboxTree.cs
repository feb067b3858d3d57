namespace Obdevel.Platform;

/// <summary>
/// A mailbox placed in its folder tree.
/// </summary>
/// <remarks>
/// Computed once per mailbox's name rather than for every pairing a sort comparison
/// makes — each one decodes the name and splits it, which is slow on a long folder list.
/// </remarks>
internal sealed record FolderNode(MailboxInfo Mailbox, List<string> Components)
{
    /// <summary>IMAP's name, which is what a folder change names.</summary>
    public string Path => Mailbox.Path;

    /// <summary>0 for a folder at the top of the tree.</summary>
    public int Depth => Components.Count - 1;

    /// <summary>
    /// Components can't be empty from Components(), but a hand-built node falls back to the mailbox
    /// name.
    /// </summary>
    public string Name => Components.Count > 0 ? Components[^1] : Mailbox.Name;
}

/// <summary>
/// Where an account's folders are and what may change them.
/// </summary>
/// <remarks>
/// IMAP names a folder "Newsletters/Design" on one account and "INBOX.Receipts" on
/// another, so none of this guesses at separators — it reads the one each mailbox
/// reported.
/// </remarks>
internal static class MailFolders
{
    /// <summary>Whether a folder is another folder, or sits somewhere inside it.</summary>
    public static bool IsFolder(string path, string folder, string? delimiter)
        => path == folder || (!string.IsNullOrEmpty(delimiter) && path.StartsWith(folder + delimiter, StringComparison.Ordinal));

    /// <summary>The account's separator, from its Inbox, or else from any mailbox that reported one.</summary>
    public static string? Delimiter(Guid account)
    {
        // The Inbox's separator is preferred since it is the one the namespace is built on.
        var mailboxes = MailboxStore.Shared.Mailboxes(account);
        return (mailboxes.FirstOrDefault(m => m.Role == MailboxRole.Inbox) ?? mailboxes.FirstOrDefault(m => m.Delimiter is not null))?.Delimiter;
    }

    /// <summary>
    /// The folder new ones are created inside under the server's own namespace.
    /// Null where there isn't one: the account keeps its folders at the top level.
    /// </summary>
    public static string? Root(Guid account)
    {
        // Without a separator there's no way to build a child name at all.
        if (Delimiter(account) is not { Length: > 0 } delimiter)
        {
            return null;
        }

        // When every folder besides the Inbox lives under INBOX, the Inbox is the
        // account's namespace and new folders go inside it too.
        var inside = "INBOX" + delimiter;
        var userCreated = MailboxStore.Shared.Mailboxes(account)
            .Where(m => m.Role != MailboxRole.Inbox)
            .ToList();
        // With no other folders there's nothing to show a namespace exists, so new ones go at the
        // top.
        if (userCreated.Count == 0
            || !userCreated.All(m => m.Path.ToUpperInvariant().StartsWith(inside, StringComparison.Ordinal)))
        {
            return null;
        }

        // Returns the server's own spelling of the Inbox, not "INBOX", since the check above
        // ignored case.
        return MailboxStore.Shared.Mailboxes(account).FirstOrDefault(m => m.Role == MailboxRole.Inbox)?.Path;
    }

    public static string PathFor(string name, string? parent, Guid account)
    {
        if (Delimiter(account) is not { Length: > 0 } delimiter)
        {
            // Without a separator a parent can't be joined, so the name always goes at the top.
            return EncodeUtf7(name.Trim());
        }

        var leaf = EncodeUtf7(name.Trim());
        // A null parent means the namespace root, which itself may be null for the top level.
        return (parent ?? Root(account)) is { } above ? above + delimiter + leaf : leaf;
    }

    /// <summary>What's wrong with a folder name: null when nothing is, and empty for a blank name.</summary>
    public static string? NameProblem(string name, string? parent, Guid account, string? renaming = null)
    {
        var trimmed = name.Trim();
        if (trimmed.Length == 0)
        {
            // An empty string lets a caller disable the button without showing a message.
            return "";
        }
        if (Delimiter(account) is { Length: > 0 } delimiter && trimmed.Contains(delimiter, StringComparison.Ordinal))
        {
            return $"Folder names can't contain “{delimiter}” on this account.";
        }

        var path = PathFor(trimmed, parent, account);
        // Keeping a folder's own name is not a clash with itself.
        if (path == renaming)
        {
            return null;
        }
        // Compared without regard to case, because servers may treat names that way.
        if (MailboxStore.Shared.Mailboxes(account).Any(m => string.Equals(m.Path, path, StringComparison.OrdinalIgnoreCase) && m.Path != renaming))
        {
            return $"There's already a folder called “{trimmed}” there.";
        }
        if (renaming is not null && IsFolder(path, renaming, MailFolders.Delimiter(account))) // Moving a folder into its own subtree.
        {
            return "A folder can't go inside itself.";
        }
        return null;
    }

    public static string? ParentOf(string path, Guid account)
    {
        if (Delimiter(account) is not { Length: > 0 } delimiter)
        {
            return null;
        }
        var i = path.LastIndexOf(delimiter, StringComparison.Ordinal);
        if (i < 0)
        {
            return null;
        }
        var parent = path[..i];
        // A child of the namespace root counts as top level, matching where PathFor puts
        // parentless folders.
        return parent == Root(account) ? null : parent;
    }

    /// <summary>The account's folders as a tree, in an order a tree can be read down.</summary>
    public static List<FolderNode> Tree(Guid account)
        => Tree(MailboxStore.Shared.Mailboxes(account).Where(m => m.Role == MailboxRole.Other));

    /// <summary>The same tree for folders that came from somewhere else, such as the picker's sample one.</summary>
    public static List<FolderNode> Tree(IEnumerable<MailboxInfo> folders)
        => folders.Select(f => new FolderNode(f, Components(f.Path, f.Delimiter))).OrderBy(n => n.Components, ComponentOrder.Instance).ToList();

    private sealed class ComponentOrder : IComparer<List<string>>
    {
        public static readonly ComponentOrder Instance = new();

        /// <summary>
        /// Compares one component at a time, so "A/B" comes right after "A" and before "A B", and a
        /// parent comes before its children.
        /// </summary>
        public int Compare(List<string>? x, List<string>? y)
        {
            x ??= new();
            y ??= new();
            for (var i = 0; i < Math.Min(x.Count, y.Count); i++)
            {
                if (string.Compare(x[i], y[i], StringComparison.CurrentCultureIgnoreCase) is var c and not 0)
                {
                    return c;
                }
            }
            return x.Count.CompareTo(y.Count);
        }
    }

    /// <summary>A folder's decoded name split at the separator, which gives its depth and its row's name.</summary>
    public static List<string> Components(string path, string? delimiter)
    {
        var name = ModifiedUtf7.Decode(path);
        // Decoded before splitting, which is safe because the separator is plain ASCII and never
        // inside an encoded run.
        return string.IsNullOrEmpty(delimiter) ? new() { name } : name.Split(delimiter).ToList();
    }

    // ---- changing folders --------------------------------------------

    /// <summary>
    /// Creates an account's folder, as its own child of <c>parent</c> or at its top
    /// level. On the sample mailbox it changes nothing and says so.
    /// </summary>
    public static Task<bool> Create(string name, string? parent, MailAccount account)
    {
        var path = PathFor(name, parent, account.Id);
        return Change(account, "Folder created", async session => await Expect(session, "CREATE " + ImapSession.Quote(path)));
    }

    public static async Task<bool> Rename(string path, string newPath, MailAccount account)
    {
        if (newPath == path)
        {
            return true;
        }
        // Read before renaming, because the refresh in Change replaces the mailbox list.
        var delimiter = Delimiter(account.Id);

        var done = await Change(account, "Folder renamed",
            async session => await Expect(session, "RENAME " + ImapSession.Quote(path) + " " + ImapSession.Quote(newPath)));

        if (done)
        {
            FolderVisibility.Shared.Move(path, newPath, delimiter, account.Id);
        }
        return done;
    }

    /// <summary>
    /// Deletes the folders, along with the folders inside them. Children go before
    /// their parents, since a folder still holding one can't be deleted.
    /// </summary>
    public static async Task<bool> Delete(IReadOnlyCollection<string> paths, MailAccount account)
    {
        // The separator is read before the deletes for the same reason.
        var delimiter = Delimiter(account.Id);
        // Against what's on the account now, not the tree the menu was opened from —
        // one that has since been refreshed names folders that are already gone.
        var doomed = MailboxStore.Shared.Mailboxes(account.Id).Select(m => m.Path)
            .Where(p => paths.Any(d => IsFolder(p, d, delimiter)))
            .OrderByDescending(p => p.Length)
            .ToList();

        var done = await Change(account,
            paths.Count == 1 ? "Folder deleted" : $"{paths.Count} folders deleted",
            async session =>
            {
                foreach (var path in doomed)
                {
                    await Expect(session, "DELETE " + ImapSession.Quote(path));
                }
            });

        // Runs even after a failure; entries for folders that still exist are dropped too.
        FolderVisibility.Shared.Forget(paths, delimiter, account.Id);
        return done;
    }

    /// <summary>Runs a command, and when the server refuses it, fails with the server's words rather than a code.</summary>
    private static async Task Expect(ImapSession session, string command)
    {
        var reply = await session.Run(command);
        if (!reply.Ok)
        {
            throw new AccountException(reply.Text.Length > 0 ? "The server said: " + reply.Text : "The server didn't make that change.");
        }
    }

    /// <summary>
    /// The one place a folder changes — the server, then the folder list — so create,
    /// rename and delete couldn't drift apart in what they do to the account or in how
    /// a failure is worded. Done reads "Folder renamed" and so on, shown once the
    /// change has been made.
    /// </summary>
    private static async Task<bool> Change(MailAccount account, string done, Func<ImapSession, Task> change)
    {
        if (ScreenshotMode.IsOn)
        {
            App.ShowBanner("Folders can't be changed in the sample mailbox.", action: "Undo");
            return false;
        }

        try
        {
            var password = await MailAuth.Secret(account)
                ?? throw new AccountException("Obdevel.email can't find this account's password. Remove the account and add it again.");

            // Run off the UI thread; the session is closed before the list is refreshed.
            await Task.Run(async () =>
            {
                await using var session = await ImapSession.Open(account.Incoming, account.Username, password);
                await change(session);
            });

            // The server is the authority, so the folder list is read back from it.
            await MailboxStore.Shared.Refresh(account);
            App.ShowBanner(done, action: "Undo");
            return true;
        }
        catch (Exception problem)
        {
            // Refreshed after a failure as well, since a delete loop may have removed some folders
            // before stopping.
            await MailboxStore.Shared.Refresh(account);
            App.ShowBanner(problem is AccountException ? problem.Message : $"Couldn't connect to {account.Incoming.Host}.", action: "Undo");
            return false;
        }
    }

    /// <summary>Modified UTF-7, IMAP's encoding for non-ASCII folder names.</summary>
    public static string EncodeUtf7(string value)
    {
        var builder = new System.Text.StringBuilder();
        var pending = new System.Text.StringBuilder();

        void Flush()
        {
            if (pending.Length == 0)
            {
                return;
            }

            // UTF-16BE, which is what the encoding says regardless of the host's byte order.
            var base64 = Convert.ToBase64String(System.Text.Encoding.BigEndianUnicode.GetBytes(pending.ToString()))
                .TrimEnd('=').Replace('/', ',');
            // Every non-ASCII run gets its own "&...-", so "☺" becomes "&Jjo-".
            builder.Append('&').Append(base64).Append('-');
            pending.Clear();
        }

        foreach (var c in value)
        {
            // Only printable ASCII is written directly; everything else is collected and encoded
            // in one run.
            if (c is >= ' ' and <= '~')
            {
                Flush();
                builder.Append(c == '&' ? "&-" : c.ToString());
            }
            else
            {
                pending.Append(c);
            }
        }
        Flush();
        return builder.ToString();
    }
}
