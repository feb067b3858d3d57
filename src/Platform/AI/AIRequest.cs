namespace Obdevel.Platform.AI;
using System.Text.Json.Nodes;

/// <summary>Where a conversation stands between questions: what's been asked and what was
/// answered. The question in flight isn't here — it's the request's Prompt.</summary>
internal sealed record AITurn(AITurn.Roles Role, string Text)
{
    public enum Roles { User, Assistant }
    /// <summary>The role as every service's message list names it.</summary>
    public string RoleName => Role == Roles.User ? "user" : "assistant";
}

/// <summary>What one question amounts to once it leaves Settings behind: which service to
/// ask, where, and the conversation so far.</summary>
internal sealed record AIRequest()
{
    public required AIProvider Provider { get; init; }
    public required string Model { get; init; }
    public string? ApiKey { get; init; }
    /// <summary>A service's own address instead of the cloud service's default.</summary>
    public Uri? BaseUrl { get; init; }
    /// <summary>
    /// Messages doesn't include Instructions; only History and Prompt go into the list.
    /// </summary>
    public string Instructions { get; set; } = "";
    public List<AITurn> History { get; init; } = [];
    public string Prompt { get; init; } = "";
    /// <summary>How much the answer may be.</summary>
    public int MaxTokens { get; set; } = 2048;
    /// <summary>Files for the Prompt: pictures the service is shown (see ChatAttachments).</summary>
    public List<OutgoingAttachment> Images { get; init; } = [];

    /// <summary>The conversation as every service API wants it: history, then the new
    /// question — which may carry the Prompt's pictures. OpenAI's endpoint takes "content"
    /// as a list of pieces with the text first, while the Anthropic API wants the image
    /// parts first and the text after. So the two differ here; nothing else about the
    /// pieces does.</summary>
    public JsonArray Messages(bool anthropic)
    {
        // Past turns are always plain-text content. Pictures only ever go with the new question.
        var messages = new JsonArray(History.Select(turn => (JsonNode?)new JsonObject { ["role"] = turn.RoleName, ["content"] = turn.Text }).ToArray());
        // With no pictures the question's content is a plain string, not a list of pieces.
        if (Images.Count == 0)
        {
            messages.Add(new JsonObject { ["role"] = "user", ["content"] = Prompt });
            return messages;
        }
        var pieces = new JsonArray();
        if (anthropic)
        {
            foreach (var image in Images)
                pieces.Add(new JsonObject { ["type"] = "image", ["source"] = new JsonObject { ["type"] = "base64", ["media_type"] = image.MimeType, ["data"] = Convert.ToBase64String(image.Data) } });
            pieces.Add(new JsonObject { ["type"] = "text", ["text"] = Prompt });
        }
        else
        {
            pieces.Add(new JsonObject { ["type"] = "text", ["text"] = Prompt });
            // Each picture becomes a data URL, for example "data:image/png;base64,…".
            foreach (var image in Images) pieces.Add(new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = "data:" + image.MimeType + ";base64," + Convert.ToBase64String(image.Data) } });
        }
        messages.Add(new JsonObject { ["role"] = "user", ["content"] = pieces });
        return messages;
    }

    /// <summary>The current AI settings as this service would name them.</summary>
    public static AIRequest Current(string instructions, string prompt, List<AITurn>? history = null)
    {
        var provider = AISettings.Provider;
        // A null history becomes an empty one. Images stays empty and MaxTokens stays at 2048
        // unless the caller sets them afterwards.
        return new() { Provider = provider, Model = AISettings.Model(provider), ApiKey = AISettings.ApiKey(provider), BaseUrl = AIProviders.OpenAIBaseUrl(provider), Instructions = instructions, History = history ?? [], Prompt = prompt };
    }
}
