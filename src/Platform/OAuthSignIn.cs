using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Foundation;
using Windows.System;

namespace Obdevel.Platform;

/// <summary>
/// Sign-in without a password, for the providers that have switched basic passwords off. Nothing
/// here is secret: the server is on this machine and the code through it cannot be spent
/// elsewhere, so both providers' own installed-app guidance ships these as constants.
/// </summary>
internal static class OAuthSignIn
{
    /// <summary>Obdevel.email's Azure registration. The id is not a secret; the consent screen says
    /// "Obdevel.email" because of the name registered beside it.</summary>
    private const string MicrosoftClientId = "YOUR_MICROSOFT_CLIENT_ID";

    /// <summary>How long the account has to go from the browser back to the app. The listener is
    /// disposed when this runs out, so an abandoned attempt never strands its ports.</summary>
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    private static Client? For(MailProvider provider) => provider switch
    {
        MailProvider.Google => Google.Value,
        MailProvider.Microsoft => Microsoft,
        _ => null,
    };

    /// <summary>Whether this build can use a provider's one-button sign-in. Google needs the client
    /// file that holds its id and secret and is not shipped, so there it is the legacy passwords
    /// (or a build from source). Microsoft's id is a constant here.</summary>
    public static bool IsConfigured(MailProvider provider) => For(provider) != null;

    /// <summary>The client is a resource embedded in the assembly by whichever build produced it.</summary>
    private static Client? LoadGoogle()
    {
        try
        {
            using var file = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Obdevel.GoogleClient.json");
            if (file == null) return null;
            var root = JsonNode.Parse(file);
            // Accepts the file as downloaded for an installed or a web client, or the bare object.
            var client = root?["installed"] ?? root?["web"] ?? root;
            var id = client?["client_id"]?.GetValue<string>();
            var secret = client?["client_secret"]?.GetValue<string>();
            // A file without a client id counts the same as no file, so Google reports itself as
            // not configured.
            if (string.IsNullOrWhiteSpace(id)) return null;
            return new Client(MailProvider.Google,
                "https://accounts.google.com/o/oauth2/v2/auth",
                "https://oauth2.googleapis.com/token",
                id.Trim(),
                secret?.Trim(),
                ["openid", "email",
                    "https://mail.google.com/",
                    // Not part of mail, but Gmail and Calendar are one Google account, so one
                    // consent covers both.
                    "https://www.googleapis.com/auth/calendar.calendarlist.readonly",
                    "https://www.googleapis.com/auth/calendar.events"],
                // Google accepts loopback redirects on any port.
                "127.0.0.1", false, "Google");
        }
        catch (Exception) { return null; }
    }

    /// <summary>Read from the embedded client the first time Google is asked for.</summary>
    private static readonly Lazy<Client?> Google = new(LoadGoogle);

    /// <summary>Microsoft's login address. "common" accepts work, school and personal accounts —
    /// the app is registered for all three, and you sign in as the account you want to add.</summary>
    private static readonly Client Microsoft = new(MailProvider.Microsoft,
        "https://login.microsoftonline.com/common/oauth2/v2.0/authorize",
        "https://login.microsoftonline.com/common/oauth2/v2.0/token",
        MicrosoftClientId,
        null,
        ["openid", "email", "offline_access",
            "https://outlook.office.com/IMAP.AccessAsUser.All",
            "https://outlook.office.com/SMTP.Send"],
        // The registered desktop redirect is http://localhost/, so the redirect names localhost
        // and the listeners answer on both loopback families.
        "localhost", true, "Microsoft");

    /// <summary>One access token's worth of life, shared by every account using this refresh token.</summary>
    private static readonly ConcurrentDictionary<string, (string Token, DateTimeOffset ValidUntil)> Cache = new();

    /// <summary>The mailboxes are read two at a time, so two checks are likely to come back for the
    /// same provider at once. Without this lock each of them would spend the refresh token, and
    /// Microsoft can answer the second with a new error. Checked again under the lock, a late
    /// arrival finds the answer its neighbour just paid for.</summary>
    private static readonly SemaphoreSlim RefreshLock = new(1, 1);

    /// <summary>A cached access token while it is still valid, otherwise a new one from the provider.</summary>
    public static async Task<string> AccessToken(MailProvider provider, string refreshToken,
        Action<string>? replaced = null)
    {
        // Fast path without the lock; a miss here still goes through the lock and the second check
        // below.
        if (Cache.TryGetValue(refreshToken, out var held) && held.ValidUntil > DateTimeOffset.Now)
            return held.Token;
        var client = For(provider) ?? throw AccountException.SignInNotConfigured(provider);
        await RefreshLock.WaitAsync();
        try
        {
            // Checked again under the lock: a caller that waited while a neighbour refreshed finds
            // the new token here and never spends the refresh token a second time.
            if (Cache.TryGetValue(refreshToken, out held) && held.ValidUntil > DateTimeOffset.Now)
                return held.Token;
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken,
                ["client_id"] = client.Id,
            };
            if (!string.IsNullOrEmpty(client.Secret)) form["client_secret"] = client.Secret!;
            if (client.SendsScopesOnRefresh) form["scope"] = string.Join(" ", client.Scopes);
            var reply = await PostToken(client, form, refreshing: true);
            var token = reply["access_token"]?.GetValue<string>()
                ?? throw new AccountException(client.Name + " didn't give a new sign-in token. Sign in " +
                    "again in Settings → Accounts.");
            // The token is treated as expiring a minute early so a request never starts with one
            // about to lapse; with expires_in 3600 it is reused for 3540 seconds, and a reply
            // without expires_in is assumed to last an hour.
            var validUntil = DateTimeOffset.Now.AddSeconds((reply["expires_in"]?.GetValue<int>() ?? 3600) - 60);
            Cache[refreshToken] = (token, validUntil);
            // Microsoft rotates its refresh tokens, so the new one has to go where the old one
            // lived or the next refresh asks the provider to trust one it did not issue.
            var refreshed = reply["refresh_token"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(refreshed) && refreshed != refreshToken)
            {
                // The access token is also filed under the rotated refresh token, so callers that
                // already hold the new one hit the cache instead of refreshing again.
                Cache[refreshed] = (token, validUntil);
                replaced?.Invoke(refreshed);
            }
            return token;
        }
        finally { RefreshLock.Release(); }
    }

    /// <summary>Best effort: the local account is deleted whether or not the provider hears, since
    /// the point is that this machine no longer holds the key.</summary>
    public static async Task Revoke(MailProvider provider, string refreshToken)
    {
        Cache.TryRemove(refreshToken, out _);
        // Only Google is sent a revocation here; for Microsoft only the cached token is dropped.
        if (provider != MailProvider.Google) return;
        try
        {
            using var content = new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = refreshToken });
            using var answer = await Http.PostAsync("https://oauth2.googleapis.com/revoke", content);
        }
        catch (Exception) { }
    }

    private static async Task<JsonNode> PostToken(Client client, Dictionary<string, string> form,
        bool refreshing = false)
    {
        HttpResponseMessage response;
        try
        {
            using var content = new FormUrlEncodedContent(form);
            response = await Http.PostAsync(client.TokenUrl, content);
        }
        catch (Exception) { throw AccountException.CannotConnect(new Uri(client.TokenUrl).Host); }
        using (response)
        {
            var body = await response.Content.ReadAsStringAsync();
            JsonNode? reply = null;
            try { reply = JsonNode.Parse(body); } catch (JsonException) { }
            // A success code with a body that is not JSON is an error too, since the caller needs
            // the fields.
            if (!response.IsSuccessStatusCode || reply == null)
            {
                var error = reply?["error"]?.GetValue<string>();
                var detail = reply?["error_description"]?.GetValue<string>();
                // The provider repeats the first line on later ones, so only it is worth saying.
                var cause = error != null ? " (" + error + ")" : "";
                // Only a refresh can mean the grant is gone; the same codes during the first
                // exchange fall through to the general message with the provider's own detail.
                var gone = refreshing && error is "invalid_grant" or "interaction_required";
                var said = gone
                    ? client.Name + " signed this account out (its password changed, or access was removed). " +
                        "Sign in again in Settings → Accounts."
                    : client.Name + " didn't accept the sign-in" + cause + ". " + FirstLine(detail);
                throw new AccountException(said.Trim());
            }
            return reply;
        }
    }

    /// <summary>
    /// Null detail gives an empty string, which the Trim in the caller removes along with the
    /// trailing space.
    /// </summary>
    private static string FirstLine(string? text) => text?.Split('\n', '\r')[0].Trim() ?? "";

    /// <summary>Everything the browser sent, through the blank line that ends the headers.</summary>
    private static async Task<string> ReadRequestLine(NetworkStream stream, CancellationToken cancel)
    {
        var buffer = new byte[8192];
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total), cancel);
            if (read == 0) break;
            total += read;
            // Stops at the end of the headers rather than waiting for the browser to close, since
            // it holds the connection open; at most 8192 bytes are read.
            if (Encoding.ASCII.GetString(buffer, 0, total).Contains("\r\n\r\n", StringComparison.Ordinal))
                break;
        }
        var text = Encoding.ASCII.GetString(buffer, 0, total);
        var line = text.IndexOf("\r\n", StringComparison.Ordinal);
        // Only the request line is returned, for example "GET /?code=…&state=… HTTP/1.1".
        return line >= 0 ? text[..line] : text;
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var values = new Dictionary<string, string>();
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var split = pair.IndexOf('=');
            // '+' is turned into a space before unescaping, as form encoding requires; an escaped
            // plus stays a plus.
            var name = Uri.UnescapeDataString((split < 0 ? pair : pair[..split]).Replace('+', ' '));
            var value = Uri.UnescapeDataString(
                (split < 0 ? "" : pair[(split + 1)..]).Replace('+', ' '));
            // A repeated name keeps its last value.
            values[name] = value;
        }
        return values;
    }

    private static string Page(string title, string text) => "<!doctype html><html><head><meta charset=\"utf-8\">" +
        "<meta name=\"viewport\" content=\"width=device-width\"><title>" + WebUtility.HtmlEncode(title) +
        " – Obdevel.email</title><style>body{margin:0;height:100vh;display:flex;align-items:center;" +
        "justify-content:center;background:#141414;color:#fff;font:16px/1.5 'Segoe UI',system-ui,sans-serif}" +
        "main{text-align:center;max-width:420px;padding:24px}h1{font-size:26px;font-weight:600;margin:0 0 8px}" +
        $"p{{margin:0;color:rgba(255,255,255,.6)}}</style></head><body><main><h1>{WebUtility.HtmlEncode(title)}</h1>" +
        $"<p>{WebUtility.HtmlEncode(text)}</p></main></body></html>";

    private static string? EmailClaim(string idToken)
    {
        var segments = idToken.Split('.');
        if (segments.Length < 2) return null;
        try
        {
            var part = segments[1].Replace('-', '+').Replace('_', '/');
            // JWT segments drop base64 padding; (4 - len % 4) % 4 restores it, for example a
            // 22-character segment gains 2 '=' and a 24-character one none.
            part += new string('=', (4 - part.Length % 4) % 4);
            var claims = JsonNode.Parse(Convert.FromBase64String(part));
            // Microsoft personal accounts may leave email out, so preferred_username is tried
            // next; anything without '@' is not taken as an address.
            var email = claims?["email"]?.GetValue<string>() ?? claims?["preferred_username"]?.GetValue<string>();
            return email != null && email.Contains('@') ? email : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// 32 random bytes give a 43-character base64url string, within the 43–128 PKCE allows for a
    /// verifier.
    /// </summary>
    private static string RandomUrlSafe() => Base64Url(RandomNumberGenerator.GetBytes(32));

    private static string Base64Url(byte[] data) => Convert.ToBase64String(data)
        .Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>One client for every request; these calls are small, so thirty seconds is plenty.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Everything an account needs, resolved once. <c>Scopes</c> and <c>RedirectHost</c>
    /// are the parts that differ between the two services, not taste.</summary>
    private sealed record Client(MailProvider Provider, string AuthorizeUrl, string TokenUrl,
        string Id, string? Secret, string[] Scopes, string RedirectHost,
        bool SendsScopesOnRefresh, string Name);

    public sealed record SignInResult(string Email, string RefreshToken);

    /// <summary>One listener per address family, so the provider gets loopback whichever one the
    /// browser happens to reach. The two sockets have their own ports, and the redirect has to
    /// carry the one that was actually answering.</summary>
    private sealed class LoopbackListeners : IDisposable
    {
        private readonly List<TcpListener> listeners = [];
        public int Port { get; private set; }

        /// <summary>The port a listener on every family could both be given. A port that the other
        /// family already had is given up and a new one tried, up to ten times.</summary>
        public static LoopbackListeners Start()
        {
            for (var attempt = 0; attempt < 10; attempt++)
            {
                var listeners = new LoopbackListeners();
                // The v4 socket is the one every provider accepts, so it is the one that has to
                // answer; the v6 one is an extra way to reach the same port.
                var ipv4 = new TcpListener(IPAddress.Loopback, 0);
                ipv4.Start();
                listeners.listeners.Add(ipv4);
                listeners.Port = ((IPEndPoint)ipv4.LocalEndpoint).Port;
                try
                {
                    var ipv6 = new TcpListener(IPAddress.IPv6Loopback, listeners.Port);
                    ipv6.Start();
                    listeners.listeners.Add(ipv6);
                    return listeners;
                }
                // The other family having the port is the case the loop is for.
                catch (SocketException) when (Socket.OSSupportsIPv6) { listeners.Dispose(); }
                catch (SocketException) { return listeners; }
            }
            // Another process held the same port on each family: one listener is still an answer.
            var fallback = new LoopbackListeners();
            var only = new TcpListener(IPAddress.Loopback, 0);
            only.Start();
            fallback.listeners.Add(only);
            fallback.Port = ((IPEndPoint)only.LocalEndpoint).Port;
            return fallback;
        }

        public async Task<Dictionary<string, string>> Receive(CancellationToken cancel)
        {
            // One pending accept per listener, so whichever family the browser reaches is served
            // first.
            var accepts = listeners.ToDictionary(l => l, l => l.AcceptTcpClientAsync(cancel).AsTask());
            while (true)
            {
                var done = await Task.WhenAny(accepts.Values);
                var listener = accepts.First(pair => pair.Value == done).Key;
                // The accept is renewed before the connection is handled, so a later request on
                // the same listener is still picked up if this one turns out not to be the answer.
                accepts[listener] = listener.AcceptTcpClientAsync(cancel).AsTask();
                using var client = await done;
                var answer = await Answer(client, cancel);
                if (answer != null) return answer;
            }
        }

        private static async Task<Dictionary<string, string>?> Answer(TcpClient client, CancellationToken cancel)
        {
            await using var stream = client.GetStream();
            var parts = (await ReadRequestLine(stream, cancel)).Split(' ');
            var url = parts.Length >= 2 ? parts[1] : "";
            var separator = url.IndexOf('?');
            var query = separator < 0 ? new Dictionary<string, string>() : ParseQuery(url[(separator + 1)..]);
            // Favicons and previews arrive as unrelated GETs while the page is open.
            var isAnswer = query.ContainsKey("code") || query.ContainsKey("error");
            var success = query.ContainsKey("code");
            var body = isAnswer
                ? Page(success ? "You're signed in" : "Sign-in cancelled",
                    success ? "You can close this tab and go back to Obdevel.email."
                            : "Nothing was added. You can close this tab and go back to Obdevel.email.")
                : "";
            var bytes = Encoding.UTF8.GetBytes(body);
            var head = isAnswer
                ? $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n" +
                  $"Content-Length: {bytes.Length}\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n"
                : "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
            try
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head), cancel);
                await stream.WriteAsync(bytes, cancel);
                await stream.FlushAsync(cancel);
            }
            catch (IOException) { }
            // Null tells Receive to keep waiting; only a request carrying code or error ends the
            // loop.
            return isAnswer ? query : null;
        }

        public void Dispose()
        {
            foreach (var listener in listeners)
            {
                try { listener.Stop(); } catch (Exception) { }
            }
            listeners.Clear();
        }
    }

    /// <summary>Opens the provider's page in the default browser, waits for it to answer, and
    /// trades the answer for the mailbox the person signed in as.</summary>
    public static async Task<SignInResult> SignIn(MailProvider provider, string? loginHint,
        CancellationToken cancel = default)
    {
        var client = For(provider) ?? throw AccountException.SignInNotConfigured(provider);
        var verifier = RandomUrlSafe();
        var state = RandomUrlSafe();
        // PKCE S256: the challenge is the base64url SHA-256 of the verifier, and only the
        // verifier, sent at the exchange, proves the same app started the sign-in.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        using var listeners = LoopbackListeners.Start();
        // The port comes from the listeners, so the redirect always names the one that is open;
        // the same string must be sent again at the token exchange or the provider refuses the
        // code.
        var redirect = $"http://{client.RedirectHost}:{listeners.Port}/";

        var query = new List<(string Name, string Value)>
        {
            ("client_id", client.Id),
            ("redirect_uri", redirect),
            ("response_type", "code"),
            ("scope", string.Join(" ", client.Scopes)),
            ("code_challenge", challenge),
            ("code_challenge_method", "S256"),
            ("state", state),
        };
        if (provider == MailProvider.Google)
        {
            query.Add(("access_type", "offline")); // ask for a refresh token at all
            // The account chooser, then the consent screen, which is where the person grants the
            // mailbox scope.
            query.Add(("prompt", "select_account consent"));
        }
        else query.Add(("prompt", "select_account"));
        if (!string.IsNullOrWhiteSpace(loginHint)) query.Add(("login_hint", loginHint.Trim()));
        var address = client.AuthorizeUrl + "?" + string.Join("&",
            query.Select(q => q.Name + "=" + Uri.EscapeDataString(q.Value)));
        await Launcher.LaunchUriAsync(new Uri(address));

        // An abandoned sign-in times out rather than holding the ports forever.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        wait.CancelAfter(SignInTimeout);
        Dictionary<string, string> answer;
        // The linked token ends the wait on either the caller's cancellation or the timeout; the
        // message below tells the two apart.
        try { answer = await listeners.Receive(wait.Token); }
        catch (OperationCanceledException)
        {
            // The caller's own token decides whether this was a cancellation or the five-minute
            // timeout.
            throw new AccountException(cancel.IsCancellationRequested
                ? "Sign in with " + client.Name + " was cancelled."
                : client.Name + " sign-in timed out. Try again, and finish signing in in your browser.");
        }

        // Checked before state, so a refusal on the provider's page is reported as that rather
        // than as an unexpected answer.
        if (answer.TryGetValue("error", out var error))
            throw new AccountException(error == "access_denied"
                ? client.Name + " sign-in was cancelled, so the account wasn't added."
                : client.Name + " didn't sign you in: " +
                  (answer.TryGetValue("error_description", out var said) ? said : error));
        // The state must match the random value sent out, so an answer for some other request is
        // refused before its code is spent.
        if (!answer.TryGetValue("state", out var returnedState) || returnedState != state ||
            !answer.TryGetValue("code", out var code) || code.Length == 0)
            throw new AccountException(client.Name + "'s sign-in didn't come back as expected. Try again.");

        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirect,
            ["client_id"] = client.Id,
            ["code_verifier"] = verifier,
        };
        if (!string.IsNullOrEmpty(client.Secret)) form["client_secret"] = client.Secret!;
        // Microsoft is given the scopes again at the exchange; Google is not.
        if (provider == MailProvider.Microsoft) form["scope"] = string.Join(" ", client.Scopes);

        var result = await PostToken(client, form);
        var refreshToken = result["refresh_token"]?.GetValue<string>();
        var email = result["id_token"]?.GetValue<string>() is { } id ? EmailClaim(id) : null;
        // Without the refresh token the account cannot be renewed later, and without an address it
        // cannot be named, so both are required.
        if (string.IsNullOrEmpty(refreshToken) || string.IsNullOrEmpty(email))
            throw new AccountException(client.Name + " signed you in but didn't give Obdevel.email access " +
                "to your mail. Try again.");
        // The consent screen lets the person untick the mailbox scope, which would save an account
        // that can neither read nor send mail. Refused, saying plainly what it takes.
        if (provider == MailProvider.Google)
        {
            // Google returns the granted scopes space-separated; a missing scope field reads as
            // none granted, so the sign-in is refused.
            var granted = (result["scope"]?.GetValue<string>() ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (!granted.Contains("https://mail.google.com/"))
                throw new AccountException("To add your Gmail, tick the box that lets Obdevel.email read, " +
                    "write and send your email, then try again.");
        }
        // The access token from the exchange fills the cache, so the first mailbox check needs no
        // refresh.
        if (result["access_token"]?.GetValue<string>() is { } token)
            Cache[refreshToken] = (token, DateTimeOffset.Now.AddSeconds((result["expires_in"]?.GetValue<int>() ?? 3600) - 60));
        return new SignInResult(email, refreshToken);
    }
}
