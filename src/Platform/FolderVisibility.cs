using System.Text.Json;

namespace Obdevel.Platform;

/// <summary>
/// Which folders the sidebar leaves out.
/// </summary>
/// <remarks>
/// Stored for all accounts in one app setting, with each entry tied to its account, so
/// hiding a folder in one mailbox never hides one in another.
/// </remarks>
internal sealed class FolderVisibility
{
    private const string Key = "hiddenFolders";
    public const string ShowsSectionKey = "sidebarShowsFolders";

    public static FolderVisibility Shared { get; } = new();

    /// <summary>
    /// Entries look like "ACCOUNT-GUID-IN-UPPERCASE/path"; Entry builds them and the prefix checks
    /// below rely on that shape.
    /// </summary>
    private HashSet<string> hidden;

    /// <summary>Entries are paths, kept per account so one mailbox's setting never reaches another's.</summary>
    private FolderVisibility()
    {
        hidden = TryLoad();
    }

    /// <summary>
    /// Whether the sidebar shows the folders below the tabs at all. On by default.
    /// </summary>
    public static bool ShowsSection
    {
        // Kept in its own setting, so a failed load of the hidden list never turns the section
        // off.
        get => AppSettings.GetBool(ShowsSectionKey, true);
        set
        {
            AppSettings.Set(ShowsSectionKey, value);
            // Raised on the shared instance so the same listeners hear both kinds of change.
            Shared.Changed?.Invoke(Shared, EventArgs.Empty);
        }
    }

    /// <summary>The tracked paths need the account, because they're stored across all of them.</summary>
    private static string Entry(string path, Guid account) => account.ToString().ToUpperInvariant() + "/" + path;

    /// <summary>Whether an account keeps this very folder out.</summary>
    public bool IsHidden(string path, Guid account) => hidden.Contains(Entry(path, account));

    /// <summary>
    /// Whether a folder is kept out, itself or because something above it is.
    /// </summary>
    public bool IsLeftOut(MailboxInfo folder, Guid account)
        => hidden.Any(e => e.StartsWith(account.ToString().ToUpperInvariant() + "/", StringComparison.Ordinal)
            && MailFolders.IsFolder(folder.Path, e[(account.ToString().Length + 1)..], folder.Delimiter));

    /// <summary>
    /// Adding twice or removing an absent entry changes nothing; the set is saved once after all
    /// paths.
    /// </summary>
    public void SetHidden(bool hide, IEnumerable<string> paths, Guid account)
    {
        foreach (var path in paths)
        {
            if (hide)
            {
                hidden.Add(Entry(path, account));
            }
            else
            {
                hidden.Remove(Entry(path, account));
            }
        }
        Save();
    }

    /// <summary>
    /// Carries the settings of a renamed folder, and of the folders inside it, along
    /// to the new name.
    /// </summary>
    public void Move(string path, string newPath, string? delimiter, Guid account)
    {
        var prefix = account.ToString().ToUpperInvariant() + "/";
        // Copied with ToList because entries are removed and added while walking.
        foreach (var entry in hidden.Where(e => e.StartsWith(prefix, StringComparison.Ordinal)).ToList())
        {
            var key = entry[prefix.Length..];
            if (!MailFolders.IsFolder(key, path, delimiter))
            {
                continue;
            }
            hidden.Remove(entry);
            // Keeps whatever followed the old path: hiding "A/B" and renaming "A" to "C" gives
            // "C/B".
            hidden.Add(prefix + newPath + key[path.Length..]);
        }
        Save();
    }

    /// <summary>
    /// Drops the settings for deleted folders and for anything inside them.
    /// </summary>
    public void Forget(IReadOnlyCollection<string> paths, string? delimiter, Guid account)
    {
        var prefix = account.ToString().ToUpperInvariant() + "/";
        // Each entry is checked against every deleted path, so children of a deleted folder go
        // too.
        hidden.RemoveWhere(e => e.StartsWith(prefix, StringComparison.Ordinal)
            && paths.Any(p => MailFolders.IsFolder(e[prefix.Length..], p, delimiter)));
        Save();
    }

    /// <summary>
    /// An absent or unreadable setting starts from an empty set instead of stopping the app.
    /// </summary>
    private HashSet<string> TryLoad()
    {
        try
        {
            var json = AppSettings.GetString(Key);
            return json is null
                ? new()
                : JsonSerializer.Deserialize<HashSet<string>>(json) ?? new();
        }
        catch (Exception)
        {
            return new();
        }
    }

    private void Save()
    {
        // Everything is rewritten on each change, which is why Changed is raised only after
        // saving.
        AppSettings.SetString(Key, JsonSerializer.Serialize(hidden));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Raised when a folder is hidden or shown, or the section is switched.</summary>
    public event EventHandler? Changed;
}
