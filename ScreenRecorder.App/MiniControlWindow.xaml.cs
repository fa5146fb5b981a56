/*
 * A toolbar that sits above the top of the screen and slides down when the cursor touches the top
 * edge near it, then slides back up once the cursor moves well below it, unless it is pinned. An
 * 80 ms timer polls the cursor, and ShowBar and HideBar flip _isVisible and animate Top between
 * the two constants. Closing is turned into hiding, and the close and return items also stop
 * polling and raise RequestRestore. Menu handlers act on a MainViewModel DataContext: they toggle
 * drawing mode, open the output folder, exit, and set a capture region to one display or all
 * displays.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ScreenRecorder.App.ViewModels;

namespace ScreenRecorder.App;

public partial class MiniControlWindow : Window
{
    /// <summary>
    /// VisibleTop and HiddenTop are the two Top values the animation moves between; at -60 the bar
    /// is off-screen.
    /// </summary>
    private const double VisibleTop = 0;
    private const double HiddenTop = -60;
    /// <summary>
    /// The gap between TriggerZone and HideZone leaves a band where the bar keeps its state. A
    /// cursor at Y = 40 neither shows nor hides it.
    /// </summary>
    private const double TriggerZone = 4;
    private const double HideZone = 80;

    private bool _isPinned = false;
    /// <summary>
    /// This tracks whether the bar is slid down. It is separate from Window.IsVisible, which tells
    /// whether the window is shown at all.
    /// </summary>
    private bool _isVisible = false;

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    public event EventHandler? RequestRestore;

    private readonly DispatcherTimer _mouseWatcher = new()
    {
        Interval = TimeSpan.FromMilliseconds(80)
    };

    public MiniControlWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Closing += OnClosing;
        _mouseWatcher.Tick += OnMouseWatcherTick;
    }

    /// <summary>
    /// ActualWidth is only known after layout, so centring on the primary screen is done in Loaded
    /// rather than in the constructor.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // الموقع الافتراضي المنتصف والأعلى
        Left = (SystemParameters.PrimaryScreenWidth - ActualWidth) / 2;
        Top = HiddenTop;
        _isVisible = false;

        _mouseWatcher.Start();
    }

    /// <summary>
    /// Cancelling keeps this instance alive so ActivateMiniBar can show it again later.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // نمنع الإغلاق الكلي ونخفي الشريط
        e.Cancel = true;
        _mouseWatcher.Stop();
        Hide();
    }

    private void OnMouseWatcherTick(object? sender, EventArgs e)
    {
        // Window.IsVisible is checked here, not _isVisible, so polling does nothing while the
        // window itself is hidden.
        if (!IsVisible)
        {
            return;
        }

        // GetCursorPos gives physical pixels; they are scaled to device-independent units to
        // compare with Left and ActualWidth.
        GetCursorPos(out POINT cursorPos);
        var dpi = VisualTreeHelper.GetDpi(this);
        double cursorX = cursorPos.X / dpi.DpiScaleX;
        double cursorY = cursorPos.Y / dpi.DpiScaleY;
        
        // نطاق أوسع قليلاً لمنع الاختفاء المفاجئ عند الحافة
        double windowLeft = Left - 60;
        // With Left = 500 and ActualWidth = 400, any cursor X from 440 to 960 counts as over the
        // bar.
        double windowRight = Left + ActualWidth + 60;
        bool isOverWindow = cursorX >= windowLeft && cursorX <= windowRight;

        bool shouldShow = _isPinned || (cursorY <= TriggerZone && isOverWindow);
        // A pinned bar never hides. The _isVisible check keeps HideBar from restarting its
        // animation on every tick.
        bool shouldHide = (!_isPinned) && cursorY > HideZone && _isVisible;

        // ShowBar runs only on the change from hidden to shown, so a pinned bar is not re-animated
        // every 80 ms.
        if (shouldShow && !_isVisible)
        {
            ShowBar();
        }
        else if (shouldHide)
        {
            HideBar();
        }
    }

    /// <summary>
    /// The watcher is restarted because closing or hiding the bar stopped it.
    /// </summary>
    public void ActivateMiniBar()
    {
        Show();
        _mouseWatcher.Start();
        ShowBar(); // عرض فوري عند التفعيل اليدوي
    }

    public void ShowBar()
    {
        _isVisible = true;
        AnimateTop(VisibleTop);
    }

    private void HideBar()
    {
        _isVisible = false;
        AnimateTop(HiddenTop);
    }

    /// <summary>
    /// Polling stops and the window hides before RequestRestore is raised, so a handler that shows
    /// another window does not compete with this bar.
    /// </summary>
    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        _mouseWatcher.Stop();
        Hide(); // نخفي الشريط ليظهر النموذج الثالث
        RequestRestore?.Invoke(this, EventArgs.Empty);
    }

    public void StartWatcher() => _mouseWatcher.Start();
    public void StopWatcher() => _mouseWatcher.Stop();

    /// <summary>
    /// Unpinning does not hide the bar at once. The next tick hides it if the cursor is below
    /// HideZone.
    /// </summary>
    public void SetPinned(bool pinned)
    {
        _isPinned = pinned;
        if (pinned) ShowBar();
    }

    private void OnPinClicked(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton button)
        {
            // IsChecked is nullable, so an indeterminate state counts as unpinned.
            SetPinned(button.IsChecked == true);
        }
    }

    /// <summary>
    /// Setting PlacementTarget and IsOpen opens the button's context menu on a left click, next to
    /// the button.
    /// </summary>
    private void OnMenuClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu != null)
        {
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.IsOpen = true;
        }
    }

    private void OnMenuToggleDrawing(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.IsDrawingModeActive = !vm.IsDrawingModeActive;
        }
    }

    /// <summary>
    /// If OutputPath has no existing directory, nothing opens. Any exception from resolving the
    /// path or starting Explorer is caught and dropped.
    /// </summary>
    private void OnMenuOpenFolder(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            try
            {
                var folder = System.IO.Path.GetDirectoryName(vm.OutputPath);
                if (System.IO.Directory.Exists(folder))
                {
                    Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = folder, UseShellExecute = true });
                }
            }
            catch { }
        }
    }

    private void OnMenuReturnMain(object sender, RoutedEventArgs e)
    {
        // إغلاق الشريط والإشارة لإظهار النموذج الثالث
        OnCloseClicked(sender, e);
    }

    private void OnMenuExit(object sender, RoutedEventArgs e)
    {
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// The menu is rebuilt on every click, so it lists the displays connected at that moment.
    /// Clearing it first keeps items from piling up.
    /// </summary>
    private void OnResolutionClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            var contextMenu = button.ContextMenu;
            if (contextMenu == null) return;
            
            contextMenu.Items.Clear();
            
            // خيار كامل الشاشة
            var allScreensItem = new MenuItem { Header = "All Displays" };
            allScreensItem.Click += (s, ev) => SetRegionToAllScreens();
            contextMenu.Items.Add(allScreensItem);
            
            contextMenu.Items.Add(new Separator { Background = new SolidColorBrush(Color.FromRgb(67, 76, 94)) });

            var screens = System.Windows.Forms.Screen.AllScreens;
            for (int i = 0; i < screens.Length; i++)
            {
                var screen = screens[i];
                // For example, the second display at 1920x1080 reads "Display 2 - 1920x1080".
                string header = $"Display {i + 1} - {screen.Bounds.Width}x{screen.Bounds.Height}";
                var item = new MenuItem { Header = header };
                // bounds is declared inside the loop, so each item's click handler captures its
                // own display's rectangle.
                var bounds = screen.Bounds;
                item.Click += (s, ev) => SetRegion(bounds.X, bounds.Y, bounds.Width, bounds.Height);
                contextMenu.Items.Add(item);
            }

            contextMenu.PlacementTarget = button;
            contextMenu.IsOpen = true;
        }
    }

    /// <summary>
    /// The four coordinates are assigned before the capture mode switches to "Region".
    /// </summary>
    private void SetRegion(int x, int y, int width, int height)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.RegionX = x;
            vm.RegionY = y;
            vm.RegionWidth = width;
            vm.RegionHeight = height;
            vm.SelectedCaptureMode = "Region";
        }
    }

    /// <summary>
    /// The virtual screen in device pixels, as the per-display items take Screen.Bounds and a
    /// recording takes its region.
    /// </summary>
    private void SetRegionToAllScreens()
    {
        // The virtual screen spans all displays and can start at a negative origin. With a
        // 1920-wide display to the left of the primary, X is -1920 and Width is 3840.
        var bounds = System.Windows.Forms.SystemInformation.VirtualScreen;

        SetRegion(bounds.X, bounds.Y, bounds.Width, bounds.Height);
    }

    /// <summary>
    /// With no From value, the animation starts from the current animated Top, so reversing
    /// mid-slide continues smoothly. It then holds Top at the target.
    /// </summary>
    private void AnimateTop(double targetTop)
    {
        var anim = new DoubleAnimation
        {
            To = targetTop,
            Duration = TimeSpan.FromMilliseconds(200),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        BeginAnimation(TopProperty, anim);
    }
}
