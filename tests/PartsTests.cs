using System.IO;

namespace TellaNex.Tests;

public class PartsTests : IDisposable
{
    // A FiveM.app folder of our own: mods beside plugins, as on a player's PC.
    readonly string _app = Directory.CreateTempSubdirectory("pj-parts").FullName;
    string Mods => Directory.CreateDirectory(Path.Combine(_app, "mods")).FullName;
    string Plugins => Path.Combine(_app, "plugins");

    public void Dispose() => Directory.Delete(_app, true);

    string Park(string id, params (string name, string text)[] files)
    {
        var zip = ReShadePart.ParkedZip(Mods, id);
        Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
        return TestZip.Write(zip, files);
    }

    [Fact]
    public void ReShadeZipWithStrayFileIsRefusedAndNothingIsSetDown()
    {
        // A stray file, a name leading out of plugins, a dll among the shaders, and an empty zip.
        foreach (var files in new (string, string)[][] { [("dxgi.dll", ""), ("run.exe", "")],
                     [("dxgi.dll", ""), ("reshade-shaders/shaders/../../../x.fx", "")], [("reshade-shaders/shaders/x.dll", "")], [] })
        {
            var zip = Park("look", files);
            Assert.Throws<InvalidDataException>(() => ReShadePart.Install(zip));
            Assert.False(Directory.Exists(Plugins));
            Assert.False(File.Exists(zip + ".json"));
            File.Delete(zip);
        }
    }

    [Fact]
    public void ReShadeInstallUpdateRemovePutsUsersSetupBack()
    {
        Directory.CreateDirectory(Path.Combine(Plugins, "reshade-shaders", "shaders"));
        File.WriteAllText(Path.Combine(Plugins, "dxgi.dll"), "users");
        File.WriteAllText(Path.Combine(Plugins, "reshade-shaders", "shaders", "mine.fx"), "mine");
        var zip = Park("look", ("dxgi.dll", "look"), ("ReShade.ini", "ini"), ("reshade-shaders\\Shaders\\Look.fx", "fx"));
        var r = new InstalledMod { Id = "look", Path = zip };
        Assert.True(ReShadePart.Is(r));
        Assert.False(CitizenPart.Is(r));
        Assert.False(ReShadePart.Is(new InstalledMod { Path = CitizenPart.ParkedZip(Mods, "look") }));

        ReShadePart.Install(zip);
        // An update installs over the look's own files: they must not be taken for the user's.
        ReShadePart.Install(zip);
        Assert.Equal("look", File.ReadAllText(Path.Combine(Plugins, "dxgi.dll")));
        Assert.Equal("fx", File.ReadAllText(Path.Combine(Plugins, "reshade-shaders", "shaders", "look.fx")));

        // Remove works from the state file alone, as for an orphan whose zip is gone.
        File.Delete(zip);
        ReShadePart.Remove(r);
        Assert.Equal("users", File.ReadAllText(Path.Combine(Plugins, "dxgi.dll")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(Plugins, "reshade-shaders", "shaders", "mine.fx")));
        Assert.False(File.Exists(Path.Combine(Plugins, "reshade.ini")));
        Assert.False(File.Exists(Path.Combine(Plugins, "reshade-shaders", "shaders", "look.fx")));
        Assert.Equal(2, Directory.GetFiles(Plugins, "*", SearchOption.AllDirectories).Length);
        Assert.False(File.Exists(zip + ".json"));
    }

    [Fact]
    public void AddonNeedsReShadeInPlugins()
    {
        Assert.Throws<InvalidOperationException>(() => AddonPack.CheckReShade(Mods));
        Directory.CreateDirectory(Plugins);
        File.WriteAllText(Path.Combine(Plugins, "dxgi.dll"), "reshade");
        AddonPack.CheckReShade(Mods);
    }
}
