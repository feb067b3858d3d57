using System.Globalization;

namespace Obdevel.Platform.AI;

/// <summary>The assistant's settings: whether it's on, which provider and model answer, and the
/// provider's key (kept in the keychain, never in settings).</summary>
internal static class AISettings
{
    public const string EnabledKey = "aiEnabled";
    public const string ProviderKey = "aiProvider";
    public const string SuggestsRepliesKey = "aiSuggestsReplies";

    /// <summary>Raised after any of these settings changes.</summary>
    public static event EventHandler? Changed;

    public static void NotifyChanged() => Changed?.Invoke(null, EventArgs.Empty);

    /// <summary>A provider Settings should draw attention to when it next opens; null for none.</summary>
    public static AIProvider? Flash { get; set; }

    public static bool IsEnabled => AppSettings.GetBool(EnabledKey);

    public static void SetEnabled(bool on, Action done)
    {
        AppSettings.Set(EnabledKey, on);
        NotifyChanged();
        done();
    }

    /// <summary>Gemini until the person picks another: it has a free key.</summary>
    public static AIProvider Provider
    {
        get => AIProviders.FromRawValue(AppSettings.GetString(ProviderKey)) ?? AIProvider.Gemini;
        set
        {
            AppSettings.SetString(ProviderKey, AIProviders.RawValue(value));
            NotifyChanged();
        }
    }

    /// <summary>Makes a provider the one in use and fetches its models.</summary>
    public static void Use(AIProvider provider, Action done)
    {
        Provider = provider;
        AIModelCatalog.Shared.Load(provider);
        done();
    }

    public static string ModelKey(AIProvider provider)
        => provider == AIProvider.Custom ? "aiCustom.model" : "aiModel." + AIProviders.RawValue(provider);

    /// <summary>The chosen model, or the provider's usual one. Empty for a custom service with none chosen.</summary>
    public static string Model(AIProvider provider)
        => AppSettings.GetString(ModelKey(provider))?.Trim() is { Length: > 0 } chosen ? chosen : provider switch
        {
            AIProvider.OpenAI => "gpt-5-mini",
            AIProvider.Anthropic => "claude-sonnet-4-5",
            AIProvider.Gemini => "gemini-2.5-flash",
            AIProvider.XAI => "grok-4-fast",
            AIProvider.Custom => "",
            _ => AIProviders.FixedModels(provider).FirstOrDefault()?.Id ?? "",
        };

    public static void SetModel(string id, AIProvider provider)
    {
        AppSettings.SetString(ModelKey(provider), id);
        NotifyChanged();
    }

    public static string? ApiKey(AIProvider provider)
        => AIProviders.UsesApiKey(provider) && Keychain.Get(AIProviders.KeyAccount(provider)) is { Length: > 0 } key ? key : null;

    /// <summary>Saves a key; null or empty removes it.</summary>
    public static void SetApiKey(string? key, AIProvider provider)
    {
        Keychain.Set(AIProviders.KeyAccount(provider), string.IsNullOrEmpty(key) ? null : key);
        NotifyChanged();
    }

    /// <summary>What stands between the provider and the task, for example "summarise emails"; null when it can be used.</summary>
    public static AIProblem? Problem(AIProvider provider, string task = "use AI")
    {
        if (provider == AIProvider.Custom && CustomAI.BaseUrl is null)
            return new($"Add your AI service's address in Settings → AI to {task}.", RequiresSettings: true);
        if (provider == AIProvider.Custom && Model(provider).Length == 0)
            return new($"Choose a model for {AIProviders.Name(provider)} in Settings → AI to {task}.", RequiresSettings: true);
        if (AIProviders.RequiresApiKey(provider) && ApiKey(provider) is null)
            return new($"Add your {AIProviders.Name(provider)} API key in Settings → AI to {task}.", RequiresSettings: true);
        return null;
    }

    /// <summary>The language answers and replies are written in: the one Windows is set to.</summary>
    public static string ReplyLanguage => CultureInfo.CurrentUICulture is var culture && culture.Equals(CultureInfo.InvariantCulture)
        ? "English" : (culture.IsNeutralCulture ? culture : culture.Parent).EnglishName;

    public static bool SuggestsReplies
    {
        get => AppSettings.GetBool(SuggestsRepliesKey, true);
        set
        {
            AppSettings.Set(SuggestsRepliesKey, value);
            NotifyChanged();
        }
    }
}
