using Quaverex.Core.Net;
using Quaverex.Stubs;

namespace Quaverex.Tests;

/// <summary>The IPTV tab and the add-source dialog: Xtream accounts, M3U playlists, the user's sources.</summary>
public sealed class IptvTests
{
    [Fact]
    public async Task An_account_check_reports_every_state_the_dialog_shows()
    {
        string server = await Stand.StartAsync();
        var xtream = new XtreamApi(Stand.NewPaths());
        Task<XtreamAccount> Check(string host, string user, string pass) => xtream.CheckAccountAsync(host, user, pass, default);

        Assert.Equal(AccountState.Ok, (await Check(server, "active", "secret")).State);
        Assert.Equal(AccountState.Denied, (await Check(server, "active", "wrong")).State);
        Assert.Equal(new XtreamAccount(AccountState.Expired, new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc)),
            await Check(server, "old", "old-pass"));
        Assert.Equal(AccountState.Suspended, (await Check(server, "banned", "banned-pass")).State);
        Assert.Equal(AccountState.NotXtream, (await Check(server + "/flash", "active", "secret")).State);
        Assert.Equal(AccountState.Unreachable, (await Check(Stand.ClosedAddress(), "active", "secret")).State);
    }

    [Fact]
    public async Task An_account_and_a_playlist_load_their_lineup_then_read_the_fresh_cache()
    {
        string server = await Stand.StartAsync();
        var xtream = new XtreamApi(Stand.NewPaths());
        var account = UserSource.Xtream("", server, "active", "secret").ToServer();
        var playlist = UserSource.Playlist("Mine", server + "/get.php?username=active&password=secret").ToServer();

        foreach (var source in new[] { account, playlist })
        {
            var list = await xtream.FetchAsync(source, default, false);
            Assert.Equal(new[] { "Panel News", "Panel Sports", "Panel Sports 2" }, list.Channels.Select(c => c.Name));
            Assert.All(list.Channels, c => Assert.Equal(source.Key, XtreamApi.ServerKeyOf(c.Id)));
            Assert.Equal(server + "/media/logo.png", list.Channels[0].Logo);
            Assert.Equal(server + "/live/active/secret/101.m3u8", list.Channels[0].Url);
            Assert.True(xtream.IsFresh(source));

            int seen = StandIn.Requests.Count;
            Assert.Equal(list.Channels, (await xtream.FetchAsync(source, default, false)).Channels);
            Assert.Equal(seen, StandIn.Requests.Count);
            await xtream.FetchAsync(source, default, true);
            Assert.True(StandIn.Requests.Count > seen);
            xtream.Forget(source);
            Assert.Null(xtream.ReadCache(source));
        }
        // The panel's own category order, with its empty group; a playlist's order of first use.
        Assert.Equal(new[] { "Sports", "News", "Empty" }, (await xtream.FetchAsync(account, default, false)).Groups);
        Assert.Equal(new[] { "News", "Sports" }, (await xtream.FetchAsync(playlist, default, false)).Groups);
    }

    [Fact]
    public async Task Lineup_failures_carry_what_the_dialog_matches()
    {
        string server = await Stand.StartAsync();
        var xtream = new XtreamApi(Stand.NewPaths());
        XtreamServer Playlist(string url) => UserSource.Playlist("", url).ToServer();

        var missing = await Assert.ThrowsAsync<PanelHttpException>(() => xtream.FetchAsync(Playlist(server + "/nothing.m3u"), default, true));
        Assert.Equal(404, missing.StatusCode);
        var closed = await Assert.ThrowsAsync<InvalidOperationException>(() => xtream.FetchAsync(Playlist(Stand.ClosedAddress() + "/a.m3u"), default, true));
        Assert.Equal("server unreachable", closed.Message);
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            xtream.FetchAsync(Playlist(server + "/get.php?username=old&password=old-pass"), default, true));
        Assert.Equal("no channels returned", empty.Message);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            xtream.FetchAsync(UserSource.Xtream("", server, "active", "wrong").ToServer(), default, true));
        Assert.Equal("no channels returned", refused.Message);
    }

    [Fact]
    public void Hosts_and_links_are_taken_in_the_forms_the_dialog_accepts()
    {
        Assert.Equal("http://panel.example:8080", XtreamApi.NormalizeHost("  panel.example:8080/player_api.php "));
        Assert.Equal("https://panel.example", XtreamApi.NormalizeHost("https://panel.example/"));
        Assert.Null(XtreamApi.NormalizeHost("ftp://panel.example"));
        Assert.Null(XtreamApi.NormalizeHost("http://"));
        Assert.Null(XtreamApi.NormalizeHost("   "));

        Assert.Equal("http://list.example/a.m3u?x=1", UserSource.NormalizeUrl(" http://list.example/a.m3u?x=1 "));
        Assert.Null(UserSource.NormalizeUrl("list.example/a.m3u"));
        Assert.Null(UserSource.NormalizeUrl("file:///tmp/a.m3u"));
        Assert.Null(UserSource.NormalizeUrl(""));

        Assert.Equal("xt-my-1", XtreamApi.ServerKeyOf("xt-my-1:42"));
        Assert.Null(XtreamApi.ServerKeyOf("flash-1"));
    }

    [Fact]
    public void Own_sources_are_added_replaced_removed_and_kept()
    {
        var paths = Stand.NewPaths();
        var sources = new UserSources(paths);
        var account = UserSource.Xtream(" ", "http://panel.example", "me", "one");
        Assert.Equal("panel.example", account.Name);
        Assert.StartsWith("xt-my-", account.Key);
        Assert.True(sources.Add(account));
        Assert.True(sources.Add(UserSource.Playlist("List", "http://list.example/a.m3u")));
        Assert.True(sources.Add(UserSource.Xtream("Renamed", "http://panel.example", "me", "two")));

        var reloaded = new UserSources(paths);
        Assert.Equal(new[] { "List", "Renamed" }, reloaded.Items.Select(s => s.Name));
        Assert.Equal("two", reloaded.Servers().Single(s => s.Key == account.Key).Pass);
        Assert.True(reloaded.Remove(account.Key));
        Assert.Equal(new[] { "List" }, new UserSources(paths).Items.Select(s => s.Name));
    }
}
