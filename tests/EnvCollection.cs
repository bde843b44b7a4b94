using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace TellaNex.Tests;

/// <summary>Tests that share the data folder (Local.Installed, settings) run one at a time.</summary>
[CollectionDefinition("env", DisableParallelization = true)]
public class EnvCollection {}

static class TempHome
{
    // Set before any of the program's classes read them: its data folder, the user's folders and temp.
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Directory.CreateTempSubdirectory("pelsarex-tests-").FullName;
        foreach (var (v, sub) in new[] { ("PJ_DATA_DIR", "data"), ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "local"), ("TMPDIR", "tmp") })
            Environment.SetEnvironmentVariable(v, Directory.CreateDirectory(Path.Combine(root, sub)).FullName);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(root, true); } catch (IOException) { } };
    }
}

static class TestZip
{
    /// <summary>Writes a zip at <paramref name="path"/> holding each file with its text; returns the path.</summary>
    public static string Write(string path, params (string Name, string Text)[] files)
    {
        using var z = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (n, t) in files)
            using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write(t);
        return path;
    }
}
