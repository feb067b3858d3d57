/*
 * Tests the MCP side of the app at four levels. MCPHttpServer is checked as a local HTTP listener
 * that hands each request to a handler and writes back its MCPHttpResponse. MCPService's private
 * Handle method, reached by reflection, is checked for its origin, path and client checks.
 * MCPStdioBridge's private Send step is checked as it forwards one line to whatever listens on
 * MCPService.Port, and MCPService.Respond is called directly with JSON-RPC messages. Tests change
 * static MCPService state such as Port and the client switches, so the class joins the shared AI
 * settings collection.
 */
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Obdevel.Platform;
using Obdevel.Platform.MCP;
using Xunit;

namespace Obdevel.Tests.AI;

[Collection("AI settings")]
public class MCPTests
{
    /// <summary>
    /// One client is shared by every test in the class, and each request names its own port.
    /// </summary>
    static readonly HttpClient Http = new();

    [Fact]
    public async Task TheServerHandsOnTheRequestAndWritesTheAnswer()
    {
        // Each test takes its own free port, so servers from different tests don't share one.
        var port = TestPlace.FreePort();
        MCPHttpRequest? seen = null;
        // The handler captures the parsed request and answers with fixed JSON.
        using var server = new MCPHttpServer(port, request => { seen = request; return Task.FromResult(MCPHttpResponse.Json("{\"ok\":true}")); });
        // The query string is included to show that Path leaves it out.
        using var message = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/mcp?session=1") { Content = new StringContent("{\"id\":1}", Encoding.UTF8, "application/json") };
        message.Headers.TryAddWithoutValidation("Authorization", "Bearer abc");
        using var response = await Http.SendAsync(message);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/json", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal("{\"ok\":true}", await response.Content.ReadAsStringAsync());
        // The header is looked up under a lower-case name although it was sent capitalised, and
        // Body holds the raw bytes of the posted content.
        Assert.Equal(("POST", "/mcp", "Bearer abc", "{\"id\":1}"), (seen!.Method, seen.Path, seen.Headers["authorization"], Encoding.UTF8.GetString(seen.Body)));
    }

    [Fact]
    public async Task AFailingHandlerAnswers500AndAStoppedServerNothing()
    {
        var port = TestPlace.FreePort();
        // This server is not in a using block because the test disposes it partway through to
        // check that the port stops answering.
        var server = new MCPHttpServer(port, _ => throw new InvalidOperationException("Obdevel isn't ready yet."));
        using (var response = await Http.PostAsync($"http://127.0.0.1:{port}/mcp", new StringContent("{}")))
        {
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            // The handler's exception message becomes the body of the 500 response.
            Assert.Equal("Obdevel isn't ready yet.", await response.Content.ReadAsStringAsync());
        }
        server.Dispose();
        // After Dispose nothing listens, so the client's connection fails with
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => Http.PostAsync($"http://127.0.0.1:{port}/mcp", new StringContent("{}")));
    }

    [Fact]
    public async Task TheServiceRefusesOtherOriginsPathsAndClientsTurnedOff()
    {
        // MCPService's own request handling behind the HTTP server, up to where it hands the work to the window's thread.
        var handle = typeof(MCPService).GetMethod("Handle", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var port = TestPlace.FreePort();
        // Invoke returns object, so the result is cast back to the Task the server's handler must
        // return. MCPService.Shared is the instance Handle runs on.
        using var server = new MCPHttpServer(port, request => (Task<MCPHttpResponse>)handle.Invoke(MCPService.Shared, [request])!);
        // Posts a tools/list request with the given token and an optional Origin header, and
        // returns only the status code.
        async Task<HttpStatusCode> Post(string path, string? origin, string token)
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}{path}") { Content = new StringContent("{\"id\":1,\"method\":\"tools/list\"}") };
            message.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            if (origin is not null) message.Headers.TryAddWithoutValidation("Origin", origin);
            using var response = await Http.SendAsync(message);
            return response.StatusCode;
        }
        MCPService.SetEnabled(MCPService.Client.Mcp, false);
        Assert.Equal(HttpStatusCode.Forbidden, await Post("/mcp", "https://example.com", MCPService.Shared.Token));
        // This path gets 404 even with the Mcp client switched off, so the path check comes before
        // the client switch check.
        Assert.Equal(HttpStatusCode.NotFound, await Post("/other", "http://localhost:3000", MCPService.Shared.Token));
        Assert.Equal(HttpStatusCode.Forbidden, await Post("/mcp", null, MCPService.Shared.Token));
    }

    /// <summary>The stdio bridge's one forwarding step (MCPStdioBridge.Send), against a server on the MCP port.</summary>
    static (string Outcome, string Answer) Bridge(string line)
    {
        // Send is private and static, so it is found by reflection and invoked with no target.
        var send = typeof(MCPStdioBridge).GetMethod("Send", BindingFlags.NonPublic | BindingFlags.Static)!;
        // ITuple reads the returned tuple's items by position without naming the tuple type.
        var result = (System.Runtime.CompilerServices.ITuple)send.Invoke(null, [line])!;
        // The first item is compared by its string form and the second is the text.
        return (result[0]!.ToString()!, (string)result[1]!);
    }

    [Fact]
    public void TheBridgeRelaysALineAndPassesARefusalOn()
    {
        var port = TestPlace.FreePort();
        // The bridge sends to MCPService.Port, so the port is pointed at this test's server.
        MCPService.Port = port;
        // The handler answers a ping with a JSON-RPC result. A non-empty body without "id" gets
        // 202 with no body, and anything else gets 401 with a text reason.
        using var server = new MCPHttpServer(port, request => Task.FromResult(Encoding.UTF8.GetString(request.Body).Contains("ping")
            ? MCPHttpResponse.Json("{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":{}}")
            : request.Body.Length > 0 && !Encoding.UTF8.GetString(request.Body).Contains("\"id\"")
                ? MCPHttpResponse.Empty(202)
                : MCPHttpResponse.Text("Missing or wrong token.", 401)));
        // A JSON answer comes back as Answer, with the body passed through as it is.
        Assert.Equal(("Answer", "{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":{}}"), Bridge("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"}"));
        // A 202 with no body becomes NoAnswer with empty text.
        Assert.Equal(("NoAnswer", ""), Bridge("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}"));
        // A 401 becomes Refused and carries the server's text, so the reason reaches the other end
        // of the bridge.
        Assert.Equal(("Refused", "Missing or wrong token."), Bridge("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}"));
    }

    [Fact]
    public void TheBridgeFindsNothingWhereNoServerListens()
    {
        // The port is free with no server behind it, so the bridge's connection fails.
        MCPService.Port = TestPlace.FreePort();
        Assert.Equal("Unreachable", Bridge("{\"id\":1,\"method\":\"ping\"}").Outcome);
    }

    [Fact]
    public async Task InitializeAgreesOnAVersionTheServerKnows()
    {
        // The offered version is one the service knows, so it comes back unchanged, along with the
        // request's id of 7.
        var reply = await MCPService.Shared.Respond(JsonNode.Parse("{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-03-26\",\"clientInfo\":{\"name\":\"Tester\"}}}")!.AsObject());
        Assert.Equal(7, reply!["id"]!.GetValue<int>());
        Assert.Equal("2025-03-26", reply["result"]!["protocolVersion"]!.ToString());
        // An unknown offered version is not an error: the service answers with its own
        // ProtocolVersion.
        reply = await MCPService.Shared.Respond(JsonNode.Parse("{\"id\":8,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"1999-01-01\"}}")!.AsObject());
        Assert.Equal(MCPService.ProtocolVersion, reply!["result"]!["protocolVersion"]!.ToString());
    }

    [Fact]
    public async Task ToolsFollowTheSwitches()
    {
        // The Mcp client's tool list follows these switches: sending is turned off and changes are
        // turned on.
        MCPService.SetAllows(MCPService.Client.Mcp, MCPService.AllowsSendingKey, false);
        MCPService.SetAllows(MCPService.Client.Mcp, MCPService.AllowsChangesKey, true);
        var reply = await MCPService.Shared.Respond(JsonNode.Parse("{\"id\":1,\"method\":\"tools/list\"}")!.AsObject());
        var names = reply!["result"]!["tools"]!.AsArray().Select(t => t!["name"]!.ToString()).ToList();
        // Reading tools are listed, and archive_emails appears because changes are allowed.
        // send_email is left out because sending is off.
        Assert.Contains("list_emails", names);
        Assert.Contains("archive_emails", names);
        Assert.DoesNotContain("send_email", names);
    }

    [Fact]
    public async Task UnknownMethodsAndToolsAreErrorsAndNotificationsGetNoReply()
    {
        var reply = await MCPService.Shared.Respond(JsonNode.Parse("{\"id\":1,\"method\":\"resources/list\"}")!.AsObject());
        // -32601 is the JSON-RPC code for an unknown method.
        Assert.Equal(-32601, reply!["error"]!["code"]!.GetValue<int>());
        reply = await MCPService.Shared.Respond(JsonNode.Parse("{\"id\":2,\"method\":\"tools/call\",\"params\":{\"name\":\"format_disk\"}}")!.AsObject());
        // -32602, the JSON-RPC invalid-params code, is what an unknown tool name gets.
        Assert.Equal(-32602, reply!["error"]!["code"]!.GetValue<int>());
        // A message without an id is a notification, so Respond returns null and no reply is sent.
        Assert.Null(await MCPService.Shared.Respond(JsonNode.Parse("{\"method\":\"notifications/initialized\"}")!.AsObject()));
    }

    [Fact]
    public async Task AToolsRefusalComesBackAsAnErrorResult()
    {
        MCPService.SetAllows(MCPService.Client.Mcp, MCPService.AllowsChangesKey, true);
        var reply = await MCPService.Shared.Respond(JsonNode.Parse("{\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"read_email\",\"arguments\":{\"id\":\"nothing.1.x\"}}}")!.AsObject());
        // A tool's own failure comes back as a normal result with isError set, not as a JSON-RPC
        // error, and its message is the first text item in the content.
        Assert.True(reply!["result"]!["isError"]!.GetValue<bool>());
        Assert.Contains("There's no email with the id", reply["result"]!["content"]![0]!["text"]!.ToString());
    }
}
