namespace Obdevel.Platform;

/// <summary>What is wrong with a rule condition, in the words the rule editor shows.</summary>
internal static class RuleConditionEvaluator
{
    /// <summary>Why a pattern can't be read, or null when it can or the condition isn't a pattern.</summary>
    public static string? InvalidPatternMessage(RuleCondition condition) =>
        condition.Comparison == RuleComparison.MatchesPattern && condition.Value.Trim().Length > 0 && RuleText.Pattern(condition.Value) is null
            ? "This isn't a pattern that can be read." : null;

    /// <summary>What the condition still needs, or null when it's complete.</summary>
    public static string? IncompleteMessage(RuleCondition condition) => condition.IsComplete ? null : condition.Field.Kind() switch
    {
        RuleFieldKind.Category => "Choose the kind of email it's sorted as.",
        RuleFieldKind.Ai => "Describe the kind of email, in your own words.",
        _ => InvalidPatternMessage(condition) ?? $"Type what {condition.Field.Title()} should look for.",
    };
}
