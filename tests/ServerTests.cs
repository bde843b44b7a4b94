// The stand-in links PjCrypto too: it is reached through its own alias.
extern alias stub;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using stub::ModServer;
using PelsaRex.Shared;

namespace TellaNex.Tests;

/// <summary>The stand-in server on a data folder made here, open to a token that only this code holds.</summary>
public sealed class StandInData : IAsyncLifetime
{
    /// <summary>
    /// Data folder the server reads mods.json, the mod files and hashes.json from.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("standin-").FullName;
    /// <summary>
    /// Random hex token per fixture; only Api(true) sends it, so no other client is signed in.
    /// </summary>
    readonly string _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    public WebApplication Server = null!;
    /// <summary>
    /// Its SHA-256 is listed in hashes.json, which KnownHashes must report.
    /// </summary>
    public static readonly byte[] Miner = "a file the scan knows"u8.ToArray();

    /// <summary>
    /// Talks to the first URL the started server listens on; signedIn false sends no token.
    /// </summary>
    public Api Api(bool signedIn = true) => new(Server.Urls.First()) { Token = signedIn ? _token : null };
    public string File(string id) => Path.Combine(Dir, "files", id);

    /// <summary>
    /// installName ends by kind: addon gives .pjp, citizen and reshade give .zip, others .rpf, so
    /// Entry("shade", "citizen") installs as shade.zip.
    /// </summary>
    internal static object Entry(string id, string kind = "rpf", string? group = null, string? companion = null) => new
    {
        id, name = id, description = "", version = "1.0", kind, group, companion,
        installName = id + (kind == "addon" ? ".pjp" : kind is "citizen" or "reshade" ? ".zip" : ".rpf"),
    };

    /// <summary>
    /// Each zip entry's text is its own name.
    /// </summary>
    internal static void Zip(string path, params string[] entries) => TestZip.Write(path, entries.Select(e => (e, e)).ToArray());

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "files"));
        // base is over 32 MiB, so it comes down the parallel way; other shares its group.
        System.IO.File.WriteAllText(Path.Combine(Dir, "mods.json"), JsonSerializer.Serialize(new[]
        {
            Entry("other", group: "city"), Entry("base", group: "city", companion: "shade"), Entry("tint", companion: "shade"),
            Entry("shade", "citizen"), Entry("look", "reshade"), Entry("pack", "addon"),
        }));
        // tint is exactly 1 MiB and pack 70000 bytes.
        foreach (var (id, n) in new[] { ("other", 3000), ("base", (33 << 20) + 5), ("tint", 1 << 20), ("pack", 70000) })
            System.IO.File.WriteAllBytes(File(id), RandomNumberGenerator.GetBytes(n));
        Zip(File("shade"), "common/shaders/win32_40_final/sky.fxc");
        Zip(File("look"), "ReShade.ini", "dxgi.dll", "reshade-shaders/Shaders/Look.fx");
        // Keyed by lower-case hex SHA-256, the form KnownHashes is queried with below.
        System.IO.File.WriteAllText(Path.Combine(Dir, "hashes.json"), JsonSerializer.Serialize(new Dictionary<string, string>
            { [Convert.ToHexString(SHA256.HashData(Miner)).ToLowerInvariant()] = "CoinMiner.exe" }));
        // The Pass carries this fixture's token, the owner name "tester", and an expiry 30 days
        // ahead.
        Server = await StandIn.Start(Dir, 0, new Pass(_token, "tester", DateTime.UtcNow.AddDays(30)));
    }

    public async Task DisposeAsync()
    {
        // The server stops before its data folder is deleted.
        await Server.DisposeAsync();
        Directory.Delete(Dir, true);
    }
}

// The install and play tests share the program's installed list: they run one at a time.
[Collection("env")]
public class ServerTests(StandInData s) : IClassFixture<StandInData>
{
    static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Progress callback that ignores every stage.
    /// </summary>
    static void Stage(string text, double p) { }

    /// <summary>
    /// Hashes a file's content, so installed files can be compared with the served originals.
    /// </summary>
    static string Sha(string file)
    {
        using var f = File.OpenRead(file);
        return PjCrypto.Sha256Hex(f);
    }

    /// <summary>A FiveM.app folder with its mods folder, in a fresh temporary folder.</summary>
    static string Game() => Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory("fivem-").FullName, "FiveM.app", "mods")).FullName;

    [Fact]
    public async Task SignInIsRefusedAndASessionNeedsTheTestToken()
    {
        // Sign-in is refused with 401, and LicenseEnded stays false because no licence ran out.
        var e = await Assert.ThrowsAsync<ApiException>(() => s.Api(false).Login("ABCD-1234", "hwid"));
        Assert.Equal(401, e.Status);
        Assert.StartsWith("This stand-in signs no one in", e.Message);
        Assert.False(e.LicenseEnded);

        // With the token, Me reports the Pass owner.
        Assert.Equal("tester", (await s.Api().Me()).Owner);
        e = await Assert.ThrowsAsync<ApiException>(() => s.Api(false).Me());
        Assert.Equal(401, e.Status);
        Assert.False(e.LicenseEnded);
    }

    [Fact]
    public async Task CatalogueComesCheckedAndAnUnsafeEntryStopsIt()
    {
        var list = await s.Api().Mods();
        // The catalogue keeps the order of mods.json.
        Assert.Equal(["other", "base", "tint", "shade", "look", "pack"], list.Select(m => m.Id));
        // The listed hash is of the plain file the server holds.
        Assert.Equal(Sha(s.File("base")), list[1].Sha256);

        var dir = Directory.CreateTempSubdirectory("standin-bad-").FullName;
        // The second entry's installName climbs out of the install folder with ..; the whole list
        // is refused, not just that entry.
        File.WriteAllText(Path.Combine(dir, "mods.json"), JsonSerializer.Serialize(new[] { StandInData.Entry("ok"), new { id = "bad", installName = "../bad.rpf" } }));
        await using var bad = await StandIn.Start(dir, 0, new Pass("t", "tester", DateTime.UtcNow.AddDays(1)));
        var e = await Assert.ThrowsAsync<ApiException>(() => new Api(bad.Urls.First()) { Token = "t" }.Mods());
        Assert.Contains("invalid mod entry ('bad' / '../bad.rpf')", e.Message);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task InstallsEachKindThenUninstallsAndRemovesWithdrawn()
    {
        // Starts from an empty installed list, since the env collection shares it with other
        // tests.
        Local.Installed = [];
        var api = s.Api();
        var catalog = await api.Mods();
        ModInfo M(string id) => catalog.First(m => m.Id == id);
        var mods = Game();
        var app = Path.GetDirectoryName(mods)!;

        // The installed file is parked, not placed at its Path; Session.Parked names where it is
        // kept.
        var other = await Installer.Install(api, M("other"), mods, Stage, None, catalog);
        Assert.Equal(Sha(s.File("other")), Sha(Session.Parked(other)));
        // A part missing from the catalogue stops the install before anything is fetched.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Installer.Install(api, M("base"), mods, Stage, None, catalog.Where(m => m.Id != "shade").ToList()));
        Assert.DoesNotContain(Local.Installed, r => r.Id == "base");

        long total = 0;
        // The progress callback's second value is the total download size, which must match the
        // catalogue's EncSize.
        var b = await Installer.Install(api, M("base"), mods, Stage, None, catalog, (d, t) => total = t);
        Assert.Equal(M("base").EncSize, total);
        Assert.Equal(Path.Combine(mods, "base.rpf"), b.Path);
        Assert.Equal(Sha(s.File("base")), Sha(Session.Parked(b)));
        // Installing base also installs its companion shade, recorded with CompanionOf set and
        // parked as a citizen zip.
        var shade = Local.Installed.Single(r => r.Id == "shade");
        Assert.Equal("base", shade.CompanionOf);
        Assert.Equal(CitizenPart.ParkedZip(mods, "shade"), shade.Path);
        Assert.True(File.Exists(shade.Path));
        // Its group mate is taken away.
        Assert.DoesNotContain(Local.Installed, r => r.Id == "other");
        Assert.False(File.Exists(Session.Parked(other)));

        var look = await Installer.Install(api, M("look"), mods, Stage, None, catalog);
        // The reshade kind puts its files into plugins beside the mods folder.
        Assert.True(File.Exists(Path.Combine(app, "plugins", "dxgi.dll")));
        var pack = await Installer.Install(api, M("pack"), mods, Stage, None, catalog);
        // The addon kind writes a .key file next to its .pjp.
        var key = Path.ChangeExtension(pack.Path, ".key");
        Assert.True(File.Exists(pack.Path) && File.Exists(key));

        // Uninstalling base also removes its companion shade and its parked files.
        Installer.Uninstall("base");
        Assert.Equal(["look", "pack"], Local.Installed.Select(r => r.Id).Order());
        Assert.False(File.Exists(Session.Parked(b)) || File.Exists(shade.Path));

        // Given a catalogue holding only base and shade, every installed mod not in it is removed
        // and its id returned.
        Assert.Equal(["look", "pack"], Installer.RemoveWithdrawn(catalog.Where(m => m.Id is "base" or "shade").ToList()).Order());
        Assert.Empty(Local.Installed);
        Assert.False(File.Exists(look.Path) || File.Exists(pack.Path) || File.Exists(key) || File.Exists(Path.Combine(app, "plugins", "dxgi.dll")));
    }

    [Fact]
    public async Task PlayRestoresParkedModsAndParksThemWhenFiveMCloses()
    {
        Local.Installed = [];
        var catalog = await s.Api().Mods();
        var mods = Game();
        var citizen = Path.Combine(Path.GetDirectoryName(mods)!, "citizen");
        // Installing leaves tint parked, so nothing is at its Path yet.
        var tint = await Installer.Install(s.Api(), catalog.First(m => m.Id == "tint"), mods, Stage, None, catalog);
        Assert.False(File.Exists(tint.Path));

        // Without the session nothing is put in place.
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => Session.Prepare(s.Api(false), Stage, None))).Status);
        Assert.False(File.Exists(tint.Path));
        // The stand-in refuses the engine licence with a 403, which play goes past.
        Assert.Equal(1, await Session.Prepare(s.Api(), Stage, None));
        Assert.True(File.Exists(tint.Path));
        Assert.NotEmpty(Directory.EnumerateFiles(citizen, "*", SearchOption.AllDirectories));

        // FiveMRunning is swapped to report a running game; Park then returns -1 and moves
        // nothing; finally restores the real check for later tests.
        Session.FiveMRunning = () => true;
        try { Assert.Equal(-1, Session.Park()); }
        finally { Session.FiveMRunning = Local.FiveMRunning; }
        Assert.True(File.Exists(tint.Path));
        // With the game closed, Park moves the one mod back to its parked place and empties
        // citizen.
        Assert.Equal(1, Session.Park());
        Assert.False(File.Exists(tint.Path));
        Assert.True(File.Exists(Session.Parked(tint)));
        Assert.Empty(Directory.EnumerateFiles(citizen, "*", SearchOption.AllDirectories));
        // Uninstall also drops the record and parked files so later tests start clean.
        Installer.Uninstall("tint");
    }

    /// <summary>A stand-in that publishes an installer of the given version; its data folder comes back too.</summary>
    static async Task<(WebApplication, string)> Release(string version, byte[] setup)
    {
        var dir = Directory.CreateTempSubdirectory("release-").FullName;
        // min equals version, so a client below it must update, which is why Required is true for
        // the newer release.
        File.WriteAllText(Path.Combine(dir, "app.json"), JsonSerializer.Serialize(new { version, min = version }));
        File.WriteAllBytes(Path.Combine(dir, "setup.exe"), setup);
        return (await StandIn.Start(dir), dir);
    }

    [Fact]
    public async Task UpdaterTakesOnlyANewerInstallerThatMatchesItsHash()
    {
        // One major version above the running one, so it always counts as newer.
        var newer = new Version(Updater.Current.Major + 1, 0).ToString();
        var setup = RandomNumberGenerator.GetBytes(5000);
        var (srv, _) = await Release(newer, setup);
        await using (srv)
        {
            var u = await Updater.Download(srv.Urls.First(), None);
            Assert.Equal(setup, File.ReadAllBytes(u!.Path));
            Assert.True(u.Required);
        }
        (srv, _) = await Release(Updater.Current.ToString(), RandomNumberGenerator.GetBytes(5000));
        // A release of the same version is not offered.
        await using (srv) Assert.Null(await Updater.Download(srv.Urls.First(), None));

        // The installer changes after its hash was published: the download is dropped.
        (srv, var dir) = await Release(newer, RandomNumberGenerator.GetBytes(5000));
        await using (srv)
        {
            // The installer is replaced after the server has started, so the file served no longer
            // matches the hash it reports.
            File.WriteAllBytes(Path.Combine(dir, "setup.exe"), RandomNumberGenerator.GetBytes(5000));
            Assert.Null(await Updater.Download(srv.Urls.First(), None));
            // A rejected download leaves no installer behind in the temp update folder.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "PELSAREX", "update", "RaldevexLabs-Setup.exe")));
        }
    }

    [Fact]
    public async Task KnownHashesNamesAKnownFile()
    {
        var known = Convert.ToHexString(SHA256.HashData(StandInData.Miner)).ToLowerInvariant();
        // Sends one listed hash and one that is not listed; only listed hashes come back.
        var hits = await s.Api().KnownHashes([known, new string('0', 64)]);
        Assert.Equal("CoinMiner.exe", Assert.Single(hits, h => h.Key == known).Value);
        // The unlisted hash gets no entry at all.
        Assert.Single(hits);
    }
}
