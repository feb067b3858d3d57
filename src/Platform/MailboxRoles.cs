namespace Obdevel.Platform;

/// <summary>
/// What a mailbox is for, from what the server says about it.
/// </summary>
internal static class MailboxRoles
{
    /// <summary>SPECIAL-USE attributes, compared without regard to case.</summary>
    static readonly Dictionary<string, MailboxRole> Attributes = new(StringComparer.OrdinalIgnoreCase)
    {
        [@"\Flagged"] = MailboxRole.Flagged,
        [@"\Drafts"] = MailboxRole.Drafts,
        [@"\Sent"] = MailboxRole.Sent,
        [@"\Archive"] = MailboxRole.Archive,
        [@"\All"] = MailboxRole.All,
        [@"\Junk"] = MailboxRole.Junk,
        [@"\Trash"] = MailboxRole.Trash,
    };

    /// <summary>The usual names, for servers that don't mark their mailboxes.</summary>
    static readonly Dictionary<string, MailboxRole> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Drafts"] = MailboxRole.Drafts,
        ["Sent"] = MailboxRole.Sent, ["Sent Items"] = MailboxRole.Sent, ["Sent Messages"] = MailboxRole.Sent, ["Sent Mail"] = MailboxRole.Sent,
        ["Archive"] = MailboxRole.Archive, ["Archives"] = MailboxRole.Archive,
        ["Junk"] = MailboxRole.Junk, ["Spam"] = MailboxRole.Junk, ["Junk E-mail"] = MailboxRole.Junk, ["Bulk Mail"] = MailboxRole.Junk,
        ["Trash"] = MailboxRole.Trash, ["Deleted Items"] = MailboxRole.Trash, ["Deleted Messages"] = MailboxRole.Trash, ["Bin"] = MailboxRole.Trash,
    };

    /// <summary>
    /// The Inbox by its name, which IMAP fixes; otherwise the role the server names, and
    /// otherwise the one its last name component usually means.
    /// </summary>
    public static MailboxRole Of(string path, IEnumerable<string> attributes)
    {
        if (path.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
        {
            return MailboxRole.Inbox;
        }
        foreach (var attribute in attributes)
        {
            if (Attributes.TryGetValue(attribute, out var role))
            {
                return role;
            }
        }
        var leaf = path.Split('/', '.')[^1];
        return Names.TryGetValue(leaf, out var named) ? named : MailboxRole.Other;
    }

    /// <summary>Where a role's mailbox stands in a list: in the order the roles are declared, unknown ones last.</summary>
    public static int SortOrder(MailboxRole? role) => role is { } known ? (int)known : int.MaxValue;
}
