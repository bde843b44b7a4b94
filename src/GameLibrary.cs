/*
 * Builds the list of installed games by probing several launcher and registry sources in turn,
 * each appending GameInfo entries to one shared list. Scan runs every source inside its own catch,
 * so a failure stops only that source, and entries added before the failure stay in the list. It
 * then drops games with no qualifying executables, keeps the first entry per install folder, and
 * sorts by name. Exes supplies each game's executables by searching its folder tree, and AllExes
 * flattens those lists into one set of paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Win32;

namespace TellaNex;

/// <summary>Installed games, with the sizeable .exe files in each folder.</summary>
public record GameInfo(string Name, string Store, string Folder, string Launch, List<string> Exes);

/// <summary>
/// Where the games actually are: Steam's library folders, Epic's JSON manifests in
/// %ProgramData%\Epic\EpicGamesLauncher\Data\Manifests, the GOG and Ubisoft HKLM keys,
/// Uninstall entries from known publishers, and FiveM.
/// </summary>
public static class GameLibrary
{
    public static List<GameInfo> Scan()
    {
        // Sources append in call order, and the grouping below keeps the first entry per folder,
        // so Steam wins over Epic, GOG, Ubisoft, Uninstall and FiveM when two of them report the
        // same folder.
        var list = new List<GameInfo>();
        // Each launcher is best-effort; one corrupt sub-key (a Uninstall entry without DisplayName, a Steam KeyValue wrinkle,
        // a locked registry hive) throws out of its loop and would empty the whole scan — never leave zero games.
        void Try(Action a) { try { a(); } catch { } }
        Try(() => Steam(list));
        Try(() => Epic(list));
        Try(() => Registry32(@"GOG.com\Games", list, "GOG", k => (k.GetValue("gameName") as string, k.GetValue("path") as string, k.GetValue("exe") as string)));
        Try(() => Registry32(@"Ubisoft\Launcher\Installs", list, "Ubisoft", k => (null, k.GetValue("InstallDir") as string, null)));
        Try(() => Uninstall(list));
        Try(() => FiveM(list));
        // Folders are compared after trimming trailing slashes and lowercasing, so "C:\Games\X\"
        // and "c:\games\x" collapse into one game, and the earlier source's name and launch string
        // are kept.
        return list.Where(g => g.Exes.Count > 0).GroupBy(g => g.Folder.TrimEnd('\\', '/').ToLowerInvariant()).Select(x => x.First()).OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Paths are compared case-insensitively and the first spelling seen is kept, in game order.
    /// </summary>
    public static List<string> AllExes(IEnumerable<GameInfo> games) => games.SelectMany(g => g.Exes).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    // ---------------------------------------------------------------- Steam
    // libraryfolders.vdf enumerates every library besides the Steam folder itself.
    private static void Steam(List<GameInfo> list)
    {
        var steamPath = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")?.GetValue("SteamPath") as string;
        if (steamPath == null) return;
        // The registry value uses forward slashes, so they are converted to backslashes before
        // paths are built from it.
        var first = steamPath.Replace('/', '\\');
        var steam = new List<string> { first };
        var vdf = Path.Combine(first, "steamapps", "libraryfolders.vdf");
        if (File.Exists(vdf))
        {
            var re = new Regex("\"path\"\\s+\"([^\"]+)\"");
            // The VDF file stores backslashes doubled, so a captured value like D:\\SteamLibrary
            // becomes D:\SteamLibrary.
            steam.AddRange(re.Matches(File.ReadAllText(vdf)).Select(m => m.Groups[1].Value.Replace(@"\\", @"\")));
        }
        // The Steam folder and the libraries from the file can overlap, so roots are deduplicated
        // case-insensitively and each is scanned once.
        foreach (var root in steam.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var apps = Path.Combine(root, "steamapps");
            if (!Directory.Exists(apps)) continue;
            foreach (var acf in Directory.GetFiles(apps, "appmanifest_*.acf"))
            {
                var txt = File.ReadAllText(acf);
                // V returns an empty string when the key is absent, which is how a manifest
                // without a name gets skipped below.
                string V(string k) { var m = Regex.Match(txt, "\"" + k + "\"\\s+\"([^\"]*)\""); return m.Success ? m.Groups[1].Value : ""; }
                var name = V("name");
                // Tools, soundtracks and runtimes sit in the library as ordinary AppIDs.
                if (name.Length == 0 || NotAGameTitle.IsMatch(name)) continue;
                var dir = Path.Combine(apps, "common", V("installdir"));
                if (!Directory.Exists(dir)) continue;
                list.Add(new GameInfo(name, "Steam", dir, "steam://rungameid/" + V("appid"), Exes(dir)));
            }
        }
    }

    // ---------------------------------------------------------------- Epic
    private static void Epic(List<GameInfo> list)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
        if (!Directory.Exists(dir)) return;
        foreach (var item in Directory.GetFiles(dir, "*.item"))
        {
            // A manifest that is not valid JSON throws here, which ends the whole Epic loop;
            // Scan's catch keeps games already added.
            using var doc = JsonDocument.Parse(File.ReadAllText(item));
            var r = doc.RootElement;
            // Only manifests whose AppCategories array contains "games" are considered.
            if (!r.TryGetProperty("AppCategories", out var cats) || cats.ValueKind != JsonValueKind.Array || !cats.EnumerateArray().Any(c => c.GetString() == "games")) continue;
            // Missing or non-string properties read as an empty string, so an absent
            // InstallLocation fails the Directory.Exists check below.
            string S(string k) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            var name = S("DisplayName");
            var install = S("InstallLocation");
            if (NotAGameTitle.IsMatch(name) || !Directory.Exists(install)) continue;
            list.Add(new GameInfo(name, "Epic", install, "com.epicgames.launcher://apps/" + S("AppName") + "?action=launch&silent=true", Exes(install)));
        }
    }

    // ------------------------------------------------------ GOG / Ubisoft
    private static void Registry32(string sub, List<GameInfo> list, string store, Func<RegistryKey, (string? Name, string? Folder, string? Exe)> read)
    {
        // Both callers read the 32-bit registry view under WOW6432Node.
        using var root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\" + sub);
        if (root == null) return;
        foreach (var key in root.GetSubKeyNames())
        {
            using var k = root.OpenSubKey(key);
            if (k == null) continue;
            var (name, folder, exe) = read(k);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
            // The Ubisoft reader always supplies a null name, so Ubisoft titles are the install
            // folder's last path component.
            var title = name ?? new DirectoryInfo(folder).Name;
            // The launch target is the registered exe only when it is non-empty and exists on
            // disk; otherwise the folder itself is used.
            list.Add(new GameInfo(title, store, folder, exe is { Length: > 0 } e && File.Exists(e) ? e : folder, Exes(folder)));
        }
    }

    // -------------------------------------------------------------------- any store
    // Uninstall entries published by a known game publisher, minus their launchers and clients.
    private static readonly Regex NotAGameTitle = new("redistributable|steamworks|proton|steam linux runtime|dedicated server|\\bsdk\\b|soundtrack|unreal engine|bridge|plugin|benchmark tool|wallpaper engine|obs studio|blender|soundpad|voicemod|voicemeeter|aseprite|krita|rpg maker|gamemaker|substance|clip studio|fps monitor|lossless scaling|msi afterburner|spacedesk|virtual desktop|steamvr|desktop mate|bongo cat", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static void Uninstall(List<GameInfo> list)
    {
        // Only Uninstall entries whose Publisher matches one of these names are kept.
        var publisher = new Regex("Electronic Arts|Blizzard Entertainment|Riot Games|Rockstar (North|Games)|Ubisoft|CD PROJEKT|Bethesda|Activision", RegexOptions.IgnoreCase);
        // Both hives and both registry views are walked, so one product can appear up to four
        // times; Scan's folder grouping removes the repeats.
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            foreach (var path in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
            {
                using var parent = hive.OpenSubKey(path);
                if (parent == null) continue;
                foreach (var key in parent.GetSubKeyNames())
                {
                    using var k = parent.OpenSubKey(key);
                    // Entries lacking a string DisplayName or Publisher are skipped before any
                    // further checks.
                    if (k?.GetValue("DisplayName") is not string name || k.GetValue("Publisher") as string is not { } pub || !publisher.IsMatch(pub)) continue;
                    if (k.GetValue("InstallLocation") is not string loc || string.IsNullOrEmpty(loc) || !Directory.Exists(loc)) continue;
                    // Launchers, clients and similar tools from the same publishers are filtered
                    // out by name.
                    if (Regex.IsMatch(name, "launcher|app$|client|sdk|social club|battle\\.net$|ea app|origin", RegexOptions.IgnoreCase)) continue;
                    // The store label is the publisher's first word, so "Electronic Arts" gives
                    // "Electronic" and "Riot Games" gives "Riot".
                    list.Add(new GameInfo(name, pub.Split(' ')[0], loc, loc, Exes(loc)));
                }
            }
    }

    // FiveM lives per user under LocalAppData; besides FiveM.exe, the game processes it spawns sit in its cache folder.
    private static void FiveM(List<GameInfo> list)
    {
        var lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var fx = Path.Combine(lad, "FiveM");
        var gui = Path.Combine(fx, "FiveM.exe");
        // Without FiveM.exe nothing is added; with it, the exe list is never empty, so FiveM
        // always survives Scan's filter.
        if (!File.Exists(gui)) return;
        var exes = new List<string> { gui };
        var subprocess = Path.Combine(fx, "FiveM.app", "data", "cache", "subprocess");
        // These spawned game processes are listed directly and bypass the filters applied in Exes.
        if (Directory.Exists(subprocess)) exes.AddRange(Directory.GetFiles(subprocess, "FiveM_*GTAProcess.exe"));
        list.Add(new GameInfo("FiveM", "FiveM", fx, gui, exes));
    }

    // ------------------------------------------------------------------ exes
    private static readonly Regex NotGame = new("unins|setup|install|redist|vc_?redist|dxsetup|directx|crash|report|helper|updater|uploader|cleanup|easyanticheat_setup|be_?service|prereq|dotnet|vcredist|ue4prereq|ue5prereq|touchup|cefprocess|webhelper", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Returns up to 12 executables from the folder and up to three levels of subfolders, skipping
    /// inaccessible folders, names that look like installers or helpers, and files under 1,000,000
    /// bytes.
    /// </summary>
    static List<string> Exes(string dir)
    {
        // A missing folder yields an empty list, which makes Scan drop that game.
        if (!Directory.Exists(dir)) return new();
        return Directory.EnumerateFiles(dir, "*.exe", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true })
            .Where(f => !NotGame.IsMatch(Path.GetFileName(f)) && new FileInfo(f).Length >= 1_000_000).Take(12).ToList();
    }
}
