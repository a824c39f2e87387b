using System.Collections.Generic;

namespace Quaverex.Core.Net;

/// <summary>
/// When a direct try fails, one retry through the relay; a host that then plays only through the
/// relay is relayed for the rest of the run.
/// </summary>
public sealed class RelayFallback
{
    readonly HashSet<string> _relayedHosts = new();
    string? _marked;
    bool _retried;
    bool _viaRelay;
    bool _played;

    /// <summary>The last try's host.</summary>
    public string? Host { get; private set; }

    public void NewChannel()
    {
        _retried = false;
        _marked = null;
    }

    public void NewTry()
    {
        Host = null;
        _viaRelay = false;
        _played = false;
    }

    public void Tried(string? host, bool viaRelay)
    {
        Host = host;
        _viaRelay = viaRelay;
    }

    public void Played()
    {
        _played = true;
        if (_viaRelay && Host != null) _relayedHosts.Add(Host);
    }

    public bool Forced(string? host) => host != null && (host == _marked || _relayedHosts.Contains(host));

    /// <summary>
    /// Once per channel, after a direct try with a host that never played; home-feed channels
    /// also after it played, since those servers drop direct connections.
    /// </summary>
    public bool ShouldRetryViaRelay(bool homeFeed)
    {
        if (_retried || _viaRelay || Host == null || _played && !homeFeed) return false;
        _retried = true;
        _marked = Host;
        return true;
    }
}
