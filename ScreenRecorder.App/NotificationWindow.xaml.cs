/*
 * A modal, draggable message box that shows a title, a message and an icon glyph. Show offers only
 * OK. ShowYesNo relabels OK, reveals the No button and returns whether OK was chosen. SetupOwner
 * picks the owner window.
 */
using System.Windows;
using System.Windows.Input;

namespace ScreenRecorder.App;

public partial class NotificationWindow : Window
{
    public NotificationWindow(string message, string title = "تنبيه", string icon = "\uE7BA")
    {
        InitializeComponent();
        txtMessage.Text = message;
        txtTitle.Text = title;
        iconLabel.Text = icon;

        // A left press anywhere on the window starts a drag.
        MouseDown += (s, e) =>
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        };
    }

    public static void Show(string message, string title = "تنبيه", Window? owner = null)
    {
        var win = new NotificationWindow(message, title);
        SetupOwner(win, owner);
        win.ShowDialog();
    }

    public static bool ShowYesNo(string message, string title = "تنبيه", Window? owner = null)
    {
        var win = new NotificationWindow(message, title, "\uE7BA");
        win.btnOk.Content = "نعم";
        win.btnNo.Visibility = System.Windows.Visibility.Visible;
        
        SetupOwner(win, owner);
        // ShowDialog returns a nullable bool, so closing without either button counts as "no".
        return win.ShowDialog() == true;
    }

    /// <summary>
    /// An explicit owner wins. Otherwise the application's main window is used only while it is
    /// visible, and if it isn't, the dialog has no owner.
    /// </summary>
    private static void SetupOwner(Window win, Window? owner)
    {
        if (owner != null)
        {
            win.Owner = owner;
        }
        else if (System.Windows.Application.Current.MainWindow != null && 
                 System.Windows.Application.Current.MainWindow.IsVisible)
        {
            win.Owner = System.Windows.Application.Current.MainWindow;
        }
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void OnNoClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
