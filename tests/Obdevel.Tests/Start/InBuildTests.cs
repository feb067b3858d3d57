using System.Security.Cryptography;
using Obdevel.Platform;
using Obdevel.Platform.Backups;
using Obdevel.Platform.Calendar;
using Xunit;

namespace Obdevel.Tests.Start;

public class InBuildTests
{
    [Fact]
    public void RuleConditionMatchesTextIgnoringCaseAndAccents()
    {
        var condition = new RuleCondition { Field = RuleField.Subject, Comparison = RuleComparison.Contains, Value = "cafe" };
        Assert.True(condition.Matches(new RuleMessage { Subject = "Lunch at the CAFÉ" }));
        Assert.False(condition.Matches(new RuleMessage { Subject = "Lunch at home" }));
    }

    [Fact]
    public void NegativeRuleConditionHoldsWhenNoTextContainsTheValue()
    {
        var condition = new RuleCondition { Field = RuleField.AttachmentName, Comparison = RuleComparison.DoesNotContain, Value = "pdf" };
        Assert.True(condition.Matches(new RuleMessage()));
        Assert.False(condition.Matches(new RuleMessage { AttachmentNames = ["a.txt", "invoice.PDF"] }));
    }

    [Fact]
    public void CalendarInviteIsReadWithItsDetails()
    {
        const string ics = "BEGIN:VCALENDAR\r\nMETHOD:REQUEST\r\nBEGIN:VEVENT\r\nUID:abc@example.com\r\n" +
            "DTSTART:20260105T100000Z\r\nDURATION:PT1H30M\r\nSUMMARY:Plan\\, review\r\n" +
            "ORGANIZER;CN=Ann:mailto:ann@example.com\r\nATTENDEE;PARTSTAT=ACCEPTED:mailto:bob@example.com\r\n" +
            "LOCATION:https://zoom.us/j/123\r\nBEGIN:VALARM\r\nSUMMARY:not the title\r\nEND:VALARM\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        var invite = Assert.Single(ICalendar.Events(ics));
        Assert.Equal("abc@example.com", invite.Uid);
        Assert.Equal("Plan, review", invite.Title);
        Assert.Equal("REQUEST", invite.Method);
        Assert.Equal(new DateTimeOffset(2026, 1, 5, 11, 30, 0, TimeSpan.Zero), invite.End);
        Assert.Equal("ann@example.com", invite.OrganizerEmail);
        Assert.Equal("ACCEPTED", Assert.Single(invite.Attendees).Status);
        Assert.Equal("https://zoom.us/j/123", invite.MeetingUrl);
    }

    [Fact]
    public void BackupSealOpensOnlyWithItsKey()
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = Crypto.DerivedKey("correct horse", salt, 1000);
        var box = Crypto.Seal("hello"u8.ToArray(), key);
        Assert.Equal(5 + 28, box.Length);
        Assert.Equal("hello"u8.ToArray(), Crypto.Open(box, key));
        Assert.ThrowsAny<CryptographicException>(() => Crypto.Open(box, Crypto.DerivedKey("wrong", salt, 1000)));
    }
}
