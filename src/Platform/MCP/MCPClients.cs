using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obdevel.Platform.MCP;

// Adds Obdevel to an AI assistant (Claude Desktop, Claude Code, or fx) so the agent can use Obdevel as a tool.
// Each client has its own config file; they all boil down to a "mcpServers" object that maps a
// name to a command to launch. Writes are conservative: everything else in the file and any other servers are
// left as they are, and unparsable files are never overwritten.
internal static class MCPClients
{
    public const string ServerName = "obdevel";
    public static readonly MCPClient[] All = Enum.GetValues<MCPClient>();
    static string Home    => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    static string Roaming => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    static string Local   => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    // The Microsoft Store copy of Claude keeps its data in its own package and reads config from there, not %APPDATA%.
    static string? ClaudeStoreFolder {
        get {
            try {
                var packages = Path.Combine(Local, "Packages");
                return Directory.Exists(packages)
                    ? Directory.EnumerateDirectories(packages, "Claude_*").Select(p => Path.Combine(p, "LocalCache", "Roaming", "Claude")).FirstOrDefault(Directory.Exists)
                    : null;
            } catch { return null; }
        }
    }

    public static string Title(this MCPClient client) => client switch {
        MCPClient.ClaudeDesktop => "Claude Desktop",
        MCPClient.ClaudeCode    => "Claude Code",
        MCPClient.Codex         => "Codex",
        MCPClient.Cursor        => "Cursor",
        MCPClient.Antigravity   => "Antigravity",
        _                       => "fx",
    };
    public static string ConfigPath(this MCPClient client) => client switch {
        MCPClient.ClaudeDesktop => Path.Combine(ClaudeStoreFolder ?? Path.Combine(Roaming, "Claude"), "claude_desktop_config.json"),
        MCPClient.ClaudeCode    => Path.Combine(Home, ".claude.json"),
        MCPClient.Codex         => Path.Combine(Home, ".codex", "config.toml"),
        MCPClient.Cursor        => Path.Combine(Home, ".cursor", "mcp.json"),
        MCPClient.Antigravity   => Path.Combine(Home, ".gemini", "config", "mcp_config.json"),
        _                       => Path.Combine(Home, ".fx", "mcp.json"),
    };
    public static bool IsInstalled(this MCPClient client) => client switch {
        MCPClient.ClaudeDesktop => Directory.Exists(Path.Combine(Local, "AnthropicClaude")) || ClaudeStoreFolder is not null || Directory.Exists(Path.Combine(Roaming, "Claude")),
        MCPClient.ClaudeCode    => File.Exists(Path.Combine(Home, ".claude.json")) || Directory.Exists(Path.Combine(Home, ".claude")),
        MCPClient.Codex         => Directory.Exists(Path.Combine(Home, ".codex")),
        MCPClient.Cursor        => Directory.Exists(Path.Combine(Local, "Programs", "cursor")) || Directory.Exists(Path.Combine(Home, ".cursor")),
        MCPClient.Antigravity   => Directory.Exists(Path.Combine(Local, "Programs", "Antigravity")) || Directory.Exists(Path.Combine(Home, ".gemini")),
        _                       => Directory.Exists(Path.Combine(Home, ".fx")),
    };

    // What to say once we've added it, since some clients don't pick up a new server without a restart or a visit to settings.
    public static string AfterAdding(this MCPClient client) => client switch {
        MCPClient.ClaudeDesktop => "Quit Claude from the system tray and reopen it to use it.",
        MCPClient.ClaudeCode    => "New sessions can use it.",
        MCPClient.Cursor        => "Restart Cursor, or turn Obdevel on in Cursor's MCP settings.",
        MCPClient.Antigravity   => "Restart Antigravity, or refresh its MCP servers.",
        MCPClient.Codex         => "New sessions can use it.",
        _                       => "fx picks it up on your next prompt.",
    };

    // Added against this copy of Obdevel, or against another one?
    public static MCPClientStatus Status(this MCPClient client) {
        var recorded = client.RecordedCommand();
        // Codex alone can hold a section whose command line can't be parsed; that still counts as
        // someone else's entry, so it reports Elsewhere rather than offering a fresh add.
        if (recorded is null) return client == MCPClient.Codex && TomlSection(Read(client)) is not null ? MCPClientStatus.Elsewhere : MCPClientStatus.NotAdded;
        // Both sides go through GetFullPath and compare ignoring case, so a relative or
        // differently-cased path to this same executable still counts as Added.
        return string.Equals(Path.GetFullPath(recorded), Path.GetFullPath(Command), StringComparison.OrdinalIgnoreCase) ? MCPClientStatus.Added : MCPClientStatus.Elsewhere;
    }

    public static string? RecordedCommand(this MCPClient client) {
        try {
            if (client == MCPClient.Codex) {
                // Takes the first line in Obdevel's section that begins with "command" and reads
                // between its first and last double quote, undoing the two escapes TomlString
                // writes.
                var command = TomlSection(Read(client))?.Split('\n').FirstOrDefault(l => l.TrimStart().StartsWith("command"));
                var start = command?.IndexOf('"') ?? -1;
                var end = command?.LastIndexOf('"') ?? -1;
                // A missing quote, or a single quote with nothing after it, leaves end at or
                // before start and gives null rather than a bad substring.
                return start < 0 || end <= start ? null : command![(start + 1)..end].Replace("\\\"", "\"").Replace("\\\\", "\\");
            }
            // GetValue throws when "command" isn't a string; the catch turns that into null, same
            // as no entry.
            return JsonEntry(client)?["command"]?.GetValue<string>();
        } catch { return null; }
    }

    /// <summary>
    /// A missing or unreadable file reads as empty text, so callers treat it like a fresh file.
    /// </summary>
    static string Read(MCPClient client) { try { return ReadForWrite(client); } catch (ConfigException) { return ""; } }

    // For writes: a missing file is empty text, but an unreadable one stops the write so its contents are kept.
    static string ReadForWrite(MCPClient client) {
        var path = client.ConfigPath();
        try { return File.Exists(path) ? File.ReadAllText(path) : ""; }
        catch { throw new ConfigException($"{Path.GetFileName(path)} couldn't be read, so it wasn't changed. Set it up by hand instead."); }
    }

    static JsonObject? JsonEntry(MCPClient client) {
        // Parses without the comment and trailing-comma options WriteJson uses, so a file with
        // those reads as having no entry here.
        try { return JsonNode.Parse(Read(client)) is JsonObject o && o["mcpServers"] is JsonObject s ? s[ServerName] as JsonObject : null; }
        catch { return null; }
    }

    public static void Add(this MCPClient client) {
        if (client == MCPClient.Codex) { WriteToml(client, adding: true); return; }
        var entry = new JsonObject { ["command"] = Command, ["args"] = new JsonArray("--mcp") };
        // Only Claude Code and fx get an explicit "type"; the other JSON clients get command and
        // args alone.
        if (client is MCPClient.ClaudeCode or MCPClient.Fx) entry["type"] = "stdio";
        if (client == MCPClient.ClaudeCode) entry["env"] = new JsonObject();   // standard shape; Claude Code tolerates it missing

        // Assigning by key replaces any earlier obdevel entry, so adding twice leaves one entry.
        WriteJson(client, servers => servers[ServerName] = entry);
    }

    public static void Remove(this MCPClient client) {
        if (client == MCPClient.Codex) { WriteToml(client, adding: false); return; }
        WriteJson(client, servers => servers.Remove(ServerName));
    }

    // The shape each client actually reads: "mcpServers" keyed by server name, plus anything else already in the file.
    static void WriteJson(MCPClient client, Action<JsonObject> change) {
        var path = client.ConfigPath();
        var text = ReadForWrite(client);

        JsonObject root;
        // An empty or whitespace-only file starts from an empty object instead of failing to
        // parse.
        if (text.Trim().Length == 0) root = [];
        else {
            // A root that parses but isn't an object is rejected too, so a file holding an array
            // or a bare value is never replaced.
            try { root = JsonNode.Parse(text, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject ?? throw new JsonException(); }
            catch (JsonException) { throw new ConfigException($"{Path.GetFileName(path)} couldn't be read, so it wasn't changed. Set it up by hand instead."); }
        }

        var servers = root["mcpServers"] as JsonObject;
        // Creates "mcpServers" when it's absent or not an object; in the latter case the old value
        // is overwritten.
        if (servers is null) { servers = []; root["mcpServers"] = servers; }
        change(servers);

        // The client may not have made its config folder yet, for example before Cursor's first
        // run.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Replaces the file, so a crash here loses at most this change rather than everything in it.
        var staged = path + ".obdevel-tmp"; File.WriteAllText(staged, root.ToJsonString(Pretty)); File.Move(staged, path, overwrite: true);
    }

    // Codex only. Its MCP servers live in TOML, and a section is small enough to read and write directly, so this
    // keeps to Obdevel's own section and leaves the rest of the file as it was.
    static void WriteToml(MCPClient client, bool adding) {
        var path = client.ConfigPath();
        // Any existing Obdevel section is dropped first, so adding rewrites it in place of a
        // duplicate and removing just skips the re-add.
        var lines = RemovingTomlSection(ReadForWrite(client));

        if (adding) {
            while (lines.Count > 0 && lines[^1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
            if (lines.Count > 0) lines.Add("");
            lines.Add(TomlHeader);
            lines.Add($"command = {TomlString(Command)}");
            lines.Add($"args = [{TomlString("--mcp")}]");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes "\n" line endings with one final newline, whatever the file used before.
        File.WriteAllText(path, string.Join("\n", lines) + "\n");
    }

    static string? TomlSection(string text) {
        // CRLF is normalised so a header followed by "\r" still matches TomlHeader.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var start = Array.FindIndex(lines, l => l.Trim() == TomlHeader);
        if (start < 0) return null;
        var end = start + 1;
        while (end < lines.Length && !IsOtherTable(lines[end])) end++;
        return string.Join("\n", lines[start..end]);
    }

    static List<string> RemovingTomlSection(string text) {
        var lines = text.Length == 0 ? new List<string>() : text.Replace("\r\n", "\n").Split('\n').ToList();
        while (lines.Count > 0 && lines[^1] == "") lines.RemoveAt(lines.Count - 1);
        var start = lines.FindIndex(l => l.Trim() == TomlHeader);
        if (start < 0) return lines;
        var end = start + 1;
        while (end < lines.Count && !IsOtherTable(lines[end])) end++;
        lines.RemoveRange(start, end - start);
        return lines;
    }

    // A table nested under ours (a later [mcp_servers.obdevel.x]) still counts as part of it.
    static bool IsOtherTable(string line) => line.Trim() is var t && t.StartsWith('[') && !t.StartsWith("[mcp_servers.obdevel.");

    /// <summary>
    /// Backslashes are escaped before quotes; the other order would double the backslash added in
    /// front of each quote.
    /// </summary>
    static string TomlString(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    // The line or block to paste into the client by hand. Spelled out rather than left to the user to work out.
    public static string ManualSnippet(this MCPClient client) {
        // Serialising gives a quoted, escaped JSON string, so Windows backslashes come out as
        // "\\"; the relaxed encoder keeps non-ASCII path characters readable.
        var command = JsonSerializer.Serialize(Command, Pretty);
        return client switch {
            MCPClient.ClaudeCode => $"claude mcp add --scope user {ServerName} -- \"{Command}\" --mcp",
            MCPClient.Fx         => $"fx mcp add {ServerName} -- \"{Command}\" --mcp",
            MCPClient.Codex      => $"[mcp_servers.{ServerName}]\ncommand = {TomlString(Command)}\nargs = [\"--mcp\"]",
            _                    => $$"""
                                      {
                                        "mcpServers": {
                                          "{{ServerName}}": {
                                            "command": {{command}},
                                            "args": ["--mcp"]
                                          }
                                        }
                                      }
                                      """,
        };
    }

    static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly string TomlHeader = $"[mcp_servers.{ServerName}]";

    // The command that launches this copy of Obdevel as an MCP server.
    public static string Command => StorePackage.Executable;

    // Where to put the manual snippet for each client.
    public static string ManualInstructions(this MCPClient client) => client switch {
        MCPClient.ClaudeDesktop => "In Claude, open Settings → Developer → Edit Config, add this to claude_desktop_config.json (inside \"mcpServers\" if you have others), and restart Claude.",
        MCPClient.ClaudeCode or MCPClient.Fx => "Run this in a terminal once.",
        MCPClient.Cursor        => "Add this to %USERPROFILE%\\.cursor\\mcp.json (inside \"mcpServers\" if you have others).",
        MCPClient.Codex         => "Add this to %USERPROFILE%\\.codex\\config.toml.",
        _                       => "Add this to %USERPROFILE%\\.gemini\\config\\mcp_config.json (inside \"mcpServers\" if you have others), or in Antigravity open Manage MCP Servers → View raw config.",
    };

    public sealed class ConfigException(string message) : Exception(message);
}
