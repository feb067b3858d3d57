using System.Net;

namespace Obdevel.Platform;

/// <summary>
/// How a signature is laid out.
///
/// It holds the details that go into a signature, and from them makes:
///   - the styled pieces shown in the composer (Pieces)
///   - HTML, when the picture sits beside the text
/// Because both come from the same details, they can’t drift apart.
/// </summary>
internal sealed class SignatureLayout
{
    public enum Kind { Simple, Centered, PhotoBeside }

    public Kind Layout;
    public string Name = "";
    public string JobTitle = "";
    public string Company = "";
    public string Phone = "";
    public string Email = "";
    public string Website = "";
    public string LinkedIn = "";
    public string X = "";
    public string Instagram = "";

    public byte[] Picture;
    public string PictureUrl;
    public double PictureWidth = 64;
    public double PictureHeight = 64;

    public (List<SignaturePiece> Pieces, string Html) Made()
    {
        // Pieces are always made; the HTML is only added for a picture beside the text.
        var pieces = Pieces();
        // Only a layout with a picture beside the text has an HTML version;
        // every other layout comes as the pieces alone.
        return (pieces, Layout == Kind.PhotoBeside && Picture != null ? Html() : null);
    }

    /// <summary>
    /// The lines of a signature, as shown to you. Each line has its own style
    /// and, where a contact has an address, a link.
    /// </summary>
    private List<SignaturePiece> Pieces()
    {
        string align = Layout == Kind.Centered ? "center" : null;
        var pieces = new List<SignaturePiece>();
        void line(List<SignaturePiece> words)
        {
            if (words.Count == 0)
            {
                return;
            }
            if (pieces.Count > 0)
            {
                // A newline piece goes before every line except the first, so empty lines never
                // leave blank gaps.
                pieces.Add(new SignaturePiece { Text = "\n", Align = align });
            }
            pieces.AddRange(words);
        }
        if (Name.Trim().Length > 0)
        {
            line([new SignaturePiece { Text = Name.Trim(), IsBold = true, Size = 18, Align = align }]);
        }
        if (Role.Length > 0)
        {
            line([new SignaturePiece { Text = Role, Color = SecondaryColor, Align = align }]);
        }
        line(Joined(Contacts, align));
        line(Joined(Profiles, align));
        if (Picture != null)
        {
            if (Layout == Kind.PhotoBeside)
            {
                // The picture beside the text, which only HTML can show properly,
                // and which the live preview shows as best it can.
                var photo = new SignaturePiece { PictureURL = PictureUrl, Picture = Picture, Width = PictureWidth, Height = PictureHeight };
                // The picture goes first, with a line break after it only when text follows.
                pieces.InsertRange(0, pieces.Count == 0 ? [photo] : [photo, new SignaturePiece { Text = "\n" }]);
            }
            else
            {
                // On its own line, under the text, so a landscape picture doesn't
                // have to fit in the starting width.
                line([new SignaturePiece { Align = align, PictureURL = PictureUrl, Picture = Picture, Width = PictureWidth, Height = PictureHeight }]);
            }
        }
        return pieces;
    }

    /// <summary>The parts, each with the address it links to, if it has one.</summary>
    private List<(string Text, string Address)> Contacts =>
        new[] { Phone, Email, Website }
            .Select(s => s.Trim())
            .Select(t => (Text: Shown(t), Address: SignatureLink.Address(t)))
            .Where(x => x.Address != null)
            .Select(x => (x.Text, x.Address))
            .ToList();

    /// <summary>
    /// Profiles are shown by their site name, not their address; a profile whose value gives no
    /// link address is dropped.
    /// </summary>
    private List<(string Text, string Address)> Profiles =>
        new[] { (Title: "LinkedIn", Value: LinkedIn), (Title: "X", Value: X), (Title: "Instagram", Value: Instagram) }
            .Select(p => (Text: p.Title, Address: SignatureLink.Address(p.Value.Trim())))
            .Where(x => x.Address != null)
            .Select(x => (x.Text, x.Address))
            .ToList();

    /// <summary>"Job title · Company", which is how a job title line is usually written.</summary>
    private string Role => string.Join(" · ", new[] { JobTitle, Company }.Select(s => s.Trim()).Where(s => s.Length > 0));

    /// <summary>
    /// A row of links, separated by a dot in the secondary colour, so they read
    /// as one row.
    /// </summary>
    private static List<SignaturePiece> Joined(
        List<(string Text, string Address)> links,
        string align)
    {
        var pieces = new List<SignaturePiece>();
        for (var i = 0; i < links.Count; i++)
        {
            if (i > 0)
            {
                pieces.Add(new SignaturePiece { Text = " · ", Color = SecondaryColor, Align = align });
            }
            pieces.Add(new SignaturePiece { Text = links[i].Text, Link = links[i].Address, Align = align });
        }
        return pieces;
    }

    private static string Encode(string text) => WebUtility.HtmlEncode(text);

    private string Html()
    {
        string source;
        if (PictureUrl != null)
        {
            source = Encode(PictureUrl);
        }
        else
        {
            var bytes = Picture ?? [];
            // Bytes starting with FF D8 are labelled JPEG; anything else is labelled PNG, matching
            // the two formats Made produces.
            var mime = bytes.Length > 1 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? "image/jpeg" : "image/png";
            source = "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
        }
        var width = (int)Math.Round(PictureWidth);
        var height = (int)Math.Round(PictureHeight);
        var lines = new List<string>();
        if (Name.Trim().Length > 0)
        {
            lines.Add($"<div style=\"font-weight:bold;font-size:18px\">{Encode(Name.Trim())}</div>");
        }
        if (Role.Length > 0)
        {
            lines.Add($"<div style=\"color:{SecondaryColor}\">{Encode(Role)}</div>");
        }
        var rows = new[] { Contacts, Profiles };
        foreach (var links in rows)
        {
            if (links.Count > 0)
            {
                // Addresses are HTML-encoded, then any remaining double quote is percent-encoded
                // so it can't end the href attribute early.
                lines.Add("<div>"
                    + string.Join($"<span style=\"color:{SecondaryColor}\"> · </span>",
                        links.Select(l => $"<a href=\"{Encode(l.Address).Replace("\"", "%22")}\">{Encode(l.Text)}</a>"))
                    + "</div>");
            }
        }
        // A square picture is shaped as a circle, which is how this is usually
        // meant to look. Anything else keeps its own shape.
        var shape = width == height ? "border-radius:50%;" : "";
        // A table is used so the picture and text sit side by side, split by a grey rule.
        var html = "<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"border-collapse:collapse\">"
            + $"<tr><td style=\"vertical-align:middle;padding-right:14px\"><img src=\"{source}\" width=\"{width}\" height=\"{height}\" alt=\"\" style=\"display:block;border:0;{shape}\"></td>"
            + "<td style=\"vertical-align:middle;padding-left:14px;border-left:1px solid #d0d0d0\">"
            + string.Concat(lines)
            + "</td></tr></table>";
        return html;
    }

    public const string SecondaryColor = "#6B7280";

    /// <summary>
    /// How an address is shown where it is spelled out: without its scheme and
    /// without a trailing slash, which is how people write them.
    /// </summary>
    public static string Shown(string text)
    {
        foreach (var scheme in new[] { "https://", "http://" })
        {
            if (text.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                // Both schemes are checked in turn, but at most one can match, since the text only
                // starts with one of them.
                text = text[scheme.Length..];
            }
        }
        if (text.StartsWith("www.", StringComparison.Ordinal))
        {
            text = text[4..];
        }
        return text.TrimEnd('/');
    }

    public void Set(SignaturePicture picture)
    {
        // The height is kept at least 1 so a zero height can't divide by zero.
        var ratio = picture.Width / Math.Max(picture.Height, 1);
        Picture = picture.Data;
        PictureUrl = picture.WebAddress;
        // Within 10% of square counts as square and is shown at 72 by 72, which the HTML then
        // draws as a circle.
        if (Math.Abs(ratio - 1) < 0.1)
        {
            PictureWidth = PictureHeight = 72;
            return;
        }
        // Long ones don't have to stay this short, so we can show the shape they
        // actually are rather than forcing a square.
        PictureWidth = Math.Min(200, Math.Round(48 * ratio));
        PictureHeight = Math.Min(48, Math.Round(200 / ratio));
    }
}
