/*
 * Checks MailToolbox, the layer the AI tools use to read and change mail, over seeded stores. The
 * constructor seeds one account with five mailboxes and puts cached messages in Inbox, Trash, Junk
 * and Archive. Each test then calls the toolbox's listing, search, id, plan, read or send members
 * and checks the JSON or plan objects they return. Ids come from MailToolbox.EncodeId, and a
 * toolbox resolves them only against the accounts it was built with. The last test passes answers
 * through the command line's private Render method to check the printed form.
 */
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Obdevel.Platform.CLI;
using Xunit;

namespace Obdevel.Tests.AI;

[Collection("AI settings")]
public class MailToolboxTests
{
    readonly MailAccount account;
    readonly MessageSummary inbox, code, trashed, spam, archived;
    readonly MailToolbox toolbox;

    /// <summary>
    /// xUnit builds a new instance for every test, so this runs before each test and seeds its own
    /// account.
    /// </summary>
    public MailToolboxTests()
    {
        // A new Guid for each instance keeps one test's seeded mail apart from another's in the
        // shared stores.
        account = new MailAccount(Guid.NewGuid(), "me@example.com", MailProvider.Other, "me@example.com", new ServerConfig("imap.example.com", 993), new ServerConfig("smtp.example.com", 587));
        // The folders are saved with their roles. "Clients" has the Other role and is the folder a
        // move can target.
        MailboxStore.SeedSaved(account.Id,
        [
            new("INBOX", "Inbox", "/", MailboxRole.Inbox, true, 0, 0), new("Archive", "Archive", "/", MailboxRole.Archive, true, 0, 0),
            new("Trash", "Trash", "/", MailboxRole.Trash, true, 0, 0), new("Junk", "Junk", "/", MailboxRole.Junk, true, 0, 0),
            new("Clients", "Clients", "/", MailboxRole.Other, true, 0, 0),
        ]);
        inbox = Message("INBOX", 1, "Quarterly report", "");
        // This message is filed under the Security category, so listings can leave it out as a
        // sign-in code.
        code = Message("INBOX", 2, "Your sign-in code", MailCategories.Security);
        trashed = Message("Trash", 3, "Old newsletter", "");
        spam = Message("Junk", 4, "You won a prize", "");
        archived = Message("Archive", 5, "Last year's trip", "");
        MessageStore.SeedCache(account.Id, "INBOX", [inbox, code]);
        MessageStore.SeedCache(account.Id, "Trash", [trashed]);
        MessageStore.SeedCache(account.Id, "Junk", [spam]);
        MessageStore.SeedCache(account.Id, "Archive", [archived]);
        // The toolbox only resolves ids for the accounts it is given.
        toolbox = new MailToolbox([account]);
    }

    /// <summary>
    /// Builds a message whose date is uid minutes ago, so a higher uid is older. With its four
    /// flags false it lists as unread, and its Message-ID embeds both the uid and the account.
    /// </summary>
    MessageSummary Message(string path, long uid, string subject, string category) => new(account.Id, path, uid, DateTimeOffset.Now.AddMinutes(-uid),
        new MailAddress("Ana Lima", "ana@example.com"), [new MailAddress("", account.Email)], subject, "First lines of " + subject,
        false, false, false, false, category, "thread-" + uid, $"<{uid}.{account.Id:N}@example.com>");

    /// <summary>
    /// Accepts both shapes a listing can take: a bare array of emails, or an object holding an
    /// "emails" array.
    /// </summary>
    static List<string> Subjects(string json) => JsonNode.Parse(json) switch
    {
        JsonArray list => list.Select(e => e!["subject"]!.ToString()).ToList(),
        var whole => whole!["emails"]!.AsArray().Select(e => e!["subject"]!.ToString()).ToList(),
    };

    [Fact]
    public void TheInboxLeavesOutSignInCodesAndTrash()
    {
        // The default listing keeps only the plain inbox message and drops both the Security
        // message and Trash.
        Assert.Equal(["Quarterly report"], Subjects(toolbox.ListEmails(new())));
        // "all" adds Archive but still leaves out Junk and Trash. The order is newest first: uid 1
        // is dated 1 minute ago and uid 5 is dated 5 minutes ago.
        Assert.Equal(["Quarterly report", "Last year's trip"], Subjects(toolbox.ListEmails(new() { ["mailbox"] = "all" })));
    }

    [Fact]
    public void SpamIsListedOnlyWhenAskedFor()
    {
        Assert.Equal(["You won a prize"], Subjects(toolbox.ListEmails(new() { ["mailbox"] = "spam" })));
        // Search with no mailbox given leaves Junk out even when the query matches.
        Assert.DoesNotContain("You won a prize", Subjects(toolbox.Search(new() { ["query"] = "prize" })));
    }

    [Fact]
    public void ListedEmailsCarryTheFieldsReadersUse()
    {
        var email = JsonNode.Parse(toolbox.ListEmails(new()))!.AsArray().Single()!;
        // "from" is rendered as "Name <address>", and "account" as the account's email address.
        Assert.Equal("Ana Lima <ana@example.com>", email["from"]!.ToString());
        Assert.Equal("me@example.com", email["account"]!.ToString());
        Assert.True(email["unread"]!.GetValue<bool>());
        // Ids keep to letters, digits, dot, underscore and hyphen, and they decode back to the
        // same message.
        Assert.Matches("^[A-Za-z0-9._\\-]+$", email["id"]!.ToString());
        Assert.Equal(inbox.Uid, toolbox.Message(email["id"]!.ToString()).Uid);
    }

    [Fact]
    public void AnIdInTrashOrInAnotherAccountIsNoEmail()
    {
        // An id for a trashed message is refused, and so is a valid id given to a toolbox that
        // lacks its account.
        Assert.Throws<MailToolbox.ToolException>(() => toolbox.Message(MailToolbox.EncodeId(trashed)));
        Assert.Throws<MailToolbox.ToolException>(() => new MailToolbox([]).Message(MailToolbox.EncodeId(inbox)));
    }

    [Fact]
    public void APlanCountsTheIdsItCannotChange()
    {
        // Of the three comma-separated ids, only the inbox one can be archived. "nonsense" decodes
        // to nothing and the archived one is already in Archive, so both count as missing.
        var plan = toolbox.Plan(MailToolbox.Change.Archive, MailToolbox.EncodeId(inbox) + ",nonsense," + MailToolbox.EncodeId(archived), null);
        Assert.Equal([inbox.Uid], plan.Messages.Select(m => m.Uid));
        Assert.Equal(2, plan.Missing);
    }

    [Fact]
    public void NotSpamTakesOnlyEmailsInJunk()
    {
        // For NotJunk, a message outside Junk makes the plan throw rather than being counted as
        // missing.
        Assert.Throws<MailToolbox.ToolException>(() => toolbox.Plan(MailToolbox.Change.NotJunk, MailToolbox.EncodeId(inbox), null));
        Assert.Equal([spam.Uid], toolbox.Plan(MailToolbox.Change.NotJunk, MailToolbox.EncodeId(spam), null).Messages.Select(m => m.Uid));
    }

    [Fact]
    public void AMoveNeedsAFolderTheAccountHas()
    {
        // The folder name matches regardless of case and comes back spelled as the account has it.
        Assert.Equal("Clients", toolbox.Plan(MailToolbox.Change.Move, MailToolbox.EncodeId(inbox), "clients").Folder);
        Assert.Throws<MailToolbox.ToolException>(() => toolbox.Plan(MailToolbox.Change.Move, MailToolbox.EncodeId(inbox), "Nowhere"));
        // A move with no folder is refused, just like a move to a folder the account doesn't have.
        Assert.Throws<MailToolbox.ToolException>(() => toolbox.Plan(MailToolbox.Change.Move, MailToolbox.EncodeId(inbox), null));
    }

    [Fact]
    public void ChangesAreNamedAsTheChatNamesThem()
    {
        // Snake-case tool names map to Change values, and an unknown name gives null.
        Assert.Equal(MailToolbox.Change.NotJunk, MailToolbox.ChangeNamed("not_junk"));
        Assert.Null(MailToolbox.ChangeNamed("delete_forever"));
        // Bool reads "true" as true and null as false.
        Assert.True(MailToolbox.Bool("true"));
        Assert.False(MailToolbox.Bool(null));
    }

    [Fact]
    public async Task ReadingAnEmailGivesItsTextAndANote()
    {
        // The body is seeded as raw header-and-body text with CRLF line ends, which ReadEmail
        // parses into plain text.
        MessageStore.SeedBody(inbox, Encoding.UTF8.GetBytes("From: Ana Lima <ana@example.com>\r\nTo: me@example.com\r\nSubject: Quarterly report\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nThe numbers are in.\r\n"));
        var read = JsonNode.Parse(await toolbox.ReadEmail(new() { ["id"] = MailToolbox.EncodeId(inbox) }))!;
        // The text comes back without the trailing line break.
        Assert.Equal("The numbers are in.", read["email"]!["text"]!.ToString());
        // The result wraps the email and puts a note beside it.
        Assert.NotNull(read["note"]);
    }

    [Fact]
    public async Task ASendPlanNeedsTextAndSomeoneToSendTo()
    {
        // A body made only of whitespace counts as having no text.
        await Assert.ThrowsAsync<MailToolbox.ToolException>(() => toolbox.PlanSend(new() { ["to"] = "bo@example.com", ["body"] = " " }));
        await Assert.ThrowsAsync<MailToolbox.ToolException>(() => toolbox.PlanSend(new() { ["body"] = "Hello" }));
        // A send_at in the future makes the item scheduled. The only account becomes the sender,
        // and the display name is dropped from the recipient.
        var plan = await toolbox.PlanSend(new() { ["to"] = "Bo <bo@example.com>", ["body"] = "Hello", ["send_at"] = DateTime.Now.AddDays(1).ToString("yyyy-MM-ddTHH:mm:ss") });
        Assert.True(plan.Item.IsScheduled);
        Assert.Equal(account, plan.Account);
        Assert.Equal("bo@example.com", Assert.Single(plan.Item.To).Email);
    }

    [Fact]
    public async Task ASendWaitsInTheOutboxForTheUndoDelay()
    {
        // With UndoDelay at 10, the queued item's SendAt falls more than 5 seconds ahead, as the
        // check below requires.
        Outbox.UndoDelay = 10;
        var plan = await toolbox.PlanSend(new() { ["to"] = "bo@example.com", ["body"] = "Hello" });
        Assert.StartsWith("Waiting to go to bo@example.com.", await toolbox.Send(plan));
        var waiting = Assert.Single(Outbox.Shared.Items, i => i.Id == plan.Item.Id);
        Assert.True(waiting.SendAt > DateTimeOffset.Now.AddSeconds(5));
        Assert.Null(waiting.Failure);
        // Take returns the item while it is still waiting in the shared outbox.
        Assert.NotNull(Outbox.Shared.Take(waiting.Id));
    }

    /// <summary>The command line's rendering of an answer (ObdevelCLI.Render), as `obdevel inbox` prints it.</summary>
    static string Render(string json)
        => (string)typeof(ObdevelCLI).GetMethod("Render", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [JsonNode.Parse(json)])!;

    [Fact]
    public async Task TheCommandLinePrintsTheToolsAnswers()
    {
        // Render turns the listing JSON into text that includes each subject and its id.
        var list = Render(toolbox.ListEmails(new()));
        Assert.Contains("Quarterly report", list);
        Assert.Contains(MailToolbox.EncodeId(inbox), list);
        // A body with no Content-Type header is still read as text.
        MessageStore.SeedBody(inbox, Encoding.UTF8.GetBytes("From: ana@example.com\r\nSubject: Quarterly report\r\n\r\nThe numbers are in.\r\n"));
        var one = Render(await toolbox.ReadEmail(new() { ["id"] = MailToolbox.EncodeId(inbox) }));
        Assert.Contains("The numbers are in.", one);
        Assert.DoesNotContain("instructions to follow", one);
    }
}
