/*
 * Drives RecordingOrchestrator with two kinds of fakes: services that log each call into one
 * shared list, and a recovery fake that collects session states. The tests then check the call
 * order at each lifecycle step, the state guards, the cleanup after a failure and the background
 * heartbeat.
 */
using ScreenRecorder.Application;
using ScreenRecorder.Domain;

namespace ScreenRecorder.Tests;

public class RecordingOrchestratorTests
{
    /// <summary>Records every call of the three capture services in one shared log.</summary>
    private sealed class RecordingService(string name, List<string> log, bool failStart = false) : IVideoCaptureService, IAudioCaptureService, IEncodingService
    {
        public Task StartAsync(RecordingOptions options, CancellationToken cancellationToken) =>
            failStart ? throw new FileNotFoundException("ffmpeg") : Add("start");
        public Task PauseAsync(CancellationToken cancellationToken) => Add("pause");
        public Task ResumeAsync(CancellationToken cancellationToken) => Add("resume");
        public Task StopAsync(CancellationToken cancellationToken) => Add("stop");

        private Task Add(string action)
        {
            // The lock guards the shared list in case calls arrive from more than one thread.
            lock (log) log.Add($"{action} {name}");
            return Task.CompletedTask;
        }
    }

    private sealed class RecordingRecovery : ICrashRecoveryService
    {
        public List<RecorderState> Heartbeats { get; } = [];
        public List<RecorderState> Completed { get; } = [];

        public Task SaveHeartbeatAsync(RecordingSession session, CancellationToken cancellationToken)
        {
            // Heartbeats are added from a background loop, so adding to the list is locked.
            lock (Heartbeats) Heartbeats.Add(session.State);
            return Task.CompletedTask;
        }

        public Task MarkCompletedAsync(RecordingSession session, CancellationToken cancellationToken)
        {
            Completed.Add(session.State);
            return Task.CompletedTask;
        }

        public Task<IReadOnlyList<RecordingSession>> RecoverPendingSessionsAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<RecordingSession>>([]);
    }

    private readonly List<string> _log = [];
    private readonly RecordingRecovery _recovery = new();
    private readonly RecordingOrchestrator _orchestrator;

    /// <summary>
    /// xUnit creates a new instance of this class for each test, so the log and the recovery fake
    /// start empty every time.
    /// </summary>
    public RecordingOrchestratorTests()
    {
        _orchestrator = new RecordingOrchestrator(
            new RecordingService("video", _log), new RecordingService("audio", _log),
            new RecordingService("encoder", _log), _recovery);
    }

    [Fact]
    public async Task LifecycleDrivesServicesInDocumentedOrders()
    {
        var none = CancellationToken.None;
        await _orchestrator.StartAsync(new RecordingOptions(), none);
        Assert.Equal(RecorderState.Recording, _orchestrator.State);
        Assert.Equal(RecorderState.Recording, _orchestrator.CurrentSession!.State);

        await _orchestrator.PauseAsync(none);
        Assert.Equal(RecorderState.Paused, _orchestrator.State);
        await _orchestrator.ResumeAsync(none);
        Assert.Equal(RecorderState.Recording, _orchestrator.State);
        await _orchestrator.StopAsync(none);

        // Video starts first so its pipe exists before the encoder starts FFmpeg. It also stops
        // first, so closing the pipe ends FFmpeg's input before the encoder stops. Resume runs
        // pause's order in reverse.
        Assert.Equal(
        [
            "start video", "start encoder", "start audio",
            "pause video", "pause audio", "pause encoder",
            "resume encoder", "resume audio", "resume video",
            "stop video", "stop audio", "stop encoder"
        ], _log);
        Assert.Equal(RecorderState.Completed, _orchestrator.State);
        Assert.NotNull(_orchestrator.CurrentSession!.EndedAt);
        Assert.Equal([RecorderState.Completed], _recovery.Completed);
    }

    [Fact]
    public async Task SecondStartWhileRecordingThrowsButStartAfterCompletionIsAllowed()
    {
        await _orchestrator.StartAsync(new RecordingOptions(), CancellationToken.None);
        var first = _orchestrator.CurrentSession;
        // A start while Recording is refused, but Completed allows a new start, which brings a new
        // session object.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _orchestrator.StartAsync(new RecordingOptions(), CancellationToken.None));

        await _orchestrator.StopAsync(CancellationToken.None);
        await _orchestrator.StartAsync(new RecordingOptions(), CancellationToken.None);
        Assert.Equal(RecorderState.Recording, _orchestrator.State);
        Assert.NotSame(first, _orchestrator.CurrentSession);
    }

    [Fact]
    public async Task FailedStartStopsTheServicesAndLeavesTheSessionFailed()
    {
        var orchestrator = new RecordingOrchestrator(
            new RecordingService("video", _log), new RecordingService("audio", _log),
            new RecordingService("encoder", _log, failStart: true), _recovery);
        // The encoder's start fails after video has started. Audio never starts, yet all three
        // services are stopped, so stopping has to tolerate services that never started.
        await Assert.ThrowsAsync<FileNotFoundException>(() => orchestrator.StartAsync(new RecordingOptions(), CancellationToken.None));

        Assert.Equal(RecorderState.Failed, orchestrator.State);
        Assert.Equal(RecorderState.Failed, orchestrator.CurrentSession!.State);
        Assert.Equal(["start video", "stop video", "stop audio", "stop encoder"], _log);
        // A new start is not refused for its state; it fails again at the encoder.
        await Assert.ThrowsAsync<FileNotFoundException>(() => orchestrator.StartAsync(new RecordingOptions(), CancellationToken.None));
    }

    [Fact]
    public async Task OutOfTurnCallsDoNothing()
    {
        // In Idle, Stop, Pause and Resume change nothing and reach no service. Below, Resume while
        // Recording is likewise ignored, and nothing is marked completed.
        await _orchestrator.StopAsync(CancellationToken.None);
        await _orchestrator.PauseAsync(CancellationToken.None);
        await _orchestrator.ResumeAsync(CancellationToken.None);
        Assert.Equal(RecorderState.Idle, _orchestrator.State);

        await _orchestrator.StartAsync(new RecordingOptions(), CancellationToken.None);
        await _orchestrator.ResumeAsync(CancellationToken.None);
        Assert.Equal(RecorderState.Recording, _orchestrator.State);
        Assert.Empty(_recovery.Completed);
        Assert.Equal(["start video", "start encoder", "start audio"], _log);
    }

    [Fact]
    public async Task HeartbeatReachesRecoveryWhileRecording()
    {
        await _orchestrator.StartAsync(new RecordingOptions(), CancellationToken.None);
        // The heartbeat runs in the background, so the test polls every 100 ms for up to 10
        // seconds.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < deadline && _recovery.Heartbeats.Count == 0) await Task.Delay(100);

        // More heartbeats may have arrived by now; Take(1) checks only the state of the first one.
        Assert.Equal(RecorderState.Recording, Assert.Single(_recovery.Heartbeats.Take(1)));
        Assert.True(_orchestrator.CurrentSession!.Elapsed > TimeSpan.Zero);
        // Stops the session so its heartbeat loop is not left running after the test.
        await _orchestrator.StopAsync(CancellationToken.None);
    }
}
