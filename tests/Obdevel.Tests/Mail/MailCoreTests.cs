/*
 * Exercises the server-free mail code by feeding it literal messages, calendar text and folder
 * names and checking what comes back. MIME parsing and building are checked as a round trip: the
 * message MimeBuilder writes must read back the same through MimeMessage.Parse. Rule,
 * mailbox-role, folder-name and invite checks are pure calls on static data. The MailboxStore and
 * Workspaces tests share process-wide singletons, so they use fresh Guids, filter events by their
 * own id and remove what they added before returning.
 */
using System.Text;
using Obdevel.Platform;
using Xunit;

namespace Obdevel.Tests.Mail;

/// <summary>The mail core that needs no server: MIME, rules, mailbox roles and names, invites and their repeats.</summary>
public class MailCoreTests
{

    /// <summary>
    /// A nested multipart message: multipart/mixed holds a multipart/alternative (quoted-printable
    /// plain text plus HTML), a PDF attachment and an inline PNG with a Content-ID. The headers use
    /// encoded words in both B and Q form, and the Subject mixes utf-8 and ISO-8859-1 words with
    /// bare text between them. The plain part ends a line with "=" to test soft line breaks.
    /// </summary>
    const string Received =
        "From: =?UTF-8?B?Sm9zw6kgR2FyY8OtYQ==?= <jose@example.org>\r\n" +
        "To: Ann <ann@example.org>, bob@example.org\r\n" +
        "Subject: =?utf-8?Q?Caf=C3=A9_menu?= for =?ISO-8859-1?Q?d=E9jeuner?=\r\n" +
        "List-Unsubscribe: <mailto:leave@example.org>, <https://example.org/leave>\r\n" +
        "MIME-Version: 1.0\r\n" +
        "Content-Type: multipart/mixed; boundary=\"outer\"\r\n\r\n" +
        "--outer\r\n" +
        "Content-Type: multipart/alternative; boundary=\"inner\"\r\n\r\n" +
        "--inner\r\n" +
        "Content-Type: text/plain; charset=utf-8\r\n" +
        "Content-Transfer-Encoding: quoted-printable\r\n\r\n" +
        "Soupe du jour: caf=C3=A9 cr=C3=A8me=\r\n and bread.\r\n" +
        "--inner\r\n" +
        "Content-Type: text/html; charset=utf-8\r\n\r\n" +
        "<p>Soupe du jour</p>\r\n" +
        "--inner--\r\n" +
        "--outer\r\n" +
        "Content-Type: application/pdf; name=\"menu.pdf\"\r\n" +
        "Content-Disposition: attachment; filename=\"menu.pdf\"\r\n" +
        "Content-Transfer-Encoding: base64\r\n\r\n" +
        "JVBERi0xLjQK\r\n" +
        "--outer\r\n" +
        "Content-Type: image/png\r\n" +
        "Content-Disposition: inline; filename=\"logo.png\"\r\n" +
        "Content-ID: <logo@example.org>\r\n" +
        "Content-Transfer-Encoding: base64\r\n\r\n" +
        "iVBORw0KGgo=\r\n" +
        "--outer--\r\n";

    [Fact]
    public void ReceivedMessageIsParsedWithItsPartsAndEncodedWords()
    {
        // The raw message is pure 7-bit, so ASCII bytes are exactly what a server would deliver.
        var message = MimeMessage.Parse(Encoding.ASCII.GetBytes(Received));

        // Each encoded word is decoded in its own charset and joined with the unencoded " for "
        // between them.
        Assert.Equal("Café menu for déjeuner", message.Header("Subject"));
        // StartsWith, because the header value also carries the address after the decoded display
        // name.
        Assert.StartsWith("José García", message.Header("From"));
        // The list mixes a named address and a bare one; both must come out as plain addresses in
        // order.
        Assert.Equal(["ann@example.org", "bob@example.org"], message.To.Select(a => a.Email));
        // The trailing "=" plus CRLF is a soft break, so "crème" joins " and bread." with no line
        // break between.
        Assert.Contains("café crème and bread.", message.Plain);
        Assert.Contains("<p>Soupe du jour</p>", message.Html);
        // The https link is chosen even though the mailto link comes first in the header.
        Assert.Equal("https://example.org/leave", message.Unsubscribe);

        // The inline image counts as an attachment too, so each file is found by its name rather
        // than by position.
        var pdf = Assert.Single(message.Attachments, a => a.Filename == "menu.pdf");
        Assert.Equal("%PDF-1.4\n", Encoding.ASCII.GetString(pdf.Data));
        Assert.False(pdf.IsInline);
        var logo = Assert.Single(message.Attachments, a => a.Filename == "logo.png");
        Assert.True(logo.IsInline);
        // The Content-ID may keep its angle brackets; trimming lets the test accept either form.
        Assert.Equal("logo@example.org", logo.ContentId?.Trim('<', '>'));
    }

    [Fact]
    public void UnsubscribeSkipsALinkOfAnotherScheme()
    {
        var message = MimeMessage.Parse(Encoding.ASCII.GetBytes(
            "List-Unsubscribe: <httpx://example.org/leave>, <mailto:leave@example.org>\r\n\r\nHi\r\n"));
        // An unknown scheme like httpx is passed over, so here the mailto link is the only usable
        // one.
        Assert.Equal("mailto:leave@example.org", message.Unsubscribe);
    }

    [Fact]
    public void BuiltMessageParsesBackToWhatWasWritten()
    {
        // The fields cover non-ASCII in the display name, a subject with a character outside
        // Latin-1, an empty display name, and a body line starting with a dot.
        var outgoing = new OutgoingMessage(new MailAddress("Zoë Test", "zoe@example.org"))
        {
            To = [new MailAddress("", "ann@example.org")],
            Subject = "Über the plan ✓",
            PlainText = "Line one\r\n.starts with a dot\r\nÀ bientôt",
            Attachments = [new OutgoingAttachment("notes.txt", "text/plain", Encoding.UTF8.GetBytes("hello file"))],
        };

        // Build and Parse must agree: whatever encoding Build picks for headers, body and
        // attachment has to decode back to the same text.
        var parsed = MimeMessage.Parse(MimeBuilder.Build(outgoing));

        Assert.Equal("Über the plan ✓", parsed.Header("Subject"));
        Assert.Contains("À bientôt", parsed.Plain);
        // The Message-ID is on the outgoing object by the time Build has run and must be written
        // into the header unchanged.
        Assert.Equal(outgoing.MessageId, parsed.Header("Message-ID"));
        Assert.Equal("hello file", Encoding.UTF8.GetString(Assert.Single(parsed.Attachments).Data));
    }

    /// <summary>
    /// Every rule made here only marks mail read, so the tests vary nothing but the match mode and
    /// conditions.
    /// </summary>
    static MailRule Rule(RuleMatch match, params RuleCondition[] conditions) => new()
    {
        Match = match,
        Conditions = [.. conditions],
        Actions = [new RuleAction { Kind = RuleActionKind.MarkRead }],
    };

    /// <summary>
    /// IsBulk is what the MailingList condition tests below look at.
    /// </summary>
    static readonly RuleMessage Newsletter = new()
    {
        From = new MailAddress("Weekly News", "news@letters.example"),
        Subject = "This week: 10 stories",
        IsBulk = true,
    };

    [Fact]
    public void RuleNeedsEveryConditionUnderAllAndOneUnderAny()
    {
        var fromLetters = new RuleCondition { Field = RuleField.From, Comparison = RuleComparison.EndsWith, Value = "letters.example" };
        var aboutInvoices = new RuleCondition { Field = RuleField.Subject, Comparison = RuleComparison.Contains, Value = "invoice" };

        // The subject has no "invoice", so All fails on that condition while Any passes on the
        // sender ending in letters.example.
        Assert.False(Rule(RuleMatch.All, fromLetters, aboutInvoices).Matches(Newsletter));
        Assert.True(Rule(RuleMatch.Any, fromLetters, aboutInvoices).Matches(Newsletter));
        // A MailingList "Is" condition needs no Value; it holds because the message is bulk.
        Assert.True(Rule(RuleMatch.All, fromLetters, new RuleCondition { Field = RuleField.MailingList, Comparison = RuleComparison.Is }).Matches(Newsletter));
    }

    [Fact]
    public void RuleWithoutACompleteConditionMatchesNothing()
    {
        // A value of only spaces makes the condition incomplete, and a rule with no complete
        // condition never matches, even under All.
        var blank = new RuleCondition { Field = RuleField.Subject, Comparison = RuleComparison.Contains, Value = "  " };
        Assert.False(Rule(RuleMatch.All, blank).Matches(Newsletter));
    }

    [Fact]
    public void RuleScopedToAnotherAccountOrAMissingWorkspaceIsSkipped()
    {
        var any = new RuleCondition { Field = RuleField.Subject, Comparison = RuleComparison.Contains, Value = "week" };
        var rule = Rule(RuleMatch.All, any);

        // A scope set in either slot to a random Guid keeps the rule from matching here; clearing
        // both brings the match back.
        rule.SetScope(Guid.NewGuid(), null);
        Assert.False(rule.Matches(Newsletter));
        rule.SetScope(null, Guid.NewGuid());
        Assert.False(rule.Matches(Newsletter));
        rule.SetScope(null, null);
        Assert.True(rule.Matches(Newsletter));
    }

    [Fact]
    public void MailboxRolesComeFromSpecialUseThenFromUsualNames()
    {
        // Special-use flags are checked first and case-insensitively ("\sent" matches), so
        // localised names still get their role; without a flag the usual names decide, including
        // "Deleted Items" under an "INBOX." prefix.
        Assert.Equal(MailboxRole.Inbox, MailboxRoles.Of("INBOX", []));
        Assert.Equal(MailboxRole.Sent, MailboxRoles.Of("Gesendet", [@"\sent"]));
        Assert.Equal(MailboxRole.Junk, MailboxRoles.Of("[Gmail]/Spam", [@"\Junk"]));
        Assert.Equal(MailboxRole.Trash, MailboxRoles.Of("INBOX.Deleted Items", []));
        // \HasNoChildren carries no role, so an unknown name stays Other.
        Assert.Equal(MailboxRole.Other, MailboxRoles.Of("Clients/Acme", [@"\HasNoChildren"]));
        Assert.True(MailboxRoles.SortOrder(MailboxRole.Inbox) < MailboxRoles.SortOrder(MailboxRole.Trash));
        // A null role sorts after Other, so folders without a role come last.
        Assert.True(MailboxRoles.SortOrder(MailboxRole.Other) < MailboxRoles.SortOrder(null));
    }

    [Fact]
    public void FolderNamesRoundTripThroughModifiedUtf7()
    {
        // In IMAP's modified UTF-7 a literal "&" becomes "&-", and each run of non-ASCII
        // characters is written as base64 between "&" and "-".
        var encoded = MailFolders.EncodeUtf7("Reçus & Factures ☺");
        Assert.Equal("Re&AOc-us &- Factures &Jjo-", encoded);
        Assert.Equal("Reçus & Factures ☺", ModifiedUtf7.Decode(encoded));
        // Components splits on the given delimiter first and then decodes each piece.
        Assert.Equal(["Projects", "Reçus"], MailFolders.Components("Projects/Re&AOc-us", "/"));
    }

    [Fact]
    public void WeeklyInviteRepeatsOnItsDaysAndSkipsItsExceptions()
    {
        // The offset is the local one at that time, so DTSTART in UTC converts back to 09:00 local
        // even across a daylight-saving change. The expected days show the start is a Monday.
        var start = new DateTimeOffset(2026, 3, 2, 9, 0, 0, TimeZoneInfo.Local.GetUtcOffset(new DateTime(2026, 3, 2, 9, 0, 0)));
        // Formats the instant in iCalendar's UTC basic form with a Z suffix, despite the helper's
        // name.
        string Local(DateTimeOffset d) => d.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'");
        // UNTIL falls on day 15, a Tuesday, so the Wednesday on day 16 is cut off; EXDATE removes
        // day 2, the first Wednesday.
        var ics = "BEGIN:VCALENDAR\r\nMETHOD:REQUEST\r\nBEGIN:VEVENT\r\nUID:standup@example.org\r\n" +
                  "SUMMARY:Stand-up\r\nDTSTART:" + Local(start) + "\r\nDTEND:" + Local(start.AddMinutes(15)) + "\r\n" +
                  "RRULE:FREQ=WEEKLY;BYDAY=MO,WE;UNTIL=" + Local(start.AddDays(15)) + "\r\n" +
                  "EXDATE:" + Local(start.AddDays(2)) + "\r\n" +
                  "LOCATION:https://meet.google.com/abc-defg-hij\r\n" +
                  "ATTENDEE;PARTSTAT=ACCEPTED:mailto:me@example.org\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";

        // The address passed in picks out the ATTENDEE line whose PARTSTAT becomes MyStatus.
        var invite = Invites.Parse(ics, "me@example.org");
        Assert.Equal("Stand-up", invite.Title);
        Assert.Equal("https://meet.google.com/abc-defg-hij", invite.MeetingUrl);
        Assert.Equal("ACCEPTED", invite.MyStatus);

        // The window starts a day before DTSTART, so an occurrence on the start day itself must be
        // included; offsets are whole days from the start.
        var days = Invites.Between([invite], start.AddDays(-1), start.AddDays(30)).Select(o => (o.Start - start).Days).ToList();
        // Mondays and Wednesdays for two weeks and a bit, without the first Wednesday, and nothing past UNTIL.
        Assert.Equal([0, 7, 9, 14], days);
    }

    [Fact]
    public void FortnightlyInviteFromAMidweekStartKeepsToCalendarWeeks()
    {
        // The start falls on a Wednesday. With INTERVAL=2 the Monday of the start week (before
        // DTSTART) is not produced, the next week is skipped, and the Monday and Wednesday two
        // weeks on give days 12 and 14.
        var start = new DateTimeOffset(2026, 6, 3, 9, 0, 0, TimeZoneInfo.Local.GetUtcOffset(new DateTime(2026, 6, 3, 9, 0, 0)));
        var ics = "BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:review@example.org\r\nSUMMARY:Review\r\nDTSTART:" +
                  start.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'") + "\r\nRRULE:FREQ=WEEKLY;INTERVAL=2;BYDAY=MO,WE\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        var days = Invites.Between([Invites.Parse(ics, "me@example.org")], start.AddDays(-1), start.AddDays(15)).Select(o => (o.Start - start).Days).ToList();
        // The Wednesday it starts, then Monday and Wednesday two weeks on; nothing in the week between.
        Assert.Equal([0, 12, 14], days);
    }

    [Fact]
    public void CancelledInviteLeavesTheCalendar()
    {
        // METHOD:CANCEL marks the invite cancelled, so Between yields nothing even though its
        // start lies inside the window.
        var ics = "BEGIN:VCALENDAR\r\nMETHOD:CANCEL\r\nBEGIN:VEVENT\r\nUID:x@example.org\r\nSUMMARY:Review\r\n" +
                  "DTSTART:20260302T100000Z\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        var invite = Invites.Parse(ics, "me@example.org");
        Assert.True(invite.IsCancelled);
        Assert.Empty(Invites.Between([invite], new(2026, 3, 1, 0, 0, 0, TimeSpan.Zero), new(2026, 3, 5, 0, 0, 0, TimeSpan.Zero)));
    }

    [Fact]
    public void ServerReasonDropsProviderCodes()
    {
        // The bracketed tag, the enhanced status code and the parenthetical are dropped, and the
        // remaining text ends with a period.
        Assert.Equal("Bad credentials.", MailServerProbe.ServerReason("[AUTH] 5.7.8 Bad credentials (Failure)"));
        Assert.Null(MailServerProbe.ServerReason("[AUTH] ok"));
    }

    [Fact]
    public void MailboxCountsFollowTheCustomerAndNeverGoBelowZero()
    {
        var id = Guid.NewGuid();
        // Each saved mailbox ends with unread then total counts: INBOX starts at 2 unread of 5,
        // Archive at 0 of 1.
        MailboxStore.SeedSaved(id, [new("INBOX", "Inbox", "/", MailboxRole.Inbox, true, 2, 5), new("Archive", "Archive", "/", MailboxRole.Archive, true, 0, 1)]);
        var heard = new List<Guid>();
        // Shared is process-wide, so the handler records every account and the check below keeps
        // only this one.
        MailboxStore.Shared.Changed += (_, account) => heard.Add(account);

        // Unread 2 - 3 clamps to 0 instead of going negative, and total 5 - 1 gives 4; Archive's
        // total goes from 1 to 2.
        MailboxStore.Shared.AdjustUnread(id, "INBOX", -3, -1);
        MailboxStore.Shared.AdjustUnread(id, "Archive", 1, 1);

        var inbox = MailboxStore.Shared.Mailboxes(id).Single(m => m.Role == MailboxRole.Inbox);
        Assert.Equal((id, 0, 4), (inbox.AccountId, inbox.Unread, inbox.Total));
        Assert.Equal(2, MailboxStore.Shared.Mailboxes(id).Single(m => m.Path == "Archive").Total);
        // Each AdjustUnread raised Changed once for this account.
        Assert.Equal([id, id], heard.Where(a => a == id));

        // Forget drops the seeded mailboxes so the shared store holds nothing from this test
        // afterwards.
        MailboxStore.Shared.Forget(id);
        Assert.Empty(MailboxStore.Shared.Mailboxes(id));
    }

    [Fact]
    public async Task RefreshWithoutASavedPasswordFailsInTheStatus()
    {
        // A fresh id has no stored password, so Refresh cannot log in.
        var account = new MailAccount(Guid.NewGuid(), "nobody@localhost", MailProvider.Other, "nobody@localhost", new("localhost", 993), new("localhost", 587));

        // The failure is reported through Status, not thrown, and LastChecked stays unset because
        // no check completed.
        await MailboxStore.Shared.Refresh(account);

        var failed = Assert.IsType<MailboxStore.SyncStatus.Failed>(MailboxStore.Shared.Status(account.Id));
        Assert.Contains("can't find this account's password", failed.Message);
        Assert.Null(MailboxStore.Shared.LastChecked(account.Id));
    }

    [Fact]
    public void AccountIsInOneWorkspaceAndFocusQuietsTheOthers()
    {
        Guid work = Guid.NewGuid(), home = Guid.NewGuid(), other = Guid.NewGuid();
        var store = Workspaces.Shared;
        // Passing null creates a workspace and returns its id. Adding home to the second workspace
        // takes it out of the first, since an account belongs to only one.
        var first = store.SetWorkspace(null, "Work", [work, home])!.Value;
        var second = store.SetWorkspace(null, "Home", [home])!.Value;

        Assert.Equal([work], store.Group(first)!.AccountIds);
        Assert.Equal(second, store.GroupOf(home)!.Id);
        // A workspace with no accounts is not created, and null is returned.
        Assert.Null(store.SetWorkspace(null, "Empty", []));

        // With Focuses on, opening the workspace quiets every account outside it, including ones
        // in no workspace.
        store.Edit(first, g => g.Focuses = true);
        store.OpenWorkspace(first);
        Assert.True(store.IsQuiet(other));
        Assert.False(store.IsQuiet(work));

        // Ungrouping the open workspace also closes it, which lifts the quiet; the second is
        // ungrouped only to clear the shared store.
        store.Ungroup(first);
        Assert.Null(store.OpenId);
        Assert.False(store.IsQuiet(other));
        store.Ungroup(second);
    }

    [Fact]
    public void AFilenameInCodedSectionsIsDecodedWithTheFirstSectionsCharset()
    {
        // The filename is split into RFC 2231 sections; only the first names the charset, and the
        // percent escapes in the second must be decoded with that same ISO-8859-1.
        var raw = "Content-Type: application/pdf\r\n" +
                  "Content-Disposition: attachment; filename*0*=iso-8859-1''Men%FC%20; filename*1*=d%E9jeuner.pdf\r\n\r\n%PDF\r\n";
        Assert.Equal("Menü déjeuner.pdf", Assert.Single(MimeMessage.Parse(Encoding.ASCII.GetBytes(raw)).Attachments).Filename);
    }
}
