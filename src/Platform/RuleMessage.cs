using System.Text.Json.Serialization;

namespace Obdevel.Platform;

/// <summary>
/// Everything a rule can look at in one email: the parts of the message a condition
/// names, and what the AI made of the descriptions it was asked about.
/// </summary>
internal sealed class RuleMessage
{
    public Guid AccountId { get; init; }
    public MailAddress From { get; init; } = new("", "");
    public List<MailAddress> To { get; init; } = [];
    public List<MailAddress> Cc { get; init; } = [];
    public List<MailAddress> ReplyTo { get; init; } = [];
    public string Subject { get; init; } = "";
    public string Preview { get; init; } = "";
    /// The whole message text, when it was read; otherwise the preview stands in for it.
    public string? Body { get; init; }
    /// The names of the email's attachments. An empty name stands for one whose name
    /// isn't known, which still counts as an attachment.
    public List<string> AttachmentNames { get; init; } = [];
    public bool IsBulk { get; init; }
    public string CategoryRaw { get; init; } = "";

    /// What the AI made of each description this email has been asked about.
    public Dictionary<string, bool> Judgements { get; init; } = [];

    /// What a condition on a description that hasn't been judged comes out as.
    public bool UnjudgedMatches { get; init; }

    /// <summary>
    /// Missing Cc and Reply-To lists become empty ones, so conditions never see null lists.
    /// </summary>
    public static RuleMessage Of(MessageSummary record, string? body = null,
        Dictionary<string, bool>? judgements = null, bool unjudgedMatches = false) => new()
    {
        AccountId = record.AccountId,
        From = record.From,
        To = record.To,
        Cc = record.Cc ?? [],
        ReplyTo = record.ReplyTo ?? [],
        Subject = record.Subject,
        Preview = record.Snippet,
        Body = body,
        AttachmentNames = record.AttachmentNames is { Count: > 0 } names ? names
            : record.HasAttachments ? [""] : [],
        IsBulk = record.IsBulk,
        CategoryRaw = record.Category,
        Judgements = judgements ?? [],
        UnjudgedMatches = unjudgedMatches,
    };
}

/// <summary>
/// A record of what automatic rules did to a set of emails, kept so it can be shown
/// to the person and undone.
/// </summary>
internal sealed class RuleActivity
{
    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Local time when the record is made, with its offset kept.
    /// </summary>
    [JsonPropertyName("date")] public DateTimeOffset Date { get; set; } = DateTimeOffset.Now;

    /// The account the emails belong to.
    [JsonPropertyName("accountID")] public Guid AccountId { get; set; }

    /// The rules that acted.
    [JsonPropertyName("ruleIDs")] public List<Guid> RuleIds { get; set; } = [];

    /// The rules' names as they were when they acted.
    [JsonPropertyName("ruleNames")] public List<string> RuleNames { get; set; } = [];

    /// The emails acted on.
    [JsonPropertyName("emails")] public List<ActivityEmail> Emails { get; set; } = [];

    /// The folder the emails were moved to, if any.
    [JsonPropertyName("movedTo")] public string? MovedTo { get; set; }

    /// The name shown for that folder, and the folder the emails came from.
    [JsonPropertyName("movedToName")] public string? MovedToName { get; set; }
    /// <summary>
    /// Kept so a move can be undone back to where the emails came from.
    /// </summary>
    [JsonPropertyName("from")] public string? FromPath { get; set; }
    /// <summary>
    /// Copies, forwards, replies and muting aren't counted by CanUndo, so an activity of only those
    /// has nothing to undo.
    /// </summary>
    [JsonPropertyName("copiedTo")] public List<string> CopiedTo { get; set; } = [];
    [JsonPropertyName("markedRead")] public bool MarkedRead { get; set; }
    [JsonPropertyName("starred")] public bool Starred { get; set; }
    [JsonPropertyName("labelKeys")] public List<string> LabelKeys { get; set; } = [];
    [JsonPropertyName("labelNames")] public List<string> LabelNames { get; set; } = [];
    [JsonPropertyName("forwardedTo")] public List<string> ForwardedTo { get; set; } = [];
    /// <summary>
    /// Only whether a reply went out; the words aren't kept.
    /// </summary>
    [JsonPropertyName("replied")] public bool Replied { get; set; }

    /// Whether the emails were kept from notifying.
    [JsonPropertyName("muted")] public bool Muted { get; set; }

    /// Whether the rules were run by hand.
    [JsonPropertyName("wasManual")] public bool WasManual { get; set; }

    /// Whether the activity has already been undone.
    [JsonPropertyName("isUndone")] public bool IsUndone { get; set; }

    /// Whether there is something left to undo.
    [JsonIgnore] public bool CanUndo => !IsUndone && (MovedTo is not null || MarkedRead || Starred || LabelKeys.Count > 0);

    /// What the rules did, as one clause, e.g. "Moved to Campaigns and labelled Receipts".
    [JsonIgnore]
    public string Summary => RuleText.Capitalized(RuleText.List([
        .. MovedToName is null ? (string?[])[] : [$"moved to {MovedToName}"],
        .. CopiedTo.Count == 0 ? (string?[])[] : [$"copied to {RuleText.List(CopiedTo, "and")}"],
        .. MarkedRead ? (string?[])["marked read"] : [],
        .. Starred ? (string?[])["starred"] : [],
        .. LabelNames.Count == 0 ? (string?[])[] : [$"labelled {RuleText.List(LabelNames, "and")}"],
        .. ForwardedTo.Count == 0 ? (string?[])[] : [$"forwarded to {RuleText.List(ForwardedTo, "and")}"],
        .. Replied ? (string?[])["answered"] : [],
        .. Muted ? (string?[])["not announced"] : [],
    ], "and"));

    /// The text of the notice telling the person what the rules did.
    [JsonIgnore]
    public string Notice
    {
        get
        {
            // Each rule name is quoted before joining, e.g. “Bills” and “Shops”.
            var names = RuleText.List(RuleNames.Select(name => $"“{name}”").ToList(), "and");
            // A move is named in the notice; every other activity reads only as having acted, with
            // one email worded apart from many.
            return MovedToName is not null
                ? Emails.Count == 1
                    ? $"{names} moved an email to {MovedToName}"
                    : $"{names} moved {Emails.Count} emails to {MovedToName}"
                : Emails.Count == 1 ? $"{names} acted on an email" : $"{names} acted on {Emails.Count} emails";
        }
    }

    /// <summary>
    /// Subject and sender are copied in so the record still reads after the email is gone.
    /// </summary>
    internal sealed record ActivityEmail([property: JsonPropertyName("messageID")] string MessageId,
        [property: JsonPropertyName("subject")] string Subject, [property: JsonPropertyName("sender")] string Sender);
}
