using System.Text.RegularExpressions;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;

namespace Obdevel.Compose;

/// <summary>
/// Turns between the rich text box and the ordered pieces a signature is made of. The box
/// is simply the editor, so this is what lets it be edited, undone and inline-formatted
/// while each piece keeps its own style.
/// <para>
/// A picture is set down as an embedded image whose alternate text is a key to the piece
/// behind it. Plain text shows only the object character, so the object text is read
/// alongside it to tell which picture each one is.
/// </para>
/// </summary>
internal sealed class SignatureText
{
    public const double BaseSize = 14;
    public const string DefaultFont = "Segoe UI";

    /// <summary>
    /// A document point is 0.75 of a pixel. WinUI measures in points; WPF, whose sizes these
    /// signatures were worked out in, measures in pixels.
    /// </summary>
    public static float Points(double pixels) => (float)(pixels * 0.75);

    /// <summary>Colour for text whose style does not set one.</summary>
    public Color DefaultColor { get; set; } = Colors.White;
    private const double DividerWidth = 300;
    private int counter;
    private readonly Dictionary<string, SignaturePiece> pictures = new();
    private readonly List<SignaturePiece> order = new();

    /// <summary>Inserts the pieces at <paramref name="position"/> and returns the new end.</summary>
    public int Insert(RichEditBox editor, int position, IEnumerable<SignaturePiece> pieces)
    {
        var document = editor.Document;
        var index = position;
        var links = new List<(int Start, int End, string Url)>();
        foreach (var piece in pieces)
        {
            if (piece.IsDivider || piece.Picture != null)
            {
                var at = document.GetRange(index, index);
                InsertPicture(at, piece);
                // Alignment is paragraph-wide, so the last piece set down in a paragraph decides
                // that paragraph's alignment.
                document.GetRange(index, index + 1).ParagraphFormat.Alignment = AlignmentOf(piece.Align);
                if (piece.Link is { Length: > 0 } pictureLink) links.Add((index, index + 1, pictureLink));
                // A picture or divider takes exactly one character, the object character, so the
                // position moves by one.
                index += 1;
                continue;
            }
            // The editor keeps paragraph marks as a lone \r, so \r\n and \n both become \r; a
            // piece of "a\r\nb" becomes three characters, not four.
            var text = piece.Text.Replace("\r\n", "\n").Replace('\n', '\r');
            // An empty run adds nothing and gets no range, so its style and link are dropped.
            if (text.Length == 0) continue;
            document.GetRange(index, index).SetText(TextSetOptions.None, text);
            var range = document.GetRange(index, index + text.Length);
            Style(range, piece);
            range.ParagraphFormat.Alignment = AlignmentOf(piece.Align);
            if (piece.Link is { Length: > 0 } link) links.Add((index, index + text.Length, link));
            index += text.Length;
        }
        // Links are set once everything has been typed, since setting one adds its field to
        // the text and would move the positions after it. The last one first, so what comes
        // before does not move.
        foreach (var (start, end, target) in links.AsEnumerable().Reverse())
            document.GetRange(start, end).Link = "\"" + target.Replace("\"", "%22") + "\"";
        return index;
    }

    public void Load(RichEditBox editor, IEnumerable<SignaturePiece> pieces)
    {
        pictures.Clear();
        order.Clear();
        // Clearing the maps and the text together keeps the keys and the order list in step with
        // the pictures actually in the box.
        editor.Document.SetText(TextSetOptions.None, "");
        var begin = editor.Document.GetRange(0, 0);
        // Styling the empty start gives typing into an empty signature the default look rather
        // than the box's own.
        Style(begin, new SignaturePiece());
        Insert(editor, 0, pieces);
        editor.Document.Selection.SetRange(0, 0);
    }

    private void Style(ITextRange range, SignaturePiece piece)
    {
        var format = range.CharacterFormat;
        format.Bold = piece.IsBold ? FormatEffect.On : FormatEffect.Off;
        format.Italic = piece.IsItalic ? FormatEffect.On : FormatEffect.Off;
        format.Underline = piece.IsUnderlined ? UnderlineType.Single : UnderlineType.None;
        format.Strikethrough = piece.IsStruck ? FormatEffect.On : FormatEffect.Off;
        format.ForegroundColor = (piece.Color != null ? Hex(piece.Color) : null) ?? DefaultColor;
        format.BackgroundColor = (piece.Highlight != null ? Hex(piece.Highlight) : null) ?? Colors.Transparent;
        format.Size = Points(piece.Size ?? BaseSize);
        format.Name = SignatureFonts.Family(piece.Font) ?? DefaultFont;
    }

    /// <summary>
    /// Sets the picture down as one embedded image whose alternate text is a key to the
    /// piece behind it.
    /// </summary>
    public void InsertPicture(ITextRange range, SignaturePiece piece)
    {
        // The key is wrapped in double braces so Step can match it at the head of the object text
        // with the same pattern; the counter only grows, so keys stay unique across loads.
        var key = $"{{{{obdevel:{++counter}}}}}";
        pictures[key] = piece;
        // The order list is the fallback Step uses when the object text shows no key, so pictures
        // must be added here in the order they are set down.
        order.Add(piece);
        byte[] bytes;
        int width, height, viewPixels;
        if (piece.IsDivider)
        {
            // The divider image is 300 by 13 pixels with its line on the middle row, shown 10
            // pixels tall.
            bytes = Png.Divider(300, 13);
            width = 300;
            height = 13;
            viewPixels = 10;
        }
        else
        {
            bytes = piece.Picture!;
            // A missing or zero size falls back to 64, and anything that rounds below 1 becomes 1,
            // since the image needs a positive extent.
            width = Math.Max(1, (int)Math.Round(piece.Width > 0 ? piece.Width : 64));
            height = Math.Max(1, (int)Math.Round(piece.Height > 0 ? piece.Height : 64));
            viewPixels = height;
        }
        using var stream = new MemoryStream(bytes);
        // Baseline alignment seats the image on the text's baseline.
        range.InsertImage(width, height, viewPixels, VerticalCharacterAlignment.Baseline, key,
            stream.AsRandomAccessStream());
    }

    private static ParagraphAlignment AlignmentOf(string align) => align switch
    {
        "center" => ParagraphAlignment.Center,
        "right" => ParagraphAlignment.Right,
        _ => ParagraphAlignment.Left
    };

    /// <summary>
    /// The editor's text without the hidden field instructions a link adds, the position in
    /// the editor each kept character came from, and which characters were hidden.
    /// </summary>
    public static (string Text, int[] Map, bool[] Hidden) Visible(RichEditBox editor)
    {
        editor.Document.GetText(TextGetOptions.None, out var all);
        var hidden = new bool[all.Length];
        // A link keeps its target in a hidden HYPERLINK field ahead of its text.
        foreach (Match field in Regex.Matches(all, @"HYPERLINK\s+""[^""]*""\s?"))
            if (editor.Document.GetRange(field.Index, field.Index + 1).CharacterFormat.Hidden == FormatEffect.On)
                for (var i = field.Index; i < field.Index + field.Length; i++) hidden[i] = true;
        var text = new System.Text.StringBuilder(all.Length);
        var map = new List<int>(all.Length + 1);
        for (var i = 0; i < all.Length; i++)
            if (!hidden[i])
            {
                text.Append(all[i]);
                map.Add(i);
            }
        map.Add(all.Length);
        return (text.ToString(), map.ToArray(), hidden);
    }

    /// <summary>
    /// The pieces laid out over part of the editor's text, from <paramref name="start"/>.
    /// Without an <paramref name="end"/> the rest of the signature is read.
    /// </summary>
    public List<SignaturePiece> Read(RichEditBox editor, int start = 0, int? end = null)
    {
        var document = editor.Document;
        document.GetText(TextGetOptions.None, out var all);
        document.GetText(TextGetOptions.UseObjectText, out var objectText);
        var (_, _, hidden) = Visible(editor);
        // An end past the text is clamped, so reading never indexes beyond it.
        var stopAt = Math.Min(end ?? all.Length, all.Length);
        // The editor ends the document with a paragraph mark of its own.
        if (end is null && stopAt > 0 && all[stopAt - 1] == '\r') stopAt--;
        var pieces = new List<SignaturePiece>();
        var objectIndex = 0;
        var objectStart = 0;
        // Walk the object text up to the start, so the pictures before it are counted.
        for (var index = 0; index < start && index < all.Length; index++)
            objectStart += Step(all[index], objectText, objectStart, ref objectIndex, out _);
        SignaturePiece? current = null;
        for (var index = start; index < stopAt; index++)
        {
            var c = all[index];
            if (c == '\uFFFC')
            {
                objectStart += Step(c, objectText, objectStart, ref objectIndex, out var picture);
                // A picture always ends the current text run, so text on either side of it forms
                // separate pieces.
                current = null;
                if (picture == null) continue;
                // A copy is returned so that edits to the read pieces do not change the stored
                // ones that Step hands out on later reads.
                var copy = picture.Copy();
                var range = document.GetRange(index, index + 1);
                copy.Align = AlignName(range.ParagraphFormat.Alignment);
                // A link set on the picture in the editor wins; a divider keeps no other.
                copy.Link = LinkOf(range) ?? (copy.IsDivider ? null : copy.Link);
                pieces.Add(copy);
                continue;
            }
            // Hidden characters still advance the object text, since they appear in it too.
            objectStart += Step(c, objectText, objectStart, ref objectIndex, out _);
            if (index < hidden.Length && hidden[index]) continue;
            // A break ends the current run.
            if (c == '\r' || c == '\n')
            {
                // A break is appended to the run it ends, or stands as its own piece of "\n" when
                // no run is open.
                if (current != null) current.Text += "\n";
                else pieces.Add(current = new SignaturePiece { Text = "\n" });
                current = null;
                continue;
            }
            var style = StyleAt(document.GetRange(index, index + 1));
            if (current != null && Same(current, style))
                current.Text += c;
            else
            {
                style.Text = c.ToString();
                pieces.Add(current = style);
            }
        }
        // Text runs split by a break are joined again where the break stands alone or the
        // styles match.
        var merged = new List<SignaturePiece>();
        foreach (var next in pieces)
        {
            // Only text pieces merge; a piece made of breaks alone joins whatever text run
            // precedes it, whatever its style.
            if (merged.Count > 0 &&
                merged[^1].Picture == null && !merged[^1].IsDivider &&
                next.Picture == null && !next.IsDivider &&
                (next.Text.All(ch => ch == '\n') || Same(merged[^1], next)))
            {
                merged[^1].Text += next.Text;
                continue;
            }
            merged.Add(next);
        }
        return merged;
    }

    /// <summary>
    /// Advances the object text by one character, returning how much of it that character
    /// was, and names the picture an object character is: by its key where the object text
    /// shows one, otherwise by its place in the order pictures were inserted.
    /// </summary>
    private int Step(char c, string objectText, int index, ref int pictureIndex, out SignaturePiece? picture)
    {
        picture = null;
        if (c != '\uFFFC') return 1;
        // At most 24 characters are looked at, enough for the braces, the prefix and a long
        // counter.
        var tag = Regex.Match(index < objectText.Length ? objectText[index..Math.Min(objectText.Length, index + 24)] : "",
            @"^\{\{obdevel:\d+\}\}");
        if (tag.Success && pictures.TryGetValue(tag.Value, out var known))
        {
            picture = known;
            pictureIndex++;
            // With a key shown, the object text moves past the whole key, not just one character.
            return tag.Length;
        }
        // Without a key the picture is named by position, which holds only while pictures have not
        // been reordered or removed in the editor; past the end of the list it is null.
        picture = pictureIndex < order.Count ? order[pictureIndex] : null;
        pictureIndex++;
        return 1;
    }

    private SignaturePiece StyleAt(ITextRange range)
    {
        var format = range.CharacterFormat;
        var piece = new SignaturePiece
        {
            IsBold = format.Bold == FormatEffect.On,
            IsItalic = format.Italic == FormatEffect.On,
            IsUnderlined = format.Underline is not (UnderlineType.None or UnderlineType.Undefined),
            Strike = format.Strikethrough == FormatEffect.On ? true : null,
            Color = Near(format.ForegroundColor, DefaultColor) ? null : HexOf(format.ForegroundColor),
            // White is the editor's backdrop and the document's default, not a highlight.
            Highlight = format.BackgroundColor.A < 255 || Near(format.BackgroundColor, Colors.White)
                ? null : HexOf(format.BackgroundColor),
            Font = SignatureFonts.Family(format.Name)
        };
        // Convert back to pixels at the same 0.75, and snap to a size the editor offers.
        var size = format.Size / 0.75;
        // A size within 0.6 pixels of an offered size snaps to it; any other size is left null, so
        // it falls back to the base size when loaded again.
        piece.Size = SignatureTextSizes.All.Select(s => s.Points).FirstOrDefault(p => p is double d && Math.Abs(d - size) < 0.6);
        piece.Align = AlignName(range.ParagraphFormat.Alignment);
        piece.Link = LinkOf(range);
        return piece;
    }

    private static string? LinkOf(ITextRange range)
    {
        // The link comes back quoted, as Insert wrote it; the quotes and spaces are stripped, and
        // an empty result means no link.
        var pasted = range.Link?.Trim().Trim('"');
        return string.IsNullOrEmpty(pasted) ? null : pasted;
    }

    private static string? AlignName(ParagraphAlignment alignment) => alignment switch
    {
        ParagraphAlignment.Center => "center",
        ParagraphAlignment.Right => "right",
        _ => null
    };

    private static bool Same(SignaturePiece a, SignaturePiece b) =>
        a.IsBold == b.IsBold && a.IsItalic == b.IsItalic && a.IsUnderlined == b.IsUnderlined &&
        a.IsStruck == b.IsStruck && a.Color == b.Color && a.Highlight == b.Highlight &&
        a.Size == b.Size && a.Font == b.Font && a.Align == b.Align && a.Link == b.Link;

    /// <summary>
    /// Channels are compared by summed absolute difference, so #FFFFFF and #FEFEFE, off by 3 in
    /// all, count as the same.
    /// </summary>
    private static bool Near(Color a, Color b) =>
        Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) < 6;

    public static string HexOf(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    public static Color? Hex(string hex)
    {
        var value = hex.TrimStart('#');
        // Only six hex digits are accepted, with or without a leading '#'; short forms and alpha
        // return null.
        if (value.Length != 6 || !int.TryParse(value, System.Globalization.NumberStyles.HexNumber, null, out var rgb))
            return null;
        // The shifts keep only the low byte of each channel, so "#336699" gives R 0x33, G 0x66, B
        // 0x99.
        return Color.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    /// <summary>The picture in the selection, when the whole of it is one.</summary>
    public SignaturePiece? PictureAt(RichEditBox editor, ITextRange range)
    {
        // Length can be negative when the selection runs backwards, so only a forward
        // one-character selection passes this test.
        if (range.Length != 1) return null;
        range.GetText(TextGetOptions.None, out var text);
        if (text != "\uFFFC") return null;
        // The read starts from position zero's object text up to here, so the picture found is the
        // same one a full Read would give.
        var at = Math.Min(range.StartPosition, range.EndPosition);
        return Read(editor, at, at + 1).FirstOrDefault(p => p.Picture != null);
    }

}
/// <summary>
/// Writes the small PNG images the editor inserts, such as the divider line.
/// </summary>
internal static class Png
{
    public static byte[] Divider(int width, int height)
    {
        var middle = height / 2;
        // Zero is a fully transparent pixel, so only the middle row shows, in opaque light grey.
        return Make(width, height, (_, y) => y == middle ? 0xFFC8C8C8u : 0u);
    }

    /// <summary>Encodes ARGB pixels as an RGBA PNG.</summary>
    public static byte[] Make(int width, int height, Func<int, int, uint> pixel)
    {
        using var rows = new MemoryStream();
        for (var y = 0; y < height; y++)
        {
            // Each PNG row starts with its filter type byte, so a row is 1 + 4 × width bytes.
            rows.WriteByte(0); // no filtering on the row
            for (var x = 0; x < width; x++)
            {
                var pixelValue = pixel(x, y);
                // The caller gives ARGB; the bytes are written R, G, B then A, the order PNG
                // colour type 6 expects.
                rows.WriteByte((byte)(pixelValue >> 16));
                rows.WriteByte((byte)(pixelValue >> 8));
                rows.WriteByte((byte)pixelValue);
                rows.WriteByte((byte)(pixelValue >> 24));
            }
        }
        using var deflated = new MemoryStream();
        // The stream is left open and the writer is disposed before reading, so the zlib trailer
        // is flushed into deflated.
        using (var zlib = new System.IO.Compression.ZLibStream(deflated, System.IO.Compression.CompressionLevel.Optimal, true))
        {
            rows.Position = 0;
            rows.CopyTo(zlib);
        }
        using var png = new MemoryStream();
        // The fixed eight-byte PNG signature must come first.
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new byte[13];
        WriteBig(header, 0, (uint)width);
        WriteBig(header, 4, (uint)height);
        header[8] = 8; // bit depth
        header[9] = 6; // RGBA
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", deflated.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void Chunk(Stream stream, string type, byte[] data)
    {
        var length = new byte[4];
        WriteBig(length, 0, (uint)data.Length);
        stream.Write(length);
        // The CRC covers the chunk type and data but not the length.
        var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        stream.Write(body);
        var sum = new byte[4];
        WriteBig(sum, 0, Crc(body));
        stream.Write(sum);
    }

    private static void WriteBig(byte[] buffer, int offset, uint value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }

    private static uint[]? table;

    /// <summary>CRC-32, as PNG chunks require; the deflate itself is <see cref="System.IO.Compression.ZLibStream"/>.</summary>
    private static uint Crc(byte[] data)
    {
        // The table is built lazily on first use; two threads may both build it, which yields the
        // same values.
        if (table == null)
        {
            table = new uint[256];
            for (uint index = 0; index < 256; index++)
            {
                var crc = index;
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                table[index] = crc;
            }
        }
        var value = 0xFFFFFFFFu;
        foreach (var b in data)
            value = table[(value ^ b) & 0xFF] ^ (value >> 8);
        // The register starts and ends inverted, as the standard CRC-32 does.
        return value ^ 0xFFFFFFFF;
    }

}

/// <summary>
/// What each slash command is shown as: its caption, its description, its glyph, and the
/// words it answers to as the user types.
/// </summary>
internal static class SlashCommands
{
    /// <summary>The commands offered without pictures or dividers: rich text and links.</summary>
    public static readonly SlashCommand[] Email = new[]
    {
        SlashCommand.Bullets, SlashCommand.Numbers, SlashCommand.Link,
        SlashCommand.Large, SlashCommand.Huge, SlashCommand.Normal, SlashCommand.Small,
        SlashCommand.Center, SlashCommand.Left, SlashCommand.Right, SlashCommand.Clear
    };

    /// <summary>
    /// All follows the enum's declared order, which is the order the commands are listed in.
    /// </summary>
    public static readonly SlashCommand[] All = Enum.GetValues<SlashCommand>();

    /// <summary>
    /// The commands that answer to what was typed after the "/": the title, a word of it, or one
    /// of the keywords starts with it. Nothing typed offers them all; the order stays as given.
    /// </summary>
    public static List<SlashCommand> Matching(string query, IReadOnlyCollection<SlashCommand> commands)
    {
        var typed = query.Trim().ToLowerInvariant();
        return commands.Where(c => typed.Length == 0 || c.Title().ToLowerInvariant().Split(' ')
            .Prepend(c.Title().ToLowerInvariant()).Concat(c.Keywords())
            .Any(w => w.StartsWith(typed, StringComparison.Ordinal))).ToList();
    }

    public static string Title(this SlashCommand command) => command switch
    {
        SlashCommand.Divider => "Divider Line",
        SlashCommand.Bullets => "Bulleted List",
        SlashCommand.Numbers => "Numbered List",
        SlashCommand.Link => "Link",
        SlashCommand.PictureFile => "Picture from a File",
        SlashCommand.PictureWeb => "Picture from the Web",
        SlashCommand.Large => "Large Text",
        SlashCommand.Huge => "Huge Text",
        SlashCommand.Normal => "Normal Text",
        SlashCommand.Small => "Small Text",
        SlashCommand.Center => "Center",
        SlashCommand.Left => "Align Left",
        SlashCommand.Right => "Align Right",
        SlashCommand.Clear => "Clear Formatting",
        _ => "Generate Signature"
    };

    public static string Detail(this SlashCommand command) => command switch
    {
        SlashCommand.Divider => "A line across the signature",
        SlashCommand.Bullets => "Start each line with a bullet",
        SlashCommand.Numbers => "Number each line, 1, 2, 3",
        SlashCommand.Link => "A website, email or phone number",
        SlashCommand.PictureFile => "A logo or photo, sent in the email",
        SlashCommand.PictureWeb => "Linked, so it's never an attachment",
        SlashCommand.Large => "For your name",
        SlashCommand.Huge => "The largest",
        SlashCommand.Normal => "The usual size",
        SlashCommand.Small => "For fine print",
        SlashCommand.Center => "Center this line",
        SlashCommand.Left => "Align this line left",
        SlashCommand.Right => "Align this line right",
        SlashCommand.Clear => "Take the styles off",
        _ => "From your name, job and contacts"
    };

    public static string Glyph(this SlashCommand command) => command switch
    {
        SlashCommand.Divider => "\uE738",
        SlashCommand.Bullets => "\uE8FD",
        SlashCommand.Numbers => "\uE9D5",
        SlashCommand.Link => "\uE71B",
        SlashCommand.PictureFile => "\uEB9F",
        SlashCommand.PictureWeb => "\uE774",
        SlashCommand.Large or SlashCommand.Huge => "\uE8E8",
        SlashCommand.Normal => "\uE8D2",
        SlashCommand.Small => "\uE8E7",
        SlashCommand.Center => "\uE8E3",
        SlashCommand.Left => "\uE8E4",
        SlashCommand.Right => "\uE8E2",
        SlashCommand.Clear => "\uE75C",
        _ => "\uE945"
    };

    /// <summary>
    /// A word may answer to several commands, such as "list" and "size", so typing it offers each
    /// of them.
    /// </summary>
    private static string[] Keywords(this SlashCommand command) => command switch
    {
        SlashCommand.Divider => new[] { "line", "separator", "rule", "hr" },
        SlashCommand.Bullets => new[] { "list", "bullet", "points", "unordered" },
        SlashCommand.Numbers => new[] { "list", "number", "numbered", "ordered", "steps" },
        SlashCommand.Link => new[] { "url", "website", "email", "phone", "call" },
        SlashCommand.PictureFile or SlashCommand.PictureWeb => new[] { "image", "logo", "photo", "picture" },
        SlashCommand.Large or SlashCommand.Huge => new[] { "heading", "title", "big", "name", "size" },
        SlashCommand.Normal => new[] { "body", "regular", "size" },
        SlashCommand.Small => new[] { "fine", "legal", "disclaimer", "size" },
        SlashCommand.Center or SlashCommand.Left or SlashCommand.Right => new[] { "align", "alignment" },
        SlashCommand.Clear => new[] { "plain", "remove", "reset", "formatting" },
        _ => new[] { "layout", "template", "design", "card", "make", "create" }
    };
}
