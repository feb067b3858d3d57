namespace Obdevel.Platform;

/// <summary>
/// What a mailbox is for.
/// </summary>
internal enum MailboxRole
{
    /// <summary>
    /// Other covers mailboxes that fit none of the named roles.
    /// </summary>
    Inbox,
    Flagged,
    Snoozed,
    Drafts,
    Sent,
    Archive,
    All,
    Junk,
    Trash,
    Other,
    /// <summary>The mail waiting to be sent, which lives on this PC rather than on the server.</summary>
    Outbox,
}
