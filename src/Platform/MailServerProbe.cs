/*
 * Speaks raw IMAP and SMTP over TCP, both to check that an account's server settings and
 * credentials work and to open signed-in SMTP connections for sending. Connect dials the host with
 * a deadline and, for implicit TLS, wraps the stream straight away. VerifyImap and SignInSmtp then
 * read the greeting, upgrade with STARTTLS when configured, and sign in with XOAUTH2 when
 * MailAuth.IsToken accepts the password, or with a password mechanism otherwise. Network failures
 * and timeouts surface as AccountException, and ServerReason trims a server's rejection into text
 * to show. The nested Connection buffers incoming bytes so that lines and IMAP literals can both
 * be read from one stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Obdevel.Platform;

internal static partial class MailServerProbe
{
    /// <summary>Whether a server reply says IMAP is switched off.</summary>
    public static bool SaysImapIsOff( string reason )
    {
        // Both "imap" and one of the phrases must appear, so "disabled" alone, in a reply about
        // something else, does not count. Lower-casing makes the match case-insensitive; "IMAP
        // access is disabled" qualifies.
        var reply = reason.ToLowerInvariant();
        return reply.Contains( "imap" )
               && new[] { "enable imap", "not enabled", "disabled", "turned off", "is off" }
                   .Any( reply.Contains );
    }

    /// <summary>
    /// Shared deadline for connecting, the TLS handshake, each sent line, and each read unless the
    /// caller passes its own limit.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds( 20 );

    public static async Task VerifyImap( ServerConfig server, string username, string password )
    {
        await using var connection = await Connect( server );
        // A server may greet with PREAUTH when the session is already signed in. Any other
        // greeting is treated as not coming from an IMAP server.
        var greeting = await connection.ReadLine();
        if ( !greeting.StartsWith( "* OK", StringComparison.Ordinal )
             && !greeting.StartsWith( "* PREAUTH", StringComparison.Ordinal ) )
            throw AccountException.UnexpectedResponse( "IMAP" );

        if ( server.Security == ServerSecurity.StartTls )
        {
            // Tag a0 carries STARTTLS. The TLS handshake runs only after the server answers OK,
            // and every later command travels over the encrypted stream.
            var (ok, _) = await ImapCommand( connection, "a0 STARTTLS", "a0" );
            if ( !ok ) throw AccountException.UnexpectedResponse( "IMAP" );
            await connection.StartTls( server.Host );
        }

        // The text after the tagged status becomes the failure text. For example, "a1 NO
        // [AUTHENTICATIONFAILED] Invalid credentials" yields "[AUTHENTICATIONFAILED] Invalid
        // credentials", which ServerReason turns into "Invalid credentials.".
        var (authenticated, failure) = MailAuth.IsToken( password, out var token )
            ? await ImapXOAuth2( connection, "a1", username, token! )
            : await ImapCommand(
                connection,
                "a1 LOGIN " + ImapQuoted( username ) + " " + ImapQuoted( password ),
                "a1" );
        if ( !authenticated )
            throw AccountException.AuthenticationFailed( "IMAP", ServerReason( failure ) );

        // Sign-in has already succeeded by this point, so a failed LOGOUT is swallowed rather than
        // failing the check.
        try { await connection.Send( "a2 LOGOUT" ); } catch ( Exception ) { }
    }

    public static async Task VerifySmtp( ServerConfig server, string username, string password )
    {
        // The using disposes the connection that OpenSmtp returns; QUIT is only a best-effort
        // goodbye.
        await using var connection = await OpenSmtp( server, username, password );
        try { await connection.Send( "QUIT" ); }
        catch ( Exception ) { }
    }

    /// <summary>
    /// Ready to send over an already-open, already-signed-in connection. The
    /// caller owns it: several messages can share one.
    /// </summary>
    internal static async Task<Connection> OpenSmtp(
        ServerConfig server,
        string username,
        string password )
    {
        // On success the caller owns the connection. If sign-in throws, the connection is disposed
        // here before the exception propagates.
        var connection = await Connect( server );
        try
        {
            await SignInSmtp( connection, server, username, password );
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// The part of a server's reply worth showing: what it actually said,
    /// minus providers' own reference codes. Null when there's nothing to add.
    /// </summary>
    public static string? ServerReason( string text )
    {
        // Example: "5.7.8 Username and Password not accepted [ref]" loses the bracketed code and
        // then the leading status code. That leaves "Username and Password not accepted", which
        // gets a closing period.
        var reason = BracketCodes().Replace( text, "" );
        reason = SmtpCode().Replace( reason, "" );
        reason = FailureSuffix().Replace( reason, "" ).Trim();
        // Three characters or fewer after stripping counts as nothing to show. This also keeps the
        // last-character check below from reading an empty string.
        if ( reason.Length <= 3 ) return null;
        // A long reply is cut to 200 characters plus an ellipsis, and the ellipsis then counts as
        // ending punctuation.
        if ( reason.Length > 200 ) reason = reason[ ..200 ] + "…";
        return ".!?…".Contains( reason[ ^1 ] ) ? reason : reason + ".";
    }


    private static async Task SignInSmtp( Connection connection, ServerConfig server, string username, string password )
    {
        // 220 is the SMTP greeting; any other code means the server isn't ready to talk SMTP.
        var (code, _) = await SmtpReply( connection );
        if ( code != 220 ) throw AccountException.UnexpectedResponse( "SMTP" );

        var capabilities = await Ehlo( connection );
        if ( server.Security == ServerSecurity.StartTls )
        {
            await connection.Send( "STARTTLS" );
            var (tlsCode, _) = await SmtpReply( connection );
            if ( tlsCode != 220 ) throw AccountException.UnexpectedResponse( "SMTP" );
            await connection.StartTls( server.Host );
            // EHLO is sent again after TLS, and the second list replaces the one offered over the
            // plain connection.
            capabilities = await Ehlo( connection );
        }

        // Takes the first capability beginning AUTH, such as "AUTH LOGIN PLAIN", and upper-cases
        // it so the mechanism checks below match any case. It is empty when no AUTH line was
        // advertised.
        var auth = capabilities.FirstOrDefault( c => c.ToUpperInvariant().StartsWith( "AUTH", StringComparison.Ordinal ) )
                       ?.ToUpperInvariant() ?? "";

        (int Code, List<string> Lines) reply;
        if ( MailAuth.IsToken( password, out var token ) )
        {
            await connection.Send( "AUTH XOAUTH2 " + MailAuth.XOAuth2( username, token! ) );
            reply = await SmtpReply( connection );
            // A 334 here is a challenge carrying the server's error. Answering with an empty line
            // makes the server send its final status code.
            if ( reply.Code == 334 )
            {
                await connection.Send( "" );
                reply = await SmtpReply( connection );
            }
        }
        else if ( auth.Contains( "PLAIN" ) || !auth.Contains( "LOGIN" ) )
        {
            // AUTH PLAIN is one round trip, since the whole credential goes in
            // one line; if the server didn't advertise anything, it's the most
            // widely accepted mechanism.
            var credential = Convert.ToBase64String( Encoding.UTF8.GetBytes( "\0" + username + "\0" + password ) );
            await connection.Send( "AUTH PLAIN " + credential );
            reply = await SmtpReply( connection );
        }
        else
        {
            // LOGIN is chosen only when the server advertises LOGIN but not PLAIN. It sends the
            // user name and the password as separate base64 lines, each after a 334 prompt.
            await connection.Send( "AUTH LOGIN" );
            reply = await SmtpReply( connection );
            if ( reply.Code == 334 )
            {
                await connection.Send( Convert.ToBase64String( Encoding.UTF8.GetBytes( username ) ) );
                reply = await SmtpReply( connection );
            }
            // If the user name gets any reply other than 334, the password is never sent, and that
            // reply decides the outcome below.
            if ( reply.Code == 334 )
            {
                await connection.Send( Convert.ToBase64String( Encoding.UTF8.GetBytes( password ) ) );
                reply = await SmtpReply( connection );
            }
        }

        // 235 is the only success code, and every mechanism ends here. The failure text joins all
        // reply lines.
        if ( reply.Code != 235 )
            throw AccountException.AuthenticationFailed(
                "SMTP",
                ServerReason( string.Join( " ", reply.Lines ) ) );

        // Stored only after a successful sign-in, so senders see the EHLO list read last, after
        // TLS when STARTTLS was used.
        connection.Capabilities = capabilities;
    }


    [GeneratedRegex( @"\[[^\]]*\]" )]
    private static partial Regex BracketCodes();

    [GeneratedRegex( @"^\s*\d\.\d{1,3}\.\d{1,3}\s+" )]
    private static partial Regex SmtpCode();

    [GeneratedRegex( @"\s*\((failure|failed)\)\s*$", RegexOptions.IgnoreCase )]
    private static partial Regex FailureSuffix();

    /// <summary>
    /// Sends one command, then skips untagged lines until the line carrying this tag. Success means
    /// that line's status starts with OK, and the returned text is whatever follows the status
    /// word.
    /// </summary>
    private static async Task<(bool Success, string Text)> ImapCommand( Connection connection, string command, string tag )
    {
        await connection.Send( command );
        string line;
        do
        {
            line = await connection.ReadLine();
        }
        while ( !line.StartsWith( tag + " ", StringComparison.Ordinal ) );

        // Example: for tag "a0", "a0 OK Begin TLS" gives rest "OK Begin TLS" and text "Begin TLS";
        // a bare "a0 OK" gives empty text.
        var rest = line[ ( tag.Length + 1 ).. ];
        var space = rest.IndexOf( ' ' );
        var text = space >= 0 ? rest[ ( space + 1 ).. ].Trim() : "";
        return ( rest.StartsWith( "OK", StringComparison.OrdinalIgnoreCase ), text );
    }

    /// <summary>
    /// Works like ImapCommand but also answers the server's continuation lines, so the loop always
    /// reaches the tagged result.
    /// </summary>
    internal static async Task<(bool Success, string Text)> ImapXOAuth2( Connection connection, string tag, string username, string token )
    {
        await connection.Send( $"{tag} AUTHENTICATE XOAUTH2 " + MailAuth.XOAuth2( username, token ) );

        string line;
        while ( true )
        {
            line = await connection.ReadLine();
            // A server that refuses the token has to be answered before it
            // sends the real failure; silence would strand us here.
            if ( line.StartsWith( '+' ) )
                await connection.Send( "" );
            else if ( line.StartsWith( tag + " ", StringComparison.Ordinal ) )
                break;
        }

        var rest = line[ ( tag.Length + 1 ).. ];
        var space = rest.IndexOf( ' ' );
        var text = space >= 0 ? rest[ ( space + 1 ).. ].Trim() : "";
        return ( rest.StartsWith( "OK", StringComparison.OrdinalIgnoreCase ), text );
    }

    /// <summary>
    /// Backslashes are escaped before quotes, because the other order would double the backslashes
    /// that quote escaping adds. Example: a"b\c becomes "a\"b\\c".
    /// </summary>
    internal static string ImapQuoted( string value ) =>
        "\"" + value.Replace( "\\", "\\\\" ).Replace( "\"", "\\\"" ) + "\"";

    /// <summary>
    /// Reads one reply, which may span lines such as "250-PIPELINING" then "250 SIZE". It returns
    /// the code of the last line and each line's text after the code and separator.
    /// </summary>
    internal static async Task<(int Code, List<string> Lines)> SmtpReply( Connection connection )
    {
        var lines = new List<string>();
        string line;
        int code;
        // The loop stops at a line of exactly three characters or one whose fourth character is a
        // space. Any other fourth character, such as a hyphen, means more lines follow.
        do
        {
            line = await connection.ReadLine();
            // A line shorter than three characters, or without a numeric code, is not an SMTP
            // reply, so the exchange is abandoned.
            if ( line.Length < 3 || !int.TryParse( line[ ..3 ], out code ) )
                throw AccountException.UnexpectedResponse( "SMTP" );
            lines.Add( line.Length > 4 ? line[ 4.. ] : "" );
        }
        while ( line.Length != 3 && line[ 3 ] != ' ' );

        return ( code, lines );
    }


    private static async Task<List<string>> Ehlo( Connection connection )
    {
        // The reply lines become the capability list, including the first line, which holds the
        // server's greeting text.
        await connection.Send( "EHLO localhost" );
        var (code, lines) = await SmtpReply( connection );
        if ( code != 250 ) throw AccountException.UnexpectedResponse( "SMTP" );
        return lines;
    }

    internal static async Task<Connection> Connect( ServerConfig server )
    {
        // No network under screenshot mode; say we couldn't connect rather than hang.
        if ( ScreenshotMode.IsOn )
            throw AccountException.CannotConnect( server.Host );

        var client = new TcpClient();
        try
        {
            // This deadline covers only the TCP connect; the implicit-TLS handshake gets its own
            // deadline inside StartTls.
            using var timeout = new CancellationTokenSource( Timeout );
            await client.ConnectAsync( server.Host, server.Port, timeout.Token );
            var connection = new Connection( client );
            if ( server.Security == ServerSecurity.Tls )
                await connection.StartTls( server.Host );
            return connection;
        }
        catch ( Exception )
        {
            // Every failure here, whether the connection is refused, times out, or the TLS
            // handshake fails, is reported as the same connection problem.
            client.Dispose();
            throw AccountException.CannotConnect( server.Host );
        }
    }

    internal sealed class Connection : IAsyncDisposable
    {
        private TcpClient client;
        private Stream stream;
        /// <summary>
        /// Holds bytes already read from the stream but not yet returned. ReadLine and ReadBytes
        /// both draw from it, so neither loses data the other read ahead.
        /// </summary>
        private readonly List<byte> pending;
        private readonly byte[] buffer;

        /// <summary>What the server offers after signing in (SMTP's EHLO list).</summary>
        public List<string> Capabilities { get; set; }

        public Connection( TcpClient client )
        {
            this.client = client;
            stream = client.GetStream();
            pending = new List<byte>();
            buffer = new byte[ 8192 ];
            Capabilities = new();
        }

        /// <summary>Write whole bytes, within the response deadline.</summary>
        public async Task Write( byte[] bytes )
        {
            // Whole writes get a 120-s deadline, longer than the 20-s limit that single lines get
            // in Send.
            using var timeout = new CancellationTokenSource( TimeSpan.FromSeconds( 120 ) );
            try
            {
                await stream.WriteAsync( bytes, timeout.Token );
                await stream.FlushAsync( timeout.Token );
            }
            catch ( Exception )
            {
                throw AccountException.CannotConnect( "the server" );
            }
        }

        public async Task StartTls( string host )
        {
            // With leaveInnerStreamOpen set to false, disposing the TLS stream also closes the
            // network stream under it.
            var ssl = new SslStream( stream, leaveInnerStreamOpen: false );
            using var timeout = new CancellationTokenSource( Timeout );
            try
            {
                await ssl.AuthenticateAsClientAsync(
                    new SslClientAuthenticationOptions { TargetHost = host },
                    timeout.Token );
            }
            catch ( Exception )
            {
                throw AccountException.CannotConnect( host );
            }

            stream = ssl;
            // Plaintext bytes left over from before the handshake are discarded, so none of them
            // are read as if they had arrived over TLS.
            pending.Clear();
        }

        public async Task Send( string line )
        {
            var bytes = Encoding.UTF8.GetBytes( line + "\r\n" );
            using var timeout = new CancellationTokenSource( Timeout );
            try
            {
                await stream.WriteAsync( bytes, timeout.Token );
                await stream.FlushAsync( timeout.Token );
            }
            catch ( Exception )
            {
                throw AccountException.CannotConnect( "the server" );
            }
        }

        /// <summary>
        /// Keep an idle connection from being dropped by NATs and mobile
        /// networks: TCP keepalive where the platform allows it, and nothing
        /// otherwise.
        /// </summary>
        public void KeepAlive()
        {
            try
            {
                var socket = client.Client;
                // Keep-alive is switched on before the timing options. If the platform rejects a
                // later option, the settings applied before the throw stay in place.
                socket.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true );
                // First keep-alive after 60 s idle, 10-s intervals, 5 probes.
                socket.SetSocketOption( SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 60 );
                socket.SetSocketOption( SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 10 );
                socket.SetSocketOption( SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 5 );
            }
            catch ( Exception )
            {
                // Some platforms (or per-socket configurations) disallow these.
            }
        }

        public async Task<string> ReadLine( TimeSpan? limit = null )
        {
            while ( true )
            {
                // 10 is the line-feed byte. Lines are split on it and a trailing carriage return
                // is trimmed, so both CRLF and bare LF endings work.
                var index = pending.IndexOf( 10 );
                if ( index >= 0 )
                {
                    var line = Encoding
                        .UTF8.GetString( pending.GetRange( 0, index ).ToArray() )
                        .TrimEnd( '\r' );
                    pending.RemoveRange( 0, index + 1 );
                    return line;
                }

                // Each read gets a fresh deadline, so a server that keeps sending bytes never
                // times out overall. A limit passed in replaces the default for that wait.
                using var timeout = new CancellationTokenSource( limit ?? Timeout );
                int read;
                try
                {
                    read = await stream.ReadAsync( buffer, timeout.Token );
                }
                catch ( Exception )
                {
                    throw AccountException.CannotConnect( "the server" );
                }

                // Zero bytes means the server closed the connection partway through an exchange.
                if ( read == 0 ) throw AccountException.UnexpectedResponse( "mail" );
                pending.AddRange( buffer.AsSpan( 0, read ).ToArray() );
            }
        }

        /// <summary>Exactly this many bytes, for IMAP literals.</summary>
        public async Task<byte[]> ReadBytes( int count )
        {
            while ( pending.Count < count )
            {
                using var timeout = new CancellationTokenSource( Timeout );
                int read;
                try
                {
                    read = await stream.ReadAsync( buffer, timeout.Token );
                }
                catch ( Exception )
                {
                    throw AccountException.CannotConnect( "the server" );
                }
                if ( read == 0 ) throw AccountException.UnexpectedResponse( "mail" );
                pending.AddRange( buffer.AsSpan( 0, read ).ToArray() );
            }

            // Literals are raw counted bytes, so they are taken without splitting into lines or
            // decoding.
            var bytes = pending.GetRange( 0, count ).ToArray();
            pending.RemoveRange( 0, count );
            return bytes;
        }

        public ValueTask DisposeAsync()
        {
            // Disposing the stream first closes the TLS layer too, when StartTls installed one.
            stream.Dispose();
            client.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
