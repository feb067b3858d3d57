using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obdevel.Platform;

/// <summary>
/// One JSON file for every preference, next to the data they describe.
///
/// ApplicationData.LocalSettings cannot be the answer: packaged apps lose their
/// whole settings folder on uninstall. And preferences only get one writer - a
/// second copy of a value always drifts away from the first. So the file is
/// ours, and everything that reads or writes a setting goes through here.
/// </summary>
internal static class AppSettings
{
    /// <remarks>A screenshot run gets its own folder, so showing someone around never writes over the preferences of the person watching - or the inbox store, which lives next door.</remarks>
    public static string Folder { get; } = ScreenshotMode.IsOn
        ? ScreenshotMode.Folder
        : System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Obdevel.email");

    private static readonly string FilePath = System.IO.Path.Combine(Folder, "settings.json");

    private static readonly object Gate = new();
    private static JsonObject? values;

    public static bool HasCompletedOnboarding
    {
        get => GetBool("hasCompletedOnboarding", false);
        set => Set("hasCompletedOnboarding", value);
    }

    public static bool GetBool(string key, bool fallback = false)
    {
        lock (Gate)
            return Load()[key] is JsonValue value && value.TryGetValue<bool>(out var found) ? found : fallback;
    }

    public static void Set(string key, bool value)
    {
        lock (Gate)
        {
            Load()[key] = value;
            Save();
        }
    }

    public static double GetDouble(string key, double fallback = 0)
    {
        lock (Gate)
            return Load()[key] is JsonValue value && value.TryGetValue<double>(out var found) ? found : fallback;
    }

    public static void Set(string key, double value)
    {
        lock (Gate)
        {
            Load()[key] = value;
            Save();
        }
    }

    public static string? GetString(string key)
    {
        lock (Gate)
            return Load()[key] is JsonValue value && value.TryGetValue<string>(out var found) ? found : null;
    }

    public static void SetString(string key, string? value)
    {
        lock (Gate)
        {
            // Null removes the key entirely, so readers fall back to their default instead of
            // finding an empty value.
            if (value is null)
                Load().Remove(key);
            else
                Load()[key] = value;
            Save();
        }
    }

    /// <summary>Every setting this install has, copied.</summary>
    public static List<KeyValuePair<string, JsonNode?>> Snapshot()
    {
        // Values are deep-cloned so a caller changing the snapshot can't reach into the cached
        // object outside the lock.
        lock (Gate)
            return Load().Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())).ToList();
    }

    /// <summary>
    /// Replaces whichever settings take part in a restore with what is being put
    /// back. Only those change.
    /// </summary>
    public static void Replace(IReadOnlyDictionary<string, JsonNode?> changes, Func<string, bool>? removes = null)
    {
        lock (Gate)
        {
            var settings = Load();
            // Removals run before changes, so a key that is both matched by removes and present in
            // changes ends up with the new value.
            if (removes is not null)
                foreach (var key in settings.Select(p => p.Key).Where(removes).ToList())
                    settings.Remove(key);

            foreach (var (key, value) in changes)
                settings[key] = value?.DeepClone();

            Save();
        }
    }

    private static JsonObject Load()
    {
        // The parsed object is cached for the life of the process, so edits made to the file by
        // hand while the app runs are not seen and are overwritten by the next save.
        if (values is not null)
            return values;

        try
        {
            // Valid JSON that isn't an object, such as an array or a bare number, counts as
            // unreadable and falls through to an empty set of settings.
            if (System.IO.File.Exists(FilePath) && JsonNode.Parse(System.IO.File.ReadAllText(FilePath)) is JsonObject found)
                return values = found;
        }
        catch (Exception)
        {
            // A preferences file that doesn't read is replaced the next time
            // something is saved - losing a checkbox beats refusing to start.
        }

        // Caching the empty object means a broken file is read only once, and the first save
        // replaces it.
        return values = [];
    }

    private static void Save()
    {
        try
        {
            System.IO.Directory.CreateDirectory(Folder);
            // Writing to a side file and then moving it over the real one means a crash halfway
            // through leaves the old settings whole rather than a truncated file.
            var temporary = FilePath + ".tmp";
            System.IO.File.WriteAllText(temporary,
                values!.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // Callers always hold Gate here, and values was filled by the Load that came just
            // before, so the null-forgiving operator holds.
            System.IO.File.Move(temporary, FilePath, overwrite: true);
        }
        catch (Exception)
        {
            // Not being able to save a preference loses that preference, nothing more.
        }
    }
}
