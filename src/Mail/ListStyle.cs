namespace Obdevel.Mail;

/// <summary>
/// How messages are drawn in the list.
/// </summary>
internal enum ListStyle
{
    /// <summary>
    /// Spark matches the name of a MailLayoutStyle value, but the two enums are separate types.
    /// </summary>
    Card,
    Line,
    Spark
}
