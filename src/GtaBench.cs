using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TellaNex;

// Runs GTA V's own built-in benchmark: the game is started with -benchmark
// -benchmarkFrameTimes, it plays a fixed run, writes its results to
// Documents\Rockstar Games\GTA V\Benchmarks\Benchmark-<stamp>.txt + FrameTimes-Pass<n>-<stamp>.txt,
// and closes by itself. Nothing is installed: we take over the two normal start options — commandline.txt
// next to GTA5.exe, and the "max settings" in settings.xml — and undo both afterwards (and straight away
// if the game won't start).
// GTA5.exe itself is never touched (it's the game's own file).
public static class GtaBench
{
    /// <summary>
    /// Saved to gta_bench_pending.json before anything is changed. A null Old value means that file
    /// didn't exist and is deleted on restore.
    /// </summary>
    private class Pending
    {
        public string Dir { get; set; } = "";
        public string? CmdOld { get; set; }
        public string? SettingsOld { get; set; }
        public bool CmdAdmin { get; set; }
    }

    private const string Args = "-benchmark -benchmarkFrameTimes";
    public const string GameName = "GTA V benchmark";
    public const string NotFound = "GTA V wasn't found on this PC.";

    private static string Docs =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Rockstar Games", "GTA V");

    private static string SettingsPath => Path.Combine(Docs, "settings.xml");
    private static string PendingPath => Path.Combine(Local.Dir, "gta_bench_pending.json");
    private static string AdminBak => Path.Combine(OptimizerAdmin.AdminDir, "gta_commandline.bak");
    private static string SavedPath => Path.Combine(Local.Dir, "gta_folder.txt");

    private static readonly (string, string)[] Max =
    [
        ("TextureQuality", "2"), ("ShaderQuality", "2"), ("ShadowQuality", "3"), ("ReflectionQuality", "3"),
        ("ReflectionMSAA", "8"), ("WaterQuality", "2"), ("ParticleQuality", "2"), ("GrassQuality", "3"),
        ("Shadow_SoftShadows", "3"), ("PostFX", "3"), ("AnisotropicFiltering", "16"), ("SSAO", "2"),
        ("Tessellation", "3"), ("LodScale", "1.000000"), ("CityDensity", "1.000000"),
        ("PedVarietyMultiplier", "1.000000"), ("VehicleVarietyMultiplier", "1.000000"),
        ("FXAA_Enabled", "true"), ("MSAA", "0"), ("VSync", "0"), ("PauseOnFocusLoss", "0"),
    ];

    // (folder, store, launch URI or game exe) for GTA V Legacy (what FiveM needs), or null.
    public static (string Folder, string Store, string Launch)? Find()
    {
        // Each lookup may fail on its own (missing key, unreadable file) without stopping the
        // others.
        void Try(Action a) { try { a(); } catch { } }
        var dirs = new List<string>();
        Try(() => { if (File.Exists(SavedPath)) dirs.Add(File.ReadAllText(SavedPath).Trim()); });
        Try(() =>
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V");
            foreach (var n in new[] { "InstallFolderSteam", "InstallFolderEpic", "InstallFolder" })
                if (k?.GetValue(n) is string d) dirs.Add(d);
        });
        Try(() =>
        {
            var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                 "FiveM", "FiveM.app", "CitizenFX.ini");
            if (!File.Exists(p)) return;
            var m = Regex.Match(File.ReadAllText(p), @"(?m)^IVPath=(.+?)\s*$");
            if (m.Success) dirs.Add(m.Groups[1].Value);
        });
        var library = new List<GameInfo>();
        Try(() => library = GameLibrary.Scan());
        dirs.AddRange(library.Select(g => g.Folder));
        // The first candidate that holds GTA5.exe wins, so the folder saved by SaveFolder beats
        // the registry, FiveM and the library scan. Quotes and trailing slashes are stripped so
        // the match below compares like with like.
        var dir = dirs.Select(d => d.Trim().Trim('"').TrimEnd('\\', '/')).FirstOrDefault(d => d.Length > 0 && File.Exists(Path.Combine(d, "GTA5.exe")));
        if (dir == null) return null;
        // The library entry is used only for a Steam or Epic URI. Otherwise a steamapps path falls
        // back to Steam, and anything else to the Rockstar launcher exe.
        var g = library.FirstOrDefault(x =>
            string.Equals(x.Folder.TrimEnd('\\', '/'), dir, StringComparison.OrdinalIgnoreCase) &&
            (x.Launch.StartsWith("steam://") || x.Launch.StartsWith("com.epicgames.launcher://")));
        if (g != null) return (dir, g.Store, g.Launch);
        if (dir.Contains(@"\steamapps\", StringComparison.OrdinalIgnoreCase))
            return (dir, "Steam", "steam://rungameid/271590");
        return (dir, "Rockstar", Path.Combine(dir, "PlayGTAV.exe"));
    }

    // GTA V Enhanced isn't supported here, so it won't be chosen.
    public static string? SaveFolder(string dir)
    {
        // Returns null on success, otherwise a message for the user.
        if (File.Exists(Path.Combine(dir, "GTA5.exe")))
        {
            Directory.CreateDirectory(Local.Dir);
            File.WriteAllText(SavedPath, dir);
            return null;
        }

        return File.Exists(Path.Combine(dir, "GTA5_Enhanced.exe"))
            ? "That's GTA V Enhanced. The automatic benchmark needs GTA V Legacy (the version FiveM uses)."
            : "GTA5.exe isn't in that folder. Pick the folder that has GTA5.exe in it (for example …\\steamapps\\common\\Grand Theft Auto V).";
    }

    private static bool GameRunning() =>
        Process.GetProcessesByName("GTA5").Length > 0 ||
        Process.GetProcessesByName("PlayGTAV").Length > 0 ||
        Process.GetProcessesByName("FiveM").Length > 0;

    // Works on the XML text only: each setting is changed where its tag + "value" attribute already is.
    public static string ToMax(string xml)
    {
        foreach (var (tag, v) in Max)
            xml = Regex.Replace(xml, "<" + tag + " value=\"[^\"]*\"", $"<{tag} value=\"{v}\"");
        return Regex.Replace(xml, "<configSource>[^<]*</configSource>", "<configSource>SMC_USER</configSource>");
    }

    // Frame times of every pass of one run, read in file-name order; also returns the number of passes.
    public static (List<double> Frames, int Passes) ReadFrames(string dir, string stamp)
    {
        var vs = new List<double>();
        var passes = 0;
        // Default string order. With the 5 passes a run writes, Pass1..Pass5 sort correctly.
        foreach (var f in Directory.GetFiles(dir, "FrameTimes-Pass*-" + stamp + ".txt").OrderBy(f => f))
        {
            passes++;
            // The first three lines of each file are skipped. Of every other line, only the last
            // field is read, as an invariant-culture number so a comma locale doesn't break
            // parsing. Lines with one field or a non-number are dropped.
            foreach (var l in File.ReadLines(f).Skip(3))
            {
                var parts = l.Split('\t', ' ', ',');
                if (parts.Length >= 2 && double.TryParse(parts[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    vs.Add(v);
            }
        }
        return (vs, passes);
    }

    public static void RestorePending()
    {
        // Nothing is restored while the game may still be using its files. The pending file stays
        // for the next call.
        if (!File.Exists(PendingPath) || GameRunning()) return;
        try
        {
            if (JsonSerializer.Deserialize<Pending>(File.ReadAllText(PendingPath)) is { } pending && !Restore(pending)) return;
            // If Restore throws or fails, this delete is skipped, so the restore is retried next time.
            File.Delete(PendingPath);
        }
        catch { }
    }

    // False when the admin helper couldn't put commandline.txt back: the pending file is then kept.
    private static bool Restore(Pending p)
    {
        if (p.SettingsOld != null) File.WriteAllText(SettingsPath, p.SettingsOld);
        else try { File.Delete(SettingsPath); } catch { }
        // The admin helper keeps its own backup of commandline.txt, so CmdOld isn't used on this
        // path. Without that backup the helper changed nothing, and no prompt is needed.
        if (p.CmdAdmin) return !File.Exists(AdminBak) || Elevated("off") == null;
        var cmd = Path.Combine(p.Dir, "commandline.txt");
        if (p.CmdOld != null) File.WriteAllText(cmd, p.CmdOld); else File.Delete(cmd);
        return true;
    }

    // Failures are returned as a message (never thrown): nothing here is worth crashing the app for.
    public static (BenchRun? Run, string? Error) Run(string label, Action<string> progress)
    {
        RestorePending(); // a previous run that crashed
        var game = Find();
        if (game == null) return (null, NotFound);
        if (GameRunning()) return (null, "Close GTA V / FiveM first: the benchmark starts GTA V itself.");
        var (dir, store, launch) = game.Value;
        var cmd = Path.Combine(dir, "commandline.txt");
        var p = new Pending
        {
            Dir = dir,
            CmdOld = File.Exists(cmd) ? File.ReadAllText(cmd) : null,
            SettingsOld = File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath) : null,
        };

        var started = DateTime.Now;
        try
        {
            Directory.CreateDirectory(Local.Dir);
            // Written before the first change, so RestorePending can undo it after a crash or
            // kill.
            File.WriteAllText(PendingPath, JsonSerializer.Serialize(p)); // restore even after a crash
            if (p.SettingsOld != null) File.WriteAllText(SettingsPath, ToMax(p.SettingsOld));
            try
            {
                // Args go after whatever was there. An empty or missing file ends up with just
                // Args.
                File.WriteAllText(cmd, ((p.CmdOld ?? "").Trim() + " " + Args).Trim());
            }
            catch (UnauthorizedAccessException)
            {
                // GTA V is often installed in Program Files: one admin prompt lets us set it and put it back.
                p.CmdAdmin = true;
                // Saved again with CmdAdmin set, so any later restore goes through the helper
                // instead of a direct write that would fail again.
                File.WriteAllText(PendingPath, JsonSerializer.Serialize(p));
                if (Elevated("on") is { } why)
                {
                    if (Restore(p)) File.Delete(PendingPath);
                    return (null, why);
                }
            }

            progress($"Starting GTA V ({store})… sign in to the launcher if it asks.");
            using (Process.Start(new ProcessStartInfo(launch) { UseShellExecute = true })) { }
            Process? proc = null;
            // Counted from just after launch, polled every 2 seconds. 10 minutes leaves room for
            // launcher sign-in or updates.
            var launched = DateTime.Now;
            while (proc == null)
            {
                proc = Process.GetProcessesByName("GTA5").FirstOrDefault();
                if (proc == null && DateTime.Now - launched > TimeSpan.FromMinutes(10))
                {
                    if (Restore(p)) File.Delete(PendingPath);
                    return (null, "GTA V didn't start within 10 minutes (launcher update or sign-in?). Nothing was changed.");
                }
                Sleep(2);
            }
            progress("GTA V is running its benchmark (about 2–4 minutes with loading). Don't touch the PC until it closes by itself.");
            using (proc)
                if (!proc.WaitForExit((int)TimeSpan.FromMinutes(20).TotalMilliseconds))
                    return (null, "The benchmark took over 20 minutes. Close GTA V; your settings are put back the next time you open Benchmark.");
            Sleep(3); // the .txt files are written a moment after the game closes
            if (Restore(p)) File.Delete(PendingPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            // Restores only once the game is gone. Otherwise the pending file is left for a later
            // call.
            if (!GameRunning()) { try { if (Restore(p)) File.Delete(PendingPath); } catch { } }
            return (null, "Couldn't run the GTA V benchmark: " + ex.Message);
        }

        // Our own run = the newest "Benchmark-<stamp>.txt" written since we launched.
        var docs = Path.Combine(Docs, "Benchmarks");
        // Only files written since launch count, and of those the newest wins, so an older run's
        // result is never picked.
        var latest = Directory.Exists(docs)
            ? new DirectoryInfo(docs).GetFiles("Benchmark-*.txt").Where(f => f.LastWriteTime >= started)
                .OrderBy(f => f.LastWriteTime).LastOrDefault()
            : null;
        if (latest == null) return (null, "GTA V closed without a benchmark result (closed early, or the launcher didn't pass the benchmark option).");
        // "Benchmark-" is 10 characters and ".txt" 4. What is left is the stamp shared with the
        // FrameTimes-Pass files of the same run.
        var stamp = latest.Name[10..^4];
        var (frames, passes) = ReadFrames(docs, stamp);
        // A full run writes 5 pass files. Fewer means the benchmark was cut short.
        if (passes < 5) return (null, $"The benchmark stopped after {passes} of 5 scenes (was GTA V minimised or closed?). Run it again without touching the PC.");
        try
        {
            var r = Benchmark.Compute(frames);
            r.Id = Guid.NewGuid().ToString("N");
            r.Label = label;
            r.Game = GameName;
            r.When = DateTime.Now;
            r.Settings = SettingsText(File.ReadAllLines(latest.FullName));
            Benchmark.Add(r);
            return (r, null);
        }
        catch (InvalidOperationException ex) { return (null, ex.Message); }
    }

    private static void Sleep(int s) => Thread.Sleep(s * 1000);

    /// <summary>
    /// Keeps the lines after the first one starting "=== SETTINGS", without blank lines. Without
    /// that marker, the result is empty.
    /// </summary>
    public static string SettingsText(IEnumerable<string> lines) => string.Join("\n",
        lines.SkipWhile(l => !l.StartsWith("=== SETTINGS")).Skip(1).Where(l => l.Trim().Length > 0));

    // One admin prompt; cmd sets a variable pointing at our bundle's own runtime and runs the same exe
    // with --gta-cmdline (see AdminHelper). Returns an error message, or null.
    private static string? Elevated(string mode)
    {
        var bundles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Raldevex Labs", "runtime");
        // With /s, cmd strips only the outermost quote pair, so the quoted variable assignment and
        // exe path survive intact.
        var args = $"/d /s /c \"set \"DOTNET_BUNDLE_EXTRACT_BASE_DIR={bundles}\" && \"{Environment.ProcessPath}\" --gta-cmdline {mode}\"";
        try
        {
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), args)
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            using var proc = Process.Start(psi)!;
            proc.WaitForExit();
            // Nonzero comes from AdminHelper: 2 for bad arguments or no game found, 4 for any
            // exception.
            return proc.ExitCode == 0 ? null : "Couldn't change GTA V's start options (admin helper failed).";
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) // declined the prompt
        {
            return "Cancelled — GTA V is installed in Program Files, so starting its benchmark needs admin permission.";
        }
    }

    // Only ever called as "--gta-cmdline on/off": toggles Args in GTA V's commandline.txt and nothing else.
    public static int AdminHelper(string[] a)
    {
        // Exit code 2: wrong arguments, or GTA V not found from the elevated process.
        if (a.Length != 2 || a[1] is not ("on" or "off") || Find() is not { } g) return 2;
        try
        {
            OptimizerAdmin.LockDir(OptimizerAdmin.AdminDir);
            var cmd = Path.Combine(g.Folder, "commandline.txt");
            if (a[1] == "on")
            {
                var old = File.Exists(cmd) ? File.ReadAllText(cmd) : null;
                // The first backup is kept if "on" runs twice, so the true original survives.
                // "\0none" records that no file existed, so "off" deletes it instead of writing
                // it.
                if (!File.Exists(AdminBak)) File.WriteAllText(AdminBak, old == null ? "\0none" : old);
                // Removing Args first means repeated "on" calls never add them twice.
                File.WriteAllText(cmd, ((old ?? "").Replace(Args, "").Trim() + " " + Args).Trim());
            }
            else if (File.Exists(AdminBak))
            {
                var old = File.ReadAllText(AdminBak);
                if (old == "\0none") File.Delete(cmd); else File.WriteAllText(cmd, old);
                File.Delete(AdminBak);
            }
            return 0;
        }
        catch { return 4; }
    }
}
