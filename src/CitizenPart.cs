/*
 * Installs a mod's shader zip into the game's citizen folder and takes it out again. Entries vets
 * the zip's file names, Apply extracts each matching entry after moving a differing original
 * aside, and Remove deletes those files, restores originals and prunes emptied folders. Both work
 * out the citizen folder from where the zip is parked.
 */
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace TellaNex;

/// <summary>
/// The shader part of a mod: a zip holding only compiled shaders, parked in a hidden folder beside the
/// mods folder and unpacked into the game's citizen folder. An original file it replaces is kept beside
/// it and put back when the part is removed.
/// </summary>
public static class CitizenPart
{
    private const string Bak = ".pajalabs_bak";

    /// <summary>
    /// Matched against lowercased names, so only .fxc files directly inside the two shader folders
    /// pass.
    /// </summary>
    private static readonly Regex Ok = new("^common/shaders/win32_40(_lq)?_final/[a-z0-9_]+\\.fxc$");

    public static bool Is(InstalledMod r) =>
        r.Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && !ReShadePart.Is(r);

    /// <summary>
    /// For a mods folder C:\Game\mods\ this gives C:\Game\.pajalabs\&lt;id&gt;.zip.
    /// </summary>
    public static string ParkedZip(string modsFolder, string id) =>
        Path.Combine(Directory.GetParent(modsFolder.TrimEnd('\\'))!.FullName, ".pajalabs", id + ".zip");

    /// <summary>
    /// Two levels up from the parked zip: C:\Game\.pajalabs\x.zip yields C:\Game\citizen.
    /// </summary>
    private static string Citizen(InstalledMod r) =>
        Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(r.Path))!, "citizen");

    private static string Norm(ZipArchiveEntry e) => e.FullName.Replace('\\', '/').ToLowerInvariant();

    /// <summary>The zip's files, normalised. Anything that isn't a shader stops it.</summary>
    public static List<string> Entries(string zip)
    {
        using var z = ZipFile.OpenRead(zip);
        var names = z.Entries.Where(e => !e.FullName.EndsWith('/')).Select(Norm).ToList();
        if (names.Count == 0 || names.Any(n => !Ok.IsMatch(n)))
            throw new InvalidDataException("The shader part of this mod has unexpected files. Nothing was installed - contact Raldevex Labs.");
        return names;
    }

    public static void Apply(InstalledMod r)
    {
        if (!File.Exists(r.Path)) return;
        var citizen = Citizen(r);
        using var z = ZipFile.OpenRead(r.Path);
        foreach (var e in z.Entries.Where(e => Ok.IsMatch(Norm(e))))
        {
            var file = Path.Combine(citizen, Norm(e).Replace('/', '\\'));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The backup is taken only once, so reapplying never overwrites the first original,
            // and a file identical to the entry gets no backup.
            if (File.Exists(file) && !File.Exists(file + Bak) && !Same(e, file))
                File.Move(file, file + Bak);
            e.ExtractToFile(file, true);
        }
    }

    private static bool Same(ZipArchiveEntry e, string file)
    {
        // A length mismatch settles it without reading either file.
        if (new FileInfo(file).Length != e.Length) return false;
        using var s = e.Open();
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return File.ReadAllBytes(file).AsSpan().SequenceEqual(ms.ToArray());
    }

    public static void Remove(InstalledMod r)
    {
        if (!File.Exists(r.Path)) return;
        var citizen = Citizen(r);
        var common = Path.Combine(citizen, "common");
        // Entries throws before any file is touched if the zip holds a non-shader name.
        foreach (var name in Entries(r.Path))
            try
            {
                // An IOException on one file skips to the next.
                var file = Path.Combine(citizen, name.Replace('/', '\\'));
                if (File.Exists(file)) File.Delete(file);
                if (File.Exists(file + Bak)) File.Move(file + Bak, file);
                // Climbs from the file's folder deleting empty ones, and stops before common,
                // which is kept.
                for (var dir = Path.GetDirectoryName(file)!;
                     dir.Length > common.Length && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any();
                     dir = Path.GetDirectoryName(dir)!)
                    Directory.Delete(dir);
            }
            catch (IOException) { }
    }
}
