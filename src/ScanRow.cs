namespace TellaNex;

/// <summary>A scan finding that can be acted on: ticked and sent through Quarantine.</summary>
public class ScanRow : OptStep
{
	public ScanPc.Finding Finding { get; }
	/// <summary>
	/// Only findings with a file or autostart entry give Quarantine something to act on.
	/// </summary>
	public bool CanSelect => Finding.File != null || Finding.Auto != null;
	public bool Selected { get; set; }
	public ScanRow(ScanPc.Finding f) : base(f.Title, f.Advice) { Finding = f; Result = f.Result; Tone = f.Tone; }
}
