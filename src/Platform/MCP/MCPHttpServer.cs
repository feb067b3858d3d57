using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Obdevel.Platform.MCP;

/// <summary>
/// The MCP server's HTTP/1.1, on 127.0.0.1 only. It binds as it is made, so a port another app
/// holds throws a SocketException (AddressAlreadyInUse) at once; disposing stops it. Each
/// connection carries one request: its headers are handed on with lower-case names, its path
/// without the query, and the handler's answer goes back with the connection closed.
/// </summary>
internal sealed class MCPHttpServer : IDisposable
{
    private readonly TcpListener listener;
    private readonly Func<MCPHttpRequest, Task<MCPHttpResponse>> handler;
    private readonly CancellationTokenSource stopping = new();

    public MCPHttpServer(int port, Func<MCPHttpRequest, Task<MCPHttpResponse>> handler)
    {
        this.handler = handler;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = Task.Run(Accept);
    }

    private async Task Accept()
    {
        while (!stopping.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stopping.Token); }
            catch (Exception) { return; } // stopped
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                // A caller that goes quiet doesn't hold its connection for ever; a slow tool gets as long as
                // the command line and the --mcp bridge wait for it (120 seconds).
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(120));
                var stream = client.GetStream();
                if (await Read(stream, timeout.Token) is not { } request) return;
                MCPHttpResponse response;
                // The handler's own failure is the server's error, not a dropped connection.
                try { response = await handler(request); }
                catch (Exception error) { response = MCPHttpResponse.Text(error.Message, 500); }
                await Write(stream, response, timeout.Token);
            }
            catch (Exception) { } // the caller went away, or took too long
        }
    }

    /// <summary>The request line, the headers up to the blank line, then Content-Length bytes of body.</summary>
    private static async Task<MCPHttpRequest?> Read(NetworkStream stream, CancellationToken cancel)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (!(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
        {
            if (await stream.ReadAsync(one, cancel) == 0) return null;
            head.Add(one[0]);
        }
        var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
        var first = lines[0].Split(' ');
        if (first.Length < 2) return null;

        var headers = new Dictionary<string, string>();
        foreach (var line in lines.Skip(1).Where(l => l.Contains(':')))
            headers[line[..line.IndexOf(':')].Trim().ToLowerInvariant()] = line[(line.IndexOf(':') + 1)..].Trim();

        var body = new byte[int.TryParse(headers.GetValueOrDefault("content-length"), out var length) && length > 0 ? length : 0];
        await stream.ReadExactlyAsync(body, cancel);
        return new MCPHttpRequest(first[0].ToUpperInvariant(), first[1].Split('?')[0], headers, body);
    }

    private static async Task Write(NetworkStream stream, MCPHttpResponse response, CancellationToken cancel)
    {
        var head = new StringBuilder($"HTTP/1.1 {response.Status} {Reason(response.Status)}\r\n");
        if (response.Body.Length > 0 || response.Status is not (202 or 204))
            head.Append($"Content-Type: {response.ContentType}\r\n");
        head.Append($"Content-Length: {response.Body.Length}\r\nConnection: close\r\n");
        foreach (var (name, value) in response.Headers ?? []) head.Append($"{name}: {value}\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()), cancel);
        await stream.WriteAsync(response.Body, cancel);
    }

    private static string Reason(int status) => status switch
    {
        200 => "OK", 202 => "Accepted", 204 => "No Content", 400 => "Bad Request", 401 => "Unauthorized",
        403 => "Forbidden", 404 => "Not Found", 405 => "Method Not Allowed", 500 => "Internal Server Error",
        _ => "Status",
    };

    public void Dispose()
    {
        stopping.Cancel();
        listener.Stop();
    }
}
