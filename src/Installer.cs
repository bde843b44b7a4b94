using System.IO;
using System.IO.Compression;
using PelsaRex.Shared;

namespace TellaNex;

/// <summary>Puts downloaded mods in the right place, and takes them out again, while FiveM is closed.</summary>
public static class Installer
{
    /// <summary>
    /// Install a mod together with its companion parts. Each part is installed first and recorded as
    /// belonging to the mod (<see cref="InstalledMod.CompanionOf"/>), then the mod itself; all of them
    /// share one progress bar. A part that isn't in <paramref name="catalog"/> stops the install.
    /// When the mod belongs to a group, any other installed mod of that group is removed afterwards.
    /// </summary>
    public static async Task<InstalledMod> Install(Api api, ModInfo mod, string modsFolder,
        Action<string, double> stage, CancellationToken ct, IReadOnlyList<ModInfo>? catalog = null, Action<long, long>? bytes = null)
    {
        // Every companion id must resolve in the catalog before anything is fetched, so a missing
        // part stops the install with nothing written; with no catalog given, any companion
        // throws.
        var parts = mod.Companions.Select(id => catalog?.FirstOrDefault(m => m.Id == id)
            ?? throw new InvalidOperationException("Part of this mod is missing on the server. Try Refresh.")).ToList();
        // The bar is split into n equal slices, one per part plus the mod itself: with two parts,
        // n is 3 and each covers a third.
        var n = parts.Count + 1;
        for (var i = 0; i < parts.Count; i++)
        {
            // The loop index is copied so the progress lambda keeps this part's slot; k plus p,
            // over n, maps part k's own 0..1 into its slice.
            var k = i;
            await Run(api, parts[k], modsFolder, (s, p) => stage(s, (k + p) / n), ct, test: false, companionOf: mod.Id, bytes);
        }

        // The mod takes the last slice, starting at parts.Count over n.
        var r = await Run(api, mod, modsFolder, (s, p) => stage(s, (parts.Count + p) / n), ct, test: false, bytes: bytes);

        // Only one mod of a group can be installed: installing this one takes the others away.
        if (mod.Group != null && catalog != null)
            foreach (var other in catalog.Where(m => m.Id != mod.Id && m.SharesGroup(mod)))
                if (Local.Installed.Any(x => x.Id == other.Id))
                {
                    stage($"Removing {other.Name} (can't be combined)...", 1);
                    // Uninstall also removes the companions recorded against the other mod.
                    Uninstall(other.Id);
                }
        return r;
    }

    /// <summary>Install a mod into <paramref name="folder"/> instead of the game's mods folder, without
    /// recording it. Used by the tools' built-in test.</summary>
    public static Task<InstalledMod> InstallTo(Api api, ModInfo mod, string folder,
        Action<string, double> stage, CancellationToken ct)
        => Run(api, mod, folder, stage, ct, test: true);

    private static async Task<InstalledMod> Run(Api api, ModInfo mod, string modsFolder,
        Action<string, double> stage, CancellationToken ct, bool test,
        string? companionOf = null, Action<long, long>? bytes = null)
    {
        // Runs before the running-game check and before any network call.
        mod.Validate();

        // The test install writes outside the game's folder, so the game may stay open for it.
        if (!test && Local.FiveMRunning())
            throw new InvalidOperationException("Close FiveM first, then install again.");

        // Add-on checks run before the license request.
        if (mod.IsAddon) AddonPack.CheckReShade(modsFolder);
        stage("Checking license...", 0);
        // The key carries the decryption key, the expected size and the SHA-256 that every copy is
        // checked against.
        var key = await api.ModKey(mod.Id, p => stage($"Preparing your personal copy... {p * 100:F0}%", 0), ct);
        if (mod.IsAddon) return await AddonPack.Install(api, mod, key, modsFolder, stage, ct, test);

        // The copy comes encrypted; it's decrypted into a hidden ".part" file beside its destination.
        var temp = Path.Combine(Path.GetTempPath(), "PELSAREX");
        Directory.CreateDirectory(temp);
        var enc = Path.Combine(temp, mod.Id + ".pjm");
        // The part file sits in the mods folder itself, so the later moves stay on one volume.
        var part = Path.Combine(modsFolder, "." + mod.InstallName + ".part");
        var cached = Path.Combine(Session.CacheDir, mod.Id + ".pjm");

        try
        {
            // A copy already on this PC is used as-is; the download happens only when there is none
            // or it doesn't check out.
            var src = enc;
            // A cached copy that fails to decrypt, fails the hash or can't be read is dropped and
            // downloaded again; other failures still stop the install.
            if (!test && File.Exists(cached))
                try { await Fetch(cached, part, key, stage, "Checking the copy already on this PC...", 0.05, 0.9, ct); src = cached; }
                catch (Exception e) when (e is InvalidDataException or System.Security.Cryptography.CryptographicException or IOException)
                { /* fetched again below */ }
            if (src == enc)
            {
                await api.DownloadFile(mod.Id, enc, (d, t) =>
                {
                    // An unknown total (zero or less) leaves the bar at 0.4; otherwise downloading
                    // spans 0.05 to 0.8 and unpacking 0.8 to 0.95.
                    stage($"Downloading {d / 1048576.0:F1} / {Math.Max(t, d) / 1048576.0:F1} MB", t > 0 ? 0.05 + 0.75 * d / t : 0.4);
                    bytes?.Invoke(d, t);
                }, ct);
                await Fetch(enc, part, key, stage, "Unpacking...", 0.8, 0.15, ct);
            }
            // The game is checked again because the download can take long enough for it to be
            // started meanwhile.
            if (!test && Local.FiveMRunning())
                throw new InvalidOperationException("FiveM was opened during the install. Close FiveM, then install again.");

            if (mod.IsReShade)
            {
                // The zip is checked, parked in a hidden folder and installed from there.
                var parked = ReShadePart.ParkedZip(modsFolder, mod.Id);
                // The entry check throws on a bad zip before it is moved or unpacked.
                using (var z = ZipFile.OpenRead(part)) ReShadePart.Entries(z); // looked at before it's unpacked
                var park = Path.GetDirectoryName(parked)!;
                if (!Directory.Exists(park)) Directory.CreateDirectory(park).Attributes |= FileAttributes.Hidden;
                File.Move(part, parked, true);
                ReShadePart.Install(parked);
                var neu = new InstalledMod
                {
                    Id = mod.Id, Version = mod.Version, Path = parked, Sha256 = mod.Sha256,
                    Installed = DateTime.Now, CompanionOf = companionOf,
                };
                stage("Installed", 1);
                if (!test)
                {
                    var all = Local.Installed;
                    // Any older record of the same id is replaced, so there is at most one record
                    // per id.
                    all.RemoveAll(x => x.Id == mod.Id);
                    all.Add(neu);
                    Local.Installed = all;
                }
                return neu;
            }
            if (mod.IsCitizen)
            {
                // Everything's looked at before anything's set down: a pack with a stray file stops here.
                CitizenPart.Entries(part);
                // A test install sets the zip down at its install name in the given folder, with
                // no hidden folder.
                var parked = test ? Path.Combine(modsFolder, mod.InstallName) : CitizenPart.ParkedZip(modsFolder, mod.Id);
                if (!test)
                {
                    var park = Path.GetDirectoryName(parked)!;
                    if (!Directory.Exists(park)) Directory.CreateDirectory(park).Attributes |= FileAttributes.Hidden;
                }
                File.Move(part, parked, true);
                var neu = new InstalledMod
                {
                    Id = mod.Id, Version = mod.Version, Path = parked, Sha256 = mod.Sha256,
                    Installed = DateTime.Now, CompanionOf = companionOf,
                };
                stage("Installed", 1);
                if (!test)
                {
                    var all = Local.Installed;
                    all.RemoveAll(x => x.Id == mod.Id);
                    all.Add(neu);
                    Local.Installed = all;
                }
                return neu;
            }

            // From here the plain-file branch runs.
            var dest = Path.Combine(modsFolder, mod.InstallName);
            var r = new InstalledMod
            {
                Id = mod.Id, Version = mod.Version, Path = dest,
                Sha256 = mod.Sha256, Installed = DateTime.Now, CompanionOf = companionOf,
            };
            if (test)
            {
                File.Move(part, dest, true);
            }
            else
            {
                // The file at the install name is removed, the new one is parked, and older copies of
                // the same mod at other paths are deleted.
                if (File.Exists(dest)) { File.SetAttributes(dest, FileAttributes.Normal); File.Delete(dest); }
                // Non-test installs keep the file at the parked path; dest is only recorded as the
                // mod's path.
                var parked = Session.Parked(r);
                var park = Path.GetDirectoryName(parked)!;
                if (!Directory.Exists(park)) Directory.CreateDirectory(park).Attributes |= FileAttributes.Hidden;
                File.Move(part, parked, true);
                // The cached copy is spent once this copy is parked.
                if (File.Exists(cached)) File.Delete(cached);
                // Paths are compared without case, as Windows paths are.
                foreach (var old in Local.Installed.Where(x => x.Id == mod.Id && !string.Equals(x.Path, dest, StringComparison.OrdinalIgnoreCase)))
                    if (File.Exists(old.Path)) { File.SetAttributes(old.Path, FileAttributes.Normal); File.Delete(old.Path); }
            }
            stage("Installed", 1);

            if (!test)
            {
                var all = Local.Installed;
                all.RemoveAll(x => x.Id == mod.Id);
                all.Add(r);
                Local.Installed = all;
            }
            return r;
        }
        finally
        {
            // Both temporary files go whether the install succeeds, fails or is cancelled; a
            // failed delete is ignored so it can't hide the real error.
            try { if (File.Exists(enc)) File.Delete(enc); } catch { }
            try { if (File.Exists(part)) File.Delete(part); } catch { }
        }
    }

    /// <summary>Decrypt a file into the part file and check it against the expected hash.</summary>
    internal static async Task Fetch(string file, string part, KeyResult key, Action<string, double> stage,
        string text, double at, double span, CancellationToken ct)
    {
        stage(text, at);
        await using (var inp = File.OpenRead(file))
        await using (var outp = File.Create(part))
            await PjCrypto.DecryptAsync(inp, outp, Convert.FromBase64String(key.Key),
                d => stage(text, at + span * d / Math.Max(1L, key.Size)), ct);
        string sha;
        await using (var f = File.OpenRead(part))
            sha = PjCrypto.Sha256Hex(f);
        // Only a copy whose hash matches the key reaches any later step.
        if (sha != key.Sha256)
            throw new InvalidDataException("Downloaded file doesn't match (corrupted). Try again.");
    }

    /// <summary>Remove every installed mod. Returns the number removed, or -1 while FiveM is open.</summary>
    public static int RemoveAll()
    {
        // The -1 lets callers tell an open game apart from nothing being installed.
        if (Local.FiveMRunning()) return -1;
        var n = 0;
        foreach (var r in Local.Installed)
            if (File.Exists(r.Path) || (r.Cache != null && File.Exists(r.Cache)) || r.Path.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase) && File.Exists(Session.Parked(r)))
            { Delete(r); n++; }
        // All records are cleared, including those whose files were already gone.
        Local.Installed = [];
        return n;
    }

    /// <summary>Installed mods whose catalog entry has been withdrawn. Companion parts are left to the
    /// mod they belong to.</summary>
    public static List<string> Withdrawn(IEnumerable<InstalledMod> installed, IReadOnlyCollection<ModInfo> catalog) =>
        // An empty catalog proves nothing gone.
        catalog.Count == 0 ? [] : installed
            .Where(r => r.CompanionOf == null && catalog.All(m => m.Id != r.Id)).Select(r => r.Id).Distinct().ToList();

    /// <summary>
    /// Remove installed mods that are no longer in the catalog. Returns the ids that were removed.
    /// </summary>
    public static List<string> RemoveWithdrawn(IReadOnlyCollection<ModInfo> catalog)
    {
        var gone = new List<string>();
        // A running game gives an empty list rather than an error.
        if (Local.FiveMRunning()) return gone;
        foreach (var id in Withdrawn(Local.Installed, catalog))
            try { Uninstall(id); gone.Add(id); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        return gone;
    }

    public static void Uninstall(string id)
    {
        if (Local.FiveMRunning()) throw new InvalidOperationException("Close FiveM first, then remove the mod.");
        var all = Local.Installed;
        // Removing a mod also removes every part recorded as its companion.
        foreach (var r in all.Where(x => x.Id == id || x.CompanionOf == id))
            Delete(r);
        all.RemoveAll(x => x.Id == id || x.CompanionOf == id);
        Local.Installed = all;
    }

    /// <summary>Remove a manually installed mod: there's no record, only the file at its install name.</summary>
    public static void UninstallManual(string modsFolder, string installName)
    {
        if (Local.FiveMRunning()) throw new InvalidOperationException("Close FiveM first, then uninstall.");
        var p = Path.Combine(modsFolder, installName);
        if (File.Exists(p)) File.Delete(p);
    }

    /// <summary>
    /// Uninstall everything: our installs AND any catalog mod at its own install name in the game's mods folder
    /// (manual installs). Returns the number removed.
    /// </summary>
    public static int UninstallEverything(string? modsFolder, IEnumerable<ModInfo> catalog)
    {
        if (Local.FiveMRunning()) throw new InvalidOperationException("Close FiveM first, then uninstall.");
        // RemoveAll returns -1 only while the game runs, which was ruled out just before.
        var n = RemoveAll();
        if (modsFolder != null)
            foreach (var m in catalog.Where(m => !m.IsAddon))
            {
                var p = Path.Combine(modsFolder, m.InstallName);
                if (File.Exists(p)) { File.Delete(p); n++; }
            }
        return n;
    }

    /// <summary>Drop ReShade records whose zip is gone but whose state file is still there.</summary>
    public static void SweepOrphans()
    {
        if (Local.FiveMRunning()) return;
        var all = Local.Installed;
        // A record whose zip is gone but whose .json state file remains counts as an orphan.
        var orphans = all.Where(r => ReShadePart.Is(r) && !File.Exists(r.Path) && File.Exists(r.Path + ".json")).ToList();
        if (orphans.Count == 0) return;
        foreach (var r in orphans)
            try { Delete(r); all.Remove(r); }
            catch (IOException) { }
        Local.Installed = all;
    }

    /// <summary>Remove one installed mod's files.</summary>
    private static void Delete(InstalledMod r)
    {
        // Parts are undone first, so replaced game files are put back before their zip is deleted.
        if (ReShadePart.Is(r)) ReShadePart.Remove(r);
        else if (CitizenPart.Is(r)) CitizenPart.Remove(r);
        if (File.Exists(r.Path)) { File.SetAttributes(r.Path, FileAttributes.Normal); File.Delete(r.Path); }
        if (r.Cache != null && File.Exists(r.Cache)) File.Delete(r.Cache);
        // For .rpf mods the working copy is at the parked path, which also has to go.
        if (r.Path.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase) && File.Exists(Session.Parked(r)))
            File.Delete(Session.Parked(r));
        var keyFile = Path.ChangeExtension(r.Path, ".key");
        if (r.Path.EndsWith(".pjp", StringComparison.OrdinalIgnoreCase) && File.Exists(keyFile))
            File.Delete(keyFile);
    }
}
