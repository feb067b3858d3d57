using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Obdevel.Platform.AI;

/// <summary>
/// Arguments reach Run as strings keyed by parameter name, whatever type the schema declares.
/// </summary>
internal sealed record AITool(
    string Name,
    string Description,
    Dictionary<string, string> Parameters,
    string[] Required,
    Func<Dictionary<string, string>, Task<string>> Run)
{
    /// <summary>
    /// Declares the JSON type for a parameter. Absent entries default to
    /// "string". Keep string so existing tools are unchanged; declare
    /// "boolean" etc. where the provider schema needs a real scalar type.
    /// </summary>
    public Dictionary<string, string> Types { get; init; } = new();

    public JsonObject Schema()
    {
        var properties = new JsonObject();
        // Only names in Parameters get a type entry, so a Types key with no matching parameter is
        // ignored.
        foreach (var (k, v) in Parameters)
            properties[k] = new JsonObject
            {
                ["type"]        = Types.GetValueOrDefault(k, "string"),
                ["description"] = v,
            };

        // Every key in Required should also be a key in Parameters; a required name with no
        // matching property gives the provider a schema that asks for an argument it never
        // describes.
        return new JsonObject
        {
            ["type"]       = "object",
            ["properties"] = properties,
            ["required"]   = new JsonArray(Required.Select(r => JsonValue.Create(r)).ToArray()),
        };
    }
}

internal abstract record AIAgentEvent
{
    public sealed record Text(int Round, string Value) : AIAgentEvent;
    public sealed record ToolStarted(string Id, string Name, Dictionary<string, string> Arguments) : AIAgentEvent;
    public sealed record ToolFinished(string Id, string Name, string Result) : AIAgentEvent;
    public sealed record Usage(int Round, int Input, int Output) : AIAgentEvent;
    /// <summary>
    /// Attempt counts up toward Of; Reason is the failure that triggered the retry.
    /// </summary>
    public sealed record Retrying(int Attempt, int Of, Exception Reason) : AIAgentEvent;
}
