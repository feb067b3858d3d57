namespace Obdevel.Mail;

/// <summary>
/// A tab above the message list that splits mail by category.
/// </summary>
internal enum InboxTab
{
    /// <summary>
    /// Primary is the first tab; the others split out categorised mail.
    /// </summary>
    Primary,
    Updates,
    Promotions,
    Social,
}
