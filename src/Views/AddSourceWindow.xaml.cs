/*
 * Lets the user add either an Xtream server, given as host, user and password, or an M3U playlist
 * given by URL, and returns it only after a live check succeeds. OnModeChanged picks which input
 * panel is shown. OnAddClick validates the fields, builds a UserSource, disables the form and
 * awaits CheckAsync under a token held in _cts, which the Closed handler cancels. CheckAsync turns
 * account states and fetch exceptions into Arabic messages and returns null on success. Only then
 * is Result set and the dialog closed, so Result stays null on every other path.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Quaverex.Core.Net;

namespace Quaverex.App.Views;

/// <summary>Add a new source: an Xtream server or an M3U playlist by URL.</summary>
public partial class AddSourceWindow : Window
{
    /// <summary>
    /// Created anew for each check in OnAddClick and cancelled by the Closed handler, so a check
    /// still running when the window closes is abandoned; null until the first check.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True while a check is in flight; OnAddClick returns early on it, so repeated clicks cannot
    /// start overlapping checks.
    /// </summary>
    private bool _busy;

    /// <summary>The source the user added, or <c>null</c> when cancelled.</summary>
    public UserSource? Result { get; private set; }

    public AddSourceWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => HostBox.Focus();
        Closed += (_, _) => _cts?.Cancel();
    }

    /// <summary>
    /// IsChecked is a nullable bool, so an unset or indeterminate radio counts as M3U mode.
    /// </summary>
    private bool IsXtream => XtreamRadio.IsChecked == true;

    /// <summary>
    /// Reads whichever password control is in use; OnShowPassChanged copies the text across on each
    /// toggle, so both give the same value.
    /// </summary>
    private string Password =>
        (ShowPassBox.IsChecked == true ? PassText.Text : PassBox.Password).Trim();

    // Stale status is cleared on mode flip. The matching input gets focus so
    // the user can start typing without a click.
    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        // The handler can run while the markup is still loading and before these panels exist;
        // this guard skips that call.
        if (XtreamPanel is null || M3uPanel is null) return;
        XtreamPanel.Visibility = IsXtream ? Visibility.Visible : Visibility.Collapsed;
        M3uPanel.Visibility    = IsXtream ? Visibility.Collapsed : Visibility.Visible;
        // An empty text collapses the status line, and the null brush leaves its colour unchanged.
        ShowStatus("", null);
        (IsXtream ? (Control)HostBox : UrlBox).Focus();
    }

    /// <summary>
    /// Copies the password between the masked box and the plain text box on each toggle, so typed
    /// characters survive the switch either way.
    /// </summary>
    private void OnShowPassChanged(object sender, RoutedEventArgs e)
    {
        if (ShowPassBox.IsChecked == true)
        {
            PassText.Text = PassBox.Password;
            PassText.Visibility = Visibility.Visible;
            PassBox.Visibility  = Visibility.Hidden;
            PassText.Focus();
            // Puts the caret after the copied text so the user keeps typing where they left off.
            PassText.CaretIndex = PassText.Text.Length;
        }
        else
        {
            PassBox.Password = PassText.Text;
            PassBox.Visibility = Visibility.Visible;
            PassText.Visibility = Visibility.Hidden;
            // The plain copy is cleared once it is hidden, so the password then lives only in the
            // masked box.
            PassText.Text = "";
            PassBox.Focus();
        }
    }

    /// <summary>
    /// Shows a status line. <paramref name="brush"/> names a resource key
    /// (<c>Red</c>, <c>Green</c>, <c>Muted</c>) so a check result reads
    /// right off the screen.
    /// </summary>
    private void ShowStatus(string text, string? brush)
    {
        StatusText.Text = text;
        StatusText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // A null brush keeps the current colour; otherwise the key is looked up as a resource and
        // cast to a Brush.
        if (brush is not null) StatusText.Foreground = (System.Windows.Media.Brush)FindResource(brush);
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        Body.IsEnabled = !busy;
        AddButton.IsEnabled = !busy;
    }

    private async void OnAddClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        UserSource? source;
        if (IsXtream)
        {
            // NormalizeHost returns null when the text cannot be used as a server address, and
            // that case shows the format hint.
            var host = XtreamApi.NormalizeHost(HostBox.Text);
            var user = UserBox.Text.Trim();
            var pass = Password;
            // Checks run in order (host, user, password); the first missing or bad field shows its
            // message, takes focus and stops the add.
            if (host is null)
            {
                ShowStatus("عنوان السيرفر غير صحيح. اكتبه بالشكل:  http://example.com:8080", "Red");
                HostBox.Focus();
                return;
            }
            if (user.Length == 0)
            {
                ShowStatus("اكتب اسم المستخدم.", "Red");
                UserBox.Focus();
                return;
            }
            // Focus goes to whichever password control is currently visible.
            if (pass.Length == 0)
            {
                ShowStatus("اكتب كلمة المرور.", "Red");
                (ShowPassBox.IsChecked == true ? (Control)PassText : PassBox).Focus();
                return;
            }
            source = UserSource.Xtream(NameBox.Text, host, user, pass);
        }
        else
        {
            var url = UserSource.NormalizeUrl(UrlBox.Text);
            if (url is null)
            {
                ShowStatus("الرابط غير صحيح. يجب أن يبدأ بـ http:// أو https://", "Red");
                UrlBox.Focus();
                return;
            }
            source = UserSource.Playlist(NameBox.Text, url);
        }

        // The form is disabled before the await, so nothing can be edited or resubmitted during
        // the check.
        SetBusy(true);
        ShowStatus(IsXtream ? "جاري فحص الحساب…" : "جاري تحميل القائمة… قد يستغرق ذلك بعض الوقت مع القوائم الكبيرة.", "Muted");
        _cts = new CancellationTokenSource();

        string? failure;
        try
        {
            failure = await CheckAsync(source, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation means the window is already closing, so Result is left null and no
            // status is shown.
            return; // the window was closed mid-check
        }

        // Re-enabled so that after a failure the user can correct the fields and try again.
        SetBusy(false);
        if (failure is not null)
        {
            ShowStatus(failure, "Red");
            return;
        }

        // Result is set before DialogResult because setting DialogResult closes the dialog, and
        // the caller reads Result afterwards.
        Result = source;
        DialogResult = true;
    }

    // Checks the source before saving it, so a typo or an expired account is
    // reported now instead of surfacing as a broken source later. Returns the
    // Arabic failure message, or null when the source checks out.
    private static async Task<string?> CheckAsync(UserSource source, CancellationToken ct)
    {
        if (source.Kind == UserSourceKind.Xtream)
        {
            var account = await App.Xtream.CheckAccountAsync(
                source.Host, source.User, source.Pass, ct);
            // States not listed here fall to the last branch, which names the expiry date when
            // known, for example an Expires of 5 March 2024 is shown as 2024-03-05 in the
            // invariant culture.
            return account.State switch
            {
                AccountState.Ok => null,
                AccountState.Unreachable =>
                    "تعذّر الوصول إلى السيرفر. تأكد من العنوان ورقم المنفذ ومن اتصال الإنترنت.",
                AccountState.NotXtream =>
                    "هذا العنوان لا يبدو سيرفر Xtream Codes. تأكد منه مع مزوّد الخدمة.",
                AccountState.Denied =>
                    "اسم المستخدم أو كلمة المرور غير صحيحة.",
                _ => account.Expires is { } exp
                    ? $"هذا الاشتراك منتهي (بتاريخ {exp.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)})."
                    : "هذا الاشتراك موقوف أو منتهي."
            };
        }

        try
        {
            // M3U: fetching it is the only reliable proof it is a real playlist.
            await App.Xtream.FetchAsync(source.ToServer(), ct, true);
            return null;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so OnAddClick's cancellation handler sees it, instead of the general catch
            // below turning it into a failure message.
            throw;
        }
        catch (PanelHttpException ex)
        {
            App.Log($"my playlist: status {ex.StatusCode}");
            // For example, 403 gives the access-refused message with the code, 410 the no-playlist
            // message, and 500 the try-again-later message.
            return ex.StatusCode switch
            {
                401 or 403 => $"رفض الموقع الدخول (خطأ {ex.StatusCode}). تأكد من الرابط ومن أن اشتراكك ما زال فعّالًا.",
                404 or 410 => $"لا توجد قائمة في هذا الرابط (خطأ {ex.StatusCode}). تأكد من الرابط.",
                _          => $"ردّ الموقع بخطأ ({ex.StatusCode}). حاول مرة أخرى لاحقًا."
            };
        }
        catch (InvalidOperationException ex)
        {
            // The exception message is compared as exact text; any other wording goes to
            // Unexpected, which logs it.
            return ex.Message switch
            {
                "server unreachable" => "تعذّر الوصول إلى الرابط. تأكد منه ومن اتصال الإنترنت.",
                "server did not answer in time" => "الرابط لم يردّ في الوقت المناسب. حاول مرة أخرى.",
                "no channels returned" => "لا توجد قنوات في هذا الرابط. تأكد أنه رابط قائمة M3U وأن اشتراكك ما زال فعّالًا.",
                _ => Unexpected(ex)
            };
        }
        catch (Exception ex)
        {
            return Unexpected(ex);
        }
    }

    /// <summary>
    /// Logs the exception type and message, then returns a generic cannot-load message for the
    /// user.
    /// </summary>
    private static string Unexpected(Exception ex)
    {
        App.Log($"my playlist: {ex.GetType().Name} {ex.Message}");
        return "تعذّر تحميل القائمة من هذا الرابط.";
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;
}
