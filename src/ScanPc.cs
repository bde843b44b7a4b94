namespace TellaNex;

public static class ScanPc
{
	public record Finding(string Title, string Result, string Tone, string Advice, string? File = null, string? Auto = null);
	public static List<Finding> Run(bool deep, Func<List<string>, Dictionary<string, string>>? online, Action<string, double> progress) => throw new NotImplementedException();
	public static int AdminHelper(string[] args) => throw new NotImplementedException();
}
