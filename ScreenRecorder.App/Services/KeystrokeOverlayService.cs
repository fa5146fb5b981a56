/*
 * Shows the most recently pressed key in a rounded, semi-transparent box on a borderless, topmost
 * window that spans the whole virtual screen. The constructor subscribes to the hook's KeyPressed
 * event and builds the window, box and fade timer on the UI thread. Start shows the window and
 * then starts the hook, and Stop reverses that. Each key queues a UI update that sets the text,
 * makes the box opaque and restarts a two-second timer, and the timer's tick fades the box out
 * over 300 ms.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ScreenRecorder.App.Helpers;
using ScreenRecorder.Application.Interfaces;

namespace ScreenRecorder.App.Services;

public sealed class KeystrokeOverlayService
{
    private readonly GlobalKeyboardHookService _keyboardHook;
    private Window _overlayWindow;
    private TextBlock _keyTextBlock;
    private Border _container;
    /// <summary>
    /// Created inside the Dispatcher.Invoke, so its Tick runs on the UI thread and FadeOut can
    /// touch the box without marshalling.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer _fadeTimer;

    public KeystrokeOverlayService(GlobalKeyboardHookService keyboardHook)
    {
        _keyboardHook = keyboardHook;
        // The subscription comes before the controls exist, so OnKeyPressed checks for unset
        // fields and drops any event that arrives first.
        _keyboardHook.KeyPressed += OnKeyPressed;
        InitializeWindow();
    }

    private void InitializeWindow()
    {
        // Invoke runs the build synchronously on the UI thread, so every field is set by the time
        // the constructor returns, whichever thread called it.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _keyTextBlock = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 24,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(20, 10, 20, 10)
            };

            // The box starts at opacity 0, so the shown window looks empty until the first key.
            // Its 100-unit bottom margin stays for every position.
            _container = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0)),
                CornerRadius = new CornerRadius(8),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 100),
                Child = _keyTextBlock,
                Opacity = 0
            };

            var root = new Grid();
            root.Children.Add(_container);

            // The window is sized to the virtual screen, whose left and top are negative when a
            // monitor sits left of or above the primary one.
            _overlayWindow = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Topmost = true,
                ShowInTaskbar = false,
                Content = root,
                Left = SystemParameters.VirtualScreenLeft,
                Top = SystemParameters.VirtualScreenTop,
                Width = SystemParameters.VirtualScreenWidth,
                Height = SystemParameters.VirtualScreenHeight
            };

            WindowHelper.MakeClickThrough(_overlayWindow);

            _fadeTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            _fadeTimer.Tick += (s, e) =>
            {
                // Stopping here makes the tick fire once per burst of keys, and the next key
                // starts the timer again.
                _fadeTimer.Stop();
                FadeOut();
            };
        });
    }

    /// <summary>
    /// Only the box's alignment changes. The kept margin puts bottom positions 100 units above the
    /// edge, puts top positions flush with the top and shifts the middle row up by 50. Unknown
    /// names, null included, fall back to BottomCenter.
    /// </summary>
    public void UpdatePosition(string position)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            if (_container == null) return;

            switch (position)
            {
                case "TopLeft":
                    _container.HorizontalAlignment = HorizontalAlignment.Left;
                    _container.VerticalAlignment = VerticalAlignment.Top;
                    break;
                case "TopCenter":
                    _container.HorizontalAlignment = HorizontalAlignment.Center;
                    _container.VerticalAlignment = VerticalAlignment.Top;
                    break;
                case "TopRight":
                    _container.HorizontalAlignment = HorizontalAlignment.Right;
                    _container.VerticalAlignment = VerticalAlignment.Top;
                    break;
                case "MiddleLeft":
                    _container.HorizontalAlignment = HorizontalAlignment.Left;
                    _container.VerticalAlignment = VerticalAlignment.Center;
                    break;
                case "Center":
                    _container.HorizontalAlignment = HorizontalAlignment.Center;
                    _container.VerticalAlignment = VerticalAlignment.Center;
                    break;
                case "MiddleRight":
                    _container.HorizontalAlignment = HorizontalAlignment.Right;
                    _container.VerticalAlignment = VerticalAlignment.Center;
                    break;
                case "BottomLeft":
                    _container.HorizontalAlignment = HorizontalAlignment.Left;
                    _container.VerticalAlignment = VerticalAlignment.Bottom;
                    break;
                case "BottomCenter":
                    _container.HorizontalAlignment = HorizontalAlignment.Center;
                    _container.VerticalAlignment = VerticalAlignment.Bottom;
                    break;
                case "BottomRight":
                    _container.HorizontalAlignment = HorizontalAlignment.Right;
                    _container.VerticalAlignment = VerticalAlignment.Bottom;
                    break;
                default:
                    _container.HorizontalAlignment = HorizontalAlignment.Center;
                    _container.VerticalAlignment = VerticalAlignment.Bottom;
                    break;
            }
        });
    }

    public void Start()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            if (_overlayWindow != null && !_overlayWindow.IsVisible)
            {
                _overlayWindow.Show();
            }
        });
        // The hook starts only after the window is visible, so the first key already has a place
        // to appear.
        _keyboardHook.Start();
    }

    public void Stop()
    {
        _keyboardHook.Stop();
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _fadeTimer?.Stop();
            if (_container != null)
            {
                _container.Opacity = 0;
            }
            _overlayWindow?.Hide();
        });
    }

    private void OnKeyPressed(object sender, string keyStr)
    {
        // BeginInvoke queues the update and returns at once, so the thread raising KeyPressed does
        // not wait for the UI thread.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
        {
            if (_keyTextBlock == null || _container == null || _fadeTimer == null) return;

            _keyTextBlock.Text = keyStr;
            // The animation must be cleared first. FadeOut's animation holds opacity at its
            // current or final value, and while it is attached it overrides the local value set
            // next.
            _container.BeginAnimation(UIElement.OpacityProperty, null);
            _container.Opacity = 1;

            // Stop followed by Start restarts the countdown. Keys at 0 s and 1.5 s give a fade
            // that starts at 3.5 s and ends at 3.8 s.
            _fadeTimer.Stop();
            _fadeTimer.Start();
        });
    }

    private void FadeOut()
    {
        if (_container == null) return;
        // With the default fill behaviour the box stays at 0 after the fade until OnKeyPressed
        // removes the animation.
        var animation = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300));
        _container.BeginAnimation(UIElement.OpacityProperty, animation);
    }
}
