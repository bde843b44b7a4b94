/*
 * Tests the load diagnosis. LoadSummary.Verdict picks one headline by a fixed order and appends
 * notes for CPU throttling, GPU heat protection and a narrowed PCIe link. Health.Summarise turns
 * typeperf CSV rows and per-sample GPU query rows into one LoadSummary, skipping rows that are too
 * short.
 */
namespace TellaNex.Tests;

public class LoadTests
{
    /// <summary>
    /// Only the GPU load, busiest core, limited share, heat flag, minimum link width and sample
    /// count vary; every other field is fixed.
    /// </summary>
    static LoadSummary L(double gpu, double core, double limited = 0, bool heat = false, int wMin = 16, int samples = 60) =>
        new(gpu, core, 100, limited, 70, 1800, wMin, 16, heat, samples);

    [Fact]
    public void VerdictNamesTheLimitInOrder()
    {
        // With four samples there is too little to judge, so this headline wins over every other
        // reading.
        Assert.StartsWith("Not enough", L(95, 99, samples: 4).Verdict());
        // -1 stands for a GPU load that could not be read.
        Assert.StartsWith("GPU load unknown", L(-1, 99).Verdict());
        Assert.StartsWith("GPU-bound", L(92, 95).Verdict());   // GPU first, even with a busy CPU thread
        // Thresholds as pinned here: GPU at 92 is GPU-bound and 85 mostly so; below that a core at
        // 85 is CPU-bound but 84 is not.
        Assert.StartsWith("Mostly GPU-bound", L(85, 95).Verdict());
        Assert.StartsWith("CPU-bound", L(60, 85).Verdict());
        Assert.StartsWith("Neither is full", L(60, 84).Verdict());
        var v = L(95, 50, limited: 10, heat: true, wMin: 8).Verdict();
        Assert.Contains(" · CPU held below full speed 10 % of the time", v);
        Assert.Contains(" · GPU slowed by heat/power protection", v);
        Assert.EndsWith(" · graphics card ran at PCIe x8 of x16.", v);
        // Under 10 % held, and a width that wasn't read: no notes.
        Assert.Equal(L(95, 50).Verdict(), L(95, 50, limited: 9.9, wMin: 0).Verdict());
    }

    /// <summary>
    /// Quotes every cell and joins them with commas, as typeperf writes its CSV lines.
    /// </summary>
    static string Q(params string[] cells) => "\"" + string.Join("\",\"", cells) + "\"";

    [Fact]
    public void SummariseReadsTypeperfAndNvidiaRows()
    {
        // Five full data rows count as samples; the short row and the empty line are skipped.
        var typeperf = new List<string>
        {
            Q("(PDH-CSV 4.0)", @"\\PC\GPU Engine(pid_42_luid_0x0_phys_0_eng_0_engtype_3D)\Utilization Percentage",
              @"\\PC\GPU Engine(pid_42_luid_0x0_phys_0_eng_1_engtype_3D)\Utilization Percentage",
              @"\\PC\Processor Information(0,0)\% Processor Time", @"\\PC\Processor Information(0,1)\% Processor Time",
              @"\\PC\Processor Information(_Total)\% Processor Time", @"\\PC\Processor Information(_Total)\% Processor Performance",
              @"\\PC\Processor Information(_Total)\% Performance Limit"),
            Q("t", "60", "50", "70", "20", "99", "95", "100"),   // two 3D engines over 100 count as 100
            Q("t", "30", "", "90", "10", "99", "105", "80"),     // held below full speed
            Q("t", " ", "40", "80", "88", "99", "100", "100"),
            Q("t", "50", "0", "88", "95", "99", "98", "100"),
            Q("t", "20", "35", "60", "30", "99", "101", "100"),
            Q("t", "50"),
            "",
        };
        var nv = new List<string[]>
        {
            new[] { "65", "1800", "16", "16", "Not Active", "Not Active", "Not Active", "Not Active" },
            new[] { "72", "1900", "8", "16", "Not Active", "Active", "Not Active", "Not Active" },
            new[] { "70", "0", "8", "16", "Not Active", "Not Active", "Not Active", "Not Active" },
            new[] { "99" },
        };
        // Per-row GPU sums 100 (110 capped), 30, 40, 50, 55 give the middle value 50; per-row
        // busiest cores 70, 90, 88, 95, 60 give 88; one of five rows held below 100 gives 20 %;
        // GPU rows give the highest temperature 72, the mean of non-zero clocks 1850, minimum
        // width 8 of 16, and heat from the single Active flag.
        Assert.Equal(new LoadSummary(50, 88, 100, 20, 72, 1850, 8, 16, true, 5), Health.Summarise(typeperf, nv));
        // With no rows at all, each reading that needs data is -1, the limited share is 0 and
        // there are no samples.
        Assert.Equal(new LoadSummary(-1, -1, -1, 0, -1, -1, -1, -1, false, 0), Health.Summarise(new(), new()));
    }
}
