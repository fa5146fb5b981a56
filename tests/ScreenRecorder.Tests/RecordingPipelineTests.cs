/*
 * Runs the recording services against the machine's real ffmpeg and checks what they produce. The
 * first test builds a temporary folder holding a FIFO named after the Windows video pipe and an
 * ffmpeg.exe link. It puts that folder first on PATH and makes it the current folder, then feeds
 * blank frames and writes a tone file. After stopping the encoder, it probes the output's duration
 * and loudness. The other tests check that a missing ffmpeg throws FileNotFoundException, and that
 * stops before any start and an audio-only start leave no video pipe behind.
 */
using System.Diagnostics;
using System.Globalization;
using ScreenRecorder.Domain;
using ScreenRecorder.Infrastructure;

namespace ScreenRecorder.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, which matters because the first test
/// changes PATH and the current folder for the whole process.
/// </summary>
[Collection("ProcessEnvironment")]
public class RecordingPipelineTests
{
    [Fact]
    public async Task EncoderRunsFfmpegUntilTheVideoPipeClosesThenMuxesTheRecordedSound()
    {
        // FFmpeg reads \\.\pipe\ScreenRecorderVideo; here that name is a FIFO in the current
        // folder, fed as video capture would, and ffmpeg.exe on PATH is the machine's ffmpeg.
        var dir = Directory.CreateTempSubdirectory().FullName;
        // On Unix the backslashes are ordinary file-name characters and the name is not rooted, so
        // Path.Combine keeps dir in front and yields one oddly named file inside dir.
        var fifo = Path.Combine(dir, @"\\.\pipe\ScreenRecorderVideo");
        // The ffmpeg.exe name is the one the encoder looks up, and the link sends it to the system
        // binary.
        File.CreateSymbolicLink(Path.Combine(dir, "ffmpeg.exe"), "/usr/bin/ffmpeg");
        // Opening a FIFO for writing blocks until a reader opens it, so the encoder must be
        // started before the FileStream below is opened.
        using (var mkfifo = Process.Start("mkfifo", [fifo])) await mkfifo.WaitForExitAsync();
        // Both values are process-wide and are saved so the finally block can restore them.
        var (path, folder) = (Environment.GetEnvironmentVariable("PATH"), Environment.CurrentDirectory);
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
        Environment.CurrentDirectory = dir;
        try
        {
            var output = Path.Combine(dir, "out.mp4");
            var encoder = new EncodingService();
            await encoder.StartAsync(new RecordingOptions { RegionWidth = 64, RegionHeight = 48, FramesPerSecond = 10, OutputPath = output }, CancellationToken.None);
            // Disposing the stream closes the only write end, which is how ffmpeg sees the video
            // input end.
            await using (var pipe = new FileStream(fifo, FileMode.Open, FileAccess.Write))
            {
                // 4 bytes per pixel gives 64 × 48 × 4 = 12288 bytes a frame, and 20 frames at 10
                // fps are 2 seconds, matching the 1.9–2.2 range checked below.
                var frame = new byte[64 * 48 * 4];
                for (var i = 0; i < 20; i++) await pipe.WriteAsync(frame);
            }

            // Audio capture has written the microphone's file by the time the encoder stops.
            var mic = Path.Combine(dir, "out.mic.wav");
            using (var tone = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=2", mic])) await tone.WaitForExitAsync();
            // The 60-second token bounds how long stopping may wait for ffmpeg to finish.
            await encoder.StopAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);

            var probe = Process.Start(new ProcessStartInfo("ffprobe", ["-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", output]) { RedirectStandardOutput = true })!;
            // InvariantCulture makes the dot in ffprobe's number parse on any locale.
            Assert.InRange(double.Parse(probe.StandardOutput.ReadToEnd(), CultureInfo.InvariantCulture), 1.9, 2.2);
            var volume = Process.Start(new ProcessStartInfo("ffmpeg", ["-i", output, "-map", "0:a", "-af", "volumedetect", "-f", "null", "-"]) { RedirectStandardError = true })!;
            var meanVolume = System.Text.RegularExpressions.Regex.Match(volume.StandardError.ReadToEnd(), @"mean_volume: (-?[\d.]+) dB").Groups[1].Value;
            // A steady sine sits far above -40 dB, while silence would fall well below it.
            Assert.True(double.Parse(meanVolume, CultureInfo.InvariantCulture) > -40, $"mean volume {meanVolume} dB");
            // The encoder is expected to delete the microphone file once it has been muxed.
            Assert.False(File.Exists(mic));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.CurrentDirectory = folder;
        }
    }

    [Fact]
    public async Task EncoderWithoutFfmpegThrowsFileNotFound()
    {
        // This machine's ffmpeg is not named ffmpeg.exe, so none is found beside the app or on PATH.
        await Assert.ThrowsAsync<FileNotFoundException>(() => new EncodingService().StartAsync(new RecordingOptions(), CancellationToken.None));
    }

    [Fact]
    public async Task AudioOnlyStartsNoVideoAndStopsAreSafeWithoutStart()
    {
        var options = new RecordingOptions { Mode = RecordingMode.AudioOnly, CaptureMicrophone = false, CaptureSystemAudio = false };
        var video = new VideoCaptureService();
        var encoder = new EncodingService();
        var audio = new AudioCaptureService();
        // Stopping before any start must finish without throwing.
        await video.StopAsync(CancellationToken.None);
        await encoder.StopAsync(CancellationToken.None);
        await audio.StopAsync(CancellationToken.None);

        await video.StartAsync(options, CancellationToken.None);
        await encoder.StartAsync(options, CancellationToken.None);
        await audio.StartAsync(options, CancellationToken.None);
        // .NET on Unix backs a named pipe server with a CoreFxPipe_ socket file in the temp
        // folder, so its absence shows that audio-only mode opened no video pipe.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), $"CoreFxPipe_{VideoCaptureService.PipeName}")));
        await video.StopAsync(CancellationToken.None);
        await audio.StopAsync(CancellationToken.None);
        await encoder.StopAsync(CancellationToken.None);
    }
}
