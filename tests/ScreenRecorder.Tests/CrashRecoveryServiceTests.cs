/*
 * Tests the recovery journal through its real file store, moved into a fresh temporary folder for
 * each test: heartbeats and completions become JSON files under Sessions, and the scan returns
 * only sessions not marked completed.
 */
using ScreenRecorder.Domain;
using ScreenRecorder.Infrastructure;

namespace ScreenRecorder.Tests;

/// <summary>
/// Tests that change process-wide state (LocalApplicationData through XDG_DATA_HOME on Linux, PATH,
/// the current folder) share this collection, which runs alone.
/// </summary>
[CollectionDefinition("ProcessEnvironment", DisableParallelization = true)]
public class ProcessEnvironmentCollection;

[Collection("ProcessEnvironment")]
public class CrashRecoveryServiceTests
{
    private readonly string _sessions;

    public CrashRecoveryServiceTests()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // On Linux LocalApplicationData follows XDG_DATA_HOME, so the service's Sessions folder
        // lands inside this test's own root.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        _sessions = Path.Combine(root, "ScreenRecorder", "Sessions");
    }

    [Fact]
    public async Task LaterHeartbeatReplacesEarlierAndCompletedSessionsAreLeftOut()
    {
        var service = new CrashRecoveryService();
        var running = new RecordingSession { State = RecorderState.Recording };
        await service.SaveHeartbeatAsync(running, CancellationToken.None);
        running.Elapsed = TimeSpan.FromSeconds(4);
        await service.SaveHeartbeatAsync(running, CancellationToken.None);
        var finished = new RecordingSession { State = RecorderState.Completed };
        await service.MarkCompletedAsync(finished, CancellationToken.None);

        var pending = Assert.Single(await service.RecoverPendingSessionsAsync(CancellationToken.None));
        Assert.Equal(running.Id, pending.Id);
        Assert.Equal(TimeSpan.FromSeconds(4), pending.Elapsed);
        // There is one file per session: the second heartbeat replaced the running session's file,
        // and the completed session keeps a file that the scan skips.
        Assert.Equal(2, Directory.GetFiles(_sessions, "*.json").Length);
    }

    [Fact]
    public async Task MalformedFileMakesTheScanThrow()
    {
        var service = new CrashRecoveryService();
        // The write needs Sessions to exist already, and in this new root only the service's
        // construction above can have made it.
        await File.WriteAllTextAsync(Path.Combine(_sessions, "broken.json"), "{ not json");

        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => service.RecoverPendingSessionsAsync(CancellationToken.None));
    }
}
