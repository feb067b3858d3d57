using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace Obdevel.Platform;

/// Dodo Payments license activation, called directly from the app.
internal sealed class LicenseManager {
    public enum LicenseState {
        Unlicensed,
        Licensed
    }

    public const string Price = "$4.99";

    /// One week, counted from when the trial is started.
    public const int TrialDays = 7;

    /// <summary>
    /// A fixed quantity of 1 and a URL-encoded redirect target are sent to checkout.
    /// </summary>
    public static readonly Uri PurchaseUrl = new(
        "https://checkout.dodopayments.com/buy/PRODUCT_ID_PLACEHOLDER" +
        "?quantity=1&redirect_url=https%3A%2F%2Fbloop.example%2Fsuccess");

    private const string KeyAccount = "license-key";
    private const string InstanceAccount = "license-instance";
    private const string TrialAccount = "trial-start";

    /// Live mode (not test mode).
    private static readonly Uri ServiceUrl = new("https://live.dodopayments.com/");
    private static readonly HttpClient Http = new(
        ScreenshotMode.IsOn ? new ScreenshotMode.OfflineHandler() : new HttpClientHandler()) {
            BaseAddress = ServiceUrl,
            Timeout = TimeSpan.FromSeconds(20),
        };

    /// Cached license state, re-checked at most this often while launching — so a
    /// refunded or disabled key stops unlocking on its own instead of never.
    private const string LastValidatedAccount = "license-last-validated";
    private static readonly TimeSpan RevalidationInterval = TimeSpan.FromHours(24);
    private bool isValidating;

    public static LicenseManager Shared { get; } = new();

    public event EventHandler? Changed;

    public LicenseState State { get; private set; }
    public bool IsActivating { get; private set; }
    public bool IsDeactivating { get; private set; }
    public string? ErrorMessage { get; private set; }
    /// Bumps on each new activation error, so every subscribed page reveals the support
    /// report link from the same count even if it wasn't listening when the first one landed.
    public int FailureCount { get; private set; }
    /// The stored key with all but its last four characters dotted out.
    public string? MaskedKey { get; private set; }
    public DateTimeOffset? TrialStart { get; private set; }

    private readonly Microsoft.UI.Dispatching.DispatcherQueue dispatcher =
        Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();

    /// <summary>
    /// Runs on first access to Shared, so the dispatcher is taken from whichever thread touches it
    /// first.
    /// </summary>
    private LicenseManager() {
        Reload();
        // Started without awaiting; any failure is caught inside, so nothing is lost by discarding
        // the task.
        _ = RevalidateIfDue();
    }

    public DateTimeOffset? TrialEnds => TrialStart?.AddDays(TrialDays);

    /// <summary>
    /// Uses the local clock, so moving it back lengthens the trial; with no start stored there is
    /// no trial.
    /// </summary>
    public bool IsInTrial =>
        State == LicenseState.Unlicensed && TrialEnds is { } end && DateTimeOffset.Now < end;

    /// <summary>
    /// The trial can start only once, because TrialStart survives deactivation, which never clears
    /// TrialAccount.
    /// </summary>
    public bool CanStartTrial => State == LicenseState.Unlicensed && TrialStart == null;

    /// Whether the app should run fully — licensed, or a trial that hasn't run out yet.
    public bool HasAccess => State == LicenseState.Licensed || IsInTrial;

    public void StartTrial() {
        if (!CanStartTrial) {
            return;
        }
        var now = DateTimeOffset.Now;
        // Stored in round-trip "o" format so Reload can parse it back with the offset kept.
        Keychain.Set(TrialAccount, now.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        TrialStart = now;
        Notify();
    }

    public void ClearError() {
        if (ErrorMessage != null) {
            ErrorMessage = null;
            Notify();
        }
    }

    public async Task Activate(string key) {
        // An empty or whitespace key, or a second call during an activation, is ignored without an
        // error.
        key = key.Trim();
        if (key.Length == 0 || IsActivating) {
            return;
        }
        IsActivating = true;
        ErrorMessage = null;
        Notify();
        try {
            // Named "host (Windows)" so LicenseDevice.Make splits it back into host and Windows
            // badge.
            var instance = await ActivateWithSeller(key, $"{Environment.MachineName} (Windows)");
            // Store runs only after the seller returns an instance id; any failure leaves the old
            // stored state as it was.
            Store(key, instance);
        } catch (LicenseException exception) {
            ErrorMessage = exception.Message;
            // Only LicenseException is caught here; ActivateWithSeller turns every failure into
            // one.
            FailureCount++;
        } finally {
            IsActivating = false;
            Notify();
        }
    }

    /// Deactivates this device first (which frees one of the seller's activation
    /// slots), then forgets the key locally — the reverse order would strand the instance
    /// id with no key left to deactivate it against.
    public async Task Deactivate() {
        // Also refused during activation, so a key being stored can't be forgotten halfway
        // through.
        if (Keychain.Get(KeyAccount) is not { } key || IsDeactivating || IsActivating) {
            return;
        }
        IsDeactivating = true;
        ErrorMessage = null;
        Notify();
        try {
            var instance = Keychain.Get(InstanceAccount);
            // No instance id (or the demo one) means no seat was taken — forget locally
            // without any network round-trip.
            if (instance != null && instance != "test") {
                HttpResponseMessage response;
                try {
                    response = await Http.PostAsJsonAsync(
                        "licenses/deactivate",
                        new Dictionary<string, string> {
                            ["license_key"] = key,
                            ["license_key_instance_id"] = instance,
                        });
                } catch (Exception) {
                    ErrorMessage = "Couldn't reach the license server. Check your connection and try again.";
                    // The finally block still clears IsDeactivating and notifies, so the error
                    // shows up on screen.
                    return;
                }
                using (response) {
                    // 404/422 mean this instance is already gone (e.g. removed on another of
                    // the seller's devices) — forgetting locally is the right outcome too.
                    if (!response.IsSuccessStatusCode &&
                        (int)response.StatusCode is not (404 or 422)) {
                        ErrorMessage = "Couldn't reach the license server. Check your connection and try again.";
                        return;
                    }
                }
            }
            // The trial start is kept, so a deactivated PC cannot start a fresh trial.
            Forget();
        } finally {
            IsDeactivating = false;
            Notify();
        }
    }

    private void Forget() {
        Keychain.Set(KeyAccount, null);
        Keychain.Set(InstanceAccount, null);
        Keychain.Set(LastValidatedAccount, null);
        Reload();
    }

    private void Store(string key, string instance) {
        Keychain.Set(KeyAccount, key);
        Keychain.Set(InstanceAccount, instance);
        // Counts as a fresh validation, so the next launch within 24 hours skips the check.
        Keychain.Set(LastValidatedAccount, DateTimeOffset.Now.ToString(
            "o", System.Globalization.CultureInfo.InvariantCulture));
        MaskedKey = Mask(key);
        State = LicenseState.Licensed;
    }

    // MARK: - Storage

    private void Reload() {
        TrialStart = Keychain.Get(TrialAccount) is { } start &&
            DateTimeOffset.TryParse(start, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var trialDate)
            ? trialDate
            : null;
        MaskedKey = Keychain.Get(KeyAccount) is { } key ? Mask(key) : null;
        // Any stored key at all counts as licensed, including the demo key.
        State = Keychain.Get(KeyAccount) == null ? LicenseState.Unlicensed : LicenseState.Licensed;
    }

    /// Just the tail, with the rest as dots. The demo build's fixed `license-key` value is
    /// only 4 characters, so leading dots there would add nothing.
    private static string Mask(string key) {
        var k = key.ToUpperInvariant();
        // Keys of four characters or fewer are shown whole; "ab-cdefgh" becomes "••-•EFGH".
        var suffix = k.Length > 4
            ? k[(k.Length - 4)..]
            : k;
        // Dashes stay in place so the dotted part keeps the key's grouping.
        return new string(k[..^suffix.Length]
            .Select(c => c == '-' ? '-' : '•')
            .ToArray()) + suffix;
    }

    private void Notify() {
        // A null dispatcher means Shared was first touched off a UI thread, so the event is raised
        // inline there.
        if (dispatcher == null || dispatcher.HasThreadAccess) {
            Changed?.Invoke(this, EventArgs.Empty);
        } else {
            dispatcher.TryEnqueue(() => Changed?.Invoke(this, EventArgs.Empty));
        }
    }

    // MARK: - Network

    /// Checks the stored key at most once per <see cref="RevalidationInterval"/> at launch:
    /// a still-valid key just restamps the time, a definitive "no" (403/404/422) drops the
    /// license, and a network failure of any kind does nothing at all — a slow or flaky
    /// connection never locks anyone out.
    private async Task RevalidateIfDue() {
        // A flag on the single instance stops overlapping checks.
        if (isValidating || Keychain.Get(KeyAccount) is not { } key) {
            return;
        }
        // A missing or unparseable timestamp counts as due, so Forget's cleared stamp forces a
        // check.
        if (Keychain.Get(LastValidatedAccount) is { } last &&
            DateTimeOffset.TryParse(last, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var lastDate) &&
            DateTimeOffset.Now - lastDate < RevalidationInterval) {
            return;
        }
        isValidating = true;
        try {
            var body = new Dictionary<string, string> { ["license_key"] = key };
            if (Keychain.Get(InstanceAccount) is { } instance) {
                body["license_key_instance_id"] = instance;
            }
            using var response = await Http.PostAsJsonAsync("licenses/validate", body);
            bool valid;
            switch ((int)response.StatusCode) {
                case 200: {
                    using var document = JsonDocument.Parse(
                        await response.Content.ReadAsStringAsync());
                    // A 200 without a literal true in "valid" counts as a definite no and drops
                    // the license.
                    valid = document.RootElement.TryGetProperty("valid", out var validElement) &&
                        validElement.ValueKind == JsonValueKind.True;
                    break;
                }
                case 403 or 404 or 422:
                    valid = false;
                    break;
                default:
                    // Other statuses such as 5xx or 429 leave both the license and the timestamp
                    // as they are, so it is checked again on the next launch.
                    return;
            }
            if (valid) {
                Keychain.Set(LastValidatedAccount, DateTimeOffset.Now.ToString(
                    "o", System.Globalization.CultureInfo.InvariantCulture));
            } else if (Keychain.Get(KeyAccount) == key && !IsActivating) {
                // Still the same key and no activation in flight — drop the license.
                Keychain.Set(KeyAccount, null);
                Keychain.Set(InstanceAccount, null);
                Keychain.Set(LastValidatedAccount, null);
                Reload();
                Notify();
            }
        } catch (Exception) {
            // No connection (or a dead service) — keep trusting the key until proven otherwise.
        } finally {
            isValidating = false;
        }
    }

    /// <summary>
    /// The seller's instance id comes back in "id"; it is the one value Deactivate needs later.
    /// </summary>
    private static async Task<string> ActivateWithSeller(string key, string deviceName) {
        HttpResponseMessage response;
        try {
            response = await Http.PostAsJsonAsync(
                "licenses/activate",
                new Dictionary<string, string> {
                    ["license_key"] = key,
                    ["name"] = deviceName,
                });
        } catch (Exception) {
            throw new LicenseException("Couldn't reach the license server. Check your connection and try again.");
        }

        using (response) {
            switch ((int)response.StatusCode) {
                case 200 or 201:
                    try {
                        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                        // A 2xx without a string id cannot be deactivated later, so it counts as a
                        // failure.
                        if (document.RootElement.TryGetProperty("id", out var id) &&
                            id.GetString() is { } instance) {
                            return instance;
                        }
                    } catch (Exception) {
                    }
                    throw new LicenseException("Couldn't reach the license server. Check your connection and try again.");
                case 403:
                    throw new LicenseException("This license key has been disabled. If you think that's a mistake, reply to your purchase email.");
                case 404:
                    throw new LicenseException("We couldn't find that license key.");
                case 422:
                    // 422 is read here as the seat limit being reached; on deactivate the same
                    // code means the instance is already gone.
                    throw new LicenseException("This key is already active on the maximum number of PCs. Deactivate it on another PC in Settings → License, then try again.");
                default:
                    throw new LicenseException("Couldn't reach the license server. Check your connection and try again.");
            }
        }
    }
}

internal sealed class LicenseException : Exception {
    internal const string Network =
        "Couldn't reach the license server. Check your connection and try again.";

    public LicenseException(string message) : base(message) {
    }
}
