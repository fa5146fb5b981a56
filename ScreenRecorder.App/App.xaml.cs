using System;
using System.Windows;
using ScreenRecorder.App.Services;
using ScreenRecorder.App.ViewModels;
using ScreenRecorder.Application;
using ScreenRecorder.Infrastructure;
using ScreenRecorder.Shared.Licensing;

namespace ScreenRecorder.App;

/// <summary>
/// Creates the services and the view model and shows the main window. The licence server and the
/// update feed are read from SCREENRECORDER_LICENSE_URL and SCREENRECORDER_UPDATE_URL, and default
/// to their stand-ins on this machine.
/// </summary>
public partial class App : System.Windows.Application
{
    private void OnStartup(object sender, StartupEventArgs e)
    {
        var orchestrator = new RecordingOrchestrator(
            new VideoCaptureService(), new AudioCaptureService(), new EncodingService(), new CrashRecoveryService());
        var viewModel = new MainViewModel(
            orchestrator,
            new CursorHighlightOverlayService(),
            new KeystrokeOverlayService(new GlobalKeyboardHookService()),
            new StaticOverlayService(),
            new WebcamOverlayService(),
            new RegionSelectionService(),
            new SettingsService(),
            new UpdateService(Environment.GetEnvironmentVariable("SCREENRECORDER_UPDATE_URL") ?? "http://localhost:5181/update.json"),
            new LicenseManager(Environment.GetEnvironmentVariable("SCREENRECORDER_LICENSE_URL") ?? "http://localhost:5180/"));
        MainWindow = new MainWindow(viewModel);
        MainWindow.Show();
    }
}
