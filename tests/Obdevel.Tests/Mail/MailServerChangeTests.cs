using Obdevel.Platform;
using Xunit;

namespace Obdevel.Tests.Mail;

/// <summary>
/// Moving, flagging and marking read on the real Dovecot on 127.0.0.1 (tests/servers/mail-servers.sh),
/// user test@localhost, password "secret". MessageStore.Move/SetSeen/SetFlagged read the password from
/// the Keychain, which is Windows-only, so these send the commands those methods send through the layer
/// that takes the password (ImapSession), then read the folder back the way a refresh does (ImapMessages).
/// </summary>
public class MailServerChangeTests
{
    const string Password = "secret";
    static readonly ServerConfig Imap = new("localhost", 993);
    static readonly MailAccount Test = new(Guid.NewGuid(), "test@localhost", MailProvider.Other, "test@localhost", Imap, new("localhost", 587));

    /// <summary>A folder of the test's own holding the given subjects, so tests don't see each other's mail.</summary>
    static async Task<(string Path, List<MessageSummary> Messages)> Folder(params string[] subjects)
    {
        var path = "T-" + Guid.NewGuid().ToString("N")[..10];
        await using (var session = await ImapSession.Open(Imap, Test.Username, Password))
            Assert.True((await session.Run("CREATE " + ImapSession.Quote(path))).Ok);
        foreach (var subject in subjects)
            await ImapWriter.Append(Test, Password, path, MimeBuilder.Build(new OutgoingMessage(new MailAddress("", "test@localhost"))
            {
                To = [new MailAddress("", "test@localhost")], Subject = subject, PlainText = "Hello.",
            }), "");
        return (path, (await Newest(path, [])).Messages.OrderBy(m => m.Uid).ToList());
    }

    static Task<ImapMessages.Page> Newest(string path, IReadOnlyList<MessageSummary> known) =>
        ImapMessages.Newest(Test, Password, path, known, new HashSet<long>(), known.Count > 0 ? known.Max(m => m.Uid) : null, 0);

    /// <summary>Selects the folder and runs each command as MessageStore does, each one accepted.</summary>
    static async Task<ImapSession> OnServer(string path, params string[] commands)
    {
        var session = await ImapSession.Open(Imap, Test.Username, Password);
        Assert.True((await session.Run("SELECT " + ImapSession.Quote(path))).Ok);
        foreach (var command in commands)
            Assert.True((await session.Run(command)).Ok, command);
        return session;
    }

    [Fact]
    public async Task MarkingReadAndFlaggingShowInTheNextRefresh()
    {
        var (path, known) = await Folder("One", "Two");
        var uids = string.Join(',', known.Select(m => m.Uid));
        Assert.All(known, m => Assert.False(m.IsSeen || m.IsFlagged));

        await using (await OnServer(path, $"UID STORE {uids} +FLAGS.SILENT (\\Seen)", $"UID STORE {known[0].Uid} +FLAGS.SILENT (\\Flagged)")) { }

        // A refresh of a folder it knows reads the flags again rather than downloading the messages.
        var page = await Newest(path, known);
        Assert.Empty(page.Messages);
        Assert.Equal(new MessageFlags(true, true, false), page.Flags[known[0].Uid]);
        Assert.Equal(new MessageFlags(true, false, false), page.Flags[known[1].Uid]);

        await using (await OnServer(path, $"UID STORE {uids} -FLAGS.SILENT (\\Seen)", $"UID STORE {uids} -FLAGS.SILENT (\\Flagged)")) { }
        var fresh = (await Newest(path, [])).Messages;
        Assert.All(fresh, m => Assert.False(m.IsSeen || m.IsFlagged));
    }

    [Fact]
    public async Task MovedMessageLeavesItsFolderAndArrivesInTheTarget()
    {
        var (source, known) = await Folder("Stays", "Goes");
        var (target, _) = await Folder();
        var goes = known.Single(m => m.Subject == "Goes");

        await using (var session = await OnServer(source))
        {
            Assert.Contains("MOVE", session.Capabilities);
            Assert.True((await session.Run($"UID MOVE {goes.Uid} {ImapSession.Quote(target)}")).Ok);
        }

        var left = await Newest(source, known);
        Assert.Equal(1, left.Exists);
        Assert.False(left.Flags.ContainsKey(goes.Uid));
        var arrived = Assert.Single((await Newest(target, [])).Messages);
        Assert.Equal((goes.Subject, goes.MessageId), (arrived.Subject, arrived.MessageId));
    }

    [Fact]
    public async Task MoveWithoutMoveExpungesOnlyTheMovedMessage()
    {
        // The way MessageStore moves on a server without MOVE: copy, mark deleted, UID EXPUNGE. A
        // message the person had already marked deleted stays where it is.
        var (source, known) = await Folder("Deleted before", "Goes");
        var (target, _) = await Folder();
        var goes = known[1].Uid;

        await using (var session = await OnServer(source, $"UID STORE {known[0].Uid} +FLAGS.SILENT (\\Deleted)"))
        {
            Assert.Contains("UIDPLUS", session.Capabilities);
            foreach (var command in new[] { $"UID COPY {goes} {ImapSession.Quote(target)}", $"UID STORE {goes} +FLAGS.SILENT (\\Deleted)", "UID EXPUNGE " + goes })
                Assert.True((await session.Run(command)).Ok, command);
        }

        Assert.Equal(["Deleted before"], (await Newest(source, [])).Messages.Select(m => m.Subject));
        Assert.Equal(["Goes"], (await Newest(target, [])).Messages.Select(m => m.Subject));
    }

    [Fact]
    public async Task SendingFromARemovedAccountFailsBeforeAnything()
    {
        var item = new OutboxItem { AccountId = Guid.NewGuid(), From = new MailAddress("", "test@localhost"), To = [new MailAddress("", "other@localhost")] };
        var problem = await Assert.ThrowsAsync<AccountException>(() => Outbox.Deliver(item));
        Assert.Equal("The account it was going from has been removed.", problem.Message);
    }
}
