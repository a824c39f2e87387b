using System.Diagnostics;
using Quaverex.Core.Licensing;
using Quaverex.Core.Net;
using Quaverex.Core.Settings;
using Quaverex.Stubs;

// Core keeps the links document in a static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quaverex.Tests;

/// <summary>The stand-in server, started once in-process, and fresh program folders.</summary>
static class Stand
{
    static readonly SemaphoreSlim Gate = new(1, 1);
    static string? _base;

    public static readonly HttpClient Client = new();

    public static string Media(string path) => Path.Combine(StandIn.Folder, "media", path);

    /// <summary>Starts the stand-in (making its media when missing) and loads its links.</summary>
    public static async Task<string> StartAsync()
    {
        await Gate.WaitAsync();
        try
        {
            if (_base == null)
            {
                if (!File.Exists(Media("hls/master.m3u8")))
                    Process.Start("bash", Path.Combine(StandIn.Folder, "make-media.sh"))!.WaitForExit();
                (_, _base) = await StandIn.StartAsync();
            }
            Environment.SetEnvironmentVariable("ALVEREX_SERVER", _base);
            var paths = NewPaths();
            await new ServerEndpoints(paths, new StreamApi(paths, new LicenseService(paths))).RefreshAsync(CancellationToken.None);
            return _base;
        }
        finally { Gate.Release(); }
    }

    public static AppPaths NewPaths()
        => new(Path.Combine(Path.GetTempPath(), "alverex-tests", Guid.NewGuid().ToString("N")));

    /// <summary>A loopback port nothing listens on.</summary>
    public static string ClosedAddress()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "http://127.0.0.1:" + port;
    }

    public static List<string> RequestsSince(int count)
        => StandIn.Requests.Skip(count).Select(r => r.Path).ToList();
}
