using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quaverex.Core.Models;
using Quaverex.Core.Settings;

namespace Quaverex.Core.Net;

/// <summary>An Xtream account or an M3U playlist (<see cref="Url"/> set).</summary>
public sealed record XtreamServer
{
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public string Logo { get; init; } = "";
    public string Host { get; init; } = "";
    public string User { get; init; } = "";
    public string Pass { get; init; } = "";
    public string Url { get; init; } = "";
    /// <summary>
    /// A playlist is marked only by a non-empty Url; LoadAsync then ignores Host, User and Pass.
    /// </summary>
    public bool IsPlaylist => Url.Length > 0;

    /// <summary>A shared server, keyed by its host and user, or by its url.</summary>
    internal static XtreamServer Create(string name, string logo, string host, string user, string pass, string url)
        => new()
        {
            Key = "xt-" + JsonFile.Hash(url.Length > 0 ? url : host + "|" + user),
            Name = name, Logo = logo, Host = host, User = user, Pass = pass, Url = url,
        };
}

/// <summary>A server's lineup, with its groups in the panel's order.</summary>
public sealed class XtreamList
{
    public List<Channel> Channels { get; set; } = new();
    public List<string> Groups { get; set; } = new();
}

/// <summary>What a check of an Xtream account found.</summary>
public enum AccountState { Ok, Unreachable, NotXtream, Denied, Expired, Suspended }

/// <summary>An account check's answer, with the expiry the panel gave.</summary>
public sealed record XtreamAccount(AccountState State, DateTime? Expires);

/// <summary>A panel or playlist answered with an error status.</summary>
public sealed class PanelHttpException : Exception
{
    public PanelHttpException(int statusCode) : base("server answered " + statusCode) => StatusCode = statusCode;

    public int StatusCode { get; }
}

/// <summary>Xtream Codes panels and M3U playlists: lineups, their cache, account checks.</summary>
public sealed class XtreamApi
{
    /// <summary>
    /// A cache younger than this is served by FetchAsync without a download, unless forced.
    /// </summary>
    static readonly TimeSpan Fresh = TimeSpan.FromHours(12);
    readonly string _dir;

    public XtreamApi(AppPaths paths) => _dir = Path.Combine(paths.Cache, "xtream");

    /// <summary>scheme://host:port of what the user typed, <c>http://</c> when no scheme.</summary>
    public static string? NormalizeHost(string? text)
    {
        string value = (text ?? "").Trim();
        if (value.Length == 0) return null;
        // Adds a scheme when none was typed, so that a bare host and port is not read as a scheme.
        // GetLeftPart then drops any path, query and fragment.
        if (!value.Contains("://")) value = "http://" + value;
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" && uri.Host.Length > 0
            ? uri.GetLeftPart(UriPartial.Authority)
            : null;
    }

    /// <summary>Lineup channel ids are <c>{serverKey}:{n}</c>; null for any other id.</summary>
    public static string? ServerKeyOf(string channelId)
    {
        int colon = channelId.IndexOf(':');
        // Accepts "xt-my-" keys as well. The first colon ends the key, e.g. "xt-ab12:7" gives
        // "xt-ab12".
        return channelId.StartsWith("xt-", StringComparison.Ordinal) && colon > 0 ? channelId.Substring(0, colon) : null;
    }

    string CacheFile(XtreamServer server) => Path.Combine(_dir, server.Key + ".json");

    public XtreamList? ReadCache(XtreamServer server) => JsonFile.Read<XtreamList>(CacheFile(server));

    public bool IsFresh(XtreamServer server) => FeedCache.IsFresh(CacheFile(server), Fresh);

    public void Forget(XtreamServer server)
    {
        // File.Delete does not throw for a missing file. A file that is in use is left for a later
        // call.
        try { File.Delete(CacheFile(server)); } catch (IOException) { }
    }

    public async Task<XtreamList> FetchAsync(XtreamServer server, CancellationToken ct, bool force)
    {
        // A stale cache is never returned here; when the download fails, LoadAsync's exception
        // reaches the caller.
        if (!force && IsFresh(server) && ReadCache(server) is { } cached) return cached;
        var list = await LoadAsync(server, server.Key, ct).ConfigureAwait(false);
        // The write's result is ignored, so the caller gets the list even when caching fails.
        JsonFile.Write(CacheFile(server), list);
        return list;
    }

    /// <summary>
    /// Downloads and parses a lineup, ids <c>{idPrefix}:{n}</c>. Errors carry the exact messages
    /// the add-source dialog matches.
    /// </summary>
    internal static async Task<XtreamList> LoadAsync(XtreamServer server, string idPrefix, CancellationToken ct)
    {
        XtreamList list;
        try
        {
            list = server.IsPlaylist
                ? ParseM3u(await Http.GetStringAsync(server.Url, ct).ConfigureAwait(false), idPrefix)
                : await LoadAccountAsync(server, idPrefix, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException) { throw new InvalidOperationException("server unreachable"); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancellation that did not come from ct, such as an HttpClient timeout, is reported
            // as no answer. The caller's own cancellation propagates unchanged.
            throw new InvalidOperationException("server did not answer in time");
        }
        catch (JsonException) { list = new XtreamList(); }
        // Unparseable JSON yields an empty list, so it surfaces as this message.
        if (list.Channels.Count == 0) throw new InvalidOperationException("no channels returned");
        return list;
    }

    /// <summary>
    /// The credentials are escaped so that '&amp;', '=' or spaces in them cannot break the query.
    /// </summary>
    static string Api(string host, string user, string pass)
        => host.TrimEnd('/') + "/player_api.php?username=" + Uri.EscapeDataString(user)
            + "&password=" + Uri.EscapeDataString(pass);

    static async Task<XtreamList> LoadAccountAsync(XtreamServer server, string idPrefix, CancellationToken ct)
    {
        string api = Api(server.Host, server.User, server.Pass);
        // A refused account answers with its user info instead of a list: no channels.
        var categories = await Http.GetJsonAsync(api + "&action=get_live_categories", ct).ConfigureAwait(false) as JArray ?? new JArray();
        var streams = await Http.GetJsonAsync(api + "&action=get_live_streams", ct).ConfigureAwait(false) as JArray ?? new JArray();
        var names = categories.ToDictionary(c => (string?)c["category_id"] ?? "", c => (string?)c["category_name"] ?? "");
        // Groups follow the panel's category order, with duplicate names collapsed.
        var list = new XtreamList { Groups = names.Values.Distinct().ToList() };
        // Stream URLs carry the escaped credentials in the path; the id keeps the panel's
        // stream_id.
        string live = server.Host.TrimEnd('/') + "/live/" + Uri.EscapeDataString(server.User) + "/"
            + Uri.EscapeDataString(server.Pass) + "/";
        foreach (var stream in streams)
        {
            string id = (string?)stream["stream_id"] ?? "";
            list.Channels.Add(new Channel
            {
                Id = idPrefix + ":" + id,
                Name = (string?)stream["name"] ?? "",
                Group = names.TryGetValue((string?)stream["category_id"] ?? "", out var group) ? group : "",
                Logo = (string?)stream["stream_icon"] ?? "",
                Url = live + id + ".m3u8",
                Source = "xtream",
            });
        }
        return list;
    }

    /// <summary>
    /// Matches key="value" pairs; a value cannot contain a double quote.
    /// </summary>
    static readonly Regex Attribute = new(@"([\w-]+)=""([^""]*)""", RegexOptions.Compiled);

    static XtreamList ParseM3u(string text, string idPrefix)
    {
        var list = new XtreamList();
        Channel? pending = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
            {
                // Attribute names are compared in lowercase. When an attribute repeats, the first
                // value wins.
                var attributes = Attribute.Matches(line).Cast<Match>()
                    .GroupBy(m => m.Groups[1].Value.ToLowerInvariant())
                    .ToDictionary(g => g.Key, g => g.First().Groups[2].Value);
                // The name follows the last comma outside the attributes' quotes.
                int comma = line.LastIndexOf(',');
                // A comma inside a quoted value, as in group-title="A, B",News, comes before the
                // last quote and is skipped, giving "News".
                int quotes = line.LastIndexOf('"');
                string name = comma > quotes ? line.Substring(comma + 1).Trim() : "";
                pending = new Channel
                {
                    Name = name,
                    Group = attributes.TryGetValue("group-title", out var g) ? g : "",
                    Logo = attributes.TryGetValue("tvg-logo", out var l) ? l : "",
                    Source = "xtream",
                };
            }
            else if (pending != null && line.StartsWith("#EXTVLCOPT:", StringComparison.OrdinalIgnoreCase))
            {
                // Options only apply between an #EXTINF and its URL line. Each applies to a copy
                // made with "with".
                string option = line.Substring("#EXTVLCOPT:".Length);
                if (option.StartsWith("http-user-agent=", StringComparison.OrdinalIgnoreCase))
                    pending = pending with { UserAgent = option.Substring("http-user-agent=".Length) };
                else if (option.StartsWith("http-referrer=", StringComparison.OrdinalIgnoreCase))
                    pending = pending with { Referer = option.Substring("http-referrer=".Length) };
            }
            else if (pending != null && line.Length > 0 && !line.StartsWith("#", StringComparison.Ordinal))
            {
                // n is the zero-based position among kept entries, so inserting an entry earlier
                // in the playlist shifts every later id.
                list.Channels.Add(pending with { Id = idPrefix + ":" + list.Channels.Count, Url = line });
                // Groups appear in first-seen order; "" is included when an entry has no
                // group-title.
                if (!list.Groups.Contains(pending.Group)) list.Groups.Add(pending.Group);
                // Clearing it means a URL line with no #EXTINF before it is skipped.
                pending = null;
            }
        }
        return list;
    }

    public async Task<XtreamAccount> CheckAccountAsync(string host, string user, string pass, CancellationToken ct)
    {
        JToken reply;
        try
        {
            reply = await Http.GetJsonAsync(Api(host, user, pass), ct).ConfigureAwait(false);
        }
        catch (HttpRequestException) { return new XtreamAccount(AccountState.Unreachable, null); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A timeout counts as unreachable, like a network failure.
            return new XtreamAccount(AccountState.Unreachable, null);
        }
        catch (Exception ex) when (ex is JsonException or PanelHttpException)
        {
            // A non-JSON body or an error status means the host answered but is not an Xtream
            // panel.
            return new XtreamAccount(AccountState.NotXtream, null);
        }
        if ((reply as JObject)?["user_info"] is not JObject info)
            return new XtreamAccount(AccountState.NotXtream, null);
        // Only an explicit 0 denies; a missing "auth" falls through to the status check.
        if ((int?)info["auth"] == 0) return new XtreamAccount(AccountState.Denied, null);
        // Unix seconds sent as a string, e.g. "86400" is one day after the epoch, UTC. A missing
        // or non-numeric value gives no expiry.
        DateTime? expires = long.TryParse((string?)info["exp_date"], out long seconds)
            ? DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime
            : null;
        // Any other status, including a missing one, counts as suspended.
        return (string?)info["status"] switch
        {
            "Active" => new XtreamAccount(AccountState.Ok, expires),
            "Expired" => new XtreamAccount(AccountState.Expired, expires),
            _ => new XtreamAccount(AccountState.Suspended, expires),
        };
    }
}
