using System;
using System.Collections.Generic;
using Quaverex.Core.Settings;

namespace Quaverex.Core.Net;

/// <summary>ClearKeys of DRM channels: the server's first, then the user's own file.</summary>
public static class OstoraKeys
{
    public static string FilePath { get; set; } = "";
    public static Action<string>? OnMissing { get; set; }

    public static string? Get(string kid)
    {
        string id = Normalize(kid);
        foreach (var keys in new[] { ServerEndpoints.Current.OstoraKeys, JsonFile.Read<Dictionary<string, string>>(FilePath) })
            foreach (var pair in keys ?? new())
                if (Normalize(pair.Key) == id) return pair.Value;
        OnMissing?.Invoke(kid);
        return null;
    }

    // Manifests write key ids with dashes, key lists often without.
    static string Normalize(string kid) => kid.Replace("-", "").Trim().ToLowerInvariant();
}
