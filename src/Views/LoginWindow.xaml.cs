/*
 * An activation dialog that opens with a message for the LicenseStatus that sent the user here,
 * then submits the pasted code through LicenseService.ActivateAsync. It closes with DialogResult
 * true only when the result is Ok. Any other result shows its message in red and keeps the window
 * open, with the code selected for re-entry.
 */
using System;
using System.Threading;
using System.Windows;
using Quaverex.Core.Licensing;

namespace Quaverex.App.Views;

/// <summary>Activation: the user pastes the code from the site once per machine.</summary>
public partial class LoginWindow : Window
{
    private readonly LicenseService _license;
    private bool _busy;

    // `reason` explains why the user is here — a product that just asks again with
    // no explanation looks broken rather than strict.
    public LoginWindow(LicenseService license, LicenseStatus reason)
    {
        InitializeComponent();
        _license = license;
        ShowStatus(reason);
        Loaded += (_, _) => CodeBox.Focus();
    }

    /// <summary>
    /// Ok and any status not listed map to an empty string, so ShowStatus then leaves the red line
    /// blank.
    /// </summary>
    private static string Message(LicenseStatus status) => status switch
    {
        LicenseStatus.Invalid      => "الكود غير صحيح أو تم تغييره. هات الكود الحالي من الموقع وحاول تاني.",
        LicenseStatus.Expired      => "الكود ده انتهت مدته. هات الكود الجديد من الموقع.",
        LicenseStatus.DeviceLimit  => "الكود ده مستخدم على أقصى عدد أجهزة مسموح.",
        LicenseStatus.RateLimited  => "محاولات غلط كتير. استنى شوية وحاول تاني.",
        LicenseStatus.NoConnection => "تعذّر الاتصال بالسيرفر. اتأكد من الإنترنت وحاول تاني.",
        LicenseStatus.NotConfigured => "البرنامج مش مضبوط صح. تواصل مع الدعم.",
        _ => ""
    };

    private void ShowStatus(LicenseStatus status)
    {
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("Red");
        StatusText.Text = Message(status);
    }

    private async void OnLoginClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // A blank or whitespace-only code is rejected here, without any call to the service.
        if (string.IsNullOrWhiteSpace(CodeBox.Text))
        {
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("Red");
            StatusText.Text = "اكتب الكود الأول.";
            CodeBox.Focus();
            return;
        }

        _busy = true;
        // Input and button are disabled together with _busy, so the code cannot change while it is
        // being verified.
        CodeBox.IsEnabled = LoginButton.IsEnabled = false;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("Muted");
        StatusText.Text = "جاري التحقق…";

        LicenseResult result;
        try
        {
            result = await _license.ActivateAsync(CodeBox.Text, CancellationToken.None);
        }
        catch (Exception ex)
        {
            App.Log($"license: {ex.GetType().Name}");
            // Any exception from activation is shown as a connection failure; only the exception
            // type name is logged.
            result = new LicenseResult(LicenseStatus.NoConnection, null);
        }

        _busy = false;
        CodeBox.IsEnabled = LoginButton.IsEnabled = true;

        if (result.Status == LicenseStatus.Ok)
        {
            DialogResult = true;
            return;
        }
        ShowStatus(result.Status);
        // Selecting the whole code means the next paste or keystroke replaces it.
        CodeBox.SelectAll();
        CodeBox.Focus();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Opens the code page in the default browser through the shell; if launching fails, the dialog
    /// simply stays as it is.
    /// </summary>
    private void OnGetCodeClick(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "https://activation.example/code.php") { UseShellExecute = true });
        }
        catch { }
    }
}
