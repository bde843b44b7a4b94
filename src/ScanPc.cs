using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TellaNex;

/// <summary>Scan PC: gathers what is running and starting with Windows and how protection is set (<see cref="ScanFacts"/>),
/// then scores those facts into findings. It only reads; <see cref="ScanFix"/> acts on a finding.</summary>
public static class ScanPc
{
	/// <summary>Tone is Bad, Warn, InkSoft or Ok. Auto is the autostart entry in the form ScanFix parses:
	/// run|HKCU|&lt;subkey&gt;|&lt;name&gt;, lnk|&lt;path&gt; or task|&lt;name&gt; (anything else needs admin).</summary>
	public record Finding(string Title, string Result, string Tone, string Advice, string? File = null, string? Auto = null);

	private const string Cv = @"SOFTWARE\Microsoft\Windows\CurrentVersion";
	private static readonly int[] PoolPorts = [3333, 4444, 5555, 7777, 14433, 14444, 45560, 45700];
	private static readonly Regex PoolHost = new(@"(^|\.)(nanopool\.org|2miners\.com|ethermine\.org|unmineable\.com|herominers\.com|hashvault\.pro|moneroocean\.stream|supportxmr\.com|f2pool\.com|c3pool\.com|minexmr\.com|nicehash\.com|kryptex\.network|xmrpool\.eu)\.?$", RegexOptions.IgnoreCase);
	/// <summary>Text found in miners' command lines and files.</summary>
	private static readonly string[] MinerText = ["stratum+tcp://", "stratum+ssl://", "xmrig", "donate-level", "cryptonight", "ethminer", "lolminer", "nbminer", "phoenixminer"];
	private static readonly HashSet<string> WinNames = new(["svchost.exe", "csrss.exe", "lsass.exe", "winlogon.exe", "services.exe", "smss.exe", "wininit.exe",
		"explorer.exe", "dwm.exe", "conhost.exe", "rundll32.exe", "taskhostw.exe", "spoolsv.exe", "dllhost.exe", "ctfmon.exe", "runtimebroker.exe"], StringComparer.OrdinalIgnoreCase);
	private static readonly Regex OddCommand = new(@"-enc(odedcommand)?\s|-w(indowstyle)?\s+hidden|frombase64string|mshta|wscript|cscript", RegexOptions.IgnoreCase);
	private static readonly Regex SecurityHost = new(@"windowsupdate|update\.microsoft|wdcp\.microsoft|smartscreen|defender|virustotal|malwarebytes|kaspersky|avast|eset|bitdefender|norton|mcafee", RegexOptions.IgnoreCase);

	/// <summary>The whole scan; <paramref name="deep"/> also reads suspicious files for miner text and asks for admin to read
	/// Defender's exclusions, <paramref name="online"/> asks the server which files it knows by SHA-256.</summary>
	public static List<Finding> Run(bool deep, Func<List<string>, Dictionary<string, string>>? online, Action<string, double> progress)
	{
		var f = new ScanFacts { Deep = deep };
		progress("Looking at running programs…", 0.05);
		var procs = Process.GetProcesses();
		// CPU is measured over the time the facts below take to read, at least three seconds.
		var cpu0 = procs.ToDictionary(p => p.Id, CpuMs);
		var sw = Stopwatch.StartNew();
		progress("Reading connections, autostarts and protection…", 0.15);
		var j = Json(PcCheck.Ps(Script)); // no answer leaves only what .NET and the registry read below
		var cim = Arr(j, "procs").GroupBy(e => Int(e, "ProcessId")).ToDictionary(g => g.Key, g => g.First());
		var gpu = Arr(j, "gpu").Select(e => (M: Regex.Match(Str(e, "Name") ?? "", @"^pid_(\d+)_"), U: Int(e, "UtilizationPercentage")))
			.Where(g => g.M.Success).GroupBy(g => int.Parse(g.M.Groups[1].Value)).ToDictionary(g => g.Key, g => g.Max(x => x.U));
		if (sw.ElapsedMilliseconds < 3000) Thread.Sleep(3000 - (int)sw.ElapsedMilliseconds);
		foreach (var p in procs)
			using (p)
			{
				if (p.Id == Environment.ProcessId) continue; // not this app itself
				double t1 = CpuMs(p);
				cim.TryGetValue(p.Id, out var c);
				string? path = Str(c, "ExecutablePath");
				if (path == null) try { path = p.MainModule?.FileName; } catch { } // protected processes stay without a path
				bool window; try { window = p.MainWindowHandle != IntPtr.Zero; } catch { window = false; }
				f.Procs.Add(new ProcFact
				{
					Pid = p.Id, Name = p.ProcessName, Path = path, Cmd = Str(c, "CommandLine"), Window = window,
					Cpu = t1 >= 0 && cpu0[p.Id] >= 0 ? (t1 - cpu0[p.Id]) * 100 / sw.ElapsedMilliseconds : 0,
					Gpu = gpu.GetValueOrDefault(p.Id),
				});
			}
		f.Tcp = Arr(j, "tcp").Select(e => new ConnFact { Ip = Str(e, "RemoteAddress") ?? "", Port = Int(e, "RemotePort"), Pid = Int(e, "OwningProcess") }).ToList();
		f.Dns = Arr(j, "dns").Select(e => e.ToString()).ToList();
		f.OtherAv = Arr(j, "av").Select(e => e.ToString()).Where(n => !n.Contains("Defender", StringComparison.OrdinalIgnoreCase)).Distinct().ToList();
		f.DefOn = Bool(j, "defOn");
		f.Tamper = Bool(j, "tamper");
		// Without admin rights Defender answers "N/A: Must be an administrator to view exclusions".
		var excl = Arr(j, "excl").Select(e => e.ToString()).ToList();
		f.Exclusions = Str(j, "excl") == null || excl.Any(e => e.StartsWith("N/A")) ? null : excl;

		progress("Reading autostart entries…", 0.3);
		foreach (var (hive, root) in new[] { ("HKCU", Registry.CurrentUser), ("HKLM", Registry.LocalMachine) })
			foreach (var sk in hive == "HKCU" ? ScanFix.UserRunKeys : [.. ScanFix.UserRunKeys, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"])
			{
				using var k = root.OpenSubKey(sk);
				foreach (var name in k?.GetValueNames() ?? [])
					if (k!.GetValue(name) is string cmd)
						f.Autos.Add(new AutoFact { Where = hive + " " + sk[(sk.LastIndexOf('\\') + 1)..], Ref = $"run|{hive}|{sk}|{name}", Name = name, Target = Exe(cmd), Command = cmd });
			}
		foreach (var e in Arr(j, "lnk"))
			f.Autos.Add(new AutoFact { Where = "Startup folder", Ref = "lnk|" + Str(e, "p"), Name = Path.GetFileNameWithoutExtension(Str(e, "p") ?? ""),
				Target = Str(e, "t") is { Length: > 0 } t ? t : null, Command = (Str(e, "t") + " " + Str(e, "a")).Trim() });
		foreach (var e in Arr(j, "tasks"))
		{
			var cmd = Str(e, "e") + " " + Str(e, "a");
			f.Autos.Add(new AutoFact { Where = "Scheduled task", Ref = "task|" + Str(e, "n"), Name = Str(e, "n") ?? "", Target = Exe(Str(e, "e") ?? ""), Command = cmd.Trim(), Hidden = Bool(e, "h") == true });
		}

		progress("Reading protection settings…", 0.45);
		foreach (var (root, sk, name) in new[] { (Registry.CurrentUser, Cv + @"\Policies\System", "DisableTaskMgr"), (Registry.LocalMachine, Cv + @"\Policies\System", "DisableTaskMgr"),
			(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows Defender", "DisableAntiSpyware"),
			(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows Defender\Real-Time Protection", "DisableRealtimeMonitoring") })
		{
			using var k = root.OpenSubKey(sk);
			if (k?.GetValue(name) is int v) f.Policies[name] = Math.Max(v, f.Policies.GetValueOrDefault(name));
		}
		using (var k = Registry.CurrentUser.OpenSubKey(Cv + @"\Internet Settings"))
		{
			var parts = new List<string>();
			if (k?.GetValue("ProxyEnable") is int on && on != 0 && k.GetValue("ProxyServer") is string { Length: > 0 } s) parts.Add(s);
			if (k?.GetValue("AutoConfigURL") is string { Length: > 0 } pac) parts.Add("script " + pac);
			f.Proxy = parts.Count > 0 ? string.Join(", ", parts) : null;
		}
		// WinHttpSettings: version, counter, flags (2 = a proxy is set), then the proxy's length and its ASCII text.
		using (var k = Registry.LocalMachine.OpenSubKey(Cv + @"\Internet Settings\Connections"))
			if (k?.GetValue("WinHttpSettings") is byte[] b && b.Length >= 16 && (BitConverter.ToInt32(b, 8) & 2) != 0
				&& BitConverter.ToInt32(b, 12) is var n && n > 0 && 16 + n <= b.Length)
				f.WinHttp = Encoding.ASCII.GetString(b, 16, n);
		try
		{
			f.Hosts = File.ReadLines(Path.Combine(Environment.SystemDirectory, @"drivers\etc\hosts"))
				.Select(l => (l.IndexOf('#') is var h && h >= 0 ? l[..h] : l).Trim()).Where(l => l.Length > 0).ToList();
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

		// Windows' own folder is left to Windows; everything else that runs or starts is checked by file.
		var files = f.Procs.Select(p => p.Path).Concat(f.Autos.Select(a => a.Target))
			.Where(p => p != null && Rooted(p) && !InWindows(p) && File.Exists(p)).Select(p => p!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		progress("Checking signatures…", 0.55);
		foreach (var e in Arr(Json(PcCheck.Ps("@(" + string.Join(",", files.Select(Quote)) + @") | % { $s = Get-AuthenticodeSignature -LiteralPath $_ -EA SilentlyContinue
[pscustomobject]@{p=$_;s=[string]$s.Status;n=[string]$s.SignerCertificate.Subject} } | ConvertTo-Json -Compress")), "")) // "" = the answer itself
			if (Str(e, "p") is { } p)
				f.Sigs[p] = new SigFact { Status = Str(e, "s") ?? "", Signer = Regex.Match(Str(e, "n") ?? "", @"CN=""?([^,""]+)").Groups[1].Value };
		var unsigned = files.Where(p => f.Sigs.GetValueOrDefault(p)?.Status != "Valid").ToList();

		if (deep)
		{
			progress("Reading unsigned programs for miner text…", 0.65);
			foreach (var p in unsigned)
				try
				{
					if (new FileInfo(p).Length > 32 << 20) continue;
					var text = Encoding.Latin1.GetString(File.ReadAllBytes(p));
					var hits = MinerText.Where(m => text.Contains(m, StringComparison.OrdinalIgnoreCase)).ToList();
					if (hits.Count > 0) f.Markers[p] = hits;
				}
				catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
			if (f.Exclusions == null && f.DefOn != null)
			{
				progress("Asking for admin to read Defender's exclusions…", 0.75);
				f.Exclusions = Elevated();
			}
		}

		Dictionary<string, string>? known = null;
		bool offline = false;
		if (online != null)
		{
			progress("Asking the server about these files…", 0.85);
			var sha = new Dictionary<string, string>();
			foreach (var p in files)
				try
				{
					using var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
					if (fs.Length <= 200 << 20) sha[p] = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
				}
				catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
			try
			{
				var names = new Dictionary<string, string>(online([.. sha.Values.Distinct()]), StringComparer.OrdinalIgnoreCase);
				known = sha.Where(s => names.ContainsKey(s.Value)).ToDictionary(s => s.Key, s => names[s.Value], StringComparer.OrdinalIgnoreCase);
			}
			catch (Exception) { offline = true; } // the scan stands without the server
		}
		progress("Done", 1);
		var found = Score(f, known);
		if (offline) found.Add(new("Online check", "– the server didn't answer", "InkSoft", "The files were judged on this PC only. Try again later."));
		return found;
	}

	/// <summary>Scores gathered facts into findings: one row per suspicious file (its processes and autostarts together), then
	/// one row per protection setting. <paramref name="known"/> maps a file to the name the server knows it by.</summary>
	public static List<Finding> Score(ScanFacts f, Dictionary<string, string>? known = null)
	{
		var found = new List<Finding>();
		var cmp = StringComparer.OrdinalIgnoreCase;
		string Key(ProcFact p) => p.Path ?? "pid " + p.Pid;
		// A command without a full path (powershell.exe …) is its own row, not grouped with others by that name.
		string KeyA(AutoFact a) => a.Target is { } t && Rooted(t) ? t : a.Ref;
		foreach (var key in f.Procs.Select(Key).Concat(f.Autos.Select(KeyA)).Distinct(cmp))
		{
			var procs = f.Procs.Where(p => cmp.Equals(Key(p), key)).ToList();
			var autos = f.Autos.Where(a => cmp.Equals(KeyA(a), key)).ToList();
			var file = Rooted(key) ? key : null;
			var sig = file == null ? null : f.Sigs.GetValueOrDefault(file);
			bool signed = sig?.Status == "Valid";
			var why = new List<(string Text, int Weight)>();
			if (f.Tcp.FirstOrDefault(c => procs.Any(p => p.Pid == c.Pid) && PoolPorts.Contains(c.Port)) is { } c)
				why.Add(($"connects to a mining-pool port ({c.Ip}:{c.Port})", 2));
			if (procs.Select(p => p.Cmd).Concat(autos.Select(a => a.Command)).Any(Miner)) why.Add(("miner settings in its command line", 2));
			if (file != null && f.Markers.TryGetValue(file, out var m) && m.Count > 0) why.Add(("miner text inside: " + string.Join(", ", m), 2));
			if (file != null && known != null && known.TryGetValue(file, out var name)) why.Add(("known file: " + name, 2));
			if (file != null && !InWindows(file) && WinNames.Contains(Name(file)) && !(signed && sig!.Signer.StartsWith("Microsoft")))
				why.Add(("a Windows name outside the Windows folder", 2));
			if (file != null && !InWindows(file) && procs.Count > 0 && !procs.Any(p => p.Window))
			{
				double cpu = procs.Sum(p => p.Cpu) / Math.Max(1, f.Cores), gpu = procs.Max(p => p.Gpu);
				if (cpu >= 25 || gpu >= 30) why.Add(($"busy while hidden (CPU {cpu:F0} %, GPU {gpu:F0} %)", 1));
			}
			if (file != null && UserSpot(file) && !signed) why.Add(("unsigned, in AppData/Temp", 1));
			if (autos.Any(a => a.Hidden) && !signed) why.Add(("hidden scheduled task", 1));
			if (autos.Any(a => OddCommand.IsMatch(a.Command))) why.Add(("starts a hidden or encoded script", 1));
			if (why.Count == 0) continue;
			bool bad = why.Sum(w => w.Weight) >= 2;
			var where = autos.Count > 0 ? " · starts with Windows (" + string.Join(", ", autos.Select(a => a.Where).Distinct()) + ")" : "";
			found.Add(new(file != null ? Name(file) : procs.FirstOrDefault()?.Name ?? autos[0].Name,
				(bad ? "✗ " : "⚠ ") + string.Join("; ", why.Select(w => w.Text)), bad ? "Bad" : "Warn",
				(file ?? key) + where + (bad
					? ". If you don't know this program, tick it and Quarantine (Undo puts it back), or scan it with Defender."
					: ". If you know this program, it's fine. Otherwise open its folder or scan it with Defender."),
				file, autos.OrderBy(a => a.Ref.StartsWith("run|HKLM")).FirstOrDefault()?.Ref));
		}
		if (found.Count == 0)
			found.Add(new("Programs and autostarts", $"✓ nothing odd in {f.Procs.Count} programs and {f.Autos.Count} autostart entries", "Ok", ""));

		if (f.Dns.Where(d => PoolHost.IsMatch(d)).Distinct(cmp).ToList() is { Count: > 0 } pools)
			found.Add(new("Mining pool looked up", "✗ " + string.Join(", ", pools), "Bad",
				"A program on this PC looked up a crypto-mining pool. Look for busy hidden programs above and scan with Defender."));

		bool byPolicy = Pol(f, "DisableAntiSpyware") || Pol(f, "DisableRealtimeMonitoring");
		var av = string.Join(", ", f.OtherAv);
		if (f.OtherAv.Count > 0 && f.DefOn != true)
			found.Add(new("Microsoft Defender", "– off: " + av + " protects this PC", "InkSoft", "Fine while that antivirus is on and up to date."));
		else if (f.DefOn == false || byPolicy)
			found.Add(new("Microsoft Defender", "✗ real-time protection is off" + (byPolicy ? " (by a policy)" : ""), "Bad",
				"Malware turns Defender off to stay hidden. Windows Security → Virus & threat protection → turn Real-time protection on" + (byPolicy ? "; a policy in the registry keeps it off, so scan the PC first." : ".")));
		else if (f.DefOn == true) found.Add(new("Microsoft Defender", "✓ on", "Ok", ""));
		else found.Add(new("Microsoft Defender", "– couldn't read its state", "InkSoft", "Look in Windows Security → Virus & threat protection."));
		if (f.DefOn == true && f.Tamper == false)
			found.Add(new("Tamper protection", "⚠ off", "Warn", "Windows Security → Virus & threat protection settings → Tamper Protection on: it stops programs from turning Defender off."));
		if (f.DefOn == true)
		{
			if (f.Exclusions == null)
				found.Add(new("Defender exclusions", "– not read", "InkSoft", f.Deep ? "Reading them needs admin permission, which wasn't given." : "Tick Deep scan to read them (Windows asks for admin)."));
			else if (f.Exclusions.Count == 0) found.Add(new("Defender exclusions", "✓ none", "Ok", ""));
			else
			{
				// A whole drive, AppData/Temp or every .exe left out of scanning is what malware adds.
				bool broad = f.Exclusions.Any(e => Regex.IsMatch(e, @"^[A-Za-z]:\\?$") || UserSpot(e + "\\") || e.TrimStart('*', '.').Equals("exe", StringComparison.OrdinalIgnoreCase));
				found.Add(new("Defender exclusions", (broad ? "✗ " : "⚠ ") + string.Join(", ", f.Exclusions), broad ? "Bad" : "Warn",
					"Defender doesn't scan these. Remove any you didn't add: Windows Security → Virus & threat protection settings → Exclusions."));
			}
		}

		found.Add(Pol(f, "DisableTaskMgr")
			? new("Task Manager", "✗ blocked by a policy", "Bad", "Malware blocks Task Manager so it can't be ended. Scan the PC with Defender, then remove DisableTaskMgr under Policies\\System in the registry.")
			: new("Task Manager", "✓ not blocked", "Ok", ""));

		if (f.Proxy != null)
			found.Add(new("Proxy", "⚠ " + f.Proxy, "Warn", "Settings → Network & internet → Proxy: turn it off unless your school or work set it. Malware uses a proxy to read your traffic."));
		if (f.WinHttp != null)
			found.Add(new("WinHTTP proxy", "⚠ " + f.WinHttp, "Warn", "Unless your work set it, reset it in an admin command prompt: netsh winhttp reset proxy"));
		if (f.Proxy == null && f.WinHttp == null) found.Add(new("Proxy", "✓ none", "Ok", ""));

		// A hosts line is an address and its names; 0.0.0.0 or loopback only blocks the names, anything else sends them elsewhere.
		var lines = f.Hosts.Select(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Where(w => w.Length >= 2).ToList();
		bool Block(string ip) => ip is "0.0.0.0" or "::" or "::1" || ip.StartsWith("127.");
		var security = lines.Where(w => w.Skip(1).Any(SecurityHost.IsMatch)).SelectMany(w => w.Skip(1)).ToList();
		var moved = lines.Where(w => !Block(w[0])).Select(w => w[0] + " " + w[1]).ToList();
		found.Add(security.Count > 0 ? new("Hosts file", "✗ blocks or moves " + string.Join(", ", security.Take(5)), "Bad", "Malware cuts security sites off this way. Remove those lines from C:\\Windows\\System32\\drivers\\etc\\hosts (as admin).")
			: moved.Count > 0 ? new("Hosts file", "⚠ sends sites elsewhere: " + string.Join(", ", moved.Take(5)), "Warn", "Fine if you or a program you know added them; otherwise remove those lines from the hosts file.")
			: lines.Count > 0 ? new("Hosts file", $"– {lines.Count} site(s) blocked", "InkSoft", "Usually an ad or telemetry blocker.")
			: new("Hosts file", "✓ untouched", "Ok", ""));
		return found;
	}

	/// <summary>The elevated half (--scan-admin &lt;result file&gt;): writes Defender's exclusions, one a line, into a new result file.
	/// 0 = written, 2 = wrong arguments or the file exists, 4 = Defender didn't answer.</summary>
	public static int AdminHelper(string[] a)
	{
		// Only a new file named like this is accepted as the result file.
		if (a.Length != 2 || !Regex.IsMatch(Path.GetFileName(a[1]), @"^pelsarex_scan_[0-9a-f]{32}\.txt$")) return 2;
		StreamWriter result;
		try { result = new StreamWriter(new FileStream(a[1], FileMode.CreateNew, FileAccess.Write)); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 2; }
		using (result)
		{
			// The marker line comes first and only when Get-MpPreference answered.
			var lines = PcCheck.Ps("try { $p = Get-MpPreference -EA Stop; '#ok'; @($p.ExclusionPath) + @($p.ExclusionProcess) + @($p.ExclusionExtension) | ? { $_ } } catch { }")
				.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
			if (lines.FirstOrDefault() != "#ok" || lines.Any(l => l.StartsWith("N/A"))) return 4;
			foreach (var l in lines.Skip(1)) result.WriteLine(l);
		}
		return 0;
	}

	/// <summary>Starts this exe elevated with --scan-admin and a new result file; null when the prompt is refused or it fails.</summary>
	private static List<string>? Elevated()
	{
		var file = Path.Combine(Path.GetTempPath(), "pelsarex_scan_" + Guid.NewGuid().ToString("N") + ".txt");
		var bundles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Raldevex Labs", "runtime");
		var args = $"/d /s /c \"set \"DOTNET_BUNDLE_EXTRACT_BASE_DIR={bundles}\" && \"{Environment.ProcessPath}\" --scan-admin \"{file}\"\"";
		try
		{
			using var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), args)
				{ UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden })!;
			if (!p.WaitForExit(120_000)) return null;
			return p.ExitCode == 0 && File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Length > 0).ToList() : null;
		}
		catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { return null; } // declined the prompt
		finally { try { File.Delete(file); } catch { } }
	}

	/// <summary>One PowerShell run for what .NET can't read directly; every list is wrapped in @() so one item stays a list.</summary>
	private const string Script = @"$r=@{}
$r.procs = @(Get-CimInstance Win32_Process | Select-Object ProcessId,ExecutablePath,CommandLine)
$r.gpu = @(Get-CimInstance Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine -EA SilentlyContinue | ? UtilizationPercentage -gt 0 | Select-Object Name,UtilizationPercentage)
$r.tcp = @(Get-NetTCPConnection -State Established -EA SilentlyContinue | Select-Object RemoteAddress,RemotePort,OwningProcess)
$r.dns = @(Get-DnsClientCache -EA SilentlyContinue | % Entry)
$sh = New-Object -ComObject WScript.Shell
$r.lnk = @(foreach ($d in [Environment]::GetFolderPath('Startup'),[Environment]::GetFolderPath('CommonStartup')) { Get-ChildItem -LiteralPath $d -Filter *.lnk -EA SilentlyContinue | % { $l = $sh.CreateShortcut($_.FullName); @{p=$_.FullName;t=$l.TargetPath;a=$l.Arguments} } })
$r.tasks = @(Get-ScheduledTask -EA SilentlyContinue | ? State -ne 'Disabled' | % { $t = $_; @($t.Actions) | ? Execute | % { @{n=$t.TaskPath+$t.TaskName;e=$_.Execute;a=$_.Arguments;h=[bool]$t.Settings.Hidden} } })
$m = Get-MpComputerStatus -EA SilentlyContinue; if ($m) { $r.defOn = [bool]$m.RealTimeProtectionEnabled; $r.tamper = [bool]$m.IsTamperProtected }
$p = Get-MpPreference -EA SilentlyContinue; if ($p) { $r.excl = @(@($p.ExclusionPath) + @($p.ExclusionProcess) + @($p.ExclusionExtension) | ? { $_ }) }
$r.av = @(Get-CimInstance -Namespace root/SecurityCenter2 AntiVirusProduct -EA SilentlyContinue | % displayName)
$r | ConvertTo-Json -Depth 4 -Compress";

	private static double CpuMs(Process p) { try { p.Refresh(); return p.TotalProcessorTime.TotalMilliseconds; } catch { return -1; } } // -1: can't open it
	private static bool Pol(ScanFacts f, string name) => f.Policies.GetValueOrDefault(name) != 0;
	private static bool Miner(string? cmd) => cmd != null && MinerText.Any(m => cmd.Contains(m, StringComparison.OrdinalIgnoreCase));
	// Windows paths are read as text so the scoring judges them the same on any system.
	private static bool Rooted(string p) => Regex.IsMatch(p, @"^([A-Za-z]:\\|\\\\)");
	private static bool InWindows(string p) => Regex.IsMatch(p, @"^[A-Za-z]:\\Windows\\", RegexOptions.IgnoreCase);
	private static bool UserSpot(string p) => Regex.IsMatch(p, @"\\(AppData|Temp|Tmp)\\", RegexOptions.IgnoreCase);
	private static string Name(string p) => p[(p.LastIndexOf('\\') + 1)..];
	/// <summary>The program a command starts: the quoted first part, or the text up to the first program extension.</summary>
	private static string? Exe(string cmd)
	{
		cmd = Environment.ExpandEnvironmentVariables(cmd).Trim();
		var m = Regex.Match(cmd, @"^""([^""]+)""|^(.+?\.(exe|com|bat|cmd|scr|vbs|js|ps1))(\s|,|$)", RegexOptions.IgnoreCase);
		return m.Success ? (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value) : cmd.Length > 0 ? cmd : null;
	}
	/// <summary>A PowerShell single-quoted string; PowerShell also ends one at typographic single quotes, so those are doubled too.</summary>
	private static string Quote(string s) => "'" + Regex.Replace(s, "['‘’‚‛]", "$0$0") + "'";

	private static JsonElement Json(string s) { try { return JsonDocument.Parse(s).RootElement.Clone(); } catch { return default; } }
	/// <summary>The named list (or "" for the element itself); a single object counts as a list of one.</summary>
	private static List<JsonElement> Arr(JsonElement e, string n)
	{
		if (n.Length > 0) e = e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) ? v : default;
		return e.ValueKind == JsonValueKind.Array ? [.. e.EnumerateArray()] : e.ValueKind is JsonValueKind.Object or JsonValueKind.String ? [e] : [];
	}
	private static string? Str(JsonElement e, string n) =>
		e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : null;
	private static int Int(JsonElement e, string n) => int.TryParse(Str(e, n), out var i) ? i : 0;
	private static bool? Bool(JsonElement e, string n) => bool.TryParse(Str(e, n), out var b) ? b : null;
}
