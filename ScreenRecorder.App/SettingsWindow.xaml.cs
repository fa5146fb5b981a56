/*
 * A settings dialog with a draggable title bar. OK sets DialogResult to true, which closes a
 * window shown with ShowDialog. Cancel closes it, so ShowDialog returns false.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace ScreenRecorder.App;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }

    private void OnOkClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }
}
