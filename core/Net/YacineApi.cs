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

/// <summary>
/// Quaverex 2: a lineup without addresses; each channel's streams are asked for when it plays.
/// </summary>
public sealed class YacineApi
{
    readonly string _file;

    public YacineApi(AppPaths paths) => _file = Path.Combine(paths.Cache, "yacine.json");

    public List<Channel> ReadCache() => FeedCache.Read(_file);

    public Task<FeedResult> FetchAsync(CancellationToken ct, bool force)
        => FeedCache.LoadAsync(_file, force, async () =>
            FeedCache.Parse(await Http.GetJsonAsync(ServerEndpoints.Current.Yacine + "/channels", ct).ConfigureAwait(false))
                // The Id comes from the name, not from the server's id, which moves when it renumbers.
                .Select(c => c with
                {
                    Id = "yacine:" + c.Name, NeedsResolve = true, Source = "yacine",
                    Url = ServerEndpoints.Current.Yacine + "/channel/" + Uri.EscapeDataString(c.Id),
                }).ToList());

    /// <summary>
    /// Stream <c>attempt % count</c>, or null when the channel has none. A 404 means the server
    /// renumbered its channels: the list is refetched and the channel with the same Id asked at
    /// its new address.
    /// </summary>
    public async Task<ResolvedStream?> ResolveAsync(Channel channel, int attempt, CancellationToken ct)
    {
        bool renumbered = false;
        JToken reply;
        try
        {
            reply = await AskAsync(channel, ct).ConfigureAwait(false);
        }
        catch (PanelHttpException ex) when (ex.StatusCode == 404)
        {
            var fresh = await FetchAsync(ct, true).ConfigureAwait(false);
            var moved = fresh.Channels.FirstOrDefault(c => c.Id == channel.Id);
            if (moved == null) return null;
            channel = moved;
            renumbered = true;
            reply = await AskAsync(channel, ct).ConfigureAwait(false);
        }
        var streams = (reply["streams"] as JArray)?.OfType<JObject>().ToList() ?? new();
        if (streams.Count == 0) return null;
        int index = attempt % streams.Count;
        return new ResolvedStream(StreamApi.Found(channel, streams[index]), streams.Count, index,
            streams.Select(s => (string?)s["name"] ?? "").ToList(), false, renumbered);
    }

    static Task<JToken> AskAsync(Channel channel, CancellationToken ct)
        => Http.GetJsonAsync(channel.Url, ct);
}
