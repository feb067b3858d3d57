/*
 * Exposes three boolean user preferences stored through AppSettings, each read with its own
 * default when no value is saved.
 */
namespace Obdevel.Platform;

internal static class Preferences
{
    public static bool AlwaysLoadsImages { get => AppSettings.GetBool("alwaysLoadRemoteImages", false); set => AppSettings.Set("alwaysLoadRemoteImages", value); }
    public static bool CopiesCodes { get => AppSettings.GetBool("copiesVerificationCodes", true); set => AppSettings.Set("copiesVerificationCodes", value); }
    public static bool ShowsSettingsHeader { get => AppSettings.GetBool("settingsShowsHeader", true); set => AppSettings.Set("settingsShowsHeader", value); }
}
