using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Obdevel.Platform;

namespace Obdevel.Mail;

/// <summary>
/// The reader's HTML page for a message: its HTML (or its plain text, encoded), inline images
/// put in place of their cid: links, what it would load from the web, and its quoted history
/// hidden behind a style block that the reader's toggle removes.
/// </summary>
internal static partial class MailHtml
{
    /// <param name="Html">The whole page, ready for MailBodyView.</param>
    /// <param name="HasRemoteContent">Whether the page loads anything from the web.</param>
    /// <param name="Trackers">How many of those loads are tracking pixels.</param>
    /// <param name="HidesQuotes">Whether quoted history is hidden by the style block.</param>
    /// <param name="NeedsCard">Whether the message sets its own colours, so it is shown on white.</param>
    internal sealed record Page(string Html, bool HasRemoteContent, int Trackers, bool HidesQuotes, bool NeedsCard);

    /// The reader removes exactly this block to show the quoted text.
    const string HideQuotes = "<style id=\"obdevel-hide-quotes\">.gmail_quote, .gmail_quote_container, blockquote[type=\"cite\"], .yahoo_quoted, #appendonsend ~ *, #divRplyFwdMsg, #divRplyFwdMsg ~ *, .obdevel-history { display: none !important; }</style>";

    public static Page Make(MimeMessage message)
    {
        var isHtml = !string.IsNullOrWhiteSpace(message.Html);
        var body = isHtml
            ? message.Html
            : "<div style=\"white-space: pre-wrap; word-wrap: break-word\">"
              + string.Join("<br>", (message.Plain ?? "").Replace("\r\n", "\n").Split('\n').Select(WebUtility.HtmlEncode))
              + "</div>";

        // Inline parts are put in place of the cid: links that name them.
        foreach (var part in message.Attachments.Where(a => a.ContentId is { Length: > 0 }))
        {
            var id = part.ContentId!.Trim('<', '>', ' ');
            body = body.Replace("cid:" + id, $"data:{part.MimeType};base64,{Convert.ToBase64String(part.Data)}",
                StringComparison.OrdinalIgnoreCase);
        }

        var trackers = Images().Matches(body).Count(m => IsRemote(m.Groups["src"].Value) && IsPixel(m.Value));
        // Plain text loads nothing, whatever its words look like.
        var hasRemote = isHtml && RemoteLoads().IsMatch(body);
        var hidesQuotes = isHtml && QuoteMarkers().IsMatch(body);
        var needsCard = isHtml && OwnColours().IsMatch(body);

        var head = "<meta charset=\"utf-8\"><meta name=\"color-scheme\" content=\"" + (needsCard ? "light" : "light dark") + "\">"
            + "<style>html, body { margin: 0; padding: 0; overflow: hidden; font-family: 'Segoe UI', sans-serif; font-size: 14px; }"
            + " img { max-width: 100%; height: auto; } pre { white-space: pre-wrap; }</style>"
            + (hidesQuotes ? HideQuotes : "");
        var page = HtmlHead().IsMatch(body)
            ? HtmlHead().Replace(body, m => m.Value + head, 1)
            : $"<!DOCTYPE html><html><head>{head}</head><body>{body}</body></html>";
        return new Page(page, hasRemote, trackers, hidesQuotes, needsCard);
    }

    static bool IsRemote(string url) =>
        url.StartsWith("http:", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https:", StringComparison.OrdinalIgnoreCase)
        || url.StartsWith("//", StringComparison.Ordinal);

    /// A pixel is an image no bigger than 1×1, or one kept out of sight.
    static bool IsPixel(string tag) =>
        PixelSize().IsMatch(tag) || tag.Contains("display:none", StringComparison.OrdinalIgnoreCase)
        || tag.Contains("display: none", StringComparison.OrdinalIgnoreCase);

    [GeneratedRegex("""<img\b[^>]*?\bsrc\s*=\s*["']?(?<src>[^"'\s>]+)[^>]*>""", RegexOptions.IgnoreCase)]
    private static partial Regex Images();

    [GeneratedRegex("""\b(width|height)\s*[=:]\s*["']?\s*[01](px)?\b""", RegexOptions.IgnoreCase)]
    private static partial Regex PixelSize();

    [GeneratedRegex("""(\b(src|background|srcset)\s*=\s*["']?\s*(https?:)?//)|(url\(\s*["']?\s*(https?:)?//)|(<link\b[^>]*\bhref\s*=\s*["']?\s*(https?:)?//)""", RegexOptions.IgnoreCase)]
    private static partial Regex RemoteLoads();

    [GeneratedRegex("""gmail_quote|blockquote[^>]*type\s*=\s*["']?cite|yahoo_quoted|id\s*=\s*["']?(appendonsend|divRplyFwdMsg)|obdevel-history""", RegexOptions.IgnoreCase)]
    private static partial Regex QuoteMarkers();

    [GeneratedRegex("""\bbgcolor\s*=|background(-color)?\s*:|\bcolor\s*:""", RegexOptions.IgnoreCase)]
    private static partial Regex OwnColours();

    [GeneratedRegex("""<head\b[^>]*>""", RegexOptions.IgnoreCase)]
    private static partial Regex HtmlHead();
}
