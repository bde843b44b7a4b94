/*
 * Round-trips the settings and installed-mod list through their JSON files in the program's data
 * folder. Both go through shared Local state, so the class runs in the env collection, and each
 * test starts by deleting both files.
 */
namespace TellaNex.Tests;

/// <summary>Local.Dir is read once per run from PJ_DATA_DIR, which TempHome points at a temp folder.</summary>
static class DataDir
{
    public static void Reset()
    {
        // Fails before deleting anything if Local.Dir is not the folder from PJ_DATA_DIR, so real
        // settings are never removed.
        Assert.Equal(Environment.GetEnvironmentVariable("PJ_DATA_DIR"), Local.Dir);   // never the real profile
        foreach (var f in new[] { "settings.json", "installed.json" }) File.Delete(Path.Combine(Local.Dir, f));
    }
}

[Collection("env")]
public class LocalTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test starts with neither file present.
    /// </summary>
    public LocalTests() => DataDir.Reset();

    [Fact]
    public void SettingsRoundTrip()
    {
        Assert.Null(Local.Settings.ModsFolder);
        Local.Settings = new LocalSettings { ModsFolder = "/games/mods" };
        var text = File.ReadAllText(Path.Combine(Local.Dir, "settings.json"));
        // A null Server and a false SoftwareRender are left out of the written file, and ServerUrl
        // then falls back to the default.
        Assert.DoesNotContain("\"Server\"", text);        // null: the published address
        Assert.DoesNotContain("SoftwareRender", text);
        Assert.Equal(LocalSettings.DefaultServer, Local.Settings.ServerUrl);

        Local.Settings = new LocalSettings { Server = "http://127.0.0.1:5050", ModsFolder = "/games/mods", SoftwareRender = true };
        var s = Local.Settings;
        Assert.Equal(("http://127.0.0.1:5050", "/games/mods", true), (s.ServerUrl, s.ModsFolder, s.SoftwareRender));
        // A blank Server counts as unset, the same as null.
        Assert.Equal(LocalSettings.DefaultServer, new LocalSettings { Server = " " }.ServerUrl);
    }

    [Fact]
    public void InstalledRoundTripReadsOldNovaIds()
    {
        var rec = new InstalledMod { Id = "sakura", Version = "1.2", Path = "/g/mods/sakura.rpf", Installed = new DateTime(2025, 5, 1, 12, 30, 0),
                                     Sha256 = "ab12", CompanionOf = "bundle", Cache = "/c/sakura.pjm" };
        // Old ids are rewritten on read: nova_visual becomes aether_visual and nova_grafik becomes
        // aether_grafik, while nova_visuals is a different id and stays as it is.
        Local.Installed = [rec, new InstalledMod { Id = "nova_visual", CompanionOf = "nova_grafik" }, new InstalledMod { Id = "nova_visuals" }];
        var back = Local.Installed;
        // Strict equivalence means every field of the full record comes back unchanged.
        Assert.Equivalent(rec, back[0], strict: true);
        Assert.Equal(("aether_visual", "aether_grafik"), (back[1].Id, back[1].CompanionOf));
        Assert.Equal("nova_visuals", back[2].Id);
    }
}
