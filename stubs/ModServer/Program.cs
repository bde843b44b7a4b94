// A STAND-IN for the store's server (what PJ_SERVER points at), not the server itself. It does that
// server's work for the calls the app makes (Api in app.cs, Updater.cs, Gallery.cs), from a data folder,
// on 127.0.0.1 only. It signs no one in and issues no engine licence: the calls behind sign-in open
// only to a session token that the code starting it passes (a test's own call); started from the
// command line it takes none, and they all answer 401.
//
// The data folder:
//   mods.json       the catalogue, a list of ModInfo entries; size, encSize, sha256 and updated are filled
//                   in from the mod's file
//   files/<id>      each mod's plain file
//   hashes.json     { "<sha256>": "<name>" } of files the PC scan may ask about
//   app.json        { "version": "...", "min": "..." } of the published installer, setup.exe
//   img/mods/<file> the store's pictures
//
// Start: dotnet run --project stubs/ModServer -- <data folder> [port]

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;
using PelsaRex.Shared;

namespace ModServer;

/// <summary>The session a starter hands over: the token the app sends, and the licence it stands for.</summary>
public record Pass(string Token, string Owner, DateTime Expires);

record HashQuery(List<string> Sha256);

public static class StandIn
{
    public static async Task Main(string[] args)
    {
        if (args.Length == 0) { Console.Error.WriteLine("usage: ModServer <data folder> [port]"); Environment.ExitCode = 2; return; }
        var app = await Start(args[0], args.Length > 1 ? int.Parse(args[1]) : 5080);
        Console.WriteLine($"Stand-in for the store's server on {app.Urls.First()}, data in {Path.GetFullPath(args[0])}");
        await app.WaitForShutdownAsync();
    }

    static IResult Error(int status, string msg) => Results.Json(new { error = msg }, statusCode: status);

    static string Sha(string file)
    {
        using var f = File.OpenRead(file);
        return PjCrypto.Sha256Hex(f);
    }

    /// <summary>Starts on 127.0.0.1 (port 0 takes a free one; the app's Urls name it). Only <paramref name="pass"/> opens the calls behind sign-in.</summary>
    public static async Task<WebApplication> Start(string data, int port = 0, Pass? pass = null)
    {
        data = Path.GetFullPath(data);
        var b = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = data });
        b.WebHost.UseUrls($"http://127.0.0.1:{port}");
        b.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = b.Build();

        // Each prepared copy lies here until the server stops; copies maps a mod id to its latest one.
        var storage = Directory.CreateTempSubdirectory("modserver-").FullName;
        app.Lifetime.ApplicationStopped.Register(() => Directory.Delete(storage, true));
        var copies = new ConcurrentDictionary<string, string>();

        // The release is read once, at start: a setup.exe changed afterwards no longer matches its hash.
        var setup = Path.Combine(data, "setup.exe");
        var release = File.Exists(Path.Combine(data, "app.json")) && File.Exists(setup)
            ? JsonNode.Parse(File.ReadAllText(Path.Combine(data, "app.json"))) : null;
        var setupSha = release != null ? Sha(setup) : null;

        JsonArray Entries() => JsonNode.Parse(File.ReadAllText(Path.Combine(data, "mods.json")))!.AsArray();
        string? Plain(string? id) =>
            id != null && Path.GetFileName(id) == id && File.Exists(Path.Combine(data, "files", id)) ? Path.Combine(data, "files", id) : null;

        // The sign-in check: the starter's token, while its licence lasts.
        var signed = app.MapGroup("api").AddEndpointFilter(async (c, next) =>
            pass == null || c.HttpContext.Request.Headers.Authorization.ToString() != "Bearer " + pass.Token
                ? Error(401, "Your session has ended. Sign in again.")
                : pass.Expires < DateTime.UtcNow ? Error(401, "Subscription has ended.")
                : await next(c));

        app.MapPost("api/login", () => Error(401, "This stand-in signs no one in: licence keys are checked by the store's own server only."));
        app.MapGet("api/engine-lic", () => Error(403, "This stand-in issues no engine licence."));

        signed.MapGet("me", () => Results.Json(new { owner = pass!.Owner, expires = pass.Expires }));

        signed.MapGet("mods", () =>
        {
            var list = Entries();
            foreach (var m in list)
                if (Plain((string?)m?["id"]) is { } f)
                {
                    long size = new FileInfo(f).Length;
                    // PjCrypto's layout: a 12-byte head, then per 1 MiB chunk (at least one) a length and a tag.
                    m!["size"] = size;
                    m["encSize"] = 12 + Math.Max(1, (size + PjCrypto.ChunkSize - 1) / PjCrypto.ChunkSize) * 20 + size;
                    m["sha256"] = Sha(f);
                    m["updated"] = File.GetLastWriteTimeUtc(f);
                }
            return Results.Json(list);
        });

        // A fresh key and a copy encrypted with it for this session; the answer describes the plain file.
        signed.MapPost("mods/{id}/key", async (string id) =>
        {
            if (!Entries().Any(m => (string?)m?["id"] == id) || Plain(id) is not { } f) return Error(404, "This mod is no longer in the store.");
            var key = RandomNumberGenerator.GetBytes(32);
            var name = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() + ".pjm";
            await using (var i = File.OpenRead(f))
            await using (var o = File.Create(Path.Combine(storage, name)))
                await PjCrypto.EncryptAsync(i, o, key);
            copies[id] = name;
            return Results.Json(new
            {
                key = Convert.ToBase64String(key), watermark = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
                sha256 = Sha(f), size = new FileInfo(f).Length, expires = pass!.Expires,
            });
        });

        signed.MapGet("mods/{id}/file", (string id) =>
            copies.TryGetValue(id, out var name) ? Results.Redirect("/storage/" + name) : Error(404, "No copy of this mod was prepared. Install it again."));

        signed.MapPost("scan/hashes", (HashQuery q) =>
        {
            var hashes = Path.Combine(data, "hashes.json");
            var known = new Dictionary<string, string>(File.Exists(hashes)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(hashes))! : [], StringComparer.OrdinalIgnoreCase);
            return Results.Json(q.Sha256.Distinct().Where(known.ContainsKey).ToDictionary(h => h, h => known[h]));
        });

        // Storage: a copy's name is its permission; Range requests are answered with 206.
        app.MapGet("storage/{name}", (string name) => Path.GetFileName(name) == name && File.Exists(Path.Combine(storage, name))
            ? Results.File(Path.Combine(storage, name), "application/octet-stream", enableRangeProcessing: true) : Results.NotFound());

        app.MapGet("api/app", () => release == null ? Error(404, "No release is published.")
            : Results.Json(new { version = (string?)release["version"], sha256 = setupSha, url = "download/setup.exe", min = (string?)release["min"] }));
        app.MapGet("download/setup.exe", () => File.Exists(setup) ? Results.File(setup, "application/octet-stream") : Results.NotFound());

        var types = new FileExtensionContentTypeProvider();
        app.MapGet("img/mods/{file}", (string file) =>
        {
            var p = Path.Combine(data, "img", "mods", file);
            return Path.GetFileName(file) == file && File.Exists(p)
                ? Results.File(p, types.TryGetContentType(p, out var t) ? t : "application/octet-stream") : Results.NotFound();
        });

        await app.StartAsync();
        return app;
    }
}
