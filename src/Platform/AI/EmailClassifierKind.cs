namespace Obdevel.Platform.AI;

/// <summary>
/// Which engine decides what a message is.
/// </summary>
internal enum EmailClassifierKind
{
    /// <summary>
    /// Welrobex and Custom are the engines other than the configured AI model.
    /// </summary>
    Welrobex,
    /// <summary>The configured AI model.</summary>
    Ai,
    Custom,
}
