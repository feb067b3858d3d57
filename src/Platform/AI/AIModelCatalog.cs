using System.Text.Json;
using System.Text.RegularExpressions;

namespace Obdevel.Platform.AI;

/// <summary>Compare strings with embedded numbers by magnitude, the way Finder sorts them:
/// "model-2" before "model-10", and "4.2" before "4.10".</summary>
internal sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    public int Compare(string x, string y)
    {
        x ??= "";
        y ??= "";
        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            // A run of digits is compared as one number, so "model-2" sorts before "model-10".
            if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
            {
                int startX = i, startY = j;
                while (i < x.Length && char.IsDigit(x[i])) i++;
                while (j < y.Length && char.IsDigit(y[j])) j++;

                // Compare as numbers: length first, then digit by digit
                string a = x[startX..i].TrimStart('0');
                // Leading zeros are trimmed, so "007" and "7" count as equal and the comparison
                // moves on to the next characters.
                string b = y[startY..j].TrimStart('0');
                if (a.Length != b.Length) return a.Length.CompareTo(b.Length);
                int magnitude = string.CompareOrdinal(a, b);
                if (magnitude != 0) return magnitude;
            }
            else
            {
                int c = char.ToLowerInvariant(x[i]).CompareTo(char.ToLowerInvariant(y[j]));
                if (c != 0) return c;
                i++; j++;
            }
        }
        // When one string is a prefix of the other, the shorter one sorts first, for example
        // "gpt-4" before "gpt-4o".
        return (x.Length - i).CompareTo(y.Length - j);
    }
}

/// <summary>The models each provider offers. Remote lists are fetched, filtered down to what's
/// useful in a chat list, and cached in settings so the menu is ready instantly; the last known list
/// stays as a fallback if the endpoint is unreachable.</summary>
internal sealed class AIModelCatalog
{
    public static AIModelCatalog Shared { get; } = new();

    public event EventHandler? Changed;

    private readonly Dictionary<AIProvider, List<AIModel>> models = [];
    private readonly Dictionary<AIProvider, DateTimeOffset> fetched = [];
    private readonly HashSet<AIProvider> loading = [];
    private static readonly TimeSpan FreshFor = TimeSpan.FromHours(6);

    private const string StorageKey = "aiModelCatalog";

    private AIModelCatalog()
    {
        try
        {
            string? raw = AppSettings.GetString(StorageKey);
            if (raw is null) return;
            var stored = JsonSerializer.Deserialize<Dictionary<string, List<Saved>>>(raw);
            if (stored is null) return;
            foreach (var (key, list) in stored)
            {
                if (AIProviders.FromRawValue(key) is { } provider)
                {
                    // Cached lists go through Useful again, so changes to the filter also apply to
                    // models stored earlier.
                    models[provider] = Useful(list.Select(m => new AIModel(m.Id, m.Name)).ToList(), provider);
                }
            }
        }
        catch (Exception)
        {
            // A damaged cache just means starting empty
        }
    }

    /// <summary>The models to offer for a provider: the known list plus the one currently set.
    /// Subscription providers offer their fixed set of models.</summary>
    public List<AIModel> Choices(AIProvider provider)
    {
        string current = AISettings.Model(provider);
        // Subscription providers return their fixed list, even if the saved model is not in it.
        if (AIProviders.IsSubscription(provider)) return AIProviders.FixedModels(provider);

        var list = models.GetValueOrDefault(provider)?.ToList() ?? [];
        // The saved model goes first if the list lacks it, so the current choice is still shown
        // after it leaves the catalog.
        if (current.Length > 0 && !list.Any(m => m.Id == current))
        {
            list.Insert(0, new AIModel(current, DisplayName(current, provider)));
        }
        return list;
    }

    public string NameOf(string id, AIProvider provider) =>
        models.GetValueOrDefault(provider)?.FirstOrDefault(m => m.Id == id)?.Name
        ?? DisplayName(id, provider);

    public void Refresh(bool force = false)
    {
        foreach (var provider in AIProviders.All) Load(provider, force);
    }

    /// <summary>Fetch a provider's models if its key is set, unless the list is still fresh. With
    /// applyRecommended, a model the new list doesn't offer gives way to the list's first.</summary>
    public async void Load(AIProvider provider, bool force = false, bool applyRecommended = false)
    {
        // This stops a second fetch for the same provider while one is still running. The flag is
        // cleared in finally, even when the fetch throws.
        if (loading.Contains(provider)) return;
        if (!force && fetched.TryGetValue(provider, out var at)
            && DateTimeOffset.Now - at < FreshFor) return;
        string? key = AISettings.ApiKey(provider);
        // A Custom provider with a base URL is fetched without a key. Every other provider needs a
        // key.
        if (key is null && !(provider == AIProvider.Custom && CustomAI.BaseUrl is not null)) return;

        loading.Add(provider);
        try
        {
            var fetchedModels = await AIClient.Models(provider, key);
            // Key changed while fetching? Ignore the result.
            if (AISettings.ApiKey(provider) != key) return;

            // The fetch time is only recorded on success, so a failed fetch is tried again on the
            // next Load, not after six hours.
            fetched[provider] = DateTimeOffset.Now;
            models[provider] = Useful(fetchedModels, provider);
            if (applyRecommended && models[provider] is [var first, ..] && !models[provider].Any(m => m.Id == AISettings.Model(provider)))
                AISettings.SetModel(first.Id, provider);
            Save();
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            // Keep the last known list
        }
        finally
        {
            loading.Remove(provider);
        }
    }

    private void Save()
    {
        Dictionary<string, List<Saved>> stored = models.ToDictionary(
            pair => AIProviders.RawValue(pair.Key),
            pair => pair.Value.Select(m => new Saved(m.Id, m.Name)).ToList());
        AppSettings.SetString(StorageKey, JsonSerializer.Serialize(stored));
    }

    private sealed record Saved(string Id, string Name);

    /// <summary>Only models that work for chat: the current generation rather than dated snapshots,
    /// and of each family only the newest versions.</summary>
    public static List<AIModel> Useful(List<AIModel> list, AIProvider provider)
    {
        // Give provider-style ids readable names
        var named = list.Select(m => m.Name == m.Id
            ? new AIModel(m.Id, DisplayName(m.Id, provider))
            : m).ToList();
        // Only these three providers are filtered. Lists from other providers are just renamed.
        if (provider != AIProvider.OpenAI && provider != AIProvider.Gemini
            && provider != AIProvider.Anthropic) return named;

        // Current models only: drop dated snapshots (foo-2025-08-07, foo-20250514) and anything
        // that isn't a text chat model at all
        var current = named.Where(model =>
        {
            string id = model.Id;
            // This drops ids ending in a date or in a three- or four-digit suffix, such as
            // "gpt-4o-2024-08-06" or "model-001".
            if (Regex.IsMatch(id, @"-(\d{4}-\d{2}-\d{2}|\d{4}|\d{3})$")) return false;
            if (id.StartsWith("gpt-3.5") || id.StartsWith("gpt-4-") || id == "gpt-4") return false;
            if (id.Contains("codex") || id.Contains("-live") || id.StartsWith("gpt-live")
                || id.Contains("chat-latest")) return false;
            return true;
        }).ToList();

        return NewestOfEach(current);
    }

    /// <summary>Keeps the newest version of each family and variant, as long as its major version
    /// is within one of the family's newest. Ids that don't parse stay, except o-series models
    /// once a GPT-5 or later is available.</summary>
    public static List<AIModel> NewestOfEach(List<AIModel> list)
    {
        var latest = new Dictionary<string, (int[] Version, AIModel Model)>();
        var unversioned = new List<AIModel>();
        bool hasModernGpt = false;

        foreach (var model in list)
        {
            var parsed = Parts(model.Id);
            // Ids that don't match the family-version pattern are kept aside and pass through
            // unchanged, apart from the o-series rule below.
            if (parsed is not (var family, var version, var variant))
            {
                unversioned.Add(model);
                continue;
            }
            // A gpt model with major version 5 or higher hides o-series ids.
            if (family == "gpt" && version.FirstOrDefault() >= 5) hasModernGpt = true;
            // Each family and variant pair is ranked on its own. For example "gpt|o-mini" and
            // "gpt|" keep separate winners.
            string key = $"{family}|{variant}";
            if (!latest.TryGetValue(key, out var best) || Precedes(best.Version, version))
            {
                latest[key] = (version, model);
            }
        }

        // Newest version per model line, and the previous one too
        var latestMajor = new Dictionary<string, int>();
        foreach (var (key, value) in latest)
        {
            string line = key.Split('|')[0];
            latestMajor[line] = Math.Max(latestMajor.GetValueOrDefault(line), value.Version.FirstOrDefault());
        }
        // Lines are kept if their major version is within one of the newest major in the same
        // family. With majors 5, 4 and 3, only 5 and 4 stay.
        var kept = latest.Where(p => p.Value.Version.FirstOrDefault() >= latestMajor[p.Key.Split('|')[0]] - 1)
            .Select(p => p.Value.Model.Id).ToHashSet();

        return list.Where(model =>
        {
            if (kept.Contains(model.Id)) return true;
            // Unversioned models stay, except o-series ones next to a modern GPT
            return unversioned.Any(u => u.Id == model.Id)
                && !(hasModernGpt && Regex.IsMatch(model.Id, @"^o\d"));
        }).ToList();
    }

    private static bool Precedes(int[] a, int[] b)
    {
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            // Versions are compared part by part as numbers, so [4,10] comes after [4,2].
            if (a[i] != b[i]) return a[i] < b[i];
        }
        // A shorter version that matches the longer one's prefix is older, so [4] precedes [4,1].
        return a.Length < b.Length;
    }

    /// <summary>Split "gpt-4.5-preview-1234" into ("gpt", [4,5], "preview-1234") style pieces.</summary>
    public static (string Family, int[] Version, string Variant)? Parts(string id)
    {
        // For example, "gpt-4o-mini" gives family "gpt", version [4] and variant "o-mini", and
        // "gpt-4.1" gives [4,1] with an empty variant.
        var match = Regex.Match(id, @"^([a-z]+)-(\d+(?:\.\d+)*)([a-z]?)(?:-(.+))?$");
        if (!match.Success) return null;
        var version = match.Groups[2].Value.Split('.').Select(int.Parse).ToArray();
        string variant = string.Join("-", new[] { match.Groups[3].Value, match.Groups[4].Value }
            .Where(s => s.Length > 0));
        return (match.Groups[1].Value, version, variant);
    }

    public static string DisplayName(string id, AIProvider provider)
    {
        switch (provider)
        {
            case AIProvider.OpenAI when id.StartsWith("gpt-"):
            {
                var parts = id[4..].Split('-');
                // For example, "gpt-4o-mini" becomes "GPT-4o mini".
                return string.Join(" ", new[] { "GPT-" + parts[0] }.Concat(parts.Skip(1)));
            }
            case AIProvider.Gemini:
            case AIProvider.Anthropic:
                // For example, "gemini-2.5-pro" becomes "Gemini 2.5 Pro". Empty segments from
                // doubled hyphens are left as they are.
                return string.Join(" ", id.Split('-').Select(p => p.Length == 0
                    ? p : char.ToUpperInvariant(p[0]) + p[1..]));
            default:
                return id;
        }
    }
}
