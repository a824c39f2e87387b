using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Quaverex.Core.Models;
using Quaverex.Core.Settings;

namespace Quaverex.Core.Net;

/// <summary>The feeds that come as one channel list.</summary>
public enum FeedKind { Flash }

/// <summary>A lineup and where it came from: "net" or "cache".</summary>
public sealed record FeedResult(List<Channel> Channels, string Origin);

/// <summary>The flash feed and the list of shared Xtream servers.</summary>
public sealed class FeedService
{
    readonly AppPaths _paths;

    public FeedService(AppPaths paths) => _paths = paths;

    string CacheFile(FeedKind kind) => Path.Combine(_paths.Cache, kind.ToString().ToLowerInvariant() + ".json");
    string ServersFile => Path.Combine(_paths.Cache, "servers.json");

    public List<Channel> ReadCache(FeedKind kind) => FeedCache.Read(CacheFile(kind));

    public Task<FeedResult> FetchAsync(FeedKind kind, CancellationToken ct, bool force)
        => FeedCache.LoadAsync(CacheFile(kind), force, async () =>
            FeedCache.Parse(await Http.GetJsonAsync(ServerEndpoints.Current.Flash, ct).ConfigureAwait(false)));

    public List<XtreamServer> ReadServers() => ParseServers(JsonFile.Read<JArray>(ServersFile));

    public async Task<List<XtreamServer>> FetchServersAsync(CancellationToken ct, bool force)
    {
        if (!force && FeedCache.IsFresh(ServersFile)) return ReadServers();
        var list = (JArray)await Http.GetJsonAsync(ServerEndpoints.Current.Servers, ct).ConfigureAwait(false);
        JsonFile.Write(ServersFile, list);
        return ParseServers(list);
    }

    static List<XtreamServer> ParseServers(JArray? list)
        => (list ?? new JArray()).OfType<JObject>().Select(s => XtreamServer.Create(
            (string?)s["name"] ?? "", (string?)s["logo"] ?? "", (string?)s["host"] ?? "",
            (string?)s["user"] ?? "", (string?)s["pass"] ?? "", (string?)s["url"] ?? "")).ToList();
}

/// <summary>The 30-minute channel-list cache every feed shares.</summary>
internal static class FeedCache
{
    static readonly TimeSpan Fresh = TimeSpan.FromMinutes(30);

    internal static bool IsFresh(string file, TimeSpan? age = null)
        => File.Exists(file) && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < (age ?? Fresh);

    internal static List<Channel> Read(string file) => JsonFile.Read<List<Channel>>(file) ?? new();

    internal static List<Channel> Parse(JToken list)
        => list.ToObject<List<Channel>>(JsonFile.Serializer) ?? new();

    /// <summary>The cache unless stale or forced; a failed fetch throws and leaves it as it was.</summary>
    internal static async Task<FeedResult> LoadAsync(string file, bool force, Func<Task<List<Channel>>> fetch)
    {
        if (!force && IsFresh(file))
            return new FeedResult(Read(file), "cache");
        var channels = await fetch().ConfigureAwait(false);
        JsonFile.Write(file, channels);
        return new FeedResult(channels, "net");
    }
}
