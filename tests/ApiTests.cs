/*
 * Checks which catalogue entries pass validation, which errors count as a lost licence, and that
 * removing all installed mods leaves no file behind. The removal test sits in the "env"
 * collection, so it runs apart from other tests in it, and it works in its own temporary game
 * folder that Dispose deletes.
 */
namespace TellaNex.Tests;

public class ApiTests
{
    static ModInfo M(string id, string file, string kind = "rpf", string? companion = null) =>
        new(id, "Name", "", "1.0", file, 1, 1, "", default, kind, Companion: companion);

    [Fact]
    public void ValidateKeepsCatalogueNamesInsideTheModsFolder()
    {
        M("sakura", "Sakura_1.2.RPF").Validate();
        M("look", "look.zip", "reshade").Validate();
        M("shade", "shade.zip", "citizen", "a, b").Validate();
        M("pack", "pack.pjp", "addon").Validate();
        // Each bad entry breaks one rule: a parent step in the id, file or companion, no file
        // name, a 101-character name, or an extension that doesn't fit the kind; the .RPF entry
        // above shows that case doesn't matter.
        foreach (var bad in new[] {
            M("../x", "x.rpf"), M("x", "..\\x.rpf"), M("x", null!), M("x", new string('a', 97) + ".rpf"),
            M("x", "x.rpf", companion: "ok, ../y"), M("x", "x.zip"), M("x", "x.rpf", "addon") })
            Assert.Throws<InvalidDataException>(bad.Validate);
    }

    [Fact]
    public void OnlyALicenceEndIsALostLicence()
    {
        Assert.True(new ApiException(401, "License is not active").LicenseEnded);
        Assert.True(new ApiException(401, "Subscription has ended on 1 May 2025").LicenseEnded);
        Assert.True(new ApiException(401, "This PC is no longer registered to this key").LicenseEnded);
        Assert.False(new ApiException(401, "Invalid license key").LicenseEnded);
        // Status matters as well as text: the same message at 403 is no lost licence.
        Assert.False(new ApiException(403, "License is not active").LicenseEnded);
    }
}

[Collection("env")]
public class LostLicenceTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("pelsarex-game").FullName;
    public LostLicenceTests() => DataDir.Reset();
    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void RemoveAllTakesEveryModAway()
    {
        var mods = Path.Combine(_root, "FiveM.app", "mods");
        var packs = Path.Combine(_root, "packs");
        Directory.CreateDirectory(mods);
        Directory.CreateDirectory(packs);
        string F(string p) { Directory.CreateDirectory(Path.GetDirectoryName(p)!); File.WriteAllText(p, "x"); return p; }
        var parked = new InstalledMod { Id = "alpha", Path = Path.Combine(mods, "alpha.rpf"), Cache = F(Path.Combine(_root, "cache", "alpha.pjm")) };
        F(Session.Parked(parked));
        F(Path.Combine(packs, "gamma.key"));
        Local.Installed = [
            parked,
            new InstalledMod { Id = "beta", Path = F(Path.Combine(mods, "beta.rpf")) },
            new InstalledMod { Id = "gamma", Path = F(Path.Combine(packs, "gamma.pjp")) },
            new InstalledMod { Id = "gone", Path = Path.Combine(mods, "gone.rpf") },
        ];

        // Of four entries, gone has nothing on disk; three are counted, and no file may remain,
        // the parked copy, its cache and the pack's gamma.key included.
        Assert.Equal(3, Installer.RemoveAll());
        Assert.Empty(Local.Installed);
        Assert.Empty(Directory.GetFiles(_root, "*", SearchOption.AllDirectories));
    }
}
