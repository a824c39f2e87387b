using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quaverex.Core.Settings;

namespace Quaverex.Core.Net;

/// <summary>The two kinds of source a user can add.</summary>
public enum UserSourceKind { Xtream, Playlist }

/// <summary>An Xtream account or M3U playlist the user added.</summary>
public sealed record UserSource
{
    public UserSourceKind Kind { get; init; }
    public string Name { get; init; } = "";
    public string Host { get; init; } = "";
    public string User { get; init; } = "";
    public string Pass { get; init; } = "";
    public string Url { get; init; } = "";
    public string Key { get; init; } = "";

    /// <summary>
    /// The key hashes host and user but not the password, so re-adding an account with a new
    /// password replaces the old entry in Add. The "xt-" start lets ServerKeyOf recognise its
    /// channel ids. The "my-" part keeps it apart from Create's key for the same host and user.
    /// </summary>
    public static UserSource Xtream(string name, string host, string user, string pass) => new()
    {
        Kind = UserSourceKind.Xtream,
        Name = NameOr(name, host),
        Host = host, User = user, Pass = pass,
        Key = "xt-my-" + JsonFile.Hash(host + "|" + user),
    };

    public static UserSource Playlist(string name, string url) => new()
    {
        Kind = UserSourceKind.Playlist,
        Name = NameOr(name, url),
        Url = url,
        Key = "xt-my-" + JsonFile.Hash(url),
    };

    /// <summary>
    /// A blank or whitespace name falls back to the host part of an absolute address, otherwise to
    /// the address exactly as given.
    /// </summary>
    static string NameOr(string name, string address)
        => name.Trim().Length > 0 ? name.Trim()
            : Uri.TryCreate(address, UriKind.Absolute, out var uri) ? uri.Host : address;

    /// <summary>A trimmed absolute http(s) address, or null.</summary>
    public static string? NormalizeUrl(string? text)
    {
        string value = (text ?? "").Trim();
        // Returns the trimmed text unchanged rather than the parsed Uri's form, so Playlist hashes
        // exactly what the user typed.
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" && uri.Host.Length > 0
            ? value
            : null;
    }

    public XtreamServer ToServer()
        => new() { Key = Key, Name = Name, Host = Host, User = User, Pass = Pass, Url = Url };
}

/// <summary>The user's own sources, kept in <c>my-iptv.json</c>.</summary>
public sealed class UserSources
{
    readonly string _file;
    List<UserSource> _items;

    public UserSources(AppPaths paths)
    {
        _file = Path.Combine(paths.Root, "my-iptv.json");
        // A null read starts an empty list.
        _items = JsonFile.Read<List<UserSource>>(_file) ?? new();
    }

    public IReadOnlyList<UserSource> Items => _items;

    public IEnumerable<XtreamServer> Servers() => _items.Select(s => s.ToServer());

    /// <summary>Replaces a source with the same key; false when the file could not be saved.</summary>
    public bool Add(UserSource source)
    {
        // Removing then appending moves a replaced source to the end. The in-memory list changes
        // even when the write fails.
        _items = _items.Where(s => s.Key != source.Key).Append(source).ToList();
        return JsonFile.Write(_file, _items);
    }

    public bool Remove(string key)
    {
        _items = _items.Where(s => s.Key != key).ToList();
        return JsonFile.Write(_file, _items);
    }
}
