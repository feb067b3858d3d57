namespace Obdevel.Platform.MCP;

/// <summary>
/// Whether a client is wired to the MCP server.
/// </summary>
internal enum MCPClientStatus
{
    /// <summary>Not wired to the server.</summary>
    NotAdded,

    /// <summary>Wired to this app's server.</summary>
    Added,

    /// <summary>Wired to a server somewhere else.</summary>
    Elsewhere,
}
