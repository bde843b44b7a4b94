/*
 * Talks to the app's JSON server API and downloads mod files. Each call builds its request with
 * Req, sends it through Send, and decodes or rejects the reply with Read, so every failure reaches
 * callers as an ApiException. DownloadFile retries DownloadOnce. DownloadOnce asks the server
 * where the file lives, probes its size at storage, and either streams it in one pass or hands it
 * to DownloadParallel, whose six lanes write 16 MiB ranges into one preallocated file. A shared
 * CancellationTokenSource is re-armed to 60 seconds whenever data arrives, so only a stalled
 * transfer is cancelled, not a slow one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace TellaNex;

public record KeyResult(string Key, string Watermark, string Sha256, long Size, DateTime Expires);

public class Api
{
    readonly HttpClient _http, _noRedirect;
    /// <summary>
    /// True unless the base address is https, or plain http to a loopback host. Send checks it, so
    /// the constructor never throws and every request fails instead.
    /// </summary>
    readonly bool _insecure;
    public string? Token { get; set; }

    public Api(string server)
    {
        // The trailing slash makes relative paths such as "api/login" append to the base path
        // instead of replacing its last segment. The timeout is infinite because Send and the
        // download watchdogs set their own limits.
        _http = new HttpClient { BaseAddress = new Uri(server.TrimEnd('/') + "/"), Timeout = Timeout.InfiniteTimeSpan };
        var h = new HttpClientHandler { AllowAutoRedirect = false };   // the mod file is a redirect to storage
        _noRedirect = new HttpClient(h) { BaseAddress = _http.BaseAddress, Timeout = Timeout.InfiniteTimeSpan };
        var u = _http.BaseAddress;
        _insecure = u.Scheme != Uri.UriSchemeHttps && !(u.Scheme == Uri.UriSchemeHttp && u.IsLoopback);
    }

    HttpRequestMessage Req(HttpMethod m, string path, object? body = null)
    {
        var r = new HttpRequestMessage(m, path);
        r.Headers.Add("X-RaldevexLabs-App", "2");
        // Only requests built here carry the token; storage requests made with Plain do not.
        if (Token != null) r.Headers.Authorization = new("Bearer", Token);
        if (body != null) r.Content = JsonContent.Create(body);
        return r;
    }

    static async Task<T> Read<T>(HttpResponseMessage res)
    {
        var body = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
        {
            string msg = $"Server error ({(int)res.StatusCode})";
            // A body that is not JSON, or has no string "error" property, keeps the generic status
            // message.
            try { msg = JsonDocument.Parse(body).RootElement.GetProperty("error").GetString() ?? msg; } catch { }
            throw new ApiException((int)res.StatusCode, msg);
        }
        // Case-insensitive matching lets camelCase JSON fill PascalCase properties.
        return JsonSerializer.Deserialize<T>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    async Task<HttpResponseMessage> Send(HttpRequestMessage r, CancellationToken ct = default,
        HttpCompletionOption opt = HttpCompletionOption.ResponseContentRead, bool noRedirect = false)
    {
        if (_insecure) throw new ApiException(0, $"The server address {_http.BaseAddress} isn't secure (https needed). Remove the \"Server\" override.");
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 20-second cap applies only when the whole body is buffered. Streaming calls get the
        // caller's token unchanged, so a long download is not cut off.
        if (opt == HttpCompletionOption.ResponseContentRead) cts.CancelAfter(TimeSpan.FromSeconds(20));
        // A cancellation the caller did not request is the 20-second cap firing and becomes "not
        // responding". A caller's own cancellation propagates unchanged.
        try { return await (noRedirect ? _noRedirect : _http).SendAsync(r, opt, opt == HttpCompletionOption.ResponseContentRead ? cts.Token : ct); }
        catch (HttpRequestException) { throw new ApiException(0, "Can't reach the Raldevex Labs server. Check your internet connection."); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new ApiException(0, "The Raldevex Labs server isn't responding."); }
    }

    public async Task<LoginResult> Login(string key, string hwid) =>
        await Read<LoginResult>(await Send(Req(HttpMethod.Post, "api/login", new { key, hwid, version = Updater.Current.ToString(3) })));

    public async Task<MeResult> Me() =>
        await Read<MeResult>(await Send(Req(HttpMethod.Get, "api/me")));

    public async Task<Dictionary<string, string>> KnownHashes(List<string> sha256) =>
        await Read<Dictionary<string, string>>(await Send(Req(HttpMethod.Post, "api/scan/hashes", new { sha256 })));

    public async Task<EngineLicResult> EngineLic() =>
        await Read<EngineLicResult>(await Send(Req(HttpMethod.Get, "api/engine-lic")));

    public async Task<List<ModInfo>> Mods()
    {
        var list = await Read<List<ModInfo>>(await Send(Req(HttpMethod.Get, "api/mods")));
        // One invalid entry fails the whole list, reported as an ApiException so callers handle a
        // single exception type.
        try { foreach (var m in list) m.Validate(); }
        catch (InvalidDataException ex) { throw new ApiException(0, ex.Message); }
        return list;
    }

    public async Task<KeyResult> ModKey(string id, Action<double>? preparing = null, CancellationToken ct = default)
    {
        // The 30-minute limit starts before the first request and is checked only after progress
        // is reported, so the last reading is still shown.
        var until = DateTime.UtcNow.AddMinutes(30);
        var res = await Send(Req(HttpMethod.Post, "api/mods/" + id + "/key"), ct);
        while (res.StatusCode == System.Net.HttpStatusCode.Accepted)
        {
            double p = 0;
            // A missing or non-numeric "progress" leaves p at 0.
            try { p = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct)).RootElement.GetProperty("progress").GetDouble(); }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) { }
            preparing?.Invoke(p);
            if (DateTime.UtcNow > until) throw new ApiException(0, "Preparing your copy of this mod takes too long. Try again later.");
            await Task.Delay(3000, ct);
            res = await Send(Req(HttpMethod.Post, "api/mods/" + id + "/key"), ct);
        }
        return await Read<KeyResult>(res);
    }

    /// <summary>
    /// A bare client with no base address or app headers, used for absolute storage links.
    /// </summary>
    static readonly HttpClient Plain = new() { Timeout = Timeout.InfiniteTimeSpan };

    const string StorageDown = "Can't reach the download storage. Check your internet connection and try again in a minute.";

    public async Task DownloadFile(string id, string dest, Action<long, long> progress, CancellationToken ct)
    {
        // Each attempt gets a fresh stall source linked to the user's token. An ApiException is
        // never retried. An IOException on the third attempt fails the filter and propagates.
        for (int attempt = 1; ; attempt++)
        {
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try { await DownloadOnce(id, dest, progress, stall); return; }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)          // the stall watchdog fired, retry
            {
                if (attempt == 3) throw new ApiException(0, "The download keeps stalling. Check your internet connection and try again.");
            }
            catch (IOException) when (!ct.IsCancellationRequested && attempt < 3)          // retry
            {
            }
        }
    }

    async Task<Uri?> StorageLink(string id, CancellationToken ct)
    {
        // With redirects off, a 3xx reply exposes the storage link, and a relative Location is
        // resolved against the server base. A 2xx reply returns null, meaning the server sends the
        // file itself.
        using var r = await Send(Req(HttpMethod.Get, "api/mods/" + id + "/file"), ct, HttpCompletionOption.ResponseHeadersRead, noRedirect: true);
        if ((int)r.StatusCode is >= 300 and < 400 && r.Headers.Location is { } loc)
            return loc.IsAbsoluteUri ? loc : new Uri(_http.BaseAddress, loc);
        // Read is used here only to throw the server's error.
        if (!r.IsSuccessStatusCode) await Read<object>(r);
        return null;
    }

    internal async Task<bool> FromStorage(string id, Uri link, string dest, Action<long, long> progress, CancellationTokenSource stall)
    {
        long total;
        // Asking for byte 0 alone must return 206, and Content-Range then carries the full size
        // (-1 if absent).
        using (var probe = new HttpRequestMessage(HttpMethod.Get, link) { Headers = { Range = new(0, 0) } })
        {
            try
            {
                using var b = await Plain.SendAsync(probe, HttpCompletionOption.ResponseHeadersRead, stall.Token);
                if (b.StatusCode != System.Net.HttpStatusCode.PartialContent) throw new IOException($"storage answered {(int)b.StatusCode}");
                total = b.Content.Headers.ContentRange?.Length ?? -1;
            }
            catch (HttpRequestException) { throw new ApiException(0, StorageDown); }
        }
        // The threshold is 2 × 16 MiB. A 40 MiB file goes parallel, while a 30 MiB file or an
        // unknown size returns false and is streamed in one pass.
        if (total <= 2L * Part) return false;

        // Disarms the 60-second watchdog armed by DownloadOnce, because DownloadParallel re-arms
        // its own.
        stall.CancelAfter(Timeout.InfiniteTimeSpan);
        await DownloadParallel(id, link, dest, total, progress, stall.Token);
        return true;
    }

    async Task DownloadOnce(string id, string dest, Action<long, long> progress, CancellationTokenSource stall)
    {
        // Bounds the link lookup and the response headers.
        stall.CancelAfter(TimeSpan.FromSeconds(60));
        var link = await StorageLink(id, stall.Token);
        HttpResponseMessage res;
        if (link == null) res = await Send(Req(HttpMethod.Get, "api/mods/" + id + "/file"), stall.Token, HttpCompletionOption.ResponseHeadersRead);
        else
        {
            if (await FromStorage(id, link, dest, progress, stall)) return;                 // no size or not big enough — take it in one go
            try { res = await Plain.GetAsync(link, HttpCompletionOption.ResponseHeadersRead, stall.Token); }
            catch (HttpRequestException) { throw new ApiException(0, StorageDown); }
        }
        using (res)
        {
        if (!res.IsSuccessStatusCode) await Read<object>(res);
        var total = res.Content.Headers.ContentLength ?? -1;
        long done = 0;
        using var src = await res.Content.ReadAsStreamAsync(stall.Token);
        // Create truncates, so a retry starts the file from zero.
        using var dst = System.IO.File.Create(dest);
        var buf = new byte[64 * 1024];
        int n;
        while ((n = await src.ReadAsync(buf, stall.Token)) > 0)
        {
            // Re-arming on every chunk means only 60 seconds without data cancels.
            stall.CancelAfter(TimeSpan.FromSeconds(60));
            await dst.WriteAsync(buf.AsMemory(0, n), stall.Token);
            done += n;
            progress(done, total);
        }
        }
    }

    /// <summary>
    /// Part is 16,777,216 bytes.
    /// </summary>
    const int Part = 16 << 20, Lanes = 6;

    internal async Task DownloadParallel(string id, Uri link, string dest, long total, Action<long, long> progress, CancellationToken user)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(user);
        var ct = stop.Token;
        // Preallocates total bytes. Lanes write at explicit offsets through RandomAccess, so they
        // share no file position.
        using var file = System.IO.File.OpenHandle(dest, FileMode.Create, FileAccess.Write, FileShare.None, FileOptions.Asynchronous, total);
        // next is the next unclaimed offset, done counts finished bytes, and shown is the last
        // count reported.
        long next = 0, done = 0, shown = 0;
        // Serialises Refresh. When several lanes fail on the same link, the first refetches it and
        // the rest see that link already differs from the one that failed and reuse the new one.
        var gate = new SemaphoreSlim(1, 1);

        // Refetch the link when storage cuts it off.
        async Task<Uri> Refresh(Uri failed)
        {
            await gate.WaitAsync(ct);
            try
            {
                if (link != failed) return link;
                link = await StorageLink(id, ct) ?? throw new ApiException(0, "Download link missing");
                return link;
            }
            finally { gate.Release(); }
        }

        async Task Lane()
        {
            var buf = new byte[64 * 1024];
            while (true)
            {
                // Interlocked.Add returns the new value, so subtracting Part gives this lane's
                // claimed start. For 40 MiB, the claims are 0, 16 and 32 MiB. The next claim, 48,
                // is at or past total and ends the lane.
                long p = Interlocked.Add(ref next, Part) - Part;
                if (p >= total) break;
                // Parts can finish faster than the bar repaints: report on whole megabytes only, or the bar jitters.
                long got = await Range(link, p);
                long now = Interlocked.Add(ref done, got), shown0 = Volatile.Read(ref shown);
                if (now - shown0 >= 1 << 20 || now == total) { Interlocked.Exchange(ref shown, now); progress.Invoke(now, total); }
            }

            async Task<long> Range(Uri src, long from)
            {
                // The last part is shorter, for example 8 MiB of a 40 MiB file.
                long asked = Math.Min(Part, total - from);
                for (int attempt = 1; ; attempt++)
                {
                    long got = 0; bool begun = false;
                    try
                    {
                        using var req = new HttpRequestMessage(HttpMethod.Get, src);
                        // Range ends are inclusive, hence the -1.
                        req.Headers.Range = new(from, from + asked - 1);
                        // stop is shared, so data arriving in any lane keeps every lane alive.
                        // Sixty seconds with no lane receiving anything cancels them all.
                        stop.CancelAfter(TimeSpan.FromSeconds(60));
                        using var res = await Plain.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                        if (res.StatusCode != System.Net.HttpStatusCode.PartialContent) throw new IOException($"storage answered {(int)res.StatusCode}");
                        await using var body = await res.Content.ReadAsStreamAsync(ct);
                        long at = from;
                        while (got < asked)
                        {
                            int n = await body.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, asked - got)), ct);
                            if (n == 0) break;                              // ends early on storage going away: falls to the shortfall check
                            begun = true;
                            stop.CancelAfter(TimeSpan.FromSeconds(60));
                            await RandomAccess.WriteAsync(file, buf.AsMemory(0, n), at, ct);
                            at += n; got += n;
                        }
                    }
                    catch
                    {
                        // Only the part at offset 0 refetches the link after an error. Any other
                        // part rethrows, and its lane then cancels the rest.
                        if (from != 0 || user.IsCancellationRequested) throw;
                        src = await Refresh(src);
                        got = 0;
                    }
                    if (got == asked) return got;
                    // Retries only if bytes had arrived or this is the first part, up to three
                    // attempts.
                    if ((begun || from == 0) && attempt < 3) continue;              // the connection broke: ask again for what's missing
                    throw new ApiException(0, "The download keeps stalling. Check your internet connection and try again.");
                }
            }
        }

        // A failing lane cancels stop so the other lanes end promptly instead of running on.
        var lanes = Enumerable.Range(0, Lanes).Select(_ => Task.Run(async () =>
        {
            try { await Lane(); }
            catch { stop.Cancel(); throw; }
        })).ToArray();
        try { await Task.WhenAll(lanes); }
        catch when (!user.IsCancellationRequested)
        {
            // The other lanes usually die of the resulting cancellation, so the first fault that
            // is not a cancellation is taken as the cause.
            var e = lanes.Where(t => t.IsFaulted).Select(t => t.Exception!.InnerException!).Where(x => x is not OperationCanceledException).FirstOrDefault()
                ?? lanes.Select(t => t.Exception?.InnerException).FirstOrDefault(x => x != null);
            // An IOException is retried by DownloadFile. Storage transport errors and stalls
            // become ApiException, which is not retried.
            throw e is HttpRequestException ? new ApiException(0, StorageDown)
                : e as ApiException
                ?? (Exception)(e is OperationCanceledException || e == null ? new ApiException(0, "The download keeps stalling. Check your internet connection and try again.") : new IOException(e.Message, e));
        }
        // Guarantees a final full report even when the last in-lane report was skipped.
        progress(total, total);
    }
}
