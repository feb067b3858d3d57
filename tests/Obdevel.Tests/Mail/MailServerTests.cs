/*
 * Drives the IMAP and SMTP layer against local mail servers with two fixed test accounts: probing
 * a sign-in, listing folders, sending, fetching pages of messages, saving drafts and setting
 * flags. Each call takes the server settings from a MailAccount or ServerConfig and the password
 * as its own argument. Tests that write mail make their own folder through NewFolder, or use a
 * Unique subject, so that they don't see mail left by other tests or earlier runs.
 */
using System.Text;
using Obdevel.Platform;
using Xunit;

namespace Obdevel.Tests.Mail;

/// <summary>
/// Mail jobs against the real servers .ci/run starts on 127.0.0.1 (tests/servers/mail-servers.sh):
/// Dovecot for IMAP (993 with TLS) and Postfix for SMTP (587 with STARTTLS and AUTH), with a
/// certificate for localhost in the system's trust store. Users test@localhost and
/// other@localhost, password "secret". The Keychain is Windows-only, so these drive the layer
/// that takes the server and the password.
/// </summary>
public class MailServerTests
{
    const string Password = "secret";
    static readonly ServerConfig Imap = new("localhost", 993);
    static readonly ServerConfig Submission = new("localhost", 587);

    /// <summary>
    /// The user string goes in as both the second and the fourth argument, with provider Other and
    /// the shared IMAP and submission settings; each account gets a fresh Guid.
    /// </summary>
    static MailAccount Account(string user) =>
        new(Guid.NewGuid(), user, MailProvider.Other, user, Imap, Submission);

    static readonly MailAccount Test = Account("test@localhost");
    static readonly MailAccount Other = Account("other@localhost");

    /// <summary>
    /// Adds the first 8 hex digits of a new Guid in "N" form, e.g. "Draft 3f2a9c1b", so one message
    /// can be picked out of a shared folder such as INBOX or Drafts.
    /// </summary>
    static string Unique(string what) => what + " " + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// The body has a line that starts with a dot, which SMTP has to dot-stuff during DATA, and the
    /// attachment holds bytes 0 and 255, so reading the message back checks that text and binary
    /// data come through the transfer unchanged.
    /// </summary>
    static OutgoingMessage Letter(string subject, string to) => new(new MailAddress("Test", "test@localhost"))
    {
        To = [new MailAddress("", to)],
        Subject = subject,
        PlainText = "Hello from the tests.\r\n.A line that starts with a dot",
        Attachments = [new OutgoingAttachment("data.bin", "application/octet-stream", [0, 1, 2, 254, 255])],
    };

    /// <summary>A folder of the test account's own, so tests don't see each other's mail.</summary>
    static async Task<string> NewFolder()
    {
        // "T-" plus 10 hex digits, so every call gets a new folder with exactly one level.
        var path = "T-" + Guid.NewGuid().ToString("N")[..10];
        await using var session = await ImapSession.Open(Imap, Test.Username, Password);
        // CREATE has to succeed, or later appends into the folder would fail with a less clear
        // error.
        Assert.True((await session.Run("CREATE " + ImapSession.Quote(path))).Ok);
        return path;
    }

    /// <summary>
    /// Fetches the newest page of a folder, leaving the remaining arguments empty, null or zero.
    /// </summary>
    static Task<ImapMessages.Page> Newest(MailAccount account, string path) =>
        ImapMessages.Newest(account, Password, path, [], new HashSet<long>(), null, 0);

    [Fact]
    public async Task ProbeSignsInWithTheRightPassword()
    {
        await MailServerProbe.VerifyImap(Imap, "test@localhost", Password);
        // Besides the TLS ports, the probe must also sign in through ports 143 and 465, so it has
        // to connect correctly on each of those ports as well.
        await MailServerProbe.VerifyImap(new ServerConfig("localhost", 143), "test@localhost", Password);
        await MailServerProbe.VerifySmtp(Submission, "test@localhost", Password);
        await MailServerProbe.VerifySmtp(new ServerConfig("localhost", 465), "test@localhost", Password);
    }

    [Fact]
    public async Task ProbeRefusesAWrongPasswordInItsOwnWords()
    {
        // A refused password has to come back as an AccountException flagged as an authentication
        // failure, with the program's own wording, not as a raw protocol error.
        var imap = await Assert.ThrowsAsync<AccountException>(() => MailServerProbe.VerifyImap(Imap, "test@localhost", "wrong"));
        Assert.True(imap.IsAuthenticationFailure);
        Assert.StartsWith("The IMAP server didn't accept", imap.Message);

        var smtp = await Assert.ThrowsAsync<AccountException>(() => MailServerProbe.VerifySmtp(Submission, "test@localhost", "wrong"));
        Assert.True(smtp.IsAuthenticationFailure);
    }

    [Fact]
    public async Task ProbeSaysWhenNothingListens()
    {
        // Nothing listens on port 1, so this has to be reported as a connection failure and not as
        // a refused sign-in.
        var problem = await Assert.ThrowsAsync<AccountException>(() => MailServerProbe.VerifyImap(new ServerConfig("localhost", 1), "test@localhost", Password));
        Assert.True(problem.IsConnectionFailure);
    }

    [Fact]
    public async Task FoldersAreListedWithRolesAndCounts()
    {
        var folder = await NewFolder();
        // The empty flag string leaves the message unseen, so the new folder should show Total 1
        // and Unread 1.
        await ImapWriter.Append(Test, Password, folder, MimeBuilder.Build(Letter("Counted", "test@localhost")), "");

        var mailboxes = await ImapMailboxes.List(Imap, "test@localhost", Password);

        // The server's INBOX is shown with the title "Inbox".
        Assert.Equal("Inbox", mailboxes.Single(m => m.Role == MailboxRole.Inbox).Title);
        foreach (var role in new[] { MailboxRole.Drafts, MailboxRole.Sent, MailboxRole.Trash, MailboxRole.Junk, MailboxRole.Archive })
            Assert.Contains(mailboxes, m => m.Role == role && m.IsSelectable);
        var made = mailboxes.Single(m => m.Path == folder);
        Assert.Equal((MailboxRole.Other, "/", 1, 1), (made.Role, made.Delimiter, made.Total, made.Unread));
    }

    [Fact]
    public async Task SentMessageArrivesInTheRecipientsInbox()
    {
        // The non-ASCII characters in the subject check that the header is encoded on sending and
        // decoded again on fetching.
        var subject = Unique("Über delivery ✓");
        var letter = Letter(subject, "other@localhost");

        // The envelope sender and recipients are passed apart from the built MIME bytes.
        await SmtpSender.Send(Test, Password, MimeBuilder.Build(letter), letter.From.Email, letter.AllRecipients);

        MessageSummary? arrived = null;
        // Delivery to the other mailbox happens after Send returns, so this polls up to 50 times,
        // 200 ms apart, about 10 seconds in all.
        for (var i = 0; i < 50 && arrived is null; i++)
        {
            arrived = (await Newest(Other, "INBOX")).Messages.FirstOrDefault(m => m.Subject == subject);
            if (arrived is null) await Task.Delay(200);
        }
        Assert.NotNull(arrived);
        Assert.Equal("test@localhost", arrived!.From.Email);
        Assert.True(arrived.HasAttachments);
        Assert.False(arrived.IsSeen);
    }

    [Fact]
    public async Task SendingToARefusedRecipientSaysWho()
    {
        // Postfix refuses an address it can't read at RCPT, before anything is sent.
        var letter = Letter(Unique("Nowhere"), "a b@localhost");
        // A malformed address, "a b@localhost", is refused at RCPT; the AccountException must name
        // the address and carry the server's reason.
        var problem = await Assert.ThrowsAsync<AccountException>(() =>
            SmtpSender.Send(Test, Password, MimeBuilder.Build(letter), letter.From.Email, letter.AllRecipients));
        Assert.Equal("The server refused a b@localhost: Bad recipient address syntax.", problem.Message);
    }

    [Fact]
    public async Task NewestAndThenOlderMessagesAreFetched()
    {
        var folder = await NewFolder();
        for (var i = 1; i <= 3; i++)
            await ImapWriter.Append(Test, Password, folder, MimeBuilder.Build(Letter("Number " + i, "test@localhost")), @"\Seen");

        var newest = await Newest(Test, folder);
        Assert.Equal(3, newest.Exists);
        Assert.Equal(["Number 1", "Number 2", "Number 3"], newest.Messages.OrderBy(m => m.Uid).Select(m => m.Subject));
        Assert.All(newest.Messages, m => Assert.True(m.IsSeen));

        // Older takes a UID and returns only the messages below it: from the highest of three it
        // gives Numbers 1 and 2, and from the lowest it gives nothing.
        var older = await ImapMessages.Older(Test, Password, folder, newest.Messages.Max(m => m.Uid));
        Assert.Equal(["Number 1", "Number 2"], older.Messages.OrderBy(m => m.Uid).Select(m => m.Subject));
        Assert.Empty((await ImapMessages.Older(Test, Password, folder, newest.Messages.Min(m => m.Uid))).Messages);
    }

    [Fact]
    public async Task DraftIsSavedAndRemovedByItsMessageId()
    {
        var draft = Letter(Unique("Draft"), "other@localhost");
        // Appends into the account's own Drafts folder with \Draft and \Seen; the MessageId
        // generated for the draft is the only key that is later used to remove it.
        await ImapWriter.Append(Test, Password, "Drafts", MimeBuilder.Build(draft), @"\Draft \Seen");
        Assert.Contains((await Newest(Test, "Drafts")).Messages, m => m.MessageId == draft.MessageId);

        await ImapWriter.RemoveByMessageId(Test, Password, "Drafts", draft.MessageId);
        Assert.DoesNotContain((await Newest(Test, "Drafts")).Messages, m => m.MessageId == draft.MessageId);
    }

    [Fact]
    public async Task AnsweredFlagIsSetOnTheServer()
    {
        var folder = await NewFolder();
        await ImapWriter.Append(Test, Password, folder, MimeBuilder.Build(Letter("Reply to me", "test@localhost")), "");
        var uid = Assert.Single((await Newest(Test, folder)).Messages).Uid;

        // Only \Answered should change; \Seen stays off, because the message was appended with no
        // flags.
        await ImapWriter.MarkAnswered(Test, Password, folder, uid);

        var page = await Newest(Test, folder);
        Assert.True(page.Flags[uid].Answered);
        Assert.False(page.Flags[uid].Seen);
    }

    [Fact]
    public async Task FetchedMessageParsesWithItsAttachment()
    {
        var folder = await NewFolder();
        await ImapWriter.Append(Test, Password, folder, MimeBuilder.Build(Letter("Attached", "test@localhost")), "");

        await using var session = await ImapSession.Open(Imap, Test.Username, Password);
        // EXAMINE opens the folder read-only, and BODY.PEEK[] fetches without setting \Seen.
        Assert.True((await session.Run("EXAMINE " + ImapSession.Quote(folder))).Ok);
        var fetched = await session.Run("FETCH 1 (BODY.PEEK[])");
        // In the untagged reply "* 1 FETCH (BODY[] {n}...)", element 2 is the parenthesised list
        // and its second item holds the raw message bytes.
        var raw = fetched.Untagged.Single(l => l.Count >= 3 && l[1].Is("FETCH"))[2].List![1].Data!;

        var message = MimeMessage.Parse(raw);
        Assert.Equal("Attached", message.Header("Subject"));
        Assert.Contains(".A line that starts with a dot", message.Plain);
        Assert.Equal(new byte[] { 0, 1, 2, 254, 255 }, Assert.Single(message.Attachments).Data);
    }
}
