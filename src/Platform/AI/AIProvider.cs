namespace Obdevel.Platform.AI;

/// <summary>
/// A place an assistant can come from.
/// </summary>
internal enum AIProvider
{
    /// <summary>
    /// The places an assistant can come from.
    /// </summary>
    OpenAI,
    Anthropic,
    Gemini,
    XAI,
    Custom,
    ClaudeCode,
    Codex,
    GeminiCLI,
    GrokCLI,
    Fx,
    OpenCode,
    /// <summary>An assistant reached over SSH: AIChrome draws its mark; nothing offers it yet.</summary>
    Ssh,
}
