/*
 * Runs the real LicenseManager against a local licence server process and a per-test state folder,
 * covering a refusal, an unreachable server, and the trial's start and end.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ScreenRecorder.Shared.Licensing;

namespace ScreenRecorder.Tests;

/// <summary>Runs the licence-server stand-in (stubs/license-server) on a free loopback port.</summary>
public sealed class LicenseServerFixture : IDisposable
{
    private readonly Process _server;

    public LicenseServerFixture()
    {
        // Walks up from the test binaries until it finds the solution file, which locates the
        // server script.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "ScreenRecorder.sln"))) root = Path.GetDirectoryName(root)!;
        var port = FreePort();
        _server = Process.Start("python3", [Path.Combine(root, "stubs", "license-server", "server.py"), port.ToString()]);
        Url = $"http://localhost:{port}/";
        // Tries a TCP connect every 100 ms; once tries reaches 100, about 10 seconds, the filter
        // lets the SocketException escape and the fixture fails.
        for (var tries = 0; ; tries++)
        {
            try
            {
                using var client = new TcpClient("localhost", port);
                break;
            }
            catch (SocketException) when (tries < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    public string Url { get; }

    public static int FreePort()
    {
        // Port 0 makes the OS pick a free loopback port, which is read back and then released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
    }
}

[Collection("ProcessEnvironment")]
public class LicenseManagerTests : IClassFixture<LicenseServerFixture>
{
    private readonly LicenseServerFixture _server;
    private readonly string _state;

    /// <summary>
    /// The server is shared by the whole class, but each test gets a new root, so license.json
    /// starts absent.
    /// </summary>
    public LicenseManagerTests(LicenseServerFixture server)
    {
        _server = server;
        var root = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        _state = Path.Combine(root, "ScreenRecorder", "license.json");
    }

    [Fact]
    public void ActivationIsRefusedWithTheServersReasonAndLeavesNoLicence()
    {
        var manager = new LicenseManager(_server.Url);

        Assert.False(manager.TryActivate("ABCD-EFGH-IJKL-MNOP", "user@example.com", out var msg));
        Assert.Equal("The licence key is not valid for user@example.com.", msg);
        Assert.False(manager.TryGetCurrentLicense(out var data));
        Assert.Null(data);
        Assert.True(manager.IsTrial);
    }

    [Fact]
    public void UnreachableServerGivesFalseWithAMessage()
    {
        // Nothing listens on a freshly freed port, so the connection fails and takes the
        // HttpRequestException branch.
        var manager = new LicenseManager($"http://localhost:{LicenseServerFixture.FreePort()}/");

        Assert.False(manager.TryActivate("ABCD-EFGH-IJKL-MNOP", "user@example.com", out var msg));
        Assert.StartsWith("The licence server could not be reached", msg);
        Assert.True(manager.IsTrial);
    }

    [Fact]
    public async Task TrialStartsOnceAndIsRefusedAfterSevenDays()
    {
        var manager = new LicenseManager(_server.Url);
        // The first call stores the start time; just under 7 days then remain, which Math.Ceiling
        // rounds to 7.
        Assert.Equal((true, "Trial active: 7 days left."), await manager.ActivateTrialAsync());
        Assert.True(manager.IsTrial);

        // A start 7 days and 1 minute ago leaves -1 minute, which is not above zero, so the trial
        // is refused. LoadState rereads the overwritten file on every call.
        var started = DateTime.UtcNow.AddDays(-7).AddMinutes(-1);
        await File.WriteAllTextAsync(_state, $"{{\"trialStartedUtc\":\"{started:O}\"}}");
        var (success, message) = await manager.ActivateTrialAsync();
        Assert.False(success);
        Assert.Contains("trial has ended", message);
    }
}
