using System.Text.Json.Serialization;

namespace Obdevel.Platform;

/// <summary>Where to reach a mail server and how to secure the connection.</summary>
internal sealed record ServerConfig
{
    /// <summary>
    /// System.Text.Json builds the record through this constructor, so a saved Security is kept as
    /// stored and not worked out again from the port.
    /// </summary>
    [JsonConstructor]
    public ServerConfig(string host, int port, ServerSecurity security)
    {
        Host = host;
        Port = port;
        Security = security;
    }

    /// <summary>
    /// Derives security from the port: (host, 465) gets Tls, (host, 587) gets StartTls.
    /// </summary>
    public ServerConfig(string host, int port) : this(host, port, SecurityFor(port)) { }

    public string Host { get; init; }
    public int Port { get; init; }
    public ServerSecurity Security { get; init; }

    /// <summary>The security a port implies: 465 and 993 are implicit TLS, everything else is STARTTLS.</summary>
    public static ServerSecurity SecurityFor(int port) =>
        port is 465 or 993 ? ServerSecurity.Tls : ServerSecurity.StartTls;
}
