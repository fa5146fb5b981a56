/*
 * Drives one recording at a time through its states by sending each command to the video, audio
 * and encoding services, and journals the session to the recovery service while recording.
 * StartAsync claims a new session under _sync, starts the services, moves the session to Recording
 * and launches a background journal loop. StopAsync cancels that loop, stops the services and
 * marks the session completed. State and CurrentSession are read both by callers and by the
 * background journal task.
 */
namespace ScreenRecorder.Application;

using ScreenRecorder.Domain;

public sealed class RecordingOrchestrator : IRecordingOrchestrator
{
    private readonly IVideoCaptureService _videoCaptureService;
    private readonly IAudioCaptureService _audioCaptureService;
    private readonly IEncodingService _encodingService;
    private readonly ICrashRecoveryService _recoveryService;
    /// <summary>
    /// Both are recreated on every successful start and cancelled by StopAsync.
    /// </summary>
    private PeriodicTimer? _journalTimer;
    private CancellationTokenSource? _journalCts;
    private readonly object _sync = new();

    public RecordingOrchestrator(
        IVideoCaptureService videoCaptureService,
        IAudioCaptureService audioCaptureService,
        IEncodingService encodingService,
        ICrashRecoveryService recoveryService)
    {
        _videoCaptureService = videoCaptureService;
        _audioCaptureService = audioCaptureService;
        _encodingService = encodingService;
        _recoveryService = recoveryService;
    }

    public RecorderState State { get; private set; } = RecorderState.Idle;
    public RecordingSession? CurrentSession { get; private set; }

    public async Task StartAsync(RecordingOptions options, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            // Completed and Failed count as restartable, so a new recording can follow a finished
            // or failed one; any other state throws.
            if (State is RecorderState.Idle or RecorderState.Completed or RecorderState.Failed)
            {
                // Each start gets a fresh session object, so the journal and the later stop act
                // only on this recording.
                CurrentSession = new RecordingSession { State = RecorderState.Preparing, Options = options };
                State = RecorderState.Preparing;
            }
            else
            {
                throw new InvalidOperationException($"Cannot start from state {State}");
            }
        }

        // Capture and encoding are started outside the lock, so a second StartAsync during this
        // window sees Preparing and throws instead of starting twice.
        try
        {
            // Start order is video, encoder, audio; if one throws, the later ones are never
            // started.
            await _videoCaptureService.StartAsync(options, cancellationToken);
            await _encodingService.StartAsync(options, cancellationToken);
            await _audioCaptureService.StartAsync(options, cancellationToken);
        }
        catch
        {
            // A failed start stops what did start, in the stop order, and leaves the session
            // Failed, from which a new start is allowed.
            await _videoCaptureService.StopAsync(CancellationToken.None);
            // Stop is called on all three services, including those that never started, with
            // CancellationToken.None so cleanup still runs when the caller's token caused the
            // failure.
            await _audioCaptureService.StopAsync(CancellationToken.None);
            await _encodingService.StopAsync(CancellationToken.None);
            lock (_sync)
            {
                State = RecorderState.Failed;
                CurrentSession!.State = RecorderState.Failed;
            }
            // The original exception reaches the caller, and no journal loop is started for a
            // failed session.
            throw;
        }

        lock (_sync)
        {
            State = RecorderState.Recording;
            CurrentSession!.State = RecorderState.Recording;
        }

        StartJournalLoop();
    }

    public async Task PauseAsync(CancellationToken cancellationToken)
    {
        // Pausing in any other state is a silent no-op rather than an error.
        if (State != RecorderState.Recording) return;
        await _videoCaptureService.PauseAsync(cancellationToken);
        await _audioCaptureService.PauseAsync(cancellationToken);
        await _encodingService.PauseAsync(cancellationToken);
        State = RecorderState.Paused;
        if (CurrentSession is not null) CurrentSession.State = RecorderState.Paused;
    }

    public async Task ResumeAsync(CancellationToken cancellationToken)
    {
        if (State != RecorderState.Paused) return;
        // Resume calls the services in the reverse of the pause order.
        await _encodingService.ResumeAsync(cancellationToken);
        await _audioCaptureService.ResumeAsync(cancellationToken);
        await _videoCaptureService.ResumeAsync(cancellationToken);
        State = RecorderState.Recording;
        if (CurrentSession is not null) CurrentSession.State = RecorderState.Recording;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (CurrentSession is null) return;
        State = RecorderState.Finalizing;
        CurrentSession.State = RecorderState.Finalizing;
        // Cancelling first ends the journal loop, so no further heartbeat is saved once finalizing
        // begins.
        _journalCts?.Cancel();

        await _videoCaptureService.StopAsync(cancellationToken);
        await _audioCaptureService.StopAsync(cancellationToken);
        await _encodingService.StopAsync(cancellationToken);

        // EndedAt is taken after all three services have stopped, so it includes their shutdown
        // time.
        CurrentSession.EndedAt = DateTimeOffset.UtcNow;
        CurrentSession.State = RecorderState.Completed;
        State = RecorderState.Completed;
        await _recoveryService.MarkCompletedAsync(CurrentSession, cancellationToken);
    }

    private void StartJournalLoop()
    {
        // The previous recording's loop was cancelled at its stop, so its timer and token source
        // are disposed before being replaced.
        _journalTimer?.Dispose();
        _journalCts?.Dispose();
        _journalCts = new CancellationTokenSource();
        // With a two-second period, a ten-second recording produces about five heartbeats.
        _journalTimer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        // The task is not awaited; cancellation by StopAsync ends it through the catch below.
        _ = Task.Run(async () =>
        {
            try
            {
                while (CurrentSession is not null && await _journalTimer!.WaitForNextTickAsync(_journalCts!.Token))
                {
                    // Elapsed is wall-clock time since StartedAt, so time spent paused is
                    // included.
                    CurrentSession.Elapsed = DateTimeOffset.UtcNow - CurrentSession.StartedAt;
                    await _recoveryService.SaveHeartbeatAsync(CurrentSession, _journalCts.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }
}
