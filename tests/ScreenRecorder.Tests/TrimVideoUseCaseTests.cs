/*
 * Checks that TrimVideoUseCase cuts a clip to the asked length: it generates a 6-second test video
 * with ffmpeg, trims it, and reads the result's duration with ffprobe. The Run helper starts a
 * tool, fails the test on a nonzero exit and returns its standard output.
 */
using System.Diagnostics;
using System.Globalization;
using ScreenRecorder.Application;

namespace ScreenRecorder.Tests;

public class TrimVideoUseCaseTests
{
    [Fact]
    public async Task TrimmedClipHasTheAskedDuration()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var input = Path.Combine(dir, "in.mp4");
        var output = Path.Combine(dir, "out.mp4");
        // One keyframe a second and no B-frames, so a copy cut at whole seconds keeps its exact length.
        Run("ffmpeg", "-y", "-f", "lavfi", "-i", "testsrc=duration=6:size=160x120:rate=10", "-g", "10", "-bf", "0", "-pix_fmt", "yuv420p", input);

        // The 2.9–3.1 check makes this a 3-second cut starting at 1 second, so the second TimeSpan
        // acts as a length.
        await new TrimVideoUseCase().ExecuteAsync(input, output, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), CancellationToken.None);

        var duration = double.Parse(Run("ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", output), CultureInfo.InvariantCulture);
        Assert.InRange(duration, 2.9, 3.1);
    }

    private static string Run(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // Stderr is drained asynchronously while stdout is read, so a full pipe on either stream
        // cannot stall ffmpeg.
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Stderr becomes the failure message, showing ffmpeg's own error text.
        Assert.True(process.ExitCode == 0, stderr.Result);
        return stdout;
    }
}
