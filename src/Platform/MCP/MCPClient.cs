namespace Obdevel.Platform.MCP;

/// <summary>An AI app the MCP server can be wired into.</summary>
internal enum MCPClient
{
    /// <summary>
    /// Fx also appears in AIProvider; the two enums are separate types.
    /// </summary>
    ClaudeDesktop,
    ClaudeCode,
    Codex,
    Cursor,
    Antigravity,
    Fx,
}
