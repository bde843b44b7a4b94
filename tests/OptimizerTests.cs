/*
 * Tests Optimizer's FiveM cache clearing and its size text. The cache test builds a FiveM.app data
 * tree under XDG_DATA_HOME and removes it in finally. The size test switches to a culture with a
 * comma decimal separator and restores the old culture afterwards.
 */
using System.Globalization;
using TellaNex;

namespace TellaNex.Tests;

// FiveM.app is found under the user's local data folder: XDG_DATA_HOME here, a temp folder (TempHome).
[Collection("env")]
public class OptimizerTests
{
    /// <summary>
    /// Writes a zero-filled file of the given size, making its parent folders first.
    /// </summary>
    static void File_(string path, int bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
    }

    [Fact]
    public void ClearFiveMCacheEmptiesTheCacheFoldersAndServerFilesOnlyWhenAsked()
    {
        var root = Environment.GetEnvironmentVariable("XDG_DATA_HOME")!;
        try
        {
            var data = Path.Combine(root, "FiveM", "FiveM.app", "data");
            File_(Path.Combine(data, "cache", "subprocess", "a.bin"), 1000);
            File_(Path.Combine(data, "cache", "b.bin"), 500);
            File_(Path.Combine(data, "server-cache", "c.bin"), 2000);
            File_(Path.Combine(data, "server-cache-priv", "srv", "d.bin"), 4000);

            // FolderSize names a folder under data and counts its subfolders too: 1000 + 500.
            Assert.Equal(1500, Optimizer.FolderSize("cache"));
            Assert.Equal(0, Optimizer.FolderSize("nothing-here"));

            // A dry run reports the size and deletes nothing.
            Assert.Equal(3500, Optimizer.ClearFiveMCache(false, true));
            Assert.True(File.Exists(Path.Combine(data, "cache", "subprocess", "a.bin")));

            Assert.Equal(3500, Optimizer.ClearFiveMCache(false, false));
            Assert.Equal(0, Optimizer.FolderSize("cache") + Optimizer.FolderSize("server-cache"));
            // Subfolders are removed as well, not just emptied of files.
            Assert.False(Directory.Exists(Path.Combine(data, "cache", "subprocess")));
            Assert.Equal(4000, Optimizer.FolderSize("server-cache-priv"));

            Assert.Equal(4000, Optimizer.ClearFiveMCache(true, false));
            // The server-cache-priv folder itself stays; only its contents are removed.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(data, "server-cache-priv")));
            // A second clear finds nothing left and reports 0.
            Assert.Equal(0, Optimizer.ClearFiveMCache(true, false));
        }
        finally { Directory.Delete(Path.Combine(root, "FiveM"), true); }
    }

    [Fact]
    public void SizeIsInMBBelowAGBAndKeepsAPointInAnyCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");   // writes 1,2 where the report reads 1.2
        try
        {
            Assert.Equal("0 MB", Optimizer.Size(0));
            Assert.Equal("350 MB", Optimizer.Size(350L << 20));
            // One byte short of a GiB is 1023.99… MB, shown as 1023, so MB values are rounded
            // down.
            Assert.Equal("1023 MB", Optimizer.Size((1L << 30) - 1));
            Assert.Equal("1.0 GB", Optimizer.Size(1L << 30));
            // 1,288,490,189 bytes is just over 1.2 × 2^30, shown with one decimal and a point.
            Assert.Equal("1.2 GB", Optimizer.Size(1_288_490_189));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
