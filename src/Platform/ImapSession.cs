using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Obdevel.Platform;

/// <summary>An IMAP command session: implicit TLS or STARTTLS, LOGIN for passwords and XOAUTH2 for
/// tokens, and the `{n}` literal that every message-returning command rides on. Commands run
/// strictly one at a time (tag increments); `Idle` holds the connection for the duration of a wait.</summary>
internal sealed partial class ImapSession : IAsyncDisposable
{
    private static readonly TimeSpan DoneTimeout = TimeSpan.FromSeconds(10);

    private readonly MailServerProbe.Connection connection;
    private int tag;
    public HashSet<string> Capabilities { get; } = new(StringComparer.OrdinalIgnoreCase);

    private int exists = -1;

    private ImapSession(MailServerProbe.Connection connection) { this.connection = connection; }

    /// <summary>Gmail-only commands (X-GM-RAW) — gated on the advertised extension.</summary>
    public bool IsGmail => Capabilities.Contains("X-GM-EXT-1");

    /// <summary>Connects, greets, authenticates, reads CAPABILITY. Throws
    /// <see cref="AccountException"/> for an unexpected greeting or a failed login; DNS/socket
    /// errors propagate. Disposes the session on any failure, so callers only need using.</summary>
    public static async Task<ImapSession> Open(ServerConfig server, string username, string password)
    {
        var connection = await MailServerProbe.Connect(server);
        var session = new ImapSession(connection);
        try
        {
            var greeting = await connection.ReadLine();
            if (!greeting.StartsWith("* OK", StringComparison.Ordinal) && !greeting.StartsWith("* PREAUTH", StringComparison.Ordinal))
                throw AccountException.UnexpectedResponse("IMAP");
            if (server.Security == ServerSecurity.StartTls)
            {
                // STARTTLS must complete before any credentials are sent.
                if (!(await session.Run("STARTTLS")).Ok)
                    throw AccountException.UnexpectedResponse("IMAP");
                await connection.StartTls(server.Host);
            }

            if (MailAuth.IsToken(password, out var secret))
            {
                // XOAUTH2 uses its own `a0` tag, which can never collide with the `b`-prefixed
                // tags from Run.
                var (ok, text) = await MailServerProbe.ImapXOAuth2(connection, "a0", username, secret);
                if (!ok) throw AccountException.AuthenticationFailed("IMAP", MailServerProbe.ServerReason(text));
            }
            else
            {
                var (ok, text, _) = await session.Run($"LOGIN {Quote(username)} {Quote(password)}");
                if (!ok) throw AccountException.AuthenticationFailed("IMAP", MailServerProbe.ServerReason(text));
            }

            // Capabilities are requested after authentication, because the list a server shows
            // before login can differ.
            foreach (var untagged in (await session.Run("CAPABILITY")).Untagged)
            {
                if (untagged.Count > 0 && untagged[0].Is("CAPABILITY"))
                    session.Capabilities.UnionWith(untagged.Skip(1).Select(v => v.Atom ?? ""));
            }
            return session;
        }
        catch
        {
            // Any failure during setup closes the connection before rethrowing, so the caller
            // never gets a half-open session.
            await session.DisposeAsync();
            throw;
        }
    }

    /// <summary>Sends `&lt;tag> &lt;command>` and collects every response until the tagged one.</summary>
    public async Task<Reply> Run(string command)
    {
        var current = $"b{++tag}";
        await connection.Send($"{current} {command}");
        var untagged = new List<List<ImapValue>>();
        while (true)
        {
            var (line, literals) = await ReadResponse();
            if (line.StartsWith(current + " ", StringComparison.Ordinal))
            {
                var text = line[(current.Length + 1)..];
                return new Reply(text.StartsWith("OK", StringComparison.OrdinalIgnoreCase), text, untagged);
            }
            if (line.StartsWith("* ", StringComparison.Ordinal))
            {
                var values = ImapParser.Parse(line[2..], literals);
                // The count is tracked here so that a later Idle compares against the latest
                // count, not the one from before.
                if (values.Count >= 2 && values[1].Is("EXISTS")) exists = values[0].Number ?? -1;
                untagged.Add(values);
            }
        }
    }

    /// <summary>APPEND with optional flags (`\Seen \Draft`). The message goes up after the
    /// continuation response.</summary>
    public async Task<Reply> Append(string path, string flags, byte[] message)
    {
        var current = $"b{++tag}";
        // A synchronizing literal: the server has to answer with `+` before the message bytes may
        // be sent.
        await connection.Send($"{current} APPEND {Quote(path)} ({flags}) {{{message.Length}}}");
        var untagged = new List<List<ImapValue>>();
        while (true)
        {
            var line = await connection.ReadLine();
            if (line.StartsWith('+')) break;
            if (line.StartsWith(current + " ", StringComparison.Ordinal))
            {
                var text = line[(current.Length + 1)..];
                // A tagged reply instead of `+` means the server rejected the APPEND before any
                // data was sent.
                return new Reply(false, text, untagged);
            }
        }
        await connection.Write(message);
        // The CRLF after the literal ends the APPEND command line.
        await connection.Write("\r\n"u8.ToArray());
        while (true)
        {
            var (line, literals) = await ReadResponse();
            if (line.StartsWith(current + " ", StringComparison.Ordinal))
            {
                var text = line[(current.Length + 1)..];
                return new Reply(text.StartsWith("OK", StringComparison.OrdinalIgnoreCase), text, untagged);
            }
            if (line.StartsWith("* ", StringComparison.Ordinal))
                untagged.Add(ImapParser.Parse(line[2..], literals));
        }
    }

    /// <summary>One IDLE wait: true if the mailbox reported something new within `limit`, false on a
    /// quiet timeout or when `wake` fires, null if the server refused IDLE. Anything that arrives
    /// while ending the idle still counts as a change.</summary>
    public async Task<bool?> Idle(TimeSpan limit, CancellationToken wake)
    {
        connection.KeepAlive();
        var current = $"b{++tag}";
        await connection.Send(current + " IDLE");
        var changed = false;
        // Skip anything that came ahead of the continuation response.
        while (true)
        {
            var (line, literals) = await ReadResponse();
            if (line.StartsWith('+')) break;
            if (line.StartsWith(current + " ", StringComparison.Ordinal)) return null;
            changed |= SaysChanged(line, literals);
        }

        // This read is started once and carried across iterations instead of being restarted. When
        // the wait ends on `end`, it is still pending, and after DONE the same read picks up the
        // server's remaining lines. No per-read limit applies here because the idle length is
        // bounded by `end`.
        var reading = ReadResponse(Timeout.InfiniteTimeSpan);
        try
        {
            using var ending = CancellationTokenSource.CreateLinkedTokenSource(wake);
            ending.CancelAfter(limit);
            var end = Task.Delay(Timeout.InfiniteTimeSpan, ending.Token);
            while (!changed && await Task.WhenAny(reading, end) == reading)
            {
                var (line, literals) = await reading;
                // A tagged reply before DONE was sent means the server ended IDLE by itself, which
                // this session does not expect.
                if (line.StartsWith(current + " ", StringComparison.Ordinal))
                    throw AccountException.UnexpectedResponse("IMAP");
                changed = SaysChanged(line, literals);
                reading = ReadResponse(Timeout.InfiniteTimeSpan);
            }
            // This stops the delay task once a change was seen, so it does not stay alive until
            // `limit`.
            ending.Cancel();

            // End the idle: DONE, then drain up to the tagged OK.
            await connection.Send("DONE");
            while (true)
            {
                // The server gets DoneTimeout (10 s) to confirm DONE. A timeout throws, and the
                // catch below observes the read that is still pending.
                var (line, literals) = await reading.WaitAsync(DoneTimeout);
                if (line.StartsWith(current + " ", StringComparison.Ordinal)) return changed;
                changed |= SaysChanged(line, literals);
                reading = ReadResponse(Timeout.InfiniteTimeSpan);
            }
        }
        catch
        {
            // The pending read may still fail later; observe its exception so it isn't left unobserved.
            _ = reading.ContinueWith(r => r.Exception, TaskScheduler.Default);
            throw;
        }
    }

    /// <summary>Change detection shared by commands and idling: EXISTS moves, EXPUNGE shrinks,
    /// FETCH (flag changes another device made) counts too.</summary>
    private bool SaysChanged(string line, List<byte[]> literals)
    {
        if (!line.StartsWith("* ", StringComparison.Ordinal)) return false;
        var values = ImapParser.Parse(line[2..], literals);
        // A BYE during idling means the server is closing the connection, so the wait is
        // abandoned.
        if (values.Count > 0 && values[0].Is("BYE")) throw AccountException.UnexpectedResponse("IMAP");
        if (values.Count < 2) return false;
        if (values[1].Is("EXISTS"))
        {
            // EXISTS counts as a change only if the count moved. Because EXPUNGE already lowered
            // `exists`, a following EXISTS that matches the new count is not reported twice.
            var previous = exists;
            exists = values[0].Number ?? -1;
            return exists != previous;
        }
        if (values[1].Is("EXPUNGE"))
        {
            exists--;
            return true;
        }
        return values[1].Is("FETCH");
    }

    /// <summary>An IMAP response: a line, plus any literal payloads it announces. The line keeps a
    /// `\u0001n\u0001` marker where each literal was, so the parser can splice the bytes back in.</summary>
    private async Task<(string line, List<byte[]> literals)> ReadResponse(TimeSpan? limit = null)
    {
        var builder = new StringBuilder();
        var literals = new List<byte[]>();
        while (true)
        {
            var line = await connection.ReadLine(limit);
            var match = LiteralEnd().Match(line);
            if (!match.Success)
            {
                builder.Append(line);
                return (builder.ToString(), literals);
            }
            // The `{n}` announcement is cut off and replaced by a numbered marker; after the n raw
            // bytes the server continues the same response on the next line, so the loop keeps
            // reading. For example, `* 1 FETCH (BODY[] {5}`, then five bytes, then `)` becomes `1
            // FETCH (BODY[] \x010\x01)` with one literal.
            builder.Append(line, 0, match.Index);
            var count = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            var bytes = await connection.ReadBytes(count);
            builder.Append('\x01').Append(literals.Count.ToString(CultureInfo.InvariantCulture)).Append('\x01');
            literals.Add(bytes);
        }
    }

    /// <summary>
    /// Backslashes are escaped first so the backslashes added for quotes are not doubled. For
    /// example, `a"b\` becomes `"a\"b\\"`.
    /// </summary>
    public static string Quote(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    public sealed record Reply(bool Ok, string Text, List<List<ImapValue>> Untagged);

    public async ValueTask DisposeAsync()
    {
        // A failed LOGOUT is ignored so that the connection is still disposed.
        try { await connection.Send($"b{++tag} LOGOUT"); } catch (Exception) { }
        await connection.DisposeAsync();
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"\{(\d+)\+?\}$")]
    private static partial System.Text.RegularExpressions.Regex LiteralEnd();
}

/// <summary>Parsed IMAP response value (tokens, lists, strings, NIL), with the literal's raw bytes
/// carried along.</summary>
internal sealed record ImapValue(string? Atom, string? Str, List<ImapValue>? List, byte[]? Bytes = null)
{
    /// <summary>Text of this value — nil if it has none.</summary>
    public string? Text => Str ?? (Atom is not null && !Atom.Equals("NIL", StringComparison.OrdinalIgnoreCase) ? Atom : null);

    public bool Is(string atom) => Atom?.Equals(atom, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// NumberStyles.None rejects signs, so `-1` is not a number. Values above int.MaxValue clamp,
    /// so `4294967295` gives 2147483647; Long keeps the full value.
    /// </summary>
    public int? Number => Atom is not null && long.TryParse(Atom, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? (int)Math.Min(n, int.MaxValue) : null;

    public long? Long => Atom is not null && long.TryParse(Atom, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>The bytes behind a string value (a BODY literal is raw, not decoded text).</summary>
    public byte[]? Data => Bytes ?? (Str is null ? null : Encoding.Latin1.GetBytes(Str));
}

/// <summary>The IMAP atom/list/string/NIL tokenizer, following RFC 9051 syntax.</summary>
internal static class ImapParser
{
    public static List<ImapValue> Parse(string text, List<byte[]> literals)
    {
        int index = 0;
        var values = new List<ImapValue>();
        while (index < text.Length)
        {
            var value = ParseOne(text, ref index, literals);
            if (value is not null) values.Add(value);
        }
        return values;
    }

    private static ImapValue? ParseOne(string text, ref int index, List<byte[]> literals)
    {
        while (index < text.Length && text[index] == ' ') index++;
        if (index >= text.Length) return null;
        switch (text[index])
        {
            case '(':
            {
                index++;
                var list = new List<ImapValue>();
                while (index < text.Length && text[index] == ' ') index++;
                while (index < text.Length && text[index] != ')')
                {
                    var value = ParseOne(text, ref index, literals);
                    if (value is not null) list.Add(value);
                    while (index < text.Length && text[index] == ' ') index++;
                }
                if (index < text.Length) index++;
                return new ImapValue(null, null, list);
            }
            // A stray `)` is consumed and yields nothing, so the top-level loop in Parse always
            // advances.
            case ')':
                index++;
                return null;
            case '"':
            {
                index++;
                var builder = new StringBuilder();
                while (index < text.Length && text[index] != '"')
                {
                    if (text[index] == '\\' && index + 1 < text.Length) index++;
                    builder.Append(text[index]);
                    index++;
                }
                index++;
                return new ImapValue(null, builder.ToString(), null);
            }
            case '\x01':
            {
                var end = text.IndexOf('\x01', index + 1);
                var count = int.Parse(text.AsSpan(index + 1, end - index - 1), CultureInfo.InvariantCulture);
                index = end + 1;
                var bytes = literals[count];
                // Str holds a UTF-8 reading of the literal for text use; Bytes keeps the exact
                // bytes for binary bodies.
                return new ImapValue(null, Encoding.UTF8.GetString(bytes), null, bytes);
            }
            default:
            {
                int start = index;
                while (index < text.Length && text[index] != ' ' && text[index] != '(' && text[index] != ')')
                {
                    // A bracketed section is kept inside the atom even across spaces and
                    // parentheses, so `BODY[HEADER.FIELDS (SUBJECT)]` stays one atom and is not
                    // split into a list.
                    if (text[index] == '[')
                    {
                        var close = text.IndexOf(']', index);
                        index = close < 0 ? text.Length : close + 1;
                    }
                    else
                        index++;
                }
                return new ImapValue(text[start..index], null, null);
            }
        }
    }
}

/// <summary>Decoding IMAP literal bytes into text using the declared charset, with UTF-8 as the
/// fallback.</summary>
internal static partial class MimeText
{
    /// <summary>
    /// Registers the code-page encodings so that legacy charsets resolve instead of falling back to
    /// UTF-8.
    /// </summary>
    static MimeText() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Encoding for a declared charset, with unknown names falling back to UTF-8.</summary>
    public static Encoding EncodingFor(string? charset)
    {
        if (string.IsNullOrWhiteSpace(charset)) return Encoding.UTF8;
        var name = charset.Trim().Trim('"').ToLowerInvariant();
        if (name is "utf8") name = "utf-8";
        if (name is "ks_c_5601-1987") name = "euc-kr"; // the Korean MIME label for it
        try { return Encoding.GetEncoding(name); }
        catch (Exception) { return Encoding.UTF8; }
    }

    public static string Decode(byte[] bytes, string? charset) => EncodingFor(charset).GetString(bytes);

    [System.Text.RegularExpressions.GeneratedRegex(@"=\?([^?]+)\?([BbQq])\?([^?]*)\?=")]
    private static partial System.Text.RegularExpressions.Regex EncodedWord();

    [System.Text.RegularExpressions.GeneratedRegex(@"\?=\s+=\?")]
    private static partial System.Text.RegularExpressions.Regex BetweenWords();

    /// <summary>RFC 2047 encoded words in a string (`=?charset?B?...?=`) → decoded text; a word
    /// that fails to decode is left as it was.</summary>
    public static string DecodeWords(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Whitespace between two adjacent encoded words is removed so they decode as one run of
        // text.
        value = BetweenWords().Replace(value, "?==?");
        return EncodedWord().Replace(value, match =>
        {
            try
            {
                // Drops a `*language` suffix, so that `utf-8*en` becomes `utf-8`.
                var charset = match.Groups[1].Value.Split('*')[0];
                var encoding = match.Groups[2].Value;
                var encoded = match.Groups[3].Value;
                byte[] bytes;
                if (encoding.Equals("B", StringComparison.OrdinalIgnoreCase))
                    bytes = Convert.FromBase64String(encoded.PadRight(encoded.Length + (4 - encoded.Length % 4) % 4, '='));
                else
                    bytes = QuotedPrintable(Encoding.Latin1.GetBytes(encoded.Replace('_', ' ')));
                return Decode(bytes, charset);
            }
            catch (Exception) { return match.Value; }
        });
    }

    /// <summary>MIME quoted-printable → raw bytes (soft line breaks dropped, `=XX` hex decoded).</summary>
    public static byte[] QuotedPrintable(byte[] input)
    {
        var output = new List<byte>(input.Length);
        for (int i = 0; i < input.Length; i++)
        {
            if (input[i] == (byte)'=' && i + 2 < input.Length && IsHex(input[i + 1]) && IsHex(input[i + 2]))
            {
                output.Add((byte)Convert.ToInt32(Encoding.ASCII.GetString(input, i + 1, 2), 16));
                i += 2;
            }
            else if (input[i] == (byte)'=' && i + 1 < input.Length && (input[i + 1] == (byte)'\r' || input[i + 1] == (byte)'\n'))
            {
                // Both `=\r\n` and a bare `=\n` count as soft breaks.
                i += input[i + 1] == (byte)'\r' && i + 2 < input.Length && input[i + 2] == (byte)'\n' ? 2 : 1; // soft break
            }
            else if (input[i] != (byte)'=' || i + 1 < input.Length)
            {
                output.Add(input[i]);
            }
        }
        return output.ToArray();
    }

    private static bool IsHex(byte b) => b is >= (byte)'0' and <= (byte)'9' or >= (byte)'a' and <= (byte)'f' or >= (byte)'A' and <= (byte)'F';
}
