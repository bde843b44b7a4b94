
/*
 * Checks CitizenPart against real zips written into a temp folder that Dispose deletes. Entries
 * must return only compiled shader paths, lower-cased with forward slashes, and refuse the whole
 * zip if it holds anything else. Apply and Remove must swap those shaders into the game's citizen
 * folder and then put the game's own files back.
 */
namespace TellaNex.Tests;

public class CitizenPartTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("pelsarex-citizen").FullName;
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Each call gets a new random file name, so zips made within one test never overwrite each
    /// other.
    /// </summary>
    string Zip(params (string Name, string Text)[] files) =>
        TestZip.Write(Path.Combine(_root, Guid.NewGuid().ToString("N") + ".zip"), files);

    [Fact]
    public void EntriesPassOnlyCompiledShaders()
    {
        const string fxc = "common/shaders/win32_40_final/water.fxc";
        // Backslashes and upper case come back in lower-case forward-slash form, and the bare
        // folder entry common/shaders/ is skipped rather than refused.
        Assert.Equal(new[] { fxc, "common/shaders/win32_40_lq_final/sky_2.fxc" }, CitizenPart.Entries(Zip(
            ("Common\\Shaders\\WIN32_40_FINAL\\Water.fxc", "x"), ("common/shaders/", ""), ("common/shaders/win32_40_lq_final/sky_2.fxc", "y"))));
        // A single stray file, a path climbing out with .., or a zip with no entries makes the
        // whole zip invalid, not just that entry.
        Assert.Throws<InvalidDataException>(() => CitizenPart.Entries(Zip((fxc, "x"), ("readme.txt", "y"))));
        Assert.Throws<InvalidDataException>(() => CitizenPart.Entries(Zip((fxc, "x"), ("common/shaders/win32_40_final/../../../x.fxc", "y"))));
        Assert.Throws<InvalidDataException>(() => CitizenPart.Entries(Zip()));
    }

    [Fact]
    public void ApplyBacksUpTheOriginalAndRemovePutsItBack()
    {
        var game = Path.Combine(_root, "FiveM.app");
        var mods = Path.Combine(game, "mods");
        Directory.CreateDirectory(mods);
        var zip = CitizenPart.ParkedZip(mods, "shade");
        Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
        File.Move(Zip(("common/shaders/win32_40_final/water.fxc", "ours"), ("common/shaders/win32_40_final/sky.fxc", "new")), zip);
        // Where a zip entry lands under citizen, with the Windows separators the code joins it with.
        string At(string name) => Path.Combine(game, "citizen", ("common/shaders/win32_40_final/" + name).Replace('/', '\\'));
        Directory.CreateDirectory(Path.GetDirectoryName(At("water.fxc"))!);
        File.WriteAllText(At("water.fxc"), "original");
        var r = new InstalledMod { Id = "shade", Path = zip };

        // Apply runs twice: a second backup would copy "ours" over the saved "original", which the
        // backup assertion below rules out.
        CitizenPart.Apply(r);
        CitizenPart.Apply(r);   // applying again keeps the true original
        Assert.Equal("ours", File.ReadAllText(At("water.fxc")));
        Assert.Equal("original", File.ReadAllText(At("water.fxc") + ".pajalabs_bak"));
        Assert.Equal("new", File.ReadAllText(At("sky.fxc")));
        // A shader with no game file beneath it gets no backup, so Remove deletes it outright
        // instead of restoring anything.
        Assert.False(File.Exists(At("sky.fxc") + ".pajalabs_bak"));

        // Remove copies each backup back over the shader, deletes the backup, and deletes the
        // shaders that had none.
        CitizenPart.Remove(r);
        Assert.Equal("original", File.ReadAllText(At("water.fxc")));
        Assert.False(File.Exists(At("water.fxc") + ".pajalabs_bak"));
        Assert.False(File.Exists(At("sky.fxc")));
    }
}
