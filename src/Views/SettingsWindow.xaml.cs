using System;
using System.Threading;
using System.Windows;
using Quaverex.Core.Mpv;
using Quaverex.Core.Settings;

namespace Quaverex.App.Views;

/// <summary>The settings dialog: decoding, buffer size, and start-up options.</summary>
public partial class SettingsWindow : Window
{
    private readonly AppSettings _s;
    private bool _testing;

    public bool Saved { get; private set; }

    public SettingsWindow(AppSettings settings)
    {
        InitializeComponent();
        _s = settings;
        HwdecBox.IsChecked = _s.HardwareDecoding;
        BufferSlider.Value = _s.BufferSeconds;
        AutoPlayBox.IsChecked = _s.AutoPlayLast;
        TopmostBox.IsChecked = _s.AlwaysOnTop;
        LogosBox.IsChecked = _s.ShowLogos;
        // The ValueChanged handler can fire during InitializeComponent before BufferText exists,
        // which is why it checks for null. This call fills in the label once all the controls
        // exist.
        OnBufferChanged(this, default!);
    }

    private void OnBufferChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider snaps to whole ticks from 1 to 30, so the cast only drops a zero fraction.
        if (BufferText is not null) BufferText.Text = $"{(int)BufferSlider.Value} ث";
    }

    /// <summary>
    /// A player whose stream never starts is the one support call nobody can
    /// diagnose from a screenshot. This runs the engine's self test
    /// (see <see cref="MpvSelfTest"/>) and logs its report.
    /// Reads the engine the session is actually using (<see cref="App.ActiveEnginePath"/>),
    /// not whatever installation path the app was launched from.
    /// </summary>
    private async void OnTestEngineClick(object sender, RoutedEventArgs e)
    {
        if (_testing) return;
        _testing = true;
        TestButton.IsEnabled = false;
        TestState.Text = "جاري الاختبار…";
        TestState.Foreground = (System.Windows.Media.Brush)FindResource("Muted");
        bool ok = false;
        try
        {
            // The self test is capped at 40 seconds. When the timeout cancels it, the catch below
            // logs the cancellation and reports a failure.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            var (passed, report) = await MpvSelfTest.RunAsync(
                App.ActiveEnginePath ?? App.ResolveMpvPath(), App.Paths, cts.Token);
            ok = passed;
            App.Log("engine test " + (ok ? "passed" : "failed") + Environment.NewLine + report.Trim());
        }
        catch (Exception ex)
        {
            App.Log("engine test error: " + ex.Message);
        }
        finally
        {
            TestState.Text = ok
                ? "المحرك يعمل بشكل سليم"
                : "فشل اختبار المحرك — أعد تثبيت البرنامج أو تواصل مع الدعم";
            TestState.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "Green" : "Red");
            _testing = false;
            TestButton.IsEnabled = true;
        }
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // Changes are written to the shared settings object only on Save; Cancel leaves it
        // untouched.
        _s.HardwareDecoding = HwdecBox.IsChecked == true;
        _s.BufferSeconds = (int)BufferSlider.Value;
        _s.AutoPlayLast = AutoPlayBox.IsChecked == true;
        _s.AlwaysOnTop = TopmostBox.IsChecked == true;
        _s.ShowLogos = LogosBox.IsChecked == true;
        Saved = true;
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) { Saved = false; DialogResult = false; }
}
