using ScreenRecorder.Domain;

namespace ScreenRecorder.Infrastructure;

/// <summary>
/// Produces the full FFmpeg argument string: input 0 is raw BGRA frames from the named pipe, input
/// 1 is a generated silent stereo track, so the output always carries an audio stream. The silent
/// track never ends by itself, so -shortest ends the output when the pipe closes.
/// </summary>
public static class FfmpegCommandBuilder
{
    public static string Build(RecordingOptions options)
    {
        var preset = options.Quality switch
        {
            QualityPreset.Low => "veryfast",
            QualityPreset.Medium => "faster",
            _ => "medium"
        };

        var videoInput = BuildVideoInput(options);
        
        // Trial mode: overlay watermark text onto the video using drawtext
        // Uses the Windows system font arial.ttf
        var fontFile = "C\\:/Windows/Fonts/arial.ttf";
        string videoFilter;
        if (options.IsTrial)
        {
            // The watermark is drawn on input 0 and the labelled result replaces the raw video in
            // the mapping; audio still comes from input 1.
            videoFilter = $"-filter_complex \"[0:v]drawtext=fontfile='{fontFile}':text='watermark.example':x=(w-tw)/2:y=40:fontsize=32:fontcolor=white:box=1:boxcolor=black@0.4[outv]\" -map \"[outv]\" -map 1:a:0 ";
        }
        else
        {
            videoFilter = "-map 0:v:0 -map 1:a:0 ";
        }

        // The mp4 faststart flag moves the index to the front of the file; matroska output skips
        // it. -shortest cuts the endless silent track at the video's end.
        return  
            $"-y {videoInput} " +
            $"-f lavfi -i anullsrc=channel_layout=stereo:sample_rate=48000 {videoFilter}" +
            $"-c:v libx264 -preset {preset} -tune zerolatency -b:v {options.VideoBitrateKbps}k -pix_fmt yuv420p " +
            $"-r {options.FramesPerSecond} -fps_mode cfr -use_wallclock_as_timestamps 1 " +
            $"-c:a aac -ar 48000 -ac 2 -af aresample=async=1:first_pts=0 -shortest {OutputFormat(options)} \"{options.OutputPath}\"";
    }

    /// <summary>
    /// Arguments that copy the finished recording's video into muxedPath with the given WAV files
    /// as its only audio track, the microphone and system sound mixed into one when both exist, in
    /// the recording's container.
    /// </summary>
    public static string BuildMux(RecordingOptions options, IReadOnlyList<string> audioFiles, string muxedPath)
    {
        var audio = audioFiles.Count > 1
            ? "-filter_complex \"[1:a][2:a]amix=inputs=2[a]\" -map \"[a]\""
            : "-map 1:a:0";
        return
            $"-y -i \"{options.OutputPath}\" {string.Concat(audioFiles.Select(file => $"-i \"{file}\" "))}-map 0:v:0 {audio} " +
            $"-c:v copy -c:a aac -ar 48000 -ac 2 {OutputFormat(options)} \"{muxedPath}\"";
    }

    private static string OutputFormat(RecordingOptions options) =>
        options.Container.Equals("mkv", StringComparison.OrdinalIgnoreCase) ? "-f matroska" : "-movflags +faststart -f mp4";

    private static string BuildVideoInput(RecordingOptions options)
    {
        // The -s size and -r rate must match the frames written to the pipe exactly, since
        // rawvideo has no header; 1920x1080 BGRA is 8,294,400 bytes per frame.
        return
            $"-thread_queue_size 1024 " +
            $"-f rawvideo -vcodec rawvideo -pix_fmt bgra -s {options.RegionWidth}x{options.RegionHeight} -r {options.FramesPerSecond} -i \\\\.\\pipe\\ScreenRecorderVideo";
    }
}
