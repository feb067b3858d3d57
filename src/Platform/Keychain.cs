/*
 * Keeps per-account secrets in the Windows PasswordVault under one fixed resource name, or in the
 * ScreenshotMode dictionary while that mode is on; vault failures give null or are ignored.
 */
using Windows.Security.Credentials;

namespace Obdevel.Platform;

/// Secrets, in the Windows credential locker. The account name is the
/// item's key.
internal static class Keychain
{
    private const string Resource = "Obdevel.email";

    public static string? Get(string account)
    {
        if (ScreenshotMode.IsOn) return ScreenshotMode.Secrets.GetValueOrDefault(account);
        try
        {
            var credential = new PasswordVault().Retrieve(Resource, account);
            // Retrieve returns the credential without its password; this call fills it in.
            credential.RetrievePassword();
            return credential.Password;
        }
        catch (Exception) { return null; }
    }

    public static void Set(string account, string? value)
    {
        if (ScreenshotMode.IsOn)
        {
            if (value == null) ScreenshotMode.Secrets.Remove(account); else ScreenshotMode.Secrets[account] = value;
            return;
        }
        try
        {
            var vault = new PasswordVault();
            // Removes any existing entry first, so a non-null value replaces it and null simply
            // deletes it.
            try { vault.Remove(vault.Retrieve(Resource, account)); }
            catch (Exception) { }
            if (value != null) vault.Add(new PasswordCredential(Resource, account, value));
        }
        catch (Exception) { }
    }
}
