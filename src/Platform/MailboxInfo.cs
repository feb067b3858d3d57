namespace Obdevel.Platform;

/// <summary>
/// One of an account's mailboxes as the server last listed it, with its counts.
/// </summary>
internal sealed record MailboxInfo
{
    public MailboxInfo() { }

    public MailboxInfo(string path, string title, string? delimiter, MailboxRole role, bool selectable, int unread, int total)
    {
        Path = path;
        Title = title;
        Delimiter = delimiter;
        Role = role;
        IsSelectable = selectable;
        Unread = unread;
        Total = total;
    }

    public Guid AccountId { get; init; }

    /// <summary>IMAP's name, as every command names the mailbox.</summary>
    public string Path { get; init; } = "";

    /// <summary>What the row is called.</summary>
    public string Title { get; init; } = "";

    public string Name => Title;

    /// <summary>The separator the server reported between a folder and its parent; null where it has none.</summary>
    public string? Delimiter { get; init; }

    public MailboxRole Role { get; init; }

    /// <summary>False for a folder that only holds other folders.</summary>
    public bool IsSelectable { get; init; }

    public int Unread { get; init; }

    public int Total { get; init; }

    /// <summary>What its sidebar row counts: drafts waiting to go, and elsewhere the unread.</summary>
    public int SidebarCount => Role == MailboxRole.Drafts ? Total : Unread;
}
