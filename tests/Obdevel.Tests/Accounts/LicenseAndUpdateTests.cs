using System.Net;
using System.Net.Sockets;
using System.Text;
using Obdevel.Platform;
using Xunit;

namespace Obdevel.Tests.Accounts;

/// <summary>
/// The licence and the update feed. Nothing here holds a licence key or the update signing key:
/// without a key nothing unlocks, and a feed signed by anyone else is refused. The feed is a small
/// HTTP stand-in on 127.0.0.1, reached through OBDEVEL_UPDATE_FEED.
/// </summary>
public class LicenseAndUpdateTests
{
    static readonly HttpListener Feed = new();
    /// <summary>What the stand-in feed answers with: a status and a body.</summary>
    static (int Status, string Body) answer;

    static LicenseAndUpdateTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Feed.Prefixes.Add($"http://127.0.0.1:{port}/");
        Feed.Start();
        _ = Task.Run(async () =>
        {
            while (Feed.IsListening)
            {
                var context = await Feed.GetContextAsync();
                context.Response.StatusCode = answer.Status;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer.Body));
                context.Response.Close();
            }
        });
        // Read once, when AppUpdater is first touched.
        Environment.SetEnvironmentVariable("OBDEVEL_UPDATE_FEED", $"http://127.0.0.1:{port}/update.json");
    }

    static string Entry(string signature) =>
        $"{{\"url\":\"http://127.0.0.1/setup.exe\",\"size\":10,\"sha256\":\"{new string('a', 64)}\",\"signature\":\"{signature}\"}}";

    [Fact]
    public async Task UpdateFeedNotSignedWithTheAppsKeyIsRefused()
    {
        var signature = Convert.ToBase64String(new byte[64]);
        answer = (200, $"{{\"version\":\"99.0.0\",\"x64\":{Entry(signature)},\"arm64\":{Entry(signature)}}}");
        await AppUpdater.Shared.Check(byPerson: true);
        Assert.Equal(AppUpdater.UpdateStatus.Failed, AppUpdater.Shared.Status);
        Assert.Equal("The update couldn't be verified, so it wasn't installed.", AppUpdater.Shared.Problem);
        Assert.False(AppUpdater.Shared.HasUpdate);
    }

    [Fact]
    public async Task UpdateFeedThatDoesNotAnswerIsReported()
    {
        answer = (500, "");
        await AppUpdater.Shared.Check(byPerson: true);
        Assert.Equal(AppUpdater.UpdateStatus.Failed, AppUpdater.Shared.Status);
        Assert.Equal("Couldn't check for updates. Check your internet connection and try again.", AppUpdater.Shared.Problem);
    }

    [Fact]
    public async Task WithoutAKeyNoDevicesAreAskedFor()
    {
        await LicenseDevices.Load();
        Assert.Null(LicenseDevices.ThisDeviceId);
        Assert.Null(LicenseDevices.Devices);
        Assert.Null(LicenseDevices.Usage);
    }

    [Fact]
    public void DeviceNameIsSplitIntoHostAndPlatform()
    {
        var device = LicenseDevice.Make("id1", "Pat's Laptop (Windows)", null);
        Assert.Equal(("Pat's Laptop", "Windows"), (device.Name, device.Platform));
    }

    [Fact]
    public void DeviceWithAnUnknownSuffixKeepsItsNameAndIsGuessed()
    {
        var device = LicenseDevice.Make("id2", "DESKTOP-1 (Win11)", null);
        Assert.Equal(("DESKTOP-1 (Win11)", "Windows"), (device.Name, device.Platform));
    }
}
