using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Quaverex.Core.Licensing;
using Quaverex.Core.Net;
using Quaverex.Core.Settings;
using Quaverex.App.Views;

namespace Quaverex.App;

/// <summary>
/// Options from the command line — used for scripted checks and screenshots
/// (--screenshot, --tab, --no-engine).
/// </summary>
public sealed class CliOptions
{
    public string Tab { get; set; } = "channels";
    public int SelectIndex { get; set; } = -1;
    public bool NoEngine { get; set; }
    public string? ScreenshotFile { get; set; }
    public string? SelfTestFile { get; set; }
    public string? Search { get; set; }
    public int Server { get; set; }
    public int Group { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool Fullscreen { get; set; }
    public string? Page { get; set; }

    public static CliOptions Parse(string[] args)
    {
        var options = new CliOptions();
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            string? next = i + 1 < args.Length ? args[i + 1] : null;
            switch (arg)
            {
                case "--no-engine": options.NoEngine = true; break;
                // A screenshot run never starts a playback engine, even without --no-engine.
                case "--screenshot": options.ScreenshotFile = next; options.NoEngine = true; i++; break;
                case "--selftest": options.SelfTestFile = next; i++; break;
                case "--tab": options.Tab = next ?? "channels"; i++; break;
                // A missing or unparsable value leaves idx at 0, so "--select" with no number
                // selects index 0, not -1.
                case "--select": int.TryParse(next, out int idx); options.SelectIndex = idx; i++; break;
                case "--search": options.Search = next; i++; break;
                case "--server": int.TryParse(next, out int srv); options.Server = srv; i++; break;
                case "--group": int.TryParse(next, out int grp); options.Group = grp; i++; break;
                case "--page": options.Page = next; i++; break;
                case "--fullscreen": options.Fullscreen = true; break;
                case "--size":
                    // Only "WxH" with exactly one 'x' sets the size. Any other form leaves Width
                    // and Height at 0, but the value is still consumed.
                    var parts = (next ?? "").Split('x');
                    if (parts.Length == 2)
                    {
                        int.TryParse(parts[0], out int w);
                        int.TryParse(parts[1], out int h);
                        options.Width = w; options.Height = h;
                    }
                    i++;
                    break;
            }
        }
        return options;
    }
}

public partial class App : Application
{
    static StreamRelay? _relay;
    /// <summary>
    /// The relay is created lazily on first use. CloseRelay and OnExit do nothing if it was never
    /// touched.
    /// </summary>
    public static StreamRelay Relay => _relay ??= new StreamRelay();
    public static void CloseRelay() => _relay?.Close();

    public static AppPaths Paths { get; private set; } = null!;
    public static AppSettings Settings { get; private set; } = null!;
    public static LogoCache Logos { get; private set; } = null!;
    public static FeedService Feeds { get; private set; } = null!;
    public static AlveRexEngine AlveRex { get; private set; } = null!;
    public static YacineApi Yacine { get; private set; } = null!;
    public static XtreamApi Xtream { get; private set; } = null!;
    public static UserSources MyIptv { get; private set; } = null!;
    public static LicenseService License { get; private set; } = null!;
    public static StreamApi Streams { get; private set; } = null!;
    public static ServerEndpoints Endpoints { get; private set; } = null!;
    public static CliOptions Cli { get; private set; } = new();

    public static string BaseDir => AppContext.BaseDirectory;

    /// <summary>
    /// Whether full diagnostics are on — ALVEREX_DEBUG=1. Off by default
    /// because the log prints stream URLs and the token in them. When this
    /// is false, Log masks every link, so nothing a user sees logged — and
    /// nothing anyone reads out of their logs folder — carries a live URL.
    /// </summary>
    public static bool Debug { get; } =
        Environment.GetEnvironmentVariable("ALVEREX_DEBUG") == "1";

    static readonly Regex LinkPattern = new(
        @"[a-zA-Z][a-zA-Z0-9+.\-]*://[^\s""'<>|]+", RegexOptions.Compiled);

    /// <summary>
    /// Path of the playback engine the player is using.
    /// </summary>
    public static string ActiveEnginePath { get; set; }

    /// <summary>A playback engine: its name and the path of its executable.</summary>
    public sealed record Engine(string Name, string Path);

    /// <summary>
    /// Every usable playback engine, best first. The modern build is preferred
    /// when Windows can run it — the legacy build is for old systems.
    ///
    /// An explicit path saved in Settings is tried first.
    /// </summary>
    public static List<Engine> Engines()
    {
        var found = new List<Engine>();
        // A saved path that no longer exists on disk is skipped silently rather than listed.
        if (!string.IsNullOrWhiteSpace(Settings.MpvPath) && File.Exists(Settings.MpvPath))
            found.Add(new Engine("custom", Settings.MpvPath));
        string modern = Path.Combine(BaseDir, "mpv-modern", "mpv.exe");
        string legacy = Path.Combine(BaseDir, "mpv", "mpv.exe");
        // The modern build needs Windows 10+; anything else only gets legacy.
        if (Environment.OSVersion.Version.Major >= 10 && File.Exists(modern))
            found.Add(new Engine("modern", modern));
        if (File.Exists(legacy))
            found.Add(new Engine("legacy", legacy));

        // A learned preference moves to the front while still leaving
        // the alternates behind it for a stream that fails there.
        int preferred = found.FindIndex(e => e.Name == Settings.EngineHint);
        if (preferred > 0)
        {
            var chosen = found[preferred];
            found.RemoveAt(preferred);
            found.Insert(0, chosen);
        }
        return found;
    }

    /// <summary>Kept for one-off callers; returns the first engine.</summary>
    public static string ResolveMpvPath()
        => Engines().FirstOrDefault()?.Path ?? Path.Combine(BaseDir, "mpv", "mpv.exe");

    /// <summary>
    /// Pulls fresh endpoints from the server, bounded to five seconds.
    /// </summary>
    public static async Task RefreshEndpointsAsync()
    {
        try
        {
            // Cancellation after five seconds surfaces as an exception, which the catch below logs
            // by type name only.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            if (await Endpoints.RefreshAsync(cts.Token))
                Log("links: refreshed from the server");
        }
        catch (Exception ex) { Log("links: could not refresh (" + ex.GetType().Name + ")"); }
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Cli = CliOptions.Parse(e.Args);

        Paths = new AppPaths();
        // These static hooks are set before Settings and the services are built, so their logging
        // is in place from the start.
        OstoraKeys.FilePath =
            Path.Combine(Paths.Root, "ostora-keys.json");
        OstoraKeys.OnMissing = n => Log(
            "ostora key unknown (not in the server's ostoraKeys, not in ostora-keys.json): " + n);
        StreamRelay.Diagnostic = line => Log("relay: " + line);
        // Relay diagnostics follow the same switch that keeps links unmasked in the log.
        StreamRelay.DiagnosticAll = Debug;
        Settings = AppSettings.Load(Paths);
        Doh.Shared.UseFile(Path.Combine(Paths.Cache, "d1.dat"));
        Logos = new LogoCache(Paths);
        Feeds = new FeedService(Paths);
        AlveRex = new AlveRexEngine(Paths);
        Yacine = new YacineApi(Paths);
        Xtream = new XtreamApi(Paths);
        MyIptv = new UserSources(Paths);
        License = new LicenseService(Paths);
        Streams = new StreamApi(Paths, License);
        Endpoints = new ServerEndpoints(Paths, Streams);

        // Culture is pinned once, here.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture =
            System.Globalization.CultureInfo.InvariantCulture;

        // Marking UI exceptions handled keeps the app running after a dispatcher error. The error
        // is only logged, unless no window is on screen: a start that failed before one showed
        // would otherwise keep an invisible process running.
        DispatcherUnhandledException += (_, ex) =>
        {
            Log("UI exception: " + ex.Exception);
            ex.Handled = true;
            if (MainWindow?.IsVisible != true) Shutdown(1);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
            Log("Unhandled: " + ex.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, ex) =>
        {
            Log("Task: " + ex.Exception);
            ex.SetObserved();
        };

        // A self-test run writes its log and exits with 0 or 1. It bypasses the network check, the
        // licence gate and the main window.
        if (Cli.SelfTestFile != null)
        {
            var (ok, log) = await Quaverex.Core.Mpv.MpvSelfTest.RunAsync(ResolveMpvPath(), Paths);
            File.WriteAllText(Cli.SelfTestFile, log);
            Shutdown(ok ? 0 : 1);
            return;
        }

        // Before the window exists, so nothing of the app's is on screen.
        // A sniffer that is already running when the app starts is caught
        // here, at the gate.
        if (!NetworkIsClean()) { Shutdown(); return; }

        // Licensing gate — no window until the license is confirmed.
        if (!await EnsureLicensedAsync())
        {
            // A failed or cancelled licence check discards the endpoints before shutting down.
            Endpoints.Forget();
            Shutdown();
            return;
        }

        // Endpoints start only after the licence is confirmed and before the window is created.
        await Endpoints.StartAsync(CancellationToken.None);

        var window = new MainWindow();
        MainWindow = window;
        // Until now ShutdownMode was OnExplicitShutdown, set in EnsureLicensedAsync. From here,
        // closing the main window ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();

        // A watcher already running when the app starts is caught at launch;
        // one started later is caught here, every 15 seconds.
        var netWatch = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(15),
        };
        netWatch.Tick += (_, _) =>
        {
            // Stopping first keeps a modal warning from stacking further ticks while it is open.
            netWatch.Stop();
            if (!NetworkIsClean()) Shutdown();
            else netWatch.Start();   // every 15s after the answer, never
                                     // 15s after the question
        };
        netWatch.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposal errors are swallowed so OnExit always reaches base.OnExit.
        try { _relay?.Dispose(); } catch { }
        base.OnExit(e);
    }

    /// <summary>
    /// False, after telling the user, while a known packet sniffer is running.
    /// </summary>
    static bool NetworkIsClean()
    {
        // A null result means no known sniffer was found.
        string? sniffer = NetGuard.DetectSniffer();
        if (sniffer is null) return true;
        Log("network guard: " + sniffer);
        // The warning is right-aligned with RTL reading for its Arabic text. It blocks until
        // dismissed, and the caller then shuts down.
        MessageBox.Show(
            $"لازم تقفل برنامج فحص الشبكة ({sniffer}) وبعدها تفتح AlveRex تاني.",
            "AlveRex", MessageBoxButton.OK,
            MessageBoxImage.Warning,
            MessageBoxResult.OK,
            MessageBoxOptions.RightAlign |
            MessageBoxOptions.RtlReading);
        return false;
    }

    static async Task<bool> EnsureLicensedAsync()
    {
        // MainWindow does not exist yet, so the default OnLastWindowClose
        // would end the app as soon as the login dialog closes.
        Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Only a Valid status skips the dialog. Every other status is passed to LoginWindow.
        var check = await License.CheckStoredAsync(System.Threading.CancellationToken.None);
        Log("license check: " + check.Status);
        if (check.Status == LicenseStatus.Valid) return true;

        // Anything but an explicit success from the dialog reads as cancel;
        // OnStartup then shuts the app down.
        var dialog = new LoginWindow(License, check.Status);
        // ShowDialog returns bool?, so a null or false result both count as not licensed.
        return dialog.ShowDialog() == true;
    }

    public static void Log(string line)
    {
        try
        {
            // Unless full diagnostics are on, mask the links in each line —
            // stream URLs hold the token. Everything else (a feed rejecting
            // a request, the connection state) lays no keys bare.
            if (!Debug)
                line = LinkPattern.Replace(line, "[link]");
            // Paths is null! until OnStartup assigns it. A Log call before then throws, and the
            // empty catch drops that line along with any write failure.
            File.AppendAllText(Path.Combine(Paths.Logs, "app.log"),
                $"{DateTime.Now:s} {line}{Environment.NewLine}");
        }
        catch { }
    }
}
