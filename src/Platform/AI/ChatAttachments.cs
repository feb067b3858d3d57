namespace Obdevel.Platform.AI;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>The rules behind the AI window's paper clip: which files it takes,
///          what each is worth, and how many of them.</summary>
internal static class ChatAttachments
{
    /// <summary>More than this at once isn't a question anyone is having — it's a dump.</summary>
    public const int MaxCount = 5;

    /// <summary>The extensions the picker opens for.</summary>
    public static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".gif", ".webp", ".pdf", ".txt"];

    /// <summary>
    /// A file counts as a picture only by its MIME type starting with "image/", in any case;
    /// everything else is treated as a document to read text from.
    /// </summary>
    public static bool IsImage(OutgoingAttachment file) => file.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
    public static List<OutgoingAttachment> Images(List<OutgoingAttachment> files) => files.Where(IsImage).ToList();

    /// <summary>Turns the documents into the words themselves, ready to be kept.</summary>
    public static string? PdfText(List<OutgoingAttachment> files)
    {
        var parts = new List<string>();
        foreach (var file in files.Where(f => !IsImage(f)))
        {
            // Only an exact "text/plain" is decoded as UTF-8. Every other non-picture goes through
            // the PDF reader below.
            var text = file.MimeType == "text/plain" ? Encoding.UTF8.GetString(file.Data) : PdfText(file.Data);
            text = text.Trim();
            // A file with no text still gets a line naming it. Text over 30000 characters keeps
            // only its first 30000.
            parts.Add(text.Length == 0
                ? $"(“{file.Filename}” has no text that could be read, such as a scan.)"
                : $"The file “{file.Filename}”:\n\n{(text.Length > 30000 ? text[..30000] : text)}");
        }
        // Null when there were no documents, for instance when only pictures were attached.
        return parts.Count == 0 ? null : string.Join("\n\n", parts);
    }

    /// <summary>A PDF's pages are drawn text in a form most of it never meant to be read
    /// as, but the words are in there: in every piece between parentheses, lifted from
    /// wherever a page hid it. That is enough for what a question needs; anyone who needs
    /// more can convert the file first.</summary>
    static string PdfText(byte[] data)
    {
        // Any failure comes back as "", which the caller above reports as a file with no readable
        // text.
        try
        {
            // Latin-1 maps each byte to exactly one character, so decoding never fails on binary
            // content.
            var raw = Encoding.Latin1.GetString(data);
            var words = new StringBuilder();
            // A string on its own is a line; several in a pair of brackets (the “TJ”
            // operators) are one word broken apart to be set with different spacing.
            foreach (Match line in Regex.Matches(raw, @"\(((?:\\.|[^\\)])*)\)\s*Tj|\[((?:\([^)]*\)|[^\]])*)\]\s*TJ"))
            {
                // Group 1 is a single Tj string. Otherwise group 2 holds the TJ array, where only
                // the parenthesised strings are kept and the spacing numbers between them are
                // dropped.
                if (line.Groups[1].Success) words.Append(line.Groups[1].Value);
                else foreach (Match part in Regex.Matches(line.Groups[2].Value, @"\(((?:\\.|[^\\)])*)\)"))
                    words.Append(part.Groups[1].Value);
                // The space after each operator keeps neighbouring strings from running together.
                words.Append(' ');
            }
            // Only the \n, \( and \) escapes are undone. Runs of spaces and tabs collapse to one
            // space, so "a \t b" becomes "a b".
            return Regex.Replace(words.ToString().Replace("\\n", "\n").Replace("\\(", "(").Replace("\\)", ")"), @"[ \t]+", " ");
        }
        catch (Exception) { return ""; }
    }
    /// <summary>Brings a file in only if it's one of what the picker offers — what a drop
    /// brings as well as what the button does, so there's no way to sneak something in.</summary>
    public static OutgoingAttachment? Load(string name, byte[] data)
    {
        var mime = OutgoingAttachment.TypeFor(name);
        // The check is on the lowercased extension, so ".PNG" is accepted. Anything not in
        // Extensions returns null.
        return Extensions.Contains(Path.GetExtension(name).ToLowerInvariant()) ? new(name, mime, data) : null;
    }
}
