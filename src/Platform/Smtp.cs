using System.Globalization;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obdevel.Platform;

/// <summary>A file on its way to a message.</summary>
internal sealed record OutgoingAttachment(string Filename, string MimeType, byte[] Data)
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>The Content-ID the markup points at when it's a picture in the letter, not a file on the side of it.</summary>
    public string? InlineId { get; init; }

    public static string TypeFor(string filename) => System.IO.Path.GetExtension(filename).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".heic" => "image/heic",
        ".txt" => "text/plain",
        ".csv" => "text/csv",
        ".htm" or ".html" => "text/html",
        ".zip" => "application/zip",
        ".doc" => "application/msword",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xls" => "application/vnd.ms-excel",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".ppt" => "application/vnd.ms-powerpoint",
        ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        ".ics" => "text/calendar",
        ".mp4" => "video/mp4",
        ".mov" => "video/quicktime",
        ".mp3" => "audio/mpeg",
        ".eml" => "message/rfc822",
        _ => "application/octet-stream"
    };
}

/// <summary>
/// A message before it's a message: everything that's needed to put one together.
/// </summary>
internal sealed class OutgoingMessage
{
    public OutgoingMessage(MailAddress from)
    {
        From = from;
        // An address without an @ gives its whole text as the domain; Split always returns at
        // least one piece, so the fallback domain is never reached.
        var domain = from.Email.Split('@').LastOrDefault() ?? "obdevel.email";
        MessageId = $"<{Guid.NewGuid().ToString().ToLowerInvariant()}@{domain}>";
    }

    public MailAddress From { get; set; }
    public List<MailAddress> To { get; set; } = [];
    public List<MailAddress> Cc { get; set; } = [];
    public List<MailAddress> Bcc { get; set; } = [];
    public string Subject { get; set; } = "";
    public string PlainText { get; set; } = "";
    public string? Html { get; set; }
    public string? InReplyTo { get; set; }
    public List<string> References { get; set; } = [];
    public List<OutgoingAttachment> Attachments { get; set; } = [];
    public DateTimeOffset Date { get; set; } = DateTimeOffset.Now;
    public string MessageId { get; set; }
    /// <summary>Whether the Bcc header is written into the message's bytes.</summary>
    public bool KeepsBcc { get; set; }
    public Dictionary<string, string> ExtraHeaders { get; } = [];

    public List<string> AllRecipients =>
        To.Concat(Cc).Concat(Bcc).Select(a => a.Email).Where(new HashSet<string>(StringComparer.OrdinalIgnoreCase).Add).ToList();
}

/// <summary>Builds the bytes of a message out of its parts.</summary>
internal static class MimeBuilder
{
    public static byte[] Build(OutgoingMessage message)
    {
        var headers = new List<string>
        {
            "From: " + Address(message.From),
            "Date: " + message.Date.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture) + message.Date.ToString("zzz", CultureInfo.InvariantCulture).Replace(":", ""),
            "Message-ID: " + message.MessageId,
            "Subject: " + EncodeWords(message.Subject),
            "MIME-Version: 1.0",
            "X-Mailer: Obdevel.email"
        };
        if (message.To.Count > 0) headers.Add("To: " + Addresses(message.To));
        if (message.Cc.Count > 0) headers.Add("Cc: " + Addresses(message.Cc));
        // Bcc recipients still get the mail through AllRecipients; the header is left out so the
        // others don't see them.
        if (message.KeepsBcc && message.Bcc.Count > 0) headers.Add("Bcc: " + Addresses(message.Bcc));
        if (message.InReplyTo is not null) headers.Add("In-Reply-To: " + message.InReplyTo);
        if (message.References.Count > 0) headers.Add("References: " + string.Join(' ', message.References));
        foreach (var (name, value) in message.ExtraHeaders) headers.Add(name + ": " + value);

        // From inside out: the text, the same text again as markup, the pictures the markup sends for, and the files.
        var (headerLines, body) = TextPart(message.PlainText, "plain");
        var contentHeaders = headerLines;
        var content = body;
        // Without HTML there's no markup to point at a picture, so a picture with an InlineId goes
        // out as an ordinary file.
        var inline = message.Html is null ? new List<OutgoingAttachment>() : message.Attachments.Where(a => a.InlineId is not null).ToList();
        // Contains compares records by value, so two attachments with equal fields all land on the
        // same side.
        var files = message.Attachments.Where(a => !inline.Contains(a)).ToList();
        if (message.Html is not null)
        {
            var (html, htmlBody) = TextPart(message.Html, "html");
            var boundary = Boundary();
            // Plain text comes first: among alternatives the reader shows the last one it can,
            // which is the HTML.
            content = Multipart([(contentHeaders, content), (html, htmlBody)], boundary);
            contentHeaders = ["Content-Type: multipart/alternative; boundary=\"" + boundary + "\""];
        }
        if (inline.Count > 0)
        {
            var boundary = Boundary();
            // The pictures sit next to the text in a related part so their Content-IDs resolve;
            // the files wrap the whole thing in mixed.
            content = Multipart([(contentHeaders, content), .. inline.Select(InlinePart)], boundary);
            contentHeaders = ["Content-Type: multipart/related; boundary=\"" + boundary + "\""];
        }
        if (files.Count > 0)
        {
            var boundary = Boundary();
            content = Multipart([(contentHeaders, content), .. files.Select(AttachmentPart)], boundary);
            contentHeaders = ["Content-Type: multipart/mixed; boundary=\"" + boundary + "\""];
        }

        // Only the outer content headers go with the message headers; an empty line ends the
        // headers.
        var text = string.Join("\r\n", headers.Concat(contentHeaders).Select(Fold)) + "\r\n\r\n" + content;
        return Encoding.UTF8.GetBytes(text);
    }

    private static (List<string> Headers, string Body) TextPart(string text, string subtype) => (
        ["Content-Type: text/" + subtype + "; charset=\"utf-8\"", "Content-Transfer-Encoding: quoted-printable"],
        QuotedPrintable(text));

    private static (List<string> Headers, string Body) AttachmentPart(OutgoingAttachment attachment)
    {
        var name = attachment.Filename;
        // A double quote would end a quoted name early, so a name holding one is treated like a
        // non-ASCII name.
        var ascii = name.All(c => c < 128 && c != '"');
        // A plain name goes in quotes; any other is percent-encoded and left out of the Content-Type.
        var disposition = ascii ? $"attachment; filename=\"{name}\"" : $"attachment; filename*=UTF-8''{Uri.EscapeDataString(name)}";
        var type = ascii ? $"; name=\"{name}\"" : "";
        return (["Content-Type: " + attachment.MimeType + type, "Content-Disposition: " + disposition, "Content-Transfer-Encoding: base64"],
            Base64Lines(attachment.Data));
    }

    /// <summary>A picture that's meant to be looked at in the letter, in a part of its own that the markup
    /// refers to by its Content-ID.</summary>
    private static (List<string> Headers, string Body) InlinePart(OutgoingAttachment picture)
    {
        // A name that can't be written plainly is replaced by "picture"; the markup finds the
        // picture by its Content-ID, not its name.
        var name = picture.Filename.All(c => c < 128 && c != '"') ? picture.Filename : "picture";
        return (
        [$"Content-Type: {picture.MimeType}; name=\"{name}\"", "Content-Disposition: inline; filename=\"" + name + "\"",
            "Content-ID: " + picture.InlineId, "Content-Transfer-Encoding: base64"], Base64Lines(picture.Data));
    }

    private static string Base64Lines(byte[] data)
    {
        var text = Convert.ToBase64String(data);
        // Room for the base64 text plus a CRLF every 76 characters.
        var lines = new StringBuilder(text.Length + text.Length / 76 * 2);
        for (var i = 0; i < text.Length; i += 76)
        {
            if (i > 0) lines.Append("\r\n");
            lines.Append(text, i, Math.Min(76, text.Length - i));
        }
        return lines.ToString();
    }

    private static string Multipart(IEnumerable<(List<string> Headers, string Body)> parts, string boundary)
    {
        var sb = new StringBuilder();
        foreach (var (headers, body) in parts)
        {
            sb.Append("--").Append(boundary).Append("\r\n");
            sb.Append(string.Join("\r\n", headers)).Append("\r\n\r\n");
            sb.Append(body).Append("\r\n");
        }
        return sb.Append("--").Append(boundary).Append("--\r\n").ToString();
    }

    private static string Boundary() => "obdevel-" + Guid.NewGuid().ToString("N");

    /// <summary>A name and an address - a name that needs encoding or quoting gets it, and one that doesn't stays plain.</summary>
    public static string Address(MailAddress address)
    {
        if (string.IsNullOrWhiteSpace(address.Name)) return address.Email;
        var name = EncodeWords(address.Name);
        if (name != address.Name) return name + " <" + address.Email + ">";
        // These characters mean something in an address header, so such a name goes in quotes,
        // with its own quotes escaped.
        return address.Name.Any(c => ",;:<>@\"()[]\\.".Contains(c))
            ? $"\"{address.Name.Replace("\"", "\\\"")}\" <{address.Email}>"
            : address.Name + " <" + address.Email + ">";
    }

    private static string Addresses(IEnumerable<MailAddress> list) => string.Join(", ", list.Select(Address));

    /// <summary>A header value as UTF-8 encoded words when it holds anything beyond printable ASCII;
    /// printable ASCII is returned as is.</summary>
    public static string EncodeWords(string text)
    {
        // Control characters, including tab, also send the text to encoding.
        if (text.All(c => c >= ' ' && c < 127)) return text;
        // Cut where a word won't run past 45 bytes, so one never comes out too long to be one.
        var parts = new List<string>();
        var current = new StringBuilder();
        foreach (var rune in text.EnumerateRunes())
        {
            // Candidate is built from the runes so far plus this one; a rune is never split across
            // two words, so each word decodes to whole characters.
            var candidate = current + rune.ToString();
            // 45 bytes make 60 base64 characters, which with the 12 of "=?utf-8?B?" and "?=" gives
            // 72, under the 75 an encoded word may run to.
            if (Encoding.UTF8.GetByteCount(candidate) > 45) { parts.Add(current.ToString()); current.Clear(); }
            current.Append(rune);
        }
        parts.Add(current.ToString());
        // Words are joined by spaces so Fold can break between them; a decoder drops the space
        // between two adjacent encoded words.
        return string.Join(" ", parts.Where(p => p.Length > 0)
            .Select(p => "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(p)) + "?="));
    }

    /// <summary>The text as quoted-printable UTF-8 - a byte goes over as itself where it may, as an "=41"
    /// escape where it can't, with soft breaks keeping lines short; CRLF and LF both become CRLF.</summary>
    public static string QuotedPrintable(string text)
    {
        var output = new StringBuilder();
        // Lone CR is left in the text and escaped as =0D; only CRLF and LF count as line ends.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            var bytes = Encoding.UTF8.GetBytes(lines[lineIndex]);
            var used = 0;
            for (var i = 0; i < bytes.Length; i++)
            {
                var b = bytes[i];
                var lastOnLine = i == bytes.Length - 1;
                // Bytes 33-126 pass as themselves except '=' (61), which would read as the start
                // of an escape; a tab or space passes only mid-line, since one at the end of a
                // line may be stripped in transit, so it goes as =09 or =20.
                var token = b is >= 33 and <= 126 and not 61 || (b is 9 or 32 && !lastOnLine)
                    ? ((char)b).ToString() : $"={b:X2}";
                // 75 characters plus the "=" of a soft break keeps each line at 76; a
                // three-character escape moves to the next line whole, never split.
                if (used + token.Length > 75) { output.Append("=\r\n"); used = 0; }
                output.Append(token);
                used += token.Length;
            }
            if (lineIndex < lines.Length - 1) output.Append("\r\n");
        }
        return output.ToString();
    }

    /// <summary>Breaks a long header line at a space, where a header is allowed to continue onto the next line.</summary>
    private static string Fold(string line)
    {
        // 78 is the recommended line length for headers; shorter lines are left untouched.
        if (line.Length <= 78) return line;
        var output = new StringBuilder();
        var current = new StringBuilder();
        foreach (var word in line.Split(' '))
        {
            // A continuation line starts with the space kept in front of its first word; a single
            // word longer than the limit stays whole on a line of its own.
            if (current.Length > 0 && current.Length + word.Length + 1 > 76)
            { output.Append(current).Append("\r\n"); current.Clear().Append(' ').Append(word); }
            else { if (current.Length > 0) current.Append(' '); current.Append(word); }
        }
        return output.Append(current).ToString();
    }
}

/// <summary>Hands a message in for sending.</summary>
internal static class SmtpSender
{
    /// <summary>Asks the server for delivery of a message another part has already put together; the headers and attachments are its business, not ours.</summary>
    public static async Task Send(MailAccount account, string password, byte[] message, string from, IReadOnlyList<string> recipients)
    {
        await using var smtp = await MailServerProbe.OpenSmtp(account.Outgoing, account.Username, password);
        // Each command's reply is read before the next goes out; SMTP is not a thing to get ahead of yourself on.
        var utf8 = smtp.Capabilities.Any(c => c.StartsWith("SMTPUTF8", StringComparison.OrdinalIgnoreCase)) ? " SMTPUTF8" : "";
        var size = smtp.Capabilities.Any(c => c.StartsWith("SIZE", StringComparison.OrdinalIgnoreCase)) ? $" SIZE={message.Length}" : "";
        await Expect(smtp, $"MAIL FROM:<{from}>{size}{utf8}", 250, "The server didn't accept the sender address.");
        foreach (var recipient in recipients)
        {
            await smtp.Send("RCPT TO:<" + recipient + ">");
            var (code, lines) = await MailServerProbe.SmtpReply(smtp);
            // 251 means the server will forward the mail, which counts as accepted; the first
            // refused recipient stops the send before DATA.
            if (code is not (250 or 251))
                throw new AccountException("The server refused " + recipient + ": " + (MailServerProbe.ServerReason(string.Join(" ", lines)) ?? "it can't be delivered to."));
        }
        await Expect(smtp, "DATA", 354, "The server wouldn't take the message.");
        await smtp.Write(DotStuffed(message));
        // The CRLF in front ends the message's last line, since Build doesn't end the body with
        // one; a body that does end in CRLF gets an extra empty line.
        await smtp.Write(Encoding.ASCII.GetBytes("\r\n.\r\n"));
        var (done, reply) = await MailServerProbe.SmtpReply(smtp);
        if (done != 250) throw new AccountException("The message wasn't sent: " + (MailServerProbe.ServerReason(string.Join(" ", reply)) ?? "the server refused it."));
        // The reply to QUIT isn't read.
        try { await smtp.Send("QUIT"); } catch { /* The mail has gone; a failed goodbye isn't worth a message. */ }
    }

    private static async Task Expect(MailServerProbe.Connection connection, string command, int code, string problem)
    {
        await connection.Send(command);
        var (got, lines) = await MailServerProbe.SmtpReply(connection);
        if (got != code) throw new AccountException((problem + " " + MailServerProbe.ServerReason(string.Join(" ", lines))).Trim());
    }

    /// <summary>A line of the message that begins with a full stop would end the message there, so each such stop is doubled.</summary>
    private static byte[] DotStuffed(byte[] message)
    {
        var output = new List<byte>(message.Length + 64);
        var startOfLine = true;
        foreach (var b in message)
        {
            // The previous byte being LF marks a line start, and the message's first byte counts
            // as one; a dot there gets a second dot, which the server removes.
            if (startOfLine && b == (byte)'.') output.Add((byte)'.');
            output.Add(b);
            startOfLine = b == (byte)'\n';
        }
        return output.ToArray();
    }
}

/// <summary>Changes the messages in a folder the server keeps.</summary>
internal static class ImapWriter
{
    public static async Task Append(MailAccount account, string password, string path, byte[] message, string flags)
    {
        await using var session = await ImapSession.Open(account.Incoming, account.Username, password);
        var done = await session.Append(path, flags, message);
        if (!done.Ok) throw new AccountException("Couldn't save to " + ModifiedUtf7.Decode(path) + " on the server.");
    }

    /// <summary>Takes the messages with the given Message-ID out of a folder.</summary>
    public static async Task RemoveByMessageId(MailAccount account, string password, string path, string messageId)
    {
        await using var session = await ImapSession.Open(account.Incoming, account.Username, password);
        // A folder that can't be selected is left alone without an error.
        if (!(await session.Run("SELECT " + ImapSession.Quote(path))).Ok) return;
        var found = await session.Run("UID SEARCH HEADER Message-ID " + ImapSession.Quote(messageId));
        // The UIDs are read from the untagged SEARCH replies; an empty result leaves the folder
        // untouched.
        var ids = found.Untagged.Where(l => l.Count > 0 && l[0].Is("SEARCH")).SelectMany(l => l.Skip(1)).Select(v => v.Atom!).Where(a => a is not null).ToList();
        if (ids.Count == 0) return;
        var set = string.Join(',', ids);
        await session.Run("UID STORE " + set + " +FLAGS.SILENT (\\Deleted)");
        // Without UIDPLUS, plain EXPUNGE removes every message in the folder flagged deleted, not
        // only these.
        await session.Run(session.Capabilities.Contains("UIDPLUS") ? "UID EXPUNGE " + set : "EXPUNGE");
    }

    /// <summary>Marks one message in a folder as answered.</summary>
    public static async Task MarkAnswered(MailAccount account, string password, string path, long uid)
    {
        await using var session = await ImapSession.Open(account.Incoming, account.Username, password);
        if ((await session.Run("SELECT " + ImapSession.Quote(path))).Ok)
            await session.Run($"UID STORE {uid} +FLAGS.SILENT (\\Answered)");
    }
}
