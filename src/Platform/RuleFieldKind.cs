namespace Obdevel.Platform;

/// <summary>
/// What kind of value a rule field takes.
/// </summary>
internal enum RuleFieldKind
{
    /// <summary>
    /// YesNo is a boolean value rather than free text.
    /// </summary>
    Text,
    YesNo,
    Category,
    Ai,
}
