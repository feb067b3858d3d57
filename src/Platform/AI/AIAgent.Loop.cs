using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obdevel.Platform.AI;

// The agent: streaming AND tool use, in one loop. Stream() hands out
// the model's text alone; Events() also hands out tool calls, usage
// and retries.
//
// The loop, once per round:
//
//   ask -> read the reply while speaking it
//       -> model asked for tools? run them, add the results to the
//          conversation, ask again
//       -> otherwise that was the answer
//
// Round four is spent telling the model to STOP calling and
// answer with what it has: a tool call beats no answer, but a
// loop is worse than both. If it calls anyway, we stop.
internal static class AIAgent
{
    // Models whose endpoint rejected a request with a 400 naming
    // reasoning_effort. Such a model gets reasoning_effort "none" from
    // then on: we learn it ONCE, remember, and every later request
    // for that model benefits.
    static readonly HashSet<string> ReasoningOff = new();

    public const int MaxRounds = 4;

    /// <summary>
    /// Only a Service error with status 400 whose message names reasoning_effort qualifies.
    /// </summary>
    static bool WantsReasoningOff(Exception error)
        => error is AIException { Kind: AIException.Kinds.Service, Status: 400 } service
           && service.ServiceMessage?.Contains("reasoning_effort") == true;

    public static async IAsyncEnumerable<string> Stream(AIRequest request,
        IReadOnlyList<AITool> tools, [EnumeratorCancellation] CancellationToken cancel = default)
    {
        // Only text reaches the caller. Tool, usage and retry events are dropped.
        await foreach (var e in Events(request, tools, MaxRounds, cancel))
            if (e is AIAgentEvent.Text text)
                yield return text.Value;
    }

    // The same loop, handing out the things that KNOW they're
    // things instead of painting them into one string.
    public static IAsyncEnumerable<AIAgentEvent> Events(AIRequest request,
        IReadOnlyList<AITool> tools, int maxRounds,
        CancellationToken cancel = default)
    {
        // Unbounded, so TryWrite succeeds until the writer is completed and producers never wait
        // on the reader.
        var channel = System.Threading.Channels.Channel.CreateUnbounded<AIAgentEvent>(
            new System.Threading.Channels.UnboundedChannelOptions { SingleReader = true });
        // Captured here because Task.Run drops it. Tools are then posted back to it, which is the
        // UI thread when called from one.
        var context = SynchronizationContext.Current;

        _ = Task.Run(async () =>
        {
            try
            {
                if (AIProviders.IsSubscription(request.Provider))
                    await LocalCLI.Run(request, tools, maxRounds, context,
                        emit: e => channel.Writer.TryWrite(e), cancel);
                else if (tools.Count > 0 && !ScreenshotMode.IsOn)
                    await Run(request, tools, maxRounds, context,
                        emit: e => channel.Writer.TryWrite(e), cancel);
                else
                    // No tools, or screenshot mode: a plain streamed answer.
                    await foreach (var chunk in AIClient.Stream(request, cancel))
                        channel.Writer.TryWrite(new AIAgentEvent.Text(0, chunk));
                // Completing the channel ends the reader's loop. A throw is passed to the reader
                // instead and rethrown from its enumeration.
                channel.Writer.TryComplete();
            }
            catch (Exception error) { channel.Writer.TryComplete(error); }
        });

        // Cancelling stops the reading. The same token reaches the producer, which stops at its
        // next check.
        return channel.Reader.ReadAllAsync(cancel);
    }

    // ------------------------------------------------------------------

    static async Task Run(AIRequest request, IReadOnlyList<AITool> tools,
        int maxRounds, SynchronizationContext? context,
        Action<AIAgentEvent> emit, CancellationToken cancel)
    {
        // Checked once, before any round, so a missing key fails before anything is sent.
        if (AIProviders.RequiresApiKey(request.Provider) && request.ApiKey is null)
            throw new AIException(AIException.Kinds.MissingKey, request.Provider);

        var isAnthropic = request.Provider == AIProvider.Anthropic;
        var messages = request.Messages(isAnthropic);

        for (var round = 0; round < maxRounds; round++)
        {
            cancel.ThrowIfCancellationRequested();
            // Tools are allowed on every round but the last. With MaxRounds 4, rounds 0 to 2 may
            // call and round 3 is sent with tool_choice "none".
            var mayCall = round < maxRounds - 1;
            // The for loop has a single round variable that the lambdas below capture. Copying it
            // here tags each Text event with the round it was streamed in, not whatever round the
            // loop has reached by then.
            var thisRound = round;
            TurnResult result;
            try
            {
                try
                {
                    // Retry progress is reported out of 3 attempts.
                    result = await AIClient.WithRetries(request.BaseUrl,
                        (attempt, reason) => emit(new AIAgentEvent.Retrying(attempt, 3, reason)),
                        () => Turn(request, messages, tools, mayCall,
                                   text => emit(new AIAgentEvent.Text(thisRound, text)), cancel),
                        cancel);
                }
                catch (Exception entered) when (!isAnthropic && WantsReasoningOff(entered)
                     && Remember(request.Model))
                {
                    // The "no" is permanent, not this request's: the model is now
                    // remembered, so the retry goes out with reasoning turned off.
                    result = await AIClient.WithRetries(request.BaseUrl,
                        (attempt, reason) => emit(new AIAgentEvent.Retrying(attempt, 3, reason)),
                        () => Turn(request, messages, tools, mayCall,
                                   text => emit(new AIAgentEvent.Text(thisRound, text)), cancel),
                        cancel);
                }
            }
            catch (AIException entered) when (
                // A custom endpoint that refuses the tool request on the first
                // round gets ONE plain streamed request instead.
                round == 0 && request.Provider == AIProvider.Custom
                && entered.Kind == AIException.Kinds.Service
                && entered.Status is 400 or 404 or 405 or 422 or 500 or 501)
            {
                // The fallback's answer is the answer: the loop ENDS rather
                // than asking again.
                await foreach (var chunk in AIClient.Stream(request, cancel))
                    emit(new AIAgentEvent.Text(thisRound, chunk));
                return;
            }

            if (result.Usage is var usage and not null)
                emit(new AIAgentEvent.Usage(round, usage.Value.InputTokens, usage.Value.OutputTokens));
            // A call made on the final round is never run. Tool choice was "none", so its answer
            // text is all that counts.
            if (result.Calls.Count == 0 || !mayCall)
                return;

            // Run every tool the model asked for, in the order it
            // asked. Errors are NOT fatal - they go back to the
            // model as the result, which is how it recovers.
            var results = new List<(ToolCall, string)>();
            foreach (var call in result.Calls)
            {
                cancel.ThrowIfCancellationRequested();
                results.Add((call, await RunCall(tools, call.Id, call.Name, call.Arguments.ToString(), context, emit)));
            }

            // The assistant turn echoes back the text it streamed along
            // with its tool_use blocks, or the model forgets its own sentence.
            if (isAnthropic)
            {
                var content = new JsonArray();
                if (result.Text.Length > 0)
                    content.Add(new JsonObject { ["type"] = "text", ["text"] = result.Text });
                foreach (var call in result.Calls)
                {
                    JsonNode input;
                    // Empty arguments become {}, and anything that isn't a JSON object becomes an
                    // empty input, so the echoed tool_use block is always an object.
                    try { input = JsonNode.Parse(call.Arguments.Length == 0 ? "{}" : call.Arguments.ToString())
                                  as JsonObject ?? new JsonObject(); }
                    catch (JsonException) { input = new JsonObject(); }
                    content.Add(new JsonObject
                    {
                        ["type"] = "tool_use", ["id"] = call.Id,
                        ["name"] = call.Name, ["input"] = input,
                    });
                }
                // The assistant turn holding the tool_use blocks must come before the user turn
                // holding their tool_result blocks, matched by id.
                messages.Add(new JsonObject { ["role"] = "assistant", ["content"] = content });

                var answers = new JsonArray();
                foreach (var (call, text) in results)
                    answers.Add(new JsonObject
                    {
                        ["type"] = "tool_result", ["tool_use_id"] = call.Id, ["content"] = text,
                    });
                // All the answers go back in ONE user turn.
                messages.Add(new JsonObject { ["role"] = "user", ["content"] = answers });
            }
            else
            {
                var calls = new JsonArray();
                foreach (var call in result.Calls)
                    calls.Add(new JsonObject
                    {
                        ["id"] = call.Id, ["type"] = "function",
                        ["function"] = new JsonObject
                        {
                            ["name"] = call.Name,
                            ["arguments"] = call.Arguments.Length == 0 ? "{}" : call.Arguments.ToString(),
                        },
                    });
                // Content is null rather than "" when the model only called tools.
                messages.Add(new JsonObject
                {
                    ["role"] = "assistant",
                    ["content"] = result.Text.Length == 0 ? null : result.Text,
                    ["tool_calls"] = calls,
                });

                // One message PER answer, each naming its call.
                foreach (var (call, text) in results)
                    messages.Add(new JsonObject
                    {
                        ["role"] = "tool", ["tool_call_id"] = call.Id, ["content"] = text,
                    });
            }

            result = default;
        }
    }

    // ------------------------------------------------------------------
    // True only the first time a model is added. Locked, because turns
    // run on the thread pool and a HashSet isn't safe for concurrent use.
    static bool Remember(string model) { lock (ReasoningOff) { return ReasoningOff.Add(model); } }

    // Runs one call the model asked for, between its started and finished events, on the captured
    // context; what comes back is the text for the model.
    internal static async Task<string> RunCall(IReadOnlyList<AITool> tools, string id, string name, string json,
        SynchronizationContext? context, Action<AIAgentEvent> emit)
    {
        // Unparseable arguments aren't fatal. The model gets an error result telling it to
        // call again, and every call still receives a result, so the ids stay paired.
        var arguments = Arguments(json);
        if (arguments is null)
        {
            // A started event with empty arguments still goes out, so every finished event
            // has a matching start.
            emit(new AIAgentEvent.ToolStarted(id, name, new Dictionary<string, string>()));
            var failed = "Error: the arguments for " + name + " weren't valid JSON, so it wasn't run. Call it again with complete arguments.";
            emit(new AIAgentEvent.ToolFinished(id, name, failed));
            return failed;
        }
        emit(new AIAgentEvent.ToolStarted(id, name, arguments));
        // An unknown tool name gets a plain reply rather than failing the round.
        var tool = tools.FirstOrDefault(t => t.Name == name);
        var text = tool is null
            ? "There's no tool called " + name + "."
            : await OnContext(context, () => tool.Run(arguments));
        emit(new AIAgentEvent.ToolFinished(id, name, text));
        // Only the copy sent back to the model is capped at 12,000 characters. The
        // ToolFinished event above carries the full text.
        return text.Length > 12_000 ? text[..12_000] : text;
    }

    // Runs a tool on the captured context (the UI thread, when there is
    // one). A throw inside a tool comes back as "Error: ..." text for the
    // model rather than failing the loop.
    static Task<string> OnContext(SynchronizationContext? context, Func<Task<string>> run)
    {
        // With no context, a tool that throws isn't turned into "Error: ..." text. The throw ends
        // the loop and reaches the reader through the channel.
        if (context is null) return run();
        var done = new TaskCompletionSource<string>();
        // The posted delegate is async, so Post returns at once. The TaskCompletionSource is what
        // the loop awaits.
        context.Post(async _ =>
        {
            try { done.SetResult(await run()); }
            catch (Exception error) { done.SetResult("Error: " + error.Message); }
        }, null);
        return done.Task;
    }

    // ------------------------------------------------------------------

    sealed record TurnResult(string Text, List<ToolCall> Calls, (int InputTokens, int OutputTokens)? Usage);

    // One handle per index, so a call split across chunks accumulates
    // into ONE call.
    sealed class ToolCall
    {
        public string Id = "", Name = "";
        public StringBuilder Arguments = new();
    }

    static async Task<TurnResult> Turn(AIRequest request, JsonArray messages,
        IReadOnlyList<AITool> tools, bool mayCall,
        Action<string> yield, CancellationToken cancel)
    {
        var provider = request.Provider;
        var isAnthropic = provider == AIProvider.Anthropic;

        HttpRequestMessage httpRequest;
        if (isAnthropic)
        {
            var schemas = new JsonArray();
            foreach (var tool in tools)
                schemas.Add(new JsonObject
                {
                    ["name"] = tool.Name, ["description"] = tool.Description,
                    ["input_schema"] = tool.Schema(),
                });
            var body = new JsonObject
            {
                ["model"] = request.Model, ["max_tokens"] = request.MaxTokens,
                ["stream"] = true,
                ["system"] = request.Instructions,
                ["messages"] = messages.DeepClone(),
                ["tools"] = schemas,
            };
            // The tool list is still sent on the final round. Only the choice forbids calling, so
            // the earlier tool_use blocks in the conversation stay valid.
            if (!mayCall) body["tool_choice"] = new JsonObject { ["type"] = "none" };
            httpRequest = AIClient.Post(new Uri("https://api.anthropic.com/v1/messages"),
                body, request.ApiKey, anthropic: true);
        }
        else
        {
            var list = new JsonArray();
            list.Add(new JsonObject { ["role"] = "system", ["content"] = request.Instructions });
            // A JsonNode can belong to only one parent, so each message is cloned. This also keeps
            // the shared conversation untouched, so a retry can rebuild the request from it.
            foreach (var message in messages) list.Add(message!.DeepClone());

            var schemas = new JsonArray();
            foreach (var tool in tools)
                schemas.Add(new JsonObject
                {
                    ["type"] = "function",
                    ["function"] = new JsonObject
                    {
                        ["name"] = tool.Name, ["description"] = tool.Description,
                        ["parameters"] = tool.Schema(),
                    },
                });

            var body = new JsonObject
            {
                ["model"] = request.Model, ["stream"] = true,
                ["messages"] = list, ["tools"] = schemas,
            };
            if (!mayCall) body["tool_choice"] = "none";
            // Read under the same lock that Remember writes under, because several turns may run
            // at once.
            lock (ReasoningOff) if (ReasoningOff.Contains(request.Model))
                body["reasoning_effort"] = "none";   // see ReasoningOff
            // Not every /chat/completions implements stream_options, so a
            // custom endpoint gets the request without it; a request that
            // succeeds is better than usage numbers nobody sees.
            if (provider != AIProvider.Custom)
                body["stream_options"] = new JsonObject { ["include_usage"] = true };
            httpRequest = AIClient.Post(AIClient.ChatCompletionsUrl(request),
                body, request.ApiKey, anthropic: false);
        }

        using (httpRequest)
        {
            // Headers only, so the body can be read as a stream while it arrives.
            var response = await AIClient.Http.SendAsync(httpRequest,
                HttpCompletionOption.ResponseHeadersRead, cancel);
            // Status is checked before any chunk is read, so a refusal surfaces as an AIException
            // that the retry and fallback filters can see.
            await AIClient.RequireOK(response, provider, cancel);

            var text = new StringBuilder();
            // Sorted by stream index, so Calls comes out in the order the model emitted the calls,
            // whatever order their chunks arrived in.
            var calls = new SortedDictionary<int, ToolCall>();
            (int InputTokens, int OutputTokens)? usage = null;

            using (response)
            {
                await foreach (var payload in AIClient.Events(response, cancel))
                {
                    JsonObject? chunk;
                    // Payloads that aren't a JSON object, such as keep-alives or end markers, are
                    // skipped.
                    try { chunk = JsonNode.Parse(payload) as JsonObject; }
                    catch (JsonException) { continue; }
                    if (chunk is null) continue;

                    // An error sent mid-stream becomes a Service error with status 500, which
                    // falls inside the Custom fallback's list of statuses on round 0.
                    if (chunk["error"] is JsonObject reported)
                        throw new AIException(AIException.Kinds.Service, provider, 500,
                            reported["message"]?.ToString());

                    string? contentDelta = null;

                    if (isAnthropic)
                    {
                        // Text blocks and older chunks may lack an index. They fall back to slot
                        // 0.
                        var index = chunk["index"] is JsonValue position && position.TryGetValue<int>(out var place)
                            ? place : 0;
                        switch (chunk["type"]?.ToString())
                        {
                        case "message_start":
                            var counts = chunk["message"]?["usage"] as JsonObject;
                            // Input is the prompt plus both cache counts.
                            var input = new[] { "input_tokens", "cache_creation_input_tokens", "cache_read_input_tokens" }
                                .Sum(key => Int(counts?[key]));
                            usage = (input, Int(counts?["output_tokens"]));
                            break;
                        case "message_delta" when (chunk["usage"]?["output_tokens"] is JsonNode output):
                            // message_delta reports only output tokens, so the input total from
                            // message_start is kept.
                            usage = (usage?.InputTokens ?? 0, Int(output));
                            break;
                        case "content_block_start":
                            if (chunk["content_block"] is JsonObject block && block["type"]?.ToString() == "tool_use")
                                calls[index] = new ToolCall
                                {
                                    Id = block["id"]?.ToString() ?? Guid.NewGuid().ToString(),
                                    Name = block["name"]?.ToString() ?? ""
                                };
                            break;
                        case "content_block_delta" when chunk["delta"] is JsonObject delta:
                            if (delta["partial_json"] is JsonValue piece)
                            {
                                // Append the piece TO that call's handle - not to a fresh one.
                                if (calls.TryGetValue(index, out var call))
                                    call.Arguments.Append(piece.ToString());
                            }
                            else contentDelta = delta["text"]?.ToString();
                            break;
                        }
                    }
                    else
                    {
                        // Usage arrives in its own chunk, normally the last one, and only when
                        // stream_options asked for it, so a custom endpoint reports none.
                        if (chunk["usage"] is JsonObject counted && counted["prompt_tokens"] is JsonNode input)
                            usage = (Int(input), Int(counted["completion_tokens"]));

                        if (chunk["choices"] is JsonArray choices
                            && choices.FirstOrDefault() is JsonObject choice
                            && choice["delta"] is JsonObject delta)
                        {
                            contentDelta = delta["content"] is JsonValue content
                                && content.TryGetValue<string>(out var value) ? value : null;

                            foreach (var piece in delta["tool_calls"] as JsonArray ?? new JsonArray())
                            {
                                if (piece is not JsonObject piece2) continue;
                                // Without an index, a piece carrying an id opens a new call at the
                                // next slot, and a piece without one extends the latest call.
                                // Pieces (id A), (args), (id B) land at 0, 0, 1.
                                var index = piece2["index"] is JsonValue i && i.TryGetValue<int>(out var v)
                                    ? v : piece2["id"] is not null ? calls.Count : Math.Max(calls.Count - 1, 0);

                                var function = piece2["function"] as JsonObject;
                                if (!calls.TryGetValue(index, out var call))
                                    call = calls[index] = new ToolCall
                                    {
                                        Id = piece2["id"]?.ToString() ?? Guid.NewGuid().ToString(),
                                        Name = function?["name"]?.ToString() ?? "",
                                    };
                                call.Arguments.Append(function?["arguments"]?.ToString() ?? "");
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(contentDelta))
                    {
                        text.Append(contentDelta);
                        // Each Text event carries the whole text of the turn so far, not the new
                        // piece. Deltas "Hel" then "lo" yield "Hel" then "Hello".
                        yield(text.ToString());
                    }
                }
            }

            return new TurnResult(text.ToString(), calls.Values.ToList(), usage);
        }
    }

    // Zero for anything that isn't an integer.
    static int Int(JsonNode? node) => node is JsonValue value && value.TryGetValue<int>(out var number) ? number : 0;

    static Dictionary<string, string>? Arguments(string json)
    {
        var source = json.Trim();
        // Empty arguments count as a valid call with no arguments, not as a parse failure.
        if (source.Length == 0) return new Dictionary<string, string>();
        try
        {
            if (JsonNode.Parse(source) is not JsonObject parsed) return null;
            var result = new Dictionary<string, string>();
            foreach (var (key, node) in parsed)
                if (node is not null)
                    result[key] = node is JsonValue text && text.TryGetValue<string>(out var value)
                        ? value : node.ToJsonString();
            return result;
        }
        catch (JsonException) { return null; }
    }
}
