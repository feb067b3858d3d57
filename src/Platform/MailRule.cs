using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Obdevel.Platform;

// One rule as it is stored in the rules file.
internal sealed class MailRule
{
    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("isEnabled")] public bool IsEnabled { get; set; } = true;
    [JsonPropertyName("conditions")] public List<RuleCondition> Conditions { get; set; } = [new()];
    [JsonPropertyName("actions")] public List<RuleAction> Actions { get; set; } = [new()];

    // At most one of these is meant to be set; the account wins when both are. With neither the rule applies to every
    // account.
    [JsonPropertyName("accountID")] public Guid? AccountId { get; set; }
    [JsonPropertyName("workspaceID")] public Guid? WorkspaceId { get; set; }

    [JsonPropertyName("match")] public RuleMatch Match { get; set; }
    [JsonPropertyName("stopsOtherRules")] public bool StopsOtherRules { get; set; }
    [JsonPropertyName("position")] public int Position { get; set; }

    // One account, or one workspace, or everywhere.
    public void SetScope(Guid? account, Guid? workspace) { AccountId = account; WorkspaceId = account != null ? null : workspace; }

    [JsonIgnore] public string Title => !string.IsNullOrWhiteSpace(Name) ? Name.Trim() : "Untitled Rule";

    [JsonIgnore] public List<RuleCondition> UsableConditions => Conditions.Where(c => c.IsComplete).ToList();
    [JsonIgnore] public List<RuleAction> UsableActions => Actions.Where(a => a.IsComplete).ToList();
    [JsonIgnore] public bool IsUsable => IsEnabled && UsableConditions.Count > 0 && UsableActions.Count > 0;

    // Whether any condition needs the message body, or a model judgement.
    [JsonIgnore] public bool NeedsBody => UsableConditions.Any(c => c.Field == RuleField.Body);
    [JsonIgnore] public bool UsesAI => UsableConditions.Any(c => c.Field == RuleField.Ai);

    public bool Looks(Guid account)
    {
        if (AccountId is { } a) return a == account;
        // A workspace that cannot be found matches no account.
        if (WorkspaceId is { } w) return Workspaces.Shared.Group(w)?.AccountIds.Contains(account) ?? false;
        return true;
    }

    // A rule with no complete condition never matches.
    public bool Matches(RuleMessage message)
    {
        if (!Looks(message.AccountId)) return false;
        var conditions = UsableConditions;
        // All() over an empty list would be true, so an AllOf rule with no complete condition
        // would match everything. This return prevents that.
        if (conditions.Count == 0) return false;
        return Match == RuleMatch.All ? conditions.All(c => c.Matches(message)) : conditions.Any(c => c.Matches(message));
    }

    // The AI descriptions still to be judged for a message, or none when the other conditions already decide the rule.
    public List<string> DescriptionsToJudge(RuleMessage message)
    {
        if (!Looks(message.AccountId)) return [];
        var conditions = UsableConditions;
        var cheap = conditions.Where(c => c.Field != RuleField.Ai).ToList();
        // A failing cheap condition already fails an AllOf rule, and a passing one already
        // satisfies an AnyOf rule. In both cases no model call is needed.
        if (Match == RuleMatch.All ? !cheap.All(c => c.Matches(message)) : cheap.Any(c => c.Matches(message))) return [];
        // Descriptions that already have a judgement on the message are skipped, so each is asked
        // about at most once.
        return conditions.Where(c => c.Field == RuleField.Ai && !message.Judgements.ContainsKey(c.JudgedDescription)).Select(c => c.JudgedDescription).ToList();
    }

    // The sentence under the name in the rules list.
    public string Sentence(string account, Func<RuleAction, string> folder, Func<RuleAction, string> label)
    {
        var conditions = UsableConditions.Select(c => c.Phrase).ToList();
        string arrived;
        // The "and" joining the account to the conditions is fixed, even when the conditions
        // themselves are joined with "or".
        if (conditions.Count == 0) arrived = account != null ? "When a new email arrives in " + account : "When a new email arrives";
        else
        {
            var joiner = Match == RuleMatch.All ? "and" : "or";
            var rest = RuleText.List(conditions, joiner);
            arrived = account != null ? "When a new email arrives in " + account + " and " + rest : "When a new email arrives and " + rest;
        }
        var actions = ActionPhrase(folder, label);
        return actions.Length > 0 ? arrived + ", " + actions + "." : arrived + ".";
    }

    public string ActionPhrase(Func<RuleAction, string> folder, Func<RuleAction, string> label) =>
        RuleText.List(Actions.Select(a => a.Phrase(folder(a), label(a))).ToList(), "and");

    // A deep copy made through JSON, so editing the copy leaves the original alone.
    public MailRule Copy() => System.Text.Json.JsonSerializer.Deserialize<MailRule>(
        System.Text.Json.JsonSerializer.Serialize(this, MailRules.Json), MailRules.Json)!;

    // Two rules are the same when they serialize the same.
    public bool SameAs(MailRule other) =>
        System.Text.Json.JsonSerializer.Serialize(this, MailRules.Json) == System.Text.Json.JsonSerializer.Serialize(other, MailRules.Json);
}
