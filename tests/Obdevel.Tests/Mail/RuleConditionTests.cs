/*
 * Checks RuleCondition.Matches on RuleMessage text fields: Contains ignores case and accents, so
 * "cafe" finds "CAFÉ", and DoesNotContain holds only when no text in the field contains the value.
 */
using Obdevel.Platform;
using Xunit;

namespace Obdevel.Tests.Mail;

public class RuleConditionTests
{
    [Fact]
    public void TextMatchesIgnoringCaseAndAccents()
    {
        var condition = new RuleCondition { Field = RuleField.Subject, Comparison = RuleComparison.Contains, Value = "cafe" };
        Assert.True(condition.Matches(new RuleMessage { Subject = "Lunch at the CAFÉ" }));
        Assert.False(condition.Matches(new RuleMessage { Subject = "Lunch at home" }));
    }

    [Fact]
    public void NegativeConditionHoldsWhenNoTextContainsTheValue()
    {
        var condition = new RuleCondition { Field = RuleField.AttachmentName, Comparison = RuleComparison.DoesNotContain, Value = "pdf" };
        // A message with no attachment names has no text that could contain "pdf", so the negative
        // condition holds.
        Assert.True(condition.Matches(new RuleMessage()));
        // "invoice.PDF" contains the value when case is ignored, so the condition fails.
        Assert.False(condition.Matches(new RuleMessage { AttachmentNames = ["a.txt", "invoice.PDF"] }));
    }
}
