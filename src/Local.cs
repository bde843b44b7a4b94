/*
 * Keeps per-user app data in one folder: settings and the installed-mod list as indented JSON, and
 * a session token encrypted with Windows DPAPI for the current user. It also derives a hashed
 * device ID, finds the FiveM mods folder and checks for a running FiveM or GTA V process. Each
 * property reads or writes its file on every access, with no caching, so assigning Settings or
 * Installed replaces the whole file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using System.IO;

namespace TellaNex;

public static class Local
{
    /// <summary>
    /// A non-empty PJ_DATA_DIR overrides the default folder under the roaming AppData.
    /// </summary>
    public static readonly string Dir = (Environment.GetEnvironmentVariable("PJ_DATA_DIR") is { Length: > 0 } o)
        ? o : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PELSAREX");

    /// <summary>
    /// Creates the folder before building any path, so every read and write below can assume it
    /// exists.
    /// </summary>
    private static string P(string f) { Directory.CreateDirectory(Dir); return Path.Combine(Dir, f); }
    private static readonly JsonSerializerOptions J = new() { WriteIndented = true };

    public static LocalSettings Settings
    {
        get => File.Exists(P("settings.json")) ? JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(P("settings.json"))) ?? new() : new();
        set => File.WriteAllText(P("settings.json"), JsonSerializer.Serialize(value, J));
    }
    public static List<InstalledMod> Installed
    {
        // Old ids are renamed in the raw JSON before parsing, so files saved with nova_visual or
        // nova_grafik load under the aether ids.
        get => File.Exists(P("installed.json"))
            ? (JsonSerializer.Deserialize<List<InstalledMod>>(File.ReadAllText(P("installed.json"))
                .Replace("\"nova_visual\"", "\"aether_visual\"").Replace("\"nova_grafik\"", "\"aether_grafik\"")) ?? new())
            : new();
        set => File.WriteAllText(P("installed.json"), JsonSerializer.Serialize(value, J));
    }

    public static string? Token
    {
        get
        {
            // Any failure, such as a file written by another Windows user or a damaged file,
            // yields null, the same as no session.
            try { return File.Exists(P("session.dat")) ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(P("session.dat")), null, DataProtectionScope.CurrentUser)) : null; }
            catch { return null; }
        }
        set
        {
            // Assigning null deletes the stored session.
            if (value is null) { if (File.Exists(P("session.dat"))) File.Delete(P("session.dat")); return; }
            File.WriteAllBytes(P("session.dat"), ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
        }
    }

    /// <summary>Stable device ID: hash of the Windows MachineGuid (fallback: machine+user).</summary>
    public static string Hwid()
    {
        string guid = "";
        try { using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"); guid = k?.GetValue("MachineGuid") as string ?? ""; } catch { }
        if (guid == "") guid = Environment.MachineName + Environment.UserName;
        // The value is SHA-256 of "PELSAREX|" plus the GUID, as 32 lowercase hex characters, which
        // is the first 128 bits.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("PELSAREX|" + guid))).ToLowerInvariant()[..32];
    }

    public static string? DetectModsFolder()
    {
        // A saved folder is used only while it still exists; otherwise detection falls back to
        // FiveM's default location.
        if (!string.IsNullOrEmpty(Settings.ModsFolder) && Directory.Exists(Settings.ModsFolder)) return Settings.ModsFolder;
        string fivem = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM", "FiveM.app");
        if (Directory.Exists(fivem)) { string mods = Path.Combine(fivem, "mods"); Directory.CreateDirectory(mods); return mods; }
        return null;
    }

    public static bool FiveMRunning()
    {
        var procs = System.Diagnostics.Process.GetProcesses();
        // ProcessName can throw for a process that has already exited, so each check catches on
        // its own and counts as no match.
        try { return procs.Any(p => { try { return p.ProcessName.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase) || p.ProcessName.StartsWith("GTA5", StringComparison.OrdinalIgnoreCase); } catch { return false; } }); }
        finally { foreach (var p in procs) p.Dispose(); }
    }
}
