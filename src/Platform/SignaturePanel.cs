using System.Net;
using System.Text.RegularExpressions;
using Obdevel.Mail;

namespace Obdevel.Platform;

/// The text sizes a signature can use, by name; Normal leaves the size unset.
static class SignatureTextSizes
{
    public static readonly (string Name, double? Points)[] All = new (string, double?)[] { ("Small", 12), ("Normal", null), ("Large", 18), ("Huge", 24) };
}

/// Turns something typed or copied into a link's address, if it is one: a web or email address,
/// a phone number or an address that already has a scheme.
static class SignatureLink
{
    public static string? Address(string typed)
    {
        var trimmed = typed.Trim();
        // Text with a space is only a link when it is a phone number, such as "+1 (555) 010-9999".
        if (trimmed.Length == 0 || (trimmed.Contains(' ') && !IsPhone(trimmed))) return null;   // "See the site" isn't a link
        if (Regex.IsMatch(trimmed, @"^[a-zA-Z][a-zA-Z0-9+.-]*:")) return trimmed;               // https://, mailto:, tel:, ...
        if (Regex.IsMatch(trimmed, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return $"mailto:{trimmed}";
        // The tel: address keeps only digits and the plus sign, so "+1 (555) 010-99" becomes
        // "tel:+155501099".
        if (IsPhone(trimmed)) return "tel:" + new string(trimmed.Where(c => char.IsDigit(c) || c == '+').ToArray());
        // Text without a dot, such as "hello", is not treated as a web address.
        if (!trimmed.Contains('.')) return null;
        return $"https://{trimmed}";
    }

    public static bool IsPhone(string text) =>
        text.Count(char.IsDigit) >= 5 && text.All(c => char.IsDigit(c) || " +-().".Contains(c)) && text.Count(c => c == '+') <= 1;

    /// The text a link's address shows as, dropping a leading mailto: or tel:.
    public static string Shown(string address)
    {
        foreach (var prefix in new[] { "mailto:", "tel:" })
            if (address.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return address[prefix.Length..];
        return address;
    }
}

/// Whether text coloured from a colour picker can be read against the background it may be shown
/// on: a colour too close to a white or a dark canvas gets flagged.
static class SignatureContrast
{
    public enum Background { White, Dark }

    /// WCAG contrast ratio -- 1 (identical) to 21 (black on white).
    static double Ratio(double a, double b)
    {
        // The ratio is the same whichever of the two luminances is passed first.
        var (light, dark) = (Math.Max(a, b), Math.Min(a, b));
        return (light + 0.05) / (dark + 0.05);
    }

    /// Relative luminance of a #RRGGBB color, 0 (black) to 1 (white), or null for anything else.
    /// Straight from WCAG: each channel linearised from its sRGB gamma, then weighted for how
    /// bright the eye finds each one.
    public static double? Luminance(string hex)
    {
        // For example, 128/255 ≈ 0.502 becomes about 0.216 once linearised.
        static double Channel(int c) { var s = c / 255.0; return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4); }
        var digits = hex.TrimStart('#');
        // Anything that isn't exactly six hex digits, like "#FFF" or a colour name, gives null.
        if (digits.Length != 6 || !int.TryParse(digits, System.Globalization.NumberStyles.HexNumber, null, out var value)) return null;
        return 0.2126 * Channel((value >> 16) & 0xFF) + 0.7152 * Channel((value >> 8) & 0xFF) + 0.0722 * Channel(value & 0xFF);
    }

    // A colour that isn't clearly apart from the background hardly shows at all: light blue on
    // white, or light grey on the dark canvas. The contrast ratio says which background it's too
    // close to -- null where the colour reads fine on both.
    public static Background? HardToRead(string hex)
    {
        if (Luminance(hex) is not { } colour) return null;
        // Compared against white (1.0): any colour with luminance above 0.475 gives a ratio under
        // 2.
        if (Ratio(colour, 1) < 2) return Background.White;
        // Compared against the dark canvas #1E1E1E, whose luminance is about 0.013: any colour
        // below about 0.076 gives a ratio under 2. Light is tested first, and the two ranges never
        // overlap.
        if (Ratio(colour, Luminance("#1E1E1E")!.Value) < 2) return Background.Dark;
        return null;
    }

    /// The background the first coloured piece of text is too close to, leaving out empty pieces
    /// and highlighted ones, which bring their own background.
    public static Background? Faint(IEnumerable<SignaturePiece> pieces) =>
        pieces.Where(p => p.Color is { } c && p.Text.Trim().Length > 0 && p.Highlight is null)
              .Select(p => HardToRead(p.Color!))
              .FirstOrDefault(b => b is not null);
}

/// Turns web addresses in already-escaped text into links.
static class MailLinks
{
    public static string Linkify(string escaped) => Regex.Replace(escaped, @"\b(https?://[^\s<>""]+|www\.[^\s<>""]+)",
        m => $"<a href=\"{(m.Value.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + m.Value : m.Value)}\">{m.Value}</a>");
}

/// A signature as html: what the editor shows, what gets sent, the text read back out of it,
/// and what in pasted html won't work in email.
static class SignatureHtml
{
    /// What the editing field shows: links made from what's typed, and each picture shown from
    /// its own data rather than its cid:, which only means something inside a message.
    public static string Editable(List<SignaturePiece> pieces)
    {
        // The text is escaped before it is linkified, so typed angle brackets never become markup.
        // Two spaces become a space and &nbsp;, because html would otherwise fold a run of spaces
        // into one.
        var (html, pictures) = SignaturePiece.Html(pieces, line => MailLinks.Linkify(WebUtility.HtmlEncode(line)).Replace("  ", " &nbsp;"));
        // InlineId has angle brackets around it, and [1..^1] drops them to give the cid: form the
        // html uses; a picture's cid: is swapped for its own data as base64.
        foreach (var attachment in pictures) html = html.Replace("cid:" + attachment.InlineId[1..^1], "data:" + attachment.MimeType + ";base64," + Convert.ToBase64String(attachment.Data));
        return html;
    }

    /// What gets sent: each embedded picture becomes an inline attachment, and the html points to
    /// it by the cid: address it was given.
    public static (string Html, List<OutgoingAttachment> Pictures) ForSending(string html)
    {
        var pictures = new List<OutgoingAttachment>();
        // Body runs first, so the page wrapper, scripts and handlers are gone before any picture
        // is taken out. Only png, jpeg, gif and webp are matched, and any other data: address
        // stays in the html.
        return (Regex.Replace(Body(html), @"(?i)data:(image/(?:png|jpe?g|gif|webp));base64,([A-Za-z0-9+/=\s]+)", m =>
        {
            try   // a picture whose data won't decode is left where it is, not sent as nothing
            {
                // Base64 may be wrapped over lines in pasted html; Convert.FromBase64String is
                // handed the data with that whitespace removed.
                var data = Convert.FromBase64String(new string(m.Groups[2].Value.Where(c => !char.IsWhiteSpace(c)).ToArray()));
                // "image/jpg" is turned into "image/jpeg" here, and then "image/jpeg" gives
                // logo.jpg while "image/png" gives logo.png.
                var subtype = m.Groups[1].Value.ToLowerInvariant().Replace("jpg", "jpeg");
                var attachment = new OutgoingAttachment(subtype.EndsWith("jpeg", StringComparison.Ordinal) ? "logo.jpg" : "logo." + subtype.Split('/')[1], subtype, data)
                { InlineId = $"<signature-{Guid.NewGuid().ToString().ToLowerInvariant()}@obdevel>" };
                pictures.Add(attachment);
                return "cid:" + attachment.InlineId[1..^1];
            }
            catch (FormatException) { return m.Value; }
        }), pictures);
    }

    /// The part of a pasted html worth keeping: inside a whole page, only what's within its body,
    /// and never its scripts or click handlers.
    public static string Body(string html)
    {
        var cut = Regex.Match(html, @"(?is)<body\b[^>]*>");
        if (cut.Success)
        {
            // Everything up to and including the opening body tag is cut away; when there is no
            // body tag, the whole text is kept.
            html = html[(cut.Index + cut.Length)..];
            if (Regex.Match(html, @"(?i)</body\s*>") is { Success: true } end) html = html[..end.Index];
        }
        html = Regex.Replace(html, @"(?is)<script\b.*?</script\s*>", "");
        // This removes an on...= attribute whether its value is in double quotes, single quotes or
        // has no quotes at all.
        return Regex.Replace(html, @"(?i)\son[a-z]+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", "").Trim();
    }

    /// The words in it, a line per paragraph or break, with nothing about its fonts or sizes or
    /// links. Tags and entities are dropped, and blank lines with them.
    public static List<SignaturePiece> Pieces(string html)
    {
        // Style, head and title elements go along with their contents, since stripping only their
        // tags would leave the CSS and title as words.
        var stripped = Regex.Replace(Body(html), @"(?is)<(style|head|title)[^>]*>.*?</\1\s*>", "");   // a pasted page's stylesheet and title aren't part of what it says
        stripped = Regex.Replace(stripped, @"(?i)<img\b[^>]*>", "");
        stripped = Regex.Replace(stripped, @"(?i)<\s*(br|/p|/div|/tr|/li|/h\d|/table)[^>]*>", "\n");   // block markup ends a line
        // A table cell's end becomes a space, so cells in one row read as one line rather than
        // running into each other.
        stripped = Regex.Replace(stripped, @"(?i)</td\s*>", " ");
        stripped = Regex.Replace(stripped, "<[^>]+>", "");
        // The decode happens after the tags are gone, so an encoded &lt; turns into text and
        // cannot start a new tag. Non-breaking spaces are made ordinary, so the trimming and
        // collapsing below treat them as spaces.
        var text = WebUtility.HtmlDecode(stripped)
            .Replace('\u00A0', ' ').Replace("\r\n", "\n").Split('\n').Select(l => Regex.Replace(l, @"[ \t]+", " ").Trim()).Where(l => l.Length > 0);
        // The result is always a single piece holding every line, joined by \n; when nothing is
        // left, that piece's Text is empty.
        return new() { new SignaturePiece { Text = string.Join("\n", text) } };
    }

    /// What in it won't work in email, and what to do about it.
    public static List<string> Problems(string html)
    {
        var problems = new List<string>();
        var pictureSources = Regex.Matches(html, @"(?i)<img\b[^>]*?\ssrc\s*=\s*[""']([^""']*)[""']").Select(m => m.Groups[1].Value.Trim()).ToList();
        if (pictureSources.Any(s => s.StartsWith("cid:", StringComparison.OrdinalIgnoreCase)))
            problems.Add("A picture points to “cid:”, which only works inside the email it was copied from. Add it from a file or a web address instead.");
        // Only the first picture with an address that isn't on the web is reported, and an empty
        // src shows as "(empty)".
        if (pictureSources.FirstOrDefault(s => !new[] { "https://", "http://", "data:", "cid:" }.Any(p => s.StartsWith(p, StringComparison.OrdinalIgnoreCase))) is { } stray)
            problems.Add($"A picture's address, “{(stray.Length == 0 ? "(empty)" : stray)}”, isn't on the web, so people won't see it. Use its full https:// address.");
        if (pictureSources.Any(s => s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
            problems.Add("A picture's address starts with http://, which some mail apps block. Use https:// if the site has it.");
        if (Regex.IsMatch(html, @"(?i)<script\b|\son[a-z]+\s*=")) problems.Add("Scripts and click actions are taken out: mail apps don't run them.");
        if (Regex.IsMatch(html, @"(?i)<(form|iframe|video|audio|object|embed)\b")) problems.Add("Forms, frames, videos and sounds don't work in email; most mail apps leave them out.");
        // Stylesheets loaded from outside count first, so a page with both those and a style block
        // gets a single message.
        if (Regex.IsMatch(html, @"(?i)<link\b[^>]*stylesheet|@import\b")) problems.Add("Styles loaded from another file are ignored by most mail apps. Put them on the tags themselves, with style=\"…\".");
        else if (Regex.IsMatch(html, @"(?i)<style\b")) problems.Add("Gmail and Outlook ignore some of a <style> block. Styles on the tags themselves, with style=\"…\", work everywhere.");
        // Pictures embedded in the html travel with every email; a few hundred KB each time adds up.
        var inlineImages = Regex.Matches(html, @"(?i)data:image/[a-z+]+;base64,([A-Za-z0-9+/=\s]+)").Sum(m => m.Groups[1].Length * 3 / 4);
        if (inlineImages > 200_000) problems.Add($"Its pictures add {inlineImages / 1000} KB to every email. Smaller pictures, or ones on the web, keep emails quick to send and open.");
        return problems;
    }

    /// <summary>
    /// Layouts built from tables, pictures, floats or inline-block, flex or grid would lose their
    /// shape as plain text.
    /// </summary>
    public static bool KeepsAsHtml(string html) =>
        Regex.IsMatch(html, @"(?i)<table\b|<img\b|float\s*:|display\s*:\s*(inline-block|flex|grid)");

    /// Pictures that point to files on this computer reach no one else's inbox, so they are
    /// embedded into the html while the files are still there. Pictures of 2 MB or more stay
    /// where they are -- embedding them makes mail too heavy to send.
    public static string EmbeddingPictures(string html, string folder) => Regex.Replace(html, @"(?i)(<img\b[^>]*?\ssrc\s*=\s*[""'])([^""']+)([""'])", m =>
    {
        var source = m.Groups[2].Value;
        // Addresses that are already on the web or embedded are left as they are; every other one
        // is taken to be a file path.
        if (new[] { "http://", "https://", "data:", "cid:" }.Any(p => source.StartsWith(p, StringComparison.OrdinalIgnoreCase))) return m.Value;
        try
        {
            // A relative src is read against folder, with %-escapes undone and / turned into the
            // platform's own separator.
            var local = source.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(source).LocalPath : Path.Combine(folder, Uri.UnescapeDataString(source).Replace('/', Path.DirectorySeparatorChar));
            var file = new FileInfo(local);
            // A missing file, or one of 2,000,000 bytes or more, leaves the tag just as it was.
            if (!file.Exists || file.Length >= 2_000_000) return m.Value;
            // Any extension not listed here is labelled image/png.
            var subtype = file.Extension.ToLowerInvariant() switch { ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".webp" => "image/webp", _ => "image/png" };
            return m.Groups[1].Value + "data:" + subtype + ";base64," + Convert.ToBase64String(File.ReadAllBytes(local)) + m.Groups[3].Value;
        }
        catch (Exception) { return m.Value; }
    });
}

static class StorePackage
{
    public const string ProductId = "YOUR_STORE_PRODUCT_ID";
    public static readonly Uri StorePage = new("ms-windows-store://pdp/?productid=" + ProductId);
    public static readonly Uri StoreUpdates = new("ms-windows-store://downloadsandupdates");

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, char[]? packageFullName);
    /// <summary>
    /// This is APPMODEL_ERROR_NO_PACKAGE. Any other result counts as packaged, including the
    /// buffer-too-small error that comes back for a zero-length buffer.
    /// </summary>
    private const int AppModelErrorNoPackage = 15700;

    // Read once at startup.
    public static bool IsPackaged { get; } = DetectPackaged();

    static bool DetectPackaged()
    {
        // The call can throw where kernel32 lacks the function, and in that case the app is
        // treated as unpackaged.
        try
        {
            uint length = 0;
            return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
        }
        catch (Exception) { return false; }
    }

    /// The file to start the app from: a packaged copy through its alias in WindowsApps where
    /// that exists, otherwise this process's own file.
    public static string Executable
    {
        get
        {
            if (IsPackaged)
            {
                var copy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "Obdevel.email.exe");
                if (File.Exists(copy)) return copy;
            }
            // ProcessPath can be null, and the fallback is the exe's name in the app's base
            // folder.
            return Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Obdevel.email.exe");
        }
    }
}
