using System.Text.Json.Serialization;

namespace Obdevel.Platform;

/// <summary>
/// One action in a rule's list: what it does, and the folder, label, addresses, or
/// words it does it with.
/// </summary>
internal sealed class RuleAction
{
    /// <summary>
    /// Parameterless constructor for deserialization.
    /// </summary>
    public RuleAction()
    {
    }

    public RuleAction(RuleActionKind kind) => Kind = kind;

    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("kind")] public RuleActionKind Kind { get; set; }
    [JsonPropertyName("folderAccountID")] public Guid? FolderAccountId { get; set; }
    [JsonPropertyName("folderPath")] public string? FolderPath { get; set; }
    [JsonPropertyName("labelKey")] public string? LabelKey { get; set; }

    /// Switches what the action does, dropping the parts the new kind doesn't use.
    public void Change(RuleActionKind kind)
    {
        // Re-choosing the same kind keeps its folder, label and text.
        if (kind == Kind) return;
        Kind = kind;
        // Each kind keeps only the parts it uses, so a stale folder or label can't survive into a
        // kind that ignores it.
        if (kind is not RuleActionKind.MoveTo and not RuleActionKind.CopyTo) { FolderAccountId = null; FolderPath = null; }
        if (kind != RuleActionKind.AddLabel) LabelKey = null;
        // The text is kept only for kinds that send mail, since it holds addresses for Forward and
        // words for Reply.
        if (kind is not RuleActionKind.Reply and not RuleActionKind.Forward) Text = "";
    }

    [JsonPropertyName("text")] public string Text { get; set; } = "";

    /// Whether the action has what it needs: a folder to file into, a label, or someone to write to.
    [JsonIgnore]
    public bool IsComplete => Kind switch
    {
        RuleActionKind.MoveTo or RuleActionKind.CopyTo => FolderPath is not null,
        RuleActionKind.AddLabel => LabelKey is not null,
        RuleActionKind.Forward => Addresses(Text).Count > 0,
        RuleActionKind.Reply => Text.Trim().Length > 0,
        _ => true,
    };

    /// The addresses written in the text.
    public static List<string> Addresses(string text) => text
        .Split([',', ';', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries)
        .Select(address => address.Trim('<', '>'))
        .Where(address => address.Contains('@') && address.Contains('.')).ToList();

    /// How the action reads within a sentence. <paramref name="folder"/> is what the
    /// actions that name one mean by it; <paramref name="label"/>, the label.
    public string Phrase(string? folder, string? label) => Kind switch
    {
        RuleActionKind.MoveTo => folder is null ? "move it to a folder you haven't chosen" : $"move it to {folder}",
        RuleActionKind.CopyTo => folder is null ? "copy it to a folder you haven't chosen" : $"copy it to {folder}",
        RuleActionKind.Archive => "archive it",
        RuleActionKind.Trash => "move it to the Trash",
        RuleActionKind.Junk => "move it to Spam",
        RuleActionKind.MarkRead => "mark it as read",
        RuleActionKind.Star => "star it",
        RuleActionKind.AddLabel => label is null ? "add a label you haven't chosen" : $"label it {label}",
        RuleActionKind.Forward => Addresses(Text).Count == 0
            ? "forward it to someone you haven't named" : $"forward it to {RuleText.List(Addresses(Text), "and")}",
        RuleActionKind.Reply => Text.Length == 0 ? "reply with words you haven't written" : $"reply “{Text}”",
        RuleActionKind.Mute => "don't notify you",
        _ => "always notify you",
    };
}
