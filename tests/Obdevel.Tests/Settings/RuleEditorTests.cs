/*
 * Drives MailRules.Shared the way the settings editor does and checks each change survives Reload,
 * which rereads the saved settings. Because the store is shared and persisted, every test deletes
 * the rules it added in a finally block so that later runs find the default names free.
 */
using Obdevel.Platform;
using Obdevel.Settings;
using Xunit;

namespace Obdevel.Tests.Settings;

/// <summary>
/// The rules page's model (MailRules) as its editor drives it: a new rule, the editor's copy saved back, a
/// duplicate, a drag to another place, a delete, each read back from the saved settings by Reload.
/// Every test removes the rules it adds, so the names it expects are free.
/// </summary>
public class RuleEditorTests
{
    /// <summary>
    /// One shared store for all tests; anything left in it would change the names and positions
    /// later tests expect.
    /// </summary>
    static MailRules Store => MailRules.Shared;

    static MailRule Rule(string name, string subject) => new()
    {
        Name = name,
        Conditions = [new RuleCondition { Field = RuleField.Subject, Comparison = RuleComparison.Contains, Value = subject }],
        Actions = [new RuleAction(RuleActionKind.MarkRead)],
    };

    static void Remove(params MailRule?[] rules)
    {
        // Null entries are skipped, so a finally block can pass duplicates that were never
        // created.
        foreach (var rule in rules) if (rule is not null) Store.Delete(rule.Id);
    }

    [Fact]
    public void NewRulesTakeTheFirstFreeNameAndGoLast()
    {
        // Without a rule, Add names the new one itself, taking the lowest unused "New Rule" name.
        var first = Store.Add();
        var second = Store.Add();
        try
        {
            Assert.Equal(("New Rule", "New Rule 2"), (first.Name, second.Name));
            Assert.Equal(second.Id, Store.All[^1].Id);
            Assert.True(second.Position > first.Position);
        }
        finally { Remove(first, second); }
    }

    [Fact]
    public void TheEditorsNameOnAndStopSwitchesAreSavedFromTheCopyItShows()
    {
        var rule = Store.Add(Rule("Invoices", "invoice"));
        try
        {
            // The editor is handed a copy of the stored rule (Rules()), and its fields call these.
            var shown = Store.Rule(rule.Id)!.Copy();
            // Reloads before reading, so assertions see what was saved, not the in-memory object.
            MailRule Saved() { Store.Reload(); return Store.Rule(rule.Id)!; }
            shown.Conditions[0].Value = "receipt";
            // Renaming saves the whole copy, so the condition edit made before it is stored too.
            SettingsPages.RenameRule(shown, "Receipts");
            Assert.Equal(("Receipts", "receipt"), (Saved().Name, Saved().Conditions[0].Value));
            SettingsPages.TurnRuleOn(shown, false);
            Assert.False(Saved().IsEnabled);
            SettingsPages.SetStopsOtherRules(shown, true);
            Assert.True(Saved().StopsOtherRules);
        }
        finally { Remove(rule); }
    }

    [Fact]
    public void AnAddedRuleEditedAndSavedKeepsTheEdit()
    {
        var rule = Store.Add(Rule("Invoices", "invoice"));
        try
        {
            rule.Name = "Receipts";
            // Changing the returned rule alone is not enough; Save writes it back before the
            // reload.
            Store.Save(rule);
            Store.Reload();
            Assert.Equal("Receipts", Store.Rule(rule.Id)!.Name);
        }
        finally { Remove(rule); }
    }

    [Fact]
    public void ADeletedRuleIsGoneAfterReload()
    {
        var rule = Store.Add(Rule("Old", "old"));
        Store.Delete(rule.Id);
        Store.Reload();
        Assert.Null(Store.Rule(rule.Id));
    }

    [Fact]
    public void ADuplicateIsACopyWithItsOwnIdsUnderACopyName()
    {
        var rule = Store.Add(Rule("Receipts", "receipt"));
        MailRule? copy = null, again = null;
        try
        {
            // Duplicates are named after the original with "Copy", then "Copy 2", and get new ids
            // for the rule, its conditions and its actions.
            copy = Store.Duplicate(rule.Id)!;
            again = Store.Duplicate(rule.Id)!;

            Assert.Equal(("Receipts Copy", "Receipts Copy 2"), (copy.Name, again.Name));
            Assert.NotEqual(rule.Id, copy.Id);
            Assert.NotEqual(rule.Conditions[0].Id, copy.Conditions[0].Id);
            Assert.NotEqual(rule.Actions[0].Id, copy.Actions[0].Id);
            Assert.Equal("receipt", copy.Conditions[0].Value);
            // An unknown id returns null instead of throwing.
            Assert.Null(Store.Duplicate(Guid.NewGuid()));
        }
        finally { Remove(rule, copy, again); }
    }

    [Fact]
    public void ADraggedRuleKeepsItsPlaceAndEveryPositionIsRenumbered()
    {
        var (a, b, c) = (Store.Add(Rule("A", "a")), Store.Add(Rule("B", "b")), Store.Add(Rule("C", "c")));
        try
        {
            var index = Store.All.ToList().FindIndex(r => r.Id == c.Id);
            // C moves two places up, ahead of A and B.
            Store.Move(index, index - 2);
            Store.Move(0, Store.All.Count); // out of range: nothing moves

            Store.Reload();
            var order = Store.All.Where(r => r.Id == a.Id || r.Id == b.Id || r.Id == c.Id).Select(r => r.Name);
            Assert.Equal(["C", "A", "B"], order);
            // After moves, positions run 0 to count - 1 with no gaps.
            Assert.Equal(Enumerable.Range(0, Store.All.Count), Store.All.Select(r => r.Position));
        }
        finally { Remove(a, b, c); }
    }
}
