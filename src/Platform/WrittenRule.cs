namespace Obdevel.Platform;

/// <summary>
/// A rule as a model wrote it, with what did not survive checking it and the labels it asked for that
/// do not exist yet.
/// </summary>
internal sealed class WrittenRule
{
    /// <summary>The rule, for what could be understood of it.</summary>
    public required MailRule Rule { get; init; }

    /// <summary>Things worth saying, for what did not survive the check.</summary>
    public List<string> Issues { get; } = [];

    /// <summary>Labels the model asked for that are new, by action, where they can be made when the rule is kept.</summary>
    public Dictionary<Guid, string> NewLabels { get; } = [];

    /// <summary>The rule with each new label filled in, created if it does not exist.</summary>
    public MailRule Keep()
    {
        foreach (var action in Rule.Actions)
        {
            if (!NewLabels.TryGetValue(action.Id, out var name))
                continue;

            // Names are matched without regard to case in the current culture, so a label named
            // "Work" is reused for "work" instead of being made twice.
            var existing = MailLabels.Shared.All
                .FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.CurrentCultureIgnoreCase));

            // When no label matches, a new one is made with a random color index within
            // LabelColors.All. Keep changes the actions of Rule in place.
            action.LabelKey = (existing
                ?? MailLabels.Shared.Create(name, Random.Shared.Next(LabelColors.All.Length))).Key;
        }

        return Rule;
    }
}
