/*
 * Holds one note's text, id, timestamps and pin flag for JSON, while Title and Preview are worked
 * out from the text each time instead of being stored: the title is the first line with more than
 * spaces or tabs, and the preview is the second such line.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace Obdevel.Notes;

/// <summary>
/// One plain-text note, stored by its field names: id, text, created, modified, isPinned.
/// </summary>
internal sealed class Note
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    [JsonPropertyName("created")]
    public DateTimeOffset Created { get; set; } = DateTimeOffset.Now;

    [JsonPropertyName("modified")]
    public DateTimeOffset Modified { get; set; } = DateTimeOffset.Now;

    [JsonPropertyName("isPinned")]
    public bool IsPinned { get; set; }

    [JsonIgnore]
    public bool IsEmpty => string.IsNullOrWhiteSpace(Text);

    /// <summary>
    /// Lines holding only spaces or tabs are dropped. For example, "\n  \nHello\nWorld" gives Title
    /// "Hello" and Preview "World", and empty text gives "New Note" and "".
    /// </summary>
    private System.Collections.Generic.IEnumerable<string> Lines =>
        Text.Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Where(l => l.Trim(' ', '\t').Length > 0);

    [JsonIgnore]
    public string Title => Lines.FirstOrDefault()?.Trim(' ', '\t') ?? "New Note";

    [JsonIgnore]
    public string Preview => Lines.Skip(1).FirstOrDefault()?.Trim(' ', '\t') ?? "";
}
