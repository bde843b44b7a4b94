using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using PelsaRex.Shared;

namespace TellaNex;

/// <summary>GUI-less update check for the launcher: fetch the server's current version, and if it's newer, download (or reuse a cached copy of) the new installer, verified by hash. Caller decides how to adopt/run it.</summary>
public static class Updater
{
    public record Ready(string Path, string? Version, bool Required);

    public static Version Current =>
        typeof(Updater).Assembly.GetName().Version ?? new Version(1, 0);

    /// <summary>
    /// An unparseable version becomes 0.0, so a bad server value is never newer than this copy.
    /// </summary>
    private static Version Parse(string v) =>
        System.Version.TryParse(v, out var parsed) ? parsed : new Version(0, 0);

    /// <summary>Download (or reuse the existing cached file of) the server's current installer, check its hash, and report whether it's newer than this copy. Null when up to date or on any failure.</summary>
    public static async Task<Ready?> Download(string server, CancellationToken ct)
    {
        try
        {
            var baseUri = new Uri(server.TrimEnd('/') + "/");
            using var http = new HttpClient { BaseAddress = baseUri, Timeout = TimeSpan.FromMinutes(10) };
            var info = await http.GetStringAsync("api/app", ct);
            using var doc = JsonDocument.Parse(info);
            var root = doc.RootElement;
            if (!root.TryGetProperty("version", out var verEl) || verEl.ValueKind != JsonValueKind.String) return null;
            // Only strictly newer versions are fetched; an equal version counts as up to date.
            if (Parse(verEl.GetString()!) <= Current) return null;
            var sha = root.GetProperty("sha256").GetString()!.ToLowerInvariant();
            var url = new Uri(baseUri, root.GetProperty("url").GetString()!);
            // Only ever talk to the configured server (HTTPS, or plain HTTP to a local test server)
            if (url.Host != baseUri.Host || url.Scheme != Uri.UriSchemeHttps && !(url.Scheme == Uri.UriSchemeHttp && url.IsLoopback)) return null;
            // Required only when a parseable min version exceeds this copy; a missing or
            // non-string min means optional.
            var required = root.TryGetProperty("min", out var minEl) && minEl.ValueKind == JsonValueKind.String && Parse(minEl.GetString()!) > Current;

            var dir = Path.Combine(Path.GetTempPath(), "PELSAREX", "update");
            Directory.CreateDirectory(dir);
            var exe = Path.Combine(dir, "RaldevexLabs-Setup.exe");   // stable cache name; a verified copy from an earlier run is reused
            // A cached installer whose hash already matches skips the download.
            if (!File.Exists(exe) || Hash(exe) != sha)
            {
                await using var src = await http.GetStreamAsync(url, ct);
                // Written to .part first, so an interrupted download never leaves a file under the
                // final name.
                await using (var dst = File.Create(exe + ".part"))
                    await src.CopyToAsync(dst, ct);
                File.Move(exe + ".part", exe, true);
            }
            // Hashed again after downloading, so a mismatch after a fresh download deletes the
            // file and reports no update.
            if (Hash(exe) != sha) { File.Delete(exe); return null; }    // corrupt or tampered: don't keep (or stage) it
            return new Ready(exe, verEl.GetString(), required);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or JsonException or TaskCanceledException or UriFormatException or InvalidOperationException or KeyNotFoundException) { return null; }
    }

    private static string Hash(string path)
    {
        using var f = File.OpenRead(path);
        return PjCrypto.Sha256Hex(f);
    }

    /// <summary>Start a previously-downloaded installer (the caller owns any tray messaging before/around this).</summary>
    public static void Run(Ready u) => Process.Start(new ProcessStartInfo(u.Path) { UseShellExecute = true });
}
