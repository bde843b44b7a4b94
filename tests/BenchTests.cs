/*
 * Checks frame-time parsing, the statistics computed from frame times, the before/after
 * comparison, and the GTA benchmark helpers that rewrite its settings and read its output. Times
 * are in milliseconds; Run builds 60-second runs, so a stutter count is also stutters a minute.
 */
namespace TellaNex.Tests;

public class BenchTests
{
    [Fact]
    public void ParseCsvKeepsTheBusiestSwapChain()
    {
        // Column names are trimmed; swap chain 0xA has three numeric rows against 0xB's two, so
        // only its times return, in order, with NA and the short row dropped and 1e1 read as 10.
        Assert.Equal(new[] { 16.5, 17.25, 10 }, Benchmark.ParseCsv(new[] {
            "Application,ProcessID,SwapChainAddress, MsBetweenPresents ,Dropped",
            "GTA5.exe,1,0xA,16.5,0", "GTA5.exe,1,0xB,33.0,0", "GTA5.exe,1,0xA,17.25,0", "GTA5.exe,1,0xB,33.1,0",
            "GTA5.exe,1,0xA,NA,0", "GTA5.exe,1", "GTA5.exe,1,0xA,1e1,0",
        }));
        Assert.Equal(new[] { 8.0 }, Benchmark.ParseCsv(new[] { "FrameTime,CPUBusy", "8,1" }));
        Assert.Throws<InvalidDataException>(() => Benchmark.ParseCsv(new[] { "Application,CPUBusy", "x,1" }));
        Assert.Empty(Benchmark.ParseCsv(Array.Empty<string>()));
    }

    // 250 FPS with nine 40 ms hitches, one of 100 ms, and a 9 ms frame that is twice the median
    // but less than 8 ms above it; a 0 ms and a 12 s frame are no frames.
    [Fact]
    public void ComputeLowsAndStutters()
    {
        var f = Enumerable.Repeat(4.0, 1000).ToList();
        for (int i = 0; i < 9; i++) f[50 + 100 * i] = 40;
        f[950] = 100;
        f[25] = 9;
        // The 0 and 12000 ms values are dropped, leaving 1000 frames: 989×4 + 9×40 + 100 + 9 =
        // 4425 ms. The worst 1 % is ten frames averaging 460/10 = 46 ms; the worst 0.1 % is the
        // 100 ms frame.
        var r = Benchmark.Compute(f.Append(0).Append(12000).ToList());
        Assert.Equal(1000, r.Frames);
        Assert.Equal(4.425, r.Seconds, 9);
        Assert.Equal(1000 / 4.425, r.Avg, 6);
        Assert.Equal(1000 / 46.0, r.Low1, 6);   // the worst 10 frames
        Assert.Equal(10, r.Low01, 6);            // the worst frame
        Assert.Equal(10, r.Stutters);
        Assert.Equal(150, r.Graph.Length);
        Assert.Equal(100, r.Graph.Max());
        Assert.Equal(0, r.CappedAt);             // 250 FPS is no common limit
        // 29 frames remain once 0 and 10000 are dropped, too few for a result.
        Assert.Throws<InvalidOperationException>(() => Benchmark.Compute(Enumerable.Repeat(5.0, 29).Append(0).Append(10000).ToList()));
    }

    [Fact]
    public void ComputeFindsACapOnlyWhenLocked()
    {
        // Median 16.8 ms (59.5 FPS, within 1.5 % of 60), every frame within 3 % of it.
        Assert.Equal(60, Benchmark.Compute(Enumerable.Range(0, 300).Select(i => i % 2 == 0 ? 16.5 : 16.8).ToList()).CappedAt);
        // The same median with a fifth of the frames at 25 ms is not a lock.
        Assert.Equal(0, Benchmark.Compute(Enumerable.Range(0, 300).Select(i => i % 5 == 0 ? 25 : 16.67).ToList()).CappedAt);
    }

    static BenchRun Run(double avg, double low1, double low01, int stutters, string game = GtaBench.GameName, string? settings = null, int cap = 0) =>
        new() { Avg = avg, Low1 = low1, Low01 = low01, Stutters = stutters, Seconds = 60, Game = game, Settings = settings, CappedAt = cap };

    [Fact]
    public void CompareJudgesAgainstNoise()
    {
        // Low1 before spans 80 to 100 around a mean of 90; the verdict is the last part of each
        // Result after a double space.
        var rows = Benchmark.Compare(
            new[] { Run(100, 80, 50, 6), Run(101, 90, 50, 6), Run(99, 100, 50, 6) },
            new[] { Run(110, 95, 40, 3), Run(111, 95, 40, 3), Run(109, 95, 40, 3) }, out var note);
        // +10 % past the 3 % floor; +5.6 % inside the before group's ±11 %; -20 %; fewer stutters.
        Assert.Equal(new[] { "Ok", "InkSoft", "Bad", "Ok" }, rows.Select(r => r.Tone));
        Assert.Equal(new[] { "better", "within noise", "worse", "better" }, rows.Select(r => r.Result.Split("  ")[^1]));
        Assert.StartsWith("3 run(s) before, 3 after. Run-to-run variation", note);

        // 3 → 4 stutters a minute is +33 % but under two a minute: not a verdict.
        rows = Benchmark.Compare(new[] { Run(100, 80, 50, 3, cap: 60) }, new[] { Run(100, 80, 50, 4, settings: "MSAA: 0") }, out note);
        Assert.Equal("InkSoft", rows[3].Tone);
        Assert.StartsWith("⚠ FPS was locked at 60 ", note);
        Assert.Contains("different graphics settings", note);
        Assert.Contains("Do 3 runs each", note);

        // A different game is reported in place of the settings difference, though both differ.
        Benchmark.Compare(new[] { Run(100, 80, 50, 3) }, new[] { Run(100, 80, 50, 3, game: "FiveM", settings: "x") }, out note);
        Assert.StartsWith("⚠ These runs measured different things", note);
        Assert.DoesNotContain("graphics settings", note);

        Assert.Empty(Benchmark.Compare(Array.Empty<BenchRun>(), new[] { Run(1, 1, 1, 1) }, out note));
        Assert.Equal("", note);
    }

    [Fact]
    public void GtaToMaxRaisesOnlySettingsThatAreThere()
    {
        // configSource becomes SMC_USER, Tessellation and ReflectionMSAA go up, MSAA and VSync
        // drop to 0, LodScale goes to 1 and Foo stays; nothing is added.
        Assert.Equal("""
            <configSource>SMC_USER</configSource><Tessellation value="3" /><ReflectionMSAA value="8" /><MSAA value="0" /><VSync value="0" /><LodScale value="1.000000" /><Foo value="1" />
            """, GtaBench.ToMax("""
            <configSource>SMC_AUTO</configSource><Tessellation value="0" /><ReflectionMSAA value="0" /><MSAA value="4" /><VSync value="1" /><LodScale value="0.500000" /><Foo value="1" />
            """));
    }

    [Fact]
    public void GtaReadFramesTakesEveryPassOfOneRun()
    {
        var dir = Directory.CreateTempSubdirectory("pelsarex-gta").FullName;
        try
        {
            string[] head = { "Benchmark 1", "Pass 2", "Frames 3" };   // numbers, but not frames
            File.WriteAllLines(Path.Combine(dir, "FrameTimes-Pass2-s1.txt"), head.Concat(new[] { "1\t20.5", "2 21" }));
            File.WriteAllLines(Path.Combine(dir, "FrameTimes-Pass1-s1.txt"), head.Concat(new[] { "1,10", "lonely", "3\tn/a", "", "4\t1.5e1" }));
            File.WriteAllLines(Path.Combine(dir, "FrameTimes-Pass1-s2.txt"), head.Concat(new[] { "1\t99" }));
            // Only s1 files count, and Pass1 is read before Pass2 though written later; the frame
            // time is the second field after a tab, comma or space, and lines lacking a numeric
            // one are skipped, as are the header lines despite their numbers.
            var (frames, passes) = GtaBench.ReadFrames(dir, "s1");
            Assert.Equal(2, passes);
            Assert.Equal(new[] { 10, 15, 20.5, 21 }, frames);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void GtaSettingsTextIsWhatFollowsTheMarker()
    {
        // Lines after the marker are kept, blank and whitespace-only ones are dropped, and the
        // rest are joined with \n; MSAA: 4 before the marker is ignored, and no marker gives an
        // empty string.
        Assert.Equal("Resolution: 1920x1080\nMSAA: 0",
            GtaBench.SettingsText(new[] { "Frames Per Second", "MSAA: 4", "=== SETTINGS ===", "", "Resolution: 1920x1080", "  ", "MSAA: 0" }));
        Assert.Equal("", GtaBench.SettingsText(new[] { "Frames Per Second", "MSAA: 0" }));
    }
}
