using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quaverex.Core.Net;
using Quaverex.Core.Settings;

namespace Quaverex.Core.Licensing;

/// <summary>What the licence server said; <c>Missing</c> means nothing is stored yet.</summary>
public enum LicenseStatus { Valid, Ok, Missing, Invalid, Expired, DeviceLimit, RateLimited, NoConnection, NotConfigured }

/// <summary>A licence check's answer and, on success, the token the server handed out.</summary>
public sealed record LicenseResult(LicenseStatus Status, string? Token);

/// <summary>
/// The licence gate: the stored licence is checked with the server at every start, and a code is
/// activated only by the server's answer.
/// </summary>
public sealed class LicenseService
{
    readonly string _file;
    readonly string _deviceFile;

    public LicenseService(AppPaths paths)
    {
        _file = Path.Combine(paths.Root, "license.json");
        _deviceFile = Path.Combine(paths.Root, "device.id");
        Token = JsonFile.Read<Stored>(_file)?.Token;
    }

    /// <summary>The token of the stored licence.</summary>
    public string? Token { get; private set; }

    public async Task<LicenseResult> CheckStoredAsync(CancellationToken ct)
    {
        var stored = JsonFile.Read<Stored>(_file);
        if (stored == null) return new LicenseResult(LicenseStatus.Missing, null);
        var result = await AskAsync(stored.Code, ct).ConfigureAwait(false);
        if (result.Status == LicenseStatus.Ok)
        {
            Save(stored.Code, result.Token);
            return new LicenseResult(LicenseStatus.Valid, result.Token);
        }
        // A licence the server no longer honours is not kept for the next start.
        if (result.Status is LicenseStatus.Invalid or LicenseStatus.Expired)
        {
            File.Delete(_file);
            Token = null;
        }
        return result;
    }

    public async Task<LicenseResult> ActivateAsync(string code, CancellationToken ct)
    {
        var result = await AskAsync(code.Trim(), ct).ConfigureAwait(false);
        if (result.Status == LicenseStatus.Ok)
            Save(code.Trim(), result.Token);
        return result;
    }

    void Save(string code, string? token)
    {
        Token = token;
        JsonFile.Write(_file, new Stored { Code = code, Token = token });
    }

    async Task<LicenseResult> AskAsync(string code, CancellationToken ct)
    {
        if (!Uri.TryCreate(ServerEndpoints.Base, UriKind.Absolute, out var server)
            || server.Scheme is not ("http" or "https"))
            return new LicenseResult(LicenseStatus.NotConfigured, null);
        try
        {
            using var response = await Http.PostJsonAsync(ServerEndpoints.Base.TrimEnd('/') + "/license",
                new { code, device = DeviceId() }, ct).ConfigureAwait(false);
            var status = (int)response.StatusCode switch
            {
                200 => LicenseStatus.Ok,
                403 or 404 => LicenseStatus.Invalid,
                410 => LicenseStatus.Expired,
                409 => LicenseStatus.DeviceLimit,
                429 => LicenseStatus.RateLimited,
                _ => LicenseStatus.NoConnection,
            };
            if (status != LicenseStatus.Ok) return new LicenseResult(status, null);
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            string? token = (string?)JObject.Parse(text)["token"];
            return token is { Length: > 0 }
                ? new LicenseResult(LicenseStatus.Ok, token)
                : new LicenseResult(LicenseStatus.Invalid, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return new LicenseResult(LicenseStatus.NoConnection, null);
        }
    }

    /// <summary>A random id made once per installation, so the server can count devices.</summary>
    string DeviceId()
    {
        string id = File.Exists(_deviceFile) ? File.ReadAllText(_deviceFile).Trim() : "";
        if (id.Length == 0)
        {
            id = Guid.NewGuid().ToString("N");
            File.WriteAllText(_deviceFile, id);
        }
        return id;
    }

    /// <summary>The licence as kept in <c>license.json</c>.</summary>
    sealed class Stored
    {
        public string Code { get; set; } = "";
        public string? Token { get; set; }
    }
}
