using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

using ScreenRecorder.App.Helpers;

namespace ScreenRecorder.App.Services;

/// <summary>
/// Draws a circle that follows the mouse and a ring that expands and fades on every left or right
/// press, in a click-through window spanning the virtual screen. The cursor and buttons are polled
/// every 15 ms rather than hooked, so a press shorter than that can be missed.
/// </summary>
public sealed class CursorHighlightOverlayService
{
    private const double CircleSize = 40;
    private const double RingStartSize = 12;
    private const double RingEndSize = 56;
    private static readonly TimeSpan RingDuration = TimeSpan.FromMilliseconds(400);

    private Window _overlayWindow = null!;
    private Canvas _canvas = null!;
    private Ellipse _circle = null!;
    private DispatcherTimer _pollTimer = null!;

    private bool _started;
    private bool _showCircle;
    private bool _showClicks;
    private bool _wasLeftDown;
    private bool _wasRightDown;

    private Color _circleColor = Color.FromRgb(0xFF, 0x78, 0x00);
    private Color _clickColor = Colors.Red;
    private Color _rightClickColor = Colors.Blue;
    private double _opacity = 0.55;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    private const int VK_LBUTTON = 0x01;
    private const int VK_RBUTTON = 0x02;

    public CursorHighlightOverlayService()
    {
        InitializeWindow();
    }

    private void InitializeWindow()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _circle = new Ellipse
            {
                Width = CircleSize,
                Height = CircleSize,
                Fill = new SolidColorBrush(WithOpacity(_circleColor)),
                Visibility = Visibility.Collapsed
            };

            _canvas = new Canvas();
            _canvas.Children.Add(_circle);

            _overlayWindow = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Topmost = true,
                ShowInTaskbar = false,
                Content = _canvas,
                Left = SystemParameters.VirtualScreenLeft,
                Top = SystemParameters.VirtualScreenTop,
                Width = SystemParameters.VirtualScreenWidth,
                Height = SystemParameters.VirtualScreenHeight,
                IsHitTestVisible = false
            };

            WindowHelper.MakeClickThrough(_overlayWindow);

            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(15) };
            _pollTimer.Tick += OnPollTick;
        });
    }

    /// <summary>
    /// Colours are "#RRGGBB"; one that cannot be parsed keeps the previous colour. The opacity, in
    /// percent, applies to the circle's fill and to the click rings. The circle changes at once;
    /// rings already fading keep the colour they started with.
    /// </summary>
    public void SetColors(string circleHex, string clickHex, string rightClickHex, int opacityPercent)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _circleColor = ParseColor(circleHex, _circleColor);
            _clickColor = ParseColor(clickHex, _clickColor);
            _rightClickColor = ParseColor(rightClickHex, _rightClickColor);
            _opacity = Math.Clamp(opacityPercent, 0, 100) / 100.0;
            _circle.Fill = new SolidColorBrush(WithOpacity(_circleColor));
        });
    }

    /// <summary>Calling Start again while running switches the circle and click rings to the new choice.</summary>
    public void Start(bool circle, bool clicks)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _showCircle = circle;
            _showClicks = clicks;
            _circle.Visibility = Visibility.Collapsed;
            // Buttons already held at Start count as down, so they do not show a ring.
            _wasLeftDown = IsDown(VK_LBUTTON);
            _wasRightDown = IsDown(VK_RBUTTON);
            _started = true;
            if (!_overlayWindow.IsVisible) _overlayWindow.Show();
            _pollTimer.Start();
        });
    }

    public void Stop()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _started = false;
            _pollTimer.Stop();
            _circle.Visibility = Visibility.Collapsed;
            // Removes rings still fading; the circle is the canvas's first child and stays.
            _canvas.Children.RemoveRange(1, _canvas.Children.Count - 1);
            _overlayWindow.Hide();
        });
    }

    /// <summary>
    /// This service never draws a region outline. The call only makes sure the overlay window is
    /// hidden while no highlight is running, and leaves a running highlight alone.
    /// </summary>
    public void HideRegionOutline()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            if (!_started) _overlayWindow.Hide();
        });
    }

    private void OnPollTick(object? sender, EventArgs e)
    {
        // PointFromScreen applies the window's PresentationSource transform, turning physical
        // pixels into the canvas's DIPs. It needs the window's native source, present while shown.
        if (!GetCursorPos(out var cursor) || PresentationSource.FromVisual(_canvas) == null) return;
        var position = _canvas.PointFromScreen(new Point(cursor.X, cursor.Y));

        if (_showCircle)
        {
            Canvas.SetLeft(_circle, position.X - CircleSize / 2);
            Canvas.SetTop(_circle, position.Y - CircleSize / 2);
            _circle.Visibility = Visibility.Visible;
        }

        if (!_showClicks) return;
        var leftDown = IsDown(VK_LBUTTON);
        var rightDown = IsDown(VK_RBUTTON);
        if (leftDown && !_wasLeftDown) ShowRing(position, _clickColor);
        if (rightDown && !_wasRightDown) ShowRing(position, _rightClickColor);
        _wasLeftDown = leftDown;
        _wasRightDown = rightDown;
    }

    /// <summary>A ring centred on the press that grows from 12 to 56 DIPs while fading out, then removes itself.</summary>
    private void ShowRing(Point center, Color color)
    {
        var ring = new Ellipse
        {
            Width = RingEndSize,
            Height = RingEndSize,
            Stroke = new SolidColorBrush(color),
            StrokeThickness = 3,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform()
        };
        Canvas.SetLeft(ring, center.X - RingEndSize / 2);
        Canvas.SetTop(ring, center.Y - RingEndSize / 2);
        _canvas.Children.Add(ring);

        var grow = new DoubleAnimation(RingStartSize / RingEndSize, 1, RingDuration);
        var fade = new DoubleAnimation(_opacity, 0, RingDuration);
        fade.Completed += (s, e) => _canvas.Children.Remove(ring);
        ring.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        ring.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        ring.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    private Color WithOpacity(Color color) => Color.FromArgb((byte)Math.Round(_opacity * 255), color.R, color.G, color.B);

    private static Color ParseColor(string hex, Color fallback)
    {
        try
        {
            return ColorConverter.ConvertFromString(hex) is Color color ? color : fallback;
        }
        catch (FormatException)
        {
            return fallback;
        }
    }

    private static bool IsDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
}
