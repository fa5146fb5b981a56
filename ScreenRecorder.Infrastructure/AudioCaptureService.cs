using NAudio.CoreAudioApi;
using NAudio.Wave;
using ScreenRecorder.Application;
using ScreenRecorder.Domain;

namespace ScreenRecorder.Infrastructure;

/// <summary>
/// Records the microphone and the system sound (WASAPI loopback) into WAV files beside the video,
/// named after it: name.mic.wav and name.system.wav. The encoder muxes them into the video at Stop.
/// </summary>
public sealed class AudioCaptureService : IAudioCaptureService
{
    private readonly List<(IWaveIn Capture, WaveFileWriter Writer, TaskCompletionSource Stopped)> _recorders = [];
    private WasapiOut? _silence;
    private volatile bool _paused;

    /// <summary>
    /// A blank device id takes the default device of that direction; with no device of a kind,
    /// that source is skipped and the recording goes on without it.
    /// </summary>
    public Task StartAsync(RecordingOptions options, CancellationToken cancellationToken)
    {
        _paused = false;
        if (options.CaptureMicrophone && Device(options.MicrophoneDeviceId, DataFlow.Capture) is { } microphone)
        {
            Add(new WasapiCapture(microphone), options.OutputPath, "mic");
        }

        if (options.CaptureSystemAudio && Device(options.SystemAudioDeviceId, DataFlow.Render) is { } speaker)
        {
            var loopback = new WasapiLoopbackCapture(speaker);
            // Loopback delivers no data while nothing plays, so silence is played on that device
            // for the whole recording: the file then has no gaps and keeps time with the video.
            _silence = new WasapiOut(speaker, AudioClientShareMode.Shared, true, 100);
            _silence.Init(new SilenceProvider(loopback.WaveFormat));
            _silence.Play();
            Add(loopback, options.OutputPath, "system");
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
        _silence?.Dispose();
        _silence = null;
    }

    private static MMDevice? Device(string? id, DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        if (!string.IsNullOrWhiteSpace(id)) return enumerator.GetDevice(id);
        return enumerator.HasDefaultAudioEndpoint(flow, Role.Multimedia) ? enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia) : null;
    }

    /// <summary>The WAV file of one source ("mic" or "system") beside the recording.</summary>
    internal static string WavPath(string outputPath, string source) => Path.ChangeExtension(outputPath, $".{source}.wav");

    private void Add(IWaveIn capture, string outputPath, string suffix)
    {
        var writer = new WaveFileWriter(WavPath(outputPath, suffix), capture.WaveFormat);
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
