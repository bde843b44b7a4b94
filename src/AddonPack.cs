using System.IO;

namespace TellaNex;

/// <summary>
/// An add-on: a .pjp pack that runs on ReShade. It stays encrypted on disk, with its key beside it in a
/// ".key" file. Session writes engine.lic into the folder above the packs.
/// </summary>
public static class AddonPack
{
    public static string PacksDir => Path.Combine(Local.Dir, "packs");

    /// <summary>An add-on needs a ReShade setup in FiveM.app\plugins, where FiveM loads ReShade.</summary>
    public static void CheckReShade(string modsFolder)
    {
        if (!File.Exists(Path.Combine(Directory.GetParent(modsFolder.TrimEnd('\\'))!.FullName, "plugins", "dxgi.dll")))
            throw new InvalidOperationException("This add-on runs on ReShade: install a ReShade look first, then add it.");
    }

    /// <summary>
    /// Download the pack, check it against the key's hash and set it down with its key in
    /// <see cref="PacksDir"/>, or in <paramref name="modsFolder"/> for a test install, which isn't recorded.
    /// </summary>
    public static async Task<InstalledMod> Install(Api api, ModInfo mod, KeyResult key, string modsFolder,
        Action<string, double> stage, CancellationToken ct, bool test)
    {
        var dir = test ? modsFolder : PacksDir;
        Directory.CreateDirectory(dir);
        var pack = Path.Combine(dir, mod.InstallName);
        // The download, and the decrypted copy that is only hashed, sit beside the pack until it is set down.
        var enc = Path.Combine(dir, "." + mod.InstallName + ".dl");
        var part = Path.Combine(dir, "." + mod.InstallName + ".part");
        try
        {
            await api.DownloadFile(mod.Id, enc, (d, t) =>
                stage($"Downloading {d / 1048576.0:F1} / {Math.Max(t, d) / 1048576.0:F1} MB", t > 0 ? 0.05 + 0.75 * d / t : 0.4), ct);
            await Installer.Fetch(enc, part, key, stage, "Checking...", 0.8, 0.15, ct);
            // The pack is kept as it came, encrypted; only its key is written beside it.
            File.Move(enc, pack, true);
            File.WriteAllText(Path.ChangeExtension(pack, ".key"), key.Key);
        }
        finally
        {
            try { if (File.Exists(enc)) File.Delete(enc); } catch { }
            try { if (File.Exists(part)) File.Delete(part); } catch { }
        }
        var r = new InstalledMod
        {
            Id = mod.Id, Version = mod.Version, Path = pack, Sha256 = mod.Sha256, Installed = DateTime.Now,
        };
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
}
