using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quaverex.Core.Models;
using Quaverex.Core.Settings;

namespace Quaverex.Core.Net;

/// <summary>
/// The home tab: an Xtream account the account broker hands out, and its lineup. A renew asks
/// the broker for the next account when the one in use stops working.
/// </summary>
public sealed class AlveRexEngine
{
    readonly string _accountFile;
    readonly string _cacheFile;
    Account? _account;

    public AlveRexEngine(AppPaths paths)
    {
        _accountFile = Path.Combine(paths.Root, "alverex.json");
        _cacheFile = Path.Combine(paths.Cache, "alverex.json");
        _account = JsonFile.Read<Account>(_accountFile);
    }

    public string CurrentUsername => _account?.Username ?? "";

    public List<Channel> ReadCache() => FeedCache.Read(_cacheFile);

    public async Task<FeedResult> FetchChannelsAsync(CancellationToken ct, bool force)
    {
        _account ??= await RequestAccountAsync(false, ct).ConfigureAwait(false);
        var account = _account;
        return await FeedCache.LoadAsync(_cacheFile, force, async () =>
        {
            var server = new XtreamServer { Host = account.Host, User = account.Username, Pass = account.Password };
            var list = await XtreamApi.LoadAsync(server, "alverex", ct).ConfigureAwait(false);
            return list.Channels.Select(c => c with { Source = "quaverex" }).ToList();
        }).ConfigureAwait(false);
    }

    public async Task<FeedResult> RenewAccountAsync(CancellationToken ct)
    {
        _account = await RequestAccountAsync(true, ct).ConfigureAwait(false);
        return await FetchChannelsAsync(ct, true).ConfigureAwait(false);
    }

    async Task<Account> RequestAccountAsync(bool renew, CancellationToken ct)
    {
        using var response = await Http.PostJsonAsync(ServerEndpoints.Current.AlveRex,
            new { renew, username = CurrentUsername }, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new PanelHttpException((int)response.StatusCode);
        var account = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false))
            .ToObject<Account>(JsonFile.Serializer)!;
        JsonFile.Write(_accountFile, account);
        return account;
    }

    /// <summary>The account the broker handed out, kept in <c>alverex.json</c>.</summary>
    sealed class Account
    {
        public string Host { get; set; } = "";
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
    }
}
