namespace Obdevel.Platform.AI;

/// <summary>One answer in what the model has read of the person's own mail — what was written, and what
/// was written back.
/// </summary>
internal sealed class MemoryRecord
{
    /// <summary>
    /// Key starts as an empty string rather than null, so a record can be created before its
    /// identity is known.
    /// </summary>
    public string Key { get; set; } = "";
    public Guid AccountId { get; set; }
    public DateTimeOffset Date { get; set; }
    public string Subject { get; set; } = "";
    public List<string> Recipients { get; set; } = new();
    public string Reply { get; set; } = "";

    /// <summary>
    /// The message that was being answered, and who it came from.
    /// </summary>
    public string? Incoming { get; set; }
    public string? IncomingFrom { get; set; }

    /// <summary>The hello and the sign-off of the reply.
    /// </summary>
    public string? Greeting { get; set; }
    public string? SignOff { get; set; }

    /// <summary>
    /// How long the reply is, in words.
    /// </summary>
    public int WordCount { get; set; }

    /// <summary>
    /// Each entry holds a weight keyed by a term.
    /// </summary>
    public Dictionary<string, float> Vector { get; set; } = new();
}
