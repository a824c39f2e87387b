/*
 * Loads channel lineups from cache and network into per-tab lists, shows them filtered by tab,
 * group and search text, and plays a chosen channel in an mpv process that draws into a native
 * child window. A click, key or zap goes to PlayAsync, which resolves the channel's address,
 * sometimes through a local relay, and hands it to the player. Player events come back through
 * UI() onto the dispatcher, where OnPlayerState and OnStreamEnded move on to relay retries, source
 * rotation, an account renew or an error. The fields _current, _retry, _source, _pinned and
 * _fallback carry one channel's attempt state across these calls. A 2-second watchdog times out
 * stuck loads and drives the automatic quality picker. In fullscreen the controls move into a
 * popup, and settings changes are written through a debounced save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Quaverex.App.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Quaverex.App.Controls;
using Quaverex.App.Views;
using Quaverex.Core.Models;
using Quaverex.Core.Net;
using Quaverex.Core.Net.Resolvers;
using Quaverex.Core.Mpv;
using Quaverex.Core.Settings;
using Quaverex.App.ViewModels;

namespace Quaverex.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Re-read from App.Settings on every use; changes made here are written later by
        /// ScheduleSave's timer or at once by S.Save.
        /// </summary>
        private static AppSettings S => App.Settings;

        /// <summary>
        /// Command-line options, read once: they can override the window size, pick the first tab
        /// and search text, turn the engine off, open a server or group, or drive the screenshot
        /// mode in TakeScreenshotAsync.
        /// </summary>
        readonly CliOptions _cli = App.Cli;

        // ---- engine ----
        MpvPlayer? _player;
        /// <summary>
        /// True only between a successful StartAsync and the next restart or engine exit; PlayAsync
        /// refuses to play and TryAutoPlay waits while it is false.
        /// </summary>
        bool _engineReady;
        /// <summary>
        /// Set first thing in OnClosing; timer ticks, UI() and the async continuations check it so
        /// nothing works on the window once shutdown has begun.
        /// </summary>
        bool _closing;
        /// <summary>
        /// Engine candidates from App.Engines, read lazily; _engineIx only moves forward on start
        /// failures or repeated crashes, and the retry button sets the list back to null so it is
        /// read again.
        /// </summary>
        List<App.Engine>? _engines;
        int _engineIx;
        /// <summary>
        /// Engine exits since a channel last reached Playing; OnEngineExited moves to the next
        /// engine after two and stops restarting after more than three.
        /// </summary>
        int _crashStreak;

        // ---- data ----
        readonly List<ChannelItem> _alveRex = new();   // AlveRex
        readonly List<ChannelItem> _ycn = new();      // Yacine
        readonly List<ChannelItem> _quaverex3 = new();    // Quaverex 3
        readonly List<ChannelItem> _quaverex4 = new();    // Quaverex 4
        /// <summary>
        /// One ChannelItem per channel id across every list, so the favorite flag and active marker
        /// live on a single object, and BuildItems can reuse an item while its model is unchanged.
        /// </summary>
        readonly Dictionary<string, ChannelItem> _byId = new();
        /// <summary>
        /// Shared server list, replaced as a whole by a successful LoadServers and kept as it was
        /// when that fetch fails.
        /// </summary>
        List<XtreamServer> _servers = new();
        /// <summary>
        /// Both dictionaries are keyed by server key and are always set together by SetIptvData and
        /// removed together by DropFromMemory, so a key in one is in the other.
        /// </summary>
        readonly Dictionary<string, XtreamList> _xtData = new();            // lineups as downloaded (UI order)
        readonly Dictionary<string, List<ChannelItem>> _xt = new();          // flattened channels per server (UI order)

        /// <summary>
        /// The channels the channel list shows right now; Zap steps through it and the screenshot
        /// mode selects from it, and in the IPTV tab it stays empty while a server or group list is
        /// shown.
        /// </summary>
        List<ChannelItem> _visible = new();
        MainTab _tab = MainTab.Channels;
        string _groupKey = "";               // "" = all

        // IPTV tab browsing: server list → server → group
        XtreamServer? _iptvServer;
        /// <summary>
        /// Null while the opened server's group list is shown; a group name while that group's
        /// channels are shown.
        /// </summary>
        string? _iptvGroup;
        /// <summary>
        /// Key of the server whose lineup fetch is in flight; ShowIptv shows loading text only when
        /// it matches the opened server.
        /// </summary>
        string? _iptvLoading;
        /// <summary>
        /// Message shown when the opened server has no lineup in memory and its fetch failed.
        /// </summary>
        string? _iptvError;

        // "my iptv" – the user's own accounts, now saved and mixed with AlveRex's servers
        static readonly object AddSourceTarget = new object();   // the sentinel nav item at the top of the list

        /// <summary>
        /// Guards against overlapping feed refreshes and server renews; while it is true, empty
        /// lists show loading text and the screenshot mode keeps waiting.
        /// </summary>
        bool _refreshing;
        DateTime? _feedUpdated;   // when the home-tab lineup was last refreshed from the network
        /// <summary>
        /// Set per attempt from SourceRetry.LoadingLimit; the watchdog ends a load that stays in
        /// Loading longer than this.
        /// </summary>
        TimeSpan _loadingLimit = SourceRetry.Limit;   // a DASH parse takes longer than a file

        // ---- player ----
        ChannelItem? _current;
        /// <summary>
        /// The last state the player reported; TogglePause, the watchdog and the quality logic
        /// branch on it.
        /// </summary>
        PlayerState _state = PlayerState.Idle;
        /// <summary>
        /// Attempts made on the current channel since it last played; cleared by a user-initiated
        /// play and by reaching Playing, and added to _source to pick the next source unless the
        /// source is pinned.
        /// </summary>
        int _retry;
        /// <summary>
        /// When the current load began; default means no load is being timed. Cleared by any state
        /// other than Loading and by a timeout.
        /// </summary>
        DateTime _loadingSince = DateTime.MinValue;
        /// <summary>
        /// The Tag of the checked aspect menu item; sent to the player on each engine start and
        /// each pick.
        /// </summary>
        string _aspect = "auto";
        /// <summary>
        /// Raised around changes the code makes itself so the change handlers don't treat them as
        /// user input: an engine volume report, a tab set from a name, or the group list being
        /// rebuilt.
        /// </summary>
        bool _suppressVolume, _suppressTab, _suppressGroup;

        // ---- fullscreen ----
        bool _fullscreen;
        /// <summary>
        /// Window bounds in device-independent units, the window state and the topmost flag from
        /// just before fullscreen; ExitFullscreen converts the bounds back to pixels.
        /// </summary>
        Rect _restoreBounds;
        WindowState _restoreState;
        bool _restoreTopmost;
        /// <summary>
        /// Position ControlsBar had in PlayerArea while it sits in the fullscreen popup; -1 when it
        /// is in place, and PlaceFsBar and ShowFsBar then do nothing.
        /// </summary>
        int _controlsIndex = -1;
        /// <summary>
        /// Hides the fullscreen control bar and the cursor 3 s after the last mouse move or key
        /// press, unless the bar is in use.
        /// </summary>
        readonly DispatcherTimer _fsHideTimer = new() { Interval = TimeSpan.FromSeconds(3) };

        // ---- timers ----
        readonly DispatcherTimer _watchdog = new() { Interval = TimeSpan.FromSeconds(2) };

        // ---- UI state ----
        bool _autoPlayDone;
        /// <summary>
        /// When SectionPopup last closed; OnSectionButtonClick uses it to ignore the click that
        /// closed the popup.
        /// </summary>
        DateTime _sectionClosed;
        /// <summary>
        /// Ticks every 200 ms into a PlaybackHealth set with a 0.6 s UI gap; any note its Tick
        /// returns is logged.
        /// </summary>
        readonly DispatcherTimer _uiProbeTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
        readonly PlaybackHealth _uiProbe = new() { UiGapSeconds = 0.6 };
        /// <summary>
        /// Search debounce: each keystroke restarts it, so the list is filtered 150 ms after typing
        /// stops.
        /// </summary>
        readonly DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
        readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(3.2) };
        /// <summary>
        /// Settings save debounce: ScheduleSave restarts it, so a burst of changes is written once,
        /// 2 s after the last.
        /// </summary>
        readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Every 31 minutes the endpoints and then all feeds are refreshed, without forcing.
        /// </summary>
        readonly DispatcherTimer _feedTimer = new() { Interval = TimeSpan.FromMinutes(31) };

        // ---- fallbacks ----
        readonly HashSet<MainTab> _failed = new();
        /// <summary>
        /// Relay fallback state for the current channel and attempt: PlayAsync starts and records
        /// tries, OnPlayerState reports success, and OnStreamEnded asks it whether to retry through
        /// the relay.
        /// </summary>
        readonly RelayFallback _fallback = new();

        /// <summary>
        /// Gets each new stream, state changes and dropped-frame samples; any note it returns is
        /// logged with the channel name.
        /// </summary>
        readonly PlaybackHealth _health = new();

        // ---- source rotation ----
        // A channel can be served from an origin + alternates. When one stops, move on.
        // _source      – the index the NEXT attempt starts at (auto mode: the last one that worked)
        // _activeSource – the one actually on air now
        // _sourceCount  – how many exist
        // _pinned      – the user picked a source; no rotation, no moving after one of them
        int _source;
        int _activeSource;
        int _sourceCount;
        bool _pinned;
        /// <summary>
        /// Source names from the resolver, when it gives any; kept so OnSourceAuto can rebuild the
        /// menu with the same labels.
        /// </summary>
        IReadOnlyList<string>? _sourceNames;
        DateTime _openedAt;   // for the "opened in N s" line – stamped before the resolve, cleared when playback starts
        // The phases of that window. A link cannot work if the server is slow and one cannot work if the address is, so a report that does not
        // break the time down says nothing.
        DateTime _tStart, _tServer, _tAddress, _tHandoff;   // before the resolve · the address is known · handed to the player

        // ---- quality ----
        readonly AutoQuality _auto = new();
        /// <summary>
        /// True unless the user picked a quality. _picked is matched by height and bitrate, not by
        /// object, because the quality list is rebuilt for every stream.
        /// </summary>
        bool _autoQuality = true;
        QualityInfo? _picked;
        IReadOnlyList<QualityInfo> _qualities = Array.Empty<QualityInfo>();
        /// <summary>
        /// Input rate sampled while buffering; set back to 0 in any other state.
        /// </summary>
        long _speedBps;

        /// <summary>
        /// The constructor restores size and position and wires events and timers; the engine
        /// itself starts only once the video host reports its native handle.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            RestoreWindow();

            PlayButton.Content = "\uF40A";
            VolumeSlider.Value = S.Volume;
            UpdateVolumeUi(S.Volume, S.Muted);
            _aspect = S.Aspect;
            // Checks the aspect menu item whose Tag equals the saved aspect; each item's Tag must
            // be a string or the cast throws.
            foreach (MenuItem item in AspectMenu.Items)
                item.IsChecked = (string)item.Tag == _aspect;
            ApplyPin(S.AlwaysOnTop);

            // mpv draws into the video host's native window, so the engine can start only after
            // that handle exists.
            Video.HandleReady += OnVideoHandleReady;
            Video.DoubleClicked += ToggleFullscreen;
            // Mouse movement over the video only matters in fullscreen, where it brings back the
            // hidden control bar.
            Video.MouseMoved += () => { if (_fullscreen) ShowFsBar(); };
            // A click on the video moves keyboard focus off the search box, so the single-key
            // shortcuts in OnWindowKeyDown are no longer treated as typing.
            Video.Clicked += () => Keyboard.Focus(VideoFrame);
            VideoFrame.SizeChanged += (_, _) => PlaceFsBar();
            _fsHideTimer.Tick += (_, _) => OnFsHideTick();

            Loaded += OnLoaded;
            Closing += OnClosing;
            // maximizing is blocked – only fullscreen covers the screen
            StateChanged += (_, _) =>
            {
                if (WindowState == WindowState.Maximized && !_fullscreen)
                    WindowState = WindowState.Normal;
            };
            // The overlay popup is closed whenever the window loses activation; ShowToast only
            // opens it while the window is active.
            Deactivated += (_, _) => ToastPopup.IsOpen = false;
            PreviewKeyDown += OnWindowKeyDown;
            ApplyLogoSetting();

            _watchdog.Tick += (_, _) => OnWatchdog();
            _uiProbeTimer.Tick += (_, _) =>
            {
                if (_closing) return;
                // Tick returns a note or null; only a note is logged.
                string? gap = _uiProbe.Tick(DateTime.UtcNow);
                if (gap != null) App.Log(gap);
            };
            _searchTimer.Tick += (_, _) =>
            {
                // One-shot: the timer stops itself so the filter runs once per pause in typing.
                _searchTimer.Stop();
                if (!_closing) ApplyFilter();
            };
            _toastTimer.Tick += (_, _) => HideToast();
            _saveTimer.Tick += (_, _) =>
            {
                _saveTimer.Stop();
                S.Save();
            };
            // The endpoints are awaited before the feeds are fetched again without forcing.
            _feedTimer.Tick += async (_, _) =>
            {
                await App.RefreshEndpointsAsync();
                await RefreshFeedsAsync(false);
            };
        }

        /// <summary>
        /// Logo display is switched in three places: the image control's static switch, the flag
        /// kept in ChannelList.Tag, and the now-playing logo box.
        /// </summary>
        void ApplyLogoSetting()
        {
            UrlImage.Enabled = S.ShowLogos;
            ChannelList.Tag = S.ShowLogos;
            NowLogoBox.Visibility = S.ShowLogos ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The message hook can only be added once the window's HwndSource exists, which is first
        /// true here.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            if (PresentationSource.FromVisual(this) is HwndSource source)
                source.AddHook(BlockMaximize);
        }

        /// <summary>
        /// Swallows maximize requests before Windows acts on them; the StateChanged handler in the
        /// constructor catches any that get through. The low four bits of a system command are
        /// masked off before comparing.
        /// </summary>
        static IntPtr BlockMaximize(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // WM_SYSCOMMAND + SC_MAXIMIZE, or a double click on the caption (WM_NCLBUTTONDBLCLK + HTCAPTION)
            if (msg == 0x0112 && (wParam.ToInt64() & 0xFFF0) == 0xF030 || msg == 0x00A3 && wParam.ToInt64() == 2)
                handled = true;
            return IntPtr.Zero;
        }

        /// <summary>
        /// Order matters: cached feeds fill the lists before the network answers, the tab and
        /// search come next, then timers and a background refresh, network warmup and relay
        /// preparation, and last the screenshot or fullscreen start-up.
        /// </summary>
        void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_cli.Width > 0 && _cli.Height > 0)
            {
                Width = _cli.Width;
                Height = _cli.Height;
            }
            // Without an engine the video host is hidden and a static splash is shown; if the
            // image cannot be loaded the placeholder stays empty.
            if (_cli.NoEngine)
            {
                Video.Visibility = Visibility.Collapsed;
                Placeholder.Visibility = Visibility.Visible;
                try
                {
                    var splash = new BitmapImage();
                    splash.BeginInit();
                    splash.UriSource = new Uri(Path.Combine(App.BaseDir, "mpv", "splash.png"));
                    // OnLoad reads the whole file during EndInit and Freeze makes the bitmap
                    // read-only, so the file is not held open afterwards.
                    splash.CacheOption = BitmapCacheOption.OnLoad;
                    splash.EndInit();
                    splash.Freeze();
                    Placeholder.Source = splash;
                }
                catch { }
            }

            // LoadCachedFeeds also tries autoplay, which only happens now if the engine is already
            // ready; otherwise StartEngineAsync tries again.
            LoadCachedFeeds();
            SetTabFromName(_cli.Tab);
            if (!string.IsNullOrEmpty(_cli.Search))
                SearchBox.Text = _cli.Search;

            _watchdog.Start();
            _uiProbeTimer.Start();
            _feedTimer.Start();
            // Not awaited; each feed inside catches and logs its own failure.
            _ = RefreshFeedsAsync(false);

            if (!_cli.NoEngine)
            {
                Warmup.RunAsync(Doh.Shared, CancellationToken.None);
                // Relay preparation is deferred to ApplicationIdle so it runs after the window is
                // up; a failure there is ignored.
                Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    try { App.Relay.Prepare(); } catch { }
                }));
            }

            // Screenshot mode stages its own page and quits, so fullscreen is skipped.
            if (_cli.ScreenshotFile != null)
            {
                _ = TakeScreenshotAsync();
                return;
            }
            if (_cli.Fullscreen)
                EnterFullscreen();
        }

        /// <summary>
        /// Clamps the saved size to the work area and reuses the saved position only when enough of
        /// the window would be reachable: left no more than 50 px past the virtual screen's left
        /// edge and at least 120 px inside its right edge, top no more than 10 px above and at
        /// least 80 px inside the bottom. On a 0–1920 px wide screen, a saved left of 1850 is past
        /// 1800, so the window is centred instead. NaN means nothing was ever saved.
        /// </summary>
        void RestoreWindow()
        {
            Width = Math.Min(S.WindowWidth, SystemParameters.WorkArea.Width);
            Height = Math.Min(S.WindowHeight, SystemParameters.WorkArea.Height);

            bool onScreen = !double.IsNaN(S.WindowLeft) && !double.IsNaN(S.WindowTop)
                && S.WindowLeft > SystemParameters.VirtualScreenLeft - 50
                && S.WindowTop > SystemParameters.VirtualScreenTop - 10
                && S.WindowLeft < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 120
                && S.WindowTop < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 80;
            if (onScreen)
            {
                Left = S.WindowLeft;
                Top = S.WindowTop;
                WindowStartupLocation = WindowStartupLocation.Manual;
                return;
            }
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        void OnClosing(object? sender, CancelEventArgs e)
        {
            // Timers stop first so no tick runs while the window is torn down.
            _closing = true;
            _watchdog.Stop();
            _uiProbeTimer.Stop();
            _searchTimer.Stop();
            _feedTimer.Stop();
            try
            {
                // In fullscreen the current size is the monitor's, so the saved bounds are left as
                // they were; when not Normal, RestoreBounds gives the normal-state size.
                if (!_fullscreen)
                {
                    var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
                    S.WindowLeft = bounds.Left;
                    S.WindowTop = bounds.Top;
                    S.WindowWidth = bounds.Width;
                    S.WindowHeight = bounds.Height;
                    S.WindowMaximized = WindowState == WindowState.Maximized;
                }
                S.Save();
            }
            catch { }
            try { _player?.Dispose(); } catch { }
        }

        // ---- engine ----

        void OnVideoHandleReady(nint hwnd)
        {
            if (_cli.NoEngine) return;
            _ = StartEngineAsync(hwnd, false);
        }

        /// <summary>
        /// Start chain: normal mode, then safe mode of the same engine, then the next engine in
        /// normal mode and its safe mode, until the list runs out. With engines A and B: A, A safe,
        /// B, B safe, then the problem panel. Each call disposes the previous player first.
        /// </summary>
        async Task StartEngineAsync(IntPtr hwnd, bool safeMode)
        {
            if (_closing) return;
            EnginePanel.Visibility = Visibility.Collapsed;
            Video.Visibility = Visibility.Visible;

            // Only fetched when null, so engine restarts keep the current list and index.
            _engines ??= App.Engines();
            if (_engines.Count == 0)
            {
                App.Log("player files missing");
                ShowEngineProblem("ملفات المشغّل ناقصة", "يبدو أن بعض ملفات البرنامج اتمسحت (غالبًا من برنامج الحماية).\nأعد تثبيت AlveRex ثم افتحه من جديد.");
                return;
            }
            // Clamped in case the list came back shorter than the saved index.
            _engineIx = Math.Min(_engineIx, _engines.Count - 1);
            string mpvPath = _engines[_engineIx].Path;
            App.ActiveEnginePath = mpvPath;

            _player?.Dispose();
            // Stays false until StartAsync succeeds, so no play starts on a half-launched engine.
            _engineReady = false;
            var player = new MpvPlayer { SplashPath = Path.Combine(App.BaseDir, "mpv", "splash.png") };
            _player = player;
            // Player events are raised off the UI thread; UI() moves each one to the dispatcher
            // and drops it once closing.
            player.StateChanged += (s, err) => UI(() => OnPlayerState(s, err));
            player.VolumeChanged += v => UI(() => OnEngineVolume(v));
            player.MuteChanged += m => UI(() =>
            {
                UpdateVolumeUi((int)VolumeSlider.Value, m);
                S.Muted = m;
                ScheduleSave();
            });
            player.AudioTracksChanged += t => UI(() => BuildAudioMenu(t));
            player.QualitiesChanged += q => UI(() => BuildQualityMenu(q));
            player.VideoChanged += v => UI(() => OnVideoInfo(v));
            player.ClientMessage += a => UI(() => OnClientMessage(a));
            player.StreamEnded += r => UI(() => OnStreamEnded(r));
            player.Exited += () => UI(OnEngineExited);
            // Diagnostics go straight to the log with no dispatcher hop.
            player.Diagnostic += d => App.Log(d);

            var options = new MpvLaunchOptions
            {
                MpvPath = mpvPath,
                Wid = hwnd.ToInt64(),
                PipeName = "alverex-mpv-" + Guid.NewGuid().ToString("N"),
                ConfigDir = App.Paths.MpvConfig,
                LogFile = App.Debug ? Path.Combine(App.Paths.Logs, "mpv.log") : "",
                ScreenshotDir = App.Paths.DefaultScreenshots,
                Volume = S.Volume,
                Muted = S.Muted,
                HardwareDecoding = S.HardwareDecoding,
                BufferSeconds = S.BufferSeconds,
                SafeMode = safeMode,
            };
            try
            {
                await player.StartAsync(options, "Mozilla/5.0 FLASH-TV", CancellationToken.None);
            }
            catch (Exception ex)
            {
                App.Log("mpv start failed (" + _engines[_engineIx].Name + ", safe=" + safeMode + "): " + ex.Message);
                // A start failure first retries the same engine in safe mode, then moves to the
                // next engine.
                if (!safeMode && !_closing)
                {
                    await StartEngineAsync(hwnd, true);
                    return;
                }
                if (_engineIx + 1 < _engines.Count && !_closing)
                {
                    _engineIx++;
                    App.Log("trying the " + _engines[_engineIx].Name + " engine");
                    await StartEngineAsync(hwnd, false);
                    return;
                }
                ShowEngineProblem("تعذّر تشغيل المشغّل", "المشغّل لا يعمل على هذا الجهاز.\nجرّب «اختبار المحرك» من الإعدادات، أو أعد تثبيت البرنامج.");
                return;
            }

            // Once started: the aspect is applied, then the current channel resumes after a
            // restart, or the last channel autoplays on first start.
            _engineReady = true;
            await player.SetAspectAsync(_aspect);
            if (_current != null)
                await PlayAsync(_current, false);
            else
                TryAutoPlay();
        }

        /// <summary>
        /// Replaces the video with the problem panel and marks the status as an error.
        /// </summary>
        void ShowEngineProblem(string title, string detail)
        {
            EngineTitle.Text = title;
            EngineDetail.Text = detail;
            Video.Visibility = Visibility.Collapsed;
            EnginePanel.Visibility = Visibility.Visible;
            SetStatus(StatusKind.Error, "المحرك غير جاهز");
        }

        /// <summary>
        /// Crash handling, with the streak reset to 0 when a channel reaches Playing. With one
        /// engine: crashes 1–3 restart it and the fourth shows the panel. With a second engine, the
        /// second crash moves to it and resets the streak before restarting.
        /// </summary>
        void OnEngineExited()
        {
            if (_closing) return;
            _engineReady = false;
            int? code = _player?.ExitCode;
            string engine = _engines != null && _engineIx < _engines.Count ? _engines[_engineIx].Name : "?";
            // The exit code is logged as eight hex digits, or "?" when the player has none.
            App.Log("player stopped, exit code " + (code.HasValue ? "0x" + code.Value.ToString("X8") : "?") + ", engine " + engine);

            _crashStreak++;
            if (_crashStreak >= 2 && _engines != null && _engineIx + 1 < _engines.Count)
            {
                _engineIx++;
                _crashStreak = 0;
                App.Log("switching to the " + _engines[_engineIx].Name + " engine");
            }
            // A zero handle means the video host window is gone, so there is nothing to restart
            // into.
            if (_crashStreak <= 3 && Video.Hwnd != IntPtr.Zero)
            {
                SetStatus(StatusKind.Loading, "إعادة تشغيل المحرك…");
                _ = StartEngineAsync(Video.Hwnd, false);
                return;
            }
            ShowEngineProblem("توقف محرك التشغيل", "أغلق البرنامج وافتحه من جديد. لو تكرر الأمر شغّل «اختبار المحرك» من الإعدادات.");
        }

        /// <summary>
        /// Starts over from the first engine with a fresh engine list; if the video host has no
        /// handle yet, it is only made visible and the start is left to OnVideoHandleReady.
        /// </summary>
        async void OnRetryEngineClick(object sender, RoutedEventArgs e)
        {
            _crashStreak = 0;
            _engines = null;
            _engineIx = 0;
            if (Video.Hwnd == IntPtr.Zero)
            {
                Video.Visibility = Visibility.Visible;
                return;
            }
            await StartEngineAsync(Video.Hwnd, false);
        }

        // ---- feeds ----

        void LoadCachedFeeds()
        {
            var alveRex = App.AlveRex.ReadCache();
            var flash = App.Feeds.ReadCache(FeedKind.Flash);
            BuildItems(alveRex.Count > 0 ? alveRex : flash, _alveRex);
            BuildItems(flash, _quaverex3);
            BuildItems(App.Yacine.ReadCache(), _ycn);
            BuildItems(App.Streams.ReadCache(), _quaverex4);
            _servers = App.Feeds.ReadServers();

            // only the lineups a favourite or the last channel lives in are read from disk up front
            var wanted = new HashSet<string>(S.Favorites.Select(XtreamApi.ServerKeyOf).Where(k => k != null));
            if (S.LastChannelId != null)
            {
                string? key = XtreamApi.ServerKeyOf(S.LastChannelId);
                if (key != null) wanted.Add(key);
            }
            foreach (var server in App.MyIptv.Servers().Concat(_servers).Where(s => wanted.Contains(s.Key)))
                LoadIptvCache(server);

            // Lists are built before autoplay so the last channel can be found in _byId.
            RebuildLists();
            UpdateAccountDisplay();
            TryAutoPlay();
        }

        /// <summary>
        /// True when any built-in list or any loaded IPTV lineup has a channel.
        /// </summary>
        bool HasChannels => _alveRex.Count + _ycn.Count + _quaverex3.Count + _quaverex4.Count > 0 || _xt.Values.Any(l => l.Count > 0);

        /// <summary>
        /// Does nothing for a lineup already in memory; a null cache read leaves it unloaded until
        /// the server is opened.
        /// </summary>
        void LoadIptvCache(XtreamServer server)
        {
            if (_xt.ContainsKey(server.Key)) return;
            var data = App.Xtream.ReadCache(server);
            if (data != null) SetIptvData(server, data);
        }

        /// <summary>
        /// The raw lineup keeps the group order the IPTV tab shows; the flattened items are what
        /// lists and favorites use.
        /// </summary>
        void SetIptvData(XtreamServer server, XtreamList data)
        {
            var items = new List<ChannelItem>(data.Channels.Count);
            BuildItems(data.Channels, items);
            _xtData[server.Key] = data;
            _xt[server.Key] = items;
        }

        /// <summary>
        /// Refills a list in the incoming order. An existing item is reused while its model still
        /// equals the incoming channel; otherwise a new item takes the id, keeps the old IsActive
        /// flag and reads its favorite flag from settings. Afterwards _current is pointed at the
        /// live item for its id, so if the playing channel came back as a new object, it becomes
        /// current and stays marked active.
        /// </summary>
        void BuildItems(List<Channel> channels, List<ChannelItem> into)
        {
            into.Clear();
            var favorites = new HashSet<string>(S.Favorites);
            foreach (var channel in channels)
            {
                if (!_byId.TryGetValue(channel.Id, out var item) || item.Model != channel)
                {
                    bool active = _byId.TryGetValue(channel.Id, out var old) && old.IsActive;
                    item = new ChannelItem(channel, favorites.Contains(channel.Id)) { IsActive = active };
                    _byId[channel.Id] = item;
                }
                into.Add(item);
            }
            if (_current != null && _byId.TryGetValue(_current.Id, out var current))
            {
                _current = current;
                current.IsActive = true;
            }
        }

        /// <summary>
        /// Re-entry is refused while a refresh or renew runs. All five loads run together and each
        /// catches its own failure, recording it in _failed. With force, the endpoints are
        /// refreshed first and a toast reports the outcome.
        /// </summary>
        async Task RefreshFeedsAsync(bool force)
        {
            if (_refreshing) return;
            _refreshing = true;
            RefreshButton.IsEnabled = false;
            _failed.Clear();
            // Rebuilt now so empty lists show the loading text while _refreshing is true.
            RebuildLists();
            if (force)
                await App.RefreshEndpointsAsync();

            // the flash feed serves Quaverex 3 and stands in for AlveRex – fetch it once
            var flashFeed = new Lazy<Task<FeedResult>>(() => App.Feeds.FetchAsync(FeedKind.Flash, CancellationToken.None, force));

            // Returns ok and whether the result came from the network rather than a cache.
            async Task<(bool ok, bool fresh)> Load(MainTab tab, string what, Func<Task<FeedResult>> fetch, List<ChannelItem> into)
            {
                try
                {
                    var result = await fetch();
                    BuildItems(result.Channels, into);
                    return (true, result.Origin == "net");
                }
                catch (Exception ex)
                {
                    App.Log(what + " list: " + ex.Message);
                    _failed.Add(tab);
                    return (false, false);
                }
            }

            // ConfigureAwait(false) here only affects this local function; Load awaits it
            // normally, so BuildItems still runs back on the UI thread. If the flash feed fails
            // too, the exception reaches Load and marks the Channels tab failed.
            async Task<FeedResult> FetchAlveRex()
            {
                try
                {
                    return await App.AlveRex.FetchChannelsAsync(CancellationToken.None, force).ConfigureAwait(false);
                }
                catch
                {
                    return await flashFeed.Value.ConfigureAwait(false);
                }
            }

            // Never counts as fresh; on failure it still reports ok while an earlier server list
            // remains.
            async Task<(bool ok, bool fresh)> LoadServers()
            {
                try
                {
                    _servers = await App.Feeds.FetchServersAsync(CancellationToken.None, force);
                    return (true, false);
                }
                catch (Exception ex)
                {
                    App.Log("iptv servers: " + ex.Message);
                    _failed.Add(MainTab.Iptv);
                    return (_servers.Count > 0, false);
                }
            }

            try
            {
                // None of the five tasks throws, so WhenAll always completes with all results.
                var results = await Task.WhenAll(
                    Load(MainTab.Channels, "alverex", FetchAlveRex, _alveRex),
                    Load(MainTab.Quaverex2, "yacine tv", () => App.Yacine.FetchAsync(CancellationToken.None, force), _ycn),
                    Load(MainTab.Quaverex3, "flash", () => flashFeed.Value, _quaverex3),
                    Load(MainTab.Quaverex4, "alverex 4", () => App.Streams.FetchAsync(CancellationToken.None, force), _quaverex4),
                    LoadServers());

                if (results.Any(r => r.fresh))
                    _feedUpdated = DateTime.Now;
                if (force)
                {
                    // The early return still runs the finally block, so the lists are rebuilt and
                    // autoplay is tried.
                    if (results.All(r => r.ok))
                    {
                        ShowToast("تم تحديث القنوات");
                        return;
                    }
                    if (HasChannels)
                        ShowToast("تعذّر التحديث — نسخة محفوظة");
                }
            }
            finally
            {
                _refreshing = false;
                RefreshButton.IsEnabled = true;
                RebuildLists();
                TryAutoPlay();
            }
        }

        /// <summary>
        /// Runs at most once per session, and only when the engine is ready and channels exist;
        /// engine start, the cache load and each refresh all call it, so whichever finishes last
        /// triggers it. The flag is set even if the last channel is missing or something already
        /// plays, so later calls never take over.
        /// </summary>
        void TryAutoPlay()
        {
            if (_autoPlayDone || !_engineReady || !S.AutoPlayLast || !HasChannels || _cli.NoEngine) return;
            _autoPlayDone = true;
            if (S.LastChannelId != null && _byId.TryGetValue(S.LastChannelId, out var last) && _current == null)
                _ = PlayAsync(last, true);
        }

        // ---- tabs and lists ----

        void OnTabChecked(object sender, RoutedEventArgs e)
        {
            if (_suppressTab || !IsLoaded) return;
            var tab = sender == TabQuaverex2 ? MainTab.Quaverex2
                : sender == TabQuaverex3 ? MainTab.Quaverex3
                : sender == TabQuaverex4 ? MainTab.Quaverex4
                : sender == TabIptv ? MainTab.Iptv
                : sender == TabFavorites ? MainTab.Favorites
                : MainTab.Channels;
            SetTab(tab);
        }

        /// <summary>
        /// Maps a command-line tab name, including aliases, to a tab; null or an unknown name gives
        /// Channels.
        /// </summary>
        void SetTabFromName(string? name)
        {
            var tab = name switch
            {
                "quaverex2" or "yacine" or "ycn" => MainTab.Quaverex2,
                "quaverex3" or "flash" => MainTab.Quaverex3,
                "quaverex4" => MainTab.Quaverex4,
                "iptv" => MainTab.Iptv,
                "favorites" => MainTab.Favorites,
                _ => MainTab.Channels,
            };
            // The button is checked with OnTabChecked muted, so SetTab runs once.
            _suppressTab = true;
            var button = tab switch
            {
                MainTab.Quaverex2 => TabQuaverex2,
                MainTab.Quaverex3 => TabQuaverex3,
                MainTab.Quaverex4 => TabQuaverex4,
                MainTab.Iptv => TabIptv,
                MainTab.Favorites => TabFavorites,
                _ => TabChannels,
            };
            button.IsChecked = true;
            _suppressTab = false;
            SetTab(tab);
        }

        /// <summary>
        /// A new tab always starts with the group filter on "all".
        /// </summary>
        void SetTab(MainTab tab)
        {
            _tab = tab;
            _groupKey = "";
            RebuildLists();
            UpdateAccountDisplay();
        }

        /// <summary>
        /// Favorites merges every list, including each loaded IPTV lineup. Distinct is needed
        /// because one ChannelItem can sit in two lists: when the AlveRex list came from the flash
        /// feed, _alveRex and _quaverex3 share the same items through _byId.
        /// </summary>
        IEnumerable<ChannelItem> TabSource() => _tab switch
        {
            MainTab.Quaverex2 => _ycn,
            MainTab.Quaverex3 => _quaverex3,
            MainTab.Quaverex4 => _quaverex4,
            MainTab.Favorites => _alveRex.Concat(_quaverex3).Concat(_quaverex4).Concat(_ycn)
                .Concat(_xt.Values.SelectMany(l => l))
                .Where(c => c.IsFavorite)
                .Distinct(),
            _ => _alveRex,
        };

        /// <summary>
        /// The IPTV tab skips the group chips and goes straight to ShowIptv. Other tabs get an
        /// "all" chip first, then one chip per group in order of first appearance.
        /// </summary>
        void RebuildLists()
        {
            IptvBar.Visibility = _tab == MainTab.Iptv && _iptvServer != null ? Visibility.Visible : Visibility.Collapsed;
            if (_tab == MainTab.Iptv)
            {
                SectionBar.Visibility = Visibility.Collapsed;
                ApplyFilter();
                return;
            }
            NavList.Visibility = Visibility.Collapsed;
            ChannelList.Visibility = Visibility.Visible;

            var all = TabSource().ToList();
            var chips = new List<GroupChip> { new GroupChip("", "الكل", all.Count) };
            foreach (var group in all.GroupBy(c => c.Group))
                chips.Add(new GroupChip(group.Key, group.Key, group.Count()));

            // Selection is restored by group key, falling back to index 0 ("all"), with
            // OnGroupChanged muted while the list is replaced.
            _suppressGroup = true;
            GroupList.ItemsSource = chips;
            int index = Math.Max(0, chips.FindIndex(c => c.Key == _groupKey));
            GroupList.SelectedIndex = index;
            _suppressGroup = false;
            ShowSection(chips[index]);
            // Shown only with at least two real groups: a tab whose channels are all in one group
            // has chips "all" and that group, a count of 2, so the bar is hidden.
            SectionBar.Visibility = chips.Count > 2 ? Visibility.Visible : Visibility.Collapsed;
            ApplyFilter();
        }

        /// <summary>
        /// Both the query and the channel names and groups are folded by Norm, so matching ignores
        /// case, harakat and alef forms.
        /// </summary>
        void ApplyFilter()
        {
            if (_tab == MainTab.Iptv)
            {
                ShowIptv();
                return;
            }
            string q = Norm(SearchBox.Text);
            var items = TabSource();
            if (_groupKey.Length > 0)
                items = items.Where(c => c.Group == _groupKey);
            if (q.Length > 0)
                items = items.Where(c => Norm(c.Name).Contains(q) || Norm(c.Group).Contains(q));
            _visible = items.ToList();
            ChannelList.ItemsSource = _visible;

            string empty = "";
            // The empty message is chosen in this order: search with no match, empty favorites,
            // still loading, failed fetch, nothing at all.
            if (_visible.Count == 0)
            {
                if (q.Length > 0)
                    empty = "لا توجد قنوات مطابقة لـ «" + SearchBox.Text.Trim() + "»";
                else if (_tab == MainTab.Favorites)
                    empty = "لم تضف أي قناة للمفضلة بعد.\nاضغط على النجمة ★ بجانب أي قناة.";
                else if (_refreshing)
                    empty = "جاري تحميل القنوات…";
                else if (_failed.Contains(_tab))
                    empty = "تعذّر تحميل القنوات.\nتأكد من الاتصال بالإنترنت ثم اضغط تحديث.";
                else
                    empty = "لا توجد قنوات.";
            }
            ListEmpty.Text = empty;
            ListEmpty.Visibility = empty.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateFooter();
        }

        /// <summary>
        /// The footer shows the visible count, the AlveRex username on the Channels tab, and the
        /// last network refresh time as HH:mm, except on Favorites.
        /// </summary>
        void UpdateFooter()
        {
            if (_tab == MainTab.Iptv) return;   // the IPTV tab's footer is the one ShowIptv wrote
            var sb = new StringBuilder();
            sb.Append(_visible.Count).Append(" قناة");
            if (_tab == MainTab.Channels)
            {
                string user = App.AlveRex.CurrentUsername;
                if (!string.IsNullOrEmpty(user))
                    sb.Append("  •  ").Append(user);
            }
            if (_tab != MainTab.Favorites && _feedUpdated is DateTime updated)
                sb.Append("  •  آخر تحديث ").Append(updated.ToString("HH:mm", CultureInfo.InvariantCulture));
            FooterText.Text = sb.ToString();
        }

        /// <summary>
        /// Three levels: the server list when no server is open; the group list when a server is
        /// open with no group and no search; otherwise that server's channels. A search with no
        /// group spans the whole lineup and also matches group names, while inside a group only
        /// names match.
        /// </summary>
        void ShowIptv()
        {
            string q = Norm(SearchBox.Text);
            IptvBar.Visibility = _iptvServer != null ? Visibility.Visible : Visibility.Collapsed;
            SectionBar.Visibility = Visibility.Collapsed;

            List<NavItem>? nav = null;
            var channels = new List<ChannelItem>();
            string empty = "";
            string footer;

            if (_iptvServer == null)
            {
                var mine = App.MyIptv.Servers().Where(s => q.Length == 0 || Norm(s.Name).Contains(q)).ToList();
                var shared = _servers.Where(s => q.Length == 0 || Norm(s.Name).Contains(q)).ToList();
                nav = new List<NavItem>();
                // The add-source entry appears first, and only when no search is typed.
                if (q.Length == 0)
                    nav.Add(new NavItem("إضافة حسابك الخاص", "حساب Xtream Codes أو رابط قائمة M3U", "", AddSourceTarget) { Mark = "+", IsAction = true });
                // The user's own servers come before the shared ones and are the only ones that
                // can be removed.
                nav.AddRange(mine.Select(s => new NavItem(s.Name, (s.IsPlaylist ? "قائمة M3U" : "حساب Xtream") + "  •  " + CountOrHint(s), s.Logo, s) { CanRemove = true }));
                nav.AddRange(shared.Select(s => new NavItem(s.Name, CountOrHint(s), s.Logo, s)));
                footer = (mine.Count + shared.Count) + " سيرفر";
                if (mine.Count + shared.Count == 0)
                {
                    empty = q.Length > 0 ? "لا توجد سيرفرات مطابقة لـ «" + SearchBox.Text.Trim() + "»"
                        : _refreshing ? "جاري تحميل السيرفرات…"
                        : "تعذّر تحميل قائمة السيرفرات.\nتأكد من الاتصال بالإنترنت ثم اضغط تحديث.";
                }
            }
            else
            {
                var server = _iptvServer;
                IptvTitle.Text = _iptvGroup == null ? server.Name : server.Name + "  ›  " + _iptvGroup;
                footer = "";
                // No lineup in memory: loading text while this server's fetch runs, otherwise the
                // stored error or nothing.
                if (!_xt.TryGetValue(server.Key, out var all))
                {
                    empty = _iptvLoading == server.Key
                        ? "جاري تحميل قنوات السيرفر…\nقد يستغرق ذلك بضع ثوانٍ."
                        : _iptvError ?? "";
                }
                else if (_iptvGroup == null && q.Length == 0)
                {
                    var counts = all.GroupBy(c => c.Group).ToDictionary(g => g.Key, g => g.Count());
                    // Groups follow the lineup's own group order, and groups with no channels are
                    // left out.
                    nav = _xtData[server.Key].Groups
                        .Where(counts.ContainsKey)
                        .Select(g => new NavItem(g, counts[g] + " قناة", "", g))
                        .ToList();
                    footer = nav.Count + " قسم  •  " + all.Count + " قناة";
                }
                else
                {
                    IEnumerable<ChannelItem> items = all;
                    if (_iptvGroup != null)
                        items = items.Where(c => c.Group == _iptvGroup);
                    if (q.Length > 0)
                        items = items.Where(c => Norm(c.Name).Contains(q) || _iptvGroup == null && Norm(c.Group).Contains(q));
                    channels = items.ToList();
                    footer = channels.Count + " قناة";
                    if (channels.Count == 0)
                        empty = q.Length > 0 ? "لا توجد قنوات مطابقة لـ «" + SearchBox.Text.Trim() + "»" : "لا توجد قنوات في هذا القسم.";
                }
            }

            // Only channels go into _visible, so zapping never lands on a server or group row.
            _visible = channels;
            NavList.ItemsSource = nav;
            ChannelList.ItemsSource = channels;
            NavList.Visibility = nav != null ? Visibility.Visible : Visibility.Collapsed;
            ChannelList.Visibility = nav != null ? Visibility.Collapsed : Visibility.Visible;
            ListEmpty.Text = empty;
            ListEmpty.Visibility = empty.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            FooterText.Text = footer;
        }

        string CountOrHint(XtreamServer s) =>
            _xt.TryGetValue(s.Key, out var items) ? items.Count + " قناة" : "اضغط لعرض القنوات";

        /// <summary>
        /// Shows the server at once. A fresh lineup in memory or cache is used as it is unless
        /// forced; otherwise it is fetched. On failure with an older lineup, a toast says the saved
        /// copy is shown; without one, the error text is set only if the user is still on this
        /// server.
        /// </summary>
        async Task OpenServerAsync(XtreamServer server, bool force)
        {
            _iptvServer = server;
            _iptvGroup = null;
            _iptvError = null;
            // Clearing the search raises OnSearchChanged, which filters the list again.
            if (SearchBox.Text.Length > 0)
                SearchBox.Text = "";

            LoadIptvCache(server);
            bool have = _xt.ContainsKey(server.Key);
            if (have && !force && App.Xtream.IsFresh(server))
            {
                RebuildLists();
                OpenCliGroup(server);
                return;
            }

            _iptvLoading = server.Key;
            // Rebuilt before awaiting so the loading text appears during the fetch.
            RebuildLists();
            try
            {
                SetIptvData(server, await App.Xtream.FetchAsync(server, CancellationToken.None, force));
            }
            catch (Exception ex)
            {
                App.Log("iptv list: " + ex.Message);
                if (have)
                {
                    ShowToast("تعذّر التحديث — نسخة محفوظة");
                }
                else if (_iptvServer == server)
                {
                    // The message for the user's own account differs from the one for a shared
                    // server.
                    _iptvError = App.MyIptv.Items.Any(i => i.Key == server.Key)
                        ? "تعذّر تحميل قنوات «" + server.Name + "».\nتأكد أن اشتراكك فعّال ثم اضغط تحديث."
                        : "هذا السيرفر لا يعمل الآن (متوقف أو الحساب منتهي).\nجرّب سيرفرًا آخر.";
                }
            }
            finally
            {
                // Cleared only if it still names this server, so the marker of a fetch started
                // later for another server survives.
                if (_iptvLoading == server.Key)
                    _iptvLoading = null;
            }

            if (_tab == MainTab.Iptv)
                RebuildLists();
            OpenCliGroup(server);
        }

        /// <summary>
        /// _cli.Group is a 1-based index into the groups that have channels, in the same order as
        /// the group list: with groups Sports, News, Kids present and Group 2, News opens. It is
        /// ignored when 0, out of range, or when another server is open by then.
        /// </summary>
        void OpenCliGroup(XtreamServer server)
        {
            if (_cli.Group <= 0 || _iptvServer != server || !_xtData.TryGetValue(server.Key, out var data)) return;
            var present = new HashSet<string>(_xt[server.Key].Select(c => c.Group));
            var groups = data.Groups.Where(present.Contains).ToList();
            if (_cli.Group > groups.Count) return;
            _iptvGroup = groups[_cli.Group - 1];
            RebuildLists();
        }

        /// <summary>
        /// Clicks on a button inside the row, such as the remove button, are left to that button.
        /// </summary>
        void OnNavClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            if (FindParent<Button>(e.OriginalSource as DependencyObject) != null) return;
            if (sender is ListBoxItem { DataContext: NavItem nav })
                OpenNav(nav);
        }

        /// <summary>
        /// Enter opens the selected row; Backspace goes up one level like the back button.
        /// </summary>
        void OnNavKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && NavList.SelectedItem is NavItem nav)
            {
                OpenNav(nav);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Back)
            {
                OnIptvBackClick(this, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Three target kinds: the add-source sentinel, a server, or a group name within the open
        /// server.
        /// </summary>
        void OpenNav(NavItem nav)
        {
            if (nav.Target == AddSourceTarget)
            {
                ShowAddSource();
                return;
            }
            if (nav.Target is XtreamServer server)
            {
                _ = OpenServerAsync(server, false);
                return;
            }
            if (nav.Target is string group)
            {
                _iptvGroup = group;
                if (SearchBox.Text.Length > 0)
                    SearchBox.Text = "";
                RebuildLists();
            }
        }

        /// <summary>
        /// A failed save only shows an error toast; the new source still opens for this session.
        /// Anything in memory under the same key is dropped first, so OpenServerAsync reads it
        /// again.
        /// </summary>
        void ShowAddSource()
        {
            var dlg = new AddSourceWindow { Owner = this };
            if (dlg.ShowDialog() != true) return;
            var source = dlg.Result;
            if (source == null) return;

            if (!App.MyIptv.Add(source))
                ShowToast("تعذّر حفظ الحساب على هذا الجهاز", true);
            DropFromMemory(source.Key);
            _ = OpenServerAsync(source.ToServer(), false);
        }

        /// <summary>
        /// Marked handled so the row does not also open the server; removal is offered through a
        /// one-item context menu.
        /// </summary>
        void OnRemoveSourceClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not FrameworkElement { Tag: NavItem { Target: XtreamServer server } }) return;

            var menu = new ContextMenu { FlowDirection = FlowDirection.RightToLeft };
            var remove = new MenuItem { Header = "حذف «" + server.Name + "» من حساباتك" };
            remove.Click += (_, _) => RemoveSource(server);
            menu.Items.Add(remove);
            menu.IsOpen = true;
        }

        /// <summary>
        /// Clears the saved account, its lineup cache, the in-memory lineup, its favorites and the
        /// last-channel id, so no setting refers to channels that are gone.
        /// </summary>
        void RemoveSource(XtreamServer server)
        {
            if (!App.MyIptv.Remove(server.Key))
                App.Log("my iptv: the removal could not be saved");
            App.Xtream.Forget(server);
            DropFromMemory(server.Key);
            S.Favorites.RemoveAll(id => XtreamApi.ServerKeyOf(id) == server.Key);
            if (S.LastChannelId != null && XtreamApi.ServerKeyOf(S.LastChannelId) == server.Key)
                S.LastChannelId = null;
            ScheduleSave();
            ShowToast("تم حذف «" + server.Name + "»");
            RebuildLists();
        }

        /// <summary>
        /// The items are also removed from _byId, so a later load under the same key builds new
        /// items instead of reusing these.
        /// </summary>
        void DropFromMemory(string key)
        {
            if (_xt.TryGetValue(key, out var items))
            {
                foreach (var item in items)
                    _byId.Remove(item.Id);
            }
            _xt.Remove(key);
            _xtData.Remove(key);
        }

        /// <summary>
        /// Up one level: from a group to its server, or from a server back to the server list.
        /// </summary>
        void OnIptvBackClick(object sender, RoutedEventArgs e)
        {
            if (_iptvGroup != null)
            {
                _iptvGroup = null;
            }
            else
            {
                _iptvServer = null;
                _iptvError = null;
            }
            if (SearchBox.Text.Length > 0)
                SearchBox.Text = "";
            RebuildLists();
        }

        /// <summary>
        /// Typing in the box waits for a pause; text changed by code, such as clearing it on
        /// navigation, filters at once.
        /// </summary>
        void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsLoaded) return;
            if (SearchBox.IsKeyboardFocusWithin)
            {
                // typing – wait for a pause
                _searchTimer.Stop();
                _searchTimer.Start();
                return;
            }
            _searchTimer.Stop();
            ApplyFilter();
        }

        void OnGroupChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while RebuildLists replaces the chips.
            if (_suppressGroup || GroupList.SelectedItem is not GroupChip chip) return;
            _groupKey = chip.Key;
            ShowSection(chip);
            SectionPopup.IsOpen = false;
            ApplyFilter();
            // A new group scrolls back to its first channel.
            if (ChannelList.Items.Count > 0)
                ChannelList.ScrollIntoView(ChannelList.Items[0]);
        }

        void ShowSection(GroupChip g)
        {
            SectionTitle.Text = g.Title;
            SectionCount.Text = g.Count.ToString(CultureInfo.InvariantCulture);
            UpdateAccountDisplay();
        }

        void UpdateAccountDisplay()
        {
            if (_tab == MainTab.Channels)
            {
                string user = App.AlveRex.CurrentUsername;
                RenewServerButton.ToolTip = !string.IsNullOrEmpty(user)
                    ? "ريفرش القنوات وسيرفر AlveRex (" + user + ")"
                    : "ريفرش القنوات وسيرفر AlveRex";
            }
            UpdateFooter();
        }

        void OnSectionButtonClick(object sender, RoutedEventArgs e)
        {
            // the click that closed the popup must not reopen it
            if ((DateTime.UtcNow - _sectionClosed).TotalMilliseconds < 250) return;
            SectionPopup.IsOpen = true;
            // Scrolling waits for Loaded priority so the popup's list has been laid out first.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (GroupList.SelectedItem != null)
                    GroupList.ScrollIntoView(GroupList.SelectedItem);
            }), DispatcherPriority.Loaded);
        }

        void OnSectionPopupClosed(object? sender, EventArgs e)
        {
            _sectionClosed = DateTime.UtcNow;
        }

        void OnSectionItemClick(object sender, MouseButtonEventArgs e)
        {
            // Closes the popup on any item click; filtering is left to the selection change.
            SectionPopup.IsOpen = false;
        }

        // Search key: lower case, no harakat or tatweel, alef/teh marbuta/alef maqsura folded.
        static string Norm(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s.Trim())
            {
                char c = char.ToLowerInvariant(ch);
                // Drops the Arabic combining marks in U+064B–U+065F and, below, tatweel; for
                // example "أخبار" folds to "اخبار" and "  News " to "news".
                if (c >= '\u064B' && c <= '\u065F') continue;
                if (c == '\u0640') continue;
                sb.Append(c switch
                {
                    'آ' or 'أ' or 'إ' => 'ا',
                    'ة' => 'ه',
                    'ى' => 'ي',
                    _ => c,
                });
            }
            return sb.ToString();
        }

        /// <summary>
        /// Clicks on a button inside the row, such as the favorite star, do not start playback.
        /// </summary>
        void OnRowClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            if (FindParent<Button>(e.OriginalSource as DependencyObject) != null) return;
            if (sender is ListBoxItem { DataContext: ChannelItem item })
            {
                ChannelList.SelectedItem = item;
                _ = PlayAsync(item, true);
            }
        }

        void OnListKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && ChannelList.SelectedItem is ChannelItem item)
            {
                _ = PlayAsync(item, true);
                e.Handled = true;
            }
        }

        /// <summary>
        /// The menu lets a channel be played or have its favorite flag flipped without playing it.
        /// </summary>
        void OnRowRightClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ListBoxItem { DataContext: ChannelItem item }) return;

            var menu = new ContextMenu { FlowDirection = FlowDirection.RightToLeft };
            var play = new MenuItem { Header = "تشغيل" };
            play.Click += (_, _) => _ = PlayAsync(item, true);
            var fav = new MenuItem { Header = item.IsFavorite ? "إزالة من المفضلة" : "إضافة للمفضلة" };
            fav.Click += (_, _) => ToggleFavorite(item);
            menu.Items.Add(play);
            menu.Items.Add(fav);
            menu.IsOpen = true;
            e.Handled = true;
        }

        void OnFavClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is FrameworkElement { Tag: ChannelItem item })
                ToggleFavorite(item);
        }

        /// <summary>
        /// The id is added once even if it is already listed; on the Favorites tab the list is
        /// filtered again so an unstarred channel disappears at once.
        /// </summary>
        void ToggleFavorite(ChannelItem item)
        {
            item.IsFavorite = !item.IsFavorite;
            if (item.IsFavorite)
            {
                if (!S.Favorites.Contains(item.Id))
                    S.Favorites.Add(item.Id);
            }
            else
            {
                S.Favorites.Remove(item.Id);
            }
            ScheduleSave();
            if (_tab == MainTab.Favorites)
                ApplyFilter();
        }

        /// <summary>
        /// Walks up the visual tree, and through the logical tree for elements that are not
        /// visuals, such as text runs, which VisualTreeHelper cannot take.
        /// </summary>
        static T? FindParent<T>(DependencyObject? d) where T : DependencyObject
        {
            while (d != null)
            {
                if (d is T found) return found;
                d = d is Visual || d is Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return null;
        }

        // ---- playback ----

        static string Secs(DateTime from, DateTime to) =>
            from == default || to == default ? "-" : (to - from).TotalSeconds.ToString("0.0");

        async Task PlayAsync(ChannelItem item, bool userInitiated)
        {
            // A user-initiated play counts retries from zero, starts a fresh relay fallback and
            // starts the "opened in" clock; automatic retries keep all three.
            if (userInitiated)
            {
                _retry = 0;
                _fallback.NewChannel();
                _openedAt = DateTime.UtcNow;
            }
            // A different channel starts from the source remembered for it, unpinned, with a
            // one-entry source menu and automatic quality.
            if (_current != item)
            {
                _source = S.StartSource(item.Id);
                _pinned = false;
                _fallback.NewChannel();
                ShowSources(1, 0, null);
                _autoQuality = true;
                _picked = null;
            }
            _fallback.NewTry();
            // The source index for this try: with _source 1 and _retry 2 it is 3, and for plain
            // channels it is wrapped modulo the source count below. A pinned source ignores
            // retries.
            int attempt = _source + (_pinned ? 0 : _retry);

            // Any relay from the previous attempt is closed before a new one may open.
            App.CloseRelay();
            SetCurrent(item);
            S.LastChannelId = item.Id;
            ScheduleSave();

            // The channel is made current and saved before this check, so StartEngineAsync plays
            // it once the engine is ready.
            if (_player == null || !_player.IsRunning || !_engineReady)
            {
                SetStatus(StatusKind.Error, "المحرك غير جاهز");
                return;
            }
            SetStatus(StatusKind.Loading, "جاري التحميل…");
            // Phase stamps are reset per attempt so the log describes the try that worked.
            _loadingSince = _tStart = DateTime.UtcNow;
            _tServer = _tAddress = _tHandoff = default;
            VideoInfoText.Text = "";

            var channel = item.Model;
            bool page = false;
            // "b4" channels are resolved by App.Streams and may resolve to a page rather than a
            // stream, which sends the address through the relay. After each await, the play stops
            // if another channel became current or the window is closing.
            if (channel.Source == "b4")
            {
                try
                {
                    var resolved = await App.Streams.ResolveAsync(channel, attempt, CancellationToken.None);
                    if (_current != item || _closing) return;
                    ShowSources(resolved.Count, resolved.Index, null);
                    channel = resolved.Channel;
                    page = resolved.IsPage;
                }
                catch (Exception ex)
                {
                    App.Log("resolve failed: " + ex.Message);
                    if (_current == item && !_closing)
                        OnStreamEnded("resolve");
                    return;
                }
            }
            else if (channel.NeedsResolve)
            {
                try
                {
                    var resolved = await App.Yacine.ResolveAsync(channel, attempt, CancellationToken.None);
                    if (_current != item || _closing) return;
                    if (resolved == null)
                    {
                        OnStreamEnded("no stream");
                        return;
                    }
                    // The Yacine lineup changed under the channel: the list is rebuilt from cache,
                    // and BuildItems has pointed _current at the fresh item, which is taken over.
                    if (resolved.Renumbered)
                    {
                        BuildItems(App.Yacine.ReadCache(), _ycn);
                        RebuildLists();
                        if (_current != null)
                            item = _current;
                    }
                    channel = resolved.Channel;
                    ShowSources(resolved.Count, resolved.Index, resolved.Names);
                }
                catch (Exception ex)
                {
                    App.Log("resolve failed: " + ex.Message);
                    if (_current == item && !_closing)
                        OnStreamEnded("resolve");
                    return;
                }
            }
            else
            {
                // A plain channel has its origin plus alternates: with 2 alternates and attempt 4,
                // the count is 3 and source index 1 plays.
                int count = channel.Alternates.Count + 1;
                ShowSources(count, attempt % count, null);
                channel = channel.ForAttempt(attempt);
            }
            _tServer = DateTime.UtcNow;

            // DRM streams never go through the relay. needsRelay means the address cannot be
            // played directly; host is set only for a direct link that could be relayed, so the
            // fallback can learn per host; the "legacy" engine sends https through the relay when
            // it can.
            bool needsRelay = !channel.IsDrm && StreamResolver.NeedsRelay(channel.Url, channel.Referer, page);
            string? host = !channel.IsDrm && !needsRelay && StreamResolver.CanRelay(channel.Url)
                && Uri.TryCreate(channel.Url, UriKind.Absolute, out var uri) ? uri.Host : null;
            bool legacy = _engines != null && _engineIx < _engines.Count && _engines[_engineIx].Name == "legacy";
            bool httpsForLegacy = legacy && !channel.IsDrm && channel.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            bool forced = _fallback.Forced(host) || httpsForLegacy && host != null;
            bool viaRelay = false;
            // A first DASH attempt goes through the relay when nothing else does and the address
            // can be relayed.
            bool dashFirst = channel.IsDash && !needsRelay && !forced && _retry == 0 && StreamResolver.CanRelay(channel.Url);
            bool dashRelayed = false;

            if (needsRelay || forced || dashFirst)
            {
                try
                {
                    // Relaying is forced for a fallback or first-DASH try; on a retry the resolved
                    // stream may play directly instead.
                    channel = await OpenRelayAsync(channel, page, forced || dashFirst, _retry > 0);
                    if (_current != item || _closing)
                    {
                        App.CloseRelay();
                        return;
                    }
                    // Only a fallback-forced relay counts as viaRelay; a first-DASH relay is
                    // recorded with no host, so it does not count against the host.
                    viaRelay = forced;
                    dashRelayed = dashFirst;
                }
                catch (Exception ex)
                {
                    App.Log("resolve failed: " + ex.Message);
                    App.CloseRelay();
                    // A relay failure is final only for page links, private links and https on the
                    // legacy engine; otherwise the channel plays unrelayed.
                    if (page || StreamResolver.IsPrivateLink(channel.Url) || httpsForLegacy)
                    {
                        if (_current == item && !_closing)
                            OnStreamEnded("resolve");
                        return;
                    }
                    if (_current != item || _closing) return;
                }
            }

            _fallback.Tried(dashRelayed ? null : host, viaRelay);
            _tAddress = DateTime.UtcNow;
            // The loading limit is set per attempt from the stream type, retry count, source count
            // and pin.
            _loadingLimit = SourceRetry.LoadingLimit(channel.IsDash, _retry, _sourceCount, _pinned);
            // The quality menu empties until the player reports the new stream's qualities.
            BuildQualityMenu(Array.Empty<QualityInfo>());
            _auto.NewStream(DateTime.UtcNow);
            _health.NewStream();
            _tHandoff = DateTime.UtcNow;
            try
            {
                // A failed hand-off is only logged and shown; retries come from StreamEnded events
                // or the watchdog timeout.
                await _player.PlayAsync(channel);
            }
            catch (Exception ex)
            {
                App.Log("play failed: " + ex.Message);
                SetStatus(StatusKind.Error, "تعذّر التشغيل");
            }
        }

        /// <summary>
        /// Resolves the upstream address. On a keyed retry whose result plays directly, the stream
        /// is returned with its headers plus Origin and no relay. Otherwise the key part is split
        /// off, the relay serves the plain address with a callback that resolves it again from the
        /// same inputs, and the channel gets the local relay address with the key appended.
        /// </summary>
        static async Task<Channel> OpenRelayAsync(Channel source, bool page, bool force = false, bool keyedDirect = false)
        {
            string url = source.Url;
            string ua = source.UserAgent;
            string referer = source.Referer;
            var extra = source.Headers;
            var upstream = await StreamResolver.ResolveAsync(url, ua, referer, page, CancellationToken.None, extra, force).ConfigureAwait(false);

            if (keyedDirect && StreamResolver.PlaysDirect(upstream))
            {
                var headers = upstream.Headers == null
                    ? new Dictionary<string, string>()
                    : upstream.Headers.ToDictionary(h => h.Key, h => h.Value);
                if (!string.IsNullOrEmpty(upstream.Origin))
                    headers["Origin"] = upstream.Origin;
                return source.Found(upstream.Url, upstream.UserAgent, upstream.Referer, headers);
            }

            var (plain, key) = StreamResolver.SplitKey(upstream);
            string local = App.Relay.Open(plain, async ct =>
                StreamResolver.SplitKey(await StreamResolver.ResolveAsync(url, ua, referer, page, ct, extra, force).ConfigureAwait(false)).Item1);
            return source.Resolved(local + key, null, null, null);
        }

        /// <summary>
        /// Records the source count, active index and names, then rebuilds the menu; with one
        /// source or none the button is disabled and the menu stays empty.
        /// </summary>
        void ShowSources(int count, int index, IReadOnlyList<string>? names)
        {
            _activeSource = index;
            _sourceCount = count;
            _sourceNames = names;
            SourceMenu.Items.Clear();
            SourceButton.IsEnabled = count > 1;
            if (count <= 1) return;

            var auto = new MenuItem { Header = "تلقائي (يبدّل لوحده لو القناة وقعت)", IsCheckable = true, IsChecked = !_pinned };
            auto.Click += (_, _) => OnSourceAuto();
            SourceMenu.Items.Add(auto);
            SourceMenu.Items.Add(new Separator());
            for (int i = 0; i < count; i++)
            {
                // Sources are numbered from 1; a name is appended only when one exists and is not
                // empty.
                string header = "المصدر " + (i + 1) + (names != null && i < names.Count && names[i].Length > 0 ? "  •  " + names[i] : "");
                var entry = new MenuItem { Header = header, Tag = i, IsCheckable = true, IsChecked = i == index };
                entry.Click += (s, _) => OnSourcePick((int)((MenuItem)s).Tag);
                SourceMenu.Items.Add(entry);
            }
        }

        /// <summary>
        /// Pins the chosen index and replays from it; with _retry 0 and the pin, the attempt is
        /// exactly that index.
        /// </summary>
        void OnSourcePick(int index)
        {
            if (_current == null) return;
            _source = index;
            _pinned = true;
            _retry = 0;
            ShowToast("المصدر " + (index + 1) + " (ثابت)");
            _ = PlayAsync(_current, false);
        }

        /// <summary>
        /// Unpins without replaying; the next failure rotates onward from _source.
        /// </summary>
        void OnSourceAuto()
        {
            _pinned = false;
            ShowSources(_sourceCount, _activeSource, _sourceNames);
            ShowToast("تبديل المصدر تلقائي");
        }

        void OnSourceMenuClick(object sender, RoutedEventArgs e)
        {
            OpenMenuAbove(SourceMenu, SourceButton);
        }

        /// <summary>
        /// Clears the previous item's active marker and shows the new channel's name, and its group
        /// plus kind when it has one.
        /// </summary>
        void SetCurrent(ChannelItem item)
        {
            if (_current != null && _current != item)
                _current.IsActive = false;
            _current = item;
            item.IsActive = true;
            NowName.Text = item.Name;
            NowSub.Text = item.Kind.Length > 0 ? item.Group + "  •  " + item.Kind : item.Group;
            NowLogo.Url = item.Logo;
            NowInitial.Visibility = Visibility.Visible;
            NowInitial.Text = "\uF502";
        }

        /// <summary>
        /// Player state drives the status pill, the play button, health notes and a quality step.
        /// </summary>
        void OnPlayerState(PlayerState s, string err)
        {
            if (_closing) return;
            _state = s;
            switch (s)
            {
                case PlayerState.Loading:
                    if (_loadingSince == default)
                        _loadingSince = DateTime.UtcNow;
                    // Shows "n/max" while retrying; the maximum depends on the source count and
                    // the pin.
                    SetStatus(StatusKind.Loading, _retry <= 0
                        ? "جاري التحميل…"
                        : "إعادة المحاولة (" + _retry + "/" + SourceRetry.MaxRetries(_sourceCount, _pinned) + ")…");
                    break;

                // On Playing: the opening time is logged once per user open, broken into server,
                // address and player phases; the source that worked is remembered; the crash
                // streak resets; the engine name is saved as a hint unless it is "custom".
                case PlayerState.Playing:
                    _fallback.Played();
                    if (_openedAt != default && _current != null)
                    {
                        var now = DateTime.UtcNow;
                        App.Log("opened [" + _current.Name + "] in " + (now - _openedAt).TotalSeconds.ToString("0.0")
                            + " s (server " + Secs(_tStart, _tServer)
                            + ", address " + Secs(_tServer, _tAddress)
                            + ", player " + Secs(_tHandoff, now)
                            + "; source " + (_activeSource + 1) + "/" + _sourceCount
                            + ", retries " + _retry + ")");
                        _openedAt = default;
                    }
                    _retry = 0;
                    // The next retry or re-open starts from the source now on air.
                    _source = _activeSource;
                    // A save is scheduled only when RememberSource returns true.
                    if (_current != null && S.RememberSource(_current.Id, _activeSource))
                        ScheduleSave();
                    _crashStreak = 0;
                    if (_engines != null && _engineIx < _engines.Count
                        && S.EngineHint != _engines[_engineIx].Name && _engines[_engineIx].Name != "custom")
                    {
                        S.EngineHint = _engines[_engineIx].Name;
                        ScheduleSave();
                    }
                    SetStatus(StatusKind.Live, "مباشر");
                    break;

                case PlayerState.Buffering:
                    SetStatus(StatusKind.Buffering, "جاري التخزين المؤقت…");
                    break;

                case PlayerState.Paused:
                    SetStatus(StatusKind.Paused, "متوقف مؤقتاً");
                    break;

                case PlayerState.Idle:
                    if (_current == null)
                        SetStatus(StatusKind.Idle, "جاهز");
                    break;
            }

            // One glyph while loading, playing or buffering, the other in any other state.
            PlayButton.Content = s is PlayerState.Loading or PlayerState.Playing or PlayerState.Buffering ? "\uF3E4" : "\uF40A";
            // Any state but Loading stops the load timer, so the watchdog times only an unbroken
            // load.
            if (s != PlayerState.Loading)
                _loadingSince = default;

            string? note = _health.State(DateTime.UtcNow, s);
            if (note != null && _current != null)
                App.Log(note + " [" + _current.Name + "]");
            AutoQualityStep();
        }

        /// <summary>
        /// Order of recovery: a relay retry after 800 ms when the fallback asks for one, without
        /// counting a retry; for "quaverex" channels, one account renew on the second failure; then
        /// counted retries with a delay up to MaxRetries; then the error state. For a "quaverex"
        /// channel: the first failure is retry 1, and the second, found at retry 1, becomes retry 2
        /// and renews.
        /// </summary>
        void OnStreamEnded(string reason)
        {
            if (_closing || _current == null || !_engineReady) return;
            App.Log("stream ended: " + reason + " [" + _current.Name + "]");

            if (_fallback.ShouldRetryViaRelay(_current.Model.Source == "quaverex"))
            {
                App.Log("retrying through the relay [" + _current.Name + "] host=" + _fallback.Host);
                SetStatus(StatusKind.Loading, "انقطع البث — إعادة المحاولة عبر الوسيط…");
                var retried = _current;
                // The delayed retry runs on the UI thread and only if the same channel is still
                // current.
                Task.Delay(800).ContinueWith(t => UI(() =>
                {
                    if (_current == retried && !_closing)
                        _ = PlayAsync(retried, false);
                }));
                return;
            }

            if (_current.Model.Source == "quaverex" && _retry == 1)
            {
                _retry++;
                _ = TryAutoRenewAlveRexAsync(_current);
                return;
            }

            int max = SourceRetry.MaxRetries(_sourceCount, _pinned);
            if (_retry < max)
            {
                _retry++;
                SetStatus(StatusKind.Loading, "انقطع البث — إعادة المحاولة (" + _retry + "/" + max + ")…");
                var item = _current;
                // The wait before each retry comes from SourceRetry.DelayMs for this retry number,
                // source count and pin.
                Task.Delay(SourceRetry.DelayMs(_retry, _sourceCount, _pinned)).ContinueWith(t => UI(() =>
                {
                    if (_current == item && !_closing)
                        _ = PlayAsync(item, false);
                }));
                return;
            }

            SetStatus(StatusKind.Error, "تعذّر تشغيل القناة");
            // A pinned source among several gets its own hint, naming the source that failed.
            VideoInfoText.Text = _pinned && _sourceCount > 1
                ? "المصدر " + (_source + 1) + " لا يستجيب الآن — اختر مصدرًا آخر من زر المصادر أو اجعله تلقائي"
                : "القناة لا تستجيب الآن — جرّب قناة أخرى أو اضغط تجديد السيرفر";
            ShowToast("تعذّر تشغيل «" + _current.Name + "»", true);
        }

        /// <summary>
        /// After a renew the list is rebuilt and the channel replays as an automatic retry, so the
        /// retry count carries on. If the renew fails and the channel is still current, it is
        /// simply played again.
        /// </summary>
        async Task TryAutoRenewAlveRexAsync(ChannelItem item)
        {
            SetStatus(StatusKind.Loading, "جاري التجديد التلقائي لسيرفر AlveRex…");
            try
            {
                var result = await App.AlveRex.RenewAccountAsync(CancellationToken.None);
                BuildItems(result.Channels, _alveRex);
                RebuildLists();
                // After a renew the channel list is rebuilt, so the old item is matched by name;
                // failing that, the first channel plays. A channel picked during the renew stays.
                var next = _alveRex.FirstOrDefault(c => c.Name == item.Name) ?? _alveRex.FirstOrDefault();
                if (next != null && _current?.Id == item.Id && !_closing)
                {
                    ShowToast("تم تجديد السيرفر تلقائياً — استئناف البث");
                    await PlayAsync(next, false);
                    return;
                }
            }
            catch (Exception ex)
            {
                App.Log("Auto-renew failed: " + ex.Message);
            }
            if (_current == item && !_closing)
                _ = PlayAsync(item, false);
        }

        async Task SampleDropsAsync()
        {
            // Kept in a local because _player may be replaced during the await.
            var player = _player;
            if (player == null) return;
            long dropped = await player.DroppedFramesAsync();
            // A negative count means the sample was not available.
            if (dropped >= 0 && _state == PlayerState.Playing && _current != null)
            {
                string? note = _health.Drops(DateTime.UtcNow, dropped);
                if (note != null)
                    App.Log(note + " [" + _current.Name + "] (" + VideoInfoText.Text + ")");
            }
        }

        /// <summary>
        /// Every 2 s. A load that started at 0 s with a limit of, say, 15 s ends as "timeout" on
        /// the first tick after 15 s, and the load stamp is cleared so it ends only once.
        /// </summary>
        void OnWatchdog()
        {
            if (_closing) return;
            if (_current == null) return;
            if (_state == PlayerState.Playing)
                _ = SampleDropsAsync();
            if (_state == PlayerState.Loading
                && _loadingSince != default && DateTime.UtcNow - _loadingSince > _loadingLimit)
            {
                _loadingSince = default;
                OnStreamEnded("timeout");
            }
            AutoQualityStep();
        }

        void OnVideoInfo(VideoInfo v)
        {
            // For example "1280×720  •  h264" plus the hardware decoder's name, which is left out
            // when it is "no".
            var parts = new List<string> { v.Width + "×" + v.Height };
            if (v.Codec.Length > 0)
                parts.Add(v.Codec);
            if (v.Hwdec.Length > 0 && v.Hwdec != "no")
                parts.Add(v.Hwdec);
            VideoInfoText.Text = string.Join("  •  ", parts);
        }

        // key bindings inside the video come back from mpv as "quaverex <command>"
        void OnClientMessage(string[] args)
        {
            // Messages with fewer than two words or another first word are ignored.
            if (args.Length < 2 || args[0] != "quaverex") return;
            switch (args[1])
            {
                case "fullscreen":
                    ToggleFullscreen();
                    break;
                case "escape":
                    if (_fullscreen)
                        ExitFullscreen();
                    break;
                case "playpause":
                    TogglePause();
                    break;
                case "mute":
                    ToggleMute();
                    break;
                case "screenshot":
                    OnScreenshotClick(this, new RoutedEventArgs());
                    break;
                case "prev":
                    Zap(-1);
                    break;
                case "next":
                    Zap(1);
                    break;
            }
        }

        /// <summary>
        /// Steps through the visible list and wraps: with 5 items, +1 from index 4 gives (4+1+5)%5
        /// = 0 and −1 from 0 gives 4. With no current channel in the list, forward starts at the
        /// first and backward at the last.
        /// </summary>
        void Zap(int dir)
        {
            if (_visible.Count == 0) return;
            int index = _current == null ? -1 : _visible.IndexOf(_current);
            index = index < 0
                ? (dir > 0 ? 0 : _visible.Count - 1)
                : (index + dir + _visible.Count) % _visible.Count;
            var item = _visible[index];
            ChannelList.SelectedItem = item;
            ChannelList.ScrollIntoView(item);
            _ = PlayAsync(item, true);
            if (_fullscreen)
                ShowFsBar();
        }

        /// <summary>
        /// Each kind maps to a dot brush and a pill brush by resource key; FindResource throws if a
        /// key is missing.
        /// </summary>
        void SetStatus(StatusKind kind, string text)
        {
            StatusText.Text = text;
            var (dot, pill) = kind switch
            {
                StatusKind.Live => ("Green", "GreenSoft"),
                StatusKind.Loading => ("Accent", "AccentSoft"),
                StatusKind.Buffering => ("Accent", "AccentSoft"),
                StatusKind.Error => ("Red", "RedSoft"),
                StatusKind.Paused => ("Muted", "Bg2"),
                _ => ("Faint", "Bg2"),
            };
            StatusDot.Fill = (Brush)FindResource(dot);
            StatusPill.Background = (Brush)FindResource(pill);
        }

        /// <summary>
        /// In fullscreen the toast replaces the title in the control bar; in a window it is an
        /// overlay popup shown only while the window is active. The hide timer runs in both cases.
        /// </summary>
        void ShowToast(string text, bool error = false)
        {
            _toastTimer.Stop();
            if (_fullscreen)
            {
                ToastText.Text = text;
                Toast.Visibility = Visibility.Visible;
                FsTitle.Opacity = 0;
                ShowFsBar();
            }
            else if (IsActive)
            {
                ShowOverlay(text, error);
            }
            _toastTimer.Start();
        }

        void ShowOverlay(string text, bool error)
        {
            OverlayText.Text = text;
            ToastDot.Fill = (Brush)FindResource(error ? "Red" : "Brand");
            ToastBox.BorderBrush = (Brush)FindResource(error ? "Red" : "Brand");
            // The overlay is as wide as the video frame.
            ToastRoot.Width = Math.Max(0, VideoFrame.ActualWidth);
            ToastPopup.IsOpen = true;
        }

        void HideToast()
        {
            _toastTimer.Stop();
            ToastPopup.IsOpen = false;
            Toast.Visibility = Visibility.Collapsed;
            FsTitle.Opacity = 1;
        }

        // ---- controls ----

        void OnPlayPauseClick(object sender, RoutedEventArgs e)
        {
            TogglePause();
        }

        /// <summary>
        /// With no channel it plays the first visible one; after an error or in idle it replays the
        /// current channel as a user play; otherwise it pauses or resumes.
        /// </summary>
        async void TogglePause()
        {
            if (_player == null) return;
            if (_current == null)
            {
                Zap(1);
                return;
            }
            if (_state == PlayerState.Error || _state == PlayerState.Idle)
            {
                await PlayAsync(_current, true);
                return;
            }
            await _player.SetPauseAsync(_state != PlayerState.Paused);
        }

        void OnPrevClick(object sender, RoutedEventArgs e)
        {
            Zap(-1);
        }

        void OnNextClick(object sender, RoutedEventArgs e)
        {
            Zap(1);
        }

        /// <summary>
        /// The label always follows the slider; a value reported by the engine stops there, and
        /// raising the volume above zero while muted also unmutes.
        /// </summary>
        void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsLoaded) return;
            int v = (int)Math.Round(e.NewValue);
            UpdateVolumeUi(v, S.Muted);
            if (_suppressVolume) return;
            S.Volume = v;
            if (S.Muted && v > 0)
            {
                S.Muted = false;
                _player?.SetMuteAsync(false);
            }
            _player?.SetVolumeAsync(v);
            ScheduleSave();
        }

        /// <summary>
        /// The slider is moved with OnVolumeChanged muted so the value is not sent back to the
        /// engine.
        /// </summary>
        void OnEngineVolume(int v)
        {
            _suppressVolume = true;
            VolumeSlider.Value = v;
            _suppressVolume = false;
            S.Volume = v;
            UpdateVolumeUi(v, S.Muted);
            ScheduleSave();
        }

        void OnMuteClick(object sender, RoutedEventArgs e)
        {
            ToggleMute();
        }

        async void ToggleMute()
        {
            S.Muted = !S.Muted;
            UpdateVolumeUi((int)VolumeSlider.Value, S.Muted);
            if (_player != null)
                await _player.SetMuteAsync(S.Muted);
            ScheduleSave();
        }

        void UpdateVolumeUi(int v, bool muted)
        {
            // Muted or zero, under 35, under 80, and the rest each get a different glyph.
            MuteButton.Content = muted || v <= 0 ? "\uF581" : v < 35 ? "\uF57F" : v < 80 ? "\uF580" : "\uF57E";
            VolumeText.Text = muted ? "كتم" : v + "%";
        }

        /// <summary>
        /// Checking one track unchecks the others, so the menu behaves like radio buttons.
        /// </summary>
        void BuildAudioMenu(IReadOnlyList<TrackInfo> tracks)
        {
            AudioMenu.Items.Clear();
            foreach (var track in tracks)
            {
                var item = new MenuItem { Header = track.Title, Tag = track.Id, IsCheckable = true, IsChecked = track.Selected };
                item.Click += async (s, _) =>
                {
                    foreach (MenuItem other in AudioMenu.Items)
                        other.IsChecked = other == s;
                    if (_player != null)
                        await _player.SetAudioTrackAsync((int)((MenuItem)s).Tag);
                };
                AudioMenu.Items.Add(item);
            }
            AudioButton.IsEnabled = tracks.Count > 1;
        }

        /// <summary>
        /// The menu is built only for two or more qualities; the quality policy runs each time a
        /// list arrives.
        /// </summary>
        void BuildQualityMenu(IReadOnlyList<QualityInfo> qualities)
        {
            _qualities = qualities;
            QualityMenu.Items.Clear();
            QualityButton.IsEnabled = qualities.Count > 1;
            if (qualities.Count > 1)
            {
                var auto = new MenuItem { Header = "تلقائي (حسب سرعة النت)", IsCheckable = true };
                auto.Click += (_, _) => OnQualityAuto();
                QualityMenu.Items.Add(auto);
                QualityMenu.Items.Add(new Separator());
                foreach (var q in qualities)
                {
                    var item = new MenuItem { Header = q.Label, Tag = q, IsCheckable = true };
                    item.Click += (_, _) => OnQualityPick(q);
                    QualityMenu.Items.Add(item);
                }
                MarkQualityMenu();
            }
            ApplyQualityPolicy();
        }

        /// <summary>
        /// QualityInfo objects differ between lists, so a pick is matched by height and bitrate.
        /// </summary>
        bool IsPicked(QualityInfo q) =>
            _picked != null && q.Height == _picked.Height && q.Bitrate == _picked.Bitrate;

        /// <summary>
        /// The automatic entry also shows the quality currently in use.
        /// </summary>
        void MarkQualityMenu()
        {
            var selected = _qualities.FirstOrDefault(q => q.Selected);
            foreach (var item in QualityMenu.Items.OfType<MenuItem>())
            {
                if (item.Tag is QualityInfo q)
                {
                    item.IsChecked = !_autoQuality && IsPicked(q);
                }
                else
                {
                    item.IsChecked = _autoQuality;
                    item.Header = "تلقائي (حسب سرعة النت)" + (_autoQuality && selected != null ? "  •  " + selected.Label : "");
                }
            }
        }

        void OnQualityPick(QualityInfo q)
        {
            _autoQuality = false;
            _picked = q;
            MarkQualityMenu();
            SwitchQuality(q, "ثابتة");
        }

        void OnQualityAuto()
        {
            _autoQuality = true;
            _picked = null;
            _auto.NewStream(DateTime.UtcNow);
            MarkQualityMenu();
            ShowToast("الجودة تلقائية حسب سرعة النت");
            ApplyQualityPolicy();
        }

        /// <summary>
        /// The player call is not awaited; a null how switches without a toast.
        /// </summary>
        void SwitchQuality(QualityInfo q, string? how)
        {
            if (how != null)
                ShowToast("الجودة: " + q.Label + " (" + how + ")");
            if (_player != null)
                _player.SetQualityAsync(q.Id);
        }

        /// <summary>
        /// Waits until the player marks a quality as selected. Automatic mode applies the picker's
        /// first choice, if any; a manual pick is selected again when a new list shows something
        /// else selected.
        /// </summary>
        void ApplyQualityPolicy()
        {
            if (_player == null || _qualities.Count < 2 || !_qualities.Any(q => q.Selected)) return;
            if (_autoQuality)
            {
                var initial = _auto.Initial(DateTime.UtcNow, _qualities);
                if (initial != null)
                    SwitchQuality(initial, "تلقائي");
                return;
            }
            var picked = _qualities.FirstOrDefault(IsPicked);
            if (picked != null && !picked.Selected)
                SwitchQuality(picked, null);
        }

        /// <summary>
        /// Speed is sampled only while buffering and reset otherwise; the sample is not awaited, so
        /// Next sees the value from an earlier tick.
        /// </summary>
        void AutoQualityStep()
        {
            if (!_autoQuality || _player == null || _closing || _qualities.Count < 2) return;
            if (_state == PlayerState.Buffering)
                _ = SampleSpeedAsync();
            else
                _speedBps = 0;
            var next = _auto.Next(DateTime.UtcNow, _state, _qualities, _speedBps);
            if (next != null)
                SwitchQuality(next, "تلقائي");
        }

        async Task SampleSpeedAsync()
        {
            if (_player == null) return;
            long bps = await _player.InputBitsPerSecondAsync();
            // The sample is kept only if the player is still buffering when it arrives.
            if (_state == PlayerState.Buffering)
                _speedBps = bps;
        }

        void OnQualityMenuClick(object sender, RoutedEventArgs e)
        {
            OpenMenuAbove(QualityMenu, QualityButton);
        }

        void OnAudioMenuClick(object sender, RoutedEventArgs e)
        {
            OpenMenuAbove(AudioMenu, AudioButton);
        }

        void OnAspectMenuClick(object sender, RoutedEventArgs e)
        {
            OpenMenuAbove(AspectMenu, AspectButton);
        }

        /// <summary>
        /// Context menus open above their buttons, which sit at the bottom of the player.
        /// </summary>
        static void OpenMenuAbove(ContextMenu menu, FrameworkElement target)
        {
            menu.PlacementTarget = target;
            menu.Placement = PlacementMode.Top;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Checks only the picked item, saves it and applies it to the running player.
        /// </summary>
        async void OnAspectPick(object sender, RoutedEventArgs e)
        {
            var picked = (MenuItem)sender;
            foreach (MenuItem item in AspectMenu.Items)
                item.IsChecked = item == picked;
            _aspect = (string)picked.Tag;
            S.Aspect = _aspect;
            ScheduleSave();
            if (_player != null)
                await _player.SetAspectAsync(_aspect);
        }

        async void OnScreenshotClick(object sender, RoutedEventArgs e)
        {
            if (_player == null || _current == null)
            {
                ShowToast("شغّل قناة أولاً");
                return;
            }
            // The screenshot is written to the directory set at engine launch.
            await _player.ScreenshotAsync();
            ShowToast("تم حفظ لقطة الشاشة في مجلد الصور \\ AlveRex");
        }

        void OnMinimizeClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Shares _refreshing with the feed refresh so the two never overlap. On success, on the
        /// Channels tab, the channel with the same name plays, or the first one. On failure, the
        /// flash feed is force-fetched into the AlveRex list instead.
        /// </summary>
        async void OnRenewServerClick(object sender, RoutedEventArgs e)
        {
            if (_refreshing) return;
            _refreshing = true;
            SetStatus(StatusKind.Loading, "جاري عمل ريفرش لسيرفر AlveRex…");
            ShowToast("جاري ريفرش القنوات والسيرفر…");
            try
            {
                await App.RefreshEndpointsAsync();
                var result = await App.AlveRex.RenewAccountAsync(CancellationToken.None);
                BuildItems(result.Channels, _alveRex);
                RebuildLists();
                UpdateAccountDisplay();
                ShowToast("تم تحديث القنوات وسيرفر AlveRex");
                SetStatus(StatusKind.Idle, "جاهز — تم التحديث");
                if (_tab == MainTab.Channels && _alveRex.Count > 0)
                {
                    var next = _current == null
                        ? _alveRex[0]
                        : _alveRex.FirstOrDefault(c => c.Name == _current.Name) ?? _alveRex[0];
                    _ = PlayAsync(next, true);
                }
            }
            catch (Exception ex)
            {
                App.Log("Manual renew failed: " + ex.Message);
                try
                {
                    var backup = await App.Feeds.FetchAsync(FeedKind.Flash, CancellationToken.None, true);
                    BuildItems(backup.Channels, _alveRex);
                    RebuildLists();
                    ShowToast("تعذّر الاتصال بالمصدر — تم تفعيل البث الاحتياطي", true);
                    SetStatus(StatusKind.Idle, "جاهز — البث الاحتياطي");
                }
                catch
                {
                    ShowToast("تعذّر الاتصال بالمصدر", true);
                    SetStatus(StatusKind.Error, "تعذّر التحديث");
                }
            }
            finally
            {
                _refreshing = false;
            }
        }

        void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            RefreshCurrent();
        }

        /// <summary>
        /// In an open IPTV server the lineup is fetched again; anywhere else all feeds are
        /// refreshed with force.
        /// </summary>
        void RefreshCurrent()
        {
            if (_tab == MainTab.Iptv && _iptvServer != null)
            {
                _ = OpenServerAsync(_iptvServer, true);
                return;
            }
            _ = RefreshFeedsAsync(true);
        }

        void OnPinClick(object sender, RoutedEventArgs e)
        {
            S.AlwaysOnTop = !S.AlwaysOnTop;
            ApplyPin(S.AlwaysOnTop);
            ScheduleSave();
        }

        /// <summary>
        /// In fullscreen the window stays topmost; ExitFullscreen applies the setting.
        /// </summary>
        void ApplyPin(bool on)
        {
            if (!_fullscreen)
                Topmost = on;
            PinButton.Content = on ? "\uF403" : "\uF404";
            PinButton.Foreground = on ? (Brush)FindResource("Accent") : (Brush)FindResource("Muted");
        }

        /// <summary>
        /// Changes are found by comparing before and after. A logo change resets the lists'
        /// ItemsSource so rows are built again, and clears NowLogo.Url first so the same address
        /// loads again; a change to decoding or buffer restarts the engine.
        /// </summary>
        async void OnSettingsClick(object sender, RoutedEventArgs e)
        {
            string engineKey = S.HardwareDecoding + "|" + S.BufferSeconds;
            bool showLogos = S.ShowLogos;
            var dlg = new SettingsWindow(S) { Owner = this };
            dlg.ShowDialog();
            if (!dlg.Saved) return;

            S.Save();
            ApplyPin(S.AlwaysOnTop);
            if (showLogos != S.ShowLogos)
            {
                ApplyLogoSetting();
                ChannelList.ItemsSource = null;
                NavList.ItemsSource = null;
                RebuildLists();
                NowLogo.Url = null;
                if (_current != null)
                    NowLogo.Url = _current.Logo;
            }
            // decoding and buffer are launch options – they need a fresh engine
            if (engineKey != S.HardwareDecoding + "|" + S.BufferSeconds && Video.Hwnd != IntPtr.Zero && !_cli.NoEngine)
            {
                _crashStreak = 0;
                await StartEngineAsync(Video.Hwnd, false);
            }
        }

        // ---- fullscreen ----

        void OnFullscreenClick(object sender, RoutedEventArgs e)
        {
            ToggleFullscreen();
        }

        void ToggleFullscreen()
        {
            if (_fullscreen)
            {
                ExitFullscreen();
                return;
            }
            EnterFullscreen();
        }

        /// <summary>
        /// The maximize hook blocks a real maximize, so fullscreen is a normal window without
        /// chrome sized to the monitor in pixels. The on-screen controller is turned off and the
        /// controls move into a popup.
        /// </summary>
        void EnterFullscreen()
        {
            if (_fullscreen) return;
            _fullscreen = true;
            _restoreState = WindowState;
            _restoreBounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            _restoreTopmost = Topmost;
            var monitor = MonitorRectInPixels();

            WindowState = WindowState.Normal;
            ResizeMode = ResizeMode.NoResize;
            TitleBar.Visibility = Visibility.Collapsed;
            Sidebar.Visibility = Visibility.Collapsed;
            InfoBar.Visibility = Visibility.Collapsed;
            SideColumn.Width = new GridLength(0);
            VideoFrame.Margin = new Thickness(0);
            VideoFrame.BorderThickness = new Thickness(0);
            RootBorder.BorderThickness = new Thickness(0);
            ((Grid)RootBorder.Child).RowDefinitions[0].Height = new GridLength(0);
            SetWindowRect(monitor.Left, monitor.Top, monitor.Right - monitor.Left, monitor.Bottom - monitor.Top);
            Topmost = true;
            UpdateLayout();
            _player?.SetOscAsync(false);
            MoveControlsToPopup();
        }

        /// <summary>
        /// Takes pixels. When SetWindowPos is not available or fails, they are converted to
        /// device-independent units: at 150 % scaling, 1920 px becomes 1280.
        /// </summary>
        void SetWindowRect(int x, int y, int w, int h)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // SWP_NOZORDER | SWP_NOACTIVATE
            if (hwnd != IntPtr.Zero && Native.SetWindowPos(hwnd, IntPtr.Zero, x, y, w, h, 0x0014)) return;

            var fromDevice = PresentationSource.FromVisual(this)?.CompositionTarget.TransformFromDevice ?? Matrix.Identity;
            var topLeft = fromDevice.Transform(new Point(x, y));
            var bottomRight = fromDevice.Transform(new Point(x + w, y + h));
            Left = topLeft.X;
            Top = topLeft.Y;
            Width = bottomRight.X - topLeft.X;
            Height = bottomRight.Y - topLeft.Y;
        }

        // The video is a native window, so WPF cannot draw over it – in fullscreen the controls move to a popup.
        void MoveControlsToPopup()
        {
            // The index is kept so the bar goes back to the same place.
            _controlsIndex = PlayerArea.Children.IndexOf(ControlsBar);
            if (_controlsIndex < 0) return;
            PlayerArea.Children.RemoveAt(_controlsIndex);
            ControlsBar.Margin = new Thickness(0);
            VolumeSlider.Width = 84;
            VolumeText.Width = 38;
            FsTitle.Visibility = Visibility.Visible;
            FullscreenButton.Content = "\uF294";
            FullscreenButton.ToolTip = "تصغير الشاشة (F / Esc)";
            FsPopup.Child = ControlsBar;
            ShowFsBar();
        }

        void RestoreControlsFromPopup()
        {
            _fsHideTimer.Stop();
            FsPopup.IsOpen = false;
            if (_controlsIndex < 0) return;
            FsPopup.Child = null;
            ControlsBar.ClearValue(FrameworkElement.WidthProperty);
            ControlsBar.Margin = new Thickness(20, 14, 20, 18);
            VolumeSlider.Width = 130;
            VolumeText.Width = 42;
            PlayerArea.Children.Insert(Math.Min(_controlsIndex, PlayerArea.Children.Count), ControlsBar);
            _controlsIndex = -1;
            FsTitle.Visibility = Visibility.Collapsed;
            FullscreenButton.Content = "\uF293";
            FullscreenButton.ToolTip = "ملء الشاشة (F)";
            Video.HideCursor(false);
        }

        /// <summary>
        /// The bar is up to 800 wide, 24 less than the frame on each side, and is not placed below
        /// 320; it is centred, 28 above the bottom. On a 1920×1080 frame: width 800 and left offset
        /// 560.
        /// </summary>
        void PlaceFsBar()
        {
            if (!_fullscreen || _controlsIndex < 0) return;
            double width = Math.Min(800, VideoFrame.ActualWidth - 48);
            if (width < 320) return;
            ControlsBar.Width = width;
            ControlsBar.Measure(new Size(width, double.PositiveInfinity));
            FsPopup.HorizontalOffset = (VideoFrame.ActualWidth - width) / 2;
            FsPopup.VerticalOffset = VideoFrame.ActualHeight - ControlsBar.DesiredSize.Height - 28;
        }

        /// <summary>
        /// Each call restarts the hide timer; the popup is placed and opened only if it was closed.
        /// </summary>
        void ShowFsBar()
        {
            if (!_fullscreen || _controlsIndex < 0) return;
            if (!FsPopup.IsOpen)
            {
                PlaceFsBar();
                FsPopup.IsOpen = true;
                Video.HideCursor(false);
            }
            _fsHideTimer.Stop();
            _fsHideTimer.Start();
        }

        /// <summary>
        /// Hiding waits while the mouse is on the bar, a menu is open or the volume slider is being
        /// dragged.
        /// </summary>
        void OnFsHideTick()
        {
            _fsHideTimer.Stop();
            if (!_fullscreen) return;
            if (ControlsBar.IsMouseOver || AudioMenu.IsOpen || QualityMenu.IsOpen || SourceMenu.IsOpen || AspectMenu.IsOpen || VolumeSlider.IsMouseCaptured)
            {
                _fsHideTimer.Start();
                return;
            }
            FsPopup.IsOpen = false;
            Video.HideCursor(true);
        }

        /// <summary>
        /// Puts back the chrome sizes, converts the saved bounds to pixels for SetWindowRect, and
        /// restores the window state last.
        /// </summary>
        void ExitFullscreen()
        {
            if (!_fullscreen) return;
            _fullscreen = false;
            RestoreControlsFromPopup();

            TitleBar.Visibility = Visibility.Visible;
            Sidebar.Visibility = Visibility.Visible;
            InfoBar.Visibility = Visibility.Visible;
            SideColumn.Width = new GridLength(450);
            VideoFrame.Margin = new Thickness(20, 0, 20, 0);
            VideoFrame.BorderThickness = new Thickness(1);
            RootBorder.BorderThickness = new Thickness(1);
            ((Grid)RootBorder.Child).RowDefinitions[0].Height = new GridLength(46);
            ResizeMode = ResizeMode.CanResize;
            Topmost = S.AlwaysOnTop;

            var toDevice = PresentationSource.FromVisual(this)?.CompositionTarget.TransformToDevice ?? Matrix.Identity;
            var topLeft = toDevice.Transform(new Point(_restoreBounds.Left, _restoreBounds.Top));
            var bottomRight = toDevice.Transform(new Point(_restoreBounds.Right, _restoreBounds.Bottom));
            SetWindowRect((int)Math.Round(topLeft.X), (int)Math.Round(topLeft.Y),
                (int)Math.Round(bottomRight.X - topLeft.X), (int)Math.Round(bottomRight.Y - topLeft.Y));
            UpdateLayout();
            WindowState = _restoreState;
        }

        /// <summary>
        /// Uses the monitor nearest the window; if that fails, the primary screen's size is scaled
        /// to pixels with the current DPI factors.
        /// </summary>
        Native.RECT MonitorRectInPixels()
        {
            try
            {
                // MONITOR_DEFAULTTONEAREST
                var monitor = Native.MonitorFromWindow(new WindowInteropHelper(this).Handle, 2);
                var info = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
                if (Native.GetMonitorInfo(monitor, ref info))
                    return info.rcMonitor;
            }
            catch { }
            var toDevice = PresentationSource.FromVisual(this)?.CompositionTarget.TransformToDevice ?? Matrix.Identity;
            return new Native.RECT
            {
                Left = 0,
                Top = 0,
                Right = (int)Math.Round(SystemParameters.PrimaryScreenWidth * toDevice.M11),
                Bottom = (int)Math.Round(SystemParameters.PrimaryScreenHeight * toDevice.M22),
            };
        }

        // ---- keyboard ----

        void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            bool typing = Keyboard.FocusedElement is TextBox;
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            if (_fullscreen)
                ShowFsBar();

            if (e.Key == Key.F11 || e.Key == Key.F && !typing && !ctrl)
            {
                ToggleFullscreen();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                if (_fullscreen)
                    ExitFullscreen();
                else if (SearchBox.IsKeyboardFocusWithin && SearchBox.Text.Length > 0)
                    SearchBox.Clear();
                else
                    return;
                e.Handled = true;
                return;
            }
            if (ctrl && e.Key == Key.F)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
                return;
            }
            if (ctrl && e.Key == Key.R)
            {
                RefreshCurrent();
                e.Handled = true;
                return;
            }
            if (typing) return;

            switch (e.Key)
            {
                case Key.Space:
                    TogglePause();
                    e.Handled = true;
                    break;
                case Key.M:
                    ToggleMute();
                    e.Handled = true;
                    break;
                case Key.S when !ctrl:
                    OnScreenshotClick(this, e);
                    e.Handled = true;
                    break;
                case Key.PageUp:
                    Zap(-1);
                    e.Handled = true;
                    break;
                case Key.PageDown:
                    Zap(1);
                    e.Handled = true;
                    break;
            }
        }

        // ---- helpers ----

        void UI(Action action)
        {
            if (_closing) return;
            if (Dispatcher.CheckAccess())
            {
                action();
                return;
            }
            Dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Restarts the 2 s timer, so only the last change in a burst triggers a save.
        /// </summary>
        void ScheduleSave()
        {
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        // --screenshot: stage a page, render it to a PNG and quit
        async Task TakeScreenshotAsync()
        {
            // Waits up to 90 × 0.5 s = 45 s for a refresh to finish before staging the page.
            await Task.Delay(300);
            for (int i = 0; i < 90 && _refreshing; i++)
                await Task.Delay(500);

            // _cli.Server is 1-based into the shared servers; SelectIndex is 0-based into the
            // visible channels.
            if (_cli.Server > 0 && _cli.Server <= _servers.Count)
                await OpenServerAsync(_servers[_cli.Server - 1], false);

            if (_cli.SelectIndex >= 0 && _cli.SelectIndex < _visible.Count)
            {
                var item = _visible[_cli.SelectIndex];
                SetCurrent(item);
                SetStatus(StatusKind.Live, "مباشر");
                VideoInfoText.Text = "1920×1080  •  H.264  •  d3d11va";
                ChannelList.SelectedItem = item;
            }
            // Gives images and layout time to settle before capturing.
            await Task.Delay(3500);
            UpdateLayout();

            FrameworkElement target = RootBorder;
            if (_cli.Page == "engine")
            {
                Placeholder.Visibility = Visibility.Collapsed;
                ShowEngineProblem("ملفات المشغّل ناقصة", "يبدو أن بعض ملفات البرنامج اتمسحت (غالبًا من برنامج الحماية).\nأعد تثبيت AlveRex ثم افتحه من جديد.");
                await Task.Delay(300);
            }
            if (_cli.Page == "toast")
            {
                ShowOverlay("تعذّر تشغيل «BEIN SPORTS 1 360»", true);
                await Task.Delay(400);
                target = ToastBox;
            }
            if (_cli.Page == "sections")
            {
                SectionPopup.IsOpen = true;
                await Task.Delay(500);
                target = (FrameworkElement)SectionPopup.Child;
            }
            if (_cli.Page == "settings")
            {
                var dlg = new SettingsWindow(S) { Owner = this };
                dlg.Show();
                await Task.Delay(900);
                target = (FrameworkElement)dlg.Content;
            }
            if (_cli.Page is "addsource" or "addsource-m3u")
            {
                var dlg = new AddSourceWindow { Owner = this };
                if (_cli.Page == "addsource-m3u")
                    dlg.M3uRadio.IsChecked = true;
                dlg.Show();
                await Task.Delay(900);
                target = (FrameworkElement)dlg.Content;
            }

            SaveVisual(target, _cli.ScreenshotFile);
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Rendered at 96 DPI, so one pixel per device-independent unit, and saved as PNG.
        /// </summary>
        static void SaveVisual(FrameworkElement el, string file)
        {
            int width = (int)Math.Ceiling(el.ActualWidth);
            int height = (int)Math.Ceiling(el.ActualHeight);
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // the layout is right-to-left; the brush comes out mirrored
                dc.PushTransform(new ScaleTransform(-1, 1, width / 2d, 0));
                dc.DrawRectangle(new VisualBrush(el), null, new Rect(0, 0, width, height));
                dc.Pop();
            }
            bitmap.Render(visual);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(file))
                encoder.Save(stream);
        }
    }
}
