/*
 * Tests ScanPc.Score, which turns collected ScanFacts about processes, connections, DNS lookups,
 * autostarts, signatures and protection settings into findings with a tone, and tests ScanFix's
 * quarantine and undo. A baseline with one signed, visible game process is built fresh for each
 * case, then changed to add warning signs. Tones seen here are Ok, Warn, Bad and InkSoft.
 */
using TellaNex;

namespace TellaNex.Tests;

public class ScanTests
{
	const string Miner = @"C:\Users\a\AppData\Roaming\svc\svchost.exe";
	const string Game = @"C:\Program Files\Game\game.exe";

	/// <summary>
	/// Returns a new object on every call, so a case can add to its lists without touching another
	/// case.
	/// </summary>
	static ScanFacts Clean() => new()
	{
		Cores = 8,
		Procs = [new ProcFact { Pid = 10, Name = "game", Path = Game, Cpu = 400, Window = true }],
		Tcp = [new ConnFact { Ip = "1.2.3.4", Port = 443, Pid = 10 }],
		Autos = [new AutoFact { Where = "HKCU Run", Ref = @"run|HKCU|SOFTWARE\Microsoft\Windows\CurrentVersion\Run|Game", Name = "Game", Target = Game, Command = Game }],
		Sigs = { [Game] = new SigFact { Status = "Valid", Signer = "Game Co" } },
		DefOn = true, Tamper = true, Exclusions = [], Hosts = ["0.0.0.0 ads.example.com"],
	};

	[Fact]
	public void CleanFactsGiveNothingRedOrYellow()
	{
		var found = ScanPc.Score(Clean());
		Assert.DoesNotContain(found, r => r.Tone is "Bad" or "Warn");
		Assert.Contains(found, r => r.Title == "Microsoft Defender" && r.Tone == "Ok");
	}

	[Fact]
	public void BusyHiddenAppDataProcessOnAPoolPortIsBad()
	{
		var f = Clean();
		// A hidden process in a Roaming folder with a system process name, using more CPU than the
		// game.
		f.Procs.Add(new ProcFact { Pid = 20, Name = "svchost", Path = Miner, Cpu = 600, Window = false });
		// Port 3333 on its connection is what produces the mining-pool port text.
		f.Tcp.Add(new ConnFact { Ip = "5.6.7.8", Port = 3333, Pid = 20 });
		f.Autos.Add(new AutoFact { Where = "HKCU Run", Ref = @"run|HKCU|SOFTWARE\Microsoft\Windows\CurrentVersion\Run|svc", Name = "svc", Target = Miner, Command = Miner });
		// Looking up a pool host name gives its own finding, apart from the file's row.
		f.Dns.Add("xmr-eu1.nanopool.org");
		var found = ScanPc.Score(f);
		// One row for the file, carrying its autostart so Quarantine turns both off.
		var row = Assert.Single(found, r => r.File == Miner);
		Assert.Equal("Bad", row.Tone);
		Assert.Contains("mining-pool port", row.Result);
		Assert.Contains("busy while hidden", row.Result);
		// The row carries the Ref of the autostart whose target is the same file.
		Assert.Equal(@"run|HKCU|SOFTWARE\Microsoft\Windows\CurrentVersion\Run|svc", row.Auto);
		Assert.Contains(found, r => r.Title == "Mining pool looked up" && r.Tone == "Bad");
		// The signed game process produces no file row at all.
		Assert.DoesNotContain(found, r => r.File == Game);

		// Busy and hidden alone is only worth a look; a file the server names is red.
		var quiet = Clean();
		// No window and a busy CPU, but no connection, autostart or other sign.
		quiet.Procs.Add(new ProcFact { Pid = 30, Name = "tool", Path = @"C:\Tools\tool.exe", Cpu = 300 });
		Assert.Equal("Warn", Assert.Single(ScanPc.Score(quiet), r => r.File == @"C:\Tools\tool.exe").Tone);
		// The second argument maps a file path to a name returned by the server, which alone makes
		// the row Bad.
		var named = ScanPc.Score(quiet, new() { [@"C:\Tools\tool.exe"] = "XMRig" });
		Assert.Contains("known file: XMRig", Assert.Single(named, r => r.File == @"C:\Tools\tool.exe" && r.Tone == "Bad").Result);
	}

	[Fact]
	public void WeakenedProtectionIsFlagged()
	{
		var f = Clean();
		// Four separate weakenings at once, each checked under its own title below.
		f.DefOn = false; f.Policies["DisableTaskMgr"] = 1; f.Proxy = "127.0.0.1:8080"; f.Hosts.Add("0.0.0.0 www.virustotal.com");
		var found = ScanPc.Score(f);
		Assert.Equal("Bad", found.Single(r => r.Title == "Microsoft Defender").Tone);
		Assert.Equal("Bad", found.Single(r => r.Title == "Task Manager").Tone);
		Assert.Equal("Warn", found.Single(r => r.Title == "Proxy").Tone);
		Assert.Equal("Bad", found.Single(r => r.Title == "Hosts file").Tone);

		// Another antivirus explains Defender being off; with Defender on, tamper and exclusions count.
		f.OtherAv.Add("Other AV");
		// With another antivirus listed, Defender being off gets the InkSoft tone instead of Bad.
		Assert.Equal("InkSoft", ScanPc.Score(f).Single(r => r.Title == "Microsoft Defender").Tone);
		var on = Clean();
		// Tamper protection off only warns, while an exclusion on a Temp folder is Bad.
		on.Tamper = false; on.Exclusions = [@"C:\Users\a\AppData\Local\Temp"];
		found = ScanPc.Score(on);
		Assert.Equal("Warn", found.Single(r => r.Title == "Tamper protection").Tone);
		Assert.Equal("Bad", found.Single(r => r.Title == "Defender exclusions").Tone);
		on.Exclusions = null;
		// Null exclusions, as opposed to an empty list, give the InkSoft tone rather than Ok.
		Assert.Equal("InkSoft", ScanPc.Score(on).Single(r => r.Title == "Defender exclusions").Tone);
	}

	[Fact]
	public void QuarantineMovesTheFileAndUndoPutsItBack()
	{
		var dir = Directory.CreateTempSubdirectory("pj_scan_").FullName;
		var file = Path.Combine(dir, "miner.exe");
		File.WriteAllText(file, "payload");
		var f = new ScanPc.Finding("miner.exe", "✗", "Bad", "", file);

		// Quarantine moves the file out of its folder and leaves an undo entry behind.
		Assert.StartsWith("✓ file moved to quarantine", ScanFix.Quarantine(f, false));
		Assert.False(File.Exists(file));
		Assert.True(ScanFix.CanUndo);
		// Never over a file that is back in its place: that folder stays in quarantine.
		File.WriteAllText(file, "new");
		// This Undo refuses to overwrite the new file and keeps the item in quarantine, so the
		// next Undo can still restore it.
		Assert.Contains("a file with that name is back in its place", ScanFix.Undo());
		File.Delete(file);
		// Once the name is free, the quarantined copy comes back with its original content.
		Assert.StartsWith("Restored 1 item(s).", ScanFix.Undo());
		Assert.Equal("payload", File.ReadAllText(file));
		Directory.Delete(dir, true);
	}
}
