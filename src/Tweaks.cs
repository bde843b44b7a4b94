/*
 * Reads and writes NVIDIA driver profile settings through NVAPI function pointers looked up by id,
 * and also holds a bindable optimizer step row and a settings backup record. Apply opens a Session
 * and writes each entry of Settings to the base profile. It moves the prefer-maximum-performance
 * power setting off the base profile and onto the game executables' driver profiles, or onto a
 * profile it creates for FiveM executables the driver does not list. Every prior value goes into a
 * caller-owned dictionary. Restore reads that same dictionary back, so it must be kept between the
 * two calls.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace TellaNex;

/// <summary>One optimizer step with its result text and the brush it is shown in.</summary>
public class OptStep : System.ComponentModel.INotifyPropertyChanged
{
    public string Title { get; }
    public string Detail { get; }
    private string _result = "";
    private string _tone = "InkSoft";
    public OptStep(string title, string detail) { Title = title; Detail = detail; }
    /// <summary>
    /// Changed picks up "Result" through CallerMemberName, so bound views refresh.
    /// </summary>
    public string Result { get => _result; set { _result = value; Changed(); } }
    /// <summary>
    /// ResultBrush is derived from _tone, so a separate notification is raised for it as well.
    /// </summary>
    public string Tone { get => _tone; set { _tone = value; Changed(); Changed(nameof(ResultBrush)); } }
    /// <summary>
    /// The tone is used as an application resource key on every read, so each Tone value must name
    /// a Brush resource.
    /// </summary>
    public System.Windows.Media.Brush ResultBrush => (System.Windows.Media.Brush)System.Windows.Application.Current.Resources[_tone];
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));
}

/// <summary>A settings save file — what the values were and what we changed them to.</summary>
public class OptimizeBackup
{
    public Dictionary<string, string> Values { get; set; } = new();
    public Dictionary<string, string> Applied { get; set; } = new();
    public Dictionary<string, int> HzApplied { get; set; } = new();
    public string? PowerScheme { get; set; }
    public bool DvrSaved { get; set; }
    public Dictionary<string, string> Files { get; set; } = new();
    public Dictionary<string, int> Hz { get; set; } = new();
    public int? GameDvrEnabled { get; set; }
    public int? AppCaptureEnabled { get; set; }
    public int? AutoGameMode { get; set; }
    public DateTime When { get; set; }
}

/// <summary>NVIDIA driver profile settings through NVAPI: shader cache, latency and power for
/// GTA V / FiveM. Prior values are recorded in a backup so Restore puts back only what was changed.</summary>
public static class NvProfile
{
    private const uint PreferMax = 0x1057EB71u;   // power management mode: 1 = prefer maximum performance
    /// <summary>
    /// Version packs 1 into the high 16 bits and the block size into the low bits: (1 &lt;&lt; 16)
    /// | 12320 = 0x13020, written at offset 0 of every setting block.
    /// </summary>
    private const int Size = 12320;
    /// <summary>
    /// Counts also reads OffLocation and OffPredef from the profile-info block, where they serve as
    /// the app and setting counts.
    /// </summary>
    private const int OffId = 0x1004, OffType = 0x1008, OffLocation = 0x100C, OffPredef = 0x1010, OffCurrent = 0x201C;
    private const uint Version = (1u << 16) | (uint)Size;
    private const int NotFound = -160;                     // NVAPI_SETTING_NOT_FOUND
    /// <summary>
    /// Block stamps AppSize and ProfSize with version 1, giving 12296 | 1 &lt;&lt; 16 and 0x1014 |
    /// 1 &lt;&lt; 16 as the header word.
    /// </summary>
    private const int AppSize = 12296;
    private const int ProfSize = 0x1014;
    private const string OwnProfile = "Raldevex Labs FiveM";
    private const string OwnProfileKey = "profile:" + OwnProfile;  // the backup key (added even with nothing to restore)
    private const string AppKey = "app:";                           // backup prefix; with the exe name underneath

    [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint QueryInterface(uint id);

    /// <summary>
    /// A name carrying a directory is accepted only when its file name fits the FiveM pattern,
    /// while bare names may also be GTA names. For example, "C:\g\GTA5.exe" is rejected, but
    /// "gta5.exe" is accepted because the comparison ignores case.
    /// </summary>
    private static bool OurExe(string exe)
    {
        string file = Path.GetFileName(exe);
        if (file != exe) return FiveMGame.IsMatch(file);
        return GtaExes.Contains(exe, StringComparer.OrdinalIgnoreCase) || FiveMGame.IsMatch(exe);
    }
    /// <summary>
    /// Falls back to the bare FiveM_GTAProcess.exe name when Optimizer.FiveMExes yields no path
    /// whose file name matches, so FiveM is always looked up.
    /// </summary>
    private static IEnumerable<string> GameExes()
    {
        var fivem = Optimizer.FiveMExes().Where(p => FiveMGame.IsMatch(Path.GetFileName(p))).ToList();
        return GtaExes.Concat(fivem.Count > 0 ? fivem : new() { "FiveM_GTAProcess.exe" });
    }

    /// <summary>
    /// The pointer is resolved on every call. A zero pointer becomes an InvalidOperationException,
    /// which Apply's per-setting catch logs as "not supported".
    /// </summary>
    private static T F<T>(uint id) where T : Delegate
    {
        nint fn = QueryInterface(id);
        if (fn == 0) throw new InvalidOperationException($"NVAPI function 0x{id:X8} missing");
        return Marshal.GetDelegateForFunctionPointer<T>(fn);
    }

    // NVAPI strings are UTF-16, at most 2047 characters plus the terminator
    private static nint Block(int size, int version, int offset, string text)
    {
        nint block = Marshal.AllocHGlobal(size);
        // Every block size used is a multiple of 4, so these writes zero the whole block.
        for (int i = 0; i < size; i += 4) Marshal.WriteInt32(block, i, 0);
        // Name buffers pass version 0 and get no header, because their text starts at offset 0.
        if (version != 0) Marshal.WriteInt32(block, 0, size | version << 16);
        char[] chars = text.ToCharArray();
        // At most 2047 characters are copied, so a zeroed terminator always remains. In a
        // 4096-byte name block that is 4094 bytes of text plus 2 zero bytes.
        Marshal.Copy(chars, 0, block + offset, Math.Min(chars.Length, 2047));
        return block;
    }

    /// <summary>
    /// Returns the handle of the profile that owns the executable, or 0 for any nonzero status. The
    /// app block the call fills in is discarded.
    /// </summary>
    private static nint FindApp(Session s, string exe)
    {
        nint name = Block(4096, 0, 0, exe);
        nint app = Block(AppSize, 1, 8, "");
        try
        {
            return F<DFindApp>(0xEEE566B2u)(s.H, name, out var prof, app) == 0 ? prof : 0;
        }
        finally { Marshal.FreeHGlobal(name); Marshal.FreeHGlobal(app); }
    }

    private static nint FindProfile(Session s, string profileName)
    {
        nint name = Block(4096, 0, 0, profileName);
        try
        {
            return F<DFindProfile>(0x7E4A9A0Bu)(s.H, name, out var prof) == 0 ? prof : 0;
        }
        finally { Marshal.FreeHGlobal(name); }
    }

    /// <summary>
    /// Reuses the profile by name or creates it, then adds every executable to it. Any failure
    /// throws before Apply records app keys or sets the power value.
    /// </summary>
    private static nint OwnProfileWith(Session s, IEnumerable<string> exes)
    {
        nint prof = FindProfile(s, OwnProfile);
        if (prof == 0)
        {
            // The profile name goes at offset 4, after the version word.
            nint info = Block(ProfSize, 1, 4, OwnProfile);
            try
            {
                if (F<DCreateProfile>(0xCC176068u)(s.H, info, out prof) != 0)
                    throw new InvalidOperationException("NVAPI profile create failed");
            }
            finally { Marshal.FreeHGlobal(info); }
        }
        foreach (var exe in exes)
        {
            nint app = Block(AppSize, 1, 8, exe);
            try
            {
                if (F<DCreateApp>(0x4347A9DEu)(s.H, prof, app) != 0)
                    throw new InvalidOperationException("NVAPI add " + exe + " failed");
            }
            finally { Marshal.FreeHGlobal(app); }
        }
        return prof;
    }

    private static (int apps, int settings) Counts(Session s, nint prof)
    {
        nint info = Block(ProfSize, 1, 4, "");
        try
        {
            if (F<DInfo>(0x61CD6FD6u)(s.H, prof, info) != 0) throw new InvalidOperationException("NVAPI profile info failed");
            return (Marshal.ReadInt32(info, OffLocation), Marshal.ReadInt32(info, OffPredef));
        }
        finally { Marshal.FreeHGlobal(info); }
    }

    /// <summary>
    /// Deletes the profile only when it still looks exactly as Apply left it: power set to 1, the
    /// same number of apps, and one setting. For example, with 2 recorded apps but 3 in the driver,
    /// only PreferMax is removed and the profile stays.
    /// </summary>
    private static string UndoOwnProfile(Session s, int ourApps)
    {
        nint prof = FindProfile(s, OwnProfile);
        if (prof == 0) return "✓ NVIDIA FiveM profile already gone";
        var (apps, settings) = Counts(s, prof);
        // Get returns null for predefined or inherited values, so ours means the value 1 is set on
        // this profile itself.
        bool ours = Get(s, prof, PreferMax) == 1u;
        if (ours && apps == ourApps && settings == 1)
        {
            if (F<DDeleteProfile>(0x17093206u)(s.H, prof) != 0) throw new InvalidOperationException("NVAPI profile delete failed");
            return $"✓ NVIDIA profile \"{OwnProfile}\" removed";
        }
        if (ours && F<DRestore>(0xE4A26362u)(s.H, prof, PreferMax) != 0) throw new InvalidOperationException("NVAPI setting delete failed");
        return $"– NVIDIA profile \"{OwnProfile}\" kept: it was changed outside Raldevex Labs (only our setting was taken out)";
    }

    private static uint? Get(Session s, uint id) => Get(s, s.Base, id);

    /// <summary>
    /// Returns null when the setting is not found, when the predefined flag is nonzero, or, on a
    /// non-base profile, when the word at OffLocation is nonzero. Otherwise it returns the current
    /// value.
    /// </summary>
    private static uint? Get(Session s, nint profile, uint id)
    {
        nint setting = Marshal.AllocHGlobal(Size);
        try
        {
            // The block is zeroed before the version word so that stale memory never reaches the
            // driver.
            for (int i = 0; i < Size; i += 4) Marshal.WriteInt32(setting, i, 0);
            Marshal.WriteInt32(setting, 0, (int)Version);
            int r = F<DGet>(0x73BF8338u)(s.H, profile, id, setting);
            if (r == NotFound) return null;
            if (r != 0) throw new InvalidOperationException($"NVAPI read 0x{id:X8} failed ({r})");
            if (Marshal.ReadInt32(setting, OffPredef) != 0) return null;
            if (profile != s.Base && Marshal.ReadInt32(setting, OffLocation) != 0) return null;
            return (uint)Marshal.ReadInt32(setting, OffCurrent);
        }
        finally { Marshal.FreeHGlobal(setting); }
    }

    private static void Set(Session s, uint id, uint value) => Set(s, s.Base, id, value);

    /// <summary>
    /// Id, type 0 and value are the only fields written; the rest stay zero from the fill.
    /// </summary>
    private static void Set(Session s, nint profile, uint id, uint value)
    {
        nint setting = Marshal.AllocHGlobal(Size);
        try
        {
            for (int i = 0; i < Size; i += 4) Marshal.WriteInt32(setting, i, 0);
            Marshal.WriteInt32(setting, 0, (int)Version);
            Marshal.WriteInt32(setting, OffId, (int)id);
            Marshal.WriteInt32(setting, OffType, 0);
            Marshal.WriteInt32(setting, OffCurrent, (int)value);
            int r = F<DSet>(0x577DD202u)(s.H, profile, setting);
            if (r != 0) throw new InvalidOperationException($"NVAPI write 0x{id:X8} failed ({r})");
        }
        finally { Marshal.FreeHGlobal(setting); }
    }

    /// <summary>
    /// Apply writes each value to the base profile. Restore accepts base-profile keys only for ids
    /// listed here or for PreferMax.
    /// </summary>
    private static readonly (uint id, uint value, string label, bool desktopOnly)[] Settings =
    {
        (0xAC8369D0, 10240, "NVIDIA shader cache: 10 GB (less stutter)", false),
        (0x007BA09E, 1,     "NVIDIA low latency mode: On", false),
        (0x0064B541, 1,     "NVIDIA preferred refresh rate: highest available", false),
        (0x10115C8A, 0,     "NVIDIA Whisper Mode off (laptop FPS cap)", false),
        (0x1075D972, 0,     "NVIDIA Ansel off", false),
        (0x1035DB89, 0,     "NVIDIA Ansel not loaded into games", false),
        (0x1034CB89, 0,     "NVIDIA forced FXAA off", false),
    };

    private static readonly string[] GtaExes = { "GTA5.exe", "GTA5_Enhanced.exe" };
    /// <summary>
    /// Accepts an optional build tag of 4 or 5 digits, for example "FiveM_b2802_GTAProcess.exe" as
    /// well as "FiveM_GTAProcess.exe".
    /// </summary>
    private static readonly Regex FiveMGame = new(@"^FiveM_(b\d{4,5}_)?GTAProcess\.exe$", RegexOptions.IgnoreCase);

    /// <summary>
    /// The order is init, create session, load, then get the base profile. _destroy is resolved
    /// before loading so that the later failures can dispose the session.
    /// </summary>
    private sealed class Session : IDisposable
    {
        public nint H, Base;
        private readonly DSession _destroy;
        public Session()
        {
            if (F<DInit>(0x0150E828u)() != 0) throw new InvalidOperationException("NVAPI init failed");
            if (F<DCreateSession>(0x0694D52Eu)(out H) != 0) throw new InvalidOperationException("NVAPI session failed");
            _destroy = F<DSession>(0xDAD9CFF8u);
            // A failure from here on destroys the session itself: the caller never gets it to dispose.
            if (F<DSession>(0x375DBD6Bu)(H) != 0) { Dispose(); throw new InvalidOperationException("NVAPI load failed"); }
            if (F<DProfile>(0xDA8466A0u)(H, out Base) != 0) { Dispose(); throw new InvalidOperationException("NVAPI profile failed"); }
        }
        /// <summary>
        /// Apply calls this only when something changed; Restore always calls it.
        /// </summary>
        public void Save() { if (F<DSession>(0xFCBC7E14u)(H) != 0) throw new InvalidOperationException("NVAPI save failed"); }
        /// <summary>
        /// Exceptions are swallowed so that leaving a using block does not replace the exception
        /// that caused the exit.
        /// </summary>
        public void Dispose() { try { _destroy(H); } catch { } }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DInit();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DSession(nint h);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DCreateSession(out nint h);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DProfile(nint h, out nint profile);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DCreateProfile(nint h, nint profileInfo, out nint profile);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DFindProfile(nint h, nint profileName, out nint profile);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DDeleteProfile(nint h, nint profile);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DInfo(nint h, nint profile, nint profileInfo);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DCreateApp(nint h, nint profile, nint application);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DFindApp(nint h, nint appName, out nint profile, nint application);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DEnum(nint h, nint profile, uint start, ref uint count, nint settings);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DGet(nint h, nint profile, uint id, nint setting);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DSet(nint h, nint profile, nint setting);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DRestore(nint h, nint profile, uint id);

    /// <summary>
    /// In dry-run mode only "would:" lines are logged, and nothing is written or added to or
    /// removed from the backup.
    /// </summary>
    public static List<string> Apply(bool dryRun, bool desktop, Dictionary<string, uint?> backup)
    {
        var log = new List<string>();
        try
        {
            using var s = new Session();
            bool changed = false;
            foreach (var (id, value, label, desktopOnly) in Settings)
            {
                if (desktopOnly && !desktop) { log.Add($"– {label}: skipped on laptops"); continue; }
                try
                {
                    var now = Get(s, id);
                    if (now == value) { log.Add($"✓ {label} (already)"); continue; }
                    // TryAdd keeps the first recorded prior value, so applying twice never
                    // overwrites the user's original with our own. The key is the 8-digit hex id,
                    // such as "AC8369D0". A null prior means the setting was at its default.
                    if (!dryRun) { Set(s, id, value); backup.TryAdd($"{id:X8}", now); changed = true; }
                    log.Add((dryRun ? "would: " : "✓ ") + label + (dryRun ? $" (now {now?.ToString() ?? "default"})" : ""));
                }
                catch (InvalidOperationException ex) { log.Add($"– {label}: not supported by this driver ({ex.Message})"); }
            }
            // The key is "1057EB71". A base-profile entry under it comes from a global power
            // change, which is undone here.
            string key = $"{PreferMax:X8}";
            if (backup.TryGetValue(key, out uint? prior))
            {
                if (Get(s, PreferMax) == 1u)
                {
                    // If the base profile still reads 1, the setting goes back to its recorded
                    // value, or to the default through DRestore when nothing was recorded.
                    if (!dryRun) { if (prior is null) F<DRestore>(0x53F0381Eu)(s.H, s.Base, PreferMax); else Set(s, PreferMax, prior.Value); changed = true; }
                    log.Add((dryRun ? "would: " : "✓ ") + "NVIDIA power back to normal for all apps (now only for GTA V / FiveM)");
                }
                // The key is dropped even when the base value had since changed, because the
                // per-game entries below take over.
                if (!dryRun) backup.Remove(key);
            }
            if (!desktop) log.Add("– NVIDIA max performance for GTA V / FiveM: skipped on laptops");
            else
            {
                // Different executables can resolve to one driver profile. Add returns false for a
                // repeat, so each profile is set and backed up once.
                var driverProfiles = new HashSet<nint>();
                var alreadyListed = new List<string>();
                foreach (var exe in GameExes())
                {
                    nint prof = FindApp(s, exe); string file = Path.GetFileName(exe);
                    // StartsWith is case-sensitive. Only FiveM executables without a driver
                    // profile go into the own profile; GTA names without one are skipped.
                    if (prof == 0 && file.StartsWith("FiveM")) alreadyListed.Add(file);
                    if (prof == 0 || !driverProfiles.Add(prof)) continue;
                    var now = Get(s, prof, PreferMax);
                    var at = $"NVIDIA power: prefer maximum performance for {file}'s driver profile";
                    if (now == 1u) log.Add($"✓ {at} (already)");
                    else
                    {
                        // The key is "exe|1057EB71", for example "GTA5.exe|1057EB71". exe may be a
                        // full path, which Restore accepts only when its file name fits the FiveM
                        // pattern.
                        if (!dryRun) { backup.TryAdd($"{exe}|{key}", now); Set(s, prof, PreferMax, 1u); changed = true; }
                        log.Add((dryRun ? "would: " : "✓ ") + at);
                    }
                }
                if (alreadyListed.Count > 0)
                {
                    if (!dryRun)
                    {
                        // The existence check must come before OwnProfileWith, which would create
                        // the profile.
                        if (FindProfile(s, OwnProfile) == 0) backup.TryAdd(OwnProfileKey, null);  // record the profile didn't exist, so Restore deletes it
                        var own = OwnProfileWith(s, alreadyListed);
                        // UndoOwnProfile compares the number of FiveM-matching app keys with the
                        // profile's app count.
                        foreach (var exe in alreadyListed) backup.TryAdd(AppKey + exe, null); // record so restore knows what to remove
                        Set(s, own, PreferMax, 1u);
                        changed = true;
                    }
                    log.Add((dryRun ? "would: " : "✓ ") + $"NVIDIA power: prefer maximum performance for FiveM (own driver profile \"{OwnProfile}\": {string.Join(", ", alreadyListed)})");
                }
                else if (driverProfiles.Count == 0) log.Add("– NVIDIA max performance for GTA V / FiveM: the driver has no profile for them");
            }
            if (changed) s.Save();
        }
        catch (DllNotFoundException) { log.Add("– NVIDIA profile: driver API not found (update the NVIDIA driver)"); }
        catch (Exception e) { log.Add("– NVIDIA profile skipped: " + e.Message); }
        return log;
    }

    /// <summary>Put back only what Apply recorded — the user's other NVIDIA tweaks stay.</summary>
    public static List<string> Restore(Dictionary<string, uint?> backup)
    {
        var log = new List<string>();
        try
        {
            using var s = new Session();
            var restore = F<DRestore>(0x53F0381Eu);
            if (backup.ContainsKey(OwnProfileKey))
            {
                // Only names that fit the FiveM pattern count, which matches what Apply adds under
                // AppKey.
                int ours = backup.Keys.Count(k => k.StartsWith(AppKey) && FiveMGame.IsMatch(k.Substring(AppKey.Length)));
                log.Add(UndoOwnProfile(s, ours));
            }
            foreach (var (key, prior) in backup)
            {
                if (key == OwnProfileKey) continue;
                if (key.StartsWith(AppKey)) continue;
                // For base keys, sep is -1, so Substring(0) parses the whole key. For example,
                // "AC8369D0" gives ex null, while "GTA5.exe|1057EB71" gives ex "GTA5.exe" and id
                // 0x1057EB71.
                int sep = key.IndexOf('|');
                string? ex = sep < 0 ? null : key.Substring(0, sep);
                if (!uint.TryParse(key.Substring(sep + 1), System.Globalization.NumberStyles.HexNumber, null, out uint id)) continue;
                // Base keys must name a Settings id or PreferMax. Per-executable keys must pass
                // OurExe and name PreferMax.
                if (ex == null
                    ? !Settings.Any(x => x.id == id) && id != PreferMax
                    : !OurExe(ex) || id != PreferMax) continue;
                // If the executable no longer has a driver profile, its entry is skipped.
                nint prof = ex == null ? s.Base : FindApp(s, ex); if (prof == 0) continue;
                if (prior is { } p) Set(s, prof, id, p);
                else
                {
                    // A null prior means the value was unset. If a value still reads as user-set
                    // after the first restore call, the second DRestore function removes it.
                    restore(s.H, prof, id);
                    if (Get(s, prof, id) is not null) F<DRestore>(0xE4A26362u)(s.H, prof, id);
                }
            }
            // The session is saved even when no key applied. A failed save lands in the catch
            // below.
            s.Save(); log.Add("✓ NVIDIA profile restored");
        }
        catch (Exception e) { log.Add("– NVIDIA profile restore failed: " + e.Message); }
        return log;
    }
}
