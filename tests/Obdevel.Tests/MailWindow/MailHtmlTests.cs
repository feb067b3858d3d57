/*
 * Builds the reader's page with MailHtml.Make from raw MIME text and checks what the page reports
 * and contains. The page says whether it loads remote content, how many trackers it has, whether
 * it hides quoted text and whether it needs a card, and gives the finished HTML. The newsletter
 * sample covers an inline image, a remote image, a 1×1 remote image and a quoted block, while the
 * plain-text sample covers escaping and line breaks.
 */
using System.Text;
using Obdevel.Mail;
using Obdevel.Platform;
using Xunit;

namespace Obdevel.Tests.MailWindow;

/// <summary>The reader's page for a message (MailHtml.Make): what it loads from the web, its trackers, its hidden quotes.</summary>
public class MailHtmlTests
{
    // The block MessageReader's "Show Quoted Text" removes, character for character.
    const string HideQuotes = "<style id=\"obdevel-hide-quotes\">.gmail_quote, .gmail_quote_container, blockquote[type=\"cite\"], .yahoo_quoted, #appendonsend ~ *, #divRplyFwdMsg, #divRplyFwdMsg ~ *, .obdevel-history { display: none !important; }</style>";

    /// <summary>
    /// Arbitrary image bytes; the test only checks that they come back unchanged in a data: URL.
    /// </summary>
    static readonly byte[] Logo = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

    /// <summary>
    /// MIME needs CRLF line ends, so the raw text is normalised before it is encoded as UTF-8.
    /// </summary>
    static MimeMessage Parse(string raw) => MimeMessage.Parse(Encoding.UTF8.GetBytes(raw.ReplaceLineEndings("\r\n")));

    /// <summary>
    /// multipart/related: the HTML part refers to the image part through cid:logo@letters, which
    /// matches that part's Content-ID.
    /// </summary>
    static MailHtml.Page Newsletter() => MailHtml.Make(Parse($"""
        From: News <news@letters.example>
        Subject: This week
        MIME-Version: 1.0
        Content-Type: multipart/related; boundary="b1"

        --b1
        Content-Type: text/html; charset=utf-8

        <div style="background-color: #fafafa"><img src="cid:logo@letters">
        <img src="https://cdn.letters.example/hero.jpg" width="600">
        <p>Hello</p>
        <img src="https://track.letters.example/open.gif" width="1" height="1">
        <div class="gmail_quote">On Monday you wrote: earlier</div></div>
        --b1
        Content-Type: image/png
        Content-ID: <logo@letters>
        Content-Transfer-Encoding: base64

        {Convert.ToBase64String(Logo)}
        --b1--
        """));

    [Fact]
    public void RemoteImagesAndTheTrackingPixelAreCountedApart()
    {
        var page = Newsletter();
        Assert.True(page.HasRemoteContent);
        // Only the 1×1 image counts as a tracker; the 600-wide image counts only as remote
        // content.
        Assert.Equal(1, page.Trackers);
    }

    [Fact]
    public void QuotedHistoryIsHiddenByTheBlockTheReaderRemoves()
    {
        var page = Newsletter();
        Assert.True(page.HidesQuotes);
        Assert.Contains(HideQuotes, page.Html);
        // Once that block is taken out, its id must not be found anywhere else in the page, so the
        // style appears just once.
        Assert.DoesNotContain("obdevel-hide-quotes", page.Html.Replace(HideQuotes, ""));
    }

    [Fact]
    public void InlineImagesReplaceTheirCidLinksAndOwnColoursAskForACard()
    {
        var page = Newsletter();
        Assert.Contains("src=\"data:image/png;base64," + Convert.ToBase64String(Logo) + "\"", page.Html);
        Assert.DoesNotContain("cid:", page.Html);
        // The HTML sets its own background colour, so the page asks for a card and declares a
        // light colour scheme.
        Assert.True(page.NeedsCard);
        Assert.Contains("content=\"light\"", page.Html);
    }

    [Fact]
    public void PlainTextIsEncodedLineByLineAndLoadsNothing()
    {
        var page = MailHtml.Make(Parse("""
            From: Ana <ana@example.com>
            Subject: Plans
            Content-Type: text/plain; charset=utf-8

            Friday <b>works</b>
            > Does Friday work?
            """));

        // Markup in plain text is escaped, each line break becomes <br>, and a ">" quote line is
        // only escaped, not hidden.
        Assert.Contains("Friday &lt;b&gt;works&lt;/b&gt;<br>&gt; Does Friday work?", page.Html);
        Assert.False(page.HasRemoteContent);
        Assert.Equal(0, page.Trackers);
        Assert.False(page.HidesQuotes);
        Assert.False(page.NeedsCard);
        Assert.StartsWith("<!DOCTYPE html>", page.Html);
    }
}
