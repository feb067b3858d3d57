using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Controls;

namespace Obdevel.Compose;

/// <summary>
/// The compose editor's text, read back as a plain alternative and as an HTML
/// alternative, so that bold, italic, underline, strike, links and lists survive a
/// send. Both are written from the same ranges: each run of equal formatting gets its
/// tags once, and paragraphs outside a list come out as one <c>&lt;div&gt;</c> per line.
///
/// The editor keeps a list item's marker in the paragraph format rather than in the
/// text, so the plain alternative gets a <c>• </c> or the item's number in its list
/// written in front of each item.
/// </summary>
internal static class RichText
{
    /// <summary>
    /// The whole HTML page: the written part in the default font, followed by the
    /// quoted conversation when there is one.
    /// </summary>
    public static string Page(string writtenHtml, string? quoteHtml = null) =>
        $"<html><head><meta charset=\"utf-8\"></head><body>"
        + $"<div style=\"font-family: -apple-system, 'Segoe UI', Helvetica, Arial, sans-serif; font-size: 14px;\">{writtenHtml}</div>"
        + (quoteHtml is null ? "" : "<br>" + quoteHtml)
        + "</body></html>";

    /// <summary>
    /// The word in the text that mentions an attachment, or <c>null</c> when the
    /// text mentions none.
    /// </summary>
    public static string AttachmentMention(string text) =>
        Regex.Match(text,
            @"\b(attach(ed|ing|ments?)|enclos(ed|ures?)|pfa)\b",
            RegexOptions.IgnoreCase) is { Success: true } match
            ? match.Value
            : null;

    public sealed record Written(string Plain, string Html, bool IsEmpty);

    /// <summary>
    /// Reads the editor's text, up to <paramref name="end"/> when it is given, one
    /// paragraph at a time, inside a list or not.
    /// </summary>
    public static Written Read(RichEditBox editor, int? end = null)
    {
        RichEditTextDocument document = editor.Document;
        document.GetText(TextGetOptions.None, out string all);
        // A negative end, or one at or past the text's length, leaves the whole text in place.
        if (end is >= 0 and var cut && cut < all.Length)
        {
            all = all[..cut];
        }
        // Trailing paragraph marks are dropped so that they do not come out as empty lines at the
        // end.
        all = all.TrimEnd('\r');

        // Text that is only whitespace or paragraph marks counts as empty, and both alternatives
        // are then empty strings.
        if (all.Trim().Length == 0)
            return new Written("", "", IsEmpty: true);
        var html = new StringBuilder();
        var plain = new StringBuilder();
        string[] paragraphs = all.Split('\r');
        int position = 0;
        string openList = null;
        int itemNumber = 0;

        foreach (string paragraph in paragraphs)
        {
            // The list type is read at the paragraph's first character. Any defined marker other
            // than a bullet is written as an ordered list.
            string list = document.GetRange(position, position).ParagraphFormat.ListType switch
            {
                MarkerType.Bullet => "ul",
                MarkerType.Undefined or MarkerType.None => null,
                _ => "ol",
            };
            // A change of list kind closes the open list and opens the new one, so numbering
            // restarts at 1 each time.
            if (list != openList)
            {
                if (openList is not null) html.Append($"</{openList}>");
                if (list is not null) html.Append($"<{list}>");
                openList = list;
                itemNumber = 0;
            }

            string inner = Inline(document, position, paragraph.Length);
            // An empty paragraph gets a <br> so that it still takes up a line.
            if (list is null)
                html.Append("<div>").Append(inner.Length == 0 ? "<br>" : inner).Append("</div>");
            else
            {
                itemNumber++;
                html.Append("<li>").Append(inner.Length == 0 ? "<br>" : inner).Append("</li>");
            }

            document.GetRange(position, position + paragraph.Length).GetText(TextGetOptions.NoHidden, out string text);
            plain.Append(list is null ? "" : list == "ul" ? "• " : $"{itemNumber}. ")
                 .Append(text.Replace("\uFFFC", "")).Append('\n');   // an image is plain in neither alternative
            // The added 1 steps over the '\r' that Split removed, so that position stays an offset
            // into the editor's own text.
            position += paragraph.Length + 1;
        }
        if (openList is not null) html.Append($"</{openList}>");
        // Only the final newline is trimmed, so blank lines between paragraphs are kept.
        return new Written(plain.ToString().TrimEnd('\n'), html.ToString(), IsEmpty: false);
    }

    /// <summary>
    /// The HTML of one paragraph's characters, with each run of equal formatting
    /// wrapped in its tags once.
    /// </summary>
    static string Inline(RichEditTextDocument document, int start, int length)
    {
        var output = new StringBuilder();
        for (int i = start, end = start + length; i < end;)
        {
            RunStyle style = Style(document.GetRange(i, i + 1));
            int runEnd = i + 1;
            while (runEnd < end && Style(document.GetRange(runEnd, runEnd + 1)) == style) runEnd++;

            document.GetRange(i, runEnd).GetText(TextGetOptions.NoHidden, out string text);
            string body = WebUtility.HtmlEncode(text.Replace("\uFFFC", ""))
                .Replace("  ", " &nbsp;");
            // Each later tag wraps the earlier ones, so a link is outermost:
            // <a><s><u><i><b>text</b></i></u></s></a>.
            if (style.Bold) body = $"<b>{body}</b>";
            if (style.Italic) body = $"<i>{body}</i>";
            if (style.Underline) body = $"<u>{body}</u>";
            if (style.Strike) body = $"<s>{body}</s>";
            if (!string.IsNullOrEmpty(style.Link))
                body = $"<a href=\"{WebUtility.HtmlEncode(style.Link)}\">{body}</a>";
            output.Append(body);

            i = runEnd;
        }
        return output.ToString();
    }

    readonly record struct RunStyle(bool Bold, bool Italic, bool Underline, bool Strike, string Link);

    static RunStyle Style(ITextRange range)
    {
        ITextCharacterFormat font = range.CharacterFormat;
        // The editor returns the link in quotes, and these are stripped before it is written.
        string link = range.Link is { } found ? found.Trim('"') : null;
        return new RunStyle(font.Bold == FormatEffect.On, font.Italic == FormatEffect.On,
            font.Underline is not (UnderlineType.None or UnderlineType.Undefined),
            font.Strikethrough == FormatEffect.On,
            string.IsNullOrEmpty(link) ? null : link);
    }
}
