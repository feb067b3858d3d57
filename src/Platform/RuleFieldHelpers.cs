namespace Obdevel.Platform;

/// <summary>
/// How a field and a comparison read on the rule, and which comparisons a field offers.
/// </summary>
internal static class RuleFields
{
    /// The field's noun on the rule.
    public static string Title(this RuleField field) => field switch
    {
        RuleField.From => "From",
        RuleField.To => "To",
        RuleField.Cc => "Cc",
        RuleField.AnyRecipient => "Any Recipient",
        RuleField.ReplyTo => "Reply-To",
        RuleField.Subject => "Subject",
        RuleField.Body => "Message Text",
        RuleField.AttachmentName => "Attachment Name",
        RuleField.HasAttachments => "Attachments",
        RuleField.MailingList => "Mailing List",
        RuleField.Category => "Category",
        _ => "AI Decides",
    };

    /// Those the form keeps folded away.
    public static bool IsAdvanced(this RuleField field) => field
        is RuleField.Cc or RuleField.ReplyTo or RuleField.AttachmentName;

    /// The kind of thing the field holds.
    public static RuleFieldKind Kind(this RuleField field) => field switch
    {
        RuleField.HasAttachments or RuleField.MailingList => RuleFieldKind.YesNo,
        RuleField.Category => RuleFieldKind.Category,
        RuleField.Ai => RuleFieldKind.Ai,
        _ => RuleFieldKind.Text,
    };

    /// The comparisons the field offers: only "is" and "isn't" for fields that don't hold text.
    public static RuleComparison[] Comparisons(this RuleField field) => field.Kind() != RuleFieldKind.Text
        ? [RuleComparison.Is, RuleComparison.IsNot]
        : [RuleComparison.Contains, RuleComparison.DoesNotContain, RuleComparison.Is, RuleComparison.IsNot,
           RuleComparison.BeginsWith, RuleComparison.EndsWith, RuleComparison.MatchesPattern];

    /// What the box in which a word goes asks for.
    public static string Prompt(this RuleField field) => field switch
    {
        RuleField.From or RuleField.To or RuleField.Cc or RuleField.AnyRecipient or RuleField.ReplyTo
            => "Name or address",
        RuleField.Subject => "Words in the subject",
        RuleField.Body => "Words in the email",
        RuleField.AttachmentName => "File name, like .pdf",
        RuleField.Ai => "The kind of email, like cold sales pitches from people I don't know",
        _ => "",
    };

    /// The comparison's noun on the rule.
    public static string Title(this RuleComparison comparison, RuleField field) => (comparison, field.Kind()) switch
    {
        (RuleComparison.Is, RuleFieldKind.YesNo) => field == RuleField.HasAttachments ? "has some" : "is one",
        (RuleComparison.IsNot, RuleFieldKind.YesNo) => field == RuleField.HasAttachments ? "has none" : "isn't one",
        (RuleComparison.Is, RuleFieldKind.Ai) => "it's",
        (RuleComparison.IsNot, RuleFieldKind.Ai) => "it isn't",
        (RuleComparison.Contains, _) => "contains",
        (RuleComparison.DoesNotContain, _) => "doesn't contain",
        (RuleComparison.Is, _) => "is",
        (RuleComparison.IsNot, _) => "isn't",
        (RuleComparison.BeginsWith, _) => "begins with",
        (RuleComparison.EndsWith, _) => "ends with",
        _ => "matches pattern",
    };

    /// Those held back behind Advanced.
    public static bool IsAdvanced(this RuleComparison comparison) => comparison == RuleComparison.MatchesPattern;

    /// The comparisons that come out true when the message doesn't match.
    public static bool IsNegative(this RuleComparison comparison)
        => comparison is RuleComparison.DoesNotContain or RuleComparison.IsNot;
}

/// <summary>
/// The picker shows the actions in these groups, in this order; an action left out of every group
/// can't be chosen there.
/// </summary>
internal static class RuleActionKinds
{
    /// Where the actions sit in the picker.
    public static readonly RuleActionKind[][] Groups =
    [
        [RuleActionKind.MoveTo, RuleActionKind.CopyTo, RuleActionKind.Archive,
         RuleActionKind.Trash, RuleActionKind.Junk],
        [RuleActionKind.MarkRead, RuleActionKind.Star, RuleActionKind.AddLabel],
        [RuleActionKind.Forward, RuleActionKind.Reply],
        [RuleActionKind.Mute, RuleActionKind.AlwaysNotify],
    ];

    /// The action's noun on the rule.
    public static string Title(this RuleActionKind kind) => kind switch
    {
        RuleActionKind.MoveTo => "Move to Folder",
        RuleActionKind.CopyTo => "Copy to Folder",
        RuleActionKind.Archive => "Archive",
        RuleActionKind.Trash => "Move to Trash",
        RuleActionKind.Junk => "Move to Spam",
        RuleActionKind.MarkRead => "Mark as Read",
        RuleActionKind.Star => "Star",
        RuleActionKind.AddLabel => "Add Label",
        RuleActionKind.Forward => "Forward To",
        RuleActionKind.Reply => "Reply With",
        RuleActionKind.Mute => "Don't Notify",
        _ => "Always Notify",
    };

    /// The actions that take the email out of the folder where it landed.
    public static bool MovesMessage(this RuleActionKind kind) => kind
        is RuleActionKind.MoveTo or RuleActionKind.Archive or RuleActionKind.Trash or RuleActionKind.Junk;

    /// The actions that send an email.
    public static bool SendsMail(this RuleActionKind kind)
        => kind is RuleActionKind.Forward or RuleActionKind.Reply;
}
