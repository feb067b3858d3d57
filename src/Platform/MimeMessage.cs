/*
 * Parses a raw email byte array into its headers, its first plain-text body, its first HTML body
 * and a list of attachments. Parse splits the top-level headers from the body and stores decoded
 * copies of them. It then hands the same undecoded header list to Walk, which recurses through
 * multipart boundaries using Parts and Split and sorts each leaf part into a body or an
 * attachment. Split, Parts and Decode read bytes as Latin-1 so that each byte maps to one char and
 * back without change. Further helpers parse Content-Type style parameters (including RFC 2231
 * sections), address lists and the List-Unsubscribe link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Obdevel.Platform;

/// <summary>
/// Just enough MIME for email as it arrives: the plain/html alternatives,
/// attachments, and inline images.
/// </summary>
sealed partial class MimeMessage
{
    /// <summary>
    /// Walk fills Plain and Html at most once each, from the first non-attachment text/plain and
    /// text/html parts it meets.
    /// </summary>
    public string Plain { get; private set; }
    public string Html { get; private set; }

    /// <summary>Decoded headers, folded lines joined; of duplicates the first is kept.</summary>
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<MimeAttachment> Attachments { get; } = [];

    /// <summary>
    /// To and Cc parse the header again on every access and return a new list each time.
    /// </summary>
    public List<MailAddress> To => Addresses(Header("To"));
    public List<MailAddress> Cc => Addresses(Header("Cc"));

    public string Header(string name) => Headers.TryGetValue(name, out var value) ? value : null;

    public string Unsubscribe
    {
        get
        {
            // Collects the contents of every <...> in List-Unsubscribe; a missing header gives no
            // links and so a null result.
            var links = AngleLinks().Matches(Header("List-Unsubscribe") ?? "")
                .Select(m => m.Groups[1].Value.Trim()).ToList();
            return links.FirstOrDefault(l => l.StartsWith("https:", StringComparison.OrdinalIgnoreCase) || l.StartsWith("http:", StringComparison.OrdinalIgnoreCase))
                ?? links.FirstOrDefault(l => l.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase));
        }
    }

    public static MimeMessage Parse(byte[] raw)
    {
        var message = new MimeMessage();
        var (headers, body) = Split(raw);
        // Only the stored copies are passed through DecodeWords; Walk still gets the raw values,
        // so Content-Type parameters are parsed before any word decoding.
        foreach (var (name, value) in headers) message.Headers.TryAdd(name, MimeText.DecodeWords(value));
        message.Walk(headers, body, 0);
        return message;
    }

    /// <summary>
    /// A multipart part with no boundary parameter, or one reached at depth 20, is not split; it
    /// falls through to the last branch and is added as an attachment.
    /// </summary>
    void Walk(List<(string Name, string Value)> headers, byte[] body, int depth)
    {
        // Returns the first matching header's value, or null when there is none, since the default
        // tuple's Value is null.
        string Find(string name) =>
            headers.FirstOrDefault(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

        // A missing Content-Type counts as text/plain, so a bare single-part message becomes
        // Plain.
        var (type, parameters) = ContentType(Find("Content-Type") ?? "text/plain");
        var (disposition, dispositionParameters) = ContentType(Find("Content-Disposition") ?? "");
        // A missing encoding counts as 7bit, which Decode returns unchanged.
        var encoding = (Find("Content-Transfer-Encoding") ?? "7bit").Trim().ToLowerInvariant();

        if (type.StartsWith("multipart/", StringComparison.Ordinal) &&
            parameters.TryGetValue("boundary", out var boundary) && depth < 20)
        {
            foreach (var part in Parts(body, boundary))
            {
                var (h, b) = Split(part);
                Walk(h, b, depth + 1);
            }
            return;
        }

        var data = Decode(body, encoding);
        // The Content-Disposition filename wins over the Content-Type name parameter.
        var filename = dispositionParameters.GetValueOrDefault("filename") ?? parameters.GetValueOrDefault("name");
        filename = filename != null ? MimeText.DecodeWords(filename) : null;
        // Only surrounding whitespace and angle brackets are removed, so "<img1@x>" is stored as
        // "img1@x".
        var contentId = Find("Content-ID")?.Trim().Trim('<', '>');

        var isText = type.StartsWith("text/", StringComparison.Ordinal);
        // An image/png part with no disposition and no filename is still an attachment by the
        // third test, while a text part with a filename stays a body candidate unless its
        // disposition says attachment.
        var isAttachment = disposition == "attachment" ||
            (filename != null && !isText) ||
            (!isText && !type.StartsWith("multipart/", StringComparison.Ordinal));
        // A second non-attachment text/html part fails this test and reaches the text branch
        // below, where it is dropped without being stored.
        if (!isAttachment && type == "text/html" && Html == null)
        {
            Html = MimeText.Decode(data, parameters.GetValueOrDefault("charset"));
            return;
        }
        if (!isAttachment && type == "text/plain" && Plain == null)
        {
            Plain = MimeText.Decode(data, parameters.GetValueOrDefault("charset"));
            return;
        }
        if (!isAttachment && isText)
        {
            // Text types other than plain and HTML are kept as non-inline attachments; for example
            // an unnamed text/calendar part becomes "attachment.ics".
            if (type != "text/plain" && type != "text/html")
                Attachments.Add(new MimeAttachment(filename ?? "attachment" + Extension(type),
                    type, data, contentId, false));
            return;
        }
        // Inline needs all three conditions: a Content-ID, an image type and a disposition other
        // than attachment.
        var inline = contentId != null && type.StartsWith("image/", StringComparison.Ordinal) && disposition != "attachment";
        Attachments.Add(new MimeAttachment(
            filename ?? (type == "message/rfc822" ? "Message.eml" : "attachment" + Extension(type)),
            type, data, contentId, inline));
    }

    /// <summary>
    /// Types not listed give an empty extension, so the name stays plain "attachment".
    /// </summary>
    static string Extension(string type) => type switch
    {
        "text/calendar" => ".ics",
        "application/pdf" => ".pdf",
        "image/png" => ".png",
        "image/jpeg" => ".jpg",
        "image/gif" => ".gif",
        _ => "",
    };

    /// <summary>
    /// Text before the first delimiter is skipped, and the loop stops at a closing delimiter
    /// ("--boundary--") or at a delimiter with no newline after it.
    /// </summary>
    static List<byte[]> Parts(byte[] body, string boundary)
    {
        var parts = new List<byte[]>();
        var text = Encoding.Latin1.GetString(body);
        var marker = "--" + boundary;
        var index = text.IndexOf(marker, StringComparison.Ordinal);
        while (index >= 0)
        {
            var open = text.IndexOf('\n', index);
            if (open < 0 || text.AsSpan(index + marker.Length).StartsWith("--")) break;
            var from = open + 1;
            // Searching for a newline before the marker means later delimiters are only found at
            // the start of a line; with none, the part runs to the end of the body.
            var close = text.IndexOf("\n" + marker, from, StringComparison.Ordinal);
            var end = close < 0 ? text.Length : close;
            var slice = text[from..end];
            // Removes the CR left over from a CRLF line ending before the next delimiter.
            if (slice.EndsWith('\r')) slice = slice[..^1];
            parts.Add(Encoding.Latin1.GetBytes(slice));
            // close + 1 points at the marker just found, so the next pass reads that delimiter
            // line.
            index = close < 0 ? -1 : close + 1;
        }
        return parts;
    }

    /// <summary>
    /// Headers end at the first blank line, whether CRLF or bare LF, whichever comes first; for "A:
    /// 1\n\nbody" the separator is at 4 with skip 2, so the body is "body". With no blank line the
    /// whole input is headers and the body is empty.
    /// </summary>
    static (List<(string Name, string Value)> Headers, byte[] Body) Split(byte[] raw)
    {
        var whole = Encoding.Latin1.GetString(raw);
        var separator = whole.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var skip = 4;
        var plain = whole.IndexOf("\n\n", StringComparison.Ordinal);
        if (separator < 0 || (plain >= 0 && plain < separator))
        {
            separator = plain;
            skip = 2;
        }
        var headerText = separator < 0 ? whole : whole[..separator];
        // The body is sliced from the original bytes; char and byte offsets match because Latin-1
        // gives one char per byte.
        var body = separator < 0 ? Array.Empty<byte>() : raw[(separator + skip)..];
        var folded = new List<(string Name, string Value)>();
        foreach (var line in headerText.Replace("\r\n", "\n").Split('\n'))
        {
            // A continuation line (leading space or tab) is trimmed and appended to the previous
            // header with a single space.
            if ((line.StartsWith(' ') || line.StartsWith('\t')) && folded.Count > 0)
            {
                var (name, value) = folded[^1];
                folded[^1] = (name, value + " " + line.Trim());
                continue;
            }
            var colon = line.IndexOf(':');
            // Lines with no colon, or whose first character is a colon, are ignored.
            if (colon > 0)
                folded.Add((line[..colon].Trim(), line[(colon + 1)..].Trim()));
        }
        // Header bytes are ASCII or RFC 2047; decode as UTF-8 like mail does.
        for (var i = 0; i < folded.Count; i++)
        {
            var (name, value) = folded[i];
            // Byte sequences that are not valid UTF-8 come out as replacement characters.
            folded[i] = (name, Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(value)));
        }
        return (folded, body);
    }

    static byte[] Decode(byte[] body, string encoding)
    {
        switch (encoding)
        {
            case "base64": break;
            case "quoted-printable": return MimeText.QuotedPrintable(body);
            default: return body;
        }
        var text = new string(Encoding.ASCII.GetString(body).Where(c => !char.IsWhiteSpace(c)).ToArray());
        // Cuts to a multiple of four characters, dropping a trailing partial group; ten characters
        // become eight.
        text = text[..(text.Length / 4 * 4)];
        // Base64 that is still malformed yields an empty array instead of throwing.
        try { return Convert.FromBase64String(text); }
        catch (FormatException) { return []; }
    }

    /// <summary>
    /// An empty value gives type "" and no parameters, because SplitParameters always returns at
    /// least one part.
    /// </summary>
    static (string Type, Dictionary<string, string> Parameters) ContentType(string value)
    {
        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var parts = SplitParameters(value);
        var type = parts.Count > 0 ? parts[0].Trim().ToLowerInvariant() : "";
        // Sorted by section number, so sections are joined in numeric order whatever order they
        // arrive in.
        var fragments = new SortedDictionary<int, (string Value, bool Coded)>();
        string fragmentName = null;
        foreach (var part in parts.Skip(1))
        {
            var equals = part.IndexOf('=');
            if (equals <= 0) continue;
            var name = part[..equals].Trim().ToLowerInvariant();
            var raw = part[(equals + 1)..].Trim();
            // Removes one pair of surrounding quotes and turns \" back into a quote.
            if (raw.Length >= 2 && raw[0] == '"' && raw[^1] == '"')
                raw = raw[1..^1].Replace("\\\"", "\"");
            // RFC 2231: name*=charset'lang'percent-encoded, and long values
            // split over name*0, name*1, ... with the first coded.
            var section = Rfc2231Section().Match(name);
            if (section.Success)
            {
                // The first fragment of a coded value carries the charset;
                // the string continues under the base name throughout.
                fragmentName = section.Groups[1].Value;
                // A name with no section number, like "filename*", counts as section 0 and is
                // always treated as coded.
                var number = section.Groups[2].Success ? int.Parse(section.Groups[2].Value) : 0;
                var coded = section.Groups[3].Success || !section.Groups[2].Success;
                fragments[number] = (raw, coded);
            }
            else
            {
                parameters[name] = raw;
            }
        }
        if (fragmentName != null)
        {
            // Coded sections are joined before decoding, so the first section's charset applies
            // throughout and multibyte characters may span sections.
            var anyCoded = fragments.Values.Any(f => f.Coded);
            // The joined value replaces any plain parameter of the same name. Plain sections get %
            // escaped as %25 so they decode literally, and "utf-8''" is added when section 0 is
            // not coded; for example title*0="a%b" and title*1*=%41 become "utf-8''a%25b%41",
            // which decodes to "a%bA".
            parameters[fragmentName] = !anyCoded
                ? string.Concat(fragments.Values.Select(f => f.Value))
                : Rfc2231Decode((fragments.TryGetValue(0, out var head) && head.Coded ? "" : "utf-8''") +
                    string.Concat(fragments.Values.Select(f => f.Coded ? f.Value : f.Value.Replace("%", "%25"))));
        }
        return (type, parameters);
    }

    /// <summary>
    /// Split a header value at its semicolons, honouring quoted strings —
    /// a charset name like "utf-7;x-unicode" must stay one parameter.
    /// </summary>
    static List<string> SplitParameters(string value)
    {
        // Quote characters toggle the quoted state but stay in the output, so a later
        // quote-trimming step still sees them.
        var parts = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        foreach (var character in value)
        {
            if (character == '"') quoted = !quoted;
            if (character == ';' && !quoted) { parts.Add(current.ToString()); current.Clear(); }
            else current.Append(character);
        }
        parts.Add(current.ToString());
        return parts;
    }

    /// <summary>
    /// A charset is read only when the value has two apostrophes; the language between them is
    /// ignored. Otherwise the whole value is decoded as UTF-8.
    /// </summary>
    static string Rfc2231Decode(string value)
    {
        var first = value.IndexOf('\'');
        var second = first >= 0 ? value.IndexOf('\'', first + 1) : -1;
        var charset = second > 0 ? value[..first] : "utf-8";
        var escaped = second > 0 ? value[(second + 1)..] : value;
        var bytes = new List<byte>();
        for (var i = 0; i < escaped.Length; i++)
        {
            // A % not followed by two hex digits is kept as a literal character.
            if (escaped[i] == '%' && i + 2 < escaped.Length &&
                Uri.IsHexDigit(escaped[i + 1]) && Uri.IsHexDigit(escaped[i + 2]))
            {
                bytes.Add(Convert.ToByte(escaped.Substring(i + 1, 2), 16));
                i += 2;
            }
            else
            {
                // Characters that are not escaped are written as their UTF-8 bytes before the
                // whole run is decoded in the chosen charset.
                bytes.AddRange(Encoding.UTF8.GetBytes(escaped[i].ToString()));
            }
        }
        return MimeText.Decode(bytes.ToArray(), charset);
    }

    /// <summary>Address headers' full form: comma-separated <c>Name &lt;user@host&gt;</c>s.</summary>
    public static List<MailAddress> Addresses(string value)
    {
        var addresses = new List<MailAddress>();
        if (string.IsNullOrWhiteSpace(value)) return addresses;
        var chunk = new StringBuilder();
        var quoted = false;
        var brackets = 0;
        var chunks = new List<string>();
        foreach (var character in value)
        {
            if (character == '"') quoted = !quoted;
            else if (character == '<' && !quoted) brackets++;
            else if (character == '>' && !quoted) brackets--;
            if (character == ',' && !quoted && brackets <= 0) { chunks.Add(chunk.ToString()); chunk.Clear(); }
            else chunk.Append(character);
        }
        chunks.Add(chunk.ToString());
        foreach (var raw in chunks.Select(c => c.Trim()).Where(c => c.Length > 0))
        {
            var match = NameAddress().Match(raw);
            // Chunks that match neither the Name <address> form nor contain an @ are dropped
            // without notice.
            if (match.Success)
                addresses.Add(new MailAddress(match.Groups[1].Value.Trim().Trim('"').Trim(), match.Groups[2].Value.Trim()));
            else if (raw.Contains('@'))
                addresses.Add(new MailAddress("", raw.Trim('<', '>', ' ')));
        }
        return addresses;
    }

    [GeneratedRegex("<([^>]+)>")]
    private static partial Regex AngleLinks();

    [GeneratedRegex(@"^(.*)<([^>]+)>\s*$")]
    private static partial Regex NameAddress();

    /// <summary>
    /// Matches "filename*", "filename*0" and "filename*0*": group 1 is the base name, group 2 the
    /// optional section number and group 3 the trailing star that marks a coded section.
    /// </summary>
    [GeneratedRegex(@"^([a-z0-9-]+)\*(?:(\d+))?(\*)?$")]
    private static partial Regex Rfc2231Section();
}
