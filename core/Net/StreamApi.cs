using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Quaverex.Core.Licensing;
using Quaverex.Core.Models;
using Quaverex.Core.Settings;

namespace Quaverex.Core.Net;

/// <summary>An address a resolver found, which of how many sources it is, and their names.</summary>
public sealed record ResolvedStream(Channel Channel, int Count, int Index, IReadOnlyList<string>? Names = null,
    bool IsPage = false, bool Renumbered = false);

/// <summary>
/// The licensed client: every request carries the licence token. Serves the links document and
/// the Quaverex 4 lineup.
/// </summary>
public sealed class StreamApi
{
    readonly string _file;
    readonly LicenseService _license;

    public StreamApi(AppPaths paths, LicenseService license)
    {
        _file = Path.Combine(paths.Cache, "streams.json");
        _license = license;
    }

    internal Task<JToken> GetJsonAsync(string url, CancellationToken ct)
        => Http.GetJsonAsync(url, ct, r => r.Headers.Add("X-Token", _license.Token ?? ""));

    public List<Channel> ReadCache() => FeedCache.Read(_file);

    public Task<FeedResult> FetchAsync(CancellationToken ct, bool force)
        => FeedCache.LoadAsync(_file, force, async () =>
            FeedCache.Parse(await GetJsonAsync(ServerEndpoints.Current.Streams + "/channels", ct).ConfigureAwait(false))
                .Select(c => c with { Source = "b4" }).ToList());

    /// <summary>Source <c>attempt % count</c> of the channel; a page source is marked.</summary>
    public async Task<ResolvedStream> ResolveAsync(Channel channel, int attempt, CancellationToken ct)
    {
        var reply = await GetJsonAsync(ServerEndpoints.Current.Streams + "/channel/" + Uri.EscapeDataString(channel.Id), ct)
            .ConfigureAwait(false);
        var sources = (reply["sources"] as JArray)?.OfType<JObject>().ToList() ?? new();
        if (sources.Count == 0) throw new InvalidOperationException("no sources for " + channel.Id);
        int index = attempt % sources.Count;
        var source = sources[index];
        return new ResolvedStream(Found(channel, source), sources.Count, index, null, (bool?)source["page"] ?? false);
    }

    /// <summary>A resolver answer's stream, as the channel to play.</summary>
    internal static Channel Found(Channel channel, JObject stream)
        => channel.Found((string?)stream["url"] ?? "", (string?)stream["userAgent"], (string?)stream["referer"],
            stream["headers"]?.ToObject<Dictionary<string, string>>());
}
