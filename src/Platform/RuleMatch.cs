namespace Obdevel.Platform;

/// <summary>
/// Whether a rule's conditions all have to match, or just one of them.
/// </summary>
internal enum RuleMatch
{
    /// <summary>
    /// All needs every condition to match; Any needs just one.
    /// </summary>
    All,
    Any,
}
