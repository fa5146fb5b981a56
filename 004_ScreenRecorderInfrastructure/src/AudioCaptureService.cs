using NAudio.CoreAudioApi;
using NAudio.Wave;
using ScreenRecorder.Application;
using ScreenRecorder.Domain;

namespace ScreenRecorder.Infrastructure;

/// <summary>
/// Records the microphone and the system sound (WASAPI loopback) into WAV files beside the video,
/// named after it: name.mic.wav and name.system.wav. The video's own audio track is silence.
/// </summary>
public sealed class AudioCaptureService : IAudioCaptureService
{
    private readonly List<(IWaveIn Capture, WaveFileWriter Writer, TaskCompletionSource Stopped)> _recorders = [];
    private volatile bool _paused;

    /// <summary>A blank device id takes the default device of that direction.</summary>
    public Task StartAsync(RecordingOptions options, CancellationToken cancellationToken)
    {
        _paused = false;
        if (options.CaptureMicrophone)
        {
            Add(new WasapiCapture(Device(options.MicrophoneDeviceId, DataFlow.Capture)), options.OutputPath, "mic");
        }

        if (options.CaptureSystemAudio)
        {
            Add(new WasapiLoopbackCapture(Device(options.SystemAudioDeviceId, DataFlow.Render)), options.OutputPath, "system");
        }

        return Task.CompletedTask;
    }

    /// <summary>Samples that arrive while paused are dropped, so the files skip the pause.</summary>
    public Task PauseAsync(CancellationToken cancellationToken)
    {
        _paused = true;
        return Task.CompletedTask;
    }

    public Task ResumeAsync(CancellationToken cancellationToken)
    {
        _paused = false;
        return Task.CompletedTask;
    }

    /// <summary>Stops capturing and closes the files; safe when Start never ran or failed.</summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        foreach (var (capture, writer, stopped) in _recorders)
        {
            capture.StopRecording();
            // The capture thread raises RecordingStopped after its last DataAvailable.
            await stopped.Task.WaitAsync(cancellationToken);
            writer.Dispose();
            capture.Dispose();
        }

        _recorders.Clear();
    }

    private static MMDevice Device(string? id, DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        return string.IsNullOrWhiteSpace(id) ? enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia) : enumerator.GetDevice(id);
    }

    private void Add(IWaveIn capture, string outputPath, string suffix)
    {
        var writer = new WaveFileWriter(Path.ChangeExtension(outputPath, $".{suffix}.wav"), capture.WaveFormat);
        var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        capture.DataAvailable += (_, e) =>
        {
            if (!_paused) writer.Write(e.Buffer, 0, e.BytesRecorded);
        };
        capture.RecordingStopped += (_, _) => stopped.TrySetResult();
        // Each capture starts as it is added, so every one that Stop finds is running and will
        // raise RecordingStopped.
        capture.StartRecording();
        _recorders.Add((capture, writer, stopped));
    }
}
