/*
 * Holds one benchmark run's results as settable properties, with its string and array members
 * starting empty so a new run has no null text or graph; BenchRow is an immutable record of four
 * strings.
 */
using System.Security.Principal;
using Microsoft.Win32;

namespace TellaNex;

public class BenchRun
{
    public string Id { get; set; } = "";
    /// <summary>
    /// A run is labelled "Before" unless the caller sets another label.
    /// </summary>
    public string Label { get; set; } = "Before";
    public DateTime When { get; set; }
    public string Game { get; set; } = "";
    public double Seconds { get; set; }
    public int Frames { get; set; }
    public double Avg { get; set; }
    public double Low1 { get; set; }
    public double Low01 { get; set; }
    public int Stutters { get; set; }
    public int CappedAt { get; set; }
    public double[] Graph { get; set; } = Array.Empty<double>();
    public LoadSummary? Load { get; set; }
    public string? Settings { get; set; }
}

public record BenchRow(string Title, string Detail, string Result, string Tone);
