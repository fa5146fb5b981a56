/*
 * Code-behind for the main recorder window. It links the view model's property changes to four
 * companion pieces: a tray icon, a mini control bar, a drawing overlay and a window outline. Menu
 * clicks become capture-mode and status values on the view model. Global hotkeys need a native
 * window handle, so they are built in OnLoaded and registered again from scratch by RefreshHotkeys
 * whenever a key or an enable flag changes. Minimizing hides the window into the tray and raises
 * the mini bar, and RestoreFromTray reverses this. Closing the window releases the companions and
 * shuts the application down.
 */
using ScreenRecorder.App.ViewModels;
using ScreenRecorder.App.Services;
using ScreenRecorder.App.Helpers;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Controls;
using System;
using System.Drawing;
using WinForms = System.Windows.Forms;

namespace ScreenRecorder.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null until OnLoaded, so every use goes through ?. and hotkey edits made before load only
    /// update the view model.
    /// </summary>
    private GlobalHotkeyService? _hotkeys;
    /// <summary>
    /// Created hidden in the constructor, shown while the main window is hidden and hidden again on
    /// restore.
    /// </summary>
    private WinForms.NotifyIcon? _notifyIcon;
    /// <summary>
    /// Shares this window's view model as its DataContext; set back to null once closed, and
    /// SwitchToMiniMode recreates it if needed.
    /// </summary>
    private MiniControlWindow? _miniWindow;
    private DrawingOverlayWindow? _drawingOverlay;
    /// <summary>
    /// Created lazily on the first specific-window pick and then reused; until then, status updates
    /// to it do nothing.
    /// </summary>
    private WindowOutlineWindow? _windowOutline;

    public MainViewModel ViewModel { get; }

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = ViewModel;

        // Register events after initialization
        Loaded += OnLoaded;
        Closed += OnClosed;
        Closing += OnClosing;
        StateChanged += OnStateChanged;

        CreateTrayIcon();
        CreateMiniWindow();
        CreateDrawingOverlay();

        ViewModel.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(ViewModel.Status))
            {
                if (ViewModel.Status == "SHOW_REGISTRATION_DIALOG")
                {
                    var licenseWin = new LicenseWindow(ViewModel.LicenseManager) { Owner = this };
                    // ShowDialog blocks until the dialog closes; only an accepted (true) result
                    // refreshes the license profile.
                    if (licenseWin.ShowDialog() == true)
                    {
                        ViewModel.UpdateLicenseProfile();
                    }
                    ViewModel.Status = "Idle";
                }
                else if (ViewModel.Status == "Recording") _windowOutline?.UpdateStatus(true);
                else _windowOutline?.UpdateStatus(false);
            }
            // FullScreen sends the window straight to mini mode. Every mode other than FullScreen
            // and Window stops the outline, so it keeps tracking only while Window is selected.
            if (e.PropertyName == nameof(ViewModel.SelectedCaptureMode))
            {
                if (ViewModel.SelectedCaptureMode == "FullScreen")
                {
                    SwitchToMiniMode();
                }
                else if (ViewModel.SelectedCaptureMode != "Window")
                {
                    _windowOutline?.StopFollowing();
                }
            }
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The native handle only exists once the window is loaded, which is why the hotkey service
        // is created here and not in the constructor.
        var handle = new WindowInteropHelper(this).Handle;
        _hotkeys = new GlobalHotkeyService(handle);
        RefreshHotkeys();

        if (ViewModel.StartMinimized)
        {
            ShowInTaskbar = false;
            // Setting Minimized raises StateChanged, so OnStateChanged hides the window and shows
            // the tray icon and mini bar.
            WindowState = WindowState.Minimized;
        }

        // The overlay's visibility follows IsDrawingModeActive. Toggling either hotkey's enable
        // flag re-registers the whole set.
        ViewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(ViewModel.IsDrawingModeActive))
            {
                if (ViewModel.IsDrawingModeActive) _drawingOverlay?.Show();
                else _drawingOverlay?.Hide();
            }
            if (args.PropertyName == nameof(ViewModel.UseRecordHotkey) || args.PropertyName == nameof(ViewModel.UsePauseHotkey))
            {
                RefreshHotkeys();
            }
        };

        ViewModel.RequestScreenshot += TakeScreenshot;
    }

    /// <summary>
    /// Disposing the hotkey service releases its registrations. When OnClosing has already run, the
    /// mini window and tray icon are null here and the later steps do nothing.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        _hotkeys?.Dispose();
        if (_miniWindow != null)
        {
            _miniWindow.Close();
            _miniWindow = null;
        }
        if (_notifyIcon != null)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }
    }

    /// <summary>
    /// The close is never cancelled, so closing the main window ends the whole application, hidden
    /// companion windows included.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_miniWindow != null)
        {
            _miniWindow.Close();
            _miniWindow = null;
        }
        if (_notifyIcon != null)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }
        System.Windows.Application.Current.Shutdown();
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnMinimizeClicked(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// A minimized window leaves the taskbar completely, so the tray icon and mini bar are the only
    /// ways back. Returning to Normal restores the taskbar button and hides the mini bar. Maximized
    /// matches neither branch.
    /// </summary>
    private void OnStateChanged(object sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            ShowInTaskbar = false;
            Hide();
            
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = true;
            }
            
            if (_miniWindow != null)
            {
                _miniWindow.ActivateMiniBar();
            }
        }
        else if (WindowState == WindowState.Normal)
        {
            ShowInTaskbar = true;
            
            if (_miniWindow != null && _miniWindow.IsVisible)
            {
                _miniWindow.Hide();
            }
        }
    }

    private void TakeScreenshot()
    {
        try
        {
            // Region mode captures the floating frame's current rectangle, taken in device pixels
            // as a recording takes it. Otherwise it captures the whole virtual
            // screen across all monitors, in device pixels, whose left and top edges can be
            // negative.
            if (ViewModel.IsRegionMode) ViewModel.UpdateRegionFromSelection();
            var region = ViewModel.IsRegionMode
                ? new System.Drawing.Rectangle(ViewModel.RegionX, ViewModel.RegionY, ViewModel.RegionWidth, ViewModel.RegionHeight)
                : WinForms.SystemInformation.VirtualScreen;
                
            // The bitmap matches the region's size. A zero width or height makes the Bitmap
            // constructor throw, which lands in the catch below.
            using var bmp = new System.Drawing.Bitmap(region.Width, region.Height);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                // Copies from screen coordinates into the bitmap's origin. With a second
                // 1920-pixel monitor to the left, VirtualScreen starts at X = -1920 with width
                // 3840, so the copy reads from (-1920, 0).
                g.CopyFromScreen(region.X, region.Y, 0, 0, bmp.Size);
            }
            
            // Saves next to the recording output when it has a directory part. "D:\Clips\rec.mp4"
            // gives "D:\Clips", while a bare "rec.mp4" yields an empty string and falls back to
            // the user's Videos folder.
            var outDir = System.IO.Path.GetDirectoryName(ViewModel.OutputPath) is { Length: > 0 } dir ? dir : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            var filename = $"Screenshot_{DateTime.Now:yyyyMMdd_HHmmss}.png";
            var outPath = System.IO.Path.Combine(outDir, filename);
            
            bmp.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
            ViewModel.Status = "Screenshot saved: " + filename;
        }
        catch (Exception)
        {
            // Any failure, from capture to save, ends in this fixed status message instead of an
            // exception.
            ViewModel.Status = "Failed to take screenshot.";
        }
    }

    // --- Tray Icon and Mini Mode implementation ---
    private void CreateTrayIcon()
    {
        // The icon comes from the running executable. Environment.ProcessPath can be null, and
        // then the executing assembly's location is used.
        var icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath 
                                              ?? System.Reflection.Assembly.GetExecutingAssembly().Location);
        _notifyIcon = new WinForms.NotifyIcon
        {
            Text = "Screen Recorder",
            Icon = icon,
            Visible = false
        };

        _notifyIcon.DoubleClick += (_, _) => RestoreFromTray();

        // Context menu
        var contextMenu = new WinForms.ContextMenuStrip();
        // Exit calls Application.Shutdown directly, without going through this window's Close.
        var exitItem = new WinForms.ToolStripMenuItem("Exit", null, (_, _) => 
        {
            System.Windows.Application.Current.Shutdown();
        });
        contextMenu.Items.Add(exitItem);
        _notifyIcon.ContextMenuStrip = contextMenu;
    }

    private void CreateMiniWindow()
    {
        _miniWindow = new MiniControlWindow
        {
            DataContext = ViewModel
        };
        // The mini bar's restore request takes the same path as a tray double-click.
        _miniWindow.RequestRestore += (_, _) => RestoreFromTray();
    }

    private void CreateDrawingOverlay()
    {
        _drawingOverlay = new DrawingOverlayWindow();
        // Clearing the flag triggers the handler set up in OnLoaded, which hides the overlay.
        _drawingOverlay.DrawingModeExited += (_, _) => ViewModel.IsDrawingModeActive = false;
    }

    private void RestoreFromTray()
    {
        // Show must come before setting Normal, so the window is visible when OnStateChanged
        // restores its taskbar button.
        Show();
        WindowState = WindowState.Normal;
        Activate();
        if (_notifyIcon != null) _notifyIcon.Visible = false;
        if (_miniWindow != null && _miniWindow.IsVisible) _miniWindow.Hide();

        // If not recording, reset selection so user can pick a new one
        if (ViewModel.Status != "Recording" && ViewModel.Status != "Paused")
        {
            ViewModel.SelectedCaptureMode = "None";
            ViewModel.Status = "Idle";
            _windowOutline?.StopFollowing();
        }
    }

    /// <summary>
    /// Unlike minimizing, this leaves WindowState as it is and only hides the window.
    /// </summary>
    private void SwitchToMiniMode()
    {
        Hide(); // Hide main full window
        if (_notifyIcon != null) _notifyIcon.Visible = true;
        
        // The mini window may have been closed and set to null, so it is rebuilt before
        // activation.
        if (_miniWindow == null) CreateMiniWindow();
        _miniWindow?.ActivateMiniBar();
    }

    private void OnModeSelectClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.ContextMenu != null)
        {
            // The window list is rebuilt every time the button opens the menu, so it reflects the
            // windows open at that moment.
            UpdateWindowListMenu(btn.ContextMenu);
            
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.IsOpen = true;
        }
    }

    private void UpdateWindowListMenu(ContextMenu menu)
    {
        foreach (var item in menu.Items)
        {
            // The submenu is found by the exact header text "Specific window". Only the first
            // match is filled, and the loop then returns.
            if (item is MenuItem mi && mi.Header.ToString() == "Specific window")
            {
                mi.Items.Clear();
                // If enumerating windows throws partway, the submenu keeps whatever items were
                // added before the failure.
                try
                {
                    var windows = WindowHelper.GetOpenWindows();
                    foreach (var win in windows)
                    {
                        var subItem = new MenuItem
                        {
                            Header = win.Title,
                            Tag = win,
                            ToolTip = "Process: " + win.ProcessName
                        };
                        // Each click handler captures its own win. The mode is set to "Window"
                        // first, so the constructor's handler does not stop the outline, and the
                        // target is then brought to the foreground.
                        subItem.Click += (s, e) =>
                        {
                            ViewModel.SelectedCaptureMode = "Window";
                            ViewModel.TargetWindowTitle = win.Title;
                            ViewModel.TargetWindowHandle = win.Handle;
                            ViewModel.TargetProcessName = win.ProcessName;
                            ViewModel.Status = "Ready to record Window: " + win.ProcessName;

                            if (_windowOutline == null) _windowOutline = new WindowOutlineWindow();
                            _windowOutline.StartFollowing(win.Handle);

                            WindowHelper.SetForegroundWindow(win.Handle);
                        };
                        mi.Items.Add(subItem);
                    }
                }
                catch { }
                return;
            }
        }
    }

    private void OnMenuSelectArea(object sender, RoutedEventArgs e)
    {
        ViewModel.SelectRegionCommand.Execute(null);
    }

    private void OnMenuFullscreen(object sender, RoutedEventArgs e)
    {
        ViewModel.SelectedCaptureMode = "FullScreen";
        ViewModel.Status = "Mode: FullScreen. Ready to record.";
    }

    private void OnMenuAroundMouse(object sender, RoutedEventArgs e)
    {
        ViewModel.SelectedCaptureMode = "AroundMouse";
        ViewModel.Status = $"Around mouse mode selected.";
    }

    private void OnAroundMouseSize(object sender, RoutedEventArgs e)
    {
        // Tag holds "WxH": "1280x720" splits into ["1280", "720"], giving w = 1280 and h = 720. A
        // tag such as "1280" or "axb" changes nothing.
        if (sender is MenuItem mi && mi.Tag is string sizeStr)
        {
            var parts = sizeStr.Split('x');
            if (parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h))
            {
                ViewModel.SelectedCaptureMode = "AroundMouse";
                ViewModel.RegionWidth = w;
                ViewModel.RegionHeight = h;
                ViewModel.Status = $"Around mouse mode: {w}x{h}";
            }
        }
    }

    private void OnAroundMouseCustomSize(object sender, RoutedEventArgs e)
    {
        ViewModel.SelectedCaptureMode = "AroundMouse";
        ViewModel.Status = "Custom Around mouse mode. Enter width/height in settings below.";
    }

    private void OnMenuSpecificWindow(object sender, RoutedEventArgs e)
    {
        ViewModel.SelectedCaptureMode = "Window";
        ViewModel.Status = "Mode: Window. Select a window to record.";
    }

    private void OnMenuAudioOnly(object sender, RoutedEventArgs e)
    {
        ViewModel.SelectedCaptureMode = "AudioOnly";
        ViewModel.Status = "Mode: Audio Only. No video will be recorded.";
    }

    private void OnRecordHotkeyPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Marking the event handled keeps the keystroke from being typed into the box.
        e.Handled = true;
        var modifiers = Keyboard.Modifiers;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Bare modifier presses are ignored, so the user can hold Ctrl or Shift before pressing
        // the main key.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            return;

        uint mod = 0;
        // These are RegisterHotKey modifier flags, Windows included as in the display text. For
        // example, Ctrl+Shift+R gives mod 0x0006.
        if ((modifiers & ModifierKeys.Control) == ModifierKeys.Control) mod |= 0x0002; // MOD_CONTROL
        if ((modifiers & ModifierKeys.Alt) == ModifierKeys.Alt) mod |= 0x0001;     // MOD_ALT
        if ((modifiers & ModifierKeys.Shift) == ModifierKeys.Shift) mod |= 0x0004;   // MOD_SHIFT
        if ((modifiers & ModifierKeys.Windows) == ModifierKeys.Windows) mod |= 0x0008; // MOD_WIN

        ViewModel.RecordModifier = mod;
        // RegisterHotKey expects a Win32 virtual-key code, so the WPF Key is converted.
        ViewModel.RecordKey = (uint)KeyInterop.VirtualKeyFromKey(key);

        // ModifierKeys.ToString lists flags in enum order, not press order. Ctrl+Shift+R displays
        // as "Control + Shift + R".
        var prefix = modifiers != ModifierKeys.None ? modifiers.ToString().Replace(", ", " + ") + " + " : "";
        ViewModel.RecordHotkeyText = prefix + key.ToString();
        RefreshHotkeys();
    }

    /// <summary>
    /// Same capture scheme as the record handler, stored in the pause fields.
    /// </summary>
    private void OnPauseHotkeyPreviewKeyDown(object sender, KeyEventArgs e)
    {
        e.Handled = true;
        var modifiers = Keyboard.Modifiers;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Ignore modifier-only key presses
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            return;

        uint mod = 0;
        if ((modifiers & ModifierKeys.Control) == ModifierKeys.Control) mod |= 0x0002; // MOD_CONTROL
        if ((modifiers & ModifierKeys.Alt) == ModifierKeys.Alt) mod |= 0x0001;     // MOD_ALT
        if ((modifiers & ModifierKeys.Shift) == ModifierKeys.Shift) mod |= 0x0004;   // MOD_SHIFT
        if ((modifiers & ModifierKeys.Windows) == ModifierKeys.Windows) mod |= 0x0008; // MOD_WIN

        ViewModel.PauseModifier = mod;
        ViewModel.PauseKey = (uint)KeyInterop.VirtualKeyFromKey(key);

        var prefix = modifiers != ModifierKeys.None ? modifiers.ToString().Replace(", ", " + ") + " + " : "";
        ViewModel.PauseHotkeyText = prefix + key.ToString();
        RefreshHotkeys();
    }

    private void RefreshHotkeys()
    {
        // Clearing first ensures that a changed or disabled combination stops firing before the
        // current set is registered.
        _hotkeys?.Clear();
        if (ViewModel.UseRecordHotkey)
        {
            // One key toggles recording: it starts when CanRecord is true, otherwise it stops when
            // CanStop is true, and otherwise it does nothing.
            _hotkeys?.Register(ViewModel.RecordModifier, ViewModel.RecordKey, async () =>
            {
                if (ViewModel.CanRecord) await ViewModel.StartCommand.ExecuteAsync(null);
                else if (ViewModel.CanStop) await ViewModel.StopCommand.ExecuteAsync(null);
            });
        }
        if (ViewModel.UsePauseHotkey)
        {
            // Pauses while recording and resumes while paused; in any other state the key does
            // nothing.
            _hotkeys?.Register(ViewModel.PauseModifier, ViewModel.PauseKey, async () =>
            {
                if (ViewModel.IsRecording) await ViewModel.PauseCommand.ExecuteAsync(null);
                else if (ViewModel.IsPaused) await ViewModel.ResumeCommand.ExecuteAsync(null);
            });
        }
        // Drawing toggle: Ctrl+Alt+D (non-configurable, always active)
        _hotkeys?.Register(0x0002 | 0x0001, 0x44, () =>
        {
            ViewModel.ToggleDrawingModeCommand.Execute(null);
        });
    }
}
