using Quaverex.Core.Models;
using Quaverex.Core.Settings;

namespace Quaverex.Tests;

/// <summary>Settings and the channel model.</summary>
public sealed class FoundationTests
{
    [Fact]
    public void Settings_survive_a_restart_and_a_broken_file_gives_the_defaults()
    {
        var paths = Stand.NewPaths();
        var settings = AppSettings.Load(paths);
        Assert.Equal(80, settings.Volume);
        Assert.True(double.IsNaN(settings.WindowLeft));
        settings.Volume = 35;
        settings.WindowLeft = 12;
        settings.Favorites.Add("flash-1");
        Assert.True(settings.RememberSource("flash-2", 2));
        Assert.False(settings.RememberSource("flash-2", 2));
        settings.Save();

        var again = AppSettings.Load(paths);
        Assert.Equal(35, again.Volume);
        Assert.Equal(12, again.WindowLeft);
        Assert.Equal(new[] { "flash-1" }, again.Favorites);
        Assert.Equal(2, again.StartSource("flash-2"));
        Assert.True(again.RememberSource("flash-2", 0));
        Assert.Equal(0, again.StartSource("flash-2"));

        File.WriteAllText(Path.Combine(paths.Root, "settings.json"), "{ not json");
        var broken = AppSettings.Load(paths);
        Assert.Equal(80, broken.Volume);
        Assert.Empty(broken.Favorites);
    }

    [Fact]
    public void A_channel_walks_its_sources_and_keeps_or_clears_what_it_is_given()
    {
        var channel = new Channel
        {
            Id = "c", Url = "http://a/1.m3u8", Alternates = new[] { "http://b/2.m3u8", "http://c/3.mpd" },
            UserAgent = "UA", Referer = "http://r/", NeedsResolve = true,
        };
        Assert.Equal("http://a/1.m3u8", channel.ForAttempt(0).Url);
        Assert.Equal("http://c/3.mpd", channel.ForAttempt(2).Url);
        Assert.True(channel.ForAttempt(2).IsDash);
        Assert.Equal("http://b/2.m3u8", channel.ForAttempt(4).Url);

        var found = channel.Found("http://d/4.m3u8", null, "http://s/");
        Assert.Equal(("http://d/4.m3u8", "UA", "http://s/", false), (found.Url, found.UserAgent, found.Referer, found.NeedsResolve));
        var resolved = channel.Resolved("http://127.0.0.1/x", null, null, null);
        Assert.Equal(("", ""), (resolved.UserAgent, resolved.Referer));

        // A refetched channel with equal lists is the same channel.
        Assert.Equal(channel, channel with { Alternates = channel.Alternates.ToList() });
        Assert.NotEqual(channel, channel with { Alternates = new[] { "http://b/2.m3u8" } });
    }
}
