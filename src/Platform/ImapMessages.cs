/*
 * Reads one IMAP folder's message list without marking anything read. Each public call opens its
 * own session, EXAMINEs the folder and turns FETCH replies into MessageSummary records. Newest
 * gathers UIDs and flags from the lowest held UID upward, or the last 100 by sequence when that
 * yields too few, then downloads summaries for up to 1000 UIDs not already held or leaving. Older
 * downloads the 100 messages just below a given UID. Both go through Download: one envelope and
 * structure fetch, then one partial body fetch per MIME section for snippets and another for
 * calendar invites. Summary builds each record from the key/value maps that Pairs makes out of the
 * replies.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Obdevel.Platform;

// Envelopes and flags: the server already knows the sender, subject and who the
// message was actually addressed to, so we ask for that instead of fetching whole
// messages and reparsing them.
internal static partial class ImapMessages
{
    /// <summary>
    /// Byte counts for the partial body fetch `&lt;0.N&gt;`. HTML gets more because markup uses up
    /// bytes before any visible text. Snippet later cuts the text to 300 characters.
    /// </summary>
    const int SnippetLength = 1500;
    const int HtmlSnippetLength = 8000;
    /// <summary>
    /// Cap on summaries downloaded in one Newest call. Anything past it is reported through
    /// Page.Floor.
    /// </summary>
    const int NewLimit = 1000;

    // EXAMINE is read-only on purpose: opening a folder in the list must not mark
    // anything as read. UIDVALIDITY is the server's promise about uid stability.
    static async Task<(int Exists, long UidValidity)> Examine(ImapSession session, string path)
    {
        // The tagged reply must be OK, otherwise the folder counts as unopenable. The path is
        // shown to the user in its decoded form.
        var reply = await session.Run($"EXAMINE {ImapSession.Quote(path)}");
        if (!reply.Ok) throw new AccountException($"Couldn't open {ModifiedUtf7.Decode(path)} on the server.");
        // Takes the last untagged `n EXISTS` line, so a count that changed during the command
        // wins. With no such line the count is 0.
        var exists = reply.Untagged.Where(l => l.Count >= 2 && l[1].Is("EXISTS")).Select(l => l[0].Number).LastOrDefault() ?? 0;
        // Looks for UIDVALIDITY inside the untagged OK lines and keeps the last match. With none,
        // validity is 0, which Newest treats as "no stored value" when comparing.
        var validity = reply.Untagged.Where(l => l.Count >= 2 && l[0].Is("OK")).Select(l => UidValidity().Match(l[1].Atom ?? ""))
            .Where(m => m.Success).Select(m => long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).LastOrDefault();
        return (exists, validity);
    }

    // First pull and every later one: re-read flags on what we have, ask for anything
    // newer.
    public sealed record Page(List<MessageSummary> Messages, Dictionary<long, MessageFlags> Flags, int Exists, long UidValidity, long Floor = 0, bool StartsOver = false);

    public static async Task<Page> Newest(MailAccount account, string password, string path,
        IReadOnlyList<MessageSummary> known, IReadOnlySet<long> leaving, long? newest, long uidValidity)
    {
        // The session is disposed when the method returns, including on the throw paths below.
        await using var session = await ImapSession.Open(account.Incoming, account.Username, password);
        var (exists, validity) = await Examine(session, path);
        // A stored validity of 0 never triggers a restart. Any other mismatch drops everything
        // known, so every UID is fetched as new.
        var startsOver = uidValidity != 0 && validity != uidValidity;
        if (startsOver) { known = []; newest = null; }
        var flags = new Dictionary<long, MessageFlags>();
        if (exists == 0) return new([], flags, 0, validity, 0, startsOver);

        // Collects UID to flags for each FETCH line that carries both, so later scans overwrite
        // earlier entries for the same UID.
        async Task Scan(string command)
        {
            var reply = await session.Run($"{command} (UID FLAGS)");
            if (!reply.Ok) throw AccountException.UnexpectedResponse("IMAP");
            foreach (var map in Fetched(reply))
                if (map.GetValueOrDefault("UID")?.Long is { } u && map.ContainsKey("FLAGS")) flags[u] = FlagsOf(map);
        }
        // Starts at the lowest held UID, so flags on everything held are refreshed too. Without
        // held messages it starts just past the caller's newest UID.
        if (known.Count > 0 || newest != null)
            await Scan($"UID FETCH {(known.Count > 0 ? known.Min(m => m.Uid) : newest!.Value + 1)}:*");

        // An unknown folder gets the newest 100 by sequence number
        if (flags.Count < Math.Min(exists, 100))
            await Scan($"FETCH {Math.Max(1, exists - 100 + 1)}:*");

        // Only held messages with a Cc list, or past the first 100 entries, count as present. The
        // first 100 with a null Cc go through the download again.
        var here = known.Where((m, i) => m.Cc != null || i >= 100).Select(m => m.Uid).ToHashSet();
        // Newest UIDs first, so the cap below keeps the most recent ones.
        var news = flags.Keys.Where(u => !here.Contains(u) && !leaving.Contains(u)).OrderByDescending(u => u).ToList();
        // With 1500 new UIDs, floor is the 1000th highest, which is the lowest UID actually
        // downloaded. At 1000 or fewer it stays 0.
        var floor = news.Count > NewLimit ? news[NewLimit - 1] : 0;
        var messages = new List<MessageSummary>();
        // Batches of 100 UIDs keep each FETCH command line bounded.
        foreach (var chunk in news.Take(NewLimit).Chunk(100))
            messages.AddRange(await Download(session, account, path, $"UID FETCH {string.Join(',', chunk)}"));
        // Exists is raised to the number of UIDs seen, in case the EXISTS count was lower than
        // what the scans returned.
        return new(messages, flags, Math.Max(exists, flags.Count), validity, floor, startsOver);
    }

    // Scrolled past everything held for this folder. Ask in sequence rather than uid:
    // deleted messages leave holes, so uid-below would skip back a screenful per hole.
    public static async Task<Page> Older(MailAccount account, string password, string path, long below)
    {
        // The same open-and-EXAMINE sequence as Newest. No validity check is made here, and no
        // flags are returned.
        await using var session = await ImapSession.Open(account.Incoming, account.Username, password);
        var (exists, validity) = await Examine(session, path);
        if (exists == 0) return new([], null, 0, validity);
        // Only UIDs are fetched, because the sequence number of each reply line is the value
        // wanted here.
        var reply = await session.Run($"UID FETCH {below}:* (UID)");
        if (!reply.Ok) throw AccountException.UnexpectedResponse("IMAP");
        // The lowest sequence number at or above `below`, minus one, is the last message to fetch.
        // Example: it maps to 321, so first = 320 and the fetch is `221:320`. If nothing comes
        // back, first becomes exists.
        var first = reply.Untagged.Where(l => l.Count >= 3 && l[1].Is("FETCH")).Select(l => l[0].Number ?? exists).DefaultIfEmpty(exists + 1).Min() - 1;
        // Nothing is older than sequence 1.
        if (first <= 0) return new([], null, exists, validity);
        var messages = await Download(session, account, path, $"FETCH {Math.Max(1, first - 100 + 1)}:{first}");
        return new(messages, null, exists, validity);
    }

    /// <summary>
    /// Keeps only untagged `n FETCH (...)` lines whose third item is a list, and turns each into a
    /// name/value map.
    /// </summary>
    static IEnumerable<Dictionary<string, ImapValue>> Fetched(ImapSession.Reply reply) =>
        from l in reply.Untagged where l.Count >= 3 && l[1].Is("FETCH") && l[2].List != null select Pairs(l[2].List!);

    static MessageFlags FlagsOf(Dictionary<string, ImapValue> map)
    {
        // Flag names are lowercased, so `\Seen` and `\seen` both count.
        var flags = new HashSet<string>((map.GetValueOrDefault("FLAGS")?.List ?? []).Select(f => (f.Atom ?? "").ToLowerInvariant()));
        return new(flags.Contains(@"\seen"), flags.Contains(@"\flagged"), flags.Contains(@"\answered"));
    }

    // Envelope, structure and list headers first, then the body parts worth reading.
    static async Task<List<MessageSummary>> Download(ImapSession session, MailAccount account, string path, string command)
    {
        // BODY.PEEK reads the list headers without setting \Seen. The reply to that item is keyed
        // `BODY[HEADER.FIELDS ...]`, which is what Summary looks for.
        var items = "UID FLAGS INTERNALDATE ENVELOPE BODYSTRUCTURE BODY.PEEK[HEADER.FIELDS (LIST-UNSUBSCRIBE LIST-ID PRECEDENCE)]";
        // The Gmail thread id is requested only on Gmail sessions. Summary falls back to subject
        // threading without it.
        if (session.IsGmail) items += " X-GM-THRID";
        var reply = await session.Run($"{command} ({items})");
        if (!reply.Ok) throw AccountException.UnexpectedResponse("IMAP");

        var envelopes = new List<(long Uid, Dictionary<string, ImapValue> Data)>();
        // Lines without a UID or ENVELOPE are dropped here and get no summary.
        foreach (var map in Fetched(reply))
            if (map.GetValueOrDefault("UID")?.Long is { } u && map.ContainsKey("ENVELOPE")) envelopes.Add((u, map));

        var chosen = new Dictionary<long, BodyPart>();
        foreach (var (u, map) in envelopes)
        {
            // Prefers the first non-attachment text/plain leaf and falls back to text/html.
            // Messages with neither get no snippet.
            var parts = map.TryGetValue("BODYSTRUCTURE", out var root) ? BodyPart.Leaves(root) : [];
            if ((parts.FirstOrDefault(p => p.Type == "text/plain" && !p.IsAttachment) ?? parts.FirstOrDefault(p => p.Type == "text/html" && !p.IsAttachment)) is { } part)
                chosen[u] = part;
        }

        var snippets = new Dictionary<long, string>();
        // One UID FETCH for each distinct section string, such as all messages whose text is part
        // `1`.
        foreach (var group in chosen.GroupBy(p => p.Value.Section))
        {
            var uids = string.Join(',', group.Select(p => p.Key));
            // The length applies to the whole group. If any member is HTML, the plain ones also
            // get the larger fetch.
            var take = group.Any(p => p.Value.Type == "text/html") ? HtmlSnippetLength : SnippetLength;
            var part = await session.Run($"UID FETCH {uids} (UID BODY.PEEK[{group.Key}]<0.{take}>)");
            foreach (var line in part.Untagged)
            {
                if (line.Count < 3 || !line[1].Is("FETCH") || line[2].List is not { } list) continue;
                var map = Pairs(list);
                if (map.GetValueOrDefault("UID")?.Long is not { } uid || !chosen.TryGetValue(uid, out var p)) continue;
                // The server echoes the item as `BODY[section]<0>`, not BODY.PEEK, so the first
                // key starting with `BODY[` is taken.
                if (map.GetValueOrDefault(map.Keys.FirstOrDefault(k => k.StartsWith("BODY[", StringComparison.Ordinal)) ?? "BODY[]")?.Data is not { } data) continue;
                snippets[uid] = Snippet(data, p);
            }
        }

        // Calendar parts are found on their own: the pass above only takes the first
        // text part, and an invitation usually has a plain text and an HTML fallback too.
        var invites = new Dictionary<long, BodyPart>();
        // Keeps the first calendar leaf per message, whether or not it is marked as an attachment.
        foreach (var (u, map) in envelopes)
            if ((map.TryGetValue("BODYSTRUCTURE", out var root) ? BodyPart.Leaves(root) : []).FirstOrDefault(p => p.Type is "text/calendar" or "application/ics") is { } cal)
                invites[u] = cal;

        var invited = new Dictionary<long, Invite>();
        foreach (var group in invites.GroupBy(p => p.Value.Section))
        {
            var uids = string.Join(',', group.Select(p => p.Key));
            // Invites get up to 60000 bytes, far more than snippets, so the calendar data is
            // usually read whole.
            var part = await session.Run($"UID FETCH {uids} (UID BODY.PEEK[{group.Key}]<0.60000>)");
            foreach (var line in part.Untagged)
            {
                if (line.Count < 3 || !line[1].Is("FETCH") || line[2].List is not { } list) continue;
                var map = Pairs(list);
                if (map.GetValueOrDefault("UID")?.Long is not { } uid || !invites.TryGetValue(uid, out var p)) continue;
                if (map.GetValueOrDefault(map.Keys.FirstOrDefault(k => k.StartsWith("BODY[", StringComparison.Ordinal)) ?? "BODY[]")?.Data is not { } data) continue;
                // Transfer encoding is undone first, then the charset. Parse receives the account
                // address, and a null result leaves the message without an invite.
                var text = p.Encoding == "base64" ? Base64(data) : p.Encoding == "quoted-printable" ? MimeText.QuotedPrintable(data) : data;
                if (Invites.Parse(MimeText.Decode(text, p.Charset), account.Email) is { } invite) invited[uid] = invite;
            }
        }

        // Every envelope yields one summary, with an empty snippet when no text part was read.
        return envelopes.Select(all => Summary(account.Id, path, all.Uid, all.Data,
            snippets.GetValueOrDefault(all.Uid, ""),
            chosen.ContainsKey(all.Uid) ? null : all.Data) with { Invite = invited.GetValueOrDefault(all.Uid) }).ToList();
    }

    // A partial fetch can end mid-group, so only whole groups of four are decoded.
    static byte[] Base64(byte[] data)
    {
        // Line breaks are removed before trimming to whole groups of four. Example: 10 characters
        // become 8, and any other format error yields an empty array.
        var text = Encoding.ASCII.GetString(data).Replace("\r", "").Replace("\n", "");
        try { return Convert.FromBase64String(text[..(text.Length / 4 * 4)]); }
        catch (FormatException) { return []; }
    }

    static Dictionary<string, ImapValue> Pairs(List<ImapValue> list)
    {
        // Keys are uppercased and compared ignoring case. A repeated name keeps the later value,
        // and an odd trailing item is ignored.
        var map = new Dictionary<string, ImapValue>(StringComparer.OrdinalIgnoreCase);
        // Items are read as name/value pairs. A name that is not an atom skips its pair.
        for (var i = 0; i + 1 < list.Count; i += 2)
            if (list[i].Atom is { } name) map[name.ToUpperInvariant().StartsWith("BODY[", StringComparison.Ordinal) ? name.ToUpperInvariant() : name.ToUpperInvariant()] = list[i + 1];
        return map;
    }

    static MessageSummary Summary(Guid account, string path, long uid, Dictionary<string, ImapValue> map, string snippet, object? _)
    {
        // Envelope fields by position: 0 date, 1 subject, 2 from, 3 sender, 4 reply-to, 5 to, 6
        // cc, 9 message-id.
        var flags = FlagsOf(map);
        var envelope = map.GetValueOrDefault("ENVELOPE")?.List ?? [];
        string? At(int i) => i < envelope.Count ? envelope[i].Text : null;
        List<MailAddress> Addresses(int i) => i < envelope.Count ? AddressList(envelope[i]) : [];

        // The header Date is used first, then the server's INTERNALDATE, then the local clock, so
        // a date is always set.
        var date = ParseDate(At(0)) ?? ParseInternalDate(map.GetValueOrDefault("INTERNALDATE")?.Text) ?? DateTimeOffset.Now;
        var subject = MimeText.DecodeWords(At(1)).Trim();
        // From falls back to Sender, then to an empty address.
        var sender = Addresses(2).FirstOrDefault() ?? Addresses(3).FirstOrDefault() ?? new("", "");
        var to = Addresses(5);
        var reply = Addresses(4);
        var cc = Addresses(6);
        var messageId = At(9);
        // The header text is lowercased, so the checks below match whatever casing the sender
        // used.
        var headers = map.GetValueOrDefault(map.Keys.FirstOrDefault(k => k.StartsWith("BODY[HEADER", StringComparison.Ordinal)) ?? "")?.Data;
        var headerText = headers != null ? Encoding.UTF8.GetString(headers).ToLowerInvariant() : "";
        var bulk = headerText.Contains("list-unsubscribe:") || headerText.Contains("list-id:") || PrecedenceBulk().IsMatch(headerText);
        var leaves = map.TryGetValue("BODYSTRUCTURE", out var structure) ? BodyPart.Leaves(structure) : [];
        var category = MailCategories.Classify(sender.Email, sender.Name, subject, snippet, bulk);
        var gmail = map.GetValueOrDefault("X-GM-THRID")?.Atom;
        // The prefixes keep Gmail thread ids and subject keys from colliding.
        var thread = gmail != null ? "gm:" + gmail : "s:" + ThreadSubject(subject);
        return new MessageSummary(account, path, uid, date, sender, to, subject, snippet,
            flags.Seen, flags.Flagged, flags.Answered, leaves.Any(p => p.IsAttachment), category ?? "", thread, messageId, null, cc, reply, leaves.Where(p => p.IsAttachment).Select(p => p.Filename ?? "").ToList(), bulk);
    }

    // Reply rather than thread: mail that forgot its In-Reply-To still gets found.
    static string ThreadSubject(string subject) => ReplyPrefix().Replace(subject, "").Trim().ToLowerInvariant();

    /// <summary>
    /// Each IMAP address is a list of name, route, mailbox and host. Entries missing mailbox or
    /// host are skipped, which includes group start and end markers.
    /// </summary>
    static List<MailAddress> AddressList(ImapValue value)
    {
        var list = new List<MailAddress>();
        foreach (var a in value.List ?? [])
        {
            if (a.List is not { Count: >= 4 } fields || fields[2].Text is not { } mailbox || fields[3].Text is not { } host)
                continue;
            // The display name is decoded from encoded words, and surrounding quotes are removed.
            list.Add(new(MimeText.DecodeWords(fields[0].Text).Trim().Trim('"'), mailbox + "@" + host));
        }
        return list;
    }

    // RFC 5322 and RFC 2822 both show up. Comments in the offset are legal and ignored.
    static DateTimeOffset? ParseDate(string? value)
    {
        // Null or blank input returns null, so the caller moves on to INTERNALDATE.
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Drops parenthesized comments such as a trailing `(CEST)`, then drops everything up to
        // the comma, so the weekday name never reaches the formats.
        var s = Comment().Replace(value, "").Trim();
        var comma = s.IndexOf(',');
        if (comma >= 0) s = s[(comma + 1)..].Trim();
        s = Whitespace().Replace(s, " ");

        // A trailing `+0200` becomes `+02:00`, which the `zzz` format needs.
        var zone = ZoneEnd().Match(s);
        if (zone.Success)
            s = s[..zone.Index] + " " + zone.Groups[1].Value + zone.Groups[2].Value + ":" + zone.Groups[3].Value;
        else
            s = s.Replace(" GMT", " +00:00").Replace(" UTC", " +00:00").Replace(" UT", " +00:00");

        // Four-digit years with or without seconds, two-digit years, and a zoneless form.
        // AssumeUniversal reads the zoneless form as UTC.
        var formats = new[] { "d MMM yyyy H:mm:ss zzz", "d MMM yyyy H:mm zzz", "d MMM yy H:mm:ss zzz", "d MMM yyyy H:mm:ss" };
        return DateTimeOffset.TryParseExact(s, formats, CultureInfo.InvariantCulture,
            DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeUniversal, out var date)
            ? date : DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out date) ? date : null;
    }

    /// <summary>
    /// Trimmed first, so a space-padded day still parses. Any mismatch gives null.
    /// </summary>
    static DateTimeOffset? ParseInternalDate(string? value) =>
        value != null && DateTimeOffset.TryParseExact(value.Trim(), "d-MMM-yyyy HH:mm:ss zzzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    // First screenful of the chosen part, up to the first quoted reply
    static string Snippet(byte[] data, BodyPart part)
    {
        // Transfer decoding mirrors Base64 above, except that failure returns an empty snippet.
        var bytes = data;
        if (part.Encoding == "base64")
        {
            var clean = Encoding.ASCII.GetString(data).Replace("\r", "").Replace("\n", "");
            clean = clean[..(clean.Length / 4 * 4)];
            try { bytes = Convert.FromBase64String(clean); } catch (FormatException) { return ""; }
        }
        else if (part.Encoding == "quoted-printable")
            bytes = MimeText.QuotedPrintable(data);

        var text = MimeText.Decode(bytes, part.Charset);
        // HTML is also detected by content, for parts labelled text/plain that start with markup.
        if (part.Type == "text/html" || LooksLikeHtml().IsMatch(text)) text = HtmlText(text);
        // Quoted `>` lines are removed before the cut. The text stops at an `On ... wrote:` line,
        // a `--` signature line or an Outlook-style original-message marker.
        var lines = text.Replace("\r", "").Split('\n').Select(l => l.Trim())
            .Where(l => !l.StartsWith('>'))
            .TakeWhile(l => !OnWrote().IsMatch(l) && l != "--" && !l.StartsWith("-----Original Message", StringComparison.Ordinal));
        var flat = Whitespace().Replace(string.Join(' ', lines), " ").Trim();
        // Whitespace is collapsed to single spaces and the result capped at 300 characters.
        return flat.Length > 300 ? flat[..300] : flat;
    }

    static string HtmlText(string html)
    {
        // Hidden blocks go first, so their contents are not turned into text by the tag pass.
        var text = HiddenBlocks().Replace(html, " ");

        // Style/script left unclosed where the partial fetch cut it off
        text = UnclosedBlock().Replace(text, " ");
        // Line-ending tags become newlines, so the line-based quote cut in Snippet still works on
        // HTML.
        text = BlockTags().Replace(text, "\n");
        text = Tags().Replace(text, " ");
        // Entities are decoded only after tags are gone, so an encoded `&lt;` is not taken for
        // markup.
        text = WebUtility.HtmlDecode(text);

        // Zero-width and other invisible characters
        return InvisibleCharacters().Replace(text, "");
    }

    /// <summary>
    /// Only tests the start of the text, after leading whitespace.
    /// </summary>
    [GeneratedRegex(@"^\s*(<!doctype|<html|<head|<body|<div|<table|<p[ >])", RegexOptions.IgnoreCase)]
    private static partial Regex LooksLikeHtml();

    /// <summary>
    /// Run on the text of an untagged OK line, capturing the number.
    /// </summary>
    [GeneratedRegex(@"UIDVALIDITY (\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex UidValidity();

    /// <summary>
    /// Not nested: an inner `)` ends the match.
    /// </summary>
    [GeneratedRegex(@"\([^)]*\)")]
    private static partial Regex Comment();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    /// <summary>
    /// Captures sign, hours and minutes of an offset at the very end, with or without a colon.
    /// </summary>
    [GeneratedRegex(@" ([+-])(\d\d):?(\d\d)$")]
    private static partial Regex ZoneEnd();

    /// <summary>
    /// Matches repeated prefixes like `RE: Fw:` or `Re[2]:`. Example: `RE: Fw: Budget` gives
    /// `budget`.
    /// </summary>
    [GeneratedRegex(@"^((re|fw|fwd|aw|wg|sv|vs|tr)(\[\d+\])?\s*:\s*)+", RegexOptions.IgnoreCase)]
    private static partial Regex ReplyPrefix();

    // What mailing lists and newsletter platforms stamp instead of listing unsubscribe
    [GeneratedRegex(@"precedence:\s*(bulk|list)")]
    private static partial Regex PrecedenceBulk();

    /// <summary>
    /// The whole trimmed line must match, case-sensitively.
    /// </summary>
    [GeneratedRegex(@"^On .+ wrote:$")]
    private static partial Regex OnWrote();

    /// <summary>
    /// Lazy match up to the matching closing tag name. Singleline lets blocks span lines.
    /// </summary>
    [GeneratedRegex(@"<(style|script|head|title)[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex HiddenBlocks();

    /// <summary>
    /// An opening style or script tag with no close removes everything after it.
    /// </summary>
    [GeneratedRegex(@"<(style|script)[^>]*>.*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex UnclosedBlock();

    /// <summary>
    /// Matches br and the closing tags of p, div, tr, li and headings.
    /// </summary>
    [GeneratedRegex(@"<\s*(br|/p|/div|/tr|/li|/h\d)[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex BlockTags();

    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex Tags();

    /// <summary>
    /// Combining grapheme joiner, zero-width space through right-to-left mark, word joiner,
    /// byte-order mark, soft hyphen and figure space.
    /// </summary>
    [GeneratedRegex("[\u034F\u200B-\u200F\u2060\uFEFF\u00AD\u2007]")]
    private static partial Regex InvisibleCharacters();
}
