namespace TellaNex;

using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// Measures how fast the game runs, using PresentMon, Intel's open
/// frame-time recorder (github.com/GameTechDev/PresentMon), embedded in the
/// app, checksum-verified, never downloaded.
///
/// Time-based: the recorder watches the game for exactly <see cref="Seconds"/>
/// seconds (after a <see cref="StartDelay"/> so launch hitches are not
/// counted) instead of waiting for a number of frames. That is what makes a
/// before/after pair comparable.
/// </summary>
public static class Benchmark {
    // sha256 of the embedded PresentMon.exe
    const string PresentMonSha256 = "B2A706BC6AD475749E3B7E3409263AA1E6906D45BDCF993F6DBC0F660188F1AF";

    /// <summary>How long the recording lasts, in seconds.</summary>
    public const int Seconds = 60;
    public const int StartDelay = 10;

    static string BenchDir => Path.Combine(OptimizerAdmin.AdminDir, "bench");
    static string StorePath => Path.Combine(Local.Dir, "benchmark.json");

    /// <summary>Turns recorded frame times (ms) into average FPS, the 1 % and
    /// 0.1 % lows (how fast the slowest frames were), stutters and a graph.
    /// Fewer than 30 frames is not a measurement.</summary>
    public static BenchRun Compute(IReadOnlyList<double> ms) {
        // Frames of 0 ms or of 10 s and longer are dropped before any statistic, including the
        // 30-frame minimum.
        double[] f = ms.Where(x => x > 0 && x < 10000).ToArray();   // a stalled loading screen is not a frame
        if (f.Length < 30) throw new InvalidOperationException($"Only {f.Length} frames were recorded — was the game in the foreground the whole time?");
        double total = f.Sum();
        double[] worst = f.OrderByDescending(x => x).ToArray();

        // Turns the average of the slowest share of frames back into FPS, always using at least
        // one frame. With 6000 frames and 0.001, it averages the 6 worst frames.
        double LowFps(double share) => 1000.0 / worst.Take(Math.Max(1, (int)Math.Ceiling(f.Length * share))).Average();

        // Stutters are judged against the frames around them, not the overall
        // average: a sudden pause is a defect; steadily dropping from 300 to
        // 200 FPS as the scene builds up is not.
        int stutters = 0;
        // Each frame is compared with the median of a window of up to 61 frames, starting 30
        // frames back. Near the ends the window is shorter and one-sided.
        for (int i = 0; i < f.Length; i++) {
            double[] w = f.Skip(Math.Max(0, i - 30)).Take(61).OrderBy(x => x).ToArray();
            // The upper median, which is the middle element of the sorted window. With an even
            // count it takes the higher of the two middle values.
            double roll = w[w.Length / 2];
            // A stutter has to be both twice the local median and more than 8 ms above it. At 300
            // FPS (3.3 ms), a 7 ms frame is twice the median but only 3.7 ms above it, so it does
            // not count.
            if (f[i] > 2 * roll && f[i] - roll > 8) stutters++;
        }

        double[] graph = new double[150];
        for (int b = 0; b < graph.Length; b++) {
            // Buckets split the frames evenly by integer division, and each bucket holds at least
            // one frame. With fewer than 150 frames some buckets repeat a frame, and the last one
            // may reach past the end, where Skip/Take just returns fewer.
            int from = b * f.Length / graph.Length, to = Math.Max(from + 1, (b + 1) * f.Length / graph.Length);
            // Each graph point is the worst frame in its bucket, so a short hitch stays visible
            // after downsampling.
            graph[b] = f.Skip(from).Take(to - from).Max();
        }

        // A locked limit makes every run identical: something to say out loud.
        double msMedian = f.OrderBy(x => x).ElementAt(f.Length / 2);
        double fpsMedian = 1000.0 / msMedian;
        // The median FPS must be within 1.5 % of a common limit to count as capped. For example,
        // 59.3 FPS matches 60. If nothing matches, the result is 0.
        int capped = new[] { 30, 50, 60, 72, 75, 90, 100, 120, 144, 165, 170, 180, 200, 240, 280, 360 }
            .FirstOrDefault(c => Math.Abs(c - fpsMedian) <= c * 0.015);
        // Counts as locked only when at least 90 % of frames are within 3 % of the median frame
        // time. Without this, a steady median near 60 FPS would be mistaken for a cap.
        bool locked = f.Count(x => Math.Abs(x - msMedian) <= msMedian * 0.03) >= f.Length * 0.9;
        return new BenchRun {
            Seconds = total / 1000.0,
            Frames = f.Length,
            Avg = f.Length / (total / 1000.0),
            Low1 = LowFps(0.01),
            Low01 = LowFps(0.001),
            Stutters = stutters,
            Graph = graph,
            CappedAt = locked ? capped : 0,
        };
    }

    /// <summary>PresentMon's CSV split by the swap chain that produced each
    /// frame; only the busiest swap chain is measured, so frames rendered into
    /// a second swap chain (a video, say) are not counted as gameplay.</summary>
    public static List<double> ParseCsv(IEnumerable<string> lines) {
        var e = lines.GetEnumerator();
        if (!e.MoveNext()) return new();
        var head = e.Current.Split(',').Select(h => h.Trim().ToLowerInvariant()).ToList();
        int ms = head.IndexOf("msbetweenpresents");
        // The fallback column is used only when the first one is missing.
        if (ms < 0) ms = head.IndexOf("frametime");
        int swap = head.IndexOf("swapchainaddress");
        if (ms < 0) throw new InvalidDataException("PresentMon CSV has no frame time column.");
        var groups = new Dictionary<string, List<double>>();
        while (e.MoveNext()) {
            var col = e.Current.Split(',');
            // Parsed with the invariant culture, so a comma decimal locale cannot misread the CSV.
            // Rows that are too short or not numeric are skipped.
            if (col.Length > ms && double.TryParse(col[ms], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v)) {
                string key = swap >= 0 && col.Length > swap ? col[swap] : "";
                if (!groups.TryGetValue(key, out var list)) groups[key] = list = new();
                list.Add(v);
            }
        }
        // When two swap chains have the same count, the first one in dictionary order wins. With
        // no swap-chain column, all frames share one empty key.
        return groups.Count == 0 ? new() : groups.Values.OrderByDescending(l => l.Count).First();
    }

    static double Median(IEnumerable<double> v) { var s = v.OrderBy(x => x).ToArray(); return s.Length % 2 == 1 ? s[s.Length / 2] : (s[s.Length / 2 - 1] + s[s.Length / 2]) / 2; }

    /// <summary>Run-to-run spread of one group, as half the full range over the
    /// median: a verdict inside that is not a verdict.</summary>
    static double Spread(double[] v) => v.Length < 2 ? 0.05 : (v.Max() - v.Min()) / 2 / Math.Max(1e-9, Median(v));

    /// <summary>One verdict row per measurement: average FPS and the 1 % and
    /// 0.1 % lows are better when higher, stutters per minute when lower.
    /// <c>note</c> warns about locked FPS, runs of different things and
    /// changed graphics settings between the groups.</summary>
    public static List<BenchRow> Compare(IReadOnlyList<BenchRun> before, IReadOnlyList<BenchRun> after, out string note) {
        var rows = new List<BenchRow>();
        note = "";
        if (before.Count == 0 || after.Count == 0) return rows;
        foreach (var (name, tip, pick, higher, floor) in new (string, string, Func<BenchRun, double>, bool, double)[] {
            ("Average FPS", "Frames shown per second, on average.", r => r.Avg, true, 0.03),
            ("1% low FPS", "How fast the slowest 1 % of frames were. Higher = smoother.", r => r.Low1, true, 0.03),
            ("0.1% low FPS", "The slowest 0.1 % of frames: the worst hitches.", r => r.Low01, true, 0.05),
            ("Stutters per minute", "A frame more than twice as slow as the ones around it. Lower = better.", r => r.Stutters * Seconds / Math.Max(1.0, r.Seconds), false, 0.30),
        }) {
            double[] b = before.Select(pick).ToArray(), a = after.Select(pick).ToArray();
            double mb = Median(b), ma = Median(a);
            double noise = Math.Max(floor, Math.Max(Spread(b), Spread(a)));   // the group that wobbled more sets the bar, never less than the usual floor
            // With a before-median of about 0, any nonzero after-value counts as a 100 % change.
            double change = mb < 1e-9 ? (ma < 1e-9 ? 0 : 1) : (ma - mb) / mb;
            // stutters also need to differ by at least two per minute, so a
            // 3 → 4 step cannot pass as "clear"
            bool real = Math.Abs(change) > noise && (higher || Math.Abs(ma - mb) >= 2);
            // The direction of "better" flips for stutters, where lower is better.
            bool better = higher ? change > 0 : change < 0;
            rows.Add(new(name, tip, $"{mb:F1} → {ma:F1}   " + (real ? $"{change:+0.0%;-0.0%}  {(better ? "better" : "worse")}" : $"{change:+0.0%;-0.0%}  within noise"), !real ? "InkSoft" : better ? "Ok" : "Bad"));
        }
        var capped = before.Concat(after).Where(r => r.CappedAt > 0).Select(r => r.CappedAt).Distinct().ToList();
        if (capped.Count > 0) note = $"⚠ FPS was locked at {string.Join(" / ", capped)} in some runs (FPS limit or V-Sync): those runs can't show a difference. Turn the limit off (game / graphics mod / NVIDIA max frame rate), Clear results and measure again. ";
        var all = before.Concat(after).ToList();
        if (all.Select(r => r.Game).Distinct().Count() > 1)
            note += "⚠ These runs measured different things (GTA V benchmark and a game you played): only compare like with like — Clear and measure again. ";
        else if (all.Select(r => r.Settings ?? "").Distinct().Count() > 1)
            note += "⚠ GTA V used different graphics settings in some runs (it lowers them itself when video memory is short): those runs aren't comparable. ";
        double spreadMax = new[] { Spread(before.Select(r => r.Avg).ToArray()), Spread(after.Select(r => r.Avg).ToArray()) }.Max();
        note += $"{before.Count} run(s) before, {after.Count} after. "
              + (before.Count < 3 || after.Count < 3 ? "Do 3 runs each (same spot, same time of day) before trusting this — fewer runs can't show the normal run-to-run variation. " : "")
              + $"Run-to-run variation of average FPS here: about ±{Math.Max(0.03, spreadMax):P0}; changes inside that are not proven.";
        return rows;
    }

    public static List<BenchRun> Load() {
        try { return File.Exists(StorePath) ? JsonSerializer.Deserialize<List<BenchRun>>(File.ReadAllText(StorePath)) ?? new() : new(); } catch { return new(); }
    }

    static void Save(List<BenchRun> runs) {
        Directory.CreateDirectory(Local.Dir);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(runs, new JsonSerializerOptions { WriteIndented = true }));
    }

    // Read without Load's fallback: a locked or damaged file throws instead of being overwritten.
    public static void Add(BenchRun run) { var runs = File.Exists(StorePath) ? JsonSerializer.Deserialize<List<BenchRun>>(File.ReadAllText(StorePath)) ?? new() : new(); runs.Add(run); Save(runs); }
    public static void Clear() { try { File.Delete(StorePath); } catch { } }

    /// <summary>The watched game: the running game that uses the most
    /// memory.</summary>
    public static (int Pid, string Name)? FindGame() {
         var p = Optimizer.RunningGames(Optimizer.Games)
            .OrderByDescending(p => { try { return p.WorkingSet64; } catch { return 0L; } }).FirstOrDefault();
        return p == null ? null : (p.Id, p.ProcessName);
    }

    /// <summary>Records the game for <see cref="Seconds"/> seconds, then saves
    /// and returns the result. Needs admin rights (PresentMon talks to the
    /// display driver); Windows asks once.</summary>
    public static (BenchRun? Run, string? Error) Measure(int pid, string game, string label) {
        string uid = Guid.NewGuid().ToString("N");
        string bundle = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Raldevex Labs", "runtime");
        // cmd sets the bundle extraction folder under Program Files for the elevated copy of this
        // executable, then starts it in helper mode. The arguments must match what RunHelper
        // checks.
        string args = $"/d /s /c \"set \"DOTNET_BUNDLE_EXTRACT_BASE_DIR={bundle}\" && \"{Environment.ProcessPath}\" --bench-admin {pid} {Seconds} {StartDelay} {uid}\"";
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), args) {
            UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
        };
        using var stopLoad = new CancellationTokenSource();
        var load = Task.Run(() => Health.Sample(pid, Seconds, StartDelay, stopLoad.Token));
        int code;
        try {
            using var proc = Process.Start(psi)!;
            proc.WaitForExit();
            code = proc.ExitCode;
        } catch (Win32Exception e) when (e.NativeErrorCode == 1223) {
            stopLoad.Cancel();
            return (null, "Cancelled — measuring needs admin permission.");
        }
        LoadSummary? summary = null;
        if (code != 0) stopLoad.Cancel();   // the helper is gone: no reason to finish the sample
        // Waiting for the sampler is bounded, so a finished or failed helper
        // is not kept on the screen; cancelling is answered immediately.
        try { if (load.Wait(TimeSpan.FromSeconds(20))) summary = load.Result; else stopLoad.Cancel(); } catch { }

        string csv = Path.Combine(BenchDir, $"bench_{uid}.csv");
        // Exit codes come from RunHelper: 5 when the folder lock fails, 3 when the recorder
        // resource is missing or fails its hash check, and anything else non-zero.
        if (code != 0 || !File.Exists(csv))
            return (null, code switch {
                5 => "Windows or your antivirus refused to protect Raldevex Labs' folder in ProgramData, so the recorder wasn't started (safety). Allow PELSAREX.exe in your antivirus, or start GTA V's own benchmark instead (close the game, then Measure).",
                3 => "The built-in recorder failed its integrity check.",
                _ => "The recorder did not produce a result (the game closed, or admin helper failed).",
            });

        try {
            var run = Compute(ParseCsv(File.ReadLines(csv)));
            run.Id = uid; run.Label = label; run.Game = game; run.When = DateTime.Now;
            run.Load = summary;
            Add(run);
            return (run, null);
        } catch (Exception e) when (e is InvalidOperationException or InvalidDataException or IOException) {
            return (null, e.Message);
        }
    }

    /// <summary>Elevated half of <see cref="Measure"/>: records the chosen
    /// process for the fixed duration — bounded, so neither PresentMon nor
    /// this process can be left behind holding the ETW session.</summary>
    public static int RunHelper(string[] a) {
        // A guid, a duration, a start delay and the game's own pid are all
        // that is passed, every value checked against its range (the pid has
        // to belong to a running process), and the recorder is a verified copy
        // of the one embedded in this file.
        if (a.Length != 5 || !int.TryParse(a[1], out int pid) || pid <= 0 || !int.TryParse(a[2], out int n)
            || n < StartDelay || n > 180 || !int.TryParse(a[3], out int settle) || settle is < 0 or > 30
            || !Regex.IsMatch(a[4], "^[0-9a-f]{32}$")) return 2;
        // The pid must belong to a live process at the moment of the check.
        try { Process.GetProcessById(pid).Dispose(); } catch { return 2; }
        // The folders are locked before anything is written into them. If that fails, the helper
        // returns 5 and the recorder is never started.
        if (!OptimizerAdmin.LockDir(OptimizerAdmin.AdminDir) || !OptimizerAdmin.LockDir(BenchDir)) return 5;
        // Old CSVs are removed so a stale file cannot be read as this run's result.
        foreach (var f in Directory.GetFiles(BenchDir, "bench_*.csv")) { try { File.Delete(f); } catch { } }

        byte[] exe;
        using (var s = typeof(Benchmark).Assembly.GetManifestResourceStream("PresentMon.exe")) {
            if (s == null) return 3;
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            exe = ms.ToArray();
        }
        // The embedded bytes are hashed before anything is written to disk. On a mismatch the
        // helper returns 3.
        if (!Convert.ToHexString(SHA256.HashData(exe)).Equals(PresentMonSha256, StringComparison.OrdinalIgnoreCase)) return 3;

        string tool = Path.Combine(BenchDir, "PresentMon.exe");
        string csv = Path.Combine(BenchDir, $"bench_{a[4]}.csv");
        // The old copy is replaced, so the file that runs is the one just verified in memory.
        try { File.Delete(tool); } catch { }
        File.WriteAllBytes(tool, exe);

        using var p = Process.Start(new ProcessStartInfo(tool,
            $"--v1_metrics --process_id {pid} --delay {settle} --timed {n} --terminate_after_timed --no_console_stats --session_name RaldevexLabsBench --stop_existing_session --output_file \"{csv}\"") {
            UseShellExecute = false, CreateNoWindow = true,
        })!;
        // Waits for the delay plus the recording time plus 45 s, then kills the recorder and
        // returns 4.
        if (!p.WaitForExit((settle + n + 45) * 1000)) {
            try { p.Kill(); } catch { }
            return 4;
        }
        // An empty or missing CSV also counts as failure (4).
        return File.Exists(csv) && new FileInfo(csv).Length > 0 ? 0 : 4;
    }
}

public class BundleItem : INotifyPropertyChanged {
    static readonly (string Id, string Name, string Tagline, string Description, string[] Ids)[] Defs = {
        ("spring_bloom", "Spring Bloom Bundle", "Petalfall + Bloomvale",
         "Every tree turns into pink blossom with falling petals, and the whole map becomes a fresh green valley with pink shrubs, petal-covered grass and mossy rocks, near and far. Made to be used together. Comes with the Spring Bloom look: ReShade with the Aether Visual preset made for this bundle (a ReShade setup you already have is backed up and comes back when you remove it).",
         new[] { "sakura", "sandy_hijau", "spring_bloom_look" }),
        ("autumn", "Autumn Bundle", "CRIMSON + Amberglen",
         "The whole map turns to autumn: crimson, deep red, orange and golden maple trees with slowly falling maple leaves, and golden-orange grass, autumn shrubs and warm earth tracks everywhere, near and far. Made to be used together.",
         new[] { "crimson", "amberglen" }),
        // Two mods and the add-on that joins them.
        ("bloomvale_onyx", "Bloomvale + Onyx Streets", "Add On",
         "Bloomvale, Onyx Streets and the Add On that joins them. Install all three: the whole desert turns green and every road becomes dark Onyx asphalt, inside towns too.",
         new[] { "sandy_hijau", "onyx", "bloomvale_onyx" }),
        // A mod and its add-on, meant to be used together.
        ("panorama_partikel", "Panorama + Particles", "Panorama Visual + its Particles add-on",
         "Panorama Visual's new sky and weather (its own timecycle, rain, storms, fog, snow, wet roads, starry nights) with the new fire, explosions and smoke of its add-on, Panorama Visual Particles. Made to be used together; each stays its own file.",
         new[] { "panorama_visual", "partikel" }),
    };

    public static List<BundleItem> From(IEnumerable<ModItem> items, IReadOnlyCollection<ModInfo> catalog) {
        var res = new List<BundleItem>();
        foreach (var (id, name, tag, desc, ids) in Defs) {
            var mods = ids.Select(id => items.FirstOrDefault(i => i.Info.Id == id)).ToList();
            // A bundle is listed only when every member is present. Missing ids ending in "_look"
            // are allowed and simply left out.
            if (!mods.Zip(ids).Any(p => p.First == null && !p.Second.EndsWith("_look"))) { // the look rides a ReShade mod: shown by that card's Look strip, not a bundle entry
                mods.RemoveAll(m => m == null);
                res.Add(new BundleItem {
                    Id = id, Name = name, Tagline = tag, Description = desc, Mods = mods,
                    Banner = Image("bundle_" + id),
                    TotalSize = mods.Sum(m => m.Info.Size + catalog.Where(c => m.Info.Companions.Contains(c.Id)).Sum(c => c.Size)),
                });
            }
        }
        return res;
    }

    static ImageSource? Image(string name) {
        try { return ModItem.Picture($"pack://application:,,,/img/{name}.jpg", 1600); }
        catch (IOException) { return null; }
    }

    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Tagline { get; init; } = "";
    public string Description { get; init; } = "";
    public List<ModItem> Mods { get; init; } = new();
    public bool Busy => Mods.Any(m => m.Busy);
    public bool Contains(string id) => Mods.Any(m => m.Info.Id == id);
    public string CountText {
        get {
            int look = Mods.Count(m => m.Info.IsReShade);
            return look > 0 ? $"{Mods.Count - look} mods and a ReShade look, each one installs on its own." : $"{Mods.Count} mods, each one installs on its own as a separate file.";
        }
    }
    /// <summary>
    /// Because of operator precedence this means (ReShade and ends with _look) or category addon,
    /// and in either case the id must belong to some bundle.
    /// </summary>
    public static bool IsBundleLook(ModInfo m) => (m.IsReShade && m.Id.EndsWith("_look") || m.Category == "addon") && Defs.Any(d => d.Ids.Contains(m.Id));
    public ImageSource? Banner { get; init; }
    public long TotalSize { get; init; }
    public string SizeText => ModItem.SizeText(TotalSize);

    public event PropertyChangedEventHandler? PropertyChanged;
    List<Shot>? _shots;
    public List<Shot> Shots => _shots ??= Gallery.For(this);
    int _index;
    public int Index {
        get => _index;
        set {
            // With no shots the setter does nothing, so Index stays 0 and Current is null.
            if (Shots.Count == 0) return;
            // Wraps any integer into range, negatives included. For example, -1 with 4 shots gives
            // 3.
            _index = ((value % Shots.Count) + Shots.Count) % Shots.Count;
            foreach (var p in new[] { nameof(Index), nameof(Current), nameof(Counter), nameof(Dots), nameof(CaptionVisibility) })
                PropertyChanged?.Invoke(this, new(p));
        }
    }
    public Shot? Current => Shots.Count == 0 ? null : Shots[_index];
    public string Counter => $"{_index + 1} / {Shots.Count}";
    // The photo's own caption is shown only when it differs from the
    // bundle's name.
    public Visibility CaptionVisibility => Current is { Caption: var c } && c != Name ? Visibility.Visible : Visibility.Collapsed;
    public List<bool> Dots => Shots.Select((_, i) => i == _index).ToList();
    public Visibility CarouselVisibility => Shots.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
}
