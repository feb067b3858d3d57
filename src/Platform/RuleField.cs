namespace Obdevel.Platform;

/// <summary>
/// The part of a message a rule condition looks at.
/// </summary>
internal enum RuleField
{
    /// <summary>
    /// HasAttachments, Category and Ai take values of their own kinds, as RuleFieldKind shows.
    /// </summary>
    From,
    To,
    Cc,
    AnyRecipient,
    ReplyTo,
    Subject,
    Body,
    AttachmentName,
    HasAttachments,
    MailingList,
    Category,
    Ai,
}
