/*
 * Plain data holders with settable properties and defaults. One ScanFacts object gathers lists of
 * process, TCP connection, autostart and signature records, along with Defender, policy, proxy and
 * hosts settings. Every collection starts empty except Exclusions.
 */
using System;
using System.Collections.Generic;
using TellaNex;

namespace TellaNex;

/// <summary>Everything the live scan gathered, as plain data the scorer reasons over.</summary>
public class ScanFacts
{
	public List<ProcFact> Procs { get; set; } = [];
	public List<ConnFact> Tcp { get; set; } = [];
	public List<string> Dns { get; set; } = [];
	public List<AutoFact> Autos { get; set; } = [];
	/// <summary>
	/// Keys here and in Markers match regardless of case, so "A" and "a" find the same entry.
	/// </summary>
	public Dictionary<string, SigFact> Sigs { get; set; } = new(StringComparer.OrdinalIgnoreCase);
	public Dictionary<string, List<string>> Markers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
	public List<string> OtherAv { get; set; } = [];
	/// <summary>
	/// DefOn and Tamper stay null until set, a third value beside true and false.
	/// </summary>
	public bool? DefOn { get; set; }
	public bool? Tamper { get; set; }
	/// <summary>
	/// Null by default, unlike the other lists, which start empty.
	/// </summary>
	public List<string>? Exclusions { get; set; }
	/// <summary>
	/// Built with the default comparer, so unlike Sigs and Markers its keys are case-sensitive.
	/// </summary>
	public Dictionary<string, int> Policies { get; set; } = [];
	public string? Proxy { get; set; }
	public string? WinHttp { get; set; }
	public List<string> Hosts { get; set; } = [];
	/// <summary>
	/// Defaults to the logical processor count of the machine where the object is created.
	/// </summary>
	public int Cores { get; set; } = Environment.ProcessorCount;
	public bool Deep { get; set; }
}

public class ProcFact
{
	public int Pid { get; set; }
	public string Name { get; set; } = "";
	public string? Path { get; set; }
	public string? Cmd { get; set; }
	public double Cpu { get; set; }
	public double Gpu { get; set; }
	public bool Window { get; set; }
}

public class ConnFact
{
	public string Ip { get; set; } = "";
	public int Port { get; set; }
	public int Pid { get; set; }
}

public class AutoFact
{
	public string Where { get; set; } = "";
	public string Ref { get; set; } = "";
	public string Name { get; set; } = "";
	public string? Target { get; set; }
	public string Command { get; set; } = "";
	public bool Hidden { get; set; }
}

public class SigFact
{
	public string Status { get; set; } = "";
	public string Signer { get; set; } = "";
}
