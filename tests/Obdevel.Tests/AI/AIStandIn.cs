using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Obdevel.Platform;
using Xunit;

namespace Obdevel.Tests.AI;

// Every test here writes the same settings (the provider, the custom address), so they run one at a time.
[CollectionDefinition("AI settings", DisableParallelization = true)]
public class AISettingsCollection { }

static class TestPlace
{
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>The program's Custom provider pointed at an address, the way a person sets it up.</summary>
    public static void UseCustom(string? baseUrl, string model = "stand-in-small")
    {
        AppSettings.SetString("aiProvider", "custom");
        AppSettings.SetString("aiCustom.baseURL", baseUrl);
        AppSettings.SetString("aiCustom.model", model);
        AppSettings.SetString("aiCustom.name", null);
    }
}

/// <summary>
/// A stand-in for an OpenAI-compatible service on 127.0.0.1, answering from what it is sent: GET /v1/models
/// lists two models; POST /v1/chat/completions streams "Answering: " and the last line of the last message,
/// calls a tool when the last message names one of the tools offered (with any name=value words in it as
/// arguments), and after a tool's result says "The tool said: " and the result. Numbered items ("1.\n…")
/// asked about with options listed in the instructions ("- Name: …") are answered "1: Name" with the
/// first option each item names. Status, when set, is the answer's status instead.
/// </summary>
sealed class OpenAIStandIn : IDisposable
{
    readonly HttpListener listener = new();
    public string BaseUrl { get; }
    public int? Status { get; set; }
    public JsonObject? LastBody { get; private set; }
    public string? LastAuthorization { get; private set; }

    public OpenAIStandIn()
    {
        var port = TestPlace.FreePort();
        BaseUrl = $"http://127.0.0.1:{port}/v1";
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch { return; }
            try { await Answer(context); } catch { }
            context.Response.Close();
        }
    }

    async Task Answer(HttpListenerContext context)
    {
        var response = context.Response;
        LastAuthorization = context.Request.Headers["Authorization"];
        if (Status is { } status)
        {
            response.StatusCode = status;
            await Write(response, "application/json", "{\"error\":{\"message\":\"The stand-in refused this.\"}}");
            return;
        }
        if (context.Request.HttpMethod == "GET" && context.Request.Url!.AbsolutePath == "/v1/models")
        {
            await Write(response, "application/json", "{\"data\":[{\"id\":\"stand-in-small\"},{\"id\":\"stand-in-large\",\"name\":\"Stand-in Large\"}]}");
            return;
        }
        if (context.Request.Url!.AbsolutePath != "/v1/chat/completions") { response.StatusCode = 404; return; }

        var body = JsonNode.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync())!.AsObject();
        LastBody = body;
        var last = body["messages"]!.AsArray().Last()!;
        var content = last["content"]?.ToString() ?? "";
        var instructions = body["messages"]![0]!["role"]!.ToString() == "system" ? body["messages"]![0]!["content"]!.ToString() : "";
        var offered = (body["tools"] as JsonArray)?.Select(t => t!["function"]!["name"]!.ToString()).ToList() ?? [];
        var events = new List<string>();
        var options = Regex.Matches(instructions, @"(?m)^- (.+?): ").Select(m => m.Groups[1].Value).ToList();
        var items = Regex.Matches(content, @"(?ms)^(\d+)\.\n(.*?)(?=\n\n\d+\.\n|\z)");
        if (last["role"]!.ToString() == "user" && offered.FirstOrDefault(content.Contains) is { } tool)
        {
            var arguments = new JsonObject { ["about"] = tool };
            foreach (Match pair in Regex.Matches(content, @"(\w+)=(\S+)"))
                arguments[pair.Groups[1].Value] = pair.Groups[2].Value;
            events.Add(new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["delta"] = new JsonObject { ["tool_calls"] = new JsonArray(new JsonObject
            {
                ["index"] = 0, ["id"] = "call_1", ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = tool, ["arguments"] = arguments.ToJsonString() },
            }) } }) }.ToJsonString());
        }
        else
        {
            var text = last["role"]!.ToString() == "tool"
                ? "The tool said: " + content
                : options.Count > 0 && items.Count > 0
                    ? string.Join("\n", items.Select(item => options.FirstOrDefault(o => item.Groups[2].Value.Contains(o, StringComparison.OrdinalIgnoreCase)) is { } o ? item.Groups[1].Value + ": " + o : null).OfType<string>())
                    : "Answering: " + content.Split('\n').Last(l => l.Trim().Length > 0).Trim();
            foreach (var piece in new[] { text[..(text.Length / 2)], text[(text.Length / 2)..] })
                events.Add(new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["delta"] = new JsonObject { ["content"] = piece } }) }.ToJsonString());
        }
        await Write(response, "text/event-stream", string.Concat(events.Select(e => "data: " + e + "\n\n")) + "data: [DONE]\n\n");
    }

    static async Task Write(HttpListenerResponse response, string type, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        response.ContentType = type;
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose() { listener.Stop(); listener.Close(); }
}
