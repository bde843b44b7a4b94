/*
 * Gathers hardware and Windows facts and turns them into a list of rows, each with a title, result
 * text, a tone and optional advice. Run first reads the game drive letter from CitizenFX.ini, then
 * asks one Windows PowerShell script (through Ps) for a compact JSON object of facts. That object
 * is read only through the Str, Int, Long and Arr helpers, which give empty or zero for anything
 * missing, so absent facts skip or soften checks instead of throwing. Registry reads, drive
 * queries and other classes add further facts, and each section appends its rows in sequence.
 * FindBloat and RemoveBloat list and uninstall store apps, but only ids from the Bloat list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using Microsoft.Win32;

namespace TellaNex;

// One-click scan → traffic-light list of findings with advice.
// Hardware facts come from one PowerShell request plus local registry/file reads.
public static class PcCheck
{
    /// <summary>
    /// Advice defaults to empty, so rows that need no advice can omit it.
    /// </summary>
    public record Row(string Title, string Result, string Tone, string Advice = "") { } // Ok | Warn | Bad | InkSoft(neutral info)

    /// <summary>
    /// Builds the rows in a fixed section order. Sections whose facts are missing either add
    /// nothing or add a neutral row, so an empty facts object still returns rows from the registry,
    /// drive and other-class checks.
    /// </summary>
    public static List<Row> Run()
    {
        var rows = new List<Row>();
        // The drive letter is read before Facts because the facts script only asks for that
        // drive's media type when a letter is known.
        string? gtaDrive = GtaDrive();
        var f = Facts(gtaDrive);

        // ---- RAM ----
        var ram = f.TryGetProperty("ram", out var rj) && rj.ValueKind == JsonValueKind.Array ? rj.EnumerateArray().ToList() : new List<JsonElement>();
        // With no memory modules reported, every RAM row is skipped.
        if (ram.Count > 0)
        {
            // The slowest configured clock is used, since mixed sticks all run at the lowest
            // speed. The memory type comes from the first stick only.
            int cfg = ram.Min(s => Int(s, "ConfiguredClockSpeed"));
            int smbios = Int(ram[0], "SMBIOSMemoryType");
            string gen = smbios == 34 ? "DDR5" : smbios == 26 ? "DDR4" : "RAM";
            // KitSpeed returns 0 when no rated speed can be read from a part number, so kit is 0
            // only if no stick has a recognisable one.
            int kit = ram.Max(s => KitSpeed(Str(s, "PartNumber"), smbios));
            long total = ram.Sum(s => Long(s, "Capacity"));
            // The 100 MT/s margin absorbs small reporting differences. Example: cfg 2133 and kit
            // 3200 gives the Bad row, while cfg 3133 and kit 3200 does not.
            if (kit > cfg + 100)
                rows.Add(new Row("RAM speed (XMP / EXPO)", $"✗ {cfg} MT/s, kit is {kit}", "Bad",
                    $"Your {gen} runs below its rated speed. Enter BIOS (Del/F2 at boot) → turn on XMP (Intel) / EXPO or DOCP (AMD). Faster RAM mostly helps the 1 % lows in CPU-heavy games like FiveM."));
            else if (!(kit == 0 && ((smbios == 26 && cfg <= 2666) || (smbios == 34 && cfg <= 4800))))
                rows.Add(new Row("RAM speed (XMP / EXPO)", $"✓ {cfg} MT/s" + (kit > 0 ? $" (kit {kit})" : ""), "Ok", ""));
            else rows.Add(new Row("RAM speed (XMP / EXPO)", $"⚠ {cfg} MT/s (base speed)", "Warn",
                $"{gen} at {cfg} is the slow default. If your kit is faster (look on the sticker), turn on XMP/EXPO in BIOS."));

            // The same-channel test needs exactly two sticks with different locators. Three or
            // more sticks, or two with identical locators, fall to the Ok row.
            if (ram.Count == 1) rows.Add(new Row("RAM dual-channel", "✗ 1 stick = single channel", "Bad",
                "One RAM stick halves memory bandwidth — FiveM stutters a lot. Add a second identical stick (2×8 or 2×16 GB)."));
            else if (ram.Count == 2 && ram.Select(s => Str(s, "DeviceLocator")).Distinct().Count() == 2 && SameChannel(ram))
                rows.Add(new Row("RAM dual-channel", "⚠ both sticks on the same channel", "Warn",
                    "Move the sticks to slots A2 + B2 (2nd and 4th from the CPU, see the motherboard manual) for dual channel."));
            else rows.Add(new Row("RAM dual-channel", $"✓ {ram.Count} sticks", "Ok", ""));

            // Capacity is in bytes, so dividing by 1024 three times gives GiB. The 15 GB threshold
            // lets a 16 GB system that reports slightly less still pass, while exactly 8 GB is
            // Warn, not Bad.
            double gb = total / 1024.0 / 1024 / 1024;
            rows.Add(gb < 15 ? new Row("RAM size", $"⚠ {gb:F0} GB", gb < 8 ? "Bad" : "Warn", "16 GB is the minimum for smooth FiveM, 32 GB for big RP servers.")
                             : new Row("RAM size", $"✓ {gb:F0} GB", "Ok", ""));
        }

        // ---- displays: cable + refresh ----
        var monitors = Display.Monitors();
        // The GPU list is used here, again for driver age and for MSI mode.
        var gpus = f.TryGetProperty("gpu", out var gj) && gj.ValueKind == JsonValueKind.Array ? gj.EnumerateArray().ToList() : new List<JsonElement>();
        // A dedicated card is assumed only when a name matches one of these vendor patterns.
        bool hasDedicated = gpus.Any(x => Regex.IsMatch(Str(x, "Name"), "NVIDIA|Radeon RX|Arc A|Arc B", RegexOptions.IgnoreCase));
        // A monitor counts as being on integrated graphics only when a dedicated card also exists.
        // Without one, the integrated adapter is expected and no Bad row is added.
        var onIGP = monitors.Where(m => hasDedicated && Regex.IsMatch(m.Adapter, @"Intel\(R\) (UHD|Iris|HD)|AMD Radeon\(TM\) Graphics|Radeon Graphics$", RegexOptions.IgnoreCase)).ToList();
        // No monitors means no cable row at all.
        if (onIGP.Count > 0)
            rows.Add(new Row("Monitor cable", "✗ plugged into the motherboard", "Bad",
                "Your monitor runs on the CPU's built-in graphics, not your graphics card. Move the cable to the ports on the graphics card (lower on the back of the PC). This alone can double FPS."));
        else if (monitors.Count > 0)
            rows.Add(new Row("Monitor cable", "✓ on the graphics card", "Ok", ""));

        // The one-hertz tolerance lets rounding pass: 59 against 60 is Ok, 60 against 144 is Warn.
        foreach (var m in monitors)
            rows.Add(m.MaxHz > m.Hz + 1
                ? new Row("Refresh rate · " + m.Name, $"⚠ {m.Hz} Hz (can do {m.MaxHz})", "Warn", "Optimize PC raises it automatically. If it falls back, check your cable (DisplayPort / HDMI 2.0+).")
                : new Row("Refresh rate · " + m.Name, $"✓ {m.Hz} Hz", "Ok", ""));

        // ---- graphics driver age ----
        foreach (var g in gpus.Where(x => Regex.IsMatch(Str(x, "Name"), "NVIDIA|Radeon|Arc", RegexOptions.IgnoreCase)))
        {
            // An unparsable date becomes MinValue and then days = -1, which shows "?" with the Ok
            // tone instead of a false age.
            DateTime date = DateTime.TryParse(Str(g, "DriverDate"), out var d) ? d : DateTime.MinValue;
            int days = date == DateTime.MinValue ? -1 : (int)(DateTime.Now - date).TotalDays;
            // The months figure is integer days / 30, so 200 days shows as 6 months.
            rows.Add(days > 180
                ? new Row("GPU driver · " + Short(Str(g, "Name")), $"⚠ {days / 30} months old", "Warn", "Update the driver (NVIDIA App / AMD Adrenalin). New drivers often fix stutter and add FPS.")
                : new Row("GPU driver · " + Short(Str(g, "Name")), days < 0 ? "?" : $"✓ {date:dd MMM yyyy}", "Ok", ""));
        }
        // Rows from Health.GpuRows follow the driver rows directly.
        rows.AddRange(Health.GpuRows());

        // ---- MSI on GPU (reg read) ----
        foreach (var g in gpus.Where(x => Regex.IsMatch(Str(x, "Name"), "NVIDIA|Radeon|Arc", RegexOptions.IgnoreCase) && Str(x, "PNPDeviceID").StartsWith("PCI\\")))
        {
            // The registry path is built from the PCI device id, so only GPUs with a PCI\ id reach
            // this lookup.
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + Str(g, "PNPDeviceID") + @"\Device Parameters\Interrupt Management\MessageSignaledInterruptProperties");
            // A missing key, a missing value or a non-integer value skips the GPU without adding a
            // row.
            if (k?.GetValue("MSISupported") is not int msi) continue;
            rows.Add(msi == 1 ? new Row("GPU interrupts (MSI) · " + Short(Str(g, "Name")), "✓ MSI mode on", "Ok", "")
                              : new Row("GPU interrupts (MSI) · " + Short(Str(g, "Name")), "⚠ line-based (MSI off)", "Warn",
                                  "MSI mode lowers interrupt latency. Update the graphics driver first; turning it on by hand (MSI utility) is for experienced users — a wrong setting can stop Windows from starting."));
        }

        // ---- GTA drive type ----
        if (gtaDrive != null)
        {
            // gtaMedia exists only when the script got a drive letter. Any value other than HDD or
            // SSD, including empty, is shown raw with the neutral InkSoft tone.
            string media = Str(f, "gtaMedia");
            rows.Add(media == "HDD" ? new Row("GTA V drive", $"✗ {gtaDrive}: is a hard disk", "Bad", "GTA V on an HDD = slow loading and textures popping in. Move GTA V to an SSD (Steam/Epic can move the install).")
                                   : new Row("GTA V drive", media == "SSD" ? $"✓ {gtaDrive}: SSD" : $"{gtaDrive}: {media}", media == "SSD" ? "Ok" : "InkSoft", ""));
        }

        // ---- disks: SMART health + free space + TRIM ----
        foreach (var root in new[] { Path.GetPathRoot(Environment.SystemDirectory), gtaDrive == null ? null : gtaDrive + @":\" }.Where(x => x != null).Distinct())
        {
            // Candidate roots are the system drive plus the game drive root. Distinct removes the
            // duplicate when both are the same drive.
            var info = new DriveInfo(root!);
            // Drives that are not ready are skipped without a row.
            if (!info.IsReady) continue;
            // Either limit triggers the warning. Example: a 1000 GB drive with 80 GB free passes
            // the 20 GB test but is 8 % free, so it warns.
            double freeGb = info.AvailableFreeSpace / 1024.0 / 1024 / 1024, pct = 100.0 * info.AvailableFreeSpace / info.TotalSize;
            rows.Add(freeGb < 20 || pct < 10
                ? new Row("Free space " + root!.TrimEnd('\\'), $"⚠ {freeGb:F0} GB free", "Warn", "Keep at least 20 GB / 10 % free: Windows and FiveM need room for cache and the page file.")
                : new Row("Free space " + root!.TrimEnd('\\'), $"✓ {freeGb:F0} GB free", "Ok", ""));
        }
        // trim holds the digit from the fsutil DisableDeleteNotify output. 1 means delete
        // notifications are disabled, and an unmatched output leaves the key absent, so no row is
        // added.
        if (Str(f, "trim") == "1")
            rows.Add(new Row("SSD TRIM", "⚠ off", "Warn", @"TRIM keeps SSDs fast. Turn it on (admin cmd): fsutil behavior set DisableDeleteNotify 0"));
        // SMART: every physical disk. Status Warning/Unhealthy or an operational status other than OK = problem.
        foreach (var d in Arr(f, "disks"))
        {
            // Arr also accepts a single object, so one disk and many disks are read the same way.
            string health = Str(d, "Health"), op = Str(d, "Op"), media = Str(d, "Media"), bus = Str(d, "Bus");
            // Builds a label such as "NVMe SSD". SCM media is shown as SSD, and unknown media
            // becomes "drive".
            string kind = (bus == "NVMe" ? "NVMe " : bus is "SATA" or "USB" ? bus + " " : "") + (media is "SSD" or "HDD" ? media : media == "SCM" ? "SSD" : "drive");
            // Decimal gigabytes (1e9 bytes), unlike the binary GB used for RAM.
            string size = $"{Long(d, "Size") / 1e9:F0} GB";
            // An empty operational status does not count as bad. Only a non-empty value other than
            // OK, or the two health states, does.
            bool bad = health is "Warning" or "Unhealthy" || (op.Length > 0 && op != "OK");
            rows.Add(!bad
                ? new Row("Disk · " + Str(d, "FriendlyName"), $"✓ {(health.Length > 0 ? health : "OK")} · {kind} · {size}", "Ok", "")
                : new Row("Disk · " + Str(d, "FriendlyName"), $"✗ {health} ({op})", "Bad",
                    $"Windows reports a problem with this {kind}. Back up your files now and plan to replace it — a failing drive causes freezes, long loads and crashes."));
        }

        // ---- live memory pressure / commit ----
        if (long.TryParse(Str(f, "memFree"), out long freeKb) && long.TryParse(Str(f, "memTotal"), out long totalKb) && totalKb > 0)
        {
            // The values are in kilobytes. Example: 3,000,000 KB free of 16,000,000 KB gives 81.25
            // % used, which warns.
            double usedPct = 100 - 100.0 * freeKb / totalKb;
            rows.Add(usedPct > 80
                ? new Row("RAM in use now", $"⚠ {usedPct:F0} % used ({freeKb / 1024.0 / 1024:F1} GB free)", "Warn", "Other apps are already using most of your RAM. Close browsers / launchers before playing (Play does this for you), or add RAM.")
                : new Row("RAM in use now", $"✓ {usedPct:F0} % used ({freeKb / 1024.0 / 1024:F1} GB free)", "Ok", ""));
        }
        // Warns only when under 15 % of the commit limit is free. A missing or zero total skips
        // the check.
        if (long.TryParse(Str(f, "commitFree"), out long cfree) && long.TryParse(Str(f, "commitTotal"), out long ctot) && ctot > 0 && cfree * 1.0 / ctot * 100 < 15)
            rows.Add(new Row("Memory commit", $"⚠ {cfree / 1024.0 / 1024:F1} GB left of {ctot / 1024.0 / 1024:F0} GB", "Warn",
                "RAM + page file are nearly full: games can crash with 'out of memory'. Close apps or let Windows manage the page file size."));

        // ---- Windows ----
        {
            // The registry is read only for the display version text. The 10-or-11 decision uses
            // the build number, where 22000 and above is labelled Windows 11.
            using var nt = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            string disp = nt?.GetValue("DisplayVersion") as string ?? "";
            int build = Environment.OSVersion.Version.Build;
            rows.Add(build < 22000
                ? new Row("Windows", $"⚠ Windows 10 {disp}", "Warn", "Windows 10 stopped getting free security updates on 14 Oct 2025 (unless this PC is enrolled in Extended Security Updates). Windows 11 also handles Intel P/E-core and newer CPUs better.")
                : new Row("Windows", $"✓ Windows 11 {disp}", "Ok", ""));
        }

        // ---- CPU ----
        var cpu = CpuInfo.Get();
        // The CPU row always uses the Ok tone and puts cpu.Kind in the advice column.
        rows.Add(new Row("CPU", cpu.Short ?? "", "Ok", cpu.Kind));

        // A missing property leaves a default JsonElement, which Str turns into empty text because
        // it is not an Object.
        var bios = f.TryGetProperty("bios", out var bj) ? bj : default;
        var board = f.TryGetProperty("board", out var boj) ? boj : default;
        // The long board maker string is replaced by the short name before use in rows and advice.
        string mb = Regex.Replace(Str(board, "Manufacturer") + " " + Str(board, "Product"), @"Micro-Star International Co\., Ltd\.", "MSI").Trim();
        // The BIOS date is appended only when it parses. The row below is added only if a board
        // name or BIOS text exists.
        string bver = Str(bios, "SMBIOSBIOSVersion") + (DateTime.TryParse(Str(bios, "Date"), out var bdate) ? $" ({bdate:MMM yyyy})" : "");
        if (mb.Length > 0 || bver.Length > 0) rows.Add(new Row("Motherboard BIOS", bver, "InkSoft", mb));

        // The chain checks the worst state first, so at most one microcode row is added. Microcode
        // is printed in hex.
        if (cpu.NeedsMicrocode)
            rows.Add(new Row("Intel 13th/14th gen microcode", $"✗ 0x{cpu.Microcode:X} (needs 0x12F)", "Bad",
                $"Your i7/i9 has the known Intel instability/degradation bug (fixed by microcode 0x12B in 2024, extra fix 0x12F in 2025). Update the BIOS of your {(mb.Length > 0 ? mb : "motherboard")} to the newest version from the maker's site, and keep Intel Default Settings. It protects the CPU and stops random crashes."));
        else if (cpu.OlderMicrocode)
            rows.Add(new Row("Intel 13th/14th gen microcode", $"⚠ 0x{cpu.Microcode:X} (newest fix is 0x12F)", "Warn", $"You have the main fix (0x12B+). Intel's 2025 BIOS update (microcode 0x12F) adds one more protection — check your {(mb.Length > 0 ? mb : "motherboard")} support page for a newer BIOS."));
        else if (cpu.RaptorLake) rows.Add(new Row("Intel 13th/14th gen microcode", $"✓ 0x{cpu.Microcode:X}", "Ok", ""));

        // Shown only as an informational Ok row, with no failing case.
        if (cpu.Intel && cpu.Hybrid)
            rows.Add(new Row("Intel P + E cores", "✓ hybrid", "Ok", "Games run on P-cores; Windows 11 schedules hybrid CPUs better than Windows 10."));
        if (cpu.X3dDualCcd)
        {
            // Only checks that the service's registry key exists, not that it is running.
            bool drv = ReadSvc("amd3dvcacheSvc");
            rows.Add(drv ? new Row("AMD 3D V-Cache driver", "✓ installed", "Ok", "Keep Xbox Game Bar on: AMD uses it to put games on the cache cores.")
                         : new Row("AMD 3D V-Cache driver", "✗ missing", "Bad", "Install the latest AMD chipset driver (amd.com → Drivers → your motherboard chipset). Without it games can land on the slow CCD = lower FPS."));
        }
        else if (cpu.Amd) rows.Add(new Row("AMD Ryzen", "✓", "Ok", "Keep the AMD chipset driver up to date and turn on EXPO in BIOS. PBO (Precision Boost Overdrive) in BIOS can add a little more."));

        // ---- games found ----
        var games = GameLibrary.Scan();
        // Lists at most eight game names and adds an ellipsis when there are more.
        rows.Add(new Row("Games found", $"✓ {games.Count}", "Ok", string.Join(", ", games.Take(8).Select(x => x.Name)) + (games.Count > 8 ? "…" : "")));

        // ---- page file / memory integrity ----
        if (Str(f, "pagefile") == "0")
            rows.Add(new Row("Page file", "✗ turned off", "Bad", "Without a page file FiveM can crash with 'out of memory'. System → Advanced → Performance → Virtual memory → System managed."));
        else
            rows.Add(new Row("Page file", "✓ on", "Ok", ""));
        // hvci is the text of a boolean, so only the exact string "True" warns. A missing value
        // reads as off.
        if (Str(f, "hvci") == "True")
            rows.Add(new Row("Memory Integrity", "⚠ on", "Warn", "Microsoft says it can lower game performance. Turn it off with Optimize → Advanced boost → \"Also turn off Memory Integrity\", or in Windows Security → Device security → Core isolation. Off = less protection against bad drivers — your choice."));
        else
            rows.Add(new Row("Memory Integrity", "✓ off", "Ok", ""));

        // Rows keep the order they were added.
        return rows;
    }

    // ---- bloat ----
    static readonly string[] Bloat = ["Microsoft.BingNews", "Microsoft.BingWeather", "Microsoft.GetHelp", "Microsoft.Getstarted",
        "Microsoft.MicrosoftSolitaireCollection", "Microsoft.People", "Microsoft.ZuneMusic", "Microsoft.ZuneVideo",
        "Clipchamp.Clipchamp", "Microsoft.549981C3F5F10", "Microsoft.MicrosoftOfficeHub", "Microsoft.SkypeApp",
        "Microsoft.WindowsFeedbackHub", "Microsoft.WindowsMaps", "Microsoft.MixedReality.Portal", "Microsoft.Microsoft3DViewer",
        "Microsoft.Print3D", "Microsoft.Wallet", "Microsoft.Todos", "Microsoft.PowerAutomateDesktop", "MicrosoftTeams",
        "Microsoft.BingSearch", "king.com.CandyCrushSaga", "king.com.CandyCrushSodaSaga", "Disney.37853FA22FAF4",
        "SpotifyAB.SpotifyMusic", "Facebook.Facebook", "BytedancePte.Ltd.TikTok"];

    // Display names for packages whose id doesn't say what they are.
    static readonly Dictionary<string, string> Friendly = new()
    {
        ["Microsoft.549981C3F5F10"] = "Cortana", ["Microsoft.ZuneMusic"] = "Groove Music", ["Microsoft.ZuneVideo"] = "Movies & TV",
        ["Microsoft.MicrosoftOfficeHub"] = "Office hub", ["Disney.37853FA22FAF4"] = "Disney+", ["Microsoft.Getstarted"] = "Tips",
    };
    /// <summary>
    /// Unknown ids use the text after the last dot, so "Microsoft.BingWeather" shows as
    /// "BingWeather".
    /// </summary>
    public static string FriendlyName(string pkg) => Friendly.TryGetValue(pkg, out var f) ? f : pkg.Split('.').Last();

    /// <summary>
    /// Returns only Bloat ids that are installed, in Bloat list order, compared case-insensitively
    /// with the package names printed by PowerShell.
    /// </summary>
    public static List<string> FindBloat()
    {
        string[] installed = Ps("Get-AppxPackage | % Name").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return Bloat.Where(b => installed.Contains(b, StringComparer.OrdinalIgnoreCase)).ToList();
    }
    /// <summary>
    /// Ids not in Bloat are ignored before they reach the script, and that filter is
    /// case-sensitive. Each removal runs in its own PowerShell process, and the return value counts
    /// the calls whose output contains "ok".
    /// </summary>
    public static int RemoveBloat(IEnumerable<string> pkgs)
    {
        int n = 0;
        foreach (var p in pkgs.Where(p => Bloat.Contains(p)))
            if (Ps("Get-AppxPackage -Name '" + p + "' | Remove-AppxPackage -EA Stop; 'ok'").Contains("ok")) n++;
        return n;
    }

    // ---- facts + helpers ----
    static JsonElement Facts(string? gtaDrive)
    {
        // Every section of the script writes into one hashtable that becomes one compact JSON
        // object. Counts, flags and memory figures are cast to strings, which is why Run compares
        // them as text.
        string json = Ps(@"$r=@{}
$r.ram = @(Get-CimInstance Win32_PhysicalMemory | Select-Object Capacity,ConfiguredClockSpeed,Speed,SMBIOSMemoryType,PartNumber,DeviceLocator,BankLabel)
$r.gpu = @(Get-CimInstance Win32_VideoController | Select-Object Name,DriverVersion,PNPDeviceID,@{n='DriverDate';e={$_.DriverDate.ToString('s')}})
$dg = Get-CimInstance -Namespace root\Microsoft\Windows\DeviceGuard -ClassName Win32_DeviceGuard -EA SilentlyContinue
$r.hvci = [string](@($dg.SecurityServicesRunning) -contains 2)
$r.pagefile = [string]@(Get-CimInstance Win32_PageFileUsage).Count
$t = (fsutil behavior query DisableDeleteNotify) -join ' '; if ($t -match 'NTFS DisableDeleteNotify = (\d)') { $r.trim = $Matches[1] }
$r.disks = @(Get-PhysicalDisk -EA SilentlyContinue | Select-Object FriendlyName,@{n='Media';e={[string]$_.MediaType}},@{n='Bus';e={[string]$_.BusType}},@{n='Health';e={[string]$_.HealthStatus}},@{n='Op';e={[string]($_.OperationalStatus -join ',')}},Size)
$r.bios = Get-CimInstance Win32_BIOS | Select-Object SMBIOSBIOSVersion,@{n='Date';e={$_.ReleaseDate.ToString('s')}}
$r.board = Get-CimInstance Win32_BaseBoard | Select-Object Manufacturer,Product
$os = Get-CimInstance Win32_OperatingSystem; $r.memFree = [string]$os.FreePhysicalMemory; $r.memTotal = [string]$os.TotalVisibleMemorySize
$r.commitFree = [string]$os.FreeVirtualMemory; $r.commitTotal = [string]$os.TotalVirtualMemorySize
" + (gtaDrive == null ? "" : "$r.gtaMedia = [string](Get-Partition -DriveLetter " + gtaDrive + " | Get-Disk | Get-PhysicalDisk).MediaType") + @"
$r | ConvertTo-Json -Depth 4 -Compress");
        // Output that is empty or not valid JSON becomes an empty object, so later lookups return
        // empty or zero. Clone keeps the element usable apart from its JsonDocument.
        try { return JsonDocument.Parse(json).RootElement.Clone(); } catch { return JsonDocument.Parse("{}").RootElement.Clone(); }
    }

    /// <summary>
    /// Returns a single upper-case drive letter, or null when the ini is missing or has no IVPath
    /// line starting with a letter and colon. Example: IVPath=d:\Games gives "D".
    /// </summary>
    static string? GtaDrive()
    {
        string ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM", "FiveM.app", "CitizenFX.ini");
        if (!File.Exists(ini)) return null;
        var m = Regex.Match(File.ReadAllText(ini), @"(?m)^IVPath=([A-Za-z]):");
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : null;
    }

    /// <summary>
    /// The speed table is chosen by memory type: 34 gives the first list, and anything else gives
    /// the second.
    /// </summary>
    static int KitSpeed(string part, int type)            // marketed speed from the RAM part number
    {
        part = part.Trim().ToUpperInvariant();
        int[] ok = type == 34 ? new[] { 4800, 5200, 5600, 6000, 6200, 6400, 6600, 6800, 7200, 7600, 8000, 8400 }
                              : new[] { 2400, 2666, 2933, 3000, 3200, 3333, 3466, 3600, 3733, 3800, 4000, 4133, 4266, 4400, 4600 };
        // Any four-digit run that is in the list wins first. Example: a part number containing
        // 3600 returns 3600 for a non-34 type.
        foreach (Match m in Regex.Matches(part, @"\d{4}"))
            if (int.TryParse(m.Value, out int v) && ok.Contains(v)) return v;
        var ddr5 = Regex.Match(part, @"^KF[45](\d{2})C");   // Kingston/Fury: KF436C19... = 3600, KF560C40 = 6000
        // Two digits times 100 gives the speed. Under type 34 a value below 1000 is multiplied by
        // 10, and a result outside the table gives 0.
        if (ddr5.Success) { int v = int.Parse(ddr5.Groups[1].Value) * 100; if (type == 34 && v < 1000) v *= 10; return ok.Contains(v) ? v : 0; }
        // Example: a part containing G32C22 gives 3200 if that speed is in the chosen table.
        var hynix = Regex.Match(part, @"G(\d{2})C\d{2}");
        if (hynix.Success) { int v = int.Parse(hynix.Groups[1].Value) * 100; return ok.Contains(v) ? v : 0; }
        return 0;
    }

    internal static bool SameChannel(List<JsonElement> sticks)
    {
        // Takes the letters or digits after Controller and Channel together (Controller0-ChannelA),
        // else the first one after DIMM, from the locator plus bank label. Any stick with no match
        // becomes "?", which makes the result false, so unreadable labels never produce a warning.
        var channels = sticks.Select(s => Regex.Matches(Str(s, "DeviceLocator") + " " + Str(s, "BankLabel"), @"(?:(Controller|Channel)|DIMM[_ ]?)([A-D01])", RegexOptions.IgnoreCase))
                             .Select(ms => ms.Count == 0 ? "?" : string.Concat(ms.Where(m => m.Groups[1].Success).DefaultIfEmpty(ms[0]).Select(m => m.Groups[2].Value)).ToUpperInvariant()).ToList();
        // Example: "Controller0-ChannelA-DIMM1" yields "0A" because the DIMM match is dropped when
        // Controller or Channel matched. A second stick "Controller1-ChannelA-DIMM1" yields "1A",
        // so the two differ and the result is false.
        return channels.All(c => c != "?") && channels.Distinct().Count() == 1;
    }

    /// <summary>
    /// Returns true whenever the service key exists under Services.
    /// </summary>
    static bool ReadSvc(string name) { using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name); return k != null; }

    /// <summary>
    /// Returns an empty list for a non-object parent, a missing property or a value that is neither
    /// an object nor an array.
    /// </summary>
    static List<JsonElement> Arr(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) ? (v.ValueKind == JsonValueKind.Object ? new List<JsonElement> { v } : v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().ToList() : new()) : new();
    /// <summary>
    /// Removes trademark marks and the listed vendor words, then trims, for use in row titles.
    /// </summary>
    static string Short(string gpu) => Regex.Replace(gpu, @"\(R\)|\(TM\)|NVIDIA |GeForce |AMD ", "").Trim();
    /// <summary>
    /// Non-string values come back as their raw JSON text, so numbers can still be parsed by Int
    /// and Long. Missing values give an empty string.
    /// </summary>
    static string Str(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()) : "";
    /// <summary>
    /// A missing or unparsable value gives 0.
    /// </summary>
    static int Int(JsonElement e, string n) => int.TryParse(Str(e, n), out int v) ? v : 0;
    static long Long(JsonElement e, string n) => long.TryParse(Str(e, n), out long v) ? v : 0;
    // Windows PowerShell; the script is passed on stdin (-Command -), so it needs no quoting.
    internal static string Ps(string script)
    {
        // The executable path comes from OptimizerAdmin.SystemExe. The profile is skipped and the
        // session is non-interactive.
        var si = new ProcessStartInfo(OptimizerAdmin.SystemExe(@"WindowsPowerShell\v1.0\powershell"), "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command -") { RedirectStandardOutput = true, RedirectStandardError=true, RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(si)!;
        p.StandardInput.Write(script); p.StandardInput.Close();
        // Stderr is drained in the background so the child never blocks on a full error pipe.
        // Stdout is read to the end before the wait, so the 60 s limit only covers exit after
        // output has closed.
        p.BeginErrorReadLine(); string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(60000);
        // Only stdout is returned. Error text is read and dropped, so a failed script gives the
        // caller empty or partial output.
        return o;
    }

}
