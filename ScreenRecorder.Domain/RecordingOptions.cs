/*
 * Holds capture settings as init-only properties, so a configuration is fixed once its object
 * initializer finishes; every property has a default, giving a full-screen, 30 fps, 1920 by 1080,
 * 6000 kbps setup with both audio sources and the cursor enabled.
 */
namespace ScreenRecorder.Domain;

using System;
using System.IO;

/// <summary>User-selected capture configuration.</summary>
public sealed class RecordingOptions
{
    public RecordingMode Mode { get; init; } = RecordingMode.FullScreen;
    public QualityPreset Quality { get; init; } = QualityPreset.Medium;
    public int FramesPerSecond { get; init; } = 30;
    public int Width { get; init; } = 1920;
    public int Height { get; init; } = 1080;
    public int VideoBitrateKbps { get; init; } = 6000;
    public bool CaptureMicrophone { get; init; } = true;
    public bool CaptureSystemAudio { get; init; } = true;
    public bool ShowCursor { get; init; } = true;
    public bool HighlightClicks { get; init; }
    public bool EnableWebcamOverlay { get; init; }
    /// <summary>
    /// No initializer, so both device IDs stay null unless they are set.
    /// </summary>
    public string SystemAudioDeviceId { get; init; }
    public string MicrophoneDeviceId { get; init; }
    public int RegionX { get; init; }
    public int RegionY { get; init; }
    public int RegionWidth { get; init; } = 1280;
    public int RegionHeight { get; init; } = 720;
    public string TargetWindowTitle { get; init; }
    public bool IsTrial { get; init; }
    public string Container { get; init; } = "mp4";
    /// <summary>
    /// Evaluated for each instance at construction, so the file name takes the local time as
    /// yyyyMMdd_HHmmss and is placed in the user's Videos folder.
    /// </summary>
    public string OutputPath { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        $"ScreenRecord_{DateTime.Now:yyyyMMdd_HHmmss}.mp4");
}
