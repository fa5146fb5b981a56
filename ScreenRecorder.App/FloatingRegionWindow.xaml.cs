/*
 * Shows a borderless window whose inner area marks a screen region to capture, with a top toolbar
 * for screenshot, drawing, record and close. The window outline is the region plus a 3px border on
 * each side and a 34px toolbar, so the constructor, the size label and the capture-rect methods
 * all add or remove 6px of width and 37px of height. The Rec button only reports a rectangle or a
 * stop through callbacks; the owner must then call SetRecordingState. While recording, moving and
 * resizing are blocked, and a timer fades the toolbar once the pointer leaves it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ScreenRecorder.App;

/// <summary>
/// A frameless, floating window that marks the capture region,
/// with a toolbar for Screenshot/Draw/Record controls.
/// </summary>
public partial class FloatingRegionWindow : Window
{
    /// <summary>
    /// Plain delegate fields assigned by the owner; each call uses ?.Invoke, so any left unset is
    /// skipped.
    /// </summary>
    public Action<Rect>? RecordingRequested;
    public Action? StopRequested;
    public Action? DrawingToggled;
    public Action? ScreenshotRequested;
    public Action? WindowClosed;
    
    public bool IsRecording { get; private set; }
    
    private readonly DispatcherTimer _autoHideTimer;
    private bool _isMouseOverToolbar;

    public FloatingRegionWindow() : this(new Rect(SystemParameters.WorkArea.Left + 100, SystemParameters.WorkArea.Top + 100, 600, 400))
    {
    }

    public FloatingRegionWindow(Rect startRect)
    {
        InitializeComponent();
        
        // Calculate the actual window position/size from the region rect
        // Border thickness is 3px, toolbar height is 34px
        Left = startRect.Left - 3;
        // Example: a start rect of (100,100,600,400) gives a window at Left 97, Top 66, Width 606,
        // Height 437.
        Top = startRect.Top - 34;
        Width = startRect.Width + 6;
        Height = startRect.Height + 37;

        DragThumb.DragDelta += OnDragDelta;
        
        // Corner and Edge Resizing
        ResizeTopLeft.DragDelta += (s, e) => Resize(e, left: true, top: true, changeWidth: true, changeHeight: true);
        // For corner handles axisOnly is false, so Resize changes both axes and the
        // changeWidth/changeHeight flags have no effect; only the left/top flags choose the
        // anchored side.
        ResizeTopRight.DragDelta += (s, e) => Resize(e, left: false, top: true, changeWidth: true, changeHeight: false);
        ResizeBottomLeft.DragDelta += (s, e) => Resize(e, left: true, top: false, changeWidth: false, changeHeight: true);
        ResizeBottomRight.DragDelta += (s, e) => Resize(e, left: false, top: false, changeWidth: false, changeHeight: false);

        // Edge handles set axisOnly so that only the one flagged axis moves.
        ResizeTop.DragDelta += (s, e) => Resize(e, left: false, top: true, changeWidth: false, changeHeight: true, axisOnly: true);
        ResizeBottom.DragDelta += (s, e) => Resize(e, left: false, top: false, changeWidth: false, changeHeight: true, axisOnly: true);
        ResizeLeft.DragDelta += (s, e) => Resize(e, left: true, top: false, changeWidth: true, changeHeight: false, axisOnly: true);
        ResizeRight.DragDelta += (s, e) => Resize(e, left: false, top: false, changeWidth: true, changeHeight: false, axisOnly: true);

        RecBtn.Click += OnRecClicked;
        DrawBtn.Click += (s, e) => DrawingToggled?.Invoke();
        ScreenshotBtn.Click += (s, e) => ScreenshotRequested?.Invoke();
        CloseBtn.Click += (s, e) => Close();
        
        // Dynamic Size preview update
        SizeChanged += (s, e) => UpdateSizeText();
        // Called once here because SizeChanged has not fired yet for the size set above.
        UpdateSizeText();

        // Initialize Auto-hide timer
        _autoHideTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2.5)
        };
        // A DispatcherTimer repeats, so this keeps firing every 2.5s until it is stopped; it hides
        // the toolbar only while recording with the pointer off the toolbar.
        _autoHideTimer.Tick += (s, e) =>
        {
            if (!_isMouseOverToolbar && IsRecording)
            {
                HideToolbar();
            }
        };

        // Mouse tracking for auto-hide behavior
        MouseEnter += (s, e) => ShowToolbar();
        MouseMove += OnMouseMove;
        // Leaving the window clears the toolbar flag, so the next tick can hide the toolbar.
        MouseLeave += (s, e) =>
        {
            _isMouseOverToolbar = false;
            if (IsRecording)
            {
                _autoHideTimer.Start();
            }
        };
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        var pos = e.GetPosition(this);
        // Toolbar height is 34px
        if (pos.Y < 40)
        {
            ShowToolbar();
            _isMouseOverToolbar = true;
            _autoHideTimer.Stop();
        }
        else
        {
            _isMouseOverToolbar = false;
            // The IsEnabled check keeps the countdown from restarting on every mouse move, so the
            // toolbar hides 2.5s after the pointer first leaves the zone.
            if (IsRecording && !_autoHideTimer.IsEnabled)
            {
                _autoHideTimer.Start();
            }
        }
    }

    /// <summary>
    /// Besides showing the toolbar, this stops the countdown, so entering the window cancels any
    /// pending hide.
    /// </summary>
    private void ShowToolbar()
    {
        ToolbarContainer.Opacity = 1.0;
        ToolbarContainer.IsHitTestVisible = true;
        _autoHideTimer.Stop();
    }

    private void HideToolbar()
    {
        if (_isMouseOverToolbar) return;
        // Turning off hit testing means clicks pass through the faded toolbar until the pointer
        // brings it back.
        ToolbarContainer.Opacity = 0.05; // Keep visible but very faint
        ToolbarContainer.IsHitTestVisible = false;
    }

    protected override void OnClosed(EventArgs e)
    {
        // The timer is stopped before the owner is notified, so no tick runs against a closed
        // window.
        _autoHideTimer.Stop();
        base.OnClosed(e);
        WindowClosed?.Invoke();
    }

    private void UpdateSizeText()
    {
        // Truncates to int and floors at 0; it shows the same inner size that
        // GetCurrentCaptureRegion returns, except that the capture rect is floored at 16.
        int outputWidth = Math.Max(0, (int)Width - 6);
        int outputHeight = Math.Max(0, (int)Height - 37);
        SizeText.Text = $"{outputWidth} x {outputHeight}";
    }

    private void OnDragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (IsRecording) return;
        Left += e.HorizontalChange;
        Top += e.VerticalChange;
    }

    private void Resize(System.Windows.Controls.Primitives.DragDeltaEventArgs e, bool left, bool top, bool changeWidth, bool changeHeight, bool axisOnly = false)
    {
        if (IsRecording) return;

        double newWidth = Width;
        double newHeight = Height;
        double newLeft = Left;
        double newTop = Top;

        // Runs for corners (axisOnly false) or for a left/right edge.
        if (!axisOnly || changeWidth)
        {
            if (left)
            {
                newWidth -= e.HorizontalChange;
                newLeft += e.HorizontalChange;
            }
            else
            {
                newWidth += e.HorizontalChange;
            }
        }

        // Runs for corners or for a top/bottom edge.
        if (!axisOnly || changeHeight || (top && !changeWidth))
        {
            if (top)
            {
                newHeight -= e.VerticalChange;
                newTop += e.VerticalChange;
            }
            else
            {
                newHeight += e.VerticalChange;
            }
        }

        // Each axis is checked on its own: with Width 150, dragging the left edge 60px right gives
        // 90, so neither Width nor Left changes and the right edge does not drift.
        if (newWidth >= 100)
        {
            Width = newWidth;
            Left = newLeft;
        }

        if (newHeight >= 100)
        {
            Height = newHeight;
            Top = newTop;
        }
    }

    /// <summary>
    /// Rec does not set IsRecording itself; it only hands the inner region to RecordingRequested,
    /// and the owner is expected to call SetRecordingState(true).
    /// </summary>
    private void OnRecClicked(object sender, RoutedEventArgs e)
    {
        if (!IsRecording)
        {
            // Calculate target client region coordinates (adjusting for the border thickness of 3px)
            double captureLeft = Left + 3;
            double captureTop = Top + 34;
            // The capture size is floored at 16px even though Resize already keeps the window at
            // least 100px.
            double captureWidth = Math.Max(16, Width - 6);
            double captureHeight = Math.Max(16, Height - 37);
            
            Rect captureRect = new Rect(captureLeft, captureTop, captureWidth, captureHeight);
            RecordingRequested?.Invoke(captureRect);
        }
        else
        {
            StopRequested?.Invoke();
        }
    }

    public void SetRecordingState(bool isRecording)
    {
        // Returning early on an unchanged state keeps the timer from being restarted or the
        // toolbar from being forced visible.
        if (IsRecording == isRecording) return;
        IsRecording = isRecording;
        
        var brushConverter = new BrushConverter();
        if (isRecording)
        {
            RecBtn.Content = "STOP";
            // Muted Crimson highlight
            RegionBorder.BorderBrush = (Brush)brushConverter.ConvertFromString("#BF616A")!;
            HeaderBar.Background = (Brush)brushConverter.ConvertFromString("#4C1111")!;
            _autoHideTimer.Start();
        }
        else
        {
            RecBtn.Content = "REC";
            RegionBorder.BorderBrush = (Brush)brushConverter.ConvertFromString("#5E81AC")!;
            HeaderBar.Background = (Brush)brushConverter.ConvertFromString("#222834")!;
            _autoHideTimer.Stop();
            ShowToolbar();
        }
    }

    public Rect GetCurrentCaptureRegion()
    {
        double captureLeft = Left + 3;
        double captureTop = Top + 34;
        double captureWidth = Math.Max(16, Width - 6);
        double captureHeight = Math.Max(16, Height - 37);
        return new Rect(captureLeft, captureTop, captureWidth, captureHeight);
    }
}
