using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Quaverex.Core.Settings;

namespace Quaverex.Core.Net;

/// <summary>The addresses the program's own server hands out; empty until one is loaded.</summary>
public sealed class Links
{
    public string Flash { get; set; } = "";
    public string Servers { get; set; } = "";
    [JsonProperty("alverex")] public string AlveRex { get; set; } = "";
    public string Yacine { get; set; } = "";
    public string Streams { get; set; } = "";
    public string Doh { get; set; } = "";
    public Dictionary<string, string> OstoraKeys { get; set; } = new();
}

/// <summary>
/// Keeps the links document: every address besides the server's own comes from it, so nothing
/// else is written into the program.
/// </summary>
public sealed class ServerEndpoints
{
    readonly string _file;
    readonly StreamApi _api;

    public ServerEndpoints(AppPaths paths, StreamApi api)
    {
        _file = Path.Combine(paths.Cache, "links.json");
        _api = api;
    }

    /// <summary>The program's own server (licence and links), from <c>ALVEREX_SERVER</c>.</summary>
    public static string Base
        => Environment.GetEnvironmentVariable("ALVEREX_SERVER") is { Length: > 0 } server
            ? server
            : "https://activation.example";

    public static Links Current { get; private set; } = new();

    /// <summary>True when the server's document differs from the one in use.</summary>
    public async Task<bool> RefreshAsync(CancellationToken ct)
    {
        var token = await _api.GetJsonAsync(Base.TrimEnd('/') + "/links", ct).ConfigureAwait(false);
        var links = token.ToObject<Links>(JsonFile.Serializer)!;
        bool changed = JsonConvert.SerializeObject(links) != JsonConvert.SerializeObject(Current);
        JsonFile.Write(_file, links);
        Current = links;
        return changed;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        var saved = JsonFile.Read<Links>(_file);
        if (saved != null)
        {
            Current = saved;
            return;
        }
        try { await RefreshAsync(ct).ConfigureAwait(false); }
        catch (Exception) { }
    }

    public void Forget()
    {
        try { File.Delete(_file); } catch (IOException) { }
        Current = new Links();
    }
}
