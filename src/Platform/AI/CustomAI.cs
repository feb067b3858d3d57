using System.Net;
using Windows.UI;

namespace Obdevel.Platform.AI;

/// <summary>The custom provider: any service that speaks OpenAI's chat API, at the address in
/// Settings (`aiCustom.baseURL`), under the name given there (`aiCustom.name`).</summary>
internal static class CustomAI
{
    public const string BaseUrlKey = "aiCustom.baseURL";
    public const string NameKey = "aiCustom.name";

    /// <summary>A known service, to fill in with one click.</summary>
    public sealed record PresetInfo(string Name, Uri BaseUrl, string? KeysUrl, string Logo, Color Tint);

    public static readonly PresetInfo[] Presets =
    [
        new("OpenRouter", new Uri("https://openrouter.ai/api/v1"), "https://openrouter.ai/settings/keys", "openrouter", Color.FromArgb(255, 100, 116, 139)),
        new("Groq", new Uri("https://api.groq.com/openai/v1"), "https://console.groq.com/keys", "groq", Color.FromArgb(255, 245, 80, 54)),
        new("Ollama", new Uri("http://localhost:11434/v1"), null, "ollama", Color.FromArgb(255, 60, 60, 67)),
        new("LM Studio", new Uri("http://localhost:1234/v1"), null, "lmstudio", Color.FromArgb(255, 79, 70, 229)),
    ];

    public static Uri? BaseUrl => Normalized(AppSettings.GetString(BaseUrlKey) ?? "");

    public static string? Name => AppSettings.GetString(NameKey)?.Trim() is { Length: > 0 } name ? name : null;

    /// <summary>A typed address as a request can use it: trimmed, with no trailing slash, and
    /// https assumed when no scheme is written. Null when it isn't a web address.</summary>
    public static Uri? Normalized(string text)
    {
        var typed = text.Trim().TrimEnd('/');
        if (typed.Length == 0) return null;
        if (!typed.Contains("://")) typed = "https://" + typed;
        return Uri.TryCreate(typed, UriKind.Absolute, out var url) && url.Scheme is "http" or "https" && url.Host.Length > 0 ? url : null;
    }

    /// <summary>Whether the address is on this PC or the local network, where a refused connection
    /// means the server isn't running rather than a network problem.</summary>
    public static bool IsLocal(Uri? url)
    {
        if (url is null) return false;
        if (url.IsLoopback || url.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) return true;
        if (!IPAddress.TryParse(url.Host, out var address)) return false;
        var bytes = address.GetAddressBytes();
        return bytes.Length == 4 && (bytes[0] == 10 || bytes[0] == 192 && bytes[1] == 168 || bytes[0] == 172 && bytes[1] is >= 16 and < 32);
    }

    public static PresetInfo? Preset(Uri? url) => url is null ? null : Presets.FirstOrDefault(p => p.BaseUrl == url);

    /// <summary>The address, key or model changed: whatever shows the AI setup follows.</summary>
    public static void Changed() => AISettings.NotifyChanged();
}
