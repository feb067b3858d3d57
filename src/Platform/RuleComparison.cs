namespace Obdevel.Platform;

/// <summary>
/// How a rule condition compares a field against its value.
/// </summary>
internal enum RuleComparison
{
    /// <summary>
    /// MatchesPattern compares against a pattern rather than plain text.
    /// </summary>
    Contains,
    DoesNotContain,
    Is,
    IsNot,
    BeginsWith,
    EndsWith,
    MatchesPattern,
}
