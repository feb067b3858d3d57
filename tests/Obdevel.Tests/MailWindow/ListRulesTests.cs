/*
 * Checks the rules behind the message list and the home screen that can run without a window.
 * Sources decide whether rows show recipients and whether the inbox has tabs, which depends on the
 * static InboxTabs settings. ShortDate words recent dates. TriageGroup.Of picks a group for a
 * summary from an ordered list that ends with Other.
 */
using Obdevel.Mail;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Xunit;

namespace Obdevel.Tests.MailWindow;

/// <summary>
/// The rules behind the message list and the minimal home that hold without a window: what a source shows
/// (ListSource), the list's dates, and the groups the home sorts conversations into (TriageGroup.Of over the
/// current groups and Other, as MinimalHome.Rebuild does).
/// </summary>
public class ListRulesTests
{
    /// <summary>
    /// Only the kind and role vary; the id, title and empty list are fixed.
    /// </summary>
    static ListSource Source(ListKind kind, MailboxRole? role) => new("id", "Title", [], kind, role);

    [Fact]
    public void DraftsAndOutboxShowRecipientsOtherFoldersSenders()
    {
        Assert.True(Source(ListKind.Mailbox, MailboxRole.Drafts).ShowsRecipients);
        Assert.True(Source(ListKind.Mailbox, MailboxRole.Outbox).ShowsRecipients);
        Assert.False(Source(ListKind.Mailbox, MailboxRole.Inbox).ShowsRecipients);
        Assert.False(Source(ListKind.Important, null).ShowsRecipients);
    }

    [Fact]
    public void OnlyTheInboxHasTabsAndOnlyWhileTheyAreOnAndSplitSomething()
    {
        var inbox = Source(ListKind.Mailbox, MailboxRole.Inbox);
        // InboxTabs is static and shared by the whole run, so finally turns tabs back on even if
        // an assertion fails.
        try
        {
            InboxTabs.IsEnabled = true;
            Assert.True(inbox.HasTabs);
            Assert.False(Source(ListKind.Mailbox, MailboxRole.Archive).HasTabs);
            // A Label source with the Inbox role still has no tabs, so the kind matters as well as
            // the role.
            Assert.False(Source(ListKind.Label, MailboxRole.Inbox).HasTabs);

            // With every built-in tab but Primary hidden, All and Primary are left: nothing to split.
            foreach (var tab in new[] { InboxTab.Updates, InboxTab.Promotions, InboxTab.Social }) InboxTabs.SetShown(false, tab);
            Assert.False(inbox.HasTabs);
            foreach (var tab in new[] { InboxTab.Updates, InboxTab.Promotions, InboxTab.Social }) InboxTabs.SetShown(true, tab);

            InboxTabs.IsEnabled = false;
            Assert.False(inbox.HasTabs);
        }
        finally { InboxTabs.IsEnabled = true; }
    }

    [Fact]
    public void TheListDatesYesterdayByNameAndThisWeekByWeekday()
    {
        // 9:00 yesterday has to give "Yesterday" and not a weekday name.
        Assert.Equal("Yesterday", MessageList.ShortDate(DateTime.Today.AddDays(-1).AddHours(9)));
        var threeDaysAgo = DateTime.Today.AddDays(-3).AddHours(9);
        // Three days back is compared with the full weekday name in the current culture, so the
        // test holds in any locale.
        Assert.Equal(threeDaysAgo.ToString("dddd"), MessageList.ShortDate(threeDaysAgo));
    }

    /// <summary>
    /// Every field is fixed except the sender and the category string, which are all that
    /// TriageGroup.Of is given to vary here; the thread and Message-ID values are made unique.
    /// </summary>
    static MessageSummary Mail(string from, string category) => new(Guid.NewGuid(), "INBOX", 1, DateTimeOffset.Now,
        new("", from), [new("", "me@example.com")], "Hello", "", false, false, false, false, category, "t-" + Guid.NewGuid(), $"<{Guid.NewGuid():N}@example.com>");

    [Fact]
    public void TheHomeGroupsByCategoryThenByWhetherAPersonWrote()
    {
        // Other is appended last, as the fallback group.
        var order = TriageGroup.Current.Append(TriageGroup.Other).ToList();
        // A category decides the group when there is one; with an empty category, a person's
        // address goes to People and a no-reply address to Services.
        Assert.Equal(TriageGroup.Money.Id, TriageGroup.Of(Mail("shop@store.example", "receipts"), order).Id);
        Assert.Equal(TriageGroup.Reading.Id, TriageGroup.Of(Mail("editor@letters.example", "newsletters"), order).Id);
        Assert.Equal(TriageGroup.People.Id, TriageGroup.Of(Mail("ana@example.com", ""), order).Id);
        Assert.Equal(TriageGroup.Services.Id, TriageGroup.Of(Mail("no-reply@service.example", ""), order).Id);
    }

    [Fact]
    public void MailWhoseGroupWasRemovedLandsInOther()
    {
        var withoutPeople = TriageGroup.Current.Where(g => g.Id != TriageGroup.People.Id).Append(TriageGroup.Other).ToList();
        // With People taken out of the list, mail from a person falls through to the very same
        // Other instance.
        Assert.Same(TriageGroup.Other, TriageGroup.Of(Mail("ana@example.com", ""), withoutPeople));
    }
}
