/*
 * Lets the user drag out a screen rectangle and then keeps a floating region frame around it,
 * passing the frame's actions back through callbacks. OpenFloatingRegion closes any existing frame
 * and shows RegionSelectorWindow as a modal dialog. On success it creates a FloatingRegionWindow
 * at the chosen rectangle and wires its record, stop, drawing, screenshot and close actions to the
 * caller's delegates. The service holds at most one frame, and each method reaches that frame
 * through the UI dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ScreenRecorder.Application.Interfaces;

namespace ScreenRecorder.App.Services;

public sealed class RegionSelectionService : IRegionSelectionService
{
    /// <summary>
    /// This field is null whenever no frame is open. In that state IndicateRecordingState does
    /// nothing and GetCurrentRegion returns null.
    /// </summary>
    private FloatingRegionWindow? _floatingWindow;

    public void OpenFloatingRegion(Action<Rect> onRecordRequested, Action onStopRequested, Action onDrawingToggled, Action onScreenshotRequested, Action onClose)
    {
        CloseFloatingRegion();

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var selectorWindow = new RegionSelectorWindow();
            // ShowDialog blocks inside this Invoke until the selector closes. True means a drag of
            // at least 16 by 16 was made; Escape, a plain click or a smaller drag gives false.
            var result = selectorWindow.ShowDialog();
            if (result != true)
            {
                // A cancelled selection still calls onClose, so the caller sees the same ending as
                // when a frame closes later.
                onClose();
                return;
            }

            var initialRegion = selectorWindow.SelectedRegion;
            _floatingWindow = new FloatingRegionWindow(initialRegion);
            _floatingWindow.RecordingRequested = (rect) => onRecordRequested(rect);
            _floatingWindow.StopRequested = () => onStopRequested();
            _floatingWindow.DrawingToggled = () => onDrawingToggled();
            _floatingWindow.ScreenshotRequested = () => onScreenshotRequested();
            // The field is cleared before onClose runs, so a caller reacting to the close already
            // finds no frame open.
            _floatingWindow.WindowClosed = () =>
            {
                _floatingWindow = null;
                onClose();
            };
            _floatingWindow.Show();
        });
    }

    public void IndicateRecordingState(bool isRecording)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _floatingWindow?.SetRecordingState(isRecording);
        });
    }

    public Rect? GetCurrentRegion()
    {
        // Checked off the UI thread as a quick exit; the frame may still be closed by the time the
        // Invoke runs, which then gives null too.
        if (_floatingWindow == null) return null;
        return System.Windows.Application.Current.Dispatcher.Invoke(() => _floatingWindow?.GetCurrentCaptureRegion());
    }

    public void CloseFloatingRegion()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            if (_floatingWindow != null)
            {
                _floatingWindow.Close();
                _floatingWindow = null;
            }
        });
    }
}

/// <summary>
/// A dimmed dialog over the whole desktop that turns one left-button drag into SelectedRegion in
/// desktop coordinates and reports success through DialogResult.
/// </summary>
internal sealed class RegionSelectorWindow : Window
{
    private readonly Canvas _canvas;
    private readonly Rectangle _selectionVisual;
    private Point _startPoint;
    private bool _isDragging;

    /// <summary>
    /// This property holds a region only when the dialog returned true; otherwise it stays at its
    /// default.
    /// </summary>
    public Rect SelectedRegion { get; private set; }

    public RegionSelectorWindow()
    {
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = new SolidColorBrush(Color.FromArgb(70, 0, 0, 0));
        Topmost = true;
        ShowInTaskbar = false;
        Cursor = Cursors.Cross;
        Title = "Select recording region";

        _canvas = new Canvas();

        _selectionVisual = new Rectangle
        {
            Stroke = Brushes.Orange,
            StrokeThickness = 2,
            Fill = new SolidColorBrush(Color.FromArgb(50, 255, 165, 0)),
            Visibility = Visibility.Collapsed
        };

        _canvas.Children.Add(_selectionVisual);
        Content = _canvas;

        MouseLeftButtonDown += OnMouseLeftButtonDown;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseLeftButtonUp;
        KeyDown += OnKeyDown;
    }

    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isDragging = true;
        _startPoint = e.GetPosition(_canvas);
        _selectionVisual.Visibility = Visibility.Visible;
        Canvas.SetLeft(_selectionVisual, _startPoint.X);
        Canvas.SetTop(_selectionVisual, _startPoint.Y);
        _selectionVisual.Width = 1;
        _selectionVisual.Height = 1;
        // Capturing the mouse keeps the move and button-up events coming to this window for the
        // whole drag.
        CaptureMouse();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging)
        {
            return;
        }

        var current = e.GetPosition(_canvas);
        // Min and Abs let the drag go in any direction. A start of (300, 200) and a cursor at
        // (100, 250) give left 100, top 200, width 200 and height 50.
        var left = Math.Min(_startPoint.X, current.X);
        var top = Math.Min(_startPoint.Y, current.Y);
        var width = Math.Abs(current.X - _startPoint.X);
        var height = Math.Abs(current.Y - _startPoint.Y);

        Canvas.SetLeft(_selectionVisual, left);
        Canvas.SetTop(_selectionVisual, top);
        _selectionVisual.Width = width;
        _selectionVisual.Height = height;
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDragging)
        {
            return;
        }

        _isDragging = false;
        ReleaseMouseCapture();

        // The rectangle is read back from the visual, which holds the last MouseMove values.
        // Without any move it is still the 1 by 1 set on button-down and is rejected below.
        var left = Canvas.GetLeft(_selectionVisual);
        var top = Canvas.GetTop(_selectionVisual);
        var width = _selectionVisual.Width;
        var height = _selectionVisual.Height;

        if (width < 16 || height < 16)
        {
            DialogResult = false;
            Close();
            return;
        }

        // Canvas coordinates start at the window's corner, which is the virtual-screen origin, so
        // adding that origin gives desktop coordinates. With VirtualScreenLeft at -1920, canvas x
        // 100 becomes -1820.
        SelectedRegion = new Rect(left + SystemParameters.VirtualScreenLeft, top + SystemParameters.VirtualScreenTop, width, height);
        DialogResult = true;
        Close();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Escape cancels at any time, including in the middle of a drag.
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
        }
    }
}
