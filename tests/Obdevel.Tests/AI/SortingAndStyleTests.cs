/*
 * Each sorting test switches EmailClassifier to the custom route pointed at an OpenAIStandIn
 * server, sorts fresh inbox messages through MailTriage.Shared, and checks SortedGroup, LastError
 * and the prompt the server received. The style tests seed sent-mail bodies and check what
 * ReplyMemory and VoiceProfile learn from them.
 */
using System.Text;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Obdevel.Tests.People;
using Xunit;

namespace Obdevel.Tests.AI;

/// <summary>
/// Mail sorted into the reader's groups through the custom classifier route (EmailClassifier, MailTriage)
/// against the stand-in, and the writing style learned from sent mail (VoiceProfile, ReplyMemory), which is
/// local and needs no server.
/// </summary>
[Collection("AI settings")]
public class SortingAndStyleTests
{
    /// <summary>
    /// Builds an unread inbox message dated uid minutes ago, with a random Message-ID so runs don't
    /// share one.
    /// </summary>
    static MessageSummary Inbox(Guid account, long uid, MailAddress from, string subject, string snippet) => new(account, "INBOX", uid, DateTimeOffset.Now.AddMinutes(-uid),
        from, [new MailAddress("", "me@example.com")], subject, snippet, false, false, false, false, "", "thread-" + uid, $"<{Guid.NewGuid():N}@example.com>");

    /// <summary>
    /// Switches the classifier to the custom route and saves its address and model as settings.
    /// </summary>
    static void UseCustomClassifier(string baseUrl)
    {
        EmailClassifier.Kind = EmailClassifierKind.Custom;
        AppSettings.SetString(EmailClassifier.CustomBaseUrlKey, baseUrl);
        AppSettings.SetString(EmailClassifier.CustomModelKey, "stand-in-small");
    }

    [Fact]
    public async Task Sort_TheCustomClassifierKeepsTheGroupsTheModelNamesThatTheEmailMayGoIn()
    {
        using var service = new OpenAIStandIn();
        UseCustomClassifier(service.BaseUrl);
        var account = Guid.NewGuid();
        var trip = Inbox(account, 1, new("Ana Lima", "ana@example.com"), "Train to Porto", "Your travel booking for Friday");
        var call = Inbox(account, 2, new("Dana Reyes", "dana@startup.test"), "Meetings for the launch", "Can we find a time on Tuesday?");
        // From an address nobody answers from, so the personal groups (Team among them) aren't its to take.
        var plan = Inbox(account, 3, new("", "noreply@service.test"), "Welcome to the Team plan", "Your plan changes today");

        // All three messages go to the server together and come back sorted by their number in the
        // prompt.
        await MailTriage.Shared.Sort([trip, call, plan]);

        Assert.Null(MailTriage.Shared.LastError);
        // The third message gets no sorted group even though the model names one for it, because a
        // sender nobody answers from can't take a personal group.
        Assert.Equal(["travel", "meetings", null], new[] { trip, call, plan }.Select(MailTriage.Shared.SortedGroup));
        // Left unsorted, the message still falls into Services under TriageGroup's own rules.
        Assert.Equal(TriageGroup.Services, TriageGroup.Of(plan, TriageGroup.Current));
        // Messages are numbered in the prompt, and a sender nobody answers from is marked as such
        // beside the address.
        Assert.Contains("3.\nFrom: noreply@service.test (an address nobody answers from)", service.LastBody!["messages"]!.AsArray().Last()!["content"]!.ToString());
        Assert.Equal("stand-in-small", service.LastBody["model"]!.ToString());
    }

    [Fact]
    public async Task Sort_ARefusalIsKeptAsTheLastErrorAndNothingIsSorted()
    {
        // With Status at 401 the server refuses the request, so the whole sort fails.
        using var service = new OpenAIStandIn { Status = 401 };
        UseCustomClassifier(service.BaseUrl);
        var trip = Inbox(Guid.NewGuid(), 1, new("Ana Lima", "ana@example.com"), "Train to Porto", "Your travel booking for Friday");
        await MailTriage.Shared.Sort([trip]);
        // The server's error text is kept in LastError, and the message stays unsorted.
        Assert.Contains("The stand-in refused this.", MailTriage.Shared.LastError);
        Assert.Null(MailTriage.Shared.SortedGroup(trip));
    }

    static void SeedSentBody(long uid, string to, string text)
    {
        // The message must already be in the Sent cache seeded by PeopleTestData, or Single
        // throws.
        var message = MessageStore.Shared.Messages(PeopleTestData.AccountId, "Sent").Single(m => m.Uid == uid);
        // Headers are wrapped around the text with the person's own address as From, so the body
        // reads as mail they sent.
        MessageStore.SeedBody(message, Encoding.UTF8.GetBytes($"From: Mo Reyes <{PeopleTestData.Me}>\r\nTo: {to}\r\nSubject: {message.Subject}\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n{text}"));
    }

    /// <summary>
    /// The first reply ends with a quoted thread, which the learning has to strip off.
    /// </summary>
    const string FirstReply = "Hi Bob,\r\n\r\nFriday works for me. I'll bring the drawings and the budget we talked about.\r\n\r\nCheers,\r\nMo\r\n\r\nOn Mon, 2 Feb 2026, Bob Stone wrote:\r\n> Does Friday work for you?\r\n";
    const string SecondReply = "Hi Bob,\r\n\r\nThe drawings are attached, and the budget comes on Monday, as we said.\r\n\r\nCheers,\r\nMo\r\n";

    [Fact]
    public async Task Learning_SentMailGivesTheGreetingSignOffAndLengthUsedWithSomeone()
    {
        SeedSentBody(11, "Bob Stone <bob@people.test>", FirstReply);
        SeedSentBody(12, "Bob Stone <bob@people.test>", SecondReply);
        SeedSentBody(13, "Ann Lee <ann@people.test>", "ok thanks\r\n");
        AppSettings.Set(AISettings.EnabledKey, true);
        var memory = ReplyMemory.Shared;
        // RunContinuationsAsynchronously keeps the test's continuation off the thread that raised
        // Changed.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        memory.Changed += (_, _) => { if (!memory.IsIndexing) done.TrySetResult(); };
        memory.Refresh();
        // Refresh may already be finished before any change is raised, so the state is checked
        // once more after the call.
        if (!memory.IsIndexing) done.TrySetResult();
        await done.Task.WaitAsync(TimeSpan.FromSeconds(20));

        // The lookup ignores the address's case. Without the quoted lines, the two replies run to
        // 18 and 17 words counting greeting and sign-off, which gives "about 18".
        Assert.Equal("They've written to bob@people.test 2 times. They usually open with \"Hi Bob,\". They usually close with \"Cheers,\". Their replies are usually about 18 words.",
            memory.Style("Bob@People.test"));
        // Too few words to learn from ("ok thanks"), and one email says nothing about habits.
        Assert.Null(memory.HabitsFor("ann@people.test"));
        // What they wrote, without the thread they answered under it.
        var example = Assert.Single(memory.Examples("Friday drawings", ["bob@people.test"], PeopleTestData.AccountId, 1));
        // Line ends come back as LF, and the trailing blank lines are trimmed.
        Assert.Equal("Hi Bob,\n\nFriday works for me. I'll bring the drawings and the budget we talked about.\n\nCheers,\nMo", example.Reply);
    }

    [Fact]
    public async Task VoiceProfile_TakesTheNameAndOwnWordsOfRecentSentMail()
    {
        var account = Guid.NewGuid();
        // A fresh account with a single Sent-role folder holding three messages keeps this profile
        // apart from the people test data.
        MailboxStore.SeedSaved(account, [new("Sent", "Sent", "/", MailboxRole.Sent, true, 0, 3)]);
        MessageSummary Sent(long uid, string subject) => new(account, "Sent", uid, DateTimeOffset.Now.AddHours(-uid), new("Mo Reyes", "mo@example.com"),
            [new("Bob Stone", "bob@people.test")], subject, "", true, false, false, false, "", "thread-" + uid, $"<{uid}.{account:N}@example.com>");
        // Only the first two messages get bodies below, and the third stays unfetched.
        var (first, brief, unfetched) = (Sent(1, "Re: Plans"), Sent(2, "Re: Lunch"), Sent(3, "Re: Photos"));
        MessageStore.SeedCache(account, "Sent", [first, brief, unfetched]);
        MessageStore.SeedBody(first, Encoding.UTF8.GetBytes("From: Mo Reyes <mo@example.com>\r\nSubject: Re: Plans\r\n\r\n" + FirstReply));
        MessageStore.SeedBody(brief, Encoding.UTF8.GetBytes("From: Mo Reyes <mo@example.com>\r\nSubject: Re: Lunch\r\n\r\nSure, see you at noon.\r\n"));

        var voice = await VoiceProfile.Load(account);

        // The name comes from the From header of the sent mail.
        Assert.Equal("Mo Reyes", voice.Name);
        // The short note is under 80 characters and the third was never fetched: only the first is a sample.
        Assert.Equal(["Hi Bob,\n\nFriday works for me. I'll bring the drawings and the budget we talked about.\n\nCheers,\nMo"], voice.Samples);
    }
}
