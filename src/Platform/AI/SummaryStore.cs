using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Obdevel.Platform.AI;

/// <summary>
/// Remembers the summary written for an email, keyed by the email. A summary is the heaviest answer in
/// the app to produce — several sentences out of a language model, which is what's slow and costs
/// something on a laptop — and it's derived from the email and nothing else, so it's exactly as good
/// tomorrow as it is now.
///
/// It keeps the most recent couple of thousand.
/// </summary>
internal static class SummaryStore
{
    private const int Limit = 2000;
    private static readonly string FilePath = Path.Combine(AppSettings.Folder, "summaries.json");
    private static Dictionary<string, string>? summaries;

    /// <summary>
    /// The Message-ID is used when there is one, so the key survives the message being moved
    /// between mailboxes. Without one, the key falls back to the mailbox and UID.
    /// </summary>
    public static string KeyOf(MessageSummary message)
        => $"{message.AccountId:N}/{(string.IsNullOrEmpty(message.MessageId) ? $"{message.MailboxPath}/{message.Uid}" : message.MessageId)}";

    public static string? Get(MessageSummary message)
        => Load().GetValueOrDefault(KeyOf(message));

    public static void Set(MessageSummary message, string summary)
    {
        var all = Load();
        var key = KeyOf(message);
        all.Remove(key);
        // The key is removed and then added back, which moves it to the newest position. The
        // trimming below relies on keys enumerating in the order they were added, which Dictionary
        // only keeps while nothing has been removed since it was built, so it is copied first:
        // the copy packs the entries together in order and leaves no freed slot to reuse.
        summaries = all = new Dictionary<string, string>(all);
        all[key] = summary;
        while (all.Count > Limit)
            all.Remove(all.Keys.First());

        try
        {
            Directory.CreateDirectory(AppSettings.Folder);
            // The file is written beside the real one and then moved over it, so a crash partway
            // through never leaves half a file at FilePath.
            var path = FilePath + ".tmp";
            File.WriteAllText(path, JsonSerializer.Serialize(all));
            File.Move(path, FilePath, overwrite: true);
        }
        catch (Exception)
        {
            // Worth keeping and cheap to lose — the summary can be written again.
        }
    }

    private static Dictionary<string, string> Load()
    {
        // The file is read once per process. After that, the in-memory dictionary is the copy that
        // Set writes back out.
        if (summaries != null)
            return summaries;

        try
        {
            if (File.Exists(FilePath))
                return summaries = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception)
        {
            // A damaged file is forgotten rather than surfaced. Every summary in it gets recomputed
            // when it's asked for again — wasted work at worst.
        }

        return summaries = new Dictionary<string, string>();
    }
}
