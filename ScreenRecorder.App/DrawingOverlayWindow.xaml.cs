/*
 * Turns a window covering every monitor into an annotation layer where the user draws pens,
 * highlights, lines, arrows, rectangles, ellipses and text over the desktop. Toolbar handlers and
 * keyboard shortcuts set the shared tool, color and thickness fields. The mouse handlers then run
 * one gesture at a time: mouse down creates a shape and adds it to the canvas, mouse move reshapes
 * it while _isDrawing is set, and mouse up commits it to the undo stack. Undo, redo, erase and
 * clear move canvas children between the canvas and the two stacks. Closing only hides the window,
 * and exiting wipes the drawing and raises DrawingModeExited.
 */
using System;

using System.Collections.Generic;

using System.Linq;


using System.Windows;

using System.Windows.Controls;

using System.Windows.Input;

using System.Windows.Media;

using System.Windows.Shapes;

namespace ScreenRecorder.App;



public partial class DrawingOverlayWindow : Window

{

    // ── State ────────────────────────────────────────────────────────

    private DrawTool _activeTool = DrawTool.Pen;

    /// <summary>
    /// Default stroke color, the same value the Red button sets. Each new shape copies it into its
    /// own brush at mouse down, so changing the color later does not recolor existing shapes.
    /// </summary>
    private Color _strokeColor = Color.FromRgb(0xE2, 0x5C, 0x5C);

    /// <summary>
    /// Base thickness from the size slider. The highlighter triples it, the eraser radius adds 8 to
    /// it, and text font size adds 14 to it.
    /// </summary>
    private double _strokeThickness = 4.0;

    /// <summary>
    /// Set from a drawing or eraser mouse down until mouse up; mouse move ignores input while it is
    /// false.
    /// </summary>
    private bool _isDrawing;

    /// <summary>
    /// Canvas position of the last mouse down, used as the anchor for every shape and as the text
    /// insertion point.
    /// </summary>
    private Point _startPoint;

    /// <summary>
    /// Shape being dragged: it is already on the canvas but only reaches the undo stack at mouse
    /// up.
    /// </summary>
    private UIElement? _currentShape;

    /// <summary>
    /// Pen and highlighter strokes use this geometry with the single figure below, and mouse move
    /// appends segments to that figure.
    /// </summary>
    private PathGeometry? _freeGeometry;

    private PathFigure? _freeFigure;

    /// <summary>
    /// Committed elements in drawing order; the top is what undo removes first.
    /// </summary>
    private readonly Stack<UIElement> _undoStack = new();

    /// <summary>
    /// Elements taken off the canvas by undo. PushToUndo empties it, so any new shape ends the redo
    /// history.
    /// </summary>
    private readonly Stack<UIElement> _redoStack = new();



    // ── Constructor ──────────────────────────────────────────────────

    public DrawingOverlayWindow()

    {

        InitializeComponent();

        UpdateColorPreview();

        // An alpha of 1 out of 255 leaves the overlay visually clear while the grid still has a
        // painted background. SetTool swaps in Transparent only for the Cursor tool.
        RootGrid.Background = new SolidColorBrush(Color.FromArgb(0x01, 0, 0, 0));

    }



    // ── Window setup ─────────────────────────────────────────────────

    private void OnWindowLoaded(object sender, RoutedEventArgs e) => UpdateBounds();

    /// <summary>
    /// Hides Window.Show with new, so bounds are recomputed on each show through this type. A call
    /// made through a plain Window reference reaches base Show and skips UpdateBounds.
    /// </summary>
    public new void Show() { UpdateBounds(); base.Show(); }



    /// <summary>
    /// The virtual screen spans all monitors, so Left and Top can be negative when a monitor sits
    /// left of or above the primary one.
    /// </summary>
    private void UpdateBounds()

    {

        Left = SystemParameters.VirtualScreenLeft;

        Top = SystemParameters.VirtualScreenTop;

        Width = SystemParameters.VirtualScreenWidth;

        Height = SystemParameters.VirtualScreenHeight;

    }



    // ── Tool selection ────────────────────────────────────────────────

    private void SetTool(DrawTool tool)

    {

        _activeTool = tool;

        // Every tool except Cursor counts as annotating.
        bool annotating = tool != DrawTool.Cursor;

        // With Cursor, the canvas stops taking hit tests, so clicks no longer start strokes.
        DrawingCanvas.IsHitTestVisible = annotating;

        RootGrid.Background = annotating

            ? new SolidColorBrush(Color.FromArgb(0x01, 0, 0, 0))

            : Brushes.Transparent;

        // Eraser shows the No cursor, Text shows an I-beam, and the drawing tools show a
        // crosshair.
        DrawingCanvas.Cursor = tool == DrawTool.Cursor ? Cursors.Arrow

                             : tool == DrawTool.Eraser ? Cursors.No

                             : tool == DrawTool.Text   ? Cursors.IBeam

                             : Cursors.Cross;

    }



    private void OnToolCursor(object s, RoutedEventArgs e) => SetTool(DrawTool.Cursor);

    private void OnToolPen(object s, RoutedEventArgs e) => SetTool(DrawTool.Pen);

    private void OnToolHighlighter(object s, RoutedEventArgs e) => SetTool(DrawTool.Highlighter);

    private void OnToolLine(object s, RoutedEventArgs e) => SetTool(DrawTool.Line);

    private void OnToolArrow(object s, RoutedEventArgs e) => SetTool(DrawTool.Arrow);

    private void OnToolRect(object s, RoutedEventArgs e) => SetTool(DrawTool.Rect);

    private void OnToolEllipse(object s, RoutedEventArgs e) => SetTool(DrawTool.Ellipse);

    private void OnToolText(object s, RoutedEventArgs e) => SetTool(DrawTool.Text);

    private void OnToolEraser(object s, RoutedEventArgs e) => SetTool(DrawTool.Eraser);



    // ── Colors ────────────────────────────────────────────────────────

    private void SetColor(Color c) { _strokeColor = c; UpdateColorPreview(); }



    /// <summary>
    /// Checks ColorPreview for null so the method does nothing if the named control has not been
    /// assigned.
    /// </summary>
    private void UpdateColorPreview()

    {

        if (ColorPreview != null)

            ColorPreview.Background = new SolidColorBrush(_strokeColor);

    }



    private void OnColorRed(object s, RoutedEventArgs e) => SetColor(Color.FromRgb(0xE2, 0x5C, 0x5C));

    private void OnColorOrange(object s, RoutedEventArgs e) => SetColor(Color.FromRgb(0xE8, 0x91, 0x4A));

    private void OnColorYellow(object s, RoutedEventArgs e) => SetColor(Color.FromRgb(0xF0, 0xD0, 0x50));

    private void OnColorGreen(object s, RoutedEventArgs e) => SetColor(Color.FromRgb(0x5D, 0xC4, 0x76));

    private void OnColorBlue(object s, RoutedEventArgs e) => SetColor(Color.FromRgb(0x5E, 0x81, 0xAC));

    private void OnColorWhite(object s, RoutedEventArgs e) => SetColor(Colors.White);

    private void OnColorBlack(object s, RoutedEventArgs e) => SetColor(Color.FromRgb(0x1A, 0x1A, 0x2E));



    private void OnPickCustomColor(object s, MouseButtonEventArgs e)

    {

        // Uses the Windows Forms dialog. Its System.Drawing color is rebuilt from R, G and B only,
        // so any alpha is dropped.
        var dlg = new System.Windows.Forms.ColorDialog { FullOpen = true };

        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)

        {

            var mc = dlg.Color;

            SetColor(Color.FromRgb(mc.R, mc.G, mc.B));

        }

    }



    // ── Thickness ─────────────────────────────────────────────────────

    private void OnSizeChanged(object s, RoutedPropertyChangedEventArgs<double> e)

    {

        // The label shows the value truncated, for example 4.7 shows as 4. The null check covers
        // ValueChanged firing before SizeLabel is assigned.
        _strokeThickness = e.NewValue;

        if (SizeLabel != null) SizeLabel.Text = ((int)e.NewValue).ToString();

    }



    // ── Whiteboard ────────────────────────────────────────────────────

    private void OnToggleWhiteboard(object s, RoutedEventArgs e)

        => WhiteboardBg.Visibility = WhiteboardBtn.IsChecked == true

            ? Visibility.Visible : Visibility.Collapsed;



    // ── Undo / Redo ───────────────────────────────────────────────────

    private void PushToUndo(UIElement el) { _undoStack.Push(el); _redoStack.Clear(); }



    private void OnUndo(object s, RoutedEventArgs e) => UndoStep();

    private void OnRedo(object s, RoutedEventArgs e) => RedoStep();



    /// <summary>
    /// Does nothing on an empty stack. Otherwise it moves the newest committed element from the
    /// canvas to the redo stack.
    /// </summary>
    private void UndoStep()

    {

        if (_undoStack.Count == 0) return;

        var el = _undoStack.Pop();

        DrawingCanvas.Children.Remove(el);

        _redoStack.Push(el);

    }



    /// <summary>
    /// Re-adds the element at the end of Children, so it draws above any shapes that stayed on the
    /// canvas.
    /// </summary>
    private void RedoStep()

    {

        if (_redoStack.Count == 0) return;

        var el = _redoStack.Pop();

        DrawingCanvas.Children.Add(el);

        _undoStack.Push(el);

    }



    /// <summary>
    /// Drops everything with no way to undo, including any half-built stroke, then moves keyboard
    /// focus to the canvas.
    /// </summary>
    private void OnClear(object s, RoutedEventArgs e)

    {

        DrawingCanvas.Children.Clear();

        _undoStack.Clear();

        _redoStack.Clear();

        _currentShape = null;

        _freeFigure = null;

        _freeGeometry = null;

        DrawingCanvas.Focus();

    }



    private void OnExit(object s, RoutedEventArgs e) => ExitDrawing();



    /// <summary>
    /// Resets shapes, history, the whiteboard and the text panel, then hides the window. The
    /// instance stays reusable for the next Show.
    /// </summary>
    private void ExitDrawing()

    {

        DrawingCanvas.Children.Clear();

        _undoStack.Clear();

        _redoStack.Clear();

        WhiteboardBg.Visibility = Visibility.Collapsed;

        WhiteboardBtn.IsChecked = false;

        TextInputPanel.Visibility = Visibility.Collapsed;

        // A drag under way is dropped with the shapes, so no later mouse move edits it.
        _isDrawing = false;

        _currentShape = null;

        Hide();

        // Raised after Hide, so listeners see the overlay already gone.
        DrawingModeExited?.Invoke(this, EventArgs.Empty);

    }



    // ── Keyboard shortcuts (window-level) ────────────────────────────

    private void OnKeyDown(object s, KeyEventArgs e)

    {

        // Modifiers are read from the keyboard state when the event arrives, not from the event
        // args.
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

        bool alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);

        bool ctrlAlt = ctrl && alt;



        // Escape and Delete act with or without modifiers. Delete passes the key args on to
        // OnClear as plain routed args.
        if (e.Key == Key.Escape) { ExitDrawing(); return; }

        if (e.Key == Key.Delete) { OnClear(s, e); return; }

        // Requiring no Alt keeps Ctrl+Alt+Z and Ctrl+Alt+Y out of undo and redo. Those
        // combinations fall through to the switch and match no case.
        if (ctrl && !alt && e.Key == Key.Z) { UndoStep(); return; }

        if (ctrl && !alt && e.Key == Key.Y) { RedoStep(); return; }

        // Every remaining shortcut needs both Ctrl and Alt; an added Shift is not checked.
        if (!ctrlAlt) return;



        switch (e.Key)

        {

            case Key.D: ExitDrawing(); break;

            case Key.Q:

                // Flips the toggle in code, then calls the handler directly to apply the new
                // visibility.
                WhiteboardBtn.IsChecked = WhiteboardBtn.IsChecked != true;

                OnToggleWhiteboard(s, e);

                break;

            // Each case checks the matching toolbar button so the toolbar shows the tool, then
            // applies the tool. Ellipse is mapped to O rather than 7.
            case Key.D1: CursorToolBtn.IsChecked = true; SetTool(DrawTool.Cursor); break;

            case Key.D2: PenToolBtn.IsChecked = true; SetTool(DrawTool.Pen); break;

            case Key.D3: HighlighterBtn.IsChecked = true; SetTool(DrawTool.Highlighter); break;

            case Key.D4: LineBtn.IsChecked = true; SetTool(DrawTool.Line); break;

            case Key.D5: ArrowBtn.IsChecked = true; SetTool(DrawTool.Arrow); break;

            case Key.D6: RectBtn.IsChecked = true; SetTool(DrawTool.Rect); break;

            case Key.O: EllipseBtn.IsChecked = true; SetTool(DrawTool.Ellipse); break;

            case Key.D8: TextBtn.IsChecked = true; SetTool(DrawTool.Text); break;

            case Key.D9: EraserBtn.IsChecked = true; SetTool(DrawTool.Eraser); break;

            case Key.D0: OnClear(s, e); break;

        }

    }



    // ── Canvas mouse ─────────────────────────────────────────────────

    private void OnCanvasMouseDown(object s, MouseButtonEventArgs e)

    {

        if (_activeTool == DrawTool.Cursor) return;

        _startPoint = e.GetPosition(DrawingCanvas);



        // Text does not start a drag. It moves the input panel to the click point, and PlaceText
        // adds the text later on Enter.
        if (_activeTool == DrawTool.Text)

        {

            _textInsertPoint = _startPoint;

            Canvas.SetLeft(TextInputPanel, _startPoint.X);

            Canvas.SetTop(TextInputPanel, _startPoint.Y);

            TextInputPanel.Visibility = Visibility.Visible;

            TextInputBox.Focus();

            TextInputBox.Text = "";

            return;

        }



        // The eraser removes at the click, then captures the mouse and sets _isDrawing so mouse
        // move keeps erasing. At mouse up _currentShape is null, so nothing is pushed.
        if (_activeTool == DrawTool.Eraser)

        {

            EraseAt(_startPoint);

            DrawingCanvas.CaptureMouse();

            _isDrawing = true;

            return;

        }



        _isDrawing = true;

        // Capture keeps move and up events coming to the canvas even when the pointer leaves it
        // mid-drag.
        DrawingCanvas.CaptureMouse();



        var brush = new SolidColorBrush(_strokeColor);

        // Highlighter example: thickness 4 becomes a 12-wide stroke at 0.45 opacity.
        double thick = _activeTool == DrawTool.Highlighter ? _strokeThickness * 3 : _strokeThickness;

        double opacity = _activeTool == DrawTool.Highlighter ? 0.45 : 1.0;



        switch (_activeTool)

        {

            case DrawTool.Pen:

            case DrawTool.Highlighter:

                _freeGeometry = new PathGeometry();

                // Unfilled open figure starting at the press point, so the stroke is a polyline
                // and not a closed shape.
                _freeFigure = new PathFigure { StartPoint = _startPoint, IsFilled = false };

                _freeGeometry.Figures.Add(_freeFigure);

                _currentShape = new System.Windows.Shapes.Path

                {

                    Data = _freeGeometry,

                    Stroke = brush,

                    StrokeThickness = thick,

                    StrokeLineJoin = PenLineJoin.Round,

                    StrokeStartLineCap = PenLineCap.Round,

                    StrokeEndLineCap = PenLineCap.Round,

                    Opacity = opacity,

                };

                break;



            case DrawTool.Line:

                // Starts at zero length; mouse move only moves the second end.
                _currentShape = new Line

                {

                    X1 = _startPoint.X,

                    Y1 = _startPoint.Y,

                    X2 = _startPoint.X,

                    Y2 = _startPoint.Y,

                    Stroke = brush,

                    StrokeThickness = thick,

                    StrokeStartLineCap = PenLineCap.Round,

                    StrokeEndLineCap = PenLineCap.Round,

                };

                break;



            case DrawTool.Arrow:

                // A zero-length arrow; mouse move rebuilds it whole on every move.
                _currentShape = BuildArrow(_startPoint, _startPoint, brush, thick);

                break;



            case DrawTool.Rect:

                _currentShape = new Rectangle

                {

                    Stroke = brush,

                    StrokeThickness = thick,

                    Fill = Brushes.Transparent,

                };

                // Rectangle and ellipse get only their top-left here; mouse move sets the size.
                Canvas.SetLeft(_currentShape, _startPoint.X);

                Canvas.SetTop(_currentShape, _startPoint.Y);

                break;



            case DrawTool.Ellipse:

                _currentShape = new System.Windows.Shapes.Ellipse

                {

                    Stroke = brush,

                    StrokeThickness = thick,

                    Fill = Brushes.Transparent,

                };

                Canvas.SetLeft(_currentShape, _startPoint.X);

                Canvas.SetTop(_currentShape, _startPoint.Y);

                break;

        }



        // Added at once so the shape is visible during the whole drag.
        if (_currentShape != null)

            DrawingCanvas.Children.Add(_currentShape);

    }



    private void OnCanvasMouseMove(object s, MouseEventArgs e)

    {

        if (!_isDrawing) return;

        var pt = e.GetPosition(DrawingCanvas);

        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);



        if (_activeTool == DrawTool.Eraser) { EraseAt(pt); return; }



        switch (_activeTool)

        {

            case DrawTool.Pen:

            case DrawTool.Highlighter:

                // Each move event appends one straight segment, so the smoothness of a stroke
                // depends on how often move events arrive.
                _freeFigure?.Segments.Add(new LineSegment(pt, isStroked: true));

                break;



            case DrawTool.Line:

                if (_currentShape is Line ln)

                {

                    // With Shift held, the end snaps to horizontal or vertical through SnapAxis.
                    var snapped = shift ? SnapAxis(_startPoint, pt) : pt;

                    ln.X2 = snapped.X;

                    ln.Y2 = snapped.Y;

                }

                break;



            case DrawTool.Arrow:

                // The arrow geometry is frozen, so each move replaces the whole path. The brush
                // comes from the previous path, which keeps the mouse-down color; Red is the
                // fallback.
                DrawingCanvas.Children.Remove(_currentShape);

                var snappedA = shift ? SnapAxis(_startPoint, pt) : pt;

                _currentShape = BuildArrow(_startPoint, snappedA,

                    (_currentShape as System.Windows.Shapes.Path)?.Stroke as SolidColorBrush ?? Brushes.Red,

                    _strokeThickness);

                DrawingCanvas.Children.Add(_currentShape);

                break;



            case DrawTool.Rect:

                if (_currentShape is Rectangle rect)

                {

                    // Normalizing handles drags up or to the left, which would otherwise give
                    // negative sizes; Shift forces a square or circle.
                    var (l, t, w, h) = GetNormalizedRect(_startPoint, pt, shift);

                    Canvas.SetLeft(rect, l); Canvas.SetTop(rect, t);

                    rect.Width = w; rect.Height = h;

                }

                break;



            case DrawTool.Ellipse:

                if (_currentShape is System.Windows.Shapes.Ellipse ell)

                {

                    var (l, t, w, h) = GetNormalizedRect(_startPoint, pt, shift);

                    Canvas.SetLeft(ell, l); Canvas.SetTop(ell, t);

                    ell.Width = w; ell.Height = h;

                }

                break;

        }

    }



    private void OnCanvasMouseUp(object s, MouseButtonEventArgs e)

    {

        // Eraser drags reach the commit step with no current shape and only release capture.
        if (!_isDrawing) return;

        _isDrawing = false;

        DrawingCanvas.ReleaseMouseCapture();



        if (_currentShape != null)

        {

            PushToUndo(_currentShape);

            _currentShape = null;

            _freeFigure = null;

            _freeGeometry = null;

        }

    }



    // ── Eraser ────────────────────────────────────────────────────────

    private void EraseAt(Point pos)

    {

        // Example: thickness 4 gives a 12-pixel reach around the bounding box corners.
        double radius = _strokeThickness + 8;

        // Walks from the last child so the topmost element is tested first, and the break removes
        // at most one element per call.
        for (int i = DrawingCanvas.Children.Count - 1; i >= 0; i--)

        {

            if (DrawingCanvas.Children[i] is not UIElement el) continue;

            var bounds = el.TransformToAncestor(DrawingCanvas).TransformBounds(

                new Rect(el.RenderSize));

            // An element is hit when the point is inside its bounds or within the radius of the
            // top-left or bottom-right corner.
            if (bounds.Contains(pos) ||

                Distance(bounds.TopLeft, pos) < radius ||

                Distance(bounds.BottomRight, pos) < radius)

            {

                DrawingCanvas.Children.RemoveAt(i);

                // Where walks the stack from the top, and Reverse turns that back into
                // bottom-first order for pushing. Example: stack top C, B, A with B erased gives
                // C, A, reversed to A, C, then pushed so C is on top again.
                var kept = _undoStack.Where(x => !ReferenceEquals(x, el)).Reverse().ToList();

                _undoStack.Clear();

                foreach (var x in kept) _undoStack.Push(x);

                break;

            }

        }

    }



    // ── Text input ────────────────────────────────────────────────────

    private void OnTextBoxKeyDown(object s, KeyEventArgs e)

    {

        // Enter commits the text through PlaceText.
        if (e.Key == Key.Enter) PlaceText();

        // Escape is marked handled so handlers further up the bubbling route skip it; the typed
        // text stays in the box.
        if (e.Key == Key.Escape) { TextInputPanel.Visibility = Visibility.Collapsed; e.Handled = true; }

    }



    private void PlaceText()

    {

        // Empty or whitespace-only input just closes the panel and adds nothing.
        if (string.IsNullOrWhiteSpace(TextInputBox.Text))

        {

            TextInputPanel.Visibility = Visibility.Collapsed;

            return;

        }

        // Font size follows thickness, for example 4 gives 18.
        var tb = new TextBlock

        {

            Text = TextInputBox.Text,

            Foreground = new SolidColorBrush(_strokeColor),

            FontSize = 14 + _strokeThickness,

            FontWeight = FontWeights.SemiBold,

        };

        Canvas.SetLeft(tb, _textInsertPoint.X);

        Canvas.SetTop(tb, _textInsertPoint.Y);

        DrawingCanvas.Children.Add(tb);

        PushToUndo(tb);

        TextInputPanel.Visibility = Visibility.Collapsed;

        TextInputBox.Text = "";

    }



    // ── Helpers ───────────────────────────────────────────────────────

    private static (double l, double t, double w, double h) GetNormalizedRect(Point s, Point e, bool square)

    {

        // Example: s=(100,100), e=(40,130) gives w=60 and h=30, so left 40 and top 100. Square
        // mode makes both 30, and each side is at least 1.
        double w = Math.Abs(e.X - s.X), h = Math.Abs(e.Y - s.Y);

        if (square) w = h = Math.Min(w, h);

        return (Math.Min(s.X, e.X), Math.Min(s.Y, e.Y), Math.Max(w, 1), Math.Max(h, 1));

    }



    private static Point SnapAxis(Point from, Point to)

    {

        // Keeps the axis with the larger movement. Example: (0,0) to (50,10) gives (50,0); a tie
        // snaps to vertical.
        if (Math.Abs(to.X - from.X) > Math.Abs(to.Y - from.Y))

            return new Point(to.X, from.Y);

        return new Point(from.X, to.Y);

    }



    private static double Distance(Point a, Point b) =>

        Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));



    /// <summary>
    /// The shaft is one figure and the head is a second open polyline, p1 to the tip to p2. Its two
    /// points lie headLen back from the tip at 30 degrees either side of the shaft. headLen is at
    /// least 18: thickness 4 gives 18, and thickness 6 gives 24.
    /// </summary>
    private UIElement BuildArrow(Point from, Point to, SolidColorBrush? brush, double thick)

    {

        brush ??= new SolidColorBrush(_strokeColor);

        var geom = new StreamGeometry();

        double angle = Math.Atan2(to.Y - from.Y, to.X - from.X);

        double headLen = Math.Max(thick * 4, 18);

        double arrowAngle = Math.PI / 6;



        using (var ctx = geom.Open())

        {

            ctx.BeginFigure(from, false, false);

            ctx.LineTo(to, isStroked: true, isSmoothJoin: false);

            var p1 = new Point(to.X - headLen * Math.Cos(angle - arrowAngle),

                                to.Y - headLen * Math.Sin(angle - arrowAngle));

            var p2 = new Point(to.X - headLen * Math.Cos(angle + arrowAngle),

                                to.Y - headLen * Math.Sin(angle + arrowAngle));

            ctx.BeginFigure(p1, false, false);

            ctx.LineTo(to, true, false);

            ctx.LineTo(p2, true, false);

        }

        // Freezing makes the geometry unmodifiable, which is why mouse move builds a new arrow
        // rather than editing this one.
        geom.Freeze();



        return new System.Windows.Shapes.Path

        {

            Data = geom,

            Stroke = brush,

            StrokeThickness = thick,

            StrokeStartLineCap = PenLineCap.Round,

            StrokeEndLineCap = PenLineCap.Round,

            StrokeLineJoin = PenLineJoin.Round,

        };

    }



    // ── Prevent closing ───────────────────────────────────────────────

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)

    {

        // Cancelling the close and hiding keeps one window instance alive for later Show calls.
        e.Cancel = true;

        Hide();

    }



    public event EventHandler? DrawingModeExited;



    /// <summary>
    /// Set at a Text mouse down and read by PlaceText, so the text lands where the panel was
    /// opened.
    /// </summary>
    private Point _textInsertPoint;

}

/// <summary>
/// Cursor is the only value that turns off canvas hit testing in SetTool.
/// </summary>
public enum DrawTool { Cursor, Pen, Highlighter, Line, Arrow, Rect, Ellipse, Text, Eraser }
