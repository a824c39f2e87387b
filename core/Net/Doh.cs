using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Quaverex.Core.Settings;

namespace Quaverex.Core.Net;

/// <summary>
/// DNS over HTTPS, for hosts a blocking resolver hides. Answers are kept for their TTL, in memory
/// and in a file, so the next start does not ask again.
/// </summary>
public sealed class Doh
{
    public static Doh Shared { get; } = new();

    readonly ConcurrentDictionary<string, Answer> _answers = new();
    string? _file;

    public void UseFile(string path)
    {
        _file = path;
        foreach (var pair in JsonFile.Read<Dictionary<string, Answer>>(path) ?? new())
            _answers[pair.Key] = pair.Value;
    }

    public async Task<IPAddress?> ResolveAsync(string host, CancellationToken ct)
    {
        if (_answers.TryGetValue(host, out var known) && known.Until > DateTime.UtcNow)
            return IPAddress.Parse(known.Address);
        string doh = ServerEndpoints.Current.Doh;
        // The resolver's own host can't be looked up through itself.
        if (!Uri.TryCreate(doh, UriKind.Absolute, out var resolver) || resolver.Host == host) return null;
        var reply = await Http.GetJsonAsync(doh + "?name=" + Uri.EscapeDataString(host) + "&type=A", ct,
            r => r.Headers.Accept.ParseAdd("application/dns-json")).ConfigureAwait(false);
        var record = (reply["Answer"] as JArray)?.FirstOrDefault(a => (int?)a["type"] == 1);
        if (record == null || !IPAddress.TryParse((string?)record["data"], out var address)) return null;
        _answers[host] = new Answer
        {
            Address = address.ToString(),
            Until = DateTime.UtcNow.AddSeconds((int?)record["TTL"] ?? 300),
        };
        if (_file != null) JsonFile.Write(_file, _answers);
        return address;
    }

    /// <summary>One looked-up address and until when it holds.</summary>
    sealed class Answer
    {
        public string Address { get; set; } = "";
        public DateTime Until { get; set; }
    }
}

/// <summary>Looks up the feeds' hosts ahead of time, so the first play does not wait on DNS.</summary>
public static class Warmup
{
    public static Task RunAsync(Doh doh, CancellationToken ct) => Task.Run(async () =>
    {
        var links = ServerEndpoints.Current;
        foreach (string url in new[] { links.Flash, links.Servers, links.AlveRex, links.Yacine, links.Streams })
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.HostNameType != UriHostNameType.Dns) continue;
            try { await doh.ResolveAsync(uri.Host, ct).ConfigureAwait(false); }
            catch (Exception) { }
        }
    });
}
