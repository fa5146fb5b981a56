/*
 * Keeps a transparent, topmost window over the whole virtual screen that shows an optional logo
 * image and an optional text box. Both elements share one single-cell Grid and are placed only by
 * alignment, so they overlap when given the same position. The constructor builds everything on
 * the UI thread. UpdateLogo and UpdateText switch each element on or off and place it through
 * ApplyPosition. Start and Stop only show and hide the window, so the elements' state carries over
 * between them.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenRecorder.App.Helpers;
using ScreenRecorder.Application.Interfaces;

namespace ScreenRecorder.App.Services;

public sealed class StaticOverlayService
{
    private Window _overlayWindow;
    private Image _logoImage;
    private TextBlock _textBlock;
    private Border _textContainer;

    public StaticOverlayService()
    {
        InitializeWindow();
    }

    private void InitializeWindow()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Uniform stretch inside the 200 by 200 limit keeps the aspect ratio, so a 400 by 100
            // image shows at 200 by 50. The 20-unit margin keeps it off the screen edge.
            _logoImage = new Image
            {
                Stretch = Stretch.Uniform,
                MaxWidth = 200,
                MaxHeight = 200,
                Margin = new Thickness(20),
                Visibility = Visibility.Collapsed
            };

            // Text wraps once it reaches 800 units wide instead of running across the whole
            // screen.
            _textBlock = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 24,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 800
            };

            _textContainer = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(15, 10, 15, 10),
                Margin = new Thickness(20),
                Child = _textBlock,
                Visibility = Visibility.Collapsed
            };

            var root = new Grid();
            root.Children.Add(_logoImage);
            root.Children.Add(_textContainer);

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
                Height = SystemParameters.VirtualScreenHeight,
                IsHitTestVisible = false
            };

            WindowHelper.MakeClickThrough(_overlayWindow);
        });
    }

    public void UpdateLogo(bool show, string path, int opacity, string position)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            if (_logoImage == null) return;

            // A blank path or a missing file hides the logo without trying to load it.
            if (show && !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                try
                {
                    // new Uri(path) needs an absolute path. A relative path that passed
                    // File.Exists throws here and lands in the catch, which leaves the logo
                    // hidden.
                    _logoImage.Source = new BitmapImage(new Uri(path));
                    // This converts the percentage to WPF's 0 to 1 range, so 55 becomes 0.55.
                    _logoImage.Opacity = opacity / 100.0;
                    ApplyPosition(_logoImage, position);
                    _logoImage.Visibility = Visibility.Visible;
                }
                catch
                {
                    _logoImage.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                _logoImage.Visibility = Visibility.Collapsed;
            }
        });
    }

    public void UpdateText(bool show, string text, string position)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            if (_textBlock == null || _textContainer == null) return;

            // Whitespace-only text counts as none, so the dark box is hidden instead of shown
            // empty.
            if (show && !string.IsNullOrWhiteSpace(text))
            {
                _textBlock.Text = text;
                ApplyPosition(_textContainer, position);
                _textContainer.Visibility = Visibility.Visible;
            }
            else
            {
                _textContainer.Visibility = Visibility.Collapsed;
            }
        });
    }

    private static void ApplyPosition(FrameworkElement element, string position)
    {
        // Unknown names, null included, fall back to TopRight.
        var (horizontal, vertical) = position switch
        {
            "TopLeft" => (HorizontalAlignment.Left, VerticalAlignment.Top),
            "TopCenter" => (HorizontalAlignment.Center, VerticalAlignment.Top),
            "TopRight" => (HorizontalAlignment.Right, VerticalAlignment.Top),
            "MiddleLeft" => (HorizontalAlignment.Left, VerticalAlignment.Center),
            "Center" => (HorizontalAlignment.Center, VerticalAlignment.Center),
            "MiddleRight" => (HorizontalAlignment.Right, VerticalAlignment.Center),
            "BottomLeft" => (HorizontalAlignment.Left, VerticalAlignment.Bottom),
            "BottomCenter" => (HorizontalAlignment.Center, VerticalAlignment.Bottom),
            "BottomRight" => (HorizontalAlignment.Right, VerticalAlignment.Bottom),
            _ => (HorizontalAlignment.Right, VerticalAlignment.Top)
        };

        element.HorizontalAlignment = horizontal;
        element.VerticalAlignment = vertical;
    }

    public void Start()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // The window is shown only when hidden, so repeated Start calls leave it as it is.
            if (_overlayWindow != null && !_overlayWindow.IsVisible)
            {
                _overlayWindow.Show();
            }
        });
    }

    public void Stop()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Hide keeps the window and its elements, so a later Start shows the same logo and
            // text.
            _overlayWindow?.Hide();
        });
    }
}
