using System.Collections.Generic;
using Obdevel.Platform;

namespace Obdevel.Mail;

/// <summary>
/// Where a view's messages come from — a folder, or several at once.
///
/// IDENTITY is a StableId, or a synthetic one for search / tag / role merges.
///
/// PLACES carries each row's account, since a merged screen may span more than one
/// mailbox at once.
///
/// ROLE, when set, is the role of the folder the view shows.
/// </summary>
internal sealed record ListSource(
    string Identity,
    string Title,
    IReadOnlyList<(MailAccount Account, string Mailbox)> Places,
    ListKind Kind,
    MailboxRole? Role)
{
    /// <summary>Outbox and Drafts are sent-to / address-to, not from.</summary>
    public bool ShowsRecipients => Role is MailboxRole.Drafts or MailboxRole.Outbox;

    /// <summary>The category tabs belong to the Inbox alone.</summary>
    public bool HasTabs => Kind == ListKind.Mailbox && Role == MailboxRole.Inbox
        && InboxTabs.IsSplit;
}
