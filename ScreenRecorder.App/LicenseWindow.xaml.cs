/*
 * Runs a draggable dialog that activates the product through ILicenseManager, either with an email
 * and key or by starting a trial. Both paths set DialogResult to true and close on success; a
 * failure shows the manager's message and leaves the dialog open.
 */
using System.Windows;
using ScreenRecorder.Shared.Licensing;

namespace ScreenRecorder.App;

public partial class LicenseWindow : Window
{
    private readonly ILicenseManager _licenseManager;

    public LicenseWindow(ILicenseManager licenseManager)
    {
        _licenseManager = licenseManager;
        InitializeComponent();

        // DragMove works only while the left button is held, so other buttons are ignored.
        MouseDown += (s, e) =>
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        };
    }

    private void OnActivateClick(object sender, RoutedEventArgs e)
    {
        string email = txtEmail.Text.Trim();
        string key = txtLicense.Text.Trim();

        // A basic check only: the email must be non-blank and contain "@". Both fields are trimmed
        // before this check and before being passed on.
        if (string.IsNullOrWhiteSpace(email) || !email.Contains("@"))
        {
            NotificationWindow.Show("الرجاء إدخال بريد إلكتروني صحيح.", "تنبيه", this);
            return;
        }

        if (string.IsNullOrWhiteSpace(key))
        {
            NotificationWindow.Show("الرجاء إدخال مفتاح الترخيص.", "تنبيه", this);
            return;
        }

        // The key comes first and the email second; msg is shown only when activation fails.
        if (_licenseManager.TryActivate(key, email, out string msg))
        {
            NotificationWindow.Show("تم تفعيل البرنامج بنجاح.", "نجاح", this);
            DialogResult = true;
            Close();
        }
        else
        {
            NotificationWindow.Show(msg, "فشل التفعيل", this);
        }
    }

    /// <summary>
    /// This is async void because it is an event handler; the dialog stays open while the trial
    /// request is awaited.
    /// </summary>
    private async void OnTrialClick(object sender, RoutedEventArgs e)
    {
        var (success, message) = await _licenseManager.ActivateTrialAsync();
        if (success)
        {
            DialogResult = true;
            Close();
        }
        else
        {
            NotificationWindow.Show(message, "فشل بدء التجربة", this);
        }
    }
}
