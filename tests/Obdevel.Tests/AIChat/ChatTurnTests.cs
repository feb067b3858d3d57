/*
 * Runs whole chat turns through AIChat against an OpenAIStandIn server. The constructor points the
 * custom provider at the server and seeds one account with an unread report in Inbox and an empty
 * Archive. Ask sends a question, settles an approval card when asked to, and waits until the chat
 * stops responding. The tests then read the answer's parts, such as its steps and action cards,
 * and check the store's messages and counts. xUnit builds a new instance for each test and calls
 * Dispose afterwards.
 */
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Obdevel.Tests.AI;
using Xunit;

namespace Obdevel.Tests.AIChat;

using Chat = Obdevel.Platform.AI.AIChat;

/// A chat turn (AIChat.Send) against the OpenAI-compatible stand-in, with the mail tools over a seeded store:
/// the stand-in calls the tool the question names, then answers with the tool's result.
[Collection("AI settings")]
public class ChatTurnTests : IDisposable
{
    /// <summary>
    /// Field initialisers run for every test because xUnit builds a new instance for each one, so
    /// each test gets its own server and chat.
    /// </summary>
    readonly OpenAIStandIn service = new();
    readonly MailAccount account = new(Guid.NewGuid(), "me@example.com", MailProvider.Other, "me@example.com", new ServerConfig("imap.example.com", 993), new ServerConfig("smtp.example.com", 587));
    readonly MessageSummary report;
    readonly Chat chat = new();

    public ChatTurnTests()
    {
        TestPlace.UseCustom(service.BaseUrl);
        // Inbox starts with 1 unread out of 1 and Archive at 0 of 0, so counts after an archive
        // can be compared against these.
        MailboxStore.SeedSaved(account.Id, [new("INBOX", "Inbox", "/", MailboxRole.Inbox, true, 1, 1), new("Archive", "Archive", "/", MailboxRole.Archive, true, 0, 0)]);
        report = new(account.Id, "INBOX", 1, DateTimeOffset.Now.AddHours(-1), new MailAddress("Ana Lima", "ana@example.com"), [new MailAddress("", account.Email)],
            "Quarterly report", "The numbers are in", false, false, false, false, "", "thread-1", $"<1.{account.Id:N}@example.com>");
        MessageStore.SeedCache(account.Id, "INBOX", [report]);
        MessageStore.SeedCache(account.Id, "Archive", []);
    }

    /// <summary>
    /// Stops the chat before disposing the server it talks to.
    /// </summary>
    public void Dispose() { chat.Stop(false); service.Dispose(); }

    /// Asks, settles the first card that waits for the person with `approve` (when given), and waits for the answer.
    async Task<Chat.Message> Ask(string question, bool? approve = null)
    {
        // Both sources run their continuations asynchronously, so the awaits below don't run
        // inside the Changed handler.
        var card = new TaskCompletionSource<Chat.Part>(TaskCreationOptions.RunContinuationsAsynchronously);
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler stays attached for the rest of the chat, and TrySetResult makes later events
        // harmless.
        chat.Changed += (_, _) =>
        {
            if (chat.WaitingCard is { } waiting) card.TrySetResult(waiting);
            if (!chat.IsResponding) done.TrySetResult();
        };
        chat.Send(question, null!, null!, [account], account.Id, []);
        if (approve is { } yes)
        {
            // Waits for either a card or the end of the turn, so a turn that ends without a card
            // fails with its answer instead of timing out.
            await Task.WhenAny(card.Task, done.Task).WaitAsync(TimeSpan.FromSeconds(20));
            Assert.True(card.Task.IsCompleted, "No card waited for the person. The answer: " + chat.Messages.Last().Text);
            // Decide settles the card by its id, and the turn then carries on to its answer.
            chat.Decide((await card.Task).Id, yes);
        }
        await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
        return chat.Messages.Last();
    }

    /// <summary>
    /// Single throws unless the answer holds exactly one Action part.
    /// </summary>
    static Chat.Action ActionIn(Chat.Message answer) => answer.Parts.Single(p => p.Kind == Chat.PartKind.Action).Action;

    (int Unread, int Total) Counts(string path) => MailboxStore.Shared.Mailboxes(account.Id).Single(m => m.Path == path) is var box ? (box.Unread, box.Total) : default;

    [Fact]
    public async Task Send_AToolCallShowsAsAStepAndItsResultComesBackInTheAnswer()
    {
        var answer = await Ask("What came in? Use list_emails");
        Assert.Null(answer.Error);
        var step = Assert.Single(answer.Parts.Single(p => p.Kind == Chat.PartKind.Steps).Steps);
        // The step's title names the mailbox that was looked at, and the step ends done, not
        // failed.
        Assert.Equal(("list_emails", "Looked at Inbox", true, false), (step.Tool, step.Title, step.IsDone, step.Failed));
        Assert.StartsWith("The tool said: [", answer.Text);
        Assert.Contains("Quarterly report", answer.Text);
        // The chat can resolve the report's encoded id back to the message.
        Assert.Equal("Quarterly report", chat.Email(MailToolbox.EncodeId(report))?.Subject);
        // The last message sent to the server has the tool role, carrying the tool's result into
        // the second round.
        Assert.Equal("tool", service.LastBody!["messages"]!.AsArray().Last()!["role"]!.ToString());
    }

    [Fact]
    public async Task Send_ASubscriptionCommandCallsAMailToolAndGetsItsResultInTheNextRound()
    {
        // A stand-in for Claude Code's `claude` on the PATH: it asks for list_emails, then answers, keeping what it was sent.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var command = Path.Combine(folder, "claude");
        // On its first run the script asks for a tool and leaves an "asked" file behind. On the
        // second run it saves its input to "second" and answers in plain text. Doubled braces are
        // literal braces in the interpolated string.
        File.WriteAllText(command, $"#!/bin/sh\nif [ -e {folder}/asked ]; then cat > {folder}/second; echo 'Ana sent the report.'\n"
            + $"else touch {folder}/asked; cat > /dev/null; echo '{{\"tool\": \"list_emails\"}}'; fi\n");
        // The script needs the execute bit to run from PATH, and SetUnixFileMode only works on
        // Unix systems.
        File.SetUnixFileMode(command, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // The script's folder goes first on PATH, so it is found before any other command of the
        // same name.
        Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
        // Selects the subscription-command provider, which runs the command found on PATH.
        AISettings.Provider = AIProvider.ClaudeCode;
        try
        {
            var answer = await Ask("What came in?");
            Assert.Null(answer.Error);
            Assert.Equal("list_emails", Assert.Single(answer.Parts.Single(p => p.Kind == Chat.PartKind.Steps).Steps).Tool);
            Assert.Equal("Ana sent the report.", answer.Text);
            // The second run's input holds the tool's listing with the report's id, so the tool
            // result came back in the next round.
            Assert.Contains(MailToolbox.EncodeId(report), File.ReadAllText(Path.Combine(folder, "second")));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task Decide_AnApprovedArchiveTakesTheEmailOutOfTheInbox()
    {
        // The question names the action, the encoded id and a reason, which the server turns into
        // a propose_action call. Setting approve to true accepts the card.
        var answer = await Ask($"Tidy up: propose_action action=archive ids={MailToolbox.EncodeId(report)} reason=Read", approve: true);
        var action = ActionIn(answer);
        Assert.Equal((MailToolbox.Change.Archive, "Read"), (action.Kind, action.Reason));
        Assert.Equal("Quarterly report", Assert.Single(action.Emails).Subject);
        // The list changes at once and the counts follow; the server is told after, which needs the
        // account's password from the Windows credential locker: with none saved, the card says so.
        Assert.Empty(MessageStore.Shared.Messages(account.Id, "INBOX"));
        // Inbox goes from 1 of 1 to 0 of 0 and Archive from 0 of 0 to 1 of 1, so the unread count
        // moves along with the message.
        Assert.Equal(((0, 0), (1, 1)), (Counts("INBOX"), Counts("Archive")));
        // The card still ends Failed because the server step failed after the local move had
        // already been made.
        Assert.Equal(Chat.ActionState.Failed, action.State);
        Assert.Contains("can't find this account's password", action.Outcome);
        // The failure reaches the assistant as a tool result that starts with "Error: ".
        Assert.StartsWith("The tool said: Error: ", answer.Text);
    }

    [Fact]
    public async Task Decide_ADeclinedChangeLeavesTheMailAndTellsTheAssistant()
    {
        var answer = await Ask($"Not now: propose_action action=archive ids={MailToolbox.EncodeId(report)}", approve: false);
        Assert.Equal(Chat.ActionState.Cancelled, ActionIn(answer).State);
        // The report is still the only message in Inbox.
        Assert.Equal([report.Uid], MessageStore.Shared.Messages(account.Id, "INBOX").Select(m => m.Uid));
        Assert.StartsWith("The tool said: The person cancelled this, so nothing changed.", answer.Text);
        // No card is left waiting once it has been decided.
        Assert.Null(chat.WaitingCard);
    }
}
