using Quaverex.Core.Net;
using Quaverex.Core.Net.Resolvers;
using Quaverex.Stubs;

namespace Quaverex.Tests;

/// <summary>What PlayAsync and the retry rules rest on: resolving, the local relay, the fallback.</summary>
public sealed class PlaybackPathTests
{
    static async Task<string> Get(string url) => await Stand.Client.GetStringAsync(url);

    [Fact]
    public async Task The_relay_passes_a_guarded_playlist_and_its_segments_with_the_upstream_headers()
    {
        string server = await Stand.StartAsync();
        var upstream = await StreamResolver.ResolveAsync(server + "/page/1", "TestAgent", "", true, default);
        var (plain, key) = StreamResolver.SplitKey(upstream with { Url = upstream.Url + "#k1" });
        Assert.Equal("#k1", key);
        using var relay = new StreamRelay();
        int seen = StandIn.Requests.Count;
        string local = relay.Open(plain, _ => throw new InvalidOperationException("no refresh expected"));
        Assert.Matches(@"^http://127\.0\.0\.1:\d+/\w+/mixed\.m3u8$", local);

        // The stand-in's playlist names its first segment by an absolute address.
        var segments = (await Get(local)).Split('\n').Where(l => l.Length > 0 && !l.StartsWith('#')).ToList();
        Assert.Equal(local.Replace("mixed.m3u8", "seg_000.ts"), segments[0]);
        Assert.Equal(Enumerable.Range(1, segments.Count - 1).Select(n => $"seg_{n:000}.ts"), segments.Skip(1));
        foreach (string segment in segments)
        {
            var bytes = await Stand.Client.GetByteArrayAsync(new Uri(new Uri(local), segment));
            Assert.Equal(File.ReadAllBytes(Stand.Media("hls/v0/" + segment.Split('/').Last())), bytes);
        }
        var guarded = StandIn.Requests.Skip(seen).ToList();
        Assert.Equal(1 + segments.Count, guarded.Count);
        Assert.All(guarded, r => Assert.Equal((server + "/page/1", "TestAgent", server),
            (r.Headers["Referer"], r.Headers["User-Agent"], r.Headers["Origin"])));
    }

    [Fact]
    public async Task The_relay_refreshes_an_expired_upstream_once_and_a_closed_session_stops_answering()
    {
        string server = await Stand.StartAsync();
        int refreshes = 0;
        using var relay = new StreamRelay();
        string local = relay.Open(await Get(server + "/token/new"), async _ => { refreshes++; return await Get(server + "/token/new"); });
        Assert.Contains("#EXTINF", await Get(local));
        Assert.Equal(0, refreshes);

        (await Stand.Client.PostAsync(server + "/token/expire", null)).EnsureSuccessStatusCode();
        string playlist = await Get(local);
        Assert.Equal(1, refreshes);
        Assert.Equal(File.ReadAllBytes(Stand.Media("hls/v0/seg_000.ts")),
            await Stand.Client.GetByteArrayAsync(local.Replace("index.m3u8", "seg_000.ts")));
        Assert.Equal(File.ReadAllText(Stand.Media("hls/v0/index.m3u8")), playlist);

        relay.Close();
        var lines = new List<string>();
        StreamRelay.Diagnostic = lines.Add;
        try
        {
            Assert.False((await Stand.Client.GetAsync(local + "?token=t")).IsSuccessStatusCode);
            // The line is written after the answer.
            for (int i = 0; i < 50 && lines.Count == 0; i++) await Task.Delay(20);
        }
        finally { StreamRelay.Diagnostic = null; }
        // Written in full, so that the App's log mask takes the address.
        Assert.Equal(new[] { local + "?token=t → 404 (no such session)" }, lines);
    }

    [Fact]
    public async Task The_resolver_finds_page_streams_moves_bar_headers_and_follows_redirects()
    {
        string server = await Stand.StartAsync();
        var page = await StreamResolver.ResolveAsync(server + "/page/1", "", "", true, default);
        Assert.Equal((server + "/guarded/hls/v0/mixed.m3u8", server + "/page/1", server), (page.Url, page.Referer, page.Origin));
        await Assert.ThrowsAsync<InvalidOperationException>(() => StreamResolver.ResolveAsync(server + "/page/empty", "", "", true, default));

        var bar = await StreamResolver.ResolveAsync("http://h.example/a.m3u8|User-Agent=Box%201&X-Token=abc", "UA", "", false, default,
            new Dictionary<string, string> { ["X-Extra"] = "1" });
        Assert.Equal(("http://h.example/a.m3u8", "Box 1", ""), (bar.Url, bar.UserAgent, bar.Origin));
        Assert.Equal(new Dictionary<string, string> { ["X-Extra"] = "1", ["X-Token"] = "abc" }, bar.Headers);
        Assert.True(StreamResolver.PlaysDirect(bar));
        var (plain, key) = StreamResolver.SplitKey(bar with { Url = bar.Url + "#0011" });
        Assert.Equal(("http://h.example/a.m3u8|User-Agent=Box%201&X-Extra=1&X-Token=abc", "#0011"), (plain, key));

        var redirected = await StreamResolver.ResolveAsync(server + "/redirect/hls/master.m3u8#key=1", "", "", false, default, null, true);
        Assert.Equal(server + "/media/hls/master.m3u8#key=1", redirected.Url);
    }

    [Fact]
    public void The_relay_is_chosen_for_pages_private_links_and_foreign_referers_only()
    {
        Assert.True(StreamResolver.NeedsRelay("http://a.example/x.m3u8", "", true));
        Assert.True(StreamResolver.NeedsRelay("http://a.example/x.m3u8|Referer=http://b.example/", "", false));
        Assert.True(StreamResolver.NeedsRelay("http://a.example/x.m3u8", "http://b.example/", false));
        Assert.False(StreamResolver.NeedsRelay("http://a.example/x.m3u8", "http://a.example/page", false));
        Assert.False(StreamResolver.NeedsRelay("http://a.example/x.m3u8", "", false));

        Assert.True(StreamResolver.CanRelay("https://a.example/x.mpd"));
        Assert.False(StreamResolver.CanRelay("http://127.0.0.1:5000/x.m3u8"));
        Assert.False(StreamResolver.CanRelay("rtmp://a.example/live"));
        Assert.False(StreamResolver.PlaysDirect(new StreamResolver.Upstream("rtmp://a.example/live", "", "", "", null)));
    }

    [Fact]
    public void A_direct_try_that_never_played_gets_one_relay_retry_and_a_relayed_host_stays_relayed()
    {
        var fallback = new RelayFallback();
        fallback.NewChannel();
        fallback.NewTry();
        fallback.Tried("a.example", false);
        Assert.False(fallback.Forced("a.example"));
        Assert.True(fallback.ShouldRetryViaRelay(false));
        Assert.Equal("a.example", fallback.Host);

        fallback.NewTry();
        Assert.True(fallback.Forced("a.example"));
        fallback.Tried("a.example", true);
        Assert.False(fallback.ShouldRetryViaRelay(false));
        fallback.Played();

        fallback.NewChannel();
        fallback.NewTry();
        Assert.True(fallback.Forced("a.example"));
        Assert.False(fallback.Forced("b.example"));

        // A try that played gets no relay retry, unless it is a home-feed channel.
        fallback.Tried("b.example", false);
        fallback.Played();
        Assert.False(fallback.ShouldRetryViaRelay(false));
        Assert.True(fallback.ShouldRetryViaRelay(true));
        fallback.NewChannel();
        fallback.NewTry();
        fallback.Tried(null, false);
        Assert.False(fallback.ShouldRetryViaRelay(true));
    }

    [Fact]
    public void Every_source_gets_a_try_and_retries_back_off_on_the_same_source()
    {
        foreach (int sources in new[] { 1, 2, 5 })
        {
            int max = SourceRetry.MaxRetries(sources, false);
            Assert.Equal(sources, Enumerable.Range(0, max + 1).Select(attempt => attempt % sources).Distinct().Count());
            Assert.True(SourceRetry.MaxRetries(sources, true) < max);
        }
        Assert.True(SourceRetry.DelayMs(1, 3, false) < SourceRetry.DelayMs(1, 3, true));
        Assert.True(SourceRetry.DelayMs(1, 1, false) < SourceRetry.DelayMs(3, 1, false));
        Assert.Equal(SourceRetry.Limit, SourceRetry.LoadingLimit(false, 0, 3, false));
        Assert.True(SourceRetry.LoadingLimit(true, 0, 1, false) > SourceRetry.Limit);
        Assert.True(SourceRetry.LoadingLimit(false, 1, 3, false) < SourceRetry.LoadingLimit(false, 1, 3, true));
    }
}
