using System.Text;

namespace Obdevel.Platform;

/// <summary>
/// Finds out what an account's mailboxes are called and how many messages each holds.
/// </summary>
/// <remarks>
/// The first list says whether a mailbox exists and how its parent is separated. Roles
/// come from SPECIAL-USE where the server names one, because Archive, Sent Items and
/// the rest don't use the same spelling everywhere. The second comes from STATUS, and
/// only for mailboxes a client could open. Where LIST can't return the counts itself,
/// each such mailbox is asked with its own STATUS command.
/// </remarks>
internal static class ImapMailboxes
{
    /// <summary>
    /// Opens one session for the whole listing, so every fallback STATUS below goes over the same
    /// connection and the session is disposed even when LIST fails.
    /// </summary>
    public static async Task<List<MailboxInfo>> List(ServerConfig server, string username, string password)
    {
        await using var session = await ImapSession.Open(server, username, password);

        var options = new List<string>();
        // RETURN (SPECIAL-USE) is LIST-EXTENDED syntax, so it is only sent when the server
        // advertises both.
        if (session.Capabilities.Contains("SPECIAL-USE") && session.Capabilities.Contains("LIST-EXTENDED"))
        {
            options.Add("SPECIAL-USE");
        }
        if (session.Capabilities.Contains("LIST-STATUS"))
        {
            options.Add("STATUS (MESSAGES UNSEEN)");
        }
        // With neither extension the plain form is sent, since an empty RETURN () list is not
        // worth the risk.
        var command = options.Count == 0
            ? "LIST \"\" \"*\""
            : "LIST \"\" \"*\" RETURN (" + string.Join(' ', options) + ")";

        var listed = await session.Run(command);
        if (!listed.Ok)
        {
            throw AccountException.UnexpectedResponse("IMAP");
        }

        // Keeps the server's order, which is what LIST prints.
        var found = new List<(string Path, string Delimiter, HashSet<string> Attributes)>();
        // Counts that came back on the LIST itself, stored under the mailbox name the
        // STATUS reply will use, so a mailbox is never counted twice.
        var counts = new Dictionary<string, (int Messages, int Unseen)>();

        foreach (var line in listed.Untagged)
        {
            // Untagged lines mix LIST and, with LIST-STATUS, STATUS replies; anything else is
            // ignored.
            switch (line.FirstOrDefault()?.Atom?.ToUpperInvariant())
            {
                case "LIST":
                    // A LIST line is "LIST (attributes) delimiter name", so the name sits at index
                    // 3; a line without a readable name is skipped.
                    if (line.Count >= 4 && line[3].Text is { } listedName)
                    {
                        // Attributes are lowercased so the checks below match whatever case the
                        // server used.
                        var listedAttributes = new HashSet<string>(
                            (line[1].List ?? new List<ImapValue>()).Select(v => (v.Atom ?? "").ToLowerInvariant()));
                        found.Add((listedName, line[2].Text, listedAttributes));
                    }
                    break;

                case "STATUS":
                    // * STATUS "Folder" (MESSAGES 16 UNSEEN 3)
                    if (line.Count >= 3 && line[1].Text is { } statusName
                        && StatusCounts(line[^1].List) is { } listedCounts)
                    {
                        // A later STATUS for the same name overwrites an earlier one rather than
                        // adding to it.
                        counts[statusName] = listedCounts;
                    }
                    break;
            }
        }

        var result = new List<MailboxInfo>();
        foreach (var (path, delimiter, attributes) in found)
        {
            // \Noselect and \Nonexistent are about the mailbox not being a message box —
            // it may still hold folders.
            var selectable = !attributes.Contains(@"\noselect") && !attributes.Contains(@"\nonexistent");
            var role = MailboxRoles.Of(path, attributes);

            int messages = 0, unseen = 0;
            // Only selectable mailboxes are counted; the rest keep 0 and 0, because STATUS on them
            // fails.
            if (selectable)
            {
                if (counts.TryGetValue(path, out var listedCounts))
                {
                    (messages, unseen) = listedCounts;
                }
                else
                {
                    // One round trip per mailbox the LIST didn't count, so a long list without
                    // LIST-STATUS is slow.
                    var status = await session.Run($"STATUS {ImapSession.Quote(path)} (MESSAGES UNSEEN)");
                    var reply = status.Untagged
                        .FirstOrDefault(l => l.FirstOrDefault()?.Is("STATUS") == true);
                    // A refused STATUS or a reply without counts leaves the mailbox at zero
                    // instead of failing the whole list.
                    if (status.Ok && reply is not null && StatusCounts(reply[^1].List) is { } counted)
                    {
                        (messages, unseen) = counted;
                    }
                }
            }

            result.Add(new MailboxInfo(path, DisplayName(path, delimiter, role), delimiter, role, selectable, unseen, messages));
        }

        return result;
    }

    /// <summary>
    /// What a row is called: "Inbox" for the inbox whatever the server calls it, and
    /// otherwise just the last component of the name — "Projects/Personal" is listed
    /// under Projects, and repeating the parent on every child is what makes folder
    /// lists unreadable.
    /// </summary>
    private static string DisplayName(string path, string delimiter, MailboxRole role)
        => role == MailboxRole.Inbox
            ? "Inbox"
            : string.IsNullOrEmpty(delimiter) ? ModifiedUtf7.Decode(path) : ModifiedUtf7.Decode(path).Split(delimiter)[^1];

    /// <summary>Messages and unseen counts from a STATUS list, or null when the server left both out.</summary>
    private static (int Messages, int Unseen)? StatusCounts(List<ImapValue>? items)
    {
        if (items is null)
        {
            return null;
        }

        int messages = 0, unseen = 0;
        var any = false;
        // Items come as name and value pairs, so a trailing name without a value is dropped;
        // "(MESSAGES 16 UNSEEN 3)" gives (16, 3).
        for (var i = 0; i + 1 < items.Count; i += 2)
        {
            // A non-numeric value counts as 0 but still marks the reply as having counts.
            if (items[i].Is("MESSAGES")) { messages = items[i + 1].Number ?? 0; any = true; }
            else if (items[i].Is("UNSEEN")) { unseen = items[i + 1].Number ?? 0; any = true; }
        }
        return any ? (messages, unseen) : null;
    }
}

/// <summary>Mailbox names on the wire, which aren't plain Unicode.</summary>
internal static class ModifiedUtf7
{
    /// <summary>From IMAP's modified UTF-7, where "123 &amp;Jjo-!" means "123 ☺!".</summary>
    public static string Decode(string value)
    {
        var result = new StringBuilder();
        var i = 0;
        while (i < value.Length)
        {
            if (value[i] != '&')
            {
                result.Append(value[i++]);
                continue;
            }

            // Every encoded run ends at the next '-'; "&-" alone stands for a literal ampersand.
            var end = value.IndexOf('-', i + 1);
            if (end < 0)
            {
                // With no closing '-', the rest is kept as written rather than dropped.
                result.Append(value, i, value.Length - i);
                break;
            }

            if (end == i + 1)
            {
                result.Append('&');
            }
            else
            {
                // Modified UTF-7 uses ',' where standard base64 uses '/'.
                var padded = value[(i + 1)..end].Replace(',', '/');
                // "Jjo" is 3 characters, so one '=' is added to make 4.
                padded += new string('=', (4 - padded.Length % 4) % 4); // Convert.FromBase64String insists.
                try
                {
                    result.Append(Encoding.BigEndianUnicode.GetString(Convert.FromBase64String(padded)));
                }
                catch (FormatException)
                {
                    // A run that isn't valid base64 is copied through as-is, so the name still
                    // shows.
                    result.Append(value, i, end - i + 1);
                }
            }

            i = end + 1;
        }
        return result.ToString();
    }
}
