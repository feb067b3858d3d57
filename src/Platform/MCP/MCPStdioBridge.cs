using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obdevel.Platform.MCP;

/// <summary>
/// <c>obdevel.email --mcp</c>: a small Model Context Protocol bridge in Obdevel.email's own executable, for MCP clients that start a process and speak to it over stdin/stdout. It forwards every line it reads to Obdevel.email's local MCP endpoint and writes back what came: the answer as-is, or, when the engine refused the request, its answer as a JSON-RPC error.
///
/// It carries no mail of its own. If the engine can't be reached while AI apps are turned on (and the person hasn't quit the app), it opens Obdevel.email — at most once a minute — and waits for the engine to come up; otherwise it answers with an error saying why.
/// </summary>
internal static class MCPStdioBridge
{
    /// <summary>The argument the executable is started with to run as this bridge.</summary>
    public const string Argument = "--mcp";

    /// <summary>
    /// The argument the bridge passes when it starts the app on an AI client's behalf rather than the person's own.
    /// </summary>
    public const string OpenedForAIArgument = "--opened-for-ai";

    /// <summary>
    /// Runs until stdin closes, then returns 0. Each line is answered before the next one is read.
    /// </summary>
    public static int Run()
    {
        var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        // No byte-order mark and a bare "\n" keep the first message and each line ending as
        // clients expect. AutoFlush makes every answer reach the client as soon as it is written.
        var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        var error = new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true };

        // When this bridge last started the app; it starts it at most once a minute.
        DateTimeOffset? lastLaunch = null;
        string? line;
        while ((line = input.ReadLine()) != null)
        {
            // Blank lines are skipped and never forwarded.
            line = line.Trim();
            if (line.Length == 0) continue;

            JsonNode? id = null;
            // DeepClone detaches the id from the parsed tree, because a node that already has a
            // parent can't be placed into the reply object. A line that isn't JSON leaves id null,
            // so it gets no error reply.
            try { id = (JsonNode.Parse(line) as JsonObject)?["id"]?.DeepClone(); } catch { /* no id to answer */ }

            var (outcome, answer) = Send(line);

            // The engine can't be reached, but AI apps are turned on and the person didn't quit the app: open it and wait for the engine.
            if (outcome == Outcome.Unreachable
                && MCPService.IsEnabled
                && !AppSettings.GetBool("mcpQuitByPerson", false))
            {
                // The time is recorded before opening, so a start that fails still counts toward
                // the once-a-minute limit.
                if (lastLaunch is null || DateTimeOffset.Now - lastLaunch > TimeSpan.FromMinutes(1))
                {
                    lastLaunch = DateTimeOffset.Now;
                    OpenObdevel(error);

                    // 40 tries at 500 ms each gives the engine about 20 seconds to come up. The
                    // loop stops at the first try that reaches it.
                    for (var wait = 0; wait < 40 && outcome == Outcome.Unreachable; wait++)
                    {
                        System.Threading.Thread.Sleep(500);
                        (outcome, answer) = Send(line);
                    }
                }
            }

            switch (outcome)
            {
                case Outcome.Answer:
                    // Clients read one JSON message per line, so line breaks inside the engine's
                    // answer are flattened to spaces to keep it a single message.
                    if (answer.Length > 0) output.WriteLine(answer.ReplaceLineEndings(" "));
                    break;
                case Outcome.Unreachable:
                    Reply(output, id, !MCPService.IsEnabled
                            ? "AI apps are turned off in Obdevel.email. Turn on Settings → MCP → “Let AI apps use your mail”, then try again."
                            : AppSettings.GetBool("mcpQuitByPerson", false)
                                ? "Obdevel.email is closed. Open Obdevel.email, then try again."
                                : "Obdevel.email isn't responding. Open Obdevel.email and try again.");
                    break;
                case Outcome.Refused:
                    // The engine's response body becomes the error message, under the caller's id.
                    Reply(output, id, answer);
                    break;
            }
        }
        return 0;
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };

    private enum Outcome
    {
        Answer,
        /// <summary>The engine accepted the line with nothing to answer (<c>202 Accepted</c> or <c>204 No Content</c>).</summary>
        NoAnswer,
        /// <summary>The endpoint couldn't be reached.</summary>
        Unreachable,
        /// <summary>The engine answered with a status other than success.</summary>
        Refused,
    }

    /// <summary>Forward one line. <c>Unreachable</c> means the request couldn't be sent or answered at all.</summary>
    private static (Outcome, string) Send(string line)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{MCPService.Port}/mcp");
            request.Content = new StringContent(line, Encoding.UTF8, "application/json");
            // Without a stored token, an empty bearer value is sent. The engine's non-success
            // answer then comes back as a Refused error.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Keychain.Get("mcp-token") ?? "");
            using var response = Http.Send(request);
            var answer = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
            return response.StatusCode switch
            {
                System.Net.HttpStatusCode.OK => (Outcome.Answer, answer),
                System.Net.HttpStatusCode.Accepted or System.Net.HttpStatusCode.NoContent => (Outcome.NoAnswer, ""),
                _ => (Outcome.Refused, answer), // the engine refused what it was given — its answer is passed on as the error
            };
        }
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
        {
            // The engine was reached but took longer than 120 seconds, so the line isn't sent again.
            return (Outcome.Refused, "Obdevel.email took too long to answer. Try again.");
        }
        catch
        {
            // Every other failure counts as unreachable, which may
            // lead to opening the app.
            return (Outcome.Unreachable, "");
        }
    }

    /// <summary>
    /// Start Obdevel.email with <c>--opened-for-ai</c>, reporting on stderr whether it could be started.
    /// </summary>
    private static void OpenObdevel(TextWriter error)
    {
        try
        {
            // UseShellExecute is false so the executable is started directly with the argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(StorePackage.Executable, OpenedForAIArgument) { UseShellExecute = false });
            error.WriteLine("Opening Obdevel.email…");
        }
        catch (Exception ex)
        {
            error.WriteLine("Couldn't open Obdevel.email: " + ex.Message);
        }
    }

    private static void Reply(TextWriter output, JsonNode? id, string message)
    {
        // A JSON-RPC notification carries no id, so nothing may be sent back for it.
        if (id is null) return; // nothing to tell a notification
        var answer = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["error"] = new JsonObject { ["code"] = -32000, ["message"] = message },
        };
        output.WriteLine(answer.ToJsonString());
    }
}
