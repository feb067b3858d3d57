using System;
using System.Text.RegularExpressions;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Obdevel.Onboarding;
using Obdevel.Platform.AI;

namespace Obdevel.Mail;

/// An answer's Markdown as selectable text: headings, lists, code, **bold**, *italic*, `code` and
/// links, where [Subject](obdevel-email:ID) opens that email in the mail window.
static partial class AIMarkdown
{
    public static FrameworkElement View(string text, Func<string, AIChat.EmailRef> email, Action<string> open)
    {
        var block = new RichTextBlock
        {
            FontFamily = Ui.TextFont, FontSize = 14, Foreground = Ui.Brush(Ui.Primary), TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true, LineHeight = 20.5, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        };
        var mono = new FontFamily("Cascadia Mono, Consolas");
        Paragraph code = null;
        // CRLF line ends are normalised first, so a stray '\r' never ends up in the text.
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            // Trailing spaces are dropped for matching, but lines inside a code block keep them
            // (raw is used there).
            var line = raw.TrimEnd();
            // A fence opens or closes a block shown as it is, in a monospaced face.
            if (line.TrimStart().StartsWith("```"))
            {
                // Anything after the backticks, such as a language name, is ignored. A fence that
                // is never closed runs to the end of the text.
                if (code == null) block.Blocks.Add(code = new Paragraph { FontFamily = mono, FontSize = 12.5, Margin = new Thickness(12, 4, 0, 8) });
                else code = null;
                continue;
            }
            if (code != null)
            {
                // A break goes between lines only, never before the first one.
                if (code.Inlines.Count > 0) code.Inlines.Add(new LineBreak());
                code.Inlines.Add(new Run { Text = raw });
                continue;
            }
            // Blank lines only separate paragraphs; every other line becomes its own paragraph.
            if (line.Length == 0) continue;
            var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 8) };
            if (Heading().Match(line) is { Success: true } heading)
            {
                paragraph.FontWeight = FontWeights.SemiBold;
                // "#" gives 18, "##" gives 16, and "###" to "######" give 14.5.
                paragraph.FontSize = heading.Groups[1].Length == 1 ? 18 : heading.Groups[1].Length == 2 ? 16 : 14.5;
                line = heading.Groups[2].Value;
            }
            else if (Item().Match(line) is { Success: true } item)
            {
                // Nested items step in by their indent; a numbered item keeps its number.
                paragraph.Margin = new Thickness(8 + Math.Min(item.Groups[1].Length, 8) * 6, 0, 0, 4);
                // A negative first-line indent hangs the marker to the left of wrapped lines.
                paragraph.TextIndent = -14;
                paragraph.Inlines.Add(new Run { Text = (char.IsDigit(item.Groups[2].Value[0]) ? item.Groups[2].Value : "•") + "  " });
                line = item.Groups[3].Value;
            }
            Inline(paragraph.Inlines, line, email, open, mono);
            block.Blocks.Add(paragraph);
        }
        return block;
    }

    /// Bold, italics, code and links within one line.
    static void Inline(InlineCollection inlines, string line, Func<string, AIChat.EmailRef> email, Action<string> open, FontFamily mono)
    {
        int at = 0;
        // "at" marks the end of the last match, and the text between matches is added as plain
        // runs.
        foreach (Match match in Span().Matches(line))
        {
            if (match.Index > at) inlines.Add(new Run { Text = line[at..match.Index] });
            at = match.Index + match.Length;
            if (match.Groups["code"].Success)
                inlines.Add(new Run { Text = match.Groups["code"].Value, FontFamily = mono, FontSize = 12.5 });
            else if (match.Groups["bold"].Success)
                inlines.Add(new Run { Text = match.Groups["bold"].Value, FontWeight = FontWeights.SemiBold });
            else if (match.Groups["italic"].Success)
                inlines.Add(new Run { Text = match.Groups["italic"].Value, FontStyle = Windows.UI.Text.FontStyle.Italic });
            else
            {
                var title = match.Groups["title"].Value;
                var target = match.Groups["target"].Value;
                var link = new Hyperlink { Foreground = Ui.Brush(Ui.Accent), UnderlineStyle = UnderlineStyle.None };
                link.Inlines.Add(new Run { Text = title });
                if (target.StartsWith("obdevel-email:", StringComparison.Ordinal))
                {
                    var id = target["obdevel-email:".Length..];
                    link.Click += (_, _) => open(id);
                    // The email the chat has seen under that id, named for whoever points at it.
                    if (email(id) is { } known) ToolTipService.SetToolTip(link, known.Sender + " · " + (known.Subject.Length == 0 ? "(No Subject)" : known.Subject));
                }
                else if (Uri.TryCreate(target, UriKind.Absolute, out var uri) && (uri.Scheme == "https" || uri.Scheme == "http" || uri.Scheme == "mailto"))
                    link.NavigateUri = uri;
                else
                {
                    inlines.Add(new Run { Text = title });
                    continue;
                }
                inlines.Add(link);
            }
        }
        if (at < line.Length) inlines.Add(new Run { Text = line[at..] });
    }

    [GeneratedRegex(@"^(#{1,6})\s+(.*)$")]
    private static partial Regex Heading();

    [GeneratedRegex(@"^(\s*)([-*+]|\d+[.)])\s+(.*)$")]
    private static partial Regex Item();

    /// <summary>
    /// Code comes first, so "**" inside backticks stays as it is. A single "*" counts as italic
    /// only when no word character or asterisk touches it from outside, so "a*b*c" and "**" are not
    /// read as italic.
    /// </summary>
    [GeneratedRegex(@"`(?<code>[^`]+)`|\*\*(?<bold>.+?)\*\*|__(?<bold>.+?)__|(?<![\w*])\*(?<italic>[^*\s][^*]*?)\*(?![\w*])|\[(?<title>[^\]]+)\]\((?<target>[^)\s]+)\)")]
    private static partial Regex Span();
}
