using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AForge.Video;
using AForge.Video.DirectShow;

using ScreenRecorder.App.Helpers;

namespace ScreenRecorder.App.Services;

/// <summary>
/// Shows a camera's picture in a small click-through window near an edge of the primary screen's
/// work area. The window is 320 DIPs wide and its height follows the frames' aspect ratio.
/// </summary>
public sealed class WebcamOverlayService
{
    private const double OverlayWidth = 320;
    private const double EdgeMargin = 20;

    private Window _overlayWindow = null!;
    private Image _image = null!;
    private VideoCaptureDevice? _device;
    private string _position = "BottomRight";


    public WebcamOverlayService()
    {
        InitializeWindow();
    }

    private void InitializeWindow()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _image = new Image { Stretch = Stretch.Uniform };

            // 4:3 until the first frame tells the real aspect ratio.
            _overlayWindow = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Black,
                Topmost = true,
                ShowInTaskbar = false,
                Content = _image,
                Width = OverlayWidth,
                Height = OverlayWidth * 3 / 4,
                IsHitTestVisible = false
            };

            WindowHelper.MakeClickThrough(_overlayWindow);
        });
    }

    /// <summary>An unknown position name places the window bottom right.</summary>
    public void UpdatePosition(string position)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _position = position;
            ApplyPosition();
        });
    }

    /// <summary>
    /// Opens the camera with the given DirectShow moniker string and shows its picture. A camera
    /// already running is stopped first.
    /// </summary>
    public void Start(string id)
    {
        Stop();

        var device = new VideoCaptureDevice(id);
        device.NewFrame += OnNewFrame;
        _device = device;
        device.Start();

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            ApplyPosition();
            _overlayWindow.Show();
        });
    }

    /// <summary>Signals the camera to stop without waiting for it; frames still arriving are dropped.</summary>
    public void Stop()
    {
        if (_device != null)
        {
            _device.NewFrame -= OnNewFrame;
            _device.SignalToStop();
            _device = null;
        }

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _overlayWindow.Hide();
            _image.Source = null;
        });
    }

    /// <summary>
    /// Runs on the camera's thread. The device disposes the frame when handlers return, so it is
    /// copied into a frozen BitmapSource here, before the UI thread gets it.
    /// </summary>
    private void OnNewFrame(object sender, NewFrameEventArgs eventArgs)
    {
        var frame = ToBitmapSource(eventArgs.Frame);
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // A frame queued before Stop or a restart belongs to a device no longer shown.
            if (!ReferenceEquals(sender, _device)) return;

            var height = OverlayWidth * frame.PixelHeight / frame.PixelWidth;
            if (Math.Abs(_overlayWindow.Height - height) > 0.5)
            {
                _overlayWindow.Height = height;
                ApplyPosition();
            }
            _image.Source = frame;
        });
    }

    private static BitmapSource ToBitmapSource(System.Drawing.Bitmap bitmap)
    {
        var area = new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);
        // Asking for 32bpp RGB has GDI+ convert any camera format into the BGRX layout of Bgr32.
        var data = bitmap.LockBits(area, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        try
        {
            var source = BitmapSource.Create(data.Width, data.Height, 96, 96, PixelFormats.Bgr32, null,
                data.Scan0, data.Stride * data.Height, data.Stride);
            // Frozen so the UI thread may use an image created on the camera thread.
            source.Freeze();
            return source;
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    private void ApplyPosition()
    {
        var area = SystemParameters.WorkArea;
        var width = _overlayWindow.Width;
        var height = _overlayWindow.Height;

        // Column and row: 0 = left/top, 1 = centre, 2 = right/bottom.
        var (column, row) = _position switch
        {
            "TopLeft" => (0, 0),
            "TopCenter" => (1, 0),
            "TopRight" => (2, 0),
            "MiddleLeft" => (0, 1),
            "Center" => (1, 1),
            "MiddleRight" => (2, 1),
            "BottomLeft" => (0, 2),
            "BottomCenter" => (1, 2),
            _ => (2, 2)
        };

        _overlayWindow.Left = column switch
        {
            0 => area.Left + EdgeMargin,
            1 => area.Left + (area.Width - width) / 2,
            _ => area.Right - width - EdgeMargin
        };
        _overlayWindow.Top = row switch
        {
            0 => area.Top + EdgeMargin,
            1 => area.Top + (area.Height - height) / 2,
            _ => area.Bottom - height - EdgeMargin
        };
    }
}
