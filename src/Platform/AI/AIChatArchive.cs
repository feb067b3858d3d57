namespace Obdevel.Platform.AI;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>The chats kept from one session to the next, and no one else's business.
///          Each is a file of its own in the app's data folder, so a chat saved is never
///          a chat lost to an overwrite from another window, which is the whole reason
///          this isn't one settings object.</summary>
internal static class AIChatArchive
{
    /// <summary>No more than this many, newest kept: building the list and the "Recent"
    /// menu both read them all, so the bound is the cost.</summary>
    public const int Limit = 100;
    static readonly string Folder = Path.Combine(AppSettings.Folder, "Chats");
    /// <summary>
    /// Enums are stored in the JSON files by name rather than by number.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    /// <summary>What the windows that list chats listen for: one was saved or deleted.</summary>
    public static event EventHandler? Changed;

    /// <summary>
    /// The chat's Guid is the file name. Saving the same chat again replaces its file rather than
    /// adding a new one.
    /// </summary>
    static string FileFor(Guid id) => Path.Combine(Folder, $"{id}.json");

    public static void Save(AIChat.Saved chat)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Written to one side and only then swapped in: a crash or a stopped computer
            // caught mid-write leaves the chat it had rather than nothing at all.
            var file = FileFor(chat.Id);
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(chat, Json));
            // A leftover ".tmp" file doesn't match "*.json", so List never shows it.
            File.Move(file + ".tmp", file, overwrite: true);
        }
        catch (Exception) { }
        // Trim and Changed still run when the write failed. Trim runs after the write, so the new
        // chat counts toward Limit.
        Trim();
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static AIChat.Saved? Load(Guid id)
    {
        // Null when the file is missing or won't parse.
        try { return JsonSerializer.Deserialize<AIChat.Saved>(File.ReadAllText(FileFor(id)), Json); }
        catch (Exception) { return null; }
    }

    public static void Delete(Guid id)
    {
        try { File.Delete(FileFor(id)); }
        catch (Exception) { }
        // Changed is raised even if the delete failed.
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Every saved chat, newest first. The ones that won't read don't appear rather
    /// than appear broken.</summary>
    public static List<Summary> List()
    {
        try
        {
            if (!Directory.Exists(Folder)) return [];
            // Files that fail to parse are skipped one by one. A failure of the folder itself
            // gives an empty list.
            return [.. Directory.GetFiles(Folder, "*.json")
                .Select(file => { try { return JsonSerializer.Deserialize<Header>(File.ReadAllText(file), Json); } catch (Exception) { return null; } })
                .OfType<Header>()
                .Select(h => new Summary(h.Id, h.Title, h.Updated))
                .OrderByDescending(s => s.Updated)];
        }
        catch (Exception) { return []; }
    }

    /// <summary>Reads only what the list needs from each file rather than all of it.</summary>
    sealed record Header(Guid Id, string Title, DateTimeOffset Updated);

    public sealed record Summary(Guid Id, string Title, DateTimeOffset Updated);

    static void Trim()
    {
        // The list is newest first, so with 103 chats the 3 with the oldest Updated are deleted.
        foreach (var old in List().Skip(Limit))
            try { File.Delete(FileFor(old.Id)); }
            catch (Exception) { /* older still on the next save */ }
    }
}
