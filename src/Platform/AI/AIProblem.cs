namespace Obdevel.Platform.AI;

/// <summary>Why the assistant can't be used right now, as one line; RequiresSettings when the way
/// out is in Settings → AI.</summary>
internal sealed record AIProblem(string Message, bool RequiresSettings = false)
{
    public bool OpensAISettings => RequiresSettings;
}
