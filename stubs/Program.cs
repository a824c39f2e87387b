// Stand-in server: replaces, for runs and tests on this machine, the program's own server
// (licence, links, feeds, the account broker, the Yacine and Quaverex 4 resolvers), the Xtream
// panels and the DNS-over-HTTPS resolver, none of which can be had here. It answers from
// data.json and serves the clips make-media.sh writes into media/. Its licence route refuses
// every code: a stand-in never grants a licence.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;

namespace Quaverex.Stubs;

/// <summary>The stand-in server; tests start it in-process, runs with <c>dotnet run</c>.</summary>
public static class StandIn
{
    /// <summary>Every request it saw: path and query, and its headers.</summary>
    public static ConcurrentQueue<(string Path, Dictionary<string, string> Headers)> Requests { get; } = new();

    public static string Folder { get; } = Here();
    static string Here([CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Starts on a free loopback port; returns the server and its address.</summary>
    public static async Task<(WebApplication, string)> StartAsync()
    {
        var app = Build(new[] { "--urls", "http://127.0.0.1:0" });
        await app.StartAsync();
        return (app, app.Urls.First());
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(Folder, "data.json")))!;
        string media = Path.Combine(Folder, "media");
        int pool = 0, renumber = 0;
        var tokens = new ConcurrentDictionary<string, bool>();

        string Base(HttpContext c) => c.Request.Scheme + "://" + c.Request.Host;
        // Data addresses are written as {base}/…, so every answer points back at this server.
        IResult Json(HttpContext c, JsonNode? node)
            => Results.Content((node?.ToJsonString() ?? "null").Replace("{base}", Base(c)), "application/json");
        JsonObject? Account(string? user) => data["accounts"]!.AsArray()
            .FirstOrDefault(a => (string?)a!["username"] == user)?.AsObject();
        IResult File_(HttpContext c, string path)
        {
            string full = Path.GetFullPath(Path.Combine(media, path));
            if (!full.StartsWith(media + Path.DirectorySeparatorChar) || !File.Exists(full)) return Results.NotFound();
            string type = Path.GetExtension(full) switch
            {
                ".m3u8" => "application/vnd.apple.mpegurl", ".mpd" => "application/dash+xml",
                ".ts" => "video/mp2t", ".png" => "image/png", _ => "application/octet-stream",
            };
            return type.Contains("mpegurl")
                ? Results.Content(File.ReadAllText(full).Replace("{base}", Base(c)), type)
                : Results.File(full, type, enableRangeProcessing: true);
        }

        app.Use(async (c, next) =>
        {
            Requests.Enqueue((c.Request.Path + c.Request.QueryString,
                c.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase)));
            await next();
        });

        // The program's own server.
        app.MapPost("/license", () => Results.StatusCode(403));
        app.MapGet("/links", (HttpContext c) => Json(c, new JsonObject
        {
            ["flash"] = "{base}/flash", ["servers"] = "{base}/servers", ["alverex"] = "{base}/alverex",
            ["yacine"] = "{base}/yacine", ["streams"] = "{base}/streams", ["doh"] = "{base}/dns-query",
            ["ostoraKeys"] = data["ostoraKeys"]!.DeepClone(),
        }));
        app.MapGet("/flash", (HttpContext c) => Json(c, data["flash"]));
        app.MapGet("/servers", (HttpContext c) => Json(c, data["servers"]));
        app.MapPost("/alverex", async (HttpContext c) =>
        {
            var ask = JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync())!;
            var names = data["pool"]!.AsArray().Select(n => (string)n!).ToList();
            if ((bool?)ask["renew"] == true) pool = (names.IndexOf((string?)ask["username"] ?? "") + 1) % names.Count;
            var account = Account(names[pool])!;
            return Json(c, new JsonObject
            {
                ["host"] = "{base}", ["username"] = names[pool], ["password"] = (string?)account["password"],
            });
        });

        // Yacine: ids move by 100 at each renumbering, as the real server's do now and then.
        app.MapGet("/yacine/channels", (HttpContext c) => Json(c, new JsonArray(data["yacine"]!.AsArray()
            .Select(y => (JsonNode)new JsonObject
            {
                ["id"] = ((int)y!["id"]! + renumber).ToString(), ["name"] = (string?)y["name"],
                ["group"] = (string?)y["group"], ["logo"] = (string?)y["logo"], ["quality"] = (string?)y["quality"],
            }).ToArray())));
        app.MapGet("/yacine/channel/{id}", (HttpContext c, string id) =>
        {
            var channel = data["yacine"]!.AsArray().FirstOrDefault(y => ((int)y!["id"]! + renumber).ToString() == id);
            return channel == null ? Results.NotFound() : Json(c, new JsonObject { ["streams"] = channel["streams"]!.DeepClone() });
        });
        app.MapPost("/yacine/renumber", () => { renumber += 100; return Results.Ok(); });

        // Quaverex 4 and the pages that hold a stream address.
        app.MapGet("/streams/channels", (HttpContext c) => Json(c, new JsonArray(data["b4"]!.AsArray()
            .Select(b => (JsonNode)new JsonObject
            {
                ["id"] = (string?)b!["id"], ["name"] = (string?)b["name"], ["group"] = (string?)b["group"], ["logo"] = (string?)b["logo"],
            }).ToArray())));
        app.MapGet("/streams/channel/{id}", (HttpContext c, string id) =>
        {
            var channel = data["b4"]!.AsArray().FirstOrDefault(b => (string?)b!["id"] == id);
            return channel == null ? Results.NotFound() : Json(c, new JsonObject { ["sources"] = channel["sources"]!.DeepClone() });
        });
        app.MapGet("/page/{id}", (HttpContext c, string id) =>
        {
            string stream = ((string?)data["pages"]![id] ?? "").Replace("{base}", Base(c)).Replace("/", "\\/");
            return Results.Content($"<html><body><script>var player = {{ src: \"{stream}\" }};</script></body></html>", "text/html");
        });

        // DNS over HTTPS, answered from this machine's resolver.
        app.MapGet("/dns-query", async (HttpContext c, string name) =>
        {
            var addresses = await Dns.GetHostAddressesAsync(name);
            return Json(c, new JsonObject
            {
                ["Status"] = 0,
                ["Answer"] = new JsonArray(addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => (JsonNode)new JsonObject { ["name"] = name, ["type"] = 1, ["TTL"] = 300, ["data"] = a.ToString() })
                    .ToArray()),
            });
        });

        // The Xtream panel.
        app.MapGet("/player_api.php", (HttpContext c, string? username, string? password, string? action) =>
        {
            var account = Account(username);
            if (account == null || (string?)account["password"] != password)
                return Json(c, new JsonObject { ["user_info"] = new JsonObject { ["auth"] = 0 } });
            bool active = (string?)account["status"] == "Active";
            return action switch
            {
                "get_live_categories" => Json(c, active ? data["categories"] : new JsonArray()),
                "get_live_streams" => Json(c, active ? data["streams"] : new JsonArray()),
                _ => Json(c, new JsonObject
                {
                    ["user_info"] = new JsonObject
                    {
                        ["auth"] = 1, ["username"] = username, ["status"] = (string?)account["status"],
                        ["exp_date"] = (string?)account["exp_date"],
                    },
                    ["server_info"] = new JsonObject { ["url"] = c.Request.Host.Host, ["port"] = c.Request.Host.Port.ToString() },
                }),
            };
        });
        app.MapGet("/get.php", (HttpContext c, string? username, string? password) =>
        {
            var account = Account(username);
            if (account == null || (string?)account["password"] != password) return Results.StatusCode(403);
            var text = new StringBuilder("#EXTM3U\n");
            if ((string?)account["status"] == "Active")
                foreach (var s in data["streams"]!.AsArray())
                {
                    string group = (string?)data["categories"]!.AsArray()
                        .First(g => (string?)g!["category_id"] == (string?)s!["category_id"])!["category_name"] ?? "";
                    text.Append($"#EXTINF:-1 tvg-logo=\"{s!["stream_icon"]}\" group-title=\"{group}\",{s["name"]}\n")
                        .Append($"{{base}}/live/{username}/{password}/{s["stream_id"]}.m3u8\n");
                }
            return Results.Content(text.ToString().Replace("{base}", Base(c)), "audio/x-mpegurl");
        });
        app.MapGet("/live/{user}/{pass}/{**path}", (HttpContext c, string user, string pass, string path) =>
        {
            var account = Account(user);
            if (account == null || (string?)account["password"] != pass || (string?)account["status"] != "Active")
                return Results.StatusCode(403);
            return File_(c, "hls/" + (path.EndsWith(".m3u8") && !path.Contains('/') ? "master.m3u8" : path));
        });

        // Media, plain and behind the checks a relay must pass.
        app.MapGet("/media/{**path}", (HttpContext c, string path) => File_(c, path));
        app.MapGet("/guarded/{**path}", (HttpContext c, string path) =>
            c.Request.Headers.Referer == ((string?)data["guardReferer"] ?? "").Replace("{base}", Base(c))
                ? File_(c, path) : Results.StatusCode(403));
        app.MapGet("/redirect/{**path}", (HttpContext c, string path) => Results.Redirect("/media/" + path));
        app.MapGet("/token/new", (HttpContext c) =>
        {
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = true;
            return Results.Text(Base(c) + "/token/" + token + "/hls/v0/index.m3u8");
        });
        app.MapPost("/token/expire", () => { tokens.Clear(); return Results.Ok(); });
        app.MapGet("/token/{token}/{**path}", (HttpContext c, string token, string path) =>
            tokens.ContainsKey(token) ? File_(c, path) : Results.StatusCode(410));
        return app;
    }
}
