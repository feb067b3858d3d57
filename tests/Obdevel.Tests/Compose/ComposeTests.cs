/*
 * Checks the compose helpers that need no window. These are ComposeWindow's reply recipients,
 * subject prefixes, quotes, AI context, references and body conversion, along with
 * AddressBook.Parse, SlashCommands.Matching, TemplateFields.Fill and RichText. Each message is
 * built from raw header text through MimeMessage.Parse and paired with a MessageSummary from
 * Summary, so every case states only the headers it depends on.
 */
using System.Globalization;
using System.Text;
using Obdevel.Compose;
using Obdevel.Platform;
using Xunit;

namespace Obdevel.Tests.Compose;

/// <summary>The compose logic that needs no window: replies, forwards, quoting, addresses,
/// slash commands, template fields and the HTML page a message goes out as.</summary>
public class ComposeTests
{

    static readonly DateTimeOffset Sent = new(2026, 3, 2, 9, 30, 0, TimeSpan.Zero);

    /// <summary>
    /// A fresh account id is used unless one is passed, so a mailbox seeded for one test's account
    /// affects no other; the sender comes from the from argument, not from the MIME headers.
    /// </summary>
    static MessageSummary Summary(MailAddress from, string subject = "Plans", string path = "INBOX", Guid? account = null) =>
        new(account ?? Guid.NewGuid(), path, 7, Sent, from, [], subject, "", true, false, false, false, "", "thread", "<m1@x.org>");

    /// <summary>
    /// The body is plain UTF-8 text unless a test parses its own MIME.
    /// </summary>
    static MimeMessage Mime(string headers, string body = "Hello") =>
        MimeMessage.Parse(Encoding.UTF8.GetBytes(headers + "Content-Type: text/plain; charset=utf-8\r\n\r\n" + body));

    static MailAccount Account(Guid id) =>
        new(id, "me@mine.org", MailProvider.Other, "me@mine.org", new("imap.mine.org", 993), new("smtp.mine.org", 587));

    static readonly MailAddress Ann = new("Ann Lee", "ann@x.org");

    [Fact]
    public void ReplyGoesToTheSender()
    {
        var mime = Mime("From: Ann Lee <ann@x.org>\r\nTo: bob@x.org\r\nCc: carol@x.org\r\n");
        var (to, cc) = ComposeWindow.ReplyRecipients(Summary(Ann), mime, Account(Guid.NewGuid()), all: false);
        Assert.Equal(["ann@x.org"], to.Select(a => a.Email));
        // A plain reply copies no one; the original To and Cc are dropped.
        Assert.Empty(cc);
    }

    [Fact]
    public void ReplyGoesToReplyToWhenThereIsOne()
    {
        var mime = Mime("From: Ann Lee <ann@x.org>\r\nReply-To: list@x.org\r\nTo: bob@x.org\r\n");
        var (to, _) = ComposeWindow.ReplyRecipients(Summary(Ann), mime, Account(Guid.NewGuid()), all: false);
        // Reply-To takes the place of From.
        Assert.Equal(["list@x.org"], to.Select(a => a.Email));
    }

    [Fact]
    public void ReplyAllCopiesEveryoneElseOnce()
    {
        var mime = Mime("From: Ann Lee <ann@x.org>\r\nTo: Bob <bob@x.org>, dan@x.org\r\nCc: BOB@x.org, carol@x.org, ann@x.org\r\n");
        var (to, cc) = ComposeWindow.ReplyRecipients(Summary(Ann), mime, Account(Guid.NewGuid()), all: true);
        Assert.Equal(["ann@x.org"], to.Select(a => a.Email));
        // Cc keeps the To-then-Cc order, drops addresses that differ only in case (keeping the
        // first form), and leaves out the sender, who is already in To.
        Assert.Equal(["bob@x.org", "dan@x.org", "carol@x.org"], cc.Select(a => a.Email));
    }

    [Fact]
    public void ReplyToOwnSentMessageGoesToItsRecipients()
    {
        var id = Guid.NewGuid();
        // The Sent role seeded for this account's mailbox is what marks the message as sent from
        // the account.
        MailboxStore.SeedSaved(id, [new MailboxInfo("Sent", "Sent", "/", MailboxRole.Sent, true, 0, 1)]);
        var mime = Mime("From: me@mine.org\r\nTo: me@mine.org, bob@x.org\r\nCc: carol@x.org\r\n");
        var message = Summary(new MailAddress("", "me@mine.org"), path: "Sent", account: id);
        var (to, cc) = ComposeWindow.ReplyRecipients(message, mime, Account(id), all: true);
        // The account's own address is removed from To, and Cc carries over only for reply-all.
        Assert.Equal(["bob@x.org"], to.Select(a => a.Email));
        Assert.Equal(["carol@x.org"], cc.Select(a => a.Email));
        Assert.Empty(ComposeWindow.ReplyRecipients(message, mime, Account(id), all: false).Cc);
    }

    [Fact]
    public void SubjectPrefixIsAddedOnce()
    {
        Assert.Equal("Re: Hello", ComposeWindow.Prefixed("Re:", "  Hello "));
        // The existing prefix is recognised whatever its case and is kept as written, with no
        // second one added.
        Assert.Equal("FWD: x", ComposeWindow.Prefixed("Fwd:", "FWD: x"));
    }

    [Fact]
    public void ReplyQuoteNamesTheSenderAndMarksEachLine()
    {
        var (text, html) = ComposeWindow.ReplyQuote(Summary(Ann), Mime("From: ann@x.org\r\n", "One\r\n\r\n\r\nTwo <3\r\n"));
        var intro = $"On {Sent.LocalDateTime.ToString("g", CultureInfo.CurrentCulture)}, Ann Lee <ann@x.org> wrote:";
        // Three blank lines collapse into one quoted empty line, and the trailing newline adds no
        // empty quote line at the end.
        Assert.Equal(intro + "\n> One\n>\n> Two <3", text);
        Assert.StartsWith("<div class=\"obdevel-quote\">On ", html);
        Assert.Contains("Ann Lee &lt;ann@x.org&gt; wrote:<br><blockquote", html);
        // The HTML form escapes angle brackets and turns the blank run into two br tags.
        Assert.Contains("One<br><br>Two &lt;3</blockquote></div>", html);
    }

    [Fact]
    public void ContextTellsTheAIWhoWroteAndWhetherItIsAForward()
    {
        var context = ComposeWindow.ContextOf(Summary(new MailAddress("", "Ann@X.org")), Mime("", "Hi\r\n"), forwarding: true);
        Assert.Equal("Ann@X.org", context.Sender);
        Assert.Equal("Ann@X.org", context.SenderName);
        // SenderEmail is lower-cased; with no display name, the address stands in for both Sender
        // and SenderName.
        Assert.Equal("ann@x.org", context.SenderEmail);
        Assert.Equal("Hi", context.Text);
        Assert.True(context.IsForward);
        Assert.Equal("Ann Lee <ann@x.org>", ComposeWindow.ContextOf(Summary(Ann), Mime(""), false).Sender);
    }

    [Fact]
    public void ReferencesKeepOnlyBracketedIds()
    {
        // Only tokens inside angle brackets are kept, and the junk between them is dropped.
        Assert.Equal(["<a@x>", "<b@y>"], ComposeWindow.ReferencesOf(Mime("References: <a@x> junk <b@y>\r\n")));
        Assert.Empty(ComposeWindow.ReferencesOf(Mime("")));
    }

    [Fact]
    public void ReadableCollapsesBlankAndInvisibleLines()
    {
        // Leading and trailing blank lines are removed, a line holding only a zero-width space
        // counts as blank, and a run of blanks collapses to one empty line.
        Assert.Equal("a\n\nb", ComposeWindow.Readable("\n\na\r\n\u200b\n\nb\n\n"));
        Assert.Equal("a", ComposeWindow.Readable("a   \n\n"));
    }

    [Fact]
    public void TextOfHtmlDropsStylesAndTags()
    {
        var mime = MimeMessage.Parse(Encoding.UTF8.GetBytes(
            "Content-Type: text/html\r\n\r\n<html><head><style>p{}</style></head><body><p>Fish &amp; chips</p>Line<br>Next</body></html>"));
        // Style content goes with its tags, paragraph ends and br become newlines, and entities
        // are decoded; Trim allows for surrounding whitespace that is not asserted.
        Assert.Equal("Fish & chips\nLine\nNext", ComposeWindow.TextOf(mime).Trim());
    }

    [Fact]
    public void BodyHtmlQuotesTheInnerBodyWithoutScripts()
    {
        var mime = MimeMessage.Parse(Encoding.UTF8.GetBytes(
            "Content-Type: text/html\r\n\r\n<html><head><title>t</title></head><body><b>Hi</b><script>x()</script><embed src=\"e\"></body></html>"));
        // Only the inner HTML of the body is kept, with script and embed elements removed.
        Assert.Equal("<b>Hi</b>", ComposeWindow.BodyHtml(mime));
        // Plain text is escaped and its blank run becomes two br tags.
        Assert.Equal("a &amp; b<br><br>c", ComposeWindow.BodyHtml(Mime("", "a & b\r\n\r\n\r\nc")));
    }

    [Fact]
    public void TypedAddressesAreSplitAndChecked()
    {
        var parsed = AddressBook.Parse("a@x.com; Bob <bob@y.org>, nobody");
        // Commas and semicolons both separate entries, and an entry that is not an address is
        // dropped.
        Assert.Equal(["a@x.com", "bob@y.org"], parsed.Select(a => a.Email));
        Assert.Equal("Bob", parsed[1].Name);
    }

    [Fact]
    public void SlashCommandsAnswerToTitlesAndKeywords()
    {
        // An empty query returns the whole list it was given.
        Assert.Equal(SlashCommands.Email, SlashCommands.Matching("", SlashCommands.Email));
        Assert.Equal([SlashCommand.Bullets, SlashCommand.Numbers], SlashCommands.Matching("list", SlashCommands.Email));
        Assert.Equal([SlashCommand.Large, SlashCommand.Huge, SlashCommand.Normal, SlashCommand.Small],
            SlashCommands.Matching("Size", SlashCommands.Email));
        // Divider is in All but not in Email, so the list passed in limits what can match.
        Assert.Equal([SlashCommand.Divider], SlashCommands.Matching("div", SlashCommands.All));
        Assert.Empty(SlashCommands.Matching("div", SlashCommands.Email));
    }

    [Fact]
    public void TemplateFieldsFillFromRecipientAndSender()
    {
        // Field names match whatever their case; last name is the final word of the recipient's
        // name, and my first name is the first word of the sender's.
        Assert.Equal("Hi Ann Lee (Lee), from Sam", TemplateFields.Fill("Hi {Full Name} ({last name}), from {my first name}", Ann, "Sam Stone"));
        // With no recipient, {first name} becomes "there".
        Assert.Equal("Hi there,", TemplateFields.Fill("Hi {first name},", null, ""));
    }

    [Fact]
    public void PageHoldsTheWritingAndTheQuoteBelowIt()
    {
        var alone = RichText.Page("<div>Hi</div>");
        // The writing sits inside a div that carries the base font style.
        Assert.Contains("font-size: 14px;\"><div>Hi</div></div></body>", alone);
        var quoted = RichText.Page("<div>Hi</div>", "<div class=\"obdevel-quote\">Q</div>");
        // A quote follows the writing's div after a single br.
        Assert.EndsWith("<div>Hi</div></div><br><div class=\"obdevel-quote\">Q</div></body></html>", quoted);
    }

    [Fact]
    public void AttachmentMentionFindsTheWordOnly()
    {
        Assert.Equal("attached", RichText.AttachmentMention("I've attached the plan."));
        Assert.Equal("PFA", RichText.AttachmentMention("PFA"));
        // Only the whole word counts, so "reattach" is not a mention.
        Assert.Null(RichText.AttachmentMention("I'll reattach nothing"));
    }
}
