using Obdevel.Compose;

namespace Obdevel.Platform.AI;

/// <summary>
/// The sender's writing voice — their display name, whether a signature is configured,
/// and a few recent sent messages.
/// </summary>
internal sealed record VoiceProfile(Guid? AccountId, string? Name, bool HasSignature, List<string> Samples)
{
    public static VoiceProfile Empty(Guid? accountId) => new(accountId, null, false, new());

    public static async Task<VoiceProfile> Load(Guid? accountId)
    {
        // No account id or no mailbox with the Sent role gives an empty profile, with no name, no
        // signature and no samples.
        if (accountId is not { } id ||
            MailboxStore.Shared.Mailboxes(id).FirstOrDefault(m => m.Role == MailboxRole.Sent) is not { } sent)
            return Empty(accountId);

        // Newest first, at most 30 messages, so samples come from recent writing and the loop
        // stays bounded.
        var messages = MessageStore.Shared.Messages(id, sent.Path)
            .OrderByDescending(m => m.Date).Take(30).ToList();

        // The first non-blank From name among those messages, newest first, becomes the voice's
        // name.
        var name = messages.Select(m => m.From.Name).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));

        var samples = new List<string>();
        foreach (var message in messages)
        {
            byte[]?  raw = await MessageStore.Shared.CachedRaw(message);
            // A message with no cached raw bytes is skipped, never fetched.
            if (raw is null) continue;
            try
            {
                var mime = await Task.Run(() => MimeMessage.Parse(raw));
                string words = OwnWords(ComposeWindow.Readable(ComposeWindow.TextOf(mime)));
                // Texts under 80 characters are dropped and longer ones cut to 600, so a
                // 1,000-character reply yields its first 600.
                if (words.Length >= 80)
                    samples.Add(words.Length > 600 ? words[..600] : words);
            }
            catch (Exception) { continue; }
            // Stops once six samples are kept, even with messages left.
            if (samples.Count == 6) break;
        }

        return new(accountId, name, Signatures.Preferred(id, true) is not null, samples);
    }

    /// <summary>
    /// A reply quotes its thread under the new words. Cut there, so the sample is the author's
    /// own sentences and not a mosaic of the whole conversation.
    /// </summary>
    public static string OwnWords(string text)
    {
        var kept = new List<string>();
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.StartsWith('>') ||
                line.StartsWith("-----Original Message") ||
                line.StartsWith("---------- Forwarded message") ||
                (line.StartsWith("On ") && line.EndsWith("wrote:")) ||
                (line.StartsWith("From: ") && kept.Count > 0))
                break;
            kept.Add(raw);
        }
        return string.Join('\n', kept).Trim();
    }
}
