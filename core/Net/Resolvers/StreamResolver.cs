using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Quaverex.Core.Net.Resolvers;

/// <summary>
/// Decides how a stream address is opened and turns it into what the player or the local relay
/// needs: page links become their stream address, <c>|</c> headers become a header set.
/// </summary>
public static class StreamResolver
{
    /// <summary>The address to ask and the headers to send with every request.</summary>
    public sealed record Upstream(string Url, string UserAgent, string Referer, string Origin,
        IReadOnlyDictionary<string, string>? Headers);

    static readonly Regex StreamInPage = new(
        @"https?://[^\s""'<>\\]+?\.(?:m3u8|mpd)(?:\?[^\s""'<>\\]*)?", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>An absolute http(s) address that is not on loopback.</summary>
    public static bool CanRelay(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" && !uri.IsLoopback;

    /// <summary>The address carries request headers after <c>|</c>, which the player cannot send.</summary>
    public static bool IsPrivateLink(string url) => url.IndexOf('|') > 0;

    public static bool NeedsRelay(string url, string referer, bool page)
        => page || IsPrivateLink(url)
            || referer.Length > 0 && Uri.TryCreate(referer, UriKind.Absolute, out var from)
                && Uri.TryCreate(url, UriKind.Absolute, out var to)
                && !string.Equals(from.Host, to.Host, StringComparison.OrdinalIgnoreCase);

    public static async Task<Upstream> ResolveAsync(string url, string ua, string referer, bool page, CancellationToken ct,
        IReadOnlyDictionary<string, string>? extra = null, bool force = false)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in (extra ?? new Dictionary<string, string>()).Concat(SplitHeaders(ref url)))
            headers[pair.Key] = pair.Value;
        ua = Take(headers, "User-Agent") ?? ua;
        referer = Take(headers, "Referer") ?? referer;
        string origin = Take(headers, "Origin") ?? OriginOf(referer);

        if (page)
        {
            string html = await Http.GetStringAsync(url, ct, r => Apply(r, ua, referer, origin, headers)).ConfigureAwait(false);
            var match = StreamInPage.Match(html.Replace("\\/", "/"));
            if (!match.Success) throw new InvalidOperationException("no stream address in the page");
            referer = url;
            origin = OriginOf(url);
            url = WebUtility.HtmlDecode(match.Value);
        }
        if (force)
        {
            // Only the final address after redirects is wanted; the body is never read. The key
            // fragment is sent to no server, or the redirect keeps it and it would come back twice.
            int hash = url.IndexOf('#');
            string fragment = hash >= 0 ? url.Substring(hash) : "";
            string target = hash >= 0 ? url.Substring(0, hash) : url;
            using var response = await Http.SendAsync(() =>
            {
                var request = new HttpRequestMessage(HttpMethod.Get, target);
                Apply(request, ua, referer, origin, headers);
                return request;
            }, ct).ConfigureAwait(false);
            url = response.RequestMessage!.RequestUri!.AbsoluteUri + fragment;
        }
        return new Upstream(url, ua, referer, origin, headers.Count > 0 ? headers : null);
    }

    /// <summary>Takes the <c>|Name=value&amp;…</c> part off an address, as headers.</summary>
    internal static List<KeyValuePair<string, string>> SplitHeaders(ref string url)
    {
        var headers = new List<KeyValuePair<string, string>>();
        int bar = url.IndexOf('|');
        if (bar <= 0) return headers;
        foreach (string part in url.Substring(bar + 1).Split('&'))
        {
            int eq = part.IndexOf('=');
            if (eq > 0)
                headers.Add(new(Uri.UnescapeDataString(part.Substring(0, eq)), Uri.UnescapeDataString(part.Substring(eq + 1))));
        }
        url = url.Substring(0, bar);
        return headers;
    }

    static string? Take(Dictionary<string, string> headers, string name)
        => headers.TryGetValue(name, out var value) && headers.Remove(name) ? value : null;

    static string OriginOf(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Scheme + "://" + uri.Authority : "";

    internal static void Apply(HttpRequestMessage request, string ua, string referer, string origin,
        IReadOnlyDictionary<string, string>? headers)
    {
        if (ua.Length > 0) request.Headers.TryAddWithoutValidation("User-Agent", ua);
        if (referer.Length > 0) request.Headers.TryAddWithoutValidation("Referer", referer);
        if (origin.Length > 0) request.Headers.TryAddWithoutValidation("Origin", origin);
        foreach (var pair in headers ?? new Dictionary<string, string>())
            request.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
    }

    /// <summary>http(s) and not a private link: the player can open it itself.</summary>
    public static bool PlaysDirect(Upstream upstream)
        => !IsPrivateLink(upstream.Url) && Uri.TryCreate(upstream.Url, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https";

    /// <summary>
    /// The key (the address's <c>#</c> fragment, which stays with the player and never reaches a
    /// server) and the plain part with the upstream's headers after <c>|</c> for the relay.
    /// </summary>
    public static (string, string) SplitKey(Upstream upstream)
    {
        int hash = upstream.Url.IndexOf('#');
        string plain = hash >= 0 ? upstream.Url.Substring(0, hash) : upstream.Url;
        string key = hash >= 0 ? upstream.Url.Substring(hash) : "";
        var pairs = new[] { ("User-Agent", upstream.UserAgent), ("Referer", upstream.Referer), ("Origin", upstream.Origin) }
            .Concat((upstream.Headers ?? new Dictionary<string, string>()).Select(h => (h.Key, h.Value)))
            .Where(p => p.Item2.Length > 0)
            .Select(p => Uri.EscapeDataString(p.Item1) + "=" + Uri.EscapeDataString(p.Item2))
            .ToList();
        return (pairs.Count > 0 ? plain + "|" + string.Join("&", pairs) : plain, key);
    }
}
