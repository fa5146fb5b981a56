/*
 * Builds FFmpeg argument strings from RecordingOptions and checks each one by substring, so each
 * test pins only the fragment it names.
 */
using ScreenRecorder.Domain;
using ScreenRecorder.Infrastructure;

namespace ScreenRecorder.Tests;

public class FfmpegCommandBuilderTests
{
    /// <summary>
    /// Custom gets the same preset as High.
    /// </summary>
    [Theory]
    [InlineData(QualityPreset.Low, "-preset veryfast ")]
    [InlineData(QualityPreset.Medium, "-preset faster ")]
    [InlineData(QualityPreset.High, "-preset medium ")]
    [InlineData(QualityPreset.Custom, "-preset medium ")]
    public void PresetFollowsQuality(QualityPreset quality, string expected)
    {
        Assert.Contains(expected, FfmpegCommandBuilder.Build(new RecordingOptions { Quality = quality }));
    }

    [Fact]
    public void ContainerChoosesFormatAndFaststart()
    {
        // The container name matches in any case, and only mp4 gets faststart before the format
        // and the quoted path.
        var mkv = FfmpegCommandBuilder.Build(new RecordingOptions { Container = "MKV", OutputPath = "out.mkv" });
        Assert.Contains("-f matroska \"out.mkv\"", mkv);
        Assert.DoesNotContain("faststart", mkv);

        var mp4 = FfmpegCommandBuilder.Build(new RecordingOptions { Container = "mp4", OutputPath = "out.mp4" });
        Assert.Contains("-movflags +faststart -f mp4 \"out.mp4\"", mp4);
    }

    [Fact]
    public void TrialWatermarkOnlyForTrialOptions()
    {
        // With the watermark, the video passes through the filter graph as [outv]; without it,
        // input 0's video is mapped directly. Audio is input 1's first stream in both cases.
        var trial = FfmpegCommandBuilder.Build(new RecordingOptions { IsTrial = true });
        Assert.Contains("drawtext=", trial);
        Assert.Contains("-map \"[outv]\" -map 1:a:0", trial);

        var licensed = FfmpegCommandBuilder.Build(new RecordingOptions { IsTrial = false });
        Assert.DoesNotContain("drawtext", licensed);
        Assert.Contains("-map 0:v:0 -map 1:a:0", licensed);
    }

    [Fact]
    public void RawInputCarriesRegionSizeAndFrameRate()
    {
        // The raw pipe input must state the frame size and rate. At 640x480 each BGRA frame is
        // 640*480*4 = 1,228,800 bytes, and 24 of them make one second.
        var args = FfmpegCommandBuilder.Build(new RecordingOptions { RegionWidth = 640, RegionHeight = 480, FramesPerSecond = 24 });
        Assert.Contains(@"-pix_fmt bgra -s 640x480 -r 24 -i \\.\pipe\ScreenRecorderVideo", args);
        Assert.Contains("-r 24 -fps_mode cfr ", args);
    }
}
