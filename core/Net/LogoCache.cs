using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Quaverex.Core.Settings;

namespace Quaverex.Core.Net;

/// <summary>Channel logos on disk, each downloaded once.</summary>
public sealed class LogoCache
{
    readonly string _dir;

    public LogoCache(AppPaths paths) => _dir = Path.Combine(paths.Cache, "logos");

    /// <summary>The logo's file, or null when it can't be had.</summary>
    public async Task<string?> GetAsync(string url, CancellationToken ct)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out _)) return null;
        string file = Path.Combine(_dir, JsonFile.Hash(url) + ".img");
        if (File.Exists(file)) return file;
        try
        {
            using var response = await Http.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            Directory.CreateDirectory(_dir);
            // A file of its own: two rows may ask for the same logo at once, and the first one in wins.
            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temp, bytes);
            try { File.Move(temp, file); }
            catch (IOException) when (File.Exists(file)) { File.Delete(temp); }
            return file;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return null;
        }
    }
}
