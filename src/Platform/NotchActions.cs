/*
 * Reads and writes the notch settings in AppSettings: which action each of the three buttons runs,
 * whether the buttons are on at all, and a set of on/off toggles. Button actions are stored as
 * SwipeActions.RawValue strings and matched back against Choices, with Defaults used for missing
 * or unknown values. IsQuietNow decides whether quiet mode applies now, from the shell's
 * notification state and the registry's records of microphone and webcam use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;

namespace Obdevel.Platform;

/// <summary>
/// Each notch button's action (up to three), plus Settings' "Let Notch do
/// this" toggles.
/// </summary>
static class NotchActions
{
    public static readonly SwipeAction[] Choices =
    [
        SwipeAction.None, SwipeAction.ToggleRead, SwipeAction.Archive,
        SwipeAction.Delete, SwipeAction.Flag, SwipeAction.Junk,
    ];

    public static readonly SwipeAction[] Defaults =
        [SwipeAction.ToggleRead, SwipeAction.Archive, SwipeAction.Delete];

    public static readonly string[] SlotNames = ["First button", "Second button", "Third button"];

    /// <summary>
    /// Any index other than 0 or 1 maps to the "third" key.
    /// </summary>
    static string SlotKey(int slot) => "notchActions." + (slot switch
    {
        0 => "first",
        1 => "second",
        _ => "third",
    });

    public const string EnabledKey = "notchActions.enabled";
    public const string FitsEmailKey = "notchActions.fitsEmail";
    public const string ImportantOnlyKey = "notchActions.importantOnly";
    public const string SuggestsRepliesKey = "notchActions.suggestsReplies";
    public const string SummarizesKey = "notchActions.summarizes";
    public const string QuietSharingKey = "notchQuiet.screenSharing";
    public const string QuietFullScreenKey = "notchQuiet.fullScreen";
    public const string QuietCallKey = "notchQuiet.call";

    public static bool IsEnabled
    {
        get => AppSettings.GetBool(EnabledKey, true);
        set => AppSettings.Set(EnabledKey, value);
    }

    public static SwipeAction Slot(int slot)
    {
        var raw = AppSettings.GetString(SlotKey(slot));
        // The cast to a nullable type lets a failed match yield null instead of the enum's default
        // value, so a missing or unknown stored string falls back to Defaults[slot]; slot must be
        // 0 to 2 here.
        return Choices.Cast<SwipeAction?>().FirstOrDefault(a => SwipeActions.RawValue(a.Value) == raw)
            ?? Defaults[slot];
    }

    public static void SetSlot(int slot, SwipeAction action) =>
        AppSettings.SetString(SlotKey(slot), SwipeActions.RawValue(action));

    /// <summary>
    /// True only when the feature is on and all three buttons hold their default actions.
    /// </summary>
    public static bool IsDefault =>
        IsEnabled && Enumerable.Range(0, 3).All(i => Slot(i) == Defaults[i]);

    public static void RestoreDefaults()
    {
        IsEnabled = true;
        for (var i = 0; i < 3; i++) SetSlot(i, Defaults[i]);
    }

    /// <summary>What the notch shows now: the enabled buttons in order.</summary>
    public static List<SwipeAction> Current => IsEnabled
        ? Enumerable.Range(0, 3).Select(Slot)
            .Where(a => a != SwipeAction.None).Distinct().ToList()
        : [];

    /// <summary>
    /// Every toggle defaults to on except ImportantOnlyKey, which defaults to off.
    /// </summary>
    public static bool Get(string key) => AppSettings.GetBool(key, key != ImportantOnlyKey);
    public static void Set(string key, bool on) => AppSettings.Set(key, on);

    // --- Calm: the Do Not Disturb rules, in Quiet Mode ---

    [DllImport("shell32.dll")]
    static extern int SHQueryUserNotificationState(out int state);

    public static bool IsQuietNow()
    {
        try
        {
            // Busy, Running D3D full screen, Presentation.
            if (SHQueryUserNotificationState(out var state) == 0)
            {
                // The full-screen toggle applies to states 2 and 3 and the sharing toggle to state
                // 4; a failed shell call or a non-zero return skips both tests.
                var busy = Get(QuietFullScreenKey) && state is 2 or 3;
                if (busy || (Get(QuietSharingKey) && state == 4)) return true;
            }
        }
        catch (Exception) { }
        // Reached when the shell checks did not return true, so calls can still switch on quiet
        // mode.
        return Get(QuietCallKey) && (InUse("microphone") || InUse("webcam"));
    }

    /// <summary>
    /// Whether some app holds the device open right now (Apps behind a
    /// desktop app register under NonPackaged instead).
    /// </summary>
    static bool InUse(string device)
    {
        // A device counts as in use when some app's subkey has a non-zero start time and a zero
        // stop time; the NonPackaged subkey is searched one level deeper.
        bool Using(RegistryKey key)
        {
            foreach (var name in key.GetSubKeyNames())
            {
                using var app = key.OpenSubKey(name);
                if (app == null) continue;
                if (app.GetValue("LastUsedTimeStart") is long start && start > 0 &&
                    app.GetValue("LastUsedTimeStop") is long stop && stop == 0) return true;
                if (name == "NonPackaged" && Using(app)) return true;
            }
            return false;
        }
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                $@"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\{device}");
            // A missing key or any registry error counts as not in use.
            return key != null && Using(key);
        }
        catch (Exception) { return false; }
    }
}
