using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace TellaNex;

/// <summary>Heavy background apps, closed for a gaming session before the game is launched and boosted.</summary>
public static class PlayMode
{
	private static readonly (string Process, string Name, bool Browser)[] Heavy =
	[
		("EpicGamesLauncher", "Epic Games Launcher", false),
		("EADesktop", "EA app", false),
		("upc", "Ubisoft Connect", false),
		("Battle.net", "Battle.net", false),
		("Spotify", "Spotify", false),
		("ms-teams", "Teams", false),
		("Teams", "Teams", false),  // classic Teams
		("OneDrive", "OneDrive", false),
		("Creative Cloud", "Adobe Creative Cloud", false),
		("wallpaper64", "Wallpaper Engine", false),
		("chrome", "Chrome", true),
		("msedge", "Edge", true),
		("opera", "Opera", true),
		("brave", "Brave", true),
		("firefox", "Firefox", true),
	];

	/// <summary>Which of those are running right now, one (process, display name) per app — Edge runs a PID per tab, so the name
	/// dedupes. The launcher of the game's own store is spared, since the game is started through it.</summary>
	public static List<(string Process, string Name, bool Browser)> RunningHeavy(GameInfo game)
	{
		// Only these four stores have a launcher in the list; any other store spares nothing, as
		// no entry has an empty process name.
		string keep = game.Store switch
		{
			"Epic" => "EpicGamesLauncher",
			"Electronic" => "EADesktop",
			"Ubisoft" => "upc",
			"Blizzard" => "Battle.net",
			_ => "",
		};
		// Launches one process lookup per entry; grouping by display name keeps the first entry,
		// so the two Teams processes show as one row.
		return Heavy.Where(h => h.Process != keep && Process.GetProcessesByName(h.Process).Length > 0)
			.GroupBy(h => h.Name).Select(g => g.First()).ToList();
	}

	/// <summary>Close the given apps — a graceful window close, a kill only when it has no window or ignores the close.
	/// Returns how many closed (different processes can share a display name, so dedupe before showing this).</summary>
	public static int Close(IEnumerable<(string Process, string Name, bool Browser)> apps)
	{
		int closed = 0;
		foreach (var app in apps)
			foreach (var p in Process.GetProcessesByName(app.Process))
				try
				{
					if (p.MainWindowHandle != IntPtr.Zero) p.CloseMainWindow(); // browsers restore their tabs next start
					else if (!app.Browser) p.Kill();
					// Counts per process, not per app, and also counts a close request that the
					// app may still refuse.
					closed++;
				}
				catch { }
		// Gives each window-closed app time to exit before the kill pass below; only a process
		// still present after this wait gets killed.
		Thread.Sleep(2500);
		// Browsers are never killed, in either pass, so an open browser with no window or one that
		// ignores the close keeps running.
		foreach (var app in apps.Where(a => !a.Browser)) // the launchers get shut down for real once the window close is out
			foreach (var p in Process.GetProcessesByName(app.Process))
				try { p.Kill(); } catch { }
		return closed;
	}

	/// <summary>Start the game through its store, so the launcher boots it the way it always does.</summary>
	public static void Launch(GameInfo game) => Process.Start(new ProcessStartInfo(game.Launch) { UseShellExecute = true });

	/// <summary>Give the running game above-normal priority once it appears — normal priority sits the game behind whatever still runs.</summary>
	public static string? WaitAndBoost(GameInfo game, int seconds = 180)
	{
		// Steps by two to match the two-second sleep, so the default 180 gives about 90 polls,
		// roughly three minutes.
		for (int i = 0; i < seconds; i += 2)
		{
			// For FiveM only processes whose name contains GTAProcess count, so the game is not
			// taken to be running while only the launcher is.
			var hit = Optimizer.RunningGames([game]).Where(p => game.Store != "FiveM" || p.ProcessName.Contains("GTAProcess")).ToList();
			if (hit.Count > 0)
			{
				// Processes spawned during this wait are not in the list gathered above and keep
				// their priority.
				Thread.Sleep(3000); // let the launcher spawn its child processes
				foreach (var p in hit)
					try { p.PriorityClass = ProcessPriorityClass.AboveNormal; Optimizer.NoThrottle(p); } catch { }
				// Returns the name of the first match only, though every match was boosted; null
				// means nothing appeared in time.
				return hit[0].ProcessName;
			}
			Thread.Sleep(2000);
		}
		return null;
	}

	public record Snapshot(double FreeRamGb, int Processes, int StartupApps);

	/// <summary>Free RAM, process count and startup-app count right now.</summary>
	public static Snapshot Take()
	{
		// dwLength must hold the struct size before the call, or GlobalMemoryStatusEx rejects it
		// and the fields stay zero.
		var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
		GlobalMemoryStatusEx(ref m);
		// 1073741824 is 1024³, so bytes become GiB; 8589934592 free bytes reports as 8.0.
		return new(m.ullAvailPhys / 1073741824.0, Process.GetProcesses().Length, StartupCount());
	}

	/// <summary>Startup apps that still run next login — inside a registry run key and not switched off in Task Manager's Startup tab.</summary>
	private static int StartupCount()
	{
		int n = 0;
		foreach (var (root, key) in new[] { (Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run"),
			(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run") })
		{
			using var run = root.OpenSubKey(key);
			// The approval key lives under the same hive as the run key, so each hive's entries
			// are checked against their own hive.
			using var approved = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run");
			foreach (var name in run?.GetValueNames() ?? [])
				if (approved?.GetValue(name) is not byte[] b || b.Length == 0 || b[0] % 2 != 1) n++; // even first byte = on
		}
		return n;
	}

	/// <summary>The perf dialog — before/after, with <paramref name="freed"/> as the disk cleanup done alongside.</summary>
	public static string Report(Snapshot a, Snapshot b, string freed) =>
		$"Before → after:  free RAM {a.FreeRamGb:F1} → {b.FreeRamGb:F1} GB  ·  " +
		$"running processes {a.Processes} → {b.Processes}  ·  " +
		$"startup apps {a.StartupApps} → {b.StartupApps} (from next restart)  ·  " +
		$"disk cleaned {freed}";

	[DllImport("kernel32.dll")]
	private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

	[StructLayout(LayoutKind.Sequential)]
	private struct MEMORYSTATUSEX
	{
		/// <summary>
		/// Field order and widths must match the native MEMORYSTATUSEX, since it is passed by
		/// reference with sequential layout.
		/// </summary>
		public uint dwLength, dwMemoryLoad;
		public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
		             ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
	}
}
