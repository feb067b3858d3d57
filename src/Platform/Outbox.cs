using System.Text.Json;
using Microsoft.UI.Dispatching;

namespace Obdevel.Platform;

/// <summary>
/// Undo send. Send doesn't mean send. The message waits here until its send time,
/// and the timer below does the actual delivery. Held for UndoDelay seconds, 10 by
/// default. Waiting messages are saved with the settings, so they survive a restart.
/// </summary>
internal sealed record OutboxItem
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid AccountId { get; init; }
    public DateTimeOffset SendAt { get; init; }

    /// <summary>
    /// True for "Send later". The message waits until its time like any other, and
    /// Waiting lists it for its account until it goes.
    /// </summary>
    public bool IsScheduled { get; init; }

    public string MessageId { get; init; } = "";
    public MailAddress From { get; init; } = new("", "");
    public List<MailAddress> To { get; init; } = [];
    public List<MailAddress> Cc { get; init; } = [];
    public List<MailAddress> Bcc { get; init; } = [];
    public string Subject { get; init; } = "";
    public string PlainText { get; init; } = "";
    public string Html { get; init; } = "";
    public string WrittenRtf { get; init; }
    public string QuoteHtml { get; init; }
    public string QuoteText { get; init; }
    public List<OutgoingAttachment> Attachments { get; init; } = [];
    public string InReplyTo { get; init; }
    public List<string> References { get; init; } = [];

    // Where to say the original was answered once it's sent.
    public string? AnsweringPath { get; init; }
    public long? AnsweringUid { get; init; }

    // True once a draft of this has been saved to the server, so a successful send
    // removes that draft.
    public bool HasSavedDraft { get; init; }

    /// <summary>Set once sending has been tried and failed, so the undo bar can say so.</summary>
    public string? Failure { get; init; }

    /// <summary>
    /// Date is stamped when the message is built, so a held or scheduled message carries its
    /// delivery time rather than the time Send was pressed. WrittenRtf and the quote fields stay
    /// behind; only what goes on the wire is copied.
    /// </summary>
    public OutgoingMessage Message() => new(From)
    {
        MessageId = MessageId,
        To = To,
        Cc = Cc,
        Bcc = Bcc,
        Subject = Subject,
        PlainText = PlainText,
        Html = Html,
        Attachments = Attachments,
        InReplyTo = InReplyTo,
        References = References,
        Date = DateTimeOffset.Now,
    };
}

internal sealed class Outbox
{
    public static Outbox Shared { get; } = new();
    public static readonly int[] DelayChoices = [0, 5, 10, 20, 30];

    public static int UndoDelay
    {
        // Anything unreadable or never set falls back to 10 seconds. The value isn't checked
        // against DelayChoices.
        get => int.TryParse(AppSettings.GetString(DelayKey), out var s) ? s : 10;
        set => AppSettings.SetString(DelayKey, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public IReadOnlyList<OutboxItem> Items => items;
    public IEnumerable<OutboxItem> Waiting(Guid account) =>
        items.Where(i => i.AccountId == account && (i.IsScheduled || i.Failure != null));
    public event EventHandler? Changed;
    public event EventHandler<OutboxItem>? Sent;
    public event EventHandler<(OutboxItem Item, string Message)>? Failed;

    private const string Key = "outbox";
    private const string DelayKey = "undoSendSeconds";

    private readonly List<OutboxItem> items;
    private readonly HashSet<Guid> sending = [];
    private readonly DispatcherQueueTimer? timer;

    private Outbox()
    {
        try
        {
            var json = AppSettings.GetString(Key);
            // A corrupt or unreadable saved list starts the outbox empty instead of stopping the
            // app from starting.
            items = json == null ? [] : JsonSerializer.Deserialize<List<OutboxItem>>(json) ?? [];
        }
        catch (Exception) { items = []; }

        // A timer on the UI thread, so sending and the events it raises run where the
        // UI can handle them. Without a dispatcher, as off Windows where the tests run, there is no timer.
        var queue = OperatingSystem.IsWindows() ? DispatcherQueue.GetForCurrentThread() : null;
        if (queue != null)
        {
            timer = queue.CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += (_, _) => SendDue();
            timer.Start();
        }
    }

    public bool IsSending(Guid id) => sending.Contains(id);

    public void Add(OutboxItem item)
    {
        items.Add(item);
        Save();
    }

    /// <summary>
    /// Takes it out without sending. The window the message came from needs it back
    /// to restore the draft when you undo.
    /// </summary>
    public OutboxItem? Take(Guid id)
    {
        // A message being sent right now stays where it is: once it's sent it's gone
        // from here, and if it fails it keeps its reason like any other.
        if (sending.Contains(id)) { return null; }

        if (items.FirstOrDefault(i => i.Id == id) is not { } item) { return null; }
        items.Remove(item);
        Save();
        return item;
    }

    /// <summary>Send now, even if the window hasn't run out.</summary>
    public void SendNow(Guid id)
    {
        // Move its time up and clear the failure as well: SendDue skips anything that
        // already failed, so without this the button would do nothing the second time round.
        if (items.FirstOrDefault(i => i.Id == id) is not { } item) { return; }
        // Records are immutable, so the entry is swapped in place at the same index to keep the
        // list order.
        items[items.IndexOf(item)] = item with { SendAt = DateTimeOffset.Now, Failure = null };
        Save();
        SendDue();
    }

    private void SendDue()
    {
        var now = DateTimeOffset.Now;
        // ToList takes a snapshot, because Send removes items from the list once it finishes. A
        // failed item stays out of this until SendNow clears its Failure, so nothing retries on
        // its own every second.
        foreach (var item in items.Where(i => i.SendAt <= now && i.Failure == null && !sending.Contains(i.Id)).ToList())
        {
            // Each send runs on its own and isn't awaited; the sending set is what stops the next
            // tick starting the same item twice.
            _ = Send(item);
        }
    }

    private async Task Send(OutboxItem item)
    {
        // This is added before the first await, so Take and later ticks already see the item as in
        // flight.
        sending.Add(item.Id);
        Changed?.Invoke(this, EventArgs.Empty);
        try
        {
            await Deliver(item);
            // This removes by Id rather than by reference, since SendNow may have swapped in a new
            // record while delivery was running.
            items.RemoveAll(i => i.Id == item.Id);
            Sent?.Invoke(this, item);
        }
        catch (Exception ex)
        {
            // An AccountException already says why in words the person can act on, so
            // use that; anything else gets a generic line.
            var message = ex is AccountException ? ex.Message : "The message couldn't be sent. Check your connection and try again.";
            var at = items.FindIndex(i => i.Id == item.Id);
            // The failure is recorded only if the item is still listed.
            if (at >= 0) { items[at] = item with { Failure = message }; }
            Failed?.Invoke(this, (item, message));
        }
        finally
        {
            sending.Remove(item.Id);
            // Both outcomes are saved, so a removed item or a recorded failure survives a restart.
            Save();
        }
    }

    /// <summary>
    /// Send, then tidy up on the server: remove the saved draft, put a copy in Sent
    /// unless the server keeps one itself, and mark the original answered.
    ///
    /// The server work goes after SMTP and in the background. If it fails, the mail
    /// has still gone and the next refresh sorts out the rest.
    /// </summary>
    public static async Task Deliver(OutboxItem item)
    {
        var account = AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == item.AccountId)
            ?? throw new AccountException("The account it was going from has been removed.");
        // Both checks run before SMTP, so a missing account or password fails the whole item and
        // leaves it for retry.
        var password = await MailAuth.Secret(account)
            ?? throw new AccountException("Obdevel.email can't find this account's password. Remove the account and add it again.");

        var message = item.Message();
        var data = MimeBuilder.Build(message);

        // The SMTP exchange runs off the UI thread. An exception here propagates to Send and marks
        // the item failed before any server tidying starts.
        await Task.Run(() => SmtpSender.Send(account, password, data, message.From.Email, message.AllRecipients));

        // Paths from the last folder sync. A missing role means nothing goes there.
        var mailboxes = MailboxStore.Shared.Mailboxes(account.Id);
        var drafts = mailboxes.FirstOrDefault(m => m.Role == MailboxRole.Drafts)?.Path;
        var sent = mailboxes.FirstOrDefault(m => m.Role == MailboxRole.Sent)?.Path;

        // This is not awaited, so Deliver returns, and the item counts as sent, as soon as SMTP
        // accepts it.
        _ = Task.Run(async () =>
        {
            try
            {
                // A successful send is what retires the draft. Deleting it as soon as
                // the user lets the message go would be the wrong moment for this: if
                // the send then failed there would be nothing left for the restore to
                // put back.
                if (item.HasSavedDraft && drafts != null)
                {
                    await ImapWriter.RemoveByMessageId(account, password, drafts, item.MessageId);
                }

                if (!ServerSavesSentMail(account) && sent != null)
                {
                    // The copy is the same bytes that were sent, flagged as already read.
                    await ImapWriter.Append(account, password, sent, data, "\\Seen");
                }

                if (item.AnsweringPath is { } path && item.AnsweringUid is { } uid)
                {
                    await ImapWriter.MarkAnswered(account, password, path, uid);
                }
            }
            catch (Exception) { } // the mail went, and the next refresh sorts out the rest
        });

        // The timed refresh starts at the same moment as the server work rather than after it, so
        // three seconds is only a guess at how long that work takes.
        _ = RefreshLater(account, drafts, sent);
    }

    /// <summary>
    /// Once the server work has had time to settle, refresh Drafts and Sent so the
    /// changes show, then the folder list.
    /// </summary>
    private static async Task RefreshLater(MailAccount account, string? drafts, string? sent)
    {
        await Task.Delay(TimeSpan.FromSeconds(3));
        foreach (var path in new[] { drafts, sent })
        {
            if (path != null) { MessageStore.Shared.Refresh(account, path); }
        }

        MailboxStore.Shared.Refresh(account);
    }

    /// <summary>
    /// True where the outgoing server puts sent mail in the account's Sent folder itself.
    /// Gmail and Outlook both do, so appending here as well would give Sent two of everything.
    /// </summary>
    public static bool ServerSavesSentMail(MailAccount account)
    {
        // The match is on the end of the host name, so "smtp.gmail.com" and "smtp.office365.com"
        // both count.
        var host = account.Outgoing.Host.ToLowerInvariant();
        return account.Provider is MailProvider.Google or MailProvider.Microsoft
            || host.EndsWith("gmail.com", StringComparison.Ordinal)
            || host.EndsWith("office365.com", StringComparison.Ordinal)
            || host.EndsWith("outlook.com", StringComparison.Ordinal);
    }

    private void Save()
    {
        // A failed write is dropped, so the in-memory list stays current even when it can't be
        // persisted. Listeners are told in either case.
        try { AppSettings.SetString(Key, JsonSerializer.Serialize(items)); }
        catch (Exception) { }
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
