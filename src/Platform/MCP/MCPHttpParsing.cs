/*
 * Request and response records hold raw body bytes, and the response helpers turn strings into
 * UTF-8 bodies with a status and content type.
 */
using System.Text;

namespace Obdevel.Platform.MCP;

internal sealed record MCPHttpRequest(string Method, string Path, Dictionary<string, string> Headers, byte[] Body);

internal sealed record MCPHttpResponse(int Status, byte[] Body, string ContentType = "text/plain; charset=utf-8", Dictionary<string, string>? Headers = null)
{
    /// <summary>
    /// UTF-8 bytes match the charset in the default content type.
    /// </summary>
    public static MCPHttpResponse Text(string text, int status = 200) => new(status, Encoding.UTF8.GetBytes(text));
    /// <summary>
    /// Status is always 200 here, unlike Text.
    /// </summary>
    public static MCPHttpResponse Json(string json) => new(200, Encoding.UTF8.GetBytes(json), "application/json");
    /// <summary>
    /// The body has zero bytes.
    /// </summary>
    public static MCPHttpResponse Empty(int status, Dictionary<string, string>? headers = null) => new(status, [], "text/plain; charset=utf-8", headers);
}
