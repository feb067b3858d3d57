using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obdevel.Platform.AI;

/// <summary>The subscriptions (Claude Code, Codex, Gemini CLI...): each answers through its own
/// command on this PC, signed in to the person's plan, so no key is involved. The conversation goes
/// in on the command's standard input and the answer comes back on its output.</summary>
internal static class LocalCLI
{
    /// <summary>The agent's loop for a subscription, as AIAgent.Run's for the others: the mail tools are
    /// described in the conversation, an answer that is only a call is run on the context, and what it
    /// gives goes into the next round; the last round is told to answer.</summary>
    public static async Task Run(AIRequest request, IReadOnlyList<AITool> tools, int maxRounds, SynchronizationContext? context,
        Action<AIAgentEvent> emit, CancellationToken cancel)
    {
        var rounds = new StringBuilder();
        for (var round = 0; round < maxRounds; round++)
        {
            var mayCall = tools.Count > 0 && round < maxRounds - 1;
            var answer = "";
            var more = (mayCall ? Described(tools) : rounds.Length > 0 ? "\nNo more tools now: answer with what you have.\n" : "") + rounds;
            await foreach (var text in Stream(request, cancel, more))
            {
                answer = text;
                // What may be a call isn't shown while it comes.
                if (!answer.StartsWith('{') && !answer.StartsWith('`')) emit(new AIAgentEvent.Text(round, answer));
            }
            if (!mayCall || Call(answer) is not { } call)
            {
                emit(new AIAgentEvent.Text(round, answer));
                return;
            }
            var result = await AIAgent.RunCall(tools, Guid.NewGuid().ToString(), call.Name, call.Arguments, context, emit);
            rounds.Append($"You: {answer}\n\nWhat {call.Name} gave:\n{result}\n\n");
        }
    }

    /// <summary>The tools with AITool's own schemas, and how the command calls one.</summary>
    static string Described(IReadOnlyList<AITool> tools)
        => "\nTools you can use on the person's mail. To use one, answer with only its call, one line of JSON such as "
            + "{\"tool\": \"name\", \"arguments\": {\"argument\": \"value\"}}, and nothing else; what it gives comes back to you.\n"
            + string.Concat(tools.Select(t => $"- {t.Name}: {t.Description} Arguments: {t.Schema().ToJsonString()}\n")) + "\n";

    /// <summary>The tool and arguments of an answer that is only a call, in a code block or not.</summary>
    static (string Name, string Arguments)? Call(string answer)
    {
        var json = answer.Trim('`');
        if (json.StartsWith("json")) json = json[4..];
        try { return JsonNode.Parse(json) is JsonObject call && call["tool"] is JsonValue name && name.TryGetValue<string>(out var tool) ? (tool, call["arguments"]?.ToJsonString() ?? "") : null; }
        catch (JsonException) { return null; }
    }

    /// <summary>The answer so far, once more with each piece the command writes; `more` follows the question.</summary>
    public static async IAsyncEnumerable<string> Stream(AIRequest request, [EnumeratorCancellation] CancellationToken cancel, string more = "")
    {
        var provider = request.Provider;
        var command = AIProviders.Command(provider) ?? throw new AIException(AIException.Kinds.CommandMissing, provider);
        var start = new ProcessStartInfo(Find(command) ?? throw new AIException(AIException.Kinds.CommandMissing, provider))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = Path.GetTempPath(),
        };
        foreach (var argument in Arguments(provider, request.Model)) start.ArgumentList.Add(argument);

        using var process = Process.Start(start) ?? throw new AIException(AIException.Kinds.CommandMissing, provider);
        using var stop = cancel.Register(() => { try { process.Kill(entireProcessTree: true); } catch (Exception) { } });
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        await process.StandardInput.WriteAsync(Conversation(request) + more);
        process.StandardInput.Close();

        var text = new StringBuilder();
        var buffer = new char[1024];
        int read;
        while ((read = await process.StandardOutput.ReadAsync(buffer, CancellationToken.None)) > 0)
        {
            text.Append(buffer, 0, read);
            yield return text.ToString().Trim();
        }
        await process.WaitForExitAsync(CancellationToken.None);
        cancel.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
            throw new AIException(AIException.Kinds.Command, provider, 0, (await errors).Trim().Split('\n')[0] is { Length: > 0 } line ? line : null);
        if (text.ToString().Trim().Length == 0) throw new AIException(AIException.Kinds.BadResponse, provider);
    }

    /// <summary>How each command is asked for one answer without a session, in the chosen model.</summary>
    static string[] Arguments(AIProvider provider, string model) => provider switch
    {
        AIProvider.ClaudeCode => ["-p", "--model", model, "--output-format", "text"],
        AIProvider.Codex => ["exec", "--model", model, "--skip-git-repo-check", "-"],
        AIProvider.GeminiCLI => ["--model", model],
        AIProvider.GrokCLI => ["--model", model],
        AIProvider.OpenCode => ["run", "--model", model],
        _ => [],
    };

    /// <summary>The instructions, the conversation so far and the question, as one text.</summary>
    static string Conversation(AIRequest request)
    {
        var text = new StringBuilder();
        if (request.Instructions.Length > 0) text.Append(request.Instructions).Append("\n\n");
        foreach (var turn in request.History)
            text.Append(turn.Role == AITurn.Roles.User ? "Person: " : "You: ").Append(turn.Text).Append("\n\n");
        return text.Append(request.Prompt).Append('\n').ToString();
    }

    /// <summary>The command's file on the PATH; on Windows an npm-installed command is a .cmd.</summary>
    static string? Find(string command)
    {
        string[] endings = OperatingSystem.IsWindows() ? [".exe", ".cmd", ".bat"] : [""];
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var ending in endings)
                if (File.Exists(Path.Combine(folder, command + ending))) return Path.Combine(folder, command + ending);
        return null;
    }
}
