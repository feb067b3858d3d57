namespace Obdevel.Platform;

/// <summary>How the connection to an IMAP/SMTP server is secured.</summary>
internal enum ServerSecurity
{
    /// <summary>
    /// The two securities open the connection differently.
    /// </summary>
    Tls,       // implicit TLS from the first byte
    StartTls   // upgrade of a plain connection
}
