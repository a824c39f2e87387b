using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quaverex.Core.Models;
using Quaverex.Core.Net;

namespace Quaverex.Core.Mpv;

/// <summary>
/// Drives an mpv process over its JSON IPC: a named pipe on Windows, and on other systems the
/// Unix socket that .NET's <see cref="NamedPipeClientStream"/> opens for the same name.
/// </summary>
public sealed class MpvPlayer : IDisposable
{
    static readonly string[] Observed =
    {
        "pause", "paused-for-cache", "idle-active", "volume", "mute", "track-list",
        "video-params", "video-format", "hwdec-current",
    };
    static readonly Regex KeyId = new(@"default_KID\s*=\s*""([0-9a-fA-F-]{32,36})""", RegexOptions.Compiled);

    readonly ConcurrentDictionary<long, TaskCompletionSource<JObject>> _pending = new();
    readonly SemaphoreSlim _writeLock = new(1, 1);
    Process? _process;
    NamedPipeClientStream? _pipe;
    StreamWriter? _writer;
    long _nextId;
    bool _disposed, _started, _splash, _active, _loading, _paused, _buffering;
    string _userAgent = "";
    string _codec = "", _hwdec = "";

    /// <summary>An image shown while nothing plays.</summary>
    public string SplashPath { get; set; } = "";
    public bool IsRunning => _process is { HasExited: false } && _pipe is { IsConnected: true };
    public int? ExitCode { get; private set; }

    public event Action<PlayerState, string>? StateChanged;
    public event Action<int>? VolumeChanged;
    public event Action<bool>? MuteChanged;
    public event Action<IReadOnlyList<TrackInfo>>? AudioTracksChanged;
    public event Action<IReadOnlyList<QualityInfo>>? QualitiesChanged;
    public event Action<VideoInfo>? VideoChanged;
    public event Action<string[]>? ClientMessage;
    public event Action<string>? StreamEnded;
    public event Action? Exited;
    public event Action<string>? Diagnostic;

    /// <summary>The bindings inside the video; each comes back as <see cref="ClientMessage"/>.</summary>
    const string InputConf =
        "MBTN_LEFT_DBL script-message quaverex fullscreen\n" +
        "f script-message quaverex fullscreen\n" +
        "ESC script-message quaverex escape\n" +
        "SPACE script-message quaverex playpause\n" +
        "m script-message quaverex mute\n" +
        "s script-message quaverex screenshot\n" +
        "PGUP script-message quaverex prev\n" +
        "PGDWN script-message quaverex next\n";

    public async Task StartAsync(MpvLaunchOptions options, string userAgent, CancellationToken ct)
    {
        _userAgent = userAgent;
        Directory.CreateDirectory(options.ConfigDir);
        string inputConf = Path.Combine(options.ConfigDir, "input.conf");
        File.WriteAllText(inputConf, InputConf);
        bool windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        string pipePath = windows
            ? @"\\.\pipe\" + options.PipeName
            : Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + options.PipeName);

        var args = new List<string>
        {
            "--idle=yes", "--force-window=yes", "--no-terminal", "--keep-open=no",
            "--config-dir=" + options.ConfigDir, "--input-default-bindings=no", "--input-conf=" + inputConf,
            "--input-ipc-server=" + pipePath, "--image-display-duration=inf",
            "--volume=" + options.Volume, "--mute=" + (options.Muted ? "yes" : "no"),
            "--hwdec=" + (options.HardwareDecoding && !options.SafeMode ? "auto-safe" : "no"),
            "--cache=yes", "--cache-secs=" + options.BufferSeconds, "--user-agent=" + userAgent,
            // mpv keeps pause across loadfile: a channel opened while paused must still play.
            "--reset-on-next-file=pause",
        };
        if (options.Wid != 0) args.Add("--wid=" + options.Wid);
        if (options.ScreenshotDir.Length > 0) args.Add("--screenshot-directory=" + options.ScreenshotDir);
        if (options.LogFile.Length > 0) args.Add("--log-file=" + options.LogFile);
        if (options.SafeMode) args.Add("--vo=" + (windows ? "direct3d" : "x11"));

        var start = new ProcessStartInfo(options.MpvPath)
        {
            Arguments = string.Join(" ", args.Select(Quote)),
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        try
        {
            _process = Process.Start(start) ?? throw new InvalidOperationException("mpv did not start");
        }
        catch (Win32Exception ex) { throw new InvalidOperationException("mpv could not be started: " + ex.Message, ex); }
        _process.EnableRaisingEvents = true;
        _process.Exited += (_, _) => OnExited();
        try
        {
            _pipe = new NamedPipeClientStream(".", options.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await ConnectAsync(_pipe, ct).ConfigureAwait(false);
            _writer = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            _ = ReadAsync(new StreamReader(_pipe, Encoding.UTF8));
            for (int i = 0; i < Observed.Length; i++)
                await CommandAsync("observe_property", i + 1, Observed[i]).ConfigureAwait(false);
            await ShowSplashAsync().ConfigureAwait(false);
            _started = true;
        }
        catch (Exception)
        {
            Kill();
            throw;
        }
    }

    static string Quote(string arg) => "\"" + arg.Replace("\"", "\\\"") + "\"";

    async Task ConnectAsync(NamedPipeClientStream pipe, CancellationToken ct)
    {
        // mpv opens its server a moment after it starts; a process that already ended never will.
        var until = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            if (_process!.HasExited) throw new InvalidOperationException("mpv exited with code " + _process.ExitCode);
            try
            {
                await pipe.ConnectAsync(250, ct).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (ex is TimeoutException or IOException && DateTime.UtcNow < until)
            {
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
        }
    }

    async Task ShowSplashAsync()
    {
        if (SplashPath.Length == 0 || !File.Exists(SplashPath)) return;
        _splash = true;
        await CommandAsync("loadfile", SplashPath, "replace").ConfigureAwait(false);
    }

    public async Task PlayAsync(Channel channel)
    {
        _splash = false;
        _active = _loading = true;
        _buffering = false;
        StateChanged?.Invoke(PlayerState.Loading, "");
        var headers = (channel.Headers ?? new Dictionary<string, string>()).Select(h => h.Key + ": " + h.Value).ToArray();
        string decryption = "";
        if (channel.IsDrm && await DrmKeyAsync(channel).ConfigureAwait(false) is { } key)
            decryption = "decryption_key=" + key;
        // Options for the next file: set before loadfile, which works on every mpv version.
        await CommandAsync("set_property", "user-agent", channel.UserAgent.Length > 0 ? channel.UserAgent : _userAgent).ConfigureAwait(false);
        await CommandAsync("set_property", "referrer", channel.Referer).ConfigureAwait(false);
        await CommandAsync("set_property", "http-header-fields", new JArray(headers)).ConfigureAwait(false);
        await CommandAsync("set_property", "demuxer-lavf-o", decryption).ConfigureAwait(false);
        await CommandAsync("loadfile", channel.Url, "replace").ConfigureAwait(false);
    }

    /// <summary>The ClearKey for the manifest's <c>default_KID</c>.</summary>
    async Task<string?> DrmKeyAsync(Channel channel)
    {
        string manifest = await Http.GetStringAsync(channel.Url, CancellationToken.None, r =>
            Net.Resolvers.StreamResolver.Apply(r, channel.UserAgent, channel.Referer, "", channel.Headers)).ConfigureAwait(false);
        var match = KeyId.Match(manifest);
        return match.Success ? OstoraKeys.Get(match.Groups[1].Value) : null;
    }

    public Task SetPauseAsync(bool paused) => CommandAsync("set_property", "pause", paused);
    public Task SetMuteAsync(bool muted) => CommandAsync("set_property", "mute", muted);
    public Task SetVolumeAsync(int volume) => CommandAsync("set_property", "volume", volume);
    public Task SetAudioTrackAsync(int id) => CommandAsync("set_property", "aid", id);
    public Task SetQualityAsync(int id) => CommandAsync("set_property", "vid", id);
    public Task SetOscAsync(bool visible) => CommandAsync("script-message", "osc-visibility", visible ? "auto" : "never");
    public Task ScreenshotAsync() => CommandAsync("screenshot");

    /// <summary>"auto", "16:9", "4:3", "2.35:1", "stretch" or "crop".</summary>
    public async Task SetAspectAsync(string aspect)
    {
        await CommandAsync("set_property", "video-aspect-override", aspect is "16:9" or "4:3" or "2.35:1" ? aspect : "-1").ConfigureAwait(false);
        await CommandAsync("set_property", "keepaspect", aspect != "stretch").ConfigureAwait(false);
        await CommandAsync("set_property", "panscan", aspect == "crop" ? 1.0 : 0.0).ConfigureAwait(false);
    }

    /// <summary>-1 when unknown.</summary>
    public async Task<long> DroppedFramesAsync() => await NumberAsync("frame-drop-count", -1).ConfigureAwait(false);

    /// <summary>The download speed while buffering; 0 when unknown.</summary>
    public async Task<long> InputBitsPerSecondAsync() => await NumberAsync("cache-speed", 0).ConfigureAwait(false) * 8;

    async Task<long> NumberAsync(string property, long unknown)
    {
        try
        {
            var reply = await CommandAsync("get_property", property).ConfigureAwait(false);
            return (long?)(double?)reply["data"] ?? unknown;
        }
        catch (Exception) { return unknown; }
    }

    /// <summary>Sends one command; an answer other than success throws.</summary>
    async Task<JObject> CommandAsync(params object[] command)
    {
        if (_writer == null) throw new InvalidOperationException("mpv is not running");
        long id = Interlocked.Increment(ref _nextId);
        var answer = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = answer;
        string line = JsonConvert.SerializeObject(new { command, request_id = id });
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try { await _writer.WriteLineAsync(line).ConfigureAwait(false); }
        finally { _writeLock.Release(); }
        var done = await Task.WhenAny(answer.Task, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(false);
        _pending.TryRemove(id, out _);
        if (done != answer.Task) throw new TimeoutException("mpv did not answer " + command[0]);
        var reply = await answer.Task.ConfigureAwait(false);
        string error = (string?)reply["error"] ?? "success";
        if (error != "success") throw new InvalidOperationException("mpv: " + command[0] + ": " + error);
        return reply;
    }

    async Task ReadAsync(StreamReader reader)
    {
        try
        {
            string? line;
            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                JObject message;
                try { message = JObject.Parse(line); }
                catch (JsonException) { continue; }
                if (message["request_id"] is { } id && _pending.TryGetValue((long)id, out var answer))
                    answer.TrySetResult(message);
                else if ((string?)message["event"] is { } name)
                    OnEvent(name, message);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        foreach (var pending in _pending.Values)
            pending.TrySetException(new IOException("mpv closed the connection"));
    }

    void OnEvent(string name, JObject message)
    {
        switch (name)
        {
            case "property-change":
                OnProperty((string?)message["name"] ?? "", message["data"]);
                break;
            case "playback-restart":
                if (_splash) return;
                _loading = false;
                SetState();
                break;
            case "client-message":
                ClientMessage?.Invoke(message["args"]?.Select(a => (string?)a ?? "").ToArray() ?? Array.Empty<string>());
                break;
            case "end-file":
                string reason = (string?)message["reason"] ?? "";
                if (_splash || reason is not ("eof" or "error")) return;
                _active = _loading = false;
                if (reason == "error")
                    StateChanged?.Invoke(PlayerState.Error, (string?)message["file_error"] ?? "error");
                StreamEnded?.Invoke(reason);
                break;
        }
    }

    void OnProperty(string name, JToken? data)
    {
        switch (name)
        {
            case "pause":
                _paused = data?.Type == JTokenType.Boolean && (bool)data;
                SetState();
                break;
            case "paused-for-cache":
                _buffering = data?.Type == JTokenType.Boolean && (bool)data;
                SetState();
                break;
            case "idle-active":
                if (data?.Type == JTokenType.Boolean && (bool)data && !_loading)
                    StateChanged?.Invoke(PlayerState.Idle, "");
                break;
            case "volume":
                if (data?.Type is JTokenType.Float or JTokenType.Integer)
                    VolumeChanged?.Invoke((int)Math.Round((double)data));
                break;
            case "mute":
                if (data?.Type == JTokenType.Boolean) MuteChanged?.Invoke((bool)data);
                break;
            case "track-list":
                if (data is JArray tracks && !_splash) OnTracks(tracks);
                break;
            case "video-format":
                _codec = data?.Type == JTokenType.String ? (string)data! : "";
                break;
            case "hwdec-current":
                _hwdec = data?.Type == JTokenType.String ? (string)data! : "";
                break;
            case "video-params":
                if (data is JObject video && !_splash && (int?)video["w"] is int w && (int?)video["h"] is int h)
                    VideoChanged?.Invoke(new VideoInfo(w, h, _codec, _hwdec));
                break;
        }
    }

    void SetState()
    {
        // Nothing to report before a channel plays, while it loads, or after it ended.
        if (_splash || _loading || !_active) return;
        StateChanged?.Invoke(_paused ? PlayerState.Paused : _buffering ? PlayerState.Buffering : PlayerState.Playing, "");
    }

    void OnTracks(JArray tracks)
    {
        var audio = tracks.Where(t => (string?)t["type"] == "audio")
            .Select(t => new TrackInfo((int)t["id"]!, (string?)t["title"] ?? (string?)t["lang"] ?? "Track " + t["id"],
                (bool?)t["selected"] ?? false))
            .ToList();
        var video = tracks.Where(t => (string?)t["type"] == "video" && !((bool?)t["albumart"] ?? false)).ToList();
        var qualities = video.Select(t =>
        {
            int height = (int?)t["demux-h"] ?? 0;
            long bitrate = (long?)t["hls-bitrate"] ?? (long?)t["demux-bitrate"] ?? 0;
            bool shared = video.Count(o => ((int?)o["demux-h"] ?? 0) == height) > 1;
            string label = (height > 0 ? height + "p" : "Video " + t["id"]) + (shared && bitrate > 0 ? " " + bitrate / 1000 + " kb/s" : "");
            return new QualityInfo((int)t["id"]!, label, height, bitrate, (bool?)t["selected"] ?? false);
        }).OrderByDescending(q => q.Height).ThenByDescending(q => q.Bitrate).ToList();
        AudioTracksChanged?.Invoke(audio);
        QualitiesChanged?.Invoke(qualities);
    }

    void OnExited()
    {
        try { ExitCode = _process?.ExitCode; } catch (InvalidOperationException) { }
        // A start that fails only throws: Exited is for an engine that had started.
        if (_disposed || !_started) return;
        Diagnostic?.Invoke("mpv exited with code " + ExitCode);
        Exited?.Invoke();
    }

    void Kill()
    {
        try { if (_process is { HasExited: false }) _process.Kill(); } catch (Exception) { }
        _pipe?.Dispose();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            if (_writer != null && _process is { HasExited: false })
            {
                _ = CommandAsync("quit");
                _process.WaitForExit(1500);
            }
        }
        catch (Exception) { }
        Kill();
        _process?.Dispose();
    }
}
