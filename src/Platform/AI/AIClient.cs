/*
 * Sends chat requests to hosted language-model services and lists the models a key can use,
 * streaming answers as server-sent events. Stream picks a source: scripted answers in screenshot
 * mode, a local agent for subscription providers, or CloudStream, which builds a provider-specific
 * JSON body and posts it through NotRunningIfRefused and WithRetries, then reads its data lines
 * via Events. Only the send and the status check sit inside the retry loop, so the body of a 200
 * response is read once. Non-200 replies become AIException carrying the status, which IsTransient
 * inspects; every call goes through the shared Http client.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Obdevel.Platform.AI;

/// <summary>
/// One logical request, however many wire requests it takes (spec 04). Connection
/// reset, timeout, 408, 5xx, 429 and 529 are retried twice with jittered backoff (800-1200 ms,
/// tripling, waiting for the network when it's down); nothing else is. Retrying stops once
/// the response has begun, so a mid-stream failure cannot produce duplicate output.
/// </summary>
internal static class AIClient
{
    /// <summary>
    /// One client for all calls. Its Timeout is infinite because a streamed answer may run for
    /// minutes; ConnectTimeout bounds connecting, SendForList adds its own 20 s limit, and the
    /// two-minute pooled lifetime makes the handler reopen connections so DNS changes are picked
    /// up. In screenshot mode an offline handler replaces the network entirely.
    /// </summary>
    internal static readonly HttpClient Http = new(ScreenshotMode.IsOn
        ? new ScreenshotMode.OfflineHandler()
        : new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            ConnectTimeout = TimeSpan.FromSeconds(15)
        })
    { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Counts the first try, so a transient failure is resent at most twice.
    /// </summary>
    public const int Attempts = 3;

    /// The answer so far, once more with each arriving token — a failure after the response has
    /// begun is seen by the caller, not retried. Subscription models run through their local agent
    /// with no key (spec 04).
    public static async IAsyncEnumerable<string> Stream(AIRequest request, [EnumeratorCancellation] CancellationToken cancel = default)
    {
        // Screenshot mode answers from a script before any provider or key check runs.
        if (ScreenshotMode.IsOn)
        {
            await foreach (var fragment in ScreenshotMode.ScriptedAnswer(request, cancel)) yield return fragment;
            yield break;
        }

        // Subscription providers are handled whole by LocalCLI, which already yields the growing
        // answer, so its fragments pass through unchanged.
        if (AIProviders.IsSubscription(request.Provider))
        {
            await foreach (var fragment in LocalCLI.Stream(request, cancel)) yield return fragment;
            yield break;
        }

        // CloudStream yields only new tokens; accumulating them here turns each into the full text
        // so far, e.g. tokens "Hel", "lo" yield "Hel" then "Hello".
        var text = new StringBuilder();
        await foreach (var token in CloudStream(request, cancel))
        {
            text.Append(token);
            yield return text.ToString();
        }
    }

    /// <summary>
    /// Since every fragment is the whole answer so far, keeping the last one gives the final text;
    /// if nothing arrives the result is the empty string.
    /// </summary>
    public static async Task<string> Complete(AIRequest request, CancellationToken cancel = default)
    {
        var text = "";
        await foreach (var fragment in Stream(request, cancel)) text = fragment;
        return text;
    }

    /// <summary>
    /// The models available on a key (spec 04) — fixed for subscriptions, one GET for the
    /// rest.
    /// </summary>
    public static async Task<List<AIModel>> Models(AIProvider provider, string? apiKey, Uri? baseUrl = null, CancellationToken cancel = default)
    {
        if (AIProviders.IsSubscription(provider)) return AIProviders.FixedModels(provider);

        // Custom endpoints use the given base URL, else the provider default, and list whatever
        // the server returns, sorted ascending by id, with the display name falling back from
        // display_name to name to id.
        if (provider == AIProvider.Custom)
        {
            var origin = baseUrl ?? AIProviders.OpenAIBaseUrl(provider)
                ?? throw new AIException(AIException.Kinds.MissingAddress, provider);
            using var listing = new HttpRequestMessage(HttpMethod.Get, Append(origin, "models"));
            OpenAIHeaders(listing, apiKey);
            return (await SendForList(listing, provider, cancel))
                .Select(e => new AIModel(e.Id, e.DisplayName ?? e.Name ?? e.Id))
                .OrderBy(m => m.Id, NaturalComparer.Instance).ToList();
        }

        string[] excluded;
        switch (provider)
        {
            case AIProvider.OpenAI:
                if (apiKey is null) throw new AIException(AIException.Kinds.MissingKey, provider);
                using (var request = new HttpRequestMessage(HttpMethod.Get, "https://api.openai.com/v1/models"))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                    var entries = await SendForList(request, provider, cancel);
                    // A model is kept when its id starts with "gpt-" or matches o followed by a
                    // digit, such as "o3", and contains none of these words;
                    // "gpt-4o-audio-preview" is dropped for "audio".
                    excluded = new[] { "embedding", "audio", "realtime", "tts", "transcribe", "image", "search", "moderation", "instruct", "dall-e", "whisper" };
                    return entries.Select(e => e.Id)
                        .Where(id => (id.StartsWith("gpt-") || Regex.IsMatch(id, @"^o\d")) && !excluded.Any(id.Contains))
                        .OrderByDescending(id => id, NaturalComparer.Instance)
                        .Select(id => new AIModel(id, id)).ToList();
                }
            case AIProvider.XAI:
                if (apiKey is null) throw new AIException(AIException.Kinds.MissingKey, provider);
                using (var request = new HttpRequestMessage(HttpMethod.Get, "https://api.x.ai/v1/models"))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                    var entries = await SendForList(request, provider, cancel);
                    return entries.Select(e => e.Id)
                        .Where(id => id.StartsWith("grok") && !id.Contains("image") && !id.Contains("video"))
                        .OrderByDescending(id => id, NaturalComparer.Instance)
                        .Select(id => new AIModel(id, id)).ToList();
                }
            case AIProvider.Gemini:
                if (apiKey is null) throw new AIException(AIException.Kinds.MissingKey, provider);
                using (var request = new HttpRequestMessage(HttpMethod.Get, Append(AIProviders.OpenAIBaseUrl(provider), "models")))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                    var entries = await SendForList(request, provider, cancel);
                    // After the prefix is stripped, only ids starting with "gemini" and free of
                    // these words remain, so "gemini-embedding-001" is dropped.
                    excluded = new[] { "embedding", "image", "tts", "audio", "live", "veo", "imagen", "gemma", "aqa" };
                    // The compatibility shim lists each model as "models/<id>"; chat needs the bare id.
                    return entries.Select(e => e.Id.StartsWith("models/") ? e.Id["models/".Length..] : e.Id)
                        .Where(id => id.StartsWith("gemini") && !excluded.Any(id.Contains))
                        .OrderByDescending(id => id, NaturalComparer.Instance)
                        .Select(id => new AIModel(id, id)).ToList();
                }
            // Any other provider that reaches here is listed from Anthropic's endpoint, in the
            // order the service returns.
            default:
                if (apiKey is null) throw new AIException(AIException.Kinds.MissingKey, provider);
                using (var request = new HttpRequestMessage(HttpMethod.Get, "https://api.anthropic.com/v1/models?limit=100"))
                {
                    AnthropicHeaders(request, apiKey);
                    var entries = await SendForList(request, provider, cancel);
                    return entries.Select(e => new AIModel(e.Id, e.DisplayName ?? e.Id)).ToList();
                }
        }
    }

    private static async IAsyncEnumerable<string> CloudStream(
        AIRequest request, [EnumeratorCancellation] CancellationToken cancel)
    {
        var provider = request.Provider;
        // Checked before any request is built, so a missing key fails fast and is never retried.
        if (AIProviders.RequiresApiKey(provider) && request.ApiKey is null)
            throw new AIException(AIException.Kinds.MissingKey, provider);

        var isAnthropic = provider == AIProvider.Anthropic;

        // Anthropic takes the instructions as a top-level system field; the OpenAI-style body
        // instead puts them first as a system message. DeepClone is needed because a JsonNode can
        // belong to only one parent, and the messages are added to a new array.
        var body = isAnthropic
            ? new JsonObject
            {
                ["model"] = request.Model,
                ["max_tokens"] = request.MaxTokens,
                ["stream"] = true,
                ["system"] = request.Instructions,
                ["messages"] = request.Messages(anthropic: true)
            }
            : new JsonObject
            {
                ["model"] = request.Model,
                ["stream"] = true,
                ["messages"] = new JsonArray(request.Messages(anthropic: false)
                    .Select(m => m!.DeepClone())
                    .Prepend(new JsonObject { ["role"] = "system", ["content"] = request.Instructions })
                    .ToArray())
            };

        var url = isAnthropic ? new Uri("https://api.anthropic.com/v1/messages")
                              : ChatCompletionsUrl(request);

        // The body JSON is built once, but Post makes a fresh HttpRequestMessage on each attempt
        // because one message cannot be sent twice. ResponseHeadersRead returns as soon as headers
        // arrive, so streaming can begin, and RequireOK turns a non-200 into an AIException that
        // WithRetries can judge by status.
        using var response = await NotRunningIfRefused(provider, url, () => WithRetries(url, onRetry: null, async () =>
        {
            var httpRequest = Post(url, body, request.ApiKey, isAnthropic);
            var answer = await Http.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancel);
            await RequireOK(answer, provider, cancel);
            return answer;
        }, cancel));

        // This loop runs after WithRetries has returned, so an error from here on reaches the
        // caller instead of starting a new request.
        await foreach (var json in Events(response, cancel))
        {
            JsonNode? message;
            // An event that is not valid JSON, or not an object, is skipped rather than ending the
            // stream.
            try { message = JsonNode.Parse(json); } catch (JsonException) { continue; }
            if (message is not JsonObject obj) continue;

            // An error event inside an already-open stream is reported as a service error with
            // status 500.
            if (obj["error"] is JsonObject error)
                throw new AIException(AIException.Kinds.Service, provider, 500, error["message"]?.GetValue<string>());

            string? text;
            if (!isAnthropic)
            {
                // OpenAI-style chunks carry text at choices[0].delta.content; TryGetValue gives
                // null when content is null or not a string.
                text = ((obj["choices"] as JsonArray)?.FirstOrDefault() as JsonObject)?["delta"]?["content"] is JsonValue content
                    && content.TryGetValue(out string? s) ? s : null;
            }
            else
            {
                // Anthropic puts text in the delta of content-block events; other events have no
                // delta text and give null.
                text = (obj["delta"] as JsonObject)?["text"]?.GetValue<string>();
            }

            // Empty and null pieces are dropped, so callers only see chunks that change the
            // answer.
            if (!string.IsNullOrEmpty(text)) yield return text;
        }
    }

    /// Raw `data:` payloads, in arrival order; ends at [DONE] or EOF.
    internal static async IAsyncEnumerable<string> Events(
        HttpResponseMessage response, [EnumeratorCancellation] CancellationToken cancel)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancel);
        using var reader = new StreamReader(stream, Encoding.UTF8);

        while (await reader.ReadLineAsync(cancel) is { } line)
        {
            // Event names, comments and blank separator lines are ignored; only data lines matter.
            if (!line.StartsWith("data:")) continue;
            // For "data: {\"a\":1}" the payload is "{\"a\":1}"; the trim removes the optional
            // space after the colon.
            var payload = line["data:".Length..].Trim();
            if (payload == "[DONE]") yield break;
            yield return payload;
        }
    }

    internal static HttpRequestMessage Post(Uri url, JsonObject body, string? apiKey, bool anthropic)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        // Anthropic always gets the key header, empty when no key is set.
        if (anthropic) AnthropicHeaders(request, apiKey ?? "");
        else OpenAIHeaders(request, apiKey);
        return request;
    }

    internal static async Task RequireOK(HttpResponseMessage response, AIProvider provider, CancellationToken cancel)
    {
        // On failure the body is read first so ErrorMessage can use it, then the response is
        // disposed here because the caller never receives it.
        if (response.StatusCode == HttpStatusCode.OK) return;
        var data = await response.Content.ReadAsByteArrayAsync(cancel);
        var status = (int)response.StatusCode;
        response.Dispose();
        throw new AIException(AIException.Kinds.Service, provider, status, ErrorMessage(data));
    }

    internal static Uri ChatCompletionsUrl(AIRequest request) =>
        Append(request.BaseUrl ?? throw new AIException(AIException.Kinds.MissingAddress, request.Provider),
            "chat/completions");

    internal static Uri Append(Uri baseUrl, string path) => new(baseUrl.AbsoluteUri.TrimEnd('/') + "/" + path);

    internal static void OpenAIHeaders(HttpRequestMessage request, string? apiKey)
    {
        // With no key, no Authorization header is sent, which suits local servers that need none.
        if (!string.IsNullOrEmpty(apiKey)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        // OpenRouter's optional attribution headers; other OpenAI-compatible endpoints ignore them.
        request.Headers.TryAddWithoutValidation("HTTP-Referer", "https://mailapp.example");
        request.Headers.TryAddWithoutValidation("X-Title", "Obdevel");
    }

    internal static void AnthropicHeaders(HttpRequestMessage request, string apiKey)
    {
        request.Headers.TryAddWithoutValidation("x-api-key", apiKey);
        request.Headers.TryAddWithoutValidation("anthropic-version", "2023-06-01");
    }

    private static async Task<List<ListEntry>> SendForList(HttpRequestMessage request, AIProvider provider, CancellationToken cancel)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The listing gets a 20 s limit tied to the caller's token, since the shared client has no
        // timeout of its own.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));

        using var response = await NotRunningIfRefused(provider, request.RequestUri,
            () => Http.SendAsync(request, timeout.Token));
        // The body is read before the status check so a failure can carry the service's own
        // message.
        var data = await response.Content.ReadAsByteArrayAsync(timeout.Token);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new AIException(AIException.Kinds.Service, provider, (int)response.StatusCode, ErrorMessage(data));

        try
        {
            var parsed = JsonNode.Parse(data);
            var entries = parsed?["data"] as JsonArray
                ?? throw new AIException(AIException.Kinds.BadResponse, provider);
            // Only objects whose id is a JSON value are kept; entries without a usable id are
            // skipped.
            return entries.OfType<JsonObject>().Where(e => e["id"] is JsonValue)
                .Select(e => new ListEntry(e["id"]!.ToString(), e["display_name"]?.ToString(), e["name"]?.ToString()))
                .ToList();
        }
        catch (JsonException) { throw new AIException(AIException.Kinds.BadResponse, provider); }
    }

    /// Runs the body, resending it after transient errors until Attempts is reached.
    internal static async Task<T> WithRetries<T>(Uri url, Action<int, Exception>? onRetry,
        Func<Task<T>> body, CancellationToken cancel)
    {
        var attempt = 1;
        while (true)
        {
            // The when filter lets the last attempt's error, a cancelled caller and non-transient
            // errors propagate unchanged.
            try { return await body(); }
            catch (Exception error) when (attempt < Attempts && !cancel.IsCancellationRequested && IsTransient(error, url))
            {
                attempt++;
                onRetry?.Invoke(attempt, error);
                // The second attempt waits 800 to 1199 ms and the third three times that, 2400 to
                // 3597 ms; a cancelled token ends the wait by throwing.
                await Task.Delay(Random.Shared.Next(800, 1200) * (attempt == 2 ? 1 : 3), cancel);
                await WaitUntilOnline(cancel);
            }
        }
    }

    private static async Task WaitUntilOnline(CancellationToken cancel)
    {
        // Polls every 500 ms for up to 60 rounds, about 30 s, then returns even if still offline
        // so the next attempt can run and fail.
        for (var attempts = 0; attempts < 60; attempts++)
        {
            if (NetworkInterface.GetIsNetworkAvailable()) return;
            await Task.Delay(TimeSpan.FromMilliseconds(500), cancel);
        }
    }

    /// <summary>
    /// Case order matters: a refused connection to a local server must be tested before the
    /// null-status HttpRequestException case, which would otherwise mark it transient.
    /// TaskCanceledException counts here only for timeouts, as WithRetries already refuses to retry
    /// once the caller cancels.
    /// </summary>
    internal static bool IsTransient(Exception error, Uri url) => error switch
    {
        TaskCanceledException or TimeoutException => true,
        HttpRequestException { InnerException: SocketException { SocketErrorCode: SocketError.ConnectionRefused } }
            when CustomAI.IsLocal(url) => false,
        HttpRequestException { StatusCode: null } => true,        // connection reset, DNS, timeout
        IOException => true,
        AIException { Kind: AIException.Kinds.Service } s => s.Status switch
        {
            408 or 500 or 502 or 503 or 504 or 529 => true,
            // 429 is also how providers report exhausted quota; that needs nothing resent — it needs a wait.
            429 => !new[] { "quota", "credit", "billing", "balance" }
                .Any((s.ServiceMessage ?? "").ToLowerInvariant().Contains),
            _ => false
        },
        _ => false
    };

    /// Turns a failed connection to a local server into one readable sentence; other errors pass through.
    internal static async Task<T> NotRunningIfRefused<T>(AIProvider provider, Uri url, Func<Task<T>> body)
    {
        // Any socket failure against a local address becomes NotRunning, named from the matching
        // preset, then the custom name, then the provider name; remote failures pass through
        // untouched.
        try { return await body(); }
        catch (HttpRequestException exception) when (exception.InnerException is SocketException && CustomAI.IsLocal(url))
        {
            throw new AIException(AIException.Kinds.NotRunning, provider, 0, null,
                CustomAI.Preset(url)?.Name ?? CustomAI.Name ?? AIProviders.Name(provider));
        }
    }

    internal static string? ErrorMessage(byte[] data)
    {
        try
        {
            switch (JsonNode.Parse(data))
            {
                // Some services reply with an array whose first element holds error.message; only
                // its first line is kept.
                case JsonArray array when array.FirstOrDefault() is { } first && (first["error"]?["message"]?.ToString()) is { } gemini:
                    return gemini.Split('\n')[0].Trim();
                case JsonObject obj:
                    // Object replies are tried in order: error.message, an error given as a plain
                    // value, then message, then detail.
                    if (obj["error"] is JsonObject { } error && error["message"]?.ToString() is { } message) return message;
                    if (obj["error"] is JsonValue errorValue) return errorValue.ToString();
                    return obj["message"]?.ToString() ?? obj["detail"]?.ToString();
            }
        }
        catch (JsonException) { }

        // Unparsed or unmatched bodies fall back to their first 300 bytes as text, and null when
        // that is empty or starts with '<', such as an HTML error page.
        var raw = Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, 300)).Trim();
        return raw.Length == 0 || raw.StartsWith('<') ? null : raw;
    }

    /// <summary>
    /// Id is always set; DisplayName and Name are null when the listing lacks them.
    /// </summary>
    private sealed record ListEntry(string Id, string? DisplayName, string? Name);
}
