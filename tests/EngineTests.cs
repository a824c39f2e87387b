using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using Quaverex.Core.Models;
using Quaverex.Core.Mpv;
using Quaverex.Core.Net;

namespace Quaverex.Tests;

/// <summary>The mpv engine (Debian's mpv, under xvfb-run), its self test, and the playback rules.</summary>
public sealed class EngineTests
{
    const string Mpv = "/usr/bin/mpv";

    /// <summary>A player started as the main window starts it, with everything it reports.</summary>
    sealed class Run : IDisposable
    {
        public readonly MpvPlayer Player = new();
        public readonly MpvLaunchOptions Options;
        public readonly List<string> Seen = new();

        public Run(string mpvPath = Mpv)
        {
            var paths = Stand.NewPaths();
            Options = new MpvLaunchOptions
            {
                MpvPath = mpvPath, PipeName = "alverex-test-" + Guid.NewGuid().ToString("N"), ConfigDir = paths.MpvConfig,
                ScreenshotDir = Path.Combine(paths.Root, "shots"), Volume = 50, HardwareDecoding = false,
            };
            void Note(string line) { lock (Seen) Seen.Add(line); }
            Player.StateChanged += (s, _) => Note("state " + s);
            Player.VolumeChanged += v => Note("volume " + v);
            Player.MuteChanged += m => Note("mute " + m);
            Player.VideoChanged += v => Note($"video {v.Width}x{v.Height}");
            Player.QualitiesChanged += q => Note("qualities " + string.Join(",", q.Select(x => x.Height + (x.Selected ? "*" : ""))));
            Player.AudioTracksChanged += t => Note("audio " + string.Join(",", t.Select(x => x.Id + (x.Selected ? "*" : ""))));
            Player.ClientMessage += a => Note("message " + string.Join(" ", a));
            Player.StreamEnded += r => Note("ended " + r);
            Player.Exited += () => Note("exited");
        }

        public async Task Until(string line, int seconds = 20)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(50))
                lock (Seen) if (Seen.Contains(line)) return;
            lock (Seen) Assert.Fail($"no '{line}' in: {string.Join(" | ", Seen)}");
        }

        public Process Process => Process.GetProcessesByName("mpv")
            .Single(p => File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(Options.PipeName));

        public void Dispose() => Player.Dispose();
    }

    [Fact]
    public async Task A_channel_plays_and_every_control_comes_back_from_the_engine()
    {
        string server = await Stand.StartAsync();
        using var run = new Run();
        await run.Player.StartAsync(run.Options, "TestAgent", default);
        Assert.True(run.Player.IsRunning);
        await run.Player.PlayAsync(new Channel { Id = "t", Url = server + "/media/hls/master.m3u8" });
        await run.Until("state Loading");
        await run.Until("state Playing");
        await run.Until("qualities 360*,180");
        await run.Until("audio 1*,2");
        await run.Until("video 640x360");

        await run.Player.SetQualityAsync(2);
        await run.Until("qualities 360,180*");
        await run.Player.SetAudioTrackAsync(2);
        await run.Until("audio 1,2*");
        await run.Player.SetVolumeAsync(33);
        await run.Until("volume 33");
        await run.Player.SetMuteAsync(true);
        await run.Until("mute True");
        await run.Player.SetPauseAsync(true);
        await run.Until("state Paused");

        await run.Player.ScreenshotAsync();
        for (int i = 0; i < 100 && !(Directory.Exists(run.Options.ScreenshotDir) && Directory.GetFiles(run.Options.ScreenshotDir).Length > 0); i++)
            await Task.Delay(50);
        Assert.NotEmpty(Directory.GetFiles(run.Options.ScreenshotDir));

        // A key pressed inside the video comes back through input.conf.
        using var pipe = new NamedPipeClientStream(".", run.Options.PipeName, PipeDirection.InOut);
        await pipe.ConnectAsync(5000);
        await pipe.WriteAsync(Encoding.UTF8.GetBytes("{\"command\":[\"keypress\",\"PGDWN\"]}\n"));
        await run.Until("message quaverex next");

        // A channel opened while paused plays.
        lock (run.Seen) run.Seen.Clear();
        await run.Player.PlayAsync(new Channel { Id = "t", Url = server + "/media/hls/v0/index.m3u8" });
        await run.Until("state Playing");
    }

    [Fact]
    public async Task A_dead_address_ends_the_stream_and_a_killed_engine_reports_its_exit()
    {
        using var run = new Run();
        await run.Player.StartAsync(run.Options, "TestAgent", default);
        await run.Player.PlayAsync(new Channel { Url = Stand.ClosedAddress() + "/dead.m3u8" });
        await run.Until("ended error");
        await run.Until("state Error");

        run.Process.Kill();
        await run.Until("exited");
        Assert.NotNull(run.Player.ExitCode);
        Assert.False(run.Player.IsRunning);

        using var wrong = new Run("/nonexistent/mpv");
        await Assert.ThrowsAnyAsync<Exception>(() => wrong.Player.StartAsync(wrong.Options, "", default));
        Assert.DoesNotContain(Process.GetProcessesByName("mpv"),
            p => File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(wrong.Options.PipeName));

        // An engine that dies during its start only throws: no Exited to restart it a second time.
        using var dies = new Run("/bin/false");
        await Assert.ThrowsAnyAsync<Exception>(() => dies.Player.StartAsync(dies.Options, "", default));
        await Task.Delay(500);
        Assert.DoesNotContain("exited", dies.Seen);
    }

    [Fact]
    public async Task A_drm_channel_asks_for_the_key_of_its_manifest()
    {
        string server = await Stand.StartAsync();
        var missing = new List<string>();
        OstoraKeys.OnMissing = missing.Add;
        OstoraKeys.FilePath = "";
        using var run = new Run();
        try
        {
            await run.Player.StartAsync(run.Options, "TestAgent", default);
            await run.Player.PlayAsync(new Channel { Url = server + "/media/dash/drm.mpd", IsDrm = true });
            Assert.Equal(new[] { "9a04f079-9840-4286-ab92-e65be0885f95" }, missing);
        }
        finally { OstoraKeys.OnMissing = null; }
    }

    [Fact]
    public async Task The_self_test_passes_with_the_engine_and_fails_without_it()
    {
        var paths = Stand.NewPaths();
        var (ok, report) = await MpvSelfTest.RunAsync(Mpv, paths);
        Assert.True(ok, report);
        Assert.Contains("mpv ", report);
        Assert.Contains("result: passed", report);

        var (missingOk, missingReport) = await MpvSelfTest.RunAsync("/nonexistent/mpv", paths);
        Assert.False(missingOk);
        Assert.Contains("missing", missingReport);
    }

    [Fact]
    public void Playback_health_notes_ui_gaps_stalls_and_fast_drops()
    {
        var t = new DateTime(2026, 1, 1);
        var health = new PlaybackHealth { UiGapSeconds = 0.6 };
        Assert.Null(health.Tick(t));
        Assert.Null(health.Tick(t.AddSeconds(0.2)));
        Assert.Contains("1.3", health.Tick(t.AddSeconds(1.7)));
        Assert.Null(new PlaybackHealth().Tick(t.AddSeconds(9)));

        health.NewStream();
        Assert.Null(health.State(t, PlayerState.Buffering));
        Assert.Contains("2.5 s", health.State(t.AddSeconds(2.5), PlayerState.Playing));
        Assert.Null(health.State(t.AddSeconds(10), PlayerState.Buffering));
        health.State(t.AddSeconds(11), PlayerState.Playing);
        Assert.Contains("3 in the last minute", health.State(t.AddSeconds(20), PlayerState.Buffering));

        Assert.Null(health.Drops(t, 5));
        Assert.Null(health.Drops(t.AddSeconds(10), 9));
        Assert.Contains("+60", health.Drops(t.AddSeconds(20), 69));
    }

    [Fact]
    public void Auto_quality_starts_once_steps_down_to_what_the_speed_carries_and_back_up()
    {
        var t = new DateTime(2026, 1, 1);
        QualityInfo[] At(int selected) => new[] { 1080, 720, 480, 240 }
            .Select((h, i) => new QualityInfo(i + 1, h + "p", h, h * 5000L, h == selected)).ToArray();
        var auto = new AutoQuality();
        auto.NewStream(t);
        Assert.Equal(720, auto.Initial(t, At(1080))?.Height);
        Assert.Null(auto.Initial(t, At(1080)));

        // Buffering must last, and never right after a switch.
        Assert.Null(auto.Next(t.AddSeconds(2), PlayerState.Buffering, At(720), 1_500_000));
        Assert.Null(auto.Next(t.AddSeconds(7), PlayerState.Buffering, At(720), 1_500_000));
        Assert.Equal(240, auto.Next(t.AddSeconds(11), PlayerState.Buffering, At(720), 1_500_000)?.Height);
        Assert.Null(auto.Next(t.AddSeconds(12), PlayerState.Playing, At(240), 0));
        Assert.Equal(480, auto.Next(t.AddSeconds(73), PlayerState.Playing, At(240), 0)?.Height);

        // With no measured speed, one step down.
        auto.NewStream(t);
        Assert.Null(auto.Next(t.AddSeconds(5), PlayerState.Buffering, At(720), 0));
        Assert.Equal(480, auto.Next(t.AddSeconds(9), PlayerState.Buffering, At(720), 0)?.Height);

        // A measured speed but no known bitrate (mpv gives none for HLS variants): one step down.
        auto.NewStream(t);
        var unknown = At(720).Select(q => q with { Bitrate = 0 }).ToArray();
        Assert.Null(auto.Next(t.AddSeconds(5), PlayerState.Buffering, unknown, 1_500_000));
        Assert.Equal(480, auto.Next(t.AddSeconds(9), PlayerState.Buffering, unknown, 1_500_000)?.Height);
    }
}
