namespace Obdevel.Platform;

/// <summary>Turns a saved account secret into what the IMAP and SMTP sessions log in with.</summary>
internal static class MailAuth
{
    /// <summary>
    /// The control characters keep this prefix from ever matching a typed password, so a stored
    /// secret can be told apart from a token.
    /// </summary>
    private const string TokenMark = "\u0001xoauth2\u0001";

    /// <summary>The secret for an account, refreshed first when it signs in by browser;
    /// the returned string carries its token after <see cref="TokenMark"/>.</summary>
    public static async Task<string?> Secret(MailAccount account)
    {
        // Returns null when nothing is saved; Require turns that into an AccountException.
        if (Keychain.Get(AccountStore.SecretAccount(account)) is not { } stored)
            return null;
        // Only an explicit true refreshes the token; false and null return the stored secret as it
        // is. Screenshot mode also skips the refresh.
        if (account.SignsInWithProvider != true || ScreenshotMode.IsOn)
            return stored;
        var key = AccountStore.SecretAccount(account);
        // A refresh that yields a new stored value writes it back under the same key, so the next
        // call starts from it.
        var token = await OAuthSignIn.AccessToken(account.Provider, stored, next => Keychain.Set(key, next));
        return TokenMark + token;
    }

    public static async Task<string> Require(MailAccount account) =>
        await Secret(account) ?? throw new AccountException("Obdevel.email can't find this account's password. Remove the account and add it again.", null);

    /// <summary>Whether a stored secret holds an OAuth token rather than a password.</summary>
    public static bool IsToken(string secret, out string token)
    {
        if (secret.StartsWith(TokenMark, StringComparison.Ordinal))
        {
            token = secret[TokenMark.Length..];
            return true;
        }
        token = "";
        return false;
    }

    /// <summary>
    /// Gives the same marked form that Secret returns, so IsToken reads either one.
    /// </summary>
    public static string FromToken(string accessToken) => TokenMark + accessToken;

    /// <summary>The SASL initial response for XOAUTH2, base64 encoded.</summary>
    public static string XOAuth2(string username, string token) =>
        Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
            $"user={username}\u0001auth=Bearer {token}\u0001\u0001"));
}
