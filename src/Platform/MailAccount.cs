using System.Text.Json.Serialization;

namespace Obdevel.Platform;

/// <summary>One mail account: identity, where to reach its mail, and which side signs it in.</summary>
internal sealed record MailAccount(
    Guid Id,
    string Email,
    MailProvider Provider,
    string Username,
    ServerConfig Incoming,
    ServerConfig Outgoing,
    bool? SignsInWithProvider = null,
    string? Label = null)
{
    /// <summary>What picker, menus and narration call this account: its label, or the address itself.</summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Label) ? Email : Label;

    /// <summary>
    /// A password carried to the account form when a saved account is edited. Never stored with the
    /// account: the keychain keeps it.
    /// </summary>
    [JsonIgnore]
    public string? Password { get; init; }
}

/// <summary>What's typed while connecting an account, before it becomes a <see cref="MailAccount"/>.</summary>
internal sealed class AccountDraft
{
    /// <summary>
    /// The provider is fixed for the draft's life; SignsIn, CleanPassword and the help text all
    /// depend on it.
    /// </summary>
    public AccountDraft(MailProvider provider) => Provider = provider;

    public MailProvider Provider { get; }
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Username { get; set; } = "";
    public ServerConfig Incoming { get; set; } = new("", 993);
    public ServerConfig Outgoing { get; set; } = new("", 587);
    public bool UsesAppPassword { get; set; }

    /// <summary>Whether this account is signed in by the browser, rather than by a saved password.</summary>
    public bool SignsIn =>
        Provider.RequiresSignIn() || (Provider.OffersSignIn() && !UsesAppPassword);

    /// <summary>
    /// Only the ends are trimmed, so an address with inner spaces still fails IsValidEmail.
    /// </summary>
    public string CleanEmail => Email.Trim();
    public string CleanUsername => Username.Trim() is { Length: > 0 } name ? name : CleanEmail;

    /// <summary>
    /// The password as it is sent to the server. Google copies its app password with the
    /// groups of four spaces it is displayed in; a password never contains a space, so
    /// they are taken back out. Whitespace inside any other password is kept, since some
    /// providers really do issue one with a space in it.
    /// </summary>
    public string CleanPassword
    {
        get
        {
            // Line breaks are removed before trimming, so a pasted "abcd\r\nefgh" becomes
            // "abcdefgh" for every provider, not only Google.
            var trimmed = new string(Password.Where(c => c is not ('\r' or '\n')).ToArray()).Trim();
            return Provider == MailProvider.Google
                ? new string(trimmed.Where(c => !char.IsWhiteSpace(c)).ToArray())
                : trimmed;
        }
    }
}
