/*
 * An outline overlay that tracks another window by its handle. Every 50 ms it moves and resizes
 * itself to that window's rectangle. The border is red while recording and blue otherwise, and
 * following stops once the rectangle can no longer be read.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ScreenRecorder.App.Helpers;

namespace ScreenRecorder.App;

public partial class WindowOutlineWindow : Window
{
    private IntPtr _targetHandle = IntPtr.Zero;
    private readonly DispatcherTimer _followTimer;
    private bool _isRecording;

    public WindowOutlineWindow()
    {
        InitializeComponent();
        _followTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _followTimer.Tick += OnFollowTick;
    }

    public void StartFollowing(IntPtr handle)
    {
        _targetHandle = handle;
        _followTimer.Start();
        Show();

        // Each new target starts in the non-recording colour.
        UpdateStatus(false);
    }

    public void StopFollowing()
    {
        _followTimer.Stop();
        Hide();
    }

    public void UpdateStatus(bool isRecording)
    {
        _isRecording = isRecording;
        OutlineBorder.BorderBrush = isRecording ? Brushes.Red : new SolidColorBrush(Color.FromRgb(59, 130, 246));
    }

    private void OnFollowTick(object? sender, EventArgs e)
    {
        // With no handle, the timer ticks without moving the outline.
        if (_targetHandle == IntPtr.Zero) return;
        if (WindowHelper.GetWindowRect(_targetHandle, out WindowHelper.RectStruct rect))
        {
            // GetWindowRect gives physical pixels; the window is placed in device-independent units.
            var dpi = VisualTreeHelper.GetDpi(this);
            // At 150% scaling, a window 1200 pixels wide becomes 800 units wide here.
            Left = rect.Left / dpi.DpiScaleX;
            Top = rect.Top / dpi.DpiScaleY;
            Width = rect.Width / dpi.DpiScaleX;
            Height = rect.Height / dpi.DpiScaleY;
        }
        else
        {
            // When the rectangle cannot be read, the timer stops and the outline hides until
            // StartFollowing is called again.
            StopFollowing();
        }
    }
}
