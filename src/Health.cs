/*
 * Reads NVIDIA GPU inventory and samples system load during a game run by starting nvidia-smi and
 * typeperf, then reduces the samples to headline numbers. GpuRows queries nvidia-smi once for
 * per-card fields, plus a memory dump for BAR1 size, and turns each card into check rows. Sample
 * waits for a PresentMon process, then runs typeperf and a once-per-second nvidia-smi loop side by
 * side for the same number of seconds and hands both results to Summarise. Every external call
 * goes through Run, whose null result means no usable data.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace TellaNex;

/// <summary>PC engine health + under-load watcher.</summary>
public static class Health {
    /// <summary>
    /// nvidia-smi is looked for only in the system directory; when it is absent, Run returns null
    /// before starting anything.
    /// </summary>
    private static string NvidiaSmi => Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe");

    /// <summary>Run a command, return stdout (null if nothing usable came back).</summary>
    private static string? Run(string exe, string args, int timeoutMs = 8000) {
        if (!File.Exists(exe)) return null;
        try {
            var psi = new ProcessStartInfo(exe, args) {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
            };
            using var p = Process.Start(psi)!;
            // Reading stdout is started before WaitForExit, so the child can keep writing while
            // the wait runs.
            var outTask = p.StandardOutput.ReadToEndAsync();
            // On timeout the process is killed and any partial output is dropped.
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return null; }
            return p.ExitCode == 0 ? outTask.Result : null;
        } catch { return null; }
    }

    /// <summary>
    /// Text that does not parse gives -1, the missing-value marker that callers filter with &gt; 0
    /// or &gt;= 0; invariant culture keeps "12.5" readable on any locale.
    /// </summary>
    private static double D(string s) =>
        double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : -1;

    /// <summary>GPU inventory rows (VRAM / PCIe / ReBAR / power limit), per card.</summary>
    public static List<PcCheck.Row> GpuRows() {
        var rows = new List<PcCheck.Row>();
        var q = Run(NvidiaSmi,
            "--query-gpu=name,memory.total,pcie.link.gen.max,pcie.link.width.current,pcie.link.width.max,power.limit,power.default_limit,temperature.gpu --format=csv,noheader,nounits");
        if (q is null) return rows;
        var bars = Regex.Matches(Run(NvidiaSmi, "-q -d MEMORY") ?? "",
                @"BAR1 Memory Usage\s+Total\s*:\s*(\d+)\s*MiB")
            .Select(m => D(m.Groups[1].Value)).ToList();
        int i = 0;
        foreach (var raw in q.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
            var f = raw.Split(',');
            if (f.Length < 8) continue;
            var name = Regex.Replace(f[0].Trim(), "NVIDIA |GeForce ", "");
            double vram = D(f[1]), pcieGen = D(f[2]), width = D(f[3]), widthMax = D(f[4]);
            double plim = D(f[5]), pdef = D(f[6]), temp = D(f[7]);
            double bar = i < bars.Count ? bars[i] : -1; i++;
            // memory.total comes in MiB because of nounits, so 24564 / 1024 prints as 24 GB.
            rows.Add(new PcCheck.Row("GPU · " + name, $"✓ {vram / 1024:F0} GB VRAM · {temp:F0} °C now", "Ok"));
            // The link only warns when both widths are known and the current one is lower, e.g. x8
            // of x16; if either width is -1 the Ok row is shown.
            rows.Add(width > 0 && widthMax > 0 && width < widthMax
                ? new PcCheck.Row("GPU PCIe link", $"⚠ x{width:F0} of x{widthMax:F0} (PCIe {pcieGen:F0}.0)", "Warn",
                    "Measured at idle. If a Benchmark run also shows it under load: put the card in the top long slot, reseat it, and avoid riser cables or x4/x8 slots.")
                : new PcCheck.Row("GPU PCIe link", $"✓ x{width:F0} (PCIe {pcieGen:F0}.0)", "Ok"));
            // BAR counts as on when the BAR1 aperture covers at least 90% of VRAM: with 24564 MiB
            // it needs 22107.6 MiB or more, so a 256 MiB BAR1 reports off.
            if (bar > 0)
                rows.Add(bar >= vram * 0.9
                    ? new PcCheck.Row("Resizable BAR", "✓ on", "Ok")
                    : new PcCheck.Row("Resizable BAR", "⚠ off", "Warn",
                        "Resizable BAR (Re-Size BAR + Above 4G Decoding in BIOS, CSM off) helps some games on RTX 30/40/50. Turn it on only if your BIOS offers it — gains vary per game."));
            // Only a limit lowered below the card's default is flagged.
            if (plim > 0 && pdef > 0 && plim < pdef * 0.95)
                rows.Add(new PcCheck.Row("GPU power limit", $"⚠ {plim:F0} W of {pdef:F0} W", "Warn",
                    "Someone lowered the card's power limit (MSI Afterburner, NVIDIA App…). That caps FPS; set it back to 100 % if you didn't mean it."));
        }
        // The list is empty when the inventory query returns nothing.
        return rows;
    }

    // ----------------------------------------------------- sampler

    /// <summary>GPU-usage / CPU-busy / busiest-core / clock / thermal samples taken
    /// for `seconds` seconds, summarised when done. Waits up to 180 s for
    /// `PresentMon` to appear, then `startDelay` seconds before sampling.
    /// `gamePid` scopes the GPU-usage counter to the game's own process instances.</summary>
    public static LoadSummary? Sample(int gamePid, int seconds, int startDelay, CancellationToken stop) {
        var started = DateTime.Now;
        // Polls every 250 ms and returns null on cancellation or after 180 s without PresentMon.
        while (Process.GetProcessesByName("PresentMon").Length == 0) {
            if (stop.IsCancellationRequested || DateTime.Now - started > TimeSpan.FromSeconds(180)) return null;
            Thread.Sleep(250);
        }
        // WaitOne returns true if cancellation arrives during the delay, which aborts before any
        // sampling.
        if (stop.WaitHandle.WaitOne(TimeSpan.FromSeconds(startDelay))) return null;
        // A GUID in the name keeps concurrent runs from sharing a file; the finally below deletes
        // it.
        var csv = Path.Combine(Path.GetTempPath(), $"pj_load_{Guid.NewGuid():N}.csv");
        // The pid_{gamePid}*engtype_3D wildcard can match several 3D engine instances of the game;
        // Processor Information(*) yields per-core columns plus _Total, which Summarise tells
        // apart.
        var counters =
            $"\"\\GPU Engine(pid_{gamePid}*engtype_3D)\\Utilization Percentage\" " +
            "\"\\Processor Information(*)\\% Processor Time\" " +
            "\"\\Processor Information(_Total)\\% Processor Performance\" " +
            "\"\\Processor Information(_Total)\\% Performance Limit\"";
        // -si 1 -sc seconds takes one sample per second; the data is read from the -o file, not
        // stdout, and the timeout leaves 30 s of headroom.
        var typeperf = Task.Run(() => Run(Path.Combine(Environment.SystemDirectory, "typeperf.exe"),
            $"{counters} -si 1 -sc {seconds} -f CSV -o \"{csv}\" -y", (seconds + 30) * 1000));
        var nvTask = Task.Run(() => NvidiaLoop(seconds, stop));
        // typeperf is waited on first, then Result blocks until the nvidia-smi loop has finished
        // as well.
        typeperf.Wait();
        var nv = nvTask.Result;
        try {
            // A missing file becomes an empty list, which Summarise turns into -1 medians and zero
            // samples.
            var lines = File.Exists(csv) ? File.ReadAllLines(csv).ToList() : new List<string>();
            return Summarise(lines, nv);
        } finally { try { File.Delete(csv); } catch { } }
    }

    private static List<string[]> NvidiaLoop(int seconds, CancellationToken stop) {
        var rows = new List<string[]>();
        if (!File.Exists(NvidiaSmi)) return rows;
        // At most one query per second for seconds iterations, stopping early on cancellation.
        for (int i = 0; i < seconds && !stop.IsCancellationRequested; i++) {
            var t0 = DateTime.Now;
            var o = Run(NvidiaSmi,
                "--query-gpu=temperature.gpu,clocks.gr,pcie.link.width.current,pcie.link.width.max,clocks_event_reasons.hw_slowdown,clocks_event_reasons.sw_thermal_slowdown,clocks_event_reasons.hw_thermal_slowdown,clocks_event_reasons.hw_power_brake_slowdown " +
                "--format=csv,noheader,nounits", 3000);
            // Only the first output line, the first GPU, is kept.
            if (o is not null)
                rows.Add(o.Split('\n', StringSplitOptions.RemoveEmptyEntries)[0].Split(',')
                    .Select(x => x.Trim()).ToArray());
            // Sleeping only the rest of the second keeps the cadence near 1 s; a query slower than
            // that gets no sleep.
            var rest = TimeSpan.FromSeconds(1) - (DateTime.Now - t0);
            if (rest > TimeSpan.Zero) Thread.Sleep(rest);
        }
        return rows;
    }

    /// <summary>
    /// Sorts the caller's list in place; [3,1,2,4] gives (2+3)/2 = 2.5, and an empty list gives -1.
    /// </summary>
    private static double Median(List<double> v) {
        if (v.Count == 0) return -1;
        v.Sort();
        return v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2;
    }

    /// <summary>typeperf + nvidia-smi rows → headline numbers.
    /// Testable without any live counters.</summary>
    public static LoadSummary Summarise(List<string> typeperf, List<string[]> nv) {
        // typeperf CSV is always quoted ("a","b","c"): strip the outer quotes, then split
        // on the whole "," separator string, not on a char set, so commas inside a cell survive.
        static List<string> Cells(string s) =>
            s.Trim().Trim('"').Split("\",\"").ToList();
        var use = new List<double>(); var busiest = new List<double>(); var perf = new List<double>();
        int thrSamples = 0, pSamples = 0;
        if (typeperf.Count > 1) {
            var hdr = Cells(typeperf[0]);
            // Every GPU Engine column is kept because the wildcard can expand to several
            // instances.
            var gpu3d = hdr.Select((h, idx) => (h, idx)).Where(x => x.h.Contains(@"\GPU Engine(", StringComparison.OrdinalIgnoreCase)).Select(x => x.idx).ToList();
            var cores = hdr.Select((h, idx) => (h, idx)).Where(x => x.h.Contains(@"% Processor Time") && !x.h.Contains("_Total")).Select(x => x.idx).ToList();
            int perfIdx = hdr.FindIndex(h => h.Contains(@"(_Total)\% Processor Performance"));
            int limitIdx = hdr.FindIndex(h => h.Contains(@"(_Total)\% Performance Limit"));
            foreach (var r in typeperf.Skip(1)) {
                var c = Cells(r);
                // pSamples counts only rows with as many cells as the header, so it is the
                // denominator for the throttle share.
                if (c.Count != hdr.Count) continue;   // blank/partial row
                pSamples++;
                // A header index of -1 (column not found) reads as -1, which the checks below
                // treat as missing.
                double n3d(int i) => i >= 0 && i < c.Count ? D(c[i]) : -1;
                // Instances are summed with negatives as 0 and capped at 100, so 60 and 55 give
                // 100.
                if (gpu3d.Count > 0) use.Add(Math.Min(100, gpu3d.Sum(i => Math.Max(0, n3d(i)))));
                if (cores.Count > 0) busiest.Add(Math.Min(100, cores.Max(n3d)));
                double pp = n3d(perfIdx); if (pp >= 0) perf.Add(pp);
                double pl = n3d(limitIdx);
                // A sample counts as throttled when the performance limit is known and below 99.
                if (pl >= 0 && pl < 99) thrSamples++;
            }
        }
        // Field positions follow the query order in NvidiaLoop; rows with fewer than eight fields
        // are ignored.
        var temps = nv.Where(r => r.Length >= 8).Select(r => RoundInt(r[0])).Where(x => x > 0).ToList();
        var clocks = nv.Where(r => r.Length >= 8).Select(r => D(r[1])).Where(x => x > 0).ToList();
        var widths = nv.Where(r => r.Length >= 8).Select(r => D(r[2])).Where(x => x > 0).ToList();
        int wMax = nv.Where(r => r.Length >= 8).Select(r => RoundInt(r[3])).DefaultIfEmpty(-1).Max();
        // Thermal is true if any of the four event-reason fields reads Active in any sample.
        bool thermal = nv.Any(r => r.Length >= 8 && r.Skip(4).Take(4).Any(x => x.Equals("Active", StringComparison.OrdinalIgnoreCase)));
        // The throttle share is a percentage of complete rows, e.g. 12 of 60 gives 20.0; max
        // temperature is -1 without samples.
        return new LoadSummary(
            Median(use), Median(busiest), Median(perf),
            pSamples == 0 ? 0 : 100.0 * thrSamples / pSamples,
            temps.DefaultIfEmpty(-1).Max(),
            Median(clocks), (int)Math.Round(Median(widths)), wMax, thermal, pSamples);
    }
    /// <summary>
    /// A missing value stays -1 after rounding, so the x &gt; 0 filters still drop it.
    /// </summary>
    internal static int RoundInt(string s) => (int)Math.Round(D(s));
}
