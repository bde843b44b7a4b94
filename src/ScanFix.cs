using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TellaNex;

/// <summary>Reversible actions on what Scan&Fix found: quarantine a file, neutralise an autostart entry, Defender-scan, or put quarantined items back.</summary>
public static class ScanFix
{
	/// <summary>
	/// The trailing backslash makes the prefix test match only inside the folder, not a sibling
	/// such as a name starting with Windows.
	/// </summary>
	private static readonly string Win = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + '\\';
	private static readonly string[] AdminDirs =
		[Win, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + '\\', Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + '\\'];
	private const string Cv = @"SOFTWARE\Microsoft\Windows\CurrentVersion";
	internal static readonly List<string> UserRunKeys = [Cv + @"\Run", Cv + @"\RunOnce"];

	private static string Root => Path.Combine(Local.Dir, "quarantine");

	/// <summary>Something quarantined that Restore can put back.</summary>
	public static bool CanUndo => Directory.Exists(Root) && Directory.EnumerateFiles(Root, "manifest.json", SearchOption.AllDirectories).Any();

	/// <summary>Processes whose executable is exactly <paramref name="file"/>.</summary>
	public static List<Process> Running(string file) =>
		Process.GetProcesses().Where(p =>
		{
			try { return string.Equals(p.MainModule?.FileName, file, StringComparison.OrdinalIgnoreCase); }
			catch { return false; } // system processes we can't open
		}).ToList();

	/// <summary>Pull a finding apart: its autostart entry first (turning the file off is the point), then the file itself into a restorable folder.</summary>
	public static string Quarantine(ScanPc.Finding f, bool endRunning)
	{
		var entry = new Entry { When = DateTime.Now };
		// The timestamp prefix makes folder names sort by time, which Undo relies on for newest
		// first; the six random characters separate runs in the same second.
		var dir = Path.Combine(Root, DateTime.Now.ToString("yyyyMMdd_HHmmss_") + Guid.NewGuid().ToString("N")[..6]);
		Directory.CreateDirectory(dir);
		var did = new List<string>();
		var skipped = new List<string>();

		if (f.Auto is { } key)
		{
			var p = key.Split('|');
			// Only values in this account's Run or RunOnce keys are touched; other hives and keys
			// fall to the admin message below.
			if (p is ["run", "HKCU", var sk, var name] && UserRunKeys.Contains(sk, StringComparer.OrdinalIgnoreCase)) // this account's run keys
			{
				using var k = Registry.CurrentUser.OpenSubKey(sk, true);
				// Read unexpanded so a value holding %variables% goes back exactly as stored, with
				// its kind kept in RunKind.
				if (k?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string val)
				{
					entry.RunKey = sk; entry.RunName = name; entry.RunValue = val;
					entry.RunKind = k.GetValueKind(name).ToString();
					// The manifest is written before the value is deleted, so a failure between
					// the two still leaves a record to restore from.
					Save(dir, entry);
					k.DeleteValue(name); did.Add("autostart off");
				}
			}
			else if (p is ["lnk", var lnk] && IsUserStartup(lnk) && File.Exists(lnk)) // this account's Startup folder
			{
				entry.Lnk = lnk;
				entry.LnkStoredAs = Path.Combine(dir, Path.GetFileName(lnk) + ".quarantined");
				Save(dir, entry);
				File.Move(lnk, entry.LnkStoredAs); did.Add("startup shortcut moved");
			}
			else if (p is ["task", var t]) // a scheduled task is disabled, not deleted
			{
				var r = Run(Path.Combine(Environment.SystemDirectory, "schtasks.exe"), "/Change", "/TN", t, "/DISABLE");
				if (r.Code == 0) { entry.Task = t; did.Add("scheduled task off"); }
				else skipped.Add("the scheduled task needs admin (turn it off in Task Scheduler)");
			}
			else skipped.Add("this autostart entry needs admin (Task Manager → Startup apps, or services.msc)");
			Save(dir, entry); // the proof of what was turned off, even if the file move below fails
		}

		if (f.File is { } file && File.Exists(file))
		{
			if (AdminDirs.Any(d => file.StartsWith(d, StringComparison.OrdinalIgnoreCase)))
				skipped.Add("the file is in a protected folder (scan it with Defender)");
			else
			{
				var running = Running(file);
				if (running.Count > 0 && !endRunning) skipped.Add("the file is still running");
				else
				{
					// Waits up to five seconds per process so the file is released before the
					// move; a failure here shows up as a locked file below.
					foreach (var p in running) using (p) { try { p.Kill(); p.WaitForExit(5000); } catch { } }
					try
					{
						entry.Sha256 = Sha(file); entry.File = file;
						entry.StoredAs = Path.Combine(dir, Path.GetFileName(file) + ".quarantined");
						Save(dir, entry);
						File.Move(file, entry.StoredAs); did.Add("file moved to quarantine");
					}
					catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
					{
						// Clears the file fields so the manifest does not point at a copy that was
						// never made.
						entry.File = entry.StoredAs = entry.Sha256 = null; // not set aside — don't offer to put it back
						skipped.Add("the file is locked: " + ex.Message);
					}
				}
			}
		}
		Save(dir, entry);
		// The folder is kept whenever any autostart change or file move happened, since that is
		// what Undo reverses.
		if (entry.File == null && entry.RunKey == null && entry.Lnk == null && entry.Task == null)
			try { Directory.Delete(dir, true); } catch { } // nothing was changed, so there is nothing to undo
		return (did.Count > 0 ? "✓ " + string.Join(", ", did) : "nothing changed") +
			(skipped.Count > 0 ? " · " + string.Join(", ", skipped) : "");
	}

	/// <summary>Put quarantined files and autostart entries back as they were, and leave their folder unless something in it
	/// no longer matches how it was left.</summary>
	public static string Undo()
	{
		if (!Directory.Exists(Root)) return "Nothing in quarantine.";
		int put = 0;
		var notPut = new List<string>();
		foreach (var dir in Directory.GetDirectories(Root).OrderByDescending(d => d)) // newest first
		{
			var m = Path.Combine(dir, "manifest.json");
			Entry? e;
			try { e = JsonSerializer.Deserialize<Entry>(File.ReadAllText(m)); } catch { continue; }
			if (e is null) continue;
			bool keep = false;
			// The file goes back only where it left from, only with its recorded hash, and never over something sitting in its
			// place now.
			if (e.File is not null && e.StoredAs is not null && File.Exists(e.StoredAs) && Path.GetDirectoryName(e.StoredAs) == dir)
			{
				if (File.Exists(e.File)) { notPut.Add(Path.GetFileName(e.File) + ": a file with that name is back in its place"); keep = true; }
				else if (e.Sha256 is not null && Sha(e.StoredAs) != e.Sha256) { notPut.Add(Path.GetFileName(e.File) + ": changed in quarantine"); keep = true; }
				else
				{
					Directory.CreateDirectory(Path.GetDirectoryName(e.File)!);
					File.Move(e.StoredAs, e.File);
				}
			}
			// The key is checked against the run-key list again, so a manifest cannot make Undo
			// write to any other key.
			if (e.RunKey is not null && e.RunName is not null && e.RunValue is not null && UserRunKeys.Contains(e.RunKey, StringComparer.OrdinalIgnoreCase))
			{
				using var k = Registry.CurrentUser.CreateSubKey(e.RunKey);
				if (k.GetValue(e.RunName) is null) // never over something that reappeared under the same name
					k.SetValue(e.RunName, e.RunValue, e.RunKind == "ExpandString" ? RegistryValueKind.ExpandString : RegistryValueKind.String);
			}
			if (e.Lnk is not null && e.LnkStoredAs is not null && File.Exists(e.LnkStoredAs) && IsUserStartup(e.Lnk)
				&& Path.GetDirectoryName(e.LnkStoredAs) == dir) // the shortcut goes back only where it left from
			{
				if (File.Exists(e.Lnk)) keep = true; // something took its place — that is not what left
				else File.Move(e.LnkStoredAs, e.Lnk);
			}
			// A failed re-enable does not keep the folder, so the task name is reported here and
			// then dropped with the folder.
			if (e.Task is not null && Run(Path.Combine(Environment.SystemDirectory, "schtasks.exe"), "/Change", "/TN", e.Task, "/ENABLE").Code != 0)
				notPut.Add("task " + e.Task + ": turn it back on in Task Scheduler");
			// A folder counts as restored even if its task or run value could not be put back;
			// only a blocked file or shortcut keeps it.
			if (!keep) { try { Directory.Delete(dir, true); } catch { } put++; }
		}
		return $"Restored {put} item(s).{(notPut.Count > 0 ? " Not restored: " + string.Join(" · ", notPut) : "")}";
	}

	/// <summary>Ask Windows Defender what it thinks: no threat, threat found, couldn't scan, or not installed.</summary>
	public static string DefenderScan(string file)
	{
		var mpCmd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender", "MpCmdRun.exe");
		if (!File.Exists(mpCmd)) return "Defender isn't installed";
		// Scan type 3 with a file is a custom scan of that one path; remediation is off so
		// Defender only reports and leaves the file alone.
		var (code, output) = Run(mpCmd, "-Scan", "-ScanType", "3", "-File", file, "-DisableRemediation");
		return code switch
		{
			0 => "✓ Defender: no threat",
			2 => "✗ Defender: threat found" + (Regex.Match(output, @"Threat\s+:\s*(.+)") is { Success: true } t
				? " (" + t.Groups[1].Value.Trim() + ")" : ""),
			_ => "Defender couldn't scan it (code " + code + ")",
		};
	}

	/// <summary>Show the file in Explorer — so the user decides what to delete themselves.</summary>
	public static void OpenFolder(string file) => Process.Start(new ProcessStartInfo(
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
		"/select,\"" + file + "\"") { UseShellExecute = false });

	/// <summary>A shortcut inside this user's Startup folder.</summary>
	private static bool IsUserStartup(string path) =>
		string.Equals(Path.GetDirectoryName(path)?.TrimEnd('\\'), Environment.GetFolderPath(Environment.SpecialFolder.Startup).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

	private static void Save(string dir, Entry e) => File.WriteAllText(Path.Combine(dir, "manifest.json"),
		JsonSerializer.Serialize(e, new JsonSerializerOptions { WriteIndented = true }));

	private static string Sha(string file)
	{
		// Shared read, write and delete let hashing proceed while other handles still hold the
		// file.
		using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
		return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
	}

	/// <summary>Run a process, wait, and read what it printed.</summary>
	private static (int Code, string Output) Run(string exe, params string[] args)
	{
		var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
		foreach (var a in args) psi.ArgumentList.Add(a);
		using var p = Process.Start(psi)!;
		// Stdout is read to the end before waiting and stderr is drained, so a full pipe cannot
		// stall the child; the five-minute limit only applies once both close.
		var output = p.StandardOutput.ReadToEnd();
		p.StandardError.ReadToEnd();
		if (!p.WaitForExit(300_000)) { try { p.Kill(); } catch { } return (-1, output); }
		return (p.ExitCode, output);
	}

	/// <summary>Everything Restore needs to put a finding back the way it was.</summary>
	public class Entry
	{
		public string? File { get; set; }
		public string? StoredAs { get; set; }
		public string? Sha256 { get; set; }
		public string? RunKey { get; set; }
		public string? RunName { get; set; }
		public string? RunValue { get; set; }
		public string? RunKind { get; set; }
		public string? Lnk { get; set; }
		public string? LnkStoredAs { get; set; }
		public string? Task { get; set; }
		public DateTime When { get; set; }
	}

}
