namespace Obdevel.Platform;

/// <summary>
/// Keeps the message being written on the server as well as on this machine, in the
/// account's Drafts folder, so it isn't lost with the window and can be picked up
/// elsewhere.
///
/// The Drafts folder comes from the last folder sync; an account without one known
/// yet can't save there, and the draft stays local until it is.
/// </summary>
internal static class Drafts
{
    public static async Task Save(MailAccount account, OutgoingMessage message, bool replacesSaved)
    {
        var password = await MailAuth.Secret(account)
            ?? throw new AccountException("No password for this account.");
        var drafts = MailboxStore.Shared.Mailboxes(account.Id)
            .FirstOrDefault(m => m.Role == MailboxRole.Drafts)?.Path
            ?? throw new AccountException("This account has no Drafts folder.");

        // Bcc is kept in the saved draft so reopening it restores every recipient. This sets it on
        // the caller's message object.
        message.KeepsBcc = true;
        message.Date = DateTimeOffset.Now;
        var data = MimeBuilder.Build(message);

        await Task.Run(async () =>
        {
            // The old copy comes out before the new one goes in, so a failure between the two
            // steps can leave no server draft. Matching is by Message-ID, so every save of a draft
            // should keep the same one.
            if (replacesSaved)
            {
                await ImapWriter.RemoveByMessageId(account, password, drafts, message.MessageId);
            }
            await ImapWriter.Append(account, password, drafts, data, "\\Draft \\Seen");
        });
        // This runs only after both IMAP steps succeed; a thrown error skips the refresh.
        MessageStore.Shared.Refresh(account, drafts);
    }

    /// <summary>
    /// Fire-and-forget, for the autosave timer: a dropped save shouldn't interrupt the
    /// person writing, and the next pause tries again.
    /// </summary>
    public static async Task SaveQuietly(MailAccount account, OutgoingMessage message, bool replacesSaved)
    {
        // Every exception is swallowed, including a missing password or Drafts folder.
        try { await Save(account, message, replacesSaved); } catch (Exception) { }
    }

    /// <summary>
    /// Takes the server copy down. Does nothing without a password or a Drafts folder.
    /// </summary>
    public static async Task Remove(MailAccount account, string messageId)
    {
        var password = await MailAuth.Secret(account);
        var drafts = MailboxStore.Shared.Mailboxes(account.Id)
            .FirstOrDefault(m => m.Role == MailboxRole.Drafts)?.Path;
        // Unlike Save, this returns quietly instead of throwing, since there may be no server copy
        // to remove.
        if (password == null || drafts == null) { return; }

        await Task.Run(() => ImapWriter.RemoveByMessageId(account, password, drafts, messageId));
        MessageStore.Shared.Refresh(account, drafts);
    }
}
