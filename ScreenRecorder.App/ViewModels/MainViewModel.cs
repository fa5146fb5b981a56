/*
 * A WPF view model for a screen recorder's main window. It holds every recording, audio, overlay,
 * output, hotkey and license setting as a bindable property, restores them from SettingsService
 * when it is built, and writes the full set back on most later property changes. The start, pause,
 * resume and stop commands turn the current settings into RecordingOptions for the orchestrator,
 * and they start or stop the cursor, keystroke, logo/text and webcam overlay services around that
 * call. Status is the shared state that drives IsRecording, IsPaused, CanRecord and CanStop, while
 * a stopwatch sampled by a one-second timer feeds Elapsed. Changing the capture mode opens or
 * closes the floating region toolbar, whose buttons call back into the same commands; changing the
 * output format refreshes the codec lists and the output file extension.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AForge.Video.DirectShow;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using ScreenRecorder.Application;
using ScreenRecorder.Application.Interfaces;
using ScreenRecorder.App.Helpers;
using ScreenRecorder.App.Services;
using ScreenRecorder.Domain;
using ScreenRecorder.Shared.Licensing;
using System.Windows;
using System.Diagnostics;

namespace ScreenRecorder.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The services arrive through the constructor and are stored before LoadSettings runs, because
    /// the property-change hooks that LoadSettings triggers already call the cursor overlay
    /// service.
    /// </summary>
    private readonly IRecordingOrchestrator _orchestrator;
    private readonly CursorHighlightOverlayService _cursorOverlayService;
    private readonly KeystrokeOverlayService _keystrokeOverlayService;
    private readonly StaticOverlayService _staticOverlayService;
    private readonly WebcamOverlayService _webcamOverlayService;
    private readonly IRegionSelectionService _regionSelectionService;
    private readonly SettingsService _settingsService;
    private readonly UpdateService _updateService;
    public ILicenseManager LicenseManager { get; }

    /// <summary>
    /// SwitchTab sets this value, and the auto-save handler ignores changes to it.
    /// </summary>
    [ObservableProperty]
    private AppTab _currentTab;

    /// <summary>
    /// IntPtr.Zero means no target window is chosen. StartAsync reads this window's bounds only
    /// when the handle is non-zero in Window mode.
    /// </summary>
    private IntPtr _targetWindowHandle;
    public IntPtr TargetWindowHandle
    {
        get => _targetWindowHandle;
        set => SetProperty(ref _targetWindowHandle, value);
    }

    /// <summary>
    /// Status doubles as the recording state. The computed flags below compare its text, so each
    /// assignment raises change notifications for all four of them through these attributes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRecording))]
    [NotifyPropertyChangedFor(nameof(IsPaused))]
    [NotifyPropertyChangedFor(nameof(CanRecord))]
    [NotifyPropertyChangedFor(nameof(CanStop))]
    private string status = "Idle";

    [ObservableProperty]
    private string targetWindowTitle = string.Empty;

    [ObservableProperty]
    private string targetProcessName = string.Empty;

    /// <summary>
    /// UpdateElapsedLoopAsync rewrites this once per second, and the auto-save handler skips it.
    /// </summary>
    [ObservableProperty]
    private string elapsed = "00:00:00";

    [ObservableProperty]
    private int fps = 30;

    /// <summary>
    /// "Low", "Medium" and "High" map to fixed bitrates of 2500, 6000 and 10000 kbps. "Custom", or
    /// any other text, uses BitrateKbps as entered.
    /// </summary>
    [ObservableProperty]
    private string selectedQuality = "Medium";

    [ObservableProperty]
    private int bitrateKbps = 6000;

    [ObservableProperty]
    private bool useMic = true;

    [ObservableProperty]
    private bool useSystemAudio = true;

    /// <summary>
    /// OnSelectedQualityChanged raises the notification for this property, because it is computed
    /// from SelectedQuality and has no field of its own.
    /// </summary>
    public bool IsCustomQuality => SelectedQuality.Equals("Custom", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The values compared in this class are "None", "FullScreen", "Region", "Window",
    /// "AroundMouse" and "AudioOnly". With "None", StartAsync asks the user before recording.
    /// </summary>
    [ObservableProperty]
    private string selectedCaptureMode = "None";

    /// <summary>
    /// The Region values are handed to RecordingOptions as they stand. StartAsync and the region
    /// callbacks fill them from window bounds, the floating frame or the primary screen size.
    /// </summary>
    [ObservableProperty]
    private int regionX = 0;

    [ObservableProperty]
    private int regionY = 0;

    [ObservableProperty]
    private int regionWidth = 1280;

    [ObservableProperty]
    private int regionHeight = 720;

    /// <summary>
    /// Both flags compare Status with exact, case-sensitive text, so any other status text, such as
    /// "Idle" or an error message, makes both false.
    /// </summary>
    public bool IsRecording => Status == "Recording";
    public bool IsPaused => Status == "Paused";
    
    /// <summary>
    /// OnSelectedCaptureModeChanged raises the notification for this property. Both Region and
    /// AroundMouse take their bounds from the floating frame in StartAsync.
    /// </summary>
    public bool IsRegionMode => SelectedCaptureMode == "Region" || SelectedCaptureMode == "AroundMouse";
    public string AppVersion => _updateService.CurrentVersion;

    /// <summary>
    /// This is async void and started from the constructor without waiting. A null result means
    /// there is no update, and then nothing changes.
    /// </summary>
    private async void CheckForUpdates()
    {
        var update = await _updateService.CheckForUpdatesAsync();
        if (update != null)
        {
            UpdateAvailable = true;
            _updateUrl = update.DownloadUrl;
            // The stored download URL is what UpdateNowAsync later uses.
            Status = "Update Available: v" + update.LatestVersion;
        }
    }
    
    /// <summary>
    /// This returns at once when CheckForUpdates has stored no URL. Only the failure path resets
    /// IsDownloading; after a successful apply it stays true.
    /// </summary>
    [RelayCommand]
    private async Task UpdateNowAsync()
    {
        if (string.IsNullOrEmpty(_updateUrl)) return;
        IsDownloading = true;
        Status = "Downloading Update...";
        try
        {
            // Progress<T> posts each report to the synchronization context it was created on, so
            // DownloadProgress changes there.
            var progress = new Progress<double>(p => DownloadProgress = p);
            await _updateService.ApplyUpdateAsync(_updateUrl, progress);
        }
        catch (Exception ex)
        {
            IsDownloading = false;
            Status = "Update Failed: " + ex.Message;
        }
    }
    /// <summary>
    /// This is false while recording or paused, and also while Status reads "Starting..." or
    /// "Stopping...".
    /// </summary>
    public bool CanRecord => !IsRecording && !IsPaused && Status != "Starting..." && Status != "Stopping...";
    public bool CanStop => IsRecording || IsPaused;

    /// <summary>
    /// One stopwatch, timer and cancellation source serve the whole lifetime of the view model. The
    /// stopwatch measures recording time, and the timer drives the Elapsed loop.
    /// </summary>
    private readonly Stopwatch _stopwatch = new();
    private readonly PeriodicTimer _timer = new(TimeSpan.FromSeconds(1));
    private readonly CancellationTokenSource _timerCts = new();

    /// <summary>
    /// These lists are filled once by LoadAudioDevices, each item holding an endpoint id and a
    /// friendly name.
    /// </summary>
    public ObservableCollection<AudioDeviceItem> Microphones { get; } = [];
    public ObservableCollection<AudioDeviceItem> Speakers { get; } = [];

    /// <summary>
    /// StartAsync passes this as MicrophoneDeviceId. It is an empty string when no capture endpoint
    /// is active.
    /// </summary>
    [ObservableProperty]
    private string selectedMicrophoneId;

    [ObservableProperty]
    private string selectedSpeakerId;

    [ObservableProperty]
    private bool startMinimized = false;

    [ObservableProperty]
    private bool runOnStartup = false;

    // Webcam Overlay settings
    public ObservableCollection<AudioDeviceItem> Webcams { get; } = [];

    /// <summary>
    /// The webcam overlay starts only when this is on and SelectedWebcamId is not blank.
    /// </summary>
    [ObservableProperty]
    private bool useWebcamOverlay = false;

    [ObservableProperty]
    private string selectedWebcamId;

    /// <summary>
    /// The position text is handed to the webcam overlay's UpdatePosition in StartAsync.
    /// </summary>
    [ObservableProperty]
    private string webcamPosition = "BottomRight";

    // Logo & Static Text overlays
    [ObservableProperty]
    private bool addLogoToVideo = false;

    /// <summary>
    /// PickLogo sets this. StartAsync passes it to the static overlay with the opacity and position
    /// below.
    /// </summary>
    [ObservableProperty]
    private string logoFilePath;

    [ObservableProperty]
    private string logoPosition = "TopRight";

    [ObservableProperty]
    private int logoOpacity = 100;

    [ObservableProperty]
    private bool addTextToVideo = false;

    [ObservableProperty]
    private string overlayText;

    [ObservableProperty]
    private string textPosition = "TopCenter";

    // Cursor Settings
    [ObservableProperty]
    private bool showCursor = true;

    [ObservableProperty]
    private bool highlightClicks;

    [ObservableProperty]
    private bool cursorCircleEnabled = false;

    /// <summary>
    /// The colours are kept as "#RRGGBB" text, the form PickHexColor produces. A change to any of
    /// these three, or to HighlightOpacity, pushes all four values to the cursor overlay.
    /// </summary>
    [ObservableProperty]
    private string cursorCircleColorHex = "#FF7800";

    [ObservableProperty]
    private string clickEffectColorHex = "#FF0000";

    [ObservableProperty]
    private string rightClickEffectColorHex = "#0000FF";

    [ObservableProperty]
    private int highlightOpacity = 55;

    // Show Keystrokes settings
    [ObservableProperty]
    private bool recordKeystrokes = false;

    /// <summary>
    /// StartAsync and ResumeAsync pass this to the keystroke overlay before starting it.
    /// </summary>
    [ObservableProperty]
    private string keystrokePosition = "BottomCenter";

    // Format & Codec Properties
    [ObservableProperty]
    private string outputFormat = "mp4";

    /// <summary>
    /// For mp4 and avi, UpdateAvailableCodecs resets this to "H264 (CPU)" when the saved value is
    /// not in the new list.
    /// </summary>
    [ObservableProperty]
    private string videoCodec = "H264 (CPU)";

    [ObservableProperty]
    private string audioCodec = "AAC";

    [ObservableProperty]
    private int audioBitrateKbps = 192;

    [ObservableProperty]
    private string audioChannels = "Stereo";

    [ObservableProperty]
    private int audioFrequencyHz = 48000;

    /// <summary>
    /// UpdateAvailableCodecs clears and refills both lists on every format change.
    /// </summary>
    public ObservableCollection<string> AvailableVideoCodecs { get; } = [];
    public ObservableCollection<string> AvailableAudioCodecs { get; } = [];

    /// <summary>
    /// This is the full file path for the next recording. Its folder is also what RefreshLibrary
    /// lists and what QuickPreview opens.
    /// </summary>
    [ObservableProperty]
    private string outputPath = "";

    /// <summary>
    /// UpdateLicenseProfile copies this from LicenseManager.IsTrial.
    /// </summary>
    [ObservableProperty]
    private bool isTrialActive;

    [ObservableProperty]
    private string licenseKeyDisplay = "---";

    [ObservableProperty]
    private string licenseEmailDisplay = "---";

    /// <summary>
    /// UpdateLicenseProfile replaces this initial placeholder text.
    /// </summary>
    [ObservableProperty]
    private string licenseCustomerName = "جاري التحميل...";

    [ObservableProperty]
    private string licenseExpiryDisplay = "---";

    /// <summary>
    /// ToggleDrawingMode flips this flag. It is not among the names the auto-save handler skips, so
    /// each toggle also saves the settings.
    /// </summary>
    [ObservableProperty]
    private bool isDrawingModeActive;

    // --- Library ---
    public ObservableCollection<VideoFileItem> LibraryVideos { get; } = [];

    /// <summary>
    /// The generated setter raises no change when the value is equal, so when the mode is already
    /// "Region" the hook is called directly to reopen the toolbar.
    /// </summary>
    [RelayCommand] private void SelectRegion()
    {
        if (SelectedCaptureMode == "Region")
        {
            // If already region, re-trigger it to re-open the floating toolbar
            OnSelectedCaptureModeChanged("Region");
        }
        else
        {
            SelectedCaptureMode = "Region";
        }
    }

    // --- Hotkeys ---
    [ObservableProperty]
    private string recordHotkeyText = "Ctrl + F11";
    /// <summary>
    /// The displayed hotkey text is saved separately from the numeric modifier and key below.
    /// </summary>
    [ObservableProperty]
    private string pauseHotkeyText = "Ctrl + F9";
    [ObservableProperty]
    private bool useRecordHotkey = true;
    [ObservableProperty]
    private bool usePauseHotkey = true;

    /// <summary>
    /// The defaults match the "Ctrl + F11" text above. This class only stores and saves these
    /// numbers.
    /// </summary>
    public uint RecordModifier { get; set; } = 0x0002;
    public uint RecordKey { get; set; } = 0x7A;
    public uint PauseModifier { get; set; } = 0x0002; // Ctrl
    public uint PauseKey { get; set; } = 0x78; // F9

    /// <summary>
    /// Settings are loaded first, then derived defaults are filled, devices and the library are
    /// read, and only at the end is the auto-save handler attached.
    /// </summary>
    public MainViewModel(
        IRecordingOrchestrator orchestrator,
        CursorHighlightOverlayService cursorOverlayService,
        KeystrokeOverlayService keystrokeOverlayService,
        StaticOverlayService staticOverlayService,
        WebcamOverlayService webcamOverlayService,
        IRegionSelectionService regionSelectionService,
        SettingsService settingsService,
        UpdateService updateService,
        ILicenseManager licenseManager)
    {
        _orchestrator = orchestrator;
        _cursorOverlayService = cursorOverlayService;
        _keystrokeOverlayService = keystrokeOverlayService;
        _staticOverlayService = staticOverlayService;
        _webcamOverlayService = webcamOverlayService;
        _regionSelectionService = regionSelectionService;
        _settingsService = settingsService;
        _updateService = updateService;
        LicenseManager = licenseManager;

        // The handler is not subscribed yet, so the many assignments in LoadSettings cause no
        // saves, although their partial change hooks still run.
        LoadSettings();
        
        // SystemParameters reports the screen in device-independent units. For example, a
        // 2560-pixel-wide screen at 150% scaling gives 1706. Writing the backing fields directly
        // raises no change notification.
        if (RegionWidth == 1280 && RegionHeight == 720)
        {
            // Default to Full Screen dimensions on initialization
            regionWidth = (int)SystemParameters.PrimaryScreenWidth;
            regionHeight = (int)SystemParameters.PrimaryScreenHeight;
        }

        if (string.IsNullOrWhiteSpace(OutputPath))
        {
            // This writes the field rather than the property, so no OutputFormat hook or
            // notification runs here.
            outputPath = GenerateDefaultOutputPath(OutputFormat);
        }

        // These calls come after LoadSettings, so saved device ids can be matched and
        // RefreshLibrary lists the folder of the final OutputPath. CheckForUpdates returns at its
        // first await.
        CheckForUpdates();
        LoadAudioDevices();
        LoadWebcams();
        RefreshLibrary();
        UpdateLicenseProfile();

        // Set initial cursor highlight colors and click effect opacity
        _cursorOverlayService.SetColors(CursorCircleColorHex, ClickEffectColorHex, RightClickEffectColorHex, HighlightOpacity);
        
        // The loop runs for the life of the view model and is not awaited here.
        _ = UpdateElapsedLoopAsync();
        
        // Refresh the license profile shortly after startup, on the UI thread like every other
        // change that auto-saves the settings.
        _ = Task.Delay(1500).ContinueWith(_ =>
        {
            System.Windows.Application.Current.Dispatcher.Invoke(UpdateLicenseProfile);
        });

        // Subscribe all general property modifications to save automatically
        this.PropertyChanged += OnPropertyChangedSaveSettings;
    }

    /// <summary>
    /// Each value goes through its property, so the partial hooks fire in this order.
    /// SelectedQuality may rewrite BitrateKbps before the saved bitrate is assigned, and
    /// OutputFormat may rewrite OutputPath before the saved path is applied. RunOnStartup rewrites
    /// the registry value when it changes.
    /// </summary>
    private void LoadSettings()
    {
        var s = _settingsService.LoadSettings();
        Fps = s.Fps;
        // SelectedQuality must come before BitrateKbps. For example, saved "Custom" with 8000
        // leaves the hook idle, and then 8000 is assigned.
        SelectedQuality = s.SelectedQuality;
        BitrateKbps = s.BitrateKbps;
        UseMic = s.UseMic;
        UseSystemAudio = s.UseSystemAudio;
        SelectedMicrophoneId = s.SelectedMicrophoneId;
        SelectedSpeakerId = s.SelectedSpeakerId;
        StartMinimized = s.StartMinimized;
        RunOnStartup = s.RunOnStartup;
        UseWebcamOverlay = s.UseWebcamOverlay;
        SelectedWebcamId = s.SelectedWebcamId;
        WebcamPosition = s.WebcamPosition;
        AddLogoToVideo = s.AddLogoToVideo;
        LogoFilePath = s.LogoFilePath;
        LogoPosition = s.LogoPosition;
        LogoOpacity = s.LogoOpacity;
        AddTextToVideo = s.AddTextToVideo;
        OverlayText = s.OverlayText;
        TextPosition = s.TextPosition;
        ShowCursor = s.ShowCursor;
        HighlightClicks = s.HighlightClicks;
        CursorCircleEnabled = s.CursorCircleEnabled;
        RecordKeystrokes = s.RecordKeystrokes;
        CursorCircleColorHex = s.CursorCircleColorHex;
        ClickEffectColorHex = s.ClickEffectColorHex;
        RightClickEffectColorHex = s.RightClickEffectColorHex;
        HighlightOpacity = s.HighlightOpacity;
        // When OutputFormat changes here, its hook rebuilds the codec lists and may derive a path
        // from the current OutputPath.
        OutputFormat = s.OutputFormat;
        VideoCodec = s.VideoCodec;
        AudioCodec = s.AudioCodec;
        AudioBitrateKbps = s.AudioBitrateKbps;
        AudioChannels = s.AudioChannels;
        AudioFrequencyHz = s.AudioFrequencyHz;
        KeystrokePosition = s.KeystrokePosition;
        // A blank saved path keeps whatever path is already set.
        if (!string.IsNullOrWhiteSpace(s.OutputPath))
        {
            OutputPath = s.OutputPath;
        }
        RecordHotkeyText = s.RecordHotkeyText;
        RecordModifier = s.RecordModifier;
        RecordKey = s.RecordKey;
        UseRecordHotkey = s.UseRecordHotkey;
        PauseHotkeyText = s.PauseHotkeyText;
        PauseModifier = s.PauseModifier;
        PauseKey = s.PauseKey;
        UsePauseHotkey = s.UsePauseHotkey;
        // The hook runs only when the value differs from the default "mp4", so this explicit call
        // fills the lists when the saved format is also "mp4".
        UpdateAvailableCodecs(OutputFormat);
    }

    /// <summary>
    /// Any format other than mp4 or avi, mkv included, leaves both lists empty and VideoCodec and
    /// AudioCodec unchanged.
    /// </summary>
    private void UpdateAvailableCodecs(string format)
    {
        AvailableVideoCodecs.Clear();
        AvailableAudioCodecs.Clear();

        if (format.Equals("mp4", StringComparison.OrdinalIgnoreCase))
        {
            AvailableVideoCodecs.Add("H264 (CPU)");
            AvailableVideoCodecs.Add("H264 (NVIDIA® NVENC)");
            AvailableVideoCodecs.Add("HEVC (NVIDIA® NVENC)");
            AvailableVideoCodecs.Add("H264 (AMD VCE)");
            AvailableVideoCodecs.Add("HEVC (AMD VCE)");
            AvailableVideoCodecs.Add("MPEG-4");
            
            AvailableAudioCodecs.Add("AAC");
            
            // For example, a saved "MPEG-1" is not on the mp4 list and becomes "H264 (CPU)".
            if (!AvailableVideoCodecs.Contains(VideoCodec)) VideoCodec = "H264 (CPU)";
            if (!AvailableAudioCodecs.Contains(AudioCodec)) AudioCodec = "AAC";
        }
        else if (format.Equals("avi", StringComparison.OrdinalIgnoreCase))
        {
            AvailableVideoCodecs.Add("H264 (NVIDIA® NVENC)");
            AvailableVideoCodecs.Add("H264 (CPU)");
            AvailableVideoCodecs.Add("MPEG-1");
            AvailableVideoCodecs.Add("Motion JPEG");
            AvailableVideoCodecs.Add("YV12");
            AvailableVideoCodecs.Add("RGB24");
            
            AvailableAudioCodecs.Add("MP3");
            AvailableAudioCodecs.Add("PCM");
            
            if (!AvailableVideoCodecs.Contains(VideoCodec)) VideoCodec = "H264 (CPU)";
            // Switching from mp4 with "AAC" to avi falls back to "MP3", because AAC is not on the
            // avi list.
            if (!AvailableAudioCodecs.Contains(AudioCodec)) AudioCodec = "MP3";
        }
    }

    /// <summary>
    /// This runs on every PropertyChanged event except the three names below, DownloadProgress and
    /// the license display fields included, and each run writes a complete settings snapshot.
    /// </summary>
    private void OnPropertyChangedSaveSettings(object? sender, PropertyChangedEventArgs e)
    {
        // Ignore rapid ticker properties to save CPU/IO
        if (e.PropertyName == "Elapsed" || e.PropertyName == "Status" || e.PropertyName == "CurrentTab")
        {
            return;
        }

        // A full snapshot is built each time, so one changed field saves every value together.
        var s = new AppSettings
        {
            Fps = Fps,
            SelectedQuality = SelectedQuality,
            BitrateKbps = BitrateKbps,
            UseMic = UseMic,
            UseSystemAudio = UseSystemAudio,
            SelectedCaptureMode = SelectedCaptureMode,
            SelectedMicrophoneId = SelectedMicrophoneId,
            SelectedSpeakerId = SelectedSpeakerId,
            UseWebcamOverlay = UseWebcamOverlay,
            ShowCursor = ShowCursor,
            HighlightClicks = HighlightClicks,
            CursorCircleEnabled = CursorCircleEnabled,
            CursorCircleColorHex = CursorCircleColorHex,
            ClickEffectColorHex = ClickEffectColorHex,
            RightClickEffectColorHex = RightClickEffectColorHex,
            HighlightOpacity = HighlightOpacity,
            RecordKeystrokes = RecordKeystrokes,
            KeystrokePosition = KeystrokePosition,
            SelectedWebcamId = SelectedWebcamId,
            WebcamPosition = WebcamPosition,
            AddLogoToVideo = AddLogoToVideo,
            LogoFilePath = LogoFilePath,
            LogoPosition = LogoPosition,
            LogoOpacity = LogoOpacity,
            AddTextToVideo = AddTextToVideo,
            OverlayText = OverlayText,
            TextPosition = TextPosition,
            OutputFormat = OutputFormat,
            VideoCodec = VideoCodec,
            AudioCodec = AudioCodec,
            AudioBitrateKbps = AudioBitrateKbps,
            AudioChannels = AudioChannels,
            AudioFrequencyHz = AudioFrequencyHz,
            OutputPath = OutputPath,
            StartMinimized = StartMinimized,
            RunOnStartup = RunOnStartup,
            RecordHotkeyText = RecordHotkeyText,
            RecordModifier = RecordModifier,
            RecordKey = RecordKey,
            UseRecordHotkey = UseRecordHotkey,
            PauseHotkeyText = PauseHotkeyText,
            PauseModifier = PauseModifier,
            PauseKey = PauseKey,
            UsePauseHotkey = UsePauseHotkey
        };

        _settingsService.SaveSettings(s);
    }

    /// <summary>
    /// Takes the floating frame's current region into RegionX/Y/Width/Height, for a recording or
    /// a screenshot in Region mode. Without a frame the Region values stay as they are.
    /// </summary>
    public void UpdateRegionFromSelection()
    {
        var r = _regionSelectionService.GetCurrentRegion();
        if (r.HasValue)
        {
            // TransformToDevice gives the ratio of device pixels to WPF units; without a
            // presentation source, 1.0 is used. For example, a frame at X 100, width 301, scale
            // 1.25 gives X 125 and width 376.
            var source = PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow);
            double dpiScaleX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            double dpiScaleY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;
            
            RegionX = (int)(r.Value.X * dpiScaleX);
            RegionY = (int)(r.Value.Y * dpiScaleY);
            int w = (int)(r.Value.Width * dpiScaleX);
            int h = (int)(r.Value.Height * dpiScaleY);

            // Odd pixel sizes drop by one. For example, a height of 201 at 1.25 gives 251, which
            // becomes 250.
            if (w % 2 != 0) w--;
            if (h % 2 != 0) h--;

            RegionWidth = w;
            RegionHeight = h;
        }
    }

    /// <summary>
    /// Bounds are settled by mode: window frame, floating frame or primary screen. The sizes are
    /// made even, and options are built and handed to the orchestrator. Overlays and Status follow
    /// only when the start succeeds.
    /// </summary>
    [RelayCommand]
    private async Task StartAsync()
    {
        // Window mode takes the target window's current bounds
        if (SelectedCaptureMode == "Window" && TargetWindowHandle != IntPtr.Zero)
        {
            // DWMWA_EXTENDED_FRAME_BOUNDS gives the visible frame without the invisible resize
            // borders that GetWindowRect includes.
            var hr = WindowHelper.DwmGetWindowAttribute(
                TargetWindowHandle, 
                WindowHelper.DWMWA_EXTENDED_FRAME_BOUNDS, 
                out var rect, 
                Marshal.SizeOf<WindowHelper.RectStruct>());
                
            // A non-zero HRESULT means the DWM query failed, so the plain window rectangle is used
            // instead.
            if (hr != 0)
            {
                WindowHelper.GetWindowRect(TargetWindowHandle, out rect);
            }
            
            // The window's bounds are device pixels, so the primary screen is taken in pixels too.
            int screenWidth = System.Windows.Forms.Screen.PrimaryScreen!.Bounds.Width;
            int screenHeight = System.Windows.Forms.Screen.PrimaryScreen!.Bounds.Height;
            
            // A window partly off the left or top edge starts at 0. With Window mode and no
            // handle, this whole block is skipped and the earlier Region values are passed on.
            RegionX = Math.Max(0, rect.Left);
            RegionY = Math.Max(0, rect.Top);
            // For example, on a 1920-pixel-wide screen, a window at Left 1800 with Width 300 is
            // cut to 120.
            int w = rect.Width;
            int h = rect.Height;
            
            // Clamp bounds within primary display dimensions to avoid multi-monitor security errors
            if (RegionX + w > screenWidth) w = screenWidth - RegionX;
            if (RegionY + h > screenHeight) h = screenHeight - RegionY;
            
            // Ensure even dimensions for FFmpeg video encoder alignments
            if (w % 2 != 0) w--;
            if (h % 2 != 0) h--;
            
            // When the window lies beyond the screen, w can go negative, for example 1920 - 2000 =
            // -80. The Math.Max calls keep at least 2×2.
            RegionWidth = Math.Max(2, w);
            RegionHeight = Math.Max(2, h);
        }
        else if (IsRegionMode)
        {
            // Region and AroundMouse take the floating frame's bounds when a frame exists;
            // otherwise the earlier Region values remain.
            UpdateRegionFromSelection();
        }

        // A "Yes" answer switches the mode to FullScreen and continues; a "No" answer returns
        // without starting anything.
        if (SelectedCaptureMode == "None")
        {
            var useFullScreen = NotificationWindow.ShowYesNo("You can't start recording because the recording mode is not selected.\n\nDo you want to select 'Screen Recording Mode' in order to start recording?", "Bandicam Style", null);
            if (useFullScreen)
            {
                SelectedCaptureMode = "FullScreen";
                Status = "Mode: FullScreen. Ready to record.";
            }
            else
            {
                return;
            }
        }

        // Full screen takes the primary screen's size in device pixels, whatever an earlier area
        // or around-mouse size left in the Region values.
        if (ParseCaptureMode(SelectedCaptureMode) == RecordingMode.FullScreen)
        {
            var bounds = System.Windows.Forms.Screen.PrimaryScreen!.Bounds;
            (RegionX, RegionY, RegionWidth, RegionHeight) = (0, 0, bounds.Width, bounds.Height);
        }

        // libx264's yuv420p needs even sizes; the custom around-mouse size from Settings can be odd.
        RegionWidth -= RegionWidth % 2;
        // x % 2 is 0 or 1 for non-negative sizes, so 721 drops to 720 and 720 stays as it is.
        RegionHeight -= RegionHeight % 2;

        // Collect config parameters into Domain layer options
        var options = new RecordingOptions
        {
            FramesPerSecond = Fps,
            Quality = ParseQuality(SelectedQuality),
            Mode = ParseCaptureMode(SelectedCaptureMode),
            VideoBitrateKbps = ResolveBitrateForQuality(),
            CaptureMicrophone = UseMic,
            CaptureSystemAudio = UseSystemAudio,
            MicrophoneDeviceId = SelectedMicrophoneId,
            SystemAudioDeviceId = SelectedSpeakerId,
            RegionX = RegionX,
            RegionY = RegionY,
            RegionWidth = RegionWidth,
            RegionHeight = RegionHeight,
            EnableWebcamOverlay = UseWebcamOverlay,
            ShowCursor = ShowCursor,
            HighlightClicks = HighlightClicks,
            Container = OutputFormat,
            TargetWindowTitle = TargetWindowTitle,
            IsTrial = LicenseManager.IsTrial,
            OutputPath = OutputPath
        };

        // Trigger Orchestrator capture pipeline
        try 
        {
            // The orchestrator is awaited before anything else, so an exception skips every
            // overlay and leaves Status out of "Recording".
            await _orchestrator.StartAsync(options, CancellationToken.None);

            // Start visual overlays
            if (CursorCircleEnabled || HighlightClicks)
            {
                _cursorOverlayService.SetColors(CursorCircleColorHex, ClickEffectColorHex, RightClickEffectColorHex, HighlightOpacity);
                _cursorOverlayService.Start(CursorCircleEnabled, HighlightClicks);
            }

            if (RecordKeystrokes)
            {
                _keystrokeOverlayService.UpdatePosition(KeystrokePosition);
                _keystrokeOverlayService.Start();
            }

            if (AddLogoToVideo)
            {
                // The logo and text settings are sent to the static overlay before its single
                // Start call below.
                _staticOverlayService.UpdateLogo(true, LogoFilePath, LogoOpacity, LogoPosition);
            }

            if (AddTextToVideo)
            {
                _staticOverlayService.UpdateText(true, OverlayText, TextPosition);
            }

            if (AddLogoToVideo || AddTextToVideo)
            {
                // One Start covers the logo, the text, or both.
                _staticOverlayService.Start();
            }

            // An empty webcam id skips the overlay even when the overlay is enabled.
            if (UseWebcamOverlay && !string.IsNullOrWhiteSpace(SelectedWebcamId))
            {
                _webcamOverlayService.UpdatePosition(WebcamPosition);
                _webcamOverlayService.Start(SelectedWebcamId);
            }

            if (IsRegionMode)
            {
                // The floating frame is told that recording began, so it can show its recording
                // state.
                _regionSelectionService.IndicateRecordingState(true);
            }

            // Restart sets the count back to zero for a new recording. Pause and resume only stop
            // and start it.
            _stopwatch.Restart();
            // Status is set last, so CanRecord and CanStop change only after a successful start.
            Status = "Recording";
        }
        catch (FileNotFoundException)
        {
            // A missing executable surfaces as FileNotFoundException from the orchestrator. Any
            // partial start is then stopped, with its errors swallowed.
            Status = "Error: FFmpeg not found!";
            NotificationWindow.Show("FFmpeg executable not found. Please ensure ffmpeg is bundled correctly.", "Error");
            try
            {
                await _orchestrator.StopAsync(CancellationToken.None);
            }
            catch { }
        }
        catch (Exception ex)
        {
            Status = "Error starting recording.";
            NotificationWindow.Show("Failed to start recording:\n" + ex.Message, "Recording Error");
            // In this path the stop is not awaited, and its result is discarded.
            _ = _orchestrator.StopAsync(CancellationToken.None);
        }
    }

    [RelayCommand]
    private async Task PauseAsync()
    {
        // Every overlay is stopped, whichever were running. Stopping the stopwatch keeps its
        // total, so Elapsed freezes during the pause.
        await _orchestrator.PauseAsync(CancellationToken.None);
        _cursorOverlayService.Stop();
        _keystrokeOverlayService.Stop();
        _staticOverlayService.Stop();
        _webcamOverlayService.Stop();
        _stopwatch.Stop();
        Status = "Paused";
    }

    [RelayCommand]
    private async Task ResumeAsync()
    {
        // The orchestrator resumes first. The static overlay then gets only Start, without
        // UpdateLogo or UpdateText, and the webcam overlay gets no UpdatePosition call.
        await _orchestrator.ResumeAsync(CancellationToken.None);

        // Resume visual overlays
        if (CursorCircleEnabled || HighlightClicks)
        {
            _cursorOverlayService.SetColors(CursorCircleColorHex, ClickEffectColorHex, RightClickEffectColorHex, HighlightOpacity);
            _cursorOverlayService.Start(CursorCircleEnabled, HighlightClicks);
        }

        if (RecordKeystrokes)
        {
            _keystrokeOverlayService.UpdatePosition(KeystrokePosition);
            _keystrokeOverlayService.Start();
        }

        if (AddLogoToVideo || AddTextToVideo)
        {
            _staticOverlayService.Start();
        }

        if (UseWebcamOverlay && !string.IsNullOrWhiteSpace(SelectedWebcamId))
        {
            _webcamOverlayService.Start(SelectedWebcamId);
        }

        _stopwatch.Start(); // Elapsed is total duration of recording sessions
        Status = "Recording";
    }

    [RelayCommand]
    private async Task StopAsync()
    {
        // The orchestrator stop is awaited before overlays and the stopwatch are stopped, and then
        // Status goes through "Finalizing Mux..." to "Idle".
        await _orchestrator.StopAsync(CancellationToken.None);
        _cursorOverlayService.Stop();
        _keystrokeOverlayService.Stop();
        _staticOverlayService.Stop();
        _webcamOverlayService.Stop();
        _stopwatch.Stop();
        Status = "Finalizing Mux...";
        
        var currentDir = Path.GetDirectoryName(OutputPath);
        // A fresh, time-stamped name in the same folder keeps the next recording from reusing the
        // path just written.
        OutputPath = GenerateDefaultOutputPath(OutputFormat, currentDir);

        // Refresh library video gallery on stop
        RefreshLibrary();

        // This clears the recording state that StartAsync set on the floating frame.
        if (IsRegionMode)
        {
            _regionSelectionService.IndicateRecordingState(false);
        }

        Status = "Idle";
    }

    [RelayCommand]
    private void PickLogo()
    {
        // A cancelled dialog leaves LogoFilePath unchanged.
        var dialog = new OpenFileDialog
        {
            Filter = "Image Files|*.png;*.jpg;*.jpeg;*.bmp|All Files|*.*",
            Title = "Select Logo Image"
        };

        if (dialog.ShowDialog() == true)
        {
            LogoFilePath = dialog.FileName;
        }
    }

    [RelayCommand]
    private void QuickPreview()
    {
        // This opens the output folder through the shell. It does nothing when the folder is
        // missing, and exceptions are swallowed.
        try
        {
            var dir = Path.GetDirectoryName(OutputPath);
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
            {
                Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true, Verb = "open" });
            }
        }
        catch { }
    }

    [RelayCommand]
    private void BrowseOutput()
    {
        // The dialog starts in the current output folder, or in My Videos when that folder does
        // not exist.
        var dialog = new SaveFileDialog
        {
            Title = "Select output video file",
            Filter = "Video Files|*.mp4;*.mkv|MP4|*.mp4|MKV|*.mkv|All files|*.*",
            FileName = Path.GetFileName(OutputPath),
            InitialDirectory = Directory.Exists(Path.GetDirectoryName(OutputPath))
                ? Path.GetDirectoryName(OutputPath)
                : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            AddExtension = true,
            OverwritePrompt = true
        };

        if (dialog.ShowDialog() == true)
        {
            OutputPath = dialog.FileName;
            var selectedExt = Path.GetExtension(dialog.FileName).TrimStart('.').ToLowerInvariant();
            // Only mp4 and mkv change OutputFormat. Its hook then rebuilds the same folder, name
            // and extension, so OutputPath ends up where the user chose.
            if (selectedExt == "mp4" || selectedExt == "mkv")
            {
                OutputFormat = selectedExt;
            }
        }
    }

    /// <summary>
    /// A blank or missing folder falls back to My Videos. The file name holds the local time to the
    /// second.
    /// </summary>
    private static string GenerateDefaultOutputPath(string format, string? baseDir = null)
    {
        var dir = baseDir;
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            dir = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        }

        // Anything but "mkv", including "avi", becomes ".mp4".
        var normalized = format.Trim().ToLowerInvariant() == "mkv" ? "mkv" : "mp4";
        return Path.Combine(dir, $"ScreenRecord_{DateTime.Now:yyyyMMdd_HHmmss}.{normalized}");
    }

    /// <summary>
    /// Runs after LoadSettings. A restored microphone or speaker stays while it is still listed;
    /// otherwise the first active one is taken, or none when there is none, so that recording
    /// skips that source. Webcams only fill a blank selection.
    /// </summary>
    private void LoadAudioDevices()
    {
        // NAudio's enumerator lists only active endpoints here: Capture for microphones and Render
        // for speakers. The using statement disposes it at the end of the method.
        using var enumerator = new MMDeviceEnumerator();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        {
            Microphones.Add(new AudioDeviceItem(device.ID, device.FriendlyName));
        }

        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            Speakers.Add(new AudioDeviceItem(device.ID, device.FriendlyName));
        }

        // For example, a saved id whose device is gone becomes the first listed id, and with no
        // devices at all it becomes an empty string.
        SelectedMicrophoneId = (Microphones.FirstOrDefault(d => d.Id == SelectedMicrophoneId) ?? Microphones.FirstOrDefault())?.Id ?? string.Empty;
        SelectedSpeakerId = (Speakers.FirstOrDefault(d => d.Id == SelectedSpeakerId) ?? Speakers.FirstOrDefault())?.Id ?? string.Empty;
    }

    /// <summary>
    /// The list is cleared first, so calling this again does not duplicate entries. The webcam
    /// entries reuse the AudioDeviceItem type.
    /// </summary>
    private void LoadWebcams()
    {
        Webcams.Clear();
        try
        {
            // AForge's DirectShow collection lists video input devices. The moniker string serves
            // as the id that the webcam overlay is started with.
            var webcamsDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            foreach (FilterInfo device in webcamsDevices)
            {
                Webcams.Add(new AudioDeviceItem(device.MonikerString, device.Name));
            }

            // A saved webcam id is kept even when it no longer appears in the list.
            if (Webcams.Count > 0 && string.IsNullOrWhiteSpace(SelectedWebcamId))
            {
                SelectedWebcamId = Webcams[0].Id;
            }
        }
        catch (Exception)
        {
            // Ignore webcam enumeration issues
        }
    }

    /// <summary>
    /// These bitrates match OnSelectedQualityChanged. Anything else, "Custom" included, uses
    /// BitrateKbps.
    /// </summary>
    private int ResolveBitrateForQuality()
    {
        if (SelectedQuality.Equals("Low", StringComparison.OrdinalIgnoreCase)) return 2500;
        if (SelectedQuality.Equals("Medium", StringComparison.OrdinalIgnoreCase)) return 6000;
        if (SelectedQuality.Equals("High", StringComparison.OrdinalIgnoreCase)) return 10000;
        return BitrateKbps;
    }

    /// <summary>
    /// Unknown text maps to Medium, the same default that ResolveBitrateForQuality's fixed values
    /// follow.
    /// </summary>
    private static QualityPreset ParseQuality(string value)
    {
        if (value.Equals("Low", StringComparison.OrdinalIgnoreCase)) return QualityPreset.Low;
        if (value.Equals("High", StringComparison.OrdinalIgnoreCase)) return QualityPreset.High;
        if (value.Equals("Custom", StringComparison.OrdinalIgnoreCase)) return QualityPreset.Custom;
        return QualityPreset.Medium;
    }

    /// <summary>
    /// "None", "FullScreen" and any unknown name map to FullScreen. StartAsync has already handled
    /// "None". "AudioOnly" records no video, only the audio files.
    /// </summary>
    private static RecordingMode ParseCaptureMode(string value)
    {
        if (value.Equals("Region", StringComparison.OrdinalIgnoreCase)) return RecordingMode.Region;
        if (value.Equals("Window", StringComparison.OrdinalIgnoreCase)) return RecordingMode.Window;
        if (value.Equals("AroundMouse", StringComparison.OrdinalIgnoreCase)) return RecordingMode.AroundMouse;
        if (value.Equals("AudioOnly", StringComparison.OrdinalIgnoreCase)) return RecordingMode.AudioOnly;
        return RecordingMode.FullScreen;
    }

    /// <summary>
    /// The hook runs after the new value is stored. For the three presets it overwrites
    /// BitrateKbps, which in turn triggers an auto-save.
    /// </summary>
    partial void OnSelectedQualityChanged(string value)
    {
        if (value.Equals("Low", StringComparison.OrdinalIgnoreCase)) BitrateKbps = 2500;
        else if (value.Equals("Medium", StringComparison.OrdinalIgnoreCase)) BitrateKbps = 6000;
        else if (value.Equals("High", StringComparison.OrdinalIgnoreCase)) BitrateKbps = 10000;
        // Custom mode keeps existing BitrateKbps untouched
        OnPropertyChanged(nameof(IsCustomQuality));
    }

    /// <summary>
    /// Any mode other than Region closes the floating toolbar and hides the outline. Choosing
    /// Region opens the toolbar and wires its buttons to this view model's commands.
    /// </summary>
    partial void OnSelectedCaptureModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsRegionMode));

        // Hide outline and close HUD if changing away from Region mode
        if (!value.Equals("Region", StringComparison.OrdinalIgnoreCase))
        {
            _regionSelectionService.CloseFloatingRegion();
            // Hiding the outline is queued on the dispatcher rather than run inline.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() => _cursorOverlayService.HideRegionOutline());
            return;
        }

        _regionSelectionService.OpenFloatingRegion(
            onRecordClicked: (rect) =>
            {
                // These coordinates are used as the callback gives them. StartAsync, reached
                // through StartCommand, calls UpdateRegionFromSelection in Region mode, which
                // replaces them with scaled values whenever the service reports a region.
                RegionX = (int)Math.Max(0, rect.X);
                RegionY = (int)Math.Max(0, rect.Y);
                
                // Ensure width and height are even numbers for FFmpeg video codecs
                int w = (int)Math.Max(16, rect.Width);
                int h = (int)Math.Max(16, rect.Height);
                // For example, a width of 10.4 becomes 16, and 333.9 becomes 333 and then 332.
                if (w % 2 != 0) w--;
                if (h % 2 != 0) h--;
                
                RegionWidth = w;
                RegionHeight = h;
                
                // Trigger recording immediately!
                _ = StartCommand.ExecuteAsync(null);
            },
            onStopClicked: () =>
            {
                // The toolbar's stop goes through the same command as the main window, so overlays
                // and the output path are handled the same way.
                _ = StopCommand.ExecuteAsync(null);
            },
            onDrawClicked: () =>
            {
                // This flips IsDrawingModeActive.
                ToggleDrawingModeCommand.Execute(null);
            },
            onScreenshotClicked: () =>
            {
                // This only raises RequestScreenshot.
                ScreenshotCommand.Execute(null);
            },
            onCloseClicked: () =>
            {
                // The check runs later on the dispatcher, against the mode and Status at that
                // moment.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    // Closing the toolbar only falls back to FullScreen while not recording.
                    // During a recording, paused or not, Region mode and its indicator stay.
                    if (SelectedCaptureMode == "Region" && Status != "Recording" && Status != "Paused")
                    {
                        SelectedCaptureMode = "FullScreen";
                    }
                });
            });
    }

    /// <summary>
    /// This runs on every change, including the one LoadSettings makes. True writes the current
    /// executable under the per-user Run key; false removes the value.
    /// </summary>
    partial void OnRunOnStartupChanged(bool value)
    {
        try
        {
            // The second argument opens the key for writing. A null key means it does not exist,
            // and then nothing is done.
            using var key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if (key != null)
            {
                const string appName = "RecoScreenRecorder";
                if (value)
                {
                    string exePath = Process.GetCurrentProcess().MainModule?.FileName;
                    if (exePath != null)
                    {
                        // The path is quoted so that a folder with spaces is read as one path.
                        key.SetValue(appName, $"\"{exePath}\"");
                    }
                }
                else
                {
                    // The false argument means a missing value raises no exception.
                    key.DeleteValue(appName, false);
                }
            }
        }
        catch (Exception)
        {
            // Fallback or ignore if registry access is restricted
        }
    }

    /// <summary>
    /// Each colour or opacity hook resends all four values, replacing only the one that changed.
    /// </summary>
    partial void OnCursorCircleColorHexChanged(string value)
    {
        _cursorOverlayService.SetColors(value, ClickEffectColorHex, RightClickEffectColorHex, HighlightOpacity);
    }

    partial void OnClickEffectColorHexChanged(string value)
    {
        _cursorOverlayService.SetColors(CursorCircleColorHex, value, RightClickEffectColorHex, HighlightOpacity);
    }

    partial void OnRightClickEffectColorHexChanged(string value)
    {
        _cursorOverlayService.SetColors(CursorCircleColorHex, ClickEffectColorHex, value, HighlightOpacity);
    }

    partial void OnHighlightOpacityChanged(int value)
    {
        _cursorOverlayService.SetColors(CursorCircleColorHex, ClickEffectColorHex, RightClickEffectColorHex, value);
    }

    /// <summary>
    /// On cancel, PickHexColor returns the current value, so the setter raises no change and the
    /// explicit SetColors call still resends the colours.
    /// </summary>
    [RelayCommand]
    private void PickCursorCircleColor()
    {
        var hex = PickHexColor(CursorCircleColorHex);
        if (!string.IsNullOrWhiteSpace(hex))
        {
            CursorCircleColorHex = hex;
            _cursorOverlayService.SetColors(CursorCircleColorHex, ClickEffectColorHex, RightClickEffectColorHex, HighlightOpacity);
        }
    }

    [RelayCommand]
    private void PickClickEffectColor()
    {
        var hex = PickHexColor(ClickEffectColorHex);
        if (!string.IsNullOrWhiteSpace(hex))
        {
            ClickEffectColorHex = hex;
            _cursorOverlayService.SetColors(CursorCircleColorHex, ClickEffectColorHex, RightClickEffectColorHex, HighlightOpacity);
        }
    }

    [RelayCommand]
    private void PickRightClickEffectColor()
    {
        var hex = PickHexColor(RightClickEffectColorHex);
        if (!string.IsNullOrWhiteSpace(hex))
        {
            RightClickEffectColorHex = hex;
            _cursorOverlayService.SetColors(CursorCircleColorHex, ClickEffectColorHex, RightClickEffectColorHex, HighlightOpacity);
        }
    }

    /// <summary>
    /// The settings window is modal and shares this view model, so edits there go through the same
    /// hooks and auto-save.
    /// </summary>
    [RelayCommand]
    private void OpenSettings()
    {
        var settingsWindow = new SettingsWindow
        {
            DataContext = this,
            Owner = System.Windows.Application.Current.MainWindow
        };

        settingsWindow.ShowDialog();
    }

    /// <summary>
    /// The dialog does not start on currentHex; that value is returned only when the user cancels.
    /// </summary>
    private static string PickHexColor(string currentHex)
    {
        using var colorDialog = new System.Windows.Forms.ColorDialog
        {
            AllowFullOpen = true,
            FullOpen = true
        };

        if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            var c = colorDialog.Color;
            // Each channel becomes two upper-case hex digits. For example, R 255, G 120, B 0 gives
            // "#FF7800".
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }

        return currentHex;
    }

    partial void OnOutputFormatChanged(string value)
    {
        // The codec lists are rebuilt for every format, before the path is checked.
        UpdateAvailableCodecs(value);

        var fmt = value.Trim().ToLowerInvariant();
        // For avi and other formats, the codec lists are updated but the path keeps its extension.
        if (fmt != "mp4" && fmt != "mkv")
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(OutputPath))
        {
            OutputPath = GenerateDefaultOutputPath(fmt);
            return;
        }

        var currentDir = Path.GetDirectoryName(OutputPath);
        var currentName = Path.GetFileNameWithoutExtension(OutputPath);
        // A path without a folder or file name is replaced by a fresh default in My Videos.
        if (string.IsNullOrWhiteSpace(currentDir) || string.IsNullOrWhiteSpace(currentName))
        {
            OutputPath = GenerateDefaultOutputPath(fmt);
            return;
        }

        // For example, clip.mp4 switched to mkv becomes clip.mkv in the same folder.
        OutputPath = Path.Combine(currentDir, $"{currentName}.{fmt}");
        RefreshLibrary();
    }

    /// <summary>
    /// WaitForNextTickAsync returns false once the timer is disposed and throws when _timerCts is
    /// cancelled. Either way the loop ends.
    /// </summary>
    private async Task UpdateElapsedLoopAsync()
    {
        try
        {
            while (await _timer.WaitForNextTickAsync(_timerCts.Token))
            {
                // The stopwatch stops during a pause, so this shows only recording time, for
                // example "00:01:05" after 65 seconds.
                Elapsed = _stopwatch.Elapsed.ToString(@"hh\:mm\:ss");
            }
        }
        catch (OperationCanceledException)
        {
            // Loop terminated gracefully
        }
    }

    /// <summary>
    /// Enum.TryParse is case-sensitive here. An unknown tab name is ignored, and CurrentTab stays
    /// as it is.
    /// </summary>
    [RelayCommand]
    private void SwitchTab(string tabName)
    {
        // Opening Library re-reads the folder, and opening About refreshes the license details.
        if (Enum.TryParse<AppTab>(tabName, out var tab))
        {
            CurrentTab = tab;
            if (tab == AppTab.Library)
            {
                RefreshLibrary();
            }
            else if (tab == AppTab.About)
            {
                UpdateLicenseProfile();
            }
        }
    }

    /// <summary>
    /// Only .mp4 and .mkv files in the output folder are listed, newest creation time first. A
    /// missing folder leaves the list empty.
    /// </summary>
    private void RefreshLibrary()
    {
        LibraryVideos.Clear();

        var currentDir = Path.GetDirectoryName(OutputPath);
        if (string.IsNullOrWhiteSpace(currentDir) || !Directory.Exists(currentDir))
        {
            return;
        }

        try
        {
            var dirInfo = new DirectoryInfo(currentDir);
            // Both extensions are read into one list and sorted together.
            var files = dirInfo.GetFiles("*.mp4").Concat(dirInfo.GetFiles("*.mkv")).OrderByDescending(f => f.CreationTime).ToList();

            foreach (var file in files)
            {
                // For example, 1,572,864 bytes is shown as "1.5MB".
                var sizeMb = file.Length / 1024.0 / 1024.0;
                LibraryVideos.Add(new VideoFileItem(file.FullName, file.Name, $"{sizeMb:F1}MB"));
            }
        }
        catch
        {
            // Ignore IO exceptions (folder not found, etc.)
        }
    }

    /// <summary>
    /// The shell opens the file with the app associated with its type. A missing file does nothing.
    /// </summary>
    [RelayCommand]
    private void PlayVideo(VideoFileItem item)
    {
        if (File.Exists(item.Path))
        {
            Process.Start(new ProcessStartInfo(item.Path) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// The entry leaves the list only after File.Delete succeeds. Any exception shows a
    /// notification and keeps the entry.
    /// </summary>
    [RelayCommand]
    private void DeleteVideo(VideoFileItem item)
    {
        try
        {
            if (File.Exists(item.Path))
            {
                File.Delete(item.Path);
                LibraryVideos.Remove(item);
            }
        }
        catch
        {
            NotificationWindow.Show("تعذر مسح الملف. قد يكون مفتوحاً في برنامج آخر أو قيد الاستخدام.", "تنبيه");
        }
    }

    /// <summary>
    /// Screenshot raises this event and does nothing more. With no subscriber, nothing happens.
    /// </summary>
    public event Action? RequestScreenshot;

    [RelayCommand]
    private void ToggleDrawingMode()
    {
        IsDrawingModeActive = !IsDrawingModeActive;
    }

    [RelayCommand]
    private void Screenshot()
    {
        RequestScreenshot?.Invoke();
    }

    /// <summary>
    /// CheckForUpdates sets this, and UpdateNowAsync sets the two download properties below. None
    /// of them is excluded from auto-save.
    /// </summary>
    [ObservableProperty]
    private bool updateAvailable;
    
    [ObservableProperty]
    private double downloadProgress;
    
    [ObservableProperty]
    private bool isDownloading;
    
    /// <summary>
    /// An empty value makes UpdateNowAsync return without doing anything.
    /// </summary>
    private string _updateUrl = string.Empty;

    /// <summary>
    /// There are three cases: a stored license fills all four fields; a trial without a license
    /// fills fixed trial text; otherwise only the customer name changes and the other fields keep
    /// their previous text.
    /// </summary>
    public void UpdateLicenseProfile()
    {
        IsTrialActive = LicenseManager.IsTrial;
        
        if (LicenseManager.TryGetCurrentLicense(out var data) && data != null)
        {
            // The "Trial Version" fallback contains "Trial", so MaskLicenseKey returns it
            // unchanged.
            LicenseKeyDisplay = MaskLicenseKey(data.LicenseId ?? "Trial Version");
            LicenseEmailDisplay = data.CustomerEmail ?? "N/A";
            LicenseCustomerName = data.CustomerName ?? "User";
            // A license without an expiry date is shown as "Lifetime".
            LicenseExpiryDisplay = data.ExpiresAtUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "Lifetime";
        }
        else if (IsTrialActive)
        {
            LicenseCustomerName = "نسخة تجريبية";
            LicenseEmailDisplay = "N/A";
            LicenseExpiryDisplay = "7 Days Limited";
            LicenseKeyDisplay = "Trial Mode";
        }
        else
        {
            LicenseCustomerName = "غير مسجل / جاري التحقق...";
        }
    }

    [RelayCommand]
    private void ShowRegistration()
    {
        // A sentinel value goes into Status instead of a window being opened here. It is none of
        // the recording states, so IsRecording, IsPaused and CanStop read false while it is set.
        Status = "SHOW_REGISTRATION_DIALOG";
    }

    /// <summary>
    /// Keys that are empty, contain "Trial" or are shorter than 10 characters are returned as they
    /// are.
    /// </summary>
    private string MaskLicenseKey(string key)
    {
        if (string.IsNullOrEmpty(key) || key.Contains("Trial") || key.Length < 10) return key;
        
        var parts = key.Split('-');
        if (parts.Length >= 4)
        {
            // For example, "ABCD-EFGH-IJKL-MNOP" becomes "ABCD-****-****-MNOP". Parts after the
            // fourth are dropped.
            return $"{parts[0]}-****-****-{parts[3]}";
        }
        
        if (key.Length > 8)
        {
            // A key without four dash parts keeps its first and last four characters. For example,
            // "ABCDEFGHIJKL" becomes "ABCD****IJKL".
            return $"{key.Substring(0, 4)}****{key.Substring(key.Length - 4)}";
        }
        
        return key;
    }
}
