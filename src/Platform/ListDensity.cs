namespace Obdevel.Platform;

/// <summary>
/// How tall the message list's rows are.
/// </summary>
internal enum ListDensity
{
    /// <summary>
    /// The row heights run from Compact, the shortest, to Roomy, the tallest.
    /// </summary>
    Compact,
    Standard,
    Roomy
}
