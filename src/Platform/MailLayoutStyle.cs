namespace Obdevel.Platform;

/// <summary>
/// The window's pane arrangement.
/// </summary>
internal enum MailLayoutStyle
{
    /// <summary>
    /// The pane arrangements the window can use.
    /// </summary>
    Panels,
    Wide,
    Spark,
    Minimal
}
