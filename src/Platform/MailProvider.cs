/*
 * Answers every per-provider question the account screens ask (display name, logo, sign-in mode,
 * fixed servers, help text and links) with one switch each, and works out a provider and servers
 * from a typed address. MailProviders' extension methods read only the enum value, so unlisted
 * values land on each switch's default arm. ServerDiscovery lowercases the address, takes the text
 * after its single '@' as the domain, and matches that domain against known consumer and Zoho
 * regional domains. ServersFor then prefers Zoho regional hosts, then a known provider's fixed
 * pair, then a guess built from the domain. Each pair uses ServerConfig's two-argument
 * constructor, so ports 465 and 993 get implicit TLS and 587 gets STARTTLS.
 */
namespace Obdevel.Platform;

internal static class MailProviders
{
    /// <summary>
    /// While this is false, OffersSignIn is true only for Microsoft, so a Google draft's SignsIn
    /// stays false and Google's app-password help text and link are the ones chosen.
    /// </summary>
    public const bool GoogleSignInEnabled = false;
    /// <summary>
    /// Any enum value without its own arm reads as "Other", and so does every switch below's
    /// default arm.
    /// </summary>
    public static string Name(this MailProvider provider) => provider switch
    {
        MailProvider.Google => "Gmail",
        MailProvider.Microsoft => "Outlook",
        MailProvider.ICloud => "iCloud",
        MailProvider.Yahoo => "Yahoo",
        MailProvider.Aol => "AOL",
        MailProvider.Fastmail => "Fastmail",
        MailProvider.Zoho => "Zoho",
        _ => "Other",
    };

    /// <summary>The name of the provider's logo asset.</summary>
    public static string? IconAsset(this MailProvider provider) => provider switch
    {
        MailProvider.Google => "provider-gmail",
        MailProvider.Microsoft => "provider-outlook",
        MailProvider.ICloud => "provider-icloud",
        MailProvider.Yahoo => "provider-yahoo",
        MailProvider.Aol => "provider-aol",
        MailProvider.Fastmail => "provider-fastmail",
        MailProvider.Zoho => "provider-zoho",
        _ => null,
    };

    /// <summary>
    /// A provider that offers sign-in but doesn't require it signs in by browser unless the draft
    /// sets UsesAppPassword, which lets a password take its place.
    /// </summary>
    public static bool OffersSignIn(this MailProvider provider) =>
        provider == MailProvider.Microsoft || (provider == MailProvider.Google && GoogleSignInEnabled);

    /// <summary>
    /// Microsoft signs in by browser whatever UsesAppPassword says, so its form never takes a saved
    /// password.
    /// </summary>
    public static bool RequiresSignIn(this MailProvider provider) => provider == MailProvider.Microsoft;

    /// <summary>
    /// Every provider other than Google gets the Microsoft title, which holds because those two are
    /// the only ones OffersSignIn can accept.
    /// </summary>
    public static string SignInTitle(this MailProvider provider) =>
        provider == MailProvider.Google ? "Sign in with Google" : "Sign in with Microsoft";

    /// <summary>Where a provider keeps its mail servers; null means work it out from the address.</summary>
    public static (ServerConfig Incoming, ServerConfig Outgoing)? Servers(this MailProvider provider) => provider switch
    {
        MailProvider.Google => (new ServerConfig("imap.gmail.com", 993), new ServerConfig("smtp.gmail.com", 465)),
        MailProvider.Microsoft => (new ServerConfig("outlook.office365.com", 993), new ServerConfig("smtp.office365.com", 587)),
        MailProvider.ICloud => (new ServerConfig("imap.mail.me.com", 993), new ServerConfig("smtp.mail.me.com", 587)),
        MailProvider.Yahoo => (new ServerConfig("imap.mail.yahoo.com", 993), new ServerConfig("smtp.mail.yahoo.com", 465)),
        MailProvider.Aol => (new ServerConfig("imap.aol.com", 993), new ServerConfig("smtp.aol.com", 465)),
        MailProvider.Fastmail => (new ServerConfig("imap.fastmail.com", 993), new ServerConfig("smtp.fastmail.com", 465)),
        MailProvider.Zoho => (new ServerConfig("imappro.zoho.com", 993), new ServerConfig("smtppro.zoho.com", 465)),
        _ => null,
    };

    /// <summary>
    /// Microsoft and unlisted providers get null; HelpLink applies the null-forgiving operator only
    /// to providers that have an arm here.
    /// </summary>
    public static Uri? AppPasswordUrl(this MailProvider provider) => provider switch
    {
        MailProvider.Google => new Uri("https://myaccount.google.com/apppasswords"),
        MailProvider.ICloud => new Uri("https://account.apple.com"),
        MailProvider.Yahoo => new Uri("https://login.yahoo.com/account/security"),
        MailProvider.Aol => new Uri("https://login.aol.com/account/security"),
        MailProvider.Fastmail => new Uri("https://app.fastmail.com/settings/security"),
        MailProvider.Zoho => new Uri("https://accounts.zoho.com/home#security/app_password"),
        _ => null,
    };

    /// <summary>The account form's lead line, named for the account being connected.</summary>
    public static string FormSubtitle(this MailProvider provider) => provider switch
    {
        MailProvider.Google => "Gmail and Google Workspace accounts, with an app password.",
        MailProvider.Microsoft => "Outlook.com, Hotmail, Live and Microsoft 365 sign in with Microsoft.",
        MailProvider.ICloud => "iCloud Mail, including @me.com and @mac.com addresses.",
        MailProvider.Yahoo => "Yahoo Mail accounts, with an app password.",
        MailProvider.Aol => "AOL Mail accounts, with an app password.",
        MailProvider.Fastmail => "Fastmail accounts, including your own domains.",
        MailProvider.Zoho => "Zoho Mail accounts, with an app-specific password.",
        _ => "Any account that offers IMAP and SMTP.",
    };

    /// <summary>Where this provider's password is issued, told to the person typing it.</summary>
    public static IReadOnlyList<string> HelpParagraphs(this MailProvider provider, bool signsIn) => provider switch
    {
        MailProvider.Microsoft => new[]
        {
            "Continue with Microsoft and choose your account on Microsoft's page. Obdevel.email keeps only the sign-in Microsoft gives it, in Windows Credential Manager; never your Microsoft password.",
            "Before signing in, make sure the account lets apps use IMAP: in Outlook.com, Settings → Mail → Forwarding and IMAP → \"Let devices and apps use IMAP\" must be on. New accounts start with it off, and Microsoft may keep it off for a day or two.",
        },
        MailProvider.Google when signsIn => new[]
        {
            "Continue with Google and choose your account on Google's page. Obdevel.email keeps only the sign-in Google gives it, in Windows Credential Manager; never your Google password. Your Google Calendar comes along, so events show up even without an invite email.",
        },
        MailProvider.Google => new[]
        {
            "Gmail needs an app password, not your Google password. 2‑Step Verification has to be on before Google offers one. Paste it as shown; the spaces don't matter. Obdevel.email keeps the password in Windows Credential Manager on this PC.",
        },
        MailProvider.ICloud => new[]
        {
            "iCloud Mail needs an app-specific password, not your Apple Account password. In your Apple Account, open Sign-In and Security → App-Specific Passwords. Obdevel.email keeps the password in Windows Credential Manager on this PC.",
        },
        MailProvider.Yahoo => new[]
        {
            "Yahoo needs an app password, not your regular password. In Account Security, choose Generate app password. Obdevel.email keeps the password in Windows Credential Manager on this PC.",
        },
        MailProvider.Aol => new[]
        {
            "AOL needs an app password, not your regular password. In Account Security, choose Generate app password. Obdevel.email keeps the password in Windows Credential Manager on this PC.",
        },
        MailProvider.Fastmail => new[]
        {
            "Fastmail needs an app password. In Fastmail, open Settings → Privacy & Security → Manage app passwords, and give it IMAP and SMTP access. Obdevel.email keeps the password in Windows Credential Manager on this PC.",
        },
        MailProvider.Zoho => new[]
        {
            "Zoho needs an app-specific password, not your regular password. Make one under Security → App Passwords in your Zoho account. Obdevel.email keeps the password in Windows Credential Manager on this PC.",
            "Also check IMAP access is on in Zoho Mail, under Settings → Mail Accounts → IMAP.",
        },
        _ => new[]
        {
            "Use the address and password for your mail account. Obdevel.email works out the servers from your address; if they're wrong, change them under server settings. Obdevel.email keeps the password in Windows Credential Manager on this PC.",
        },
    };

    /// <summary>
    /// Null when Google signs in by browser or the provider is unlisted, so there is no link to
    /// show. Microsoft's link goes to its IMAP settings page, which matches its help text asking
    /// for IMAP to be switched on.
    /// </summary>
    public static (string Label, Uri Url)? HelpLink(this MailProvider provider, bool signsIn) => provider switch
    {
        MailProvider.Google when signsIn => null,
        MailProvider.Google => ("Open Google app passwords", AppPasswordUrl(provider)!),
        MailProvider.Microsoft => ("Open Outlook.com settings", new Uri("https://outlook.live.com/mail/0/options/mail/forwarding")),
        MailProvider.ICloud => ("Open Apple Account", AppPasswordUrl(provider)!),
        MailProvider.Yahoo => ("Open Yahoo account security", AppPasswordUrl(provider)!),
        MailProvider.Aol => ("Open AOL account security", AppPasswordUrl(provider)!),
        MailProvider.Fastmail => ("Open Fastmail settings", AppPasswordUrl(provider)!),
        MailProvider.Zoho => ("Open Zoho security", AppPasswordUrl(provider)!),
        _ => null,
    };

    /// <summary>
    /// Enum.GetValues returns the declared values ordered by their underlying numbers, so lists
    /// built from this follow that order.
    /// </summary>
    public static IReadOnlyList<MailProvider> All { get; } =
        Enum.GetValues<MailProvider>();
}

/// <summary>
/// ProviderFor checks exact domains first, then Zoho regional domains, and only then any domain
/// starting "yahoo.". That order sends "yahoo.co.uk" to Yahoo but leaves "mail.yahoo.com"
/// unmatched.
/// </summary>
internal static class ServerDiscovery
{
    /// <summary>The provider an address belongs to, for the usual consumer domains.</summary>
    public static MailProvider? ProviderFor(string email) => DomainOf(email) switch
    {
        "gmail.com" or "googlemail.com" => MailProvider.Google,
        "outlook.com" or "hotmail.com" or "live.com" or "msn.com" => MailProvider.Microsoft,
        "mac.com" or "icloud.com" or "me.com" => MailProvider.ICloud,
        "ymail.com" or "rocketmail.com" => MailProvider.Yahoo,
        "aol.com" => MailProvider.Aol,
        "fastmail.fm" or "fastmail.com" => MailProvider.Fastmail,
        { } domain when ZohoMailHost(domain) is not null => MailProvider.Zoho,
        { } domain when domain.StartsWith("yahoo.", StringComparison.Ordinal) => MailProvider.Yahoo,
        _ => null,
    };

    public static (ServerConfig Incoming, ServerConfig Outgoing)? ZohoServers(string email)
    {
        // Null when the address has no usable domain or the domain isn't one of Zoho's.
        if (DomainOf(email) is not { } domain || ZohoMailHost(domain) is not { } host)
            return null;
        return (new ServerConfig($"imap.{host}", 993), new ServerConfig($"smtp.{host}", 465));
    }

    /// <summary>
    /// Folds the zoho and zohomail spellings of a region onto one host; China accepts three
    /// spellings.
    /// </summary>
    private static string? ZohoMailHost(string domain) => domain switch
    {
        "zoho.com" or "zohomail.com" => "zoho.com",
        "zoho.eu" or "zohomail.eu" => "zoho.eu",
        "zoho.in" or "zohomail.in" => "zoho.in",
        "zoho.com.au" or "zohomail.com.au" => "zoho.com.au",
        "zoho.jp" or "zohomail.jp" => "zoho.jp",
        "zoho.com.cn" or "zohomail.cn" or "zohomail.com.cn" => "zoho.com.cn",
        "zohocloud.ca" or "zohomail.ca" => "zohocloud.ca",
        _ => null,
    };

    /// <summary>Incoming and outgoing servers for an address, from its provider or its domain.</summary>
    public static (ServerConfig Incoming, ServerConfig Outgoing)? ServersFor(string email)
    {
        // Both the regional and the guessed hosts are built from this lowercased domain.
        var domain = DomainOf(email);
        // An address without a usable domain yields null rather than a guessed pair.
        if (domain is null) return null;
        if (ZohoServers(email) is var zoho && zoho is not null) return zoho.Value;
        if (ProviderFor(email) is { } provider && provider.Servers() is var known && known is not null)
            return known.Value;
        // Most other providers use the domain itself for their mail servers.
        return domain is "gmx.com" or "gmx.net"
            ? (new ServerConfig("imap.gmx.com", 993), new ServerConfig("mail.gmx.com", 587))
            : (new ServerConfig($"imap.{domain}", 993), new ServerConfig($"smtp.{domain}", 587));
    }

    /// <summary>Whether an address is well enough formed to look up servers for.</summary>
    public static bool IsValidEmail(string email)
    {
        var parts = email.Split('@');
        // DomainOf supplies the domain rules. Whitespace, control characters and the listed
        // punctuation are refused anywhere in the address, the local part included.
        return parts.Length == 2 && parts[0].Length > 0 && DomainOf(email) is not null
            && !email.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || "<>()[],;:\"\\".Contains(c));
    }

    private static string? DomainOf(string email)
    {
        var parts = email.ToLowerInvariant().Split('@');
        // The pattern needs exactly two parts, and the domain must contain a dot and not end with
        // one, so "a@localhost" and "a@example." both give null.
        return parts is [_, var domain] && domain.Contains('.') && !domain.EndsWith('.') ? domain : null;
    }
}
