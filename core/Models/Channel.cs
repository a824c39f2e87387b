using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Quaverex.Core.Models;

/// <summary>
/// One channel of any feed. Equality compares values, lists included, so a refetched lineup that
/// did not change keeps its list items.
/// </summary>
public sealed record Channel
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Group { get; init; } = "";
    public string Logo { get; init; } = "";
    public string Url { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Source { get; init; } = "";
    public string? Quality { get; init; }
    public bool NeedsResolve { get; init; }
    [JsonProperty("drm")] public bool IsDrm { get; init; }
    public string UserAgent { get; init; } = "";
    public string Referer { get; init; } = "";
    public IReadOnlyDictionary<string, string>? Headers { get; init; }
    public IReadOnlyList<string> Alternates { get; init; } = Array.Empty<string>();

    [JsonIgnore]
    public bool IsDash
        => (Uri.TryCreate(Url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : Url.Split('?')[0])
            .EndsWith(".mpd", StringComparison.OrdinalIgnoreCase);

    /// <summary>The origin and its alternates take turns, wrapping around.</summary>
    public Channel ForAttempt(int attempt)
    {
        int index = attempt % (Alternates.Count + 1);
        return this with { Url = index == 0 ? Url : Alternates[index - 1] };
    }

    /// <summary>A direct address found for this channel; what is not given stays.</summary>
    public Channel Found(string url, string? userAgent = null, string? referer = null,
        IReadOnlyDictionary<string, string>? headers = null)
        => this with
        {
            Url = url,
            NeedsResolve = false,
            UserAgent = userAgent ?? UserAgent,
            Referer = referer ?? Referer,
            Headers = headers ?? Headers,
        };

    /// <summary>The address the player opens as it is; what is not given is cleared.</summary>
    public Channel Resolved(string url, string? userAgent, string? referer,
        IReadOnlyDictionary<string, string>? headers)
        => this with
        {
            Url = url,
            NeedsResolve = false,
            UserAgent = userAgent ?? "",
            Referer = referer ?? "",
            Headers = headers,
        };

    public bool Equals(Channel? other)
        => other is not null
            && Id == other.Id && Name == other.Name && Group == other.Group && Logo == other.Logo
            && Url == other.Url && Kind == other.Kind && Source == other.Source
            && Quality == other.Quality && NeedsResolve == other.NeedsResolve
            && IsDrm == other.IsDrm && UserAgent == other.UserAgent && Referer == other.Referer
            && Alternates.SequenceEqual(other.Alternates)
            && (Headers ?? Empty).OrderBy(h => h.Key).SequenceEqual((other.Headers ?? Empty).OrderBy(h => h.Key));

    public override int GetHashCode() => (Id + "\n" + Url).GetHashCode();

    static readonly Dictionary<string, string> Empty = new();
}
