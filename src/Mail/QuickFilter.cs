namespace Obdevel.Mail;

/// <summary>
/// One of the combinable filters over the message list.
/// </summary>
internal enum QuickFilter
{
    /// <summary>
    /// These filters combine, so a message may have to pass several at once.
    /// </summary>
    Unread,
    Attachments,
    Starred,
}
