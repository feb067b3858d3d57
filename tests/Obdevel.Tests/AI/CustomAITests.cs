/*
 * Exercises the custom, OpenAI-compatible AI provider end to end. Each networked test starts an
 * OpenAIStandIn server and points the settings at its base URL with TestPlace.UseCustom. It then
 * drives AIClient, MessageSummarizer, ReplyWriter, the model listing or AIAgent, and checks both
 * what comes back and what the server recorded in LastBody and LastAuthorization. The remaining
 * tests cover settings with no address, a port where nothing listens and a server that answers
 * 401, checking the AIException kind, status and message.
 */
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Xunit;

namespace Obdevel.Tests.AI;

/// <summary>
/// Tests in the same xUnit collection run one after another, and every AI test class here joins
/// this one because they all write the same global settings.
/// </summary>
[Collection("AI settings")]
public class CustomAITests
{
    [Fact]
    public async Task CompletesThroughTheCustomBaseUrlWithoutAKey()
    {
        using var service = new OpenAIStandIn();
        TestPlace.UseCustom(service.BaseUrl);
        // AIRequest.Current takes the system text first and the user text second; the check on
        // messages[0] below shows the first argument is sent as the first message.
        var answer = await AIClient.Complete(AIRequest.Current("Be brief.", "When is the meeting?"));
        // The server answers with "Answering: " followed by the last user text, so an exact match
        // shows the question arrived unchanged.
        Assert.Equal("Answering: When is the meeting?", answer);
        // No key is set for the custom provider, so the request carries no Authorization header at
        // all.
        Assert.Null(service.LastAuthorization);
        // The test never names this model itself, so it comes from the custom provider's settings.
        Assert.Equal("stand-in-small", service.LastBody!["model"]!.ToString());
        Assert.Equal("Be brief.", service.LastBody["messages"]![0]!["content"]!.ToString());
    }

    [Fact]
    public async Task SummarisesAnEmail()
    {
        using var service = new OpenAIStandIn();
        TestPlace.UseCustom(service.BaseUrl);
        var summarizer = new MessageSummarizer();
        var done = new TaskCompletionSource<MessageSummarizer.SummaryState>();
        // Changed fires on every state change, including partial summaries. Only a complete
        // Summary or a Failed state ends the wait, and TrySetResult ignores any later events.
        summarizer.Changed += (_, _) => { if (summarizer.State is MessageSummarizer.SummaryState.Summary { IsComplete: true } or MessageSummarizer.SummaryState.Failed) done.TrySetResult(summarizer.State); };
        summarizer.Summarize("Lunch", "Ana", "Shall we meet at noon?");
        // WaitAsync limits the wait to 20 seconds, so a summarizer that never finishes fails the
        // test instead of hanging it.
        var state = await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("Answering: Shall we meet at noon?", Assert.IsType<MessageSummarizer.SummaryState.Summary>(state).Text);
        // The last message sent holds the email itself, including a "Subject: Lunch" line built
        // from the first argument to Summarize.
        Assert.Contains("Subject: Lunch", service.LastBody!["messages"]!.AsArray().Last()!["content"]!.ToString());
    }

    [Fact]
    public async Task SuggestsRepliesFromTheAnswersLines()
    {
        using var service = new OpenAIStandIn();
        TestPlace.UseCustom(service.BaseUrl);
        var writer = new ReplyWriter();
        var done = new TaskCompletionSource();
        // The handler is attached before Suggest so no change is missed, and Idle marks the end of
        // the suggestion run.
        writer.Changed += (_, _) => { if (writer.State is ReplyWriter.WriterState.Idle) done.TrySetResult(); };
        writer.Suggest(new ReplyContext("Ana <ana@example.com>", "Ana", "Friday", "Can you come on Friday?"));
        await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // The server's one-line answer becomes exactly one suggestion, taken line by line from the
        // answer.
        Assert.Equal(["Answering: Can you come on Friday?"], writer.Suggestions);
    }

    [Fact]
    public async Task ListsTheServicesModels()
    {
        using var service = new OpenAIStandIn();
        TestPlace.UseCustom(service.BaseUrl);
        var models = await AIClient.Models(AIProvider.Custom, null, CustomAI.BaseUrl);
        // A model that has a display name keeps it, and one without a display name shows its id
        // instead, as the second entry shows.
        Assert.Equal([new AIModel("stand-in-large", "Stand-in Large"), new AIModel("stand-in-small", "stand-in-small")], models);
    }

    [Fact]
    public async Task RunsAToolRoundThenAnswersWithItsResult()
    {
        using var service = new OpenAIStandIn();
        TestPlace.UseCustom(service.BaseUrl);
        var asked = new List<string>();
        // The tool records each "about" argument and returns "42", so the test can see both that
        // it was called and that its result reached the model.
        var tool = new AITool("look_up", "Looks something up.", new() { ["about"] = "What to look up." }, ["about"],
            arguments => { asked.Add(arguments["about"]); return Task.FromResult("42"); });
        var events = new List<AIAgentEvent>();
        // The server asks for the tool named in the user text, then answers with the tool's result
        // in the next round. AIAgent.MaxRounds is passed as the round limit.
        await foreach (var e in AIAgent.Events(AIRequest.Current("", "Please look_up the answer."), [tool], AIAgent.MaxRounds))
            events.Add(e);
        Assert.Equal(["look_up"], asked);
        Assert.Contains(events, e => e is AIAgentEvent.ToolFinished { Name: "look_up", Result: "42" });
        // The last Text event carries the second round's answer, built from the tool result.
        Assert.Equal("The tool said: 42", events.OfType<AIAgentEvent.Text>().Last().Value);
    }

    [Fact]
    public void ACustomProviderWithoutAnAddressIsAProblemForSettings()
    {
        // With no base URL, the custom provider has nowhere to send requests.
        TestPlace.UseCustom(null);
        // The second argument names the feature, and the message repeats it.
        var problem = AISettings.Problem(AIProvider.Custom, "summarise emails");
        Assert.NotNull(problem);
        Assert.True(problem.OpensAISettings);
        Assert.Contains("summarise emails", problem.Message);
        // Once any address is set the problem goes away, and the feature argument can be left out.
        TestPlace.UseCustom("http://127.0.0.1:9/v1");
        Assert.Null(AISettings.Problem(AIProvider.Custom));
    }

    [Fact]
    public async Task ARefusedLocalServerSaysItIsNotRunning()
    {
        // FreePort returns a port with nothing listening on it, so the connection is refused.
        TestPlace.UseCustom($"http://127.0.0.1:{TestPlace.FreePort()}/v1");
        // The provider's display name set here appears at the start of the not-running message.
        AppSettings.SetString("aiCustom.name", "My Llama");
        var error = await Assert.ThrowsAsync<AIException>(() => AIClient.Complete(AIRequest.Current("", "Hello")));
        Assert.Equal(AIException.Kinds.NotRunning, error.Kind);
        Assert.Equal("My Llama isn't running. Open it and try again.", error.Message);
    }

    [Fact]
    public async Task ARefusalFromTheServiceIsReportedWithItsMessage()
    {
        // Setting Status to 401 makes the server refuse the request instead of completing it.
        using var service = new OpenAIStandIn { Status = 401 };
        TestPlace.UseCustom(service.BaseUrl);
        var error = await Assert.ThrowsAsync<AIException>(() => AIClient.Complete(AIRequest.Current("", "Hello")));
        Assert.Equal(401, error.Status);
        // The message ends with the key complaint, followed by the server's own error text.
        Assert.EndsWith("didn't accept the API key. The stand-in refused this.", error.Message);
    }
}
