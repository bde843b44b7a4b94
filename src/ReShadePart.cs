using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TellaNex;

/// <summary>
/// A ReShade look: a zip holding a ReShade setup, parked in a hidden folder beside the mods folder and
/// unpacked into FiveM.app\plugins, where FiveM loads ReShade. The files it set down are kept in
/// "&lt;zip&gt;.json", so Remove works even when the zip is gone. A ReShade file the user already had is
/// kept beside it and put back when the look is removed.
/// </summary>
public static class ReShadePart
{
    private const string Bak = ".pajalabs_bak";

    /// <summary>
    /// Only ReShade itself (dxgi.dll), its settings and presets (.ini) and the shaders and textures under
    /// reshade-shaders pass; names are matched after lowercasing and turning backslashes into slashes. No
    /// part of a name starts with a dot, so ".." can't lead out of the plugins folder.
    /// </summary>
    private static readonly Regex Ok = new(@"^(dxgi\.dll|[a-z0-9_-][a-z0-9 _.-]*\.ini|reshade-shaders/(shaders|textures)/([a-z0-9_-][a-z0-9 _.-]*/)*[a-z0-9_-][a-z0-9 _.-]*\.(fx|fxh|png|jpg|jpeg|dds|bmp|tga))$");

    /// <summary>ReShade zips are parked in their own folder, so they can't be taken for a CitizenPart zip.</summary>
    public static bool Is(InstalledMod r) =>
        r.Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
        && string.Equals(Path.GetFileName(Path.GetDirectoryName(r.Path)), "reshade", StringComparison.OrdinalIgnoreCase);

    public static string ParkedZip(string modsFolder, string id) =>
        Path.Combine(Directory.GetParent(modsFolder.TrimEnd('\\'))!.FullName, ".pajalabs", "reshade", id + ".zip");

    // FiveM.app\.pajalabs\reshade\<id>.zip -> FiveM.app\plugins
    private static string Plugins(string zip) =>
        Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(zip)))!, "plugins");

    private static string Norm(ZipArchiveEntry e) => e.FullName.Replace('\\', '/').ToLowerInvariant();

    /// <summary>The zip's files. Anything that isn't part of a ReShade setup stops it.</summary>
    public static List<ZipArchiveEntry> Entries(ZipArchive z)
    {
        var files = z.Entries.Where(e => !e.FullName.EndsWith('/') && !e.FullName.EndsWith('\\')).ToList();
        // An empty zip is refused as well as one holding anything else.
        if (files.Count == 0 || files.Any(e => !Ok.IsMatch(Norm(e))))
            throw new InvalidDataException("The ReShade look of this mod has unexpected files. Nothing was installed - contact Raldevex Labs.");
        return files;
    }

    // The files a look set down, as recorded in its state file.
    private static List<string> Files(string state) =>
        File.Exists(state) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(state)) ?? [] : [];

    // The files the other installed looks set down.
    private static HashSet<string> Others(string zip) =>
        Directory.GetFiles(Path.GetDirectoryName(zip)!, "*.json").Where(f => !string.Equals(Path.GetFileName(f), Path.GetFileName(zip) + ".json", StringComparison.OrdinalIgnoreCase)).SelectMany(Files).ToHashSet();

    public static void Install(string parkedZip)
    {
        var plugins = Plugins(parkedZip);
        var state = parkedZip + ".json";
        // An update finds the files of its own earlier version; those are ours, not the user's.
        var old = Files(state);
        var others = Others(parkedZip);
        using var z = ZipFile.OpenRead(parkedZip);
        var entries = Entries(z);
        var names = entries.Select(Norm).ToList();
        // Written before anything is set down, so a failure half way still leaves every file to Remove.
        File.WriteAllText(state, JsonSerializer.Serialize(names.Union(old).ToList()));
        foreach (var e in entries)
        {
            var file = Path.Combine(plugins, Norm(e));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Only the user's own file is backed up, and only once, so the true original is never
            // overwritten with a look's file.
            if (File.Exists(file) && !File.Exists(file + Bak) && !old.Contains(Norm(e)) && !others.Contains(Norm(e)))
                File.Move(file, file + Bak);
            e.ExtractToFile(file, true);
        }
        // Files of the earlier version that this one no longer has are taken out.
        Undo(plugins, old.Except(names), others);
        File.WriteAllText(state, JsonSerializer.Serialize(names));
    }

    public static void Remove(InstalledMod r)
    {
        var state = r.Path + ".json";
        if (!File.Exists(state)) return;
        Undo(Plugins(r.Path), Files(state), Others(r.Path));
        // The state goes last: a removal that failed part way can be run again.
        File.Delete(state);
    }

    /// <summary>
    /// Deletes the look's files and puts the user's originals back. A file another installed look also
    /// set down is left to that look.
    /// </summary>
    private static void Undo(string plugins, IEnumerable<string> names, HashSet<string> others)
    {
        foreach (var name in names.Where(n => !others.Contains(n)))
        {
            var file = Path.Combine(plugins, name);
            if (File.Exists(file)) File.Delete(file);
            if (File.Exists(file + Bak)) File.Move(file + Bak, file);
            // Emptied folders are removed upward, but never the plugins folder itself.
            for (var dir = Path.GetDirectoryName(file)!;
                 dir.Length > plugins.Length && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any();
                 dir = Path.GetDirectoryName(dir)!)
                Directory.Delete(dir);
        }
    }
}
