using System.Text.RegularExpressions;

namespace Obdevel.Platform;

/// <summary>
/// Carries the ending of your own recent mail over as a signature. A signature
/// is what your sent emails end with, so the part common to them is read, and
/// only that.
/// </summary>
internal static class SignatureImport
{
    /// <summary>The message to show when nothing answers "what do I end with?"</summary>
    public const string NoneInSentMail = "No signature found: your recent sent emails don't end the same way.";

    /// <summary>Why an import could not be done, in words worth showing.</summary>
    public sealed class Failure(string message) : Exception(message);

    /// <summary>Reads a signature out of the fifteen most recent messages in Sent.</summary>
    public static async Task<string> FromSentMail(MailAccount account)
    {
        var folder = MailboxStore.Shared.Mailboxes(account.Id)
            .FirstOrDefault(m => m.Role == MailboxRole.Sent)?.Path
            ?? throw new Failure(NoneInSentMail);
        var recent = MessageStore.Shared.Messages(account.Id, folder)
            .OrderByDescending(m => m.Date).Take(15).ToList();
        var endings = new List<List<string>>();
        foreach (var summary in recent)
        {
            MimeMessage mime;
            List<string> ending;
            try
            {
                var raw = await MessageStore.Shared.Raw(account, summary);
                // Parsing runs off the calling thread so a large message does not hold up the UI.
                mime = await Task.Run(() => MimeMessage.Parse(raw));
                // Auto-replies would repeat the same ending and could outvote the real signature.
                if (IsAutomatic(mime)) continue;
                ending = OwnLines(Compose.ComposeWindow.TextOf(mime));
                if (ending.Count > 0) endings.Add(ending);
            }
            catch (Exception) { continue; }
        }
        // Fewer than two usable endings, or none shared by enough of them, gives the failure
        // message.
        return CommonEnding(endings) ?? throw new Failure(NoneInSentMail);
    }

    /// <summary>The lines of a message that are the sender's own, quoted and signed parts set aside.</summary>
    public static List<string> OwnLines(string text)
    {
        var lines = new List<string>();
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            // Reading stops at the first quoted or forwarded material, so only text above the
            // quote counts.
            if (line.StartsWith('>') || line.StartsWith("-----Original Message", StringComparison.Ordinal)
                || line.StartsWith("---------- Forwarded", StringComparison.Ordinal)
                || Regex.IsMatch(line, @"^On .+wrote:$")
                || (line.StartsWith("From:", StringComparison.Ordinal) && (lines.Count == 0 || lines[^1].Length == 0)))
                break;
            lines.Add(line);
        }
        while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        var dash = lines.FindLastIndex(l => l == "--" || l == "-- ");
        // After a "-- " separator only what follows it is taken; a separator on the last line is
        // ignored.
        if (dash >= 0 && dash < lines.Count - 1) return lines.Skip(dash + 1).ToList();
        // With no separator the last ten lines are used, matching the longest ending CommonEnding
        // tries.
        return lines.Skip(Math.Max(0, lines.Count - 10)).ToList();
    }

    /// <summary>The longest ending at least a third of the messages share.</summary>
    public static string CommonEnding(List<List<string>> endings)
    {
        if (endings.Count < 2) return null;
        // At least a third, and never fewer than two: 15 endings need 5, 4 endings need 2.
        var minCount = Math.Max(2, (int)Math.Ceiling(endings.Count / 3d));
        // Longest endings are tried first so the fullest shared signature wins over a shorter
        // shared tail.
        for (int length = 10; length >= 1; length--)
        {
            var tally = new Dictionary<string, (List<string> Lines, int Count)>();
            foreach (var e in endings.Where(l => l.Count >= length))
            {
                var tail = e.Skip(e.Count - length).ToList();
                // A control character joins the lines so that different line splits cannot form
                // the same key.
                var key = string.Join("\u0001", tail);
                tally[key] = (tail, tally.TryGetValue(key, out var t) ? t.Count + 1 : 1);
            }
            if (tally.Count == 0) continue;
            var best = tally.Values.MaxBy(v => v.Count);
            if (best.Count < minCount) continue;
            var lines = best.Lines.ToList();
            while (lines.Count > 0 && lines[0].Length == 0) lines.RemoveAt(0);
            // A short opening line ending in a comma, such as a sign-off of up to three words, is
            // dropped from the signature.
            if (lines.Count > 1 && lines[0].EndsWith(',') && lines[0].Split(' ').Length <= 3)
            {
                lines.RemoveAt(0);
                while (lines.Count > 0 && lines[0].Length == 0) lines.RemoveAt(0);
            }
            var signature = string.Join("\n", lines);
            // Too few letters, or text that reads as a machine notice, sends the search on to a
            // shorter length.
            if (signature.Count(char.IsLetter) >= 3 && !IsMachineText(signature)) return signature;
        }
        return null;
    }

    public static bool IsAutomatic(MimeMessage mime)
    {
        var auto = mime.Header("Auto-Submitted")?.Trim().ToLowerInvariant();
        // Any Auto-Submitted value other than "no" marks the message as automatic.
        if (auto != null && auto != "no") return true;
        if (mime.Header("X-Autoreply") != null || mime.Header("X-Autorespond") != null) return true;
        var precedence = mime.Header("Precedence")?.ToLowerInvariant() ?? "";
        return precedence.Contains("auto_reply") || precedence.Contains("bulk") || precedence.Contains("junk");
    }

    /// <summary>Whether a block of text is a machine notice rather than a person's signature.</summary>
    public static bool IsMachineText(string text)
    {
        var lower = text.ToLowerInvariant();
        return new[] { "automatically generated", "auto-generated", "autogenerated", "do not reply", "do-not-reply",
            "this is an automated", "out of office", "auto reply", "auto-reply" }.Any(lower.Contains);
    }
}
