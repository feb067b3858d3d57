namespace Obdevel.Platform.AI;

/// <summary>What can go wrong between a question and an answer, designed so the window
/// can show it as one line naming the cause rather than a stack trace.</summary>
internal sealed class AIException(AIException.Kinds kind, AIProvider provider, int status = 0, string? serviceMessage = null, string? appName = null)
    : Exception(Describe(kind, provider, status, serviceMessage, appName))
{
    /// <summary>
    /// NotRunning has no arm of its own in Describe; it is the fallback, and the only kind that
    /// uses appName.
    /// </summary>
    public enum Kinds { MissingKey, MissingAddress, Service, BadResponse, NotRunning, Command, CommandMissing }
    public Kinds Kind { get; } = kind;
    public AIProvider Provider { get; } = provider;
    public int Status { get; } = status;
    public string? ServiceMessage { get; } = serviceMessage;

    /// <summary>
    /// For 401/403 and 429, the service's message is added after a fixed sentence, and Trim drops
    /// the trailing space when there is none. For any other status, the service's message alone is
    /// shown; without one, the status number is shown instead, for example "(500)".
    /// </summary>
    static string Describe(Kinds kind, AIProvider provider, int status, string? message, string? appName) => kind switch
    {
        Kinds.MissingKey => $"Add your {AIProviders.Name(provider)} API key in Settings.",
        Kinds.MissingAddress => "Add your AI service's address in Settings → AI.",
        Kinds.Service => status switch
        {
            401 or 403 => $"{AIProviders.Company(provider)} didn't accept the API key. {message}".Trim(),
            429 => $"{AIProviders.Company(provider)} is limiting requests or the account is out of credit. {message}".Trim(),
            _ => message ?? $"{AIProviders.Company(provider)} returned an error ({status}).",
        },
        Kinds.BadResponse => AIProviders.IsSubscription(provider)
            ? $"{AIProviders.Name(provider)} didn't answer."
            : $"{AIProviders.Company(provider)} sent back something unexpected.",
        // `message` is here what didn't work (the command's own error, or that it took too long).
        Kinds.Command => message ?? $"{AIProviders.Name(provider)} couldn't answer.",
        Kinds.CommandMissing => $"{AIProviders.Name(provider)} isn't installed, or Obdevel can't find the {AIProviders.Command(provider)} command. " +
            $"Install it, then open a terminal and run {AIProviders.Command(provider)} once.",
        _ => $"{appName ?? AIProviders.Name(provider)} isn't running. Open it and try again.",
    };
}
