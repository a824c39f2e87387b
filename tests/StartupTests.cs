using System.Diagnostics;
using Quaverex.Core.Licensing;
using Quaverex.Core.Net;
using Quaverex.Core.Settings;
using Quaverex.Stubs;

namespace Quaverex.Tests;

/// <summary>The start-up chain: licence gate, links, the licensed stream API, keys, DNS, network guard.</summary>
public sealed class StartupTests
{
    static async Task<LicenseResult> WithServer(string server, Func<Task<LicenseResult>> ask)
    {
        string? before = Environment.GetEnvironmentVariable("ALVEREX_SERVER");
        Environment.SetEnvironmentVariable("ALVEREX_SERVER", server);
        try { return await ask(); }
        finally { Environment.SetEnvironmentVariable("ALVEREX_SERVER", before); }
    }

    [Fact]
    public async Task The_licence_gate_lets_nothing_past_the_stand_in()
    {
        await Stand.StartAsync();
        var paths = Stand.NewPaths();
        var license = new LicenseService(paths);
        string stored = Path.Combine(paths.Root, "license.json");

        Assert.Equal(LicenseStatus.Missing, (await license.CheckStoredAsync(default)).Status);
        var activation = await license.ActivateAsync("ANY-CODE-123", default);
        Assert.Equal(new LicenseResult(LicenseStatus.Invalid, null), activation);
        Assert.False(File.Exists(stored));

        // A licence kept from before that the server now refuses is dropped.
        File.WriteAllText(stored, "{\"code\":\"OLD\",\"token\":\"t\"}");
        Assert.Equal(LicenseStatus.Invalid, (await new LicenseService(paths).CheckStoredAsync(default)).Status);
        Assert.False(File.Exists(stored));

        Assert.Equal(LicenseStatus.NoConnection, (await WithServer(Stand.ClosedAddress(), () => license.ActivateAsync("X", default))).Status);
        Assert.Equal(LicenseStatus.NotConfigured, (await WithServer("not a url", () => license.ActivateAsync("X", default))).Status);
    }

    [Fact]
    public async Task Links_are_fetched_when_none_are_saved_and_forgotten_on_a_failed_gate()
    {
        string server = await Stand.StartAsync();
        var paths = Stand.NewPaths();
        var endpoints = new ServerEndpoints(paths, new StreamApi(paths, new LicenseService(paths)));
        string saved = Path.Combine(paths.Cache, "links.json");

        endpoints.Forget();
        Assert.Equal("", ServerEndpoints.Current.Flash);
        int seen = StandIn.Requests.Count;
        await endpoints.StartAsync(default);
        Assert.Contains("/links", Stand.RequestsSince(seen));
        Assert.True(File.Exists(saved));
        Assert.Equal(server + "/flash", ServerEndpoints.Current.Flash);
        Assert.False(await endpoints.RefreshAsync(default));

        endpoints.Forget();
        Assert.False(File.Exists(saved));
        Assert.Equal("", ServerEndpoints.Current.Streams);
    }

    [Fact]
    public async Task The_quaverex4_lineup_caches_and_resolves_each_source_in_turn()
    {
        string server = await Stand.StartAsync();
        var paths = Stand.NewPaths();
        var api = new StreamApi(paths, new LicenseService(paths));

        var first = await api.FetchAsync(default, false);
        Assert.Equal("net", first.Origin);
        var channel = Assert.Single(first.Channels);
        Assert.Equal("b4", channel.Source);
        Assert.Equal("cache", (await api.FetchAsync(default, false)).Origin);
        Assert.Equal(first.Channels, api.ReadCache());

        var page = await api.ResolveAsync(channel, 0, default);
        Assert.Equal((2, 0, true, server + "/page/1"), (page.Count, page.Index, page.IsPage, page.Channel.Url));
        var direct = await api.ResolveAsync(channel, 3, default);
        Assert.Equal((1, false, "https://site.example/"), (direct.Index, direct.IsPage, direct.Channel.Referer));
        Assert.Equal("two", direct.Channel.Headers!["X-Source"]);
    }

    [Fact]
    public async Task Keys_come_from_the_server_then_the_file_and_an_unknown_id_is_reported()
    {
        await Stand.StartAsync();
        var missing = new List<string>();
        OstoraKeys.FilePath = Path.Combine(Stand.NewPaths().Root, "ostora-keys.json");
        OstoraKeys.OnMissing = missing.Add;
        File.WriteAllText(OstoraKeys.FilePath, "{\"fedcba9876543210fedcba9876543210\":\"ffeeddccbbaa99887766554433221100\"}");

        Assert.Equal("00112233445566778899aabbccddeeff", OstoraKeys.Get("01234567-89ab-cdef-0123-456789abcdef"));
        Assert.Equal("ffeeddccbbaa99887766554433221100", OstoraKeys.Get("fedcba9876543210fedcba9876543210"));
        Assert.Null(OstoraKeys.Get("11111111111111111111111111111111"));
        Assert.Equal(new[] { "11111111111111111111111111111111" }, missing);
        OstoraKeys.OnMissing = null;
    }

    [Fact]
    public async Task Dns_answers_are_asked_once_and_kept_for_the_next_start()
    {
        await Stand.StartAsync();
        var paths = Stand.NewPaths();
        string file = Path.Combine(paths.Cache, "d1.dat");
        var doh = new Doh();
        doh.UseFile(file);
        Assert.Equal("127.0.0.1", (await doh.ResolveAsync("localhost", default))?.ToString());

        // With no resolver in the links, only the saved answer can reply.
        new ServerEndpoints(paths, new StreamApi(paths, new LicenseService(paths))).Forget();
        var next = new Doh();
        next.UseFile(file);
        Assert.Equal("127.0.0.1", (await next.ResolveAsync("localhost", default))?.ToString());
        Assert.Null(await next.ResolveAsync("other.invalid", default));
    }

    [Fact]
    public async Task A_plain_http_host_the_system_cannot_resolve_is_asked_by_its_dns_over_https_address()
    {
        string server = await Stand.StartAsync();
        var paths = Stand.NewPaths();
        string file = Path.Combine(paths.Cache, "d1.dat");
        File.WriteAllText(file, "{\"stand-in.invalid\":{\"address\":\"127.0.0.1\",\"until\":\"2099-01-01T00:00:00Z\"}}");
        Doh.Shared.UseFile(file);
        int port = new Uri(server).Port;
        int seen = StandIn.Requests.Count;

        Assert.NotNull(await new LogoCache(paths).GetAsync($"http://stand-in.invalid:{port}/media/logo.png", default));
        Assert.Equal($"stand-in.invalid:{port}", StandIn.Requests.Skip(seen).Single().Headers["Host"]);
    }

    [Fact]
    public void The_network_guard_names_a_running_sniffer()
    {
        Assert.Null(NetGuard.DetectSniffer());
        string fake = Path.Combine(Stand.NewPaths().Root, "mitmdump");
        File.Copy("/bin/sleep", fake);
        using var sniffer = Process.Start(fake, "30");
        try { Assert.Equal("mitmdump", NetGuard.DetectSniffer()); }
        finally { sniffer.Kill(); sniffer.WaitForExit(); }
        Assert.Null(NetGuard.DetectSniffer());
    }
}
