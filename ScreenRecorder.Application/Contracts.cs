/*
 * Declares the contracts for a recording pipeline. An orchestrator exposes the current state and
 * session and accepts start, pause, resume and stop commands. Video capture, audio capture and
 * encoding share that same four-step lifecycle, so the orchestrator can drive them uniformly. A
 * crash-recovery service journals sessions while they run and records when they finish.
 */
namespace ScreenRecorder.Application;

using ScreenRecorder.Domain;

public interface IRecordingOrchestrator
{
    RecorderState State { get; }
    RecordingSession? CurrentSession { get; }
    Task StartAsync(RecordingOptions options, CancellationToken cancellationToken);
    Task PauseAsync(CancellationToken cancellationToken);
    Task ResumeAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}

/// <summary>
/// The video, audio and encoding contracts have identical shapes; the order in which they are
/// called is decided by the orchestrator, not here.
/// </summary>
public interface IVideoCaptureService
{
    Task StartAsync(RecordingOptions options, CancellationToken cancellationToken);
    Task PauseAsync(CancellationToken cancellationToken);
    Task ResumeAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}

public interface IAudioCaptureService
{
    Task StartAsync(RecordingOptions options, CancellationToken cancellationToken);
    Task PauseAsync(CancellationToken cancellationToken);
    Task ResumeAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}

public interface IEncodingService
{
    Task StartAsync(RecordingOptions options, CancellationToken cancellationToken);
    Task PauseAsync(CancellationToken cancellationToken);
    Task ResumeAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}

public interface ICrashRecoveryService
{
    /// <summary>
    /// Called repeatedly while a recording runs, with the session's latest elapsed time.
    /// </summary>
    Task SaveHeartbeatAsync(RecordingSession session, CancellationToken cancellationToken);
    /// <summary>
    /// Called once a stop has finished, after the session is already Completed.
    /// </summary>
    Task MarkCompletedAsync(RecordingSession session, CancellationToken cancellationToken);
    Task<IReadOnlyList<RecordingSession>> RecoverPendingSessionsAsync(CancellationToken cancellationToken);
}
