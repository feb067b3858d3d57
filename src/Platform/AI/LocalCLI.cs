using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

namespace Obdevel.Platform.AI;

/// <summary>The subscriptions (Claude Code, Codex, Gemini CLI...): each answers through its own
/// command on this PC, signed in to the person's plan, so no key is involved. The conversation goes
/// in on the command's standard input and the answer comes back on its output.</summary>
internal static class LocalCLI
{
    /// <summary>The agent's loop for a subscription. The command runs its own tools, so the mail tools
    /// aren't handed to it: its answer is the answer, as one round of text.</summary>
    public static async Task Run(AIRequest request, IReadOnlyList<AITool> tools, SynchronizationContext? context,
        Action<AIAgentEvent> emit, CancellationToken cancel)
    {
        await foreach (var text in Stream(request, cancel)) emit(new AIAgentEvent.Text(0, text));
    }

    /// <summary>The answer so far, once more with each piece the command writes.</summary>
    public static async IAsyncEnumerable<string> Stream(AIRequest request, [EnumeratorCancellation] CancellationToken cancel)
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
        await process.StandardInput.WriteAsync(Conversation(request));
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
