namespace Obdevel.Platform;

/// <summary>Which provider an account was added through.</summary>
internal enum MailProvider
{
    /// <summary>
    /// Other is for accounts added through none of the listed providers.
    /// </summary>
    Google, Microsoft, ICloud, Yahoo, Aol, Fastmail, Zoho, Other
}
