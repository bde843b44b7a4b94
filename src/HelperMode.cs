using System.Text.RegularExpressions;
using PelsaRex.Shared;
using System.IO;

// Modes chosen by the first program argument. Each mode does its job and writes its result; once the result file
// the caller named has been created, it always gets a result, even when the work then fails.
namespace TellaNex;

public static class HelperMode
{
    public static int Optimize(string[] a)
    {
        var arg = a[0];
        if (arg is "--optimize-admin" or "--optimize-admin-hvci" or "--optimize-admin-dry" or "--optimize-admin-dry-hvci" or "--optimize-admin-undo")
        {
            // Only a new file named like this is accepted as the result file.
            if (!Regex.IsMatch(Path.GetFileName(a[1]), @"^pelsarex_admin_[0-9a-f]{32}\.txt$")) return 2;
            StreamWriter result;
            try { result = new StreamWriter(new FileStream(a[1], FileMode.CreateNew, FileAccess.Write)); }
            catch (IOException) { return 2; }
            catch (UnauthorizedAccessException) { return 2; }
            List<string> lines;
            // The dry and -hvci variants are chosen from the argument's prefix and suffix.
            try { lines = arg == "--optimize-admin-undo" ? OptimizerAdmin.Undo() : OptimizerAdmin.Run(arg.StartsWith("--optimize-admin-dry"), arg.EndsWith("-hvci")); }
            catch (Exception e) { lines = new List<string> { "– Stopped: " + e.Message }; }
            using (result) { foreach (var l in lines) result.WriteLine(l); }
            return 0;
        }

        return 2;
    }
}
