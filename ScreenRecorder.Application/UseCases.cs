/*
 * Thin use cases forward start, pause/resume and stop straight to the orchestrator. A trim use
 * case cuts a segment from a file by running the external ffmpeg process.
 */
namespace ScreenRecorder.Application;

using System.Diagnostics;
using ScreenRecorder.Domain;

public sealed class StartRecordingUseCase(IRecordingOrchestrator orchestrator)
{
    public Task ExecuteAsync(RecordingOptions options, CancellationToken ct) =>
        orchestrator.StartAsync(options, ct);
}

public sealed class PauseResumeUseCase(IRecordingOrchestrator orchestrator)
{
    public Task PauseAsync(CancellationToken ct) => orchestrator.PauseAsync(ct);
    public Task ResumeAsync(CancellationToken ct) => orchestrator.ResumeAsync(ct);
}

public sealed class StopRecordingUseCase(IRecordingOrchestrator orchestrator)
{
    public Task ExecuteAsync(CancellationToken ct) => orchestrator.StopAsync(ct);
}

public sealed class TrimVideoUseCase
{
    public Task ExecuteAsync(string inputPath, string outputPath, TimeSpan start, TimeSpan duration, CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo("ffmpeg");
        // Placing -ss before -i seeks the input, -t sets the clip length, -c copy copies streams
        // without re-encoding, and -y overwrites the output. For example, start 00:01:30 and
        // duration 00:00:10 produce a ten-second clip. Each value goes into ArgumentList
        // separately, so paths with spaces need no quoting.
        foreach (var arg in new[] { "-y", "-ss", start.ToString(), "-i", inputPath, "-t", duration.ToString(), "-c", "copy", outputPath })
            startInfo.ArgumentList.Add(arg);
        // ct is checked only before the work begins; after that the wait lasts until ffmpeg exits.
        return Task.Run(() =>
        {
            using var p = Process.Start(startInfo);
            p?.WaitForExit();
        }, ct);
    }
}
