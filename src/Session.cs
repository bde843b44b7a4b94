using System.Diagnostics;
using System.Security.Cryptography;
using PelsaRex.Shared;
using System.IO;

namespace TellaNex;

/// <summary>How PELSAREX delivers protected mods each session: decrypt them into FiveM's mods folder, hand them to FiveM, park them when FiveM closes.</summary>
public static class Session
{
    /// <summary>
    /// Per-user Run key that RegisterLogonPark writes to, so the cleanup starts at this user's
    /// logon.
    /// </summary>
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string RunName = "Raldevex Labs mods cleanup";

    public static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELSAREX", "cache");

    // Installed mods whose encrypted copy is still in the local cache.
    private static List<InstalledMod> Cached() =>
        Local.Installed.Where(r => r.Cache != null && File.Exists(r.Cache)).ToList();

    /// <summary>Where a mod is parked while the game is closed: a hidden folder outside of FiveM's own mods\ folder.</summary>
    public static string Parked(InstalledMod r) =>
        Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(r.Path))!, ".pajalabs", r.Id + ".rpf");

    /// <summary>
    /// Only delivered mods whose target file ends in .rpf are parked and restored; other installed
    /// mods are left where they are.
    /// </summary>
    private static IEnumerable<InstalledMod> Rpf() =>
        Local.Installed.Where(r => r.Path.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase));

    /// <summary>rpfs under the Games mods\ folder that aren't one of our delivered mods (order files drag these in).</summary>
    public static string[] OtherRpf(string modsFolder)
    {
        if (!Directory.Exists(modsFolder)) return Array.Empty<string>();
        var ours = Rpf().Select(r => Path.GetFileName(r.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only file names are compared, case-insensitively, so a foreign rpf with the same name as
        // one of ours is treated as ours.
        return Directory.GetFiles(modsFolder, "*.rpf").Select(Path.GetFileName)
            .Where(n => !ours.Contains(n)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>At least one delivered mod is an rpf (so neutralising its order file is worth it).</summary>
    public static bool HasRpf => Rpf().Any();

    public static bool InMods => Rpf().Any(r => File.Exists(r.Path));

    /// <summary>Close-time cleanup: pull every delivered rpf out of mods\ into the parked folder. Returns how many moved (-1 = FiveM still open).</summary>
    public static int Park()
    {
        // While FiveM is open nothing is moved, and -1 tells the caller to retry after it exits.
        if (FiveMRunning()) return -1;
        var moved = 0;
        foreach (var r in Rpf().Where(r => File.Exists(r.Path)))
        {
            try
            {
                var dest = Parked(r);
                var dir = Path.GetDirectoryName(dest)!;
                // The park folder is created hidden only once; an existing folder keeps whatever
                // attributes it already has.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir).Attributes |= FileAttributes.Hidden;
                // Overwrite is on, so a stale parked copy from an earlier session is replaced by
                // the current one.
                File.Move(r.Path, dest, true);               // rename within the Games folder: instant
                moved++;
            }
            catch (IOException) { }                           // still in use; the next launch's Prepare finishes the job
        }
        // Citizen parts are removed even when some rpf moves failed.
        foreach (var r in Local.Installed.Where(CitizenPart.Is)) CitizenPart.Remove(r);
        return moved;
    }

    /// <summary>Refresh the engine key from the server so a renewed or never-issued subscription is picked up.</summary>
    public static async Task WriteEngineLic(Api api)
    {
        try
        {
            // Errors other than 401 are swallowed so play continues with the existing engine.lic;
            // a 401 still stops Prepare.
            var lic = Convert.FromBase64String((await api.EngineLic()).Lic);
            var dir = Path.GetDirectoryName(AddonPack.PacksDir)!;
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "engine.lic"), lic);
        }
        catch (ApiException e) when (e.Status != 401) { }
    }

    /// <summary>Put every subscribed mod where FiveM loads it. Files lost to a force-close are recovered from the local cache; parked mods are moved back.</summary>
    public static async Task<int> Prepare(Api api, Action<string, double> stage, CancellationToken ct)
    {
        if (Local.FiveMRunning())
            throw new InvalidOperationException("FiveM is already open. Close it, then press Play FiveM so your mods load.");
        stage("Checking license...", 0);
        await api.Me();
        await WriteEngineLic(api);

        // Mods that still have a cache file are taken as leftovers of a session that did not park
        // cleanly.
        var old = Cached();                                             // left over from a force-closed session
        var missing = old.Where(r => !File.Exists(r.Path)).ToList();
        // Only leftovers whose file is gone are re-decrypted; those still in place are kept as
        // they are.
        if (missing.Count > 0) await Unpack(api, missing, stage, ct);   // the only path that pulls keys and bytes

        if (old.Count > 0)        // that session force-closed: drop its stale cache and return to local-only mode
        {
            var list = Local.Installed;
            // The cache is dropped only for mods whose file now exists, so a mod still missing its
            // file keeps its cache for the next attempt.
            foreach (var r in list.Where(r => r.Cache != null && File.Exists(r.Path)))
            {
                try { File.Delete(r.Cache!); } catch (IOException) { }
                r.Cache = null;
            }
            // Assigned back so the cleared Cache values go through Installed's setter rather than
            // only changing the in-memory list.
            Local.Installed = list;
        }
        return Restore();
    }

    /// <summary>Move parked rpfs back into mods\, so FiveM loads them again.</summary>
    public static int Restore()
    {
        // A mod is restored only when mods\ lacks it, so the move never overwrites a file already
        // there.
        foreach (var r in Rpf().Where(r => !File.Exists(r.Path) && File.Exists(Parked(r))))
        {
            File.Move(Parked(r), r.Path);
            File.SetAttributes(r.Path, FileAttributes.Hidden);
        }
        foreach (var r in Local.Installed.Where(CitizenPart.Is)) CitizenPart.Apply(r);
        return Rpf().Count(r => File.Exists(r.Path));
    }

    internal static async Task<int> Unpack(Api api, List<InstalledMod> list, Action<string, double> stage, CancellationToken ct)
    {
        // Progress is weighted by cache size, and Math.Max avoids division by zero for an empty
        // list. Example: caches of 30 and 70 MB give 0.3 after the first file.
        var total = Math.Max(1L, list.Sum(r => new FileInfo(r.Cache!).Length));
        long done = 0;
        foreach (var r in list)
        {
            stage("Checking license...", done / (double)total);
            var key = await api.ModKey(r.Id, p => stage($"Preparing your personal copy... {p * 100:F0}%", done / (double)total), ct);
            // Decryption goes into a hidden .part file beside the target and is moved over it only
            // once complete, so the target never holds a half-written mod.
            var part = Path.Combine(Path.GetDirectoryName(r.Path)!, "." + Path.GetFileName(r.Path) + ".part");
            var size = new FileInfo(r.Cache!).Length;               // the mod can be updated-in-place while this runs: base progress on the copy we decrypt
            var start = done;
            try
            {
                async Task Decrypt()
                {
                    await using var input = File.OpenRead(r.Cache!);
                    await using var output = File.Create(part);
                    await PjCrypto.DecryptAsync(input, output, Convert.FromBase64String(key.Key),
                        d => stage("Loading mods...", (start + (double)d / Math.Max(1L, key.Size) * size) / total), ct);
                }
                // The mod is re-downloaded and decrypted again only once; a second
                // CryptographicException propagates, and finally removes the .part file.
                try { await Decrypt(); }
                catch (CryptographicException)
                {
                    // Cache and key don't pair up: re-pull the mod authenticated, then redo this file only
                    await api.DownloadFile(r.Id, r.Cache!, (d, t) => stage($"Updating {r.Id}: {d / 1048576.0:F0} / {Math.Max(t, d) / 1048576.0:F0} MB", done / (double)total), ct);
                    await Decrypt();
                }
                File.Move(part, r.Path, true);
                File.SetAttributes(r.Path, FileAttributes.Hidden);
            }
            finally
            {
                try { if (File.Exists(part)) File.Delete(part); } catch { }
            }
            // Advanced by the size measured before decrypting, matching the share that file was
            // given in the progress bar.
            done += size;
        }
        stage("Mods ready", 1);
        return list.Count;
    }

    /// <summary>Remove mod files (and any leftovers). Returns how many mods were actually removed.</summary>
    internal static int Remove(IEnumerable<InstalledMod> list)
    {
        var n = 0;
        foreach (var r in list)
        {
            try
            {
                if (File.Exists(r.Path)) { File.SetAttributes(r.Path, FileAttributes.Normal); File.Delete(r.Path); n++; }
                var part = Path.Combine(Path.GetDirectoryName(r.Path)!, "." + Path.GetFileName(r.Path) + ".part");
                if (File.Exists(part)) File.Delete(part);
            }
            catch { }
        }
        return n;
    }

    public static string FiveMExe(string modsFolder)
    {
        // The mods folder sits in Games, whose parent is the FiveM folder; if FiveM.exe is not
        // there, the LocalAppData location is used instead.
        var parent = Directory.GetParent(modsFolder.TrimEnd('\\'))?.Parent;        // Games -> FiveM folder
        var exe = parent != null ? Path.Combine(parent.FullName, "FiveM.exe") : "";
        return File.Exists(exe) ? exe
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM", "FiveM.exe");
    }

    public static void Launch(string modsFolder) =>
        Process.Start(new ProcessStartInfo(FiveMExe(modsFolder)) { UseShellExecute = true });

    internal static Func<bool> FiveMRunning = Local.FiveMRunning;   // test seam

    /// <summary>Wait for FiveM to finish starting (bounded) and then exit; false if it never ran.</summary>
    public static void WaitForExit() => WaitForExit(180);

    public static bool WaitForExit(int startSecs, Func<bool>? running = null)
    {
        running ??= FiveMRunning;
        var seen = false;
        // Polls every 2 s until FiveM is seen or startSecs pass; seen is set inside the condition.
        // With 180 s that is up to 90 polls.
        for (var waited = 0; waited < startSecs && !(seen = running()); waited += 2) Thread.Sleep(2000);
        if (!seen) return false;
        // The counter resets whenever FiveM is seen again, so at least 9 s of continuous absence
        // is needed.
        for (var stopped = 0; stopped < 3;)                         // three quiet polls == really closed
        {
            Thread.Sleep(3000);
            stopped = running() ? 0 : stopped + 1;
        }
        return true;
    }

    /// <summary>Register the close-time cleanup without the GUI as a logon-autorun entry of the installed copy. Re-checks on logon because parking can fail while FiveM still has files open.</summary>
    public static void RegisterLogonPark(string? exe = null, string runKey = RunKey)
    {
        exe ??= Environment.ProcessPath;
        var installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Raldevex Labs");
        // Only the copy in the per-user install folder registers itself, so running from any other
        // location leaves the Run key untouched.
        if (exe == null || !string.Equals(Path.GetDirectoryName(exe), installDir, StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(runKey);
            var cmd = "\"" + exe + "\" --park";
            // The value is written only when it differs, so an unchanged entry costs no registry
            // write.
            if (k.GetValue(RunName) as string != cmd) k.SetValue(RunName, cmd);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
    }

    /// <summary>Repeatedly: wait for FiveM to exit, then park. Returns true once nothing is left in mods\.</summary>
    public static bool ParkWhenClosed()
    {
        // Each failed round waits about 20 s for FiveM to start, so 30 rounds give roughly ten
        // minutes.
        for (var tries = 0; tries < 30; tries++)                  // ~10 minutes
        {
            if (Park() >= 0 && !InMods) return true;
            // A detected close gives back its try, so the total time can run past ten minutes
            // while FiveM keeps reopening.
            if (WaitForExit(2)) tries--;                           // FiveM just closed: retry promptly
        }
        return !InMods;
    }
}
