using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Obdevel.Platform;

/// A device this license key is activated on, with its display name and platform badge.
internal sealed record LicenseDevice(
    string Id,
    string Name,
    string Platform,
    DateTimeOffset? ActivatedAt) {
    /// <summary>
    /// Order matters only for readability: Make matches the parenthesised suffix exactly against
    /// the first element, and the second element is the badge shown.
    /// </summary>
    private static readonly (string name, string code)[] Platforms = {
        ("macOS", "Mac"),
        ("iOS", "iPhone"),
        ("iPadOS", "iPad"),
        ("Windows", "Windows"),
        ("Android", "Android"),
        ("Linux", "Linux"),
    };

    /// Names of the form <c>host (Platform)</c> are split into the host and its platform;
    /// anything else keeps its full name and gets a platform guessed from it.
    public static LicenseDevice Make(string id, string name, DateTimeOffset? activatedAt) {
        // Greedy first group, so "a (b) (iOS)" splits as host "a (b)" and platform "iOS"; \w+
        // means a suffix with spaces or punctuation never matches.
        var match = Regex.Match(name, @"^(.+) \((\w+)\)$");
        if (match.Success) {
            // A default tuple has a null code, so an unknown suffix such as "(Win11)" falls
            // through to the guess with the full name kept.
            var platform = Platforms.FirstOrDefault(p => p.name == match.Groups[2].Value).code;
            if (platform != null) {
                return new LicenseDevice(id, match.Groups[1].Value, platform, activatedAt);
            }
        }

        // An empty name also lands here and is badged "Mac".
        return new LicenseDevice(id, name, Guessed(name), activatedAt);
    }

    /// <summary>
    /// Checked in order, so a name containing both "ipad" and "windows" is badged iPad; only the
    /// Windows rule anchors "desktop-" or "laptop-" to the start.
    /// </summary>
    private static string Guessed(string name) {
        var lower = name.ToLowerInvariant();
        if (Regex.IsMatch(lower, @"\bipad\b")) {
            return "iPad";
        }
        if (Regex.IsMatch(lower, @"\biphone\b")) {
            return "iPhone";
        }
        if (Regex.IsMatch(lower, @"^(desktop|laptop)-|\bwindows\b|\bsurface\b")) {
            return "Windows";
        }
        if (Regex.IsMatch(lower, @"\b(android|pixel|galaxy|oneplus|xiaomi|redmi|motorola|nothing phone)\b")) {
            return "Android";
        }
        if (Regex.IsMatch(lower, @"\b(linux|ubuntu|fedora|debian|pop!?_os)\b")) {
            return "Linux";
        }

        // Every name that matches none of the patterns, including empty or unrecognised ones, ends
        // up as Mac.
        return "Mac";
    }
}

/// The devices on this license and the one place that changes them. The Settings card
/// is built from this list.
internal static class LicenseDevices {
    private const string Mode = "live";
    /// <summary>
    /// Hits the payment provider directly, while the device list comes from a separate endpoint
    /// below.
    /// </summary>
    private static readonly Uri ServiceUrl = new("https://live.dodopayments.com/licenses/deactivate");
    private static readonly Uri DevicesUrl = new("https://obdevel.example/api/license/devices");
    /// <summary>
    /// One shared client for the process; in screenshot mode every request goes to the offline
    /// handler instead of the network.
    /// </summary>
    private static readonly HttpClient Http = new(
        ScreenshotMode.IsOn ? new ScreenshotMode.OfflineHandler() : new HttpClientHandler()) {
            Timeout = TimeSpan.FromSeconds(20),
        };

    public static event EventHandler? Changed;
    public static List<LicenseDevice>? Devices { get; private set; }
    public static int? Limit { get; private set; }
    /// Last load failed and no devices are known either.
    public static bool Failed { get; private set; }
    /// Instance ids whose deactivation is in flight — shared across every Settings page
    /// instance, since the fetch outlives the page that started it.
    public static HashSet<string> Removing { get; } = new();
    /// Last deactivation failed — cleared on the next attempt.
    public static string? Problem { get; private set; }

    /// This PC's instance id, or null when no real license is stored here.
    public static string? ThisDeviceId {
        get {
            var key = Keychain.Get("license-key");
            // The fixed demo key counts as no real license, so Load and the Deactivate guard treat
            // this PC as unknown.
            if (key == null || key == "8888") {
                return null;
            }
            var instance = Keychain.Get("license-instance");
            // The "test" instance is the demo seat and is reported as no id.
            return instance == null || instance == "test" ? null : instance;
        }
    }

    public static string? Usage {
        get {
            // Null until both a limit and a list have loaded, so the card never shows "3 of ?" or
            // a count without a limit.
            if (Limit is not { } limit || Devices is not { } devices) {
                return null;
            }
            return $"{devices.Count} of {limit} activations used.";
        }
    }

    /// Fetches the device list and activation limit for the stored key.
    public static async Task Load() {
        // Without a real key and instance there is nothing to ask about; Changed is not raised
        // either.
        if (Keychain.Get("license-key") is not { } key || ThisDeviceId is not { } instance) {
            return;
        }

        // Cleared before the request so a retry doesn't keep showing the old failure while it
        // runs.
        Failed = false;
        try {
            using var response = await Http.PostAsJsonAsync(DevicesUrl, new Dictionary<string, string> {
                ["license_key"] = key,
                ["instance_id"] = instance,
                ["mode"] = Mode,
            });
            // Any non-200 response, including other 2xx codes, goes through the same catch as a
            // network error.
            if (response.StatusCode != HttpStatusCode.OK) {
                throw new HttpRequestException();
            }
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = body.RootElement;
            var devices = root.GetProperty("devices").EnumerateArray().Select(element => LicenseDevice.Make(
                element.GetProperty("id").GetString() ?? "",
                element.GetProperty("name").GetString() ?? "",
                DateTimeOffset.TryParse(
                    element.TryGetProperty("activated_at", out var activated) ? activated.GetString() : null,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var date)
                    ? date
                    : null)).ToList();
            // The key may have been replaced or forgotten during the await; storing this result
            // would show another key's devices.
            if (Keychain.Get("license-key") != key) {
                return; // The license changed or was removed mid-flight.
            }
            // A missing or non-numeric limit leaves Usage null rather than showing a wrong count.
            Limit = root.TryGetProperty("limit", out var limit) && limit.ValueKind == JsonValueKind.Number
                ? limit.GetInt32()
                : null;
            Devices = devices;
        } catch (Exception) {
            // A failed refresh keeps the previous list on screen; Failed is set only when there is
            // nothing to show.
            Failed = Devices == null;
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// Frees another device's seat on this license. This PC itself is not accepted here.
    public static async Task Deactivate(LicenseDevice device) {
        // Add returns false for an id already in flight, so a double click sends only one request.
        if (device.Id == ThisDeviceId || Keychain.Get("license-key") is not { } key ||
            !Removing.Add(device.Id)) {
            return;
        }

        Problem = null;
        // Raised before the request so the row can show its in-progress state straight away.
        Changed?.Invoke(null, EventArgs.Empty);
        try {
            using var response = await Http.PostAsJsonAsync(ServiceUrl, new Dictionary<string, string> {
                ["license_key"] = key,
                ["license_key_instance_id"] = device.Id,
            });
            // 404/422 both mean this instance isn't activated any more — the row dropping
            // off the list is the same outcome either way.
            if (!response.IsSuccessStatusCode &&
                (int)response.StatusCode is not (404 or 422)) {
                throw new HttpRequestException();
            }
            // Removes the row locally rather than reloading; a null list stays null.
            Devices = Devices?.Where(d => d.Id != device.Id).ToList();
        } catch (Exception) {
            Problem = "Couldn't reach the license server. Check your connection and try again.";
        }
        // Runs on success and failure alike, because the catch swallows every exception.
        Removing.Remove(device.Id);
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// A new license key arrived or the old one was deactivated here — neither this load
    /// nor the last one describes what's on that key any more.
    public static void Reset() {
        // Problem and Removing are left as they are, and Changed is not raised.
        Devices = null;
        Limit = null;
        Failed = false;
    }
}
