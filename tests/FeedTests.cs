using Quaverex.Core.Net;
using Quaverex.Stubs;

namespace Quaverex.Tests;

/// <summary>The channel tabs: flash, shared servers, the home account, Yacine, logos.</summary>
public sealed class FeedTests
{
    [Fact]
    public async Task The_flash_feed_is_cached_for_half_an_hour_and_a_failure_keeps_the_cache()
    {
        string server = await Stand.StartAsync();
        var paths = Stand.NewPaths();
        var feeds = new FeedService(paths);

        var first = await feeds.FetchAsync(FeedKind.Flash, default, false);
        Assert.Equal(("net", 3), (first.Origin, first.Channels.Count));
        Assert.Equal(new[] { server + "/media/hls/v0/index.m3u8" }, first.Channels[1].Alternates);
        Assert.True(first.Channels[2].IsDrm);
        Assert.Equal("cache", (await feeds.FetchAsync(FeedKind.Flash, default, false)).Origin);
        Assert.Equal("net", (await feeds.FetchAsync(FeedKind.Flash, default, true)).Origin);

        new ServerEndpoints(paths, new StreamApi(paths, new Quaverex.Core.Licensing.LicenseService(paths))).Forget();
        await Assert.ThrowsAnyAsync<Exception>(() => feeds.FetchAsync(FeedKind.Flash, default, true));
        Assert.Equal(first.Channels, feeds.ReadCache(FeedKind.Flash));
    }

    [Fact]
    public async Task Shared_servers_load_and_are_cached()
    {
        string server = await Stand.StartAsync();
        var feeds = new FeedService(Stand.NewPaths());
        Assert.Empty(feeds.ReadServers());
        var servers = await feeds.FetchServersAsync(default, false);
        Assert.Equal(new[] { false, true }, servers.Select(s => s.IsPlaylist));
        Assert.Equal(server, servers[0].Host);
        Assert.All(servers, s => Assert.StartsWith("xt-", s.Key));
        Assert.Equal(servers, feeds.ReadServers());
    }

    [Fact]
    public async Task The_home_tab_gets_an_account_and_a_renew_moves_to_the_next()
    {
        await Stand.StartAsync();
        var paths = Stand.NewPaths();
        var home = new AlveRexEngine(paths);
        Assert.Equal("", home.CurrentUsername);

        var first = await home.FetchChannelsAsync(default, false);
        string user = home.CurrentUsername;
        Assert.NotEqual("", user);
        Assert.Equal(3, first.Channels.Count);
        Assert.All(first.Channels, c => Assert.Equal("quaverex", c.Source));
        Assert.Contains("/" + user + "/", first.Channels[0].Url);
        Assert.Equal(user, new AlveRexEngine(paths).CurrentUsername);

        var renewed = await home.RenewAccountAsync(default);
        Assert.NotEqual(user, home.CurrentUsername);
        Assert.Equal("net", renewed.Origin);
        Assert.Contains("/" + home.CurrentUsername + "/", renewed.Channels[0].Url);
        Assert.Equal(renewed.Channels, home.ReadCache());
    }

    [Fact]
    public async Task Yacine_streams_rotate_and_a_renumbered_channel_keeps_its_id()
    {
        string server = await Stand.StartAsync();
        var yacine = new YacineApi(Stand.NewPaths());
        var lineup = (await yacine.FetchAsync(default, true)).Channels;
        Assert.All(lineup, c => Assert.True(c.NeedsResolve && c.Source == "yacine"));
        var one = lineup.Single(c => c.Id == "yacine:Yacine One");
        Assert.Equal(server + "/yacine/channel/1", one.Url);

        var second = (await yacine.ResolveAsync(one, 3, default))!;
        Assert.Equal((2, 1, false), (second.Count, second.Index, second.Renumbered));
        Assert.Equal(new[] { "Server A", "Server B" }, second.Names);
        Assert.Equal(server + "/media/hls/v1/index.m3u8", second.Channel.Url);
        Assert.Equal("B", second.Channel.Headers!["X-Server"]);
        Assert.Equal("YacinePlayer", (await yacine.ResolveAsync(one, 2, default))!.Channel.UserAgent);
        Assert.Null(await yacine.ResolveAsync(lineup.Single(c => c.Name == "Yacine Off Air"), 0, default));

        (await Stand.Client.PostAsync(server + "/yacine/renumber", null)).EnsureSuccessStatusCode();
        var moved = (await yacine.ResolveAsync(one, 0, default))!;
        Assert.True(moved.Renumbered);
        Assert.Equal(one.Id, moved.Channel.Id);
        Assert.Equal(server + "/media/hls/v0/index.m3u8", moved.Channel.Url);
        Assert.Contains(yacine.ReadCache(), c => c.Id == one.Id && c.Url == server + "/yacine/channel/101");
    }

    [Fact]
    public async Task A_logo_is_downloaded_once_and_a_missing_one_gives_null()
    {
        string server = await Stand.StartAsync();
        var logos = new LogoCache(Stand.NewPaths());
        string? file = await logos.GetAsync(server + "/media/logo.png", default);
        Assert.Equal(File.ReadAllBytes(Stand.Media("logo.png")), File.ReadAllBytes(file!));
        int seen = StandIn.Requests.Count;
        Assert.Equal(file, await logos.GetAsync(server + "/media/logo.png", default));
        Assert.Equal(seen, StandIn.Requests.Count);
        Assert.Null(await logos.GetAsync(server + "/media/missing.png", default));

        // Another row writing the same logo at that moment (here into <file>.tmp) costs this one nothing.
        File.Delete(file!);
        using (new FileStream(file + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
            Assert.Equal(file, await logos.GetAsync(server + "/media/logo.png", default));
    }
}
