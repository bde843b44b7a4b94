namespace TellaNex;

public record LoadSummary(
    double Gpu3d,        // avg GPU engine busy % (-1 = unknown)
    double BusiestCore,  // avg busiest CPU thread %
    double CpuSpeedPct,  // avg CPU clock as % of its rating under load
    double CpuLimitedPct,// % of time the CPU ran below ~full speed (power limit or heat)
    int GpuTempMax,      // hottest GPU core temp seen (°C)
    double GpuClock,     // highest GPU graphics clock (MHz)
    int PcieWidthMin,    // narrowest PCIe link seen while the GPU worked (e.g. 4 of x16)
    int PcieWidthMax,    // highest link the GPU can run at
    bool GpuSlowedHeat,  // GPU throttled heat/power protection at least once
    int Samples)         // how many readings produced this
{
    // Heuristic wording for the report card: below ~90 % GPU busy while a CPU core is near 100 %
    // usually means the CPU/driver is the limit; GPU power/heat/PCIe lines explain the other common
    // "GPU isn't busy" cases.
    public string Verdict()
    {
        // Under 5 readings, the averages are too thin to judge.
        if (Samples < 5) return "Not enough load samples for a bottleneck hint.";
        // The order matters. Unknown GPU (-1) is checked first so it is not read as CPU-bound. GPU
        // thresholds come before the CPU check, so GPU 92 % with a CPU thread at 95 % is still
        // GPU-bound.
        var main = Gpu3d < 0 ? "GPU load unknown"
            : Gpu3d >= 90 ? $"GPU-bound (GPU {Gpu3d:F0} %): resolution and graphics settings decide your FPS; CPU tweaks change little"
            : Gpu3d >= 80 ? $"Mostly GPU-bound (GPU {Gpu3d:F0} %, busiest CPU thread {BusiestCore:F0} %)"
            : BusiestCore >= 85 ? $"CPU-bound (GPU only {Gpu3d:F0} %, busiest CPU thread {BusiestCore:F0} %): CPU speed, RAM speed and background apps matter most"
            : $"Neither is full (GPU {Gpu3d:F0} %, busiest CPU thread {BusiestCore:F0} %): likely an FPS cap / V-Sync, or the game waiting on loading";
        if (CpuLimitedPct >= 10) main += $" · CPU held below full speed {CpuLimitedPct:F0} % of the time (power/heat limit)";
        if (GpuSlowedHeat) main += " · GPU slowed by heat/power protection — check case airflow";
        // 0 means the width wasn't read, so both must be positive. For example, min 8 and max 16
        // prints "PCIe x8 of x16".
        if (PcieWidthMax > 0 && PcieWidthMin > 0 && PcieWidthMin < PcieWidthMax)
            main += $" · graphics card ran at PCIe x{PcieWidthMin} of x{PcieWidthMax}";
        return main + ".";
    }
}
