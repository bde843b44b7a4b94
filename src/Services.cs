/*
 * Reads processor details from the registry and the Windows CPU-set API, caching one CpuInfo for
 * the process. It also supplies WPF view-model types: a row that pairs a catalogue item with its
 * install record, and a download entry that turns stage strings and byte counts into step indexes,
 * brushes and speed and time text. DownloadEntry is driven by setting Status, Stage and Progress
 * and by calling Bytes repeatedly, and each setter raises PropertyChanged for every property
 * derived from it. Brush properties look up Application.Current.Resources, so they need a running
 * WPF application that defines those keys.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace TellaNex;

public record CpuInfo(string Name, bool Intel, bool Amd, bool Hybrid, bool X3dDualCcd, bool RaptorLake, int Microcode)
{
    /// <summary>
    /// A Microcode of 0 is what Read produces when the revision is missing or too short, so an
    /// unknown revision is never reported as needing an update.
    /// </summary>
    public bool NeedsMicrocode => RaptorLake && Microcode > 0 && Microcode < 0x12B;
    /// <summary>
    /// This band starts where NeedsMicrocode stops, so at most one of the two is true.
    /// </summary>
    public bool OlderMicrocode => RaptorLake && Microcode >= 0x12B && Microcode < 0x12F;
    /// <summary>
    /// Removes trademark marks, "CPU", everything from "@" onward and core-count words, then makes
    /// one pass that halves double spaces before trimming; "X(R) Y(TM) Z CPU @ 3.00GHz" becomes "X
    /// Y Z".
    /// </summary>
    public string Short => System.Text.RegularExpressions.Regex.Replace(Name, @"\(R\)|\(TM\)|CPU|@.*$|\d+-Core Processor|Processor", "")
                                                               .Replace("  ", " ").Trim();
    /// <summary>
    /// Order matters: X3D is tested before plain AMD, and hybrid before plain Intel, so the most
    /// specific label wins.
    /// </summary>
    public string Kind => X3dDualCcd ? "AMD X3D (2 CCD) — cache-aware, parking kept" : Amd ? "AMD Ryzen" :
                          Hybrid ? "Intel hybrid (P + E cores)" : Intel ? "Intel" : "CPU";

    static CpuInfo? _cached;
    /// <summary>
    /// Read runs on the first call, and every later call returns that same instance.
    /// </summary>
    public static CpuInfo Get() => _cached ??= Read();

    static CpuInfo Read()
    {
        // Only processor 0's key is read; if it is missing, k is null and every value falls back
        // to an empty string or 0.
        using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        string name = ((k?.GetValue("ProcessorNameString") as string) ?? "").Trim();
        string vendor = (k?.GetValue("VendorIdentifier") as string) ?? "";
        string ident = (k?.GetValue("Identifier") as string) ?? "";
        bool intel = vendor.Contains("Intel", StringComparison.OrdinalIgnoreCase);
        bool amd = vendor.Contains("AMD", StringComparison.OrdinalIgnoreCase);
        // The Identifier string carries "Model N"; no match or a failed parse leaves model at 0.
        int model = int.TryParse(System.Text.RegularExpressions.Regex.Match(ident, @"Model (\d+)").Groups[1].Value, out var m) ? m : 0;
        // The revision is the int in bytes 4 to 7 of the array; a non-array value or one shorter
        // than 8 bytes gives 0.
        int mcu = k?.GetValue("Update Revision") is byte[] b && b.Length >= 8 ? BitConverter.ToInt32(b, 4) : 0;
        bool hybrid = EfficiencyClasses() > 1;
        // Needs the vendor, one of the two model numbers and a name such as "i9-13900", meaning i7
        // or i9, then 13 or 14, then three digits.
        bool raptor = intel && (model == 0xB7 || model == 0xBF) && System.Text.RegularExpressions.Regex.IsMatch(name, @"i[79]-1[34]\d{3}");
        // Only these four model numbers with the X3D suffix count, in any case; the word
        // boundaries stop longer digit runs from matching.
        bool x3d = amd && System.Text.RegularExpressions.Regex.IsMatch(name, @"\b(7900|7950|9900|9950)X3D\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return new CpuInfo(name, intel, amd, hybrid, x3d, raptor, mcu);
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetSystemCpuSetInformation(IntPtr info, int length, out int returned, IntPtr process, int flags);

    /// <summary>
    /// The first call passes no buffer to learn the required size, and the second fills the buffer.
    /// The method counts distinct efficiency-class bytes, and two or more makes the CPU hybrid.
    /// Every failure path returns 1, which reads as not hybrid.
    /// </summary>
    static int EfficiencyClasses()
    {
        try
        {
            GetSystemCpuSetInformation(IntPtr.Zero, 0, out int needed, IntPtr.Zero, 0);
            if (needed <= 0) return 1;
            // The finally block frees this buffer even on the early return when the second call
            // fails.
            IntPtr buf = System.Runtime.InteropServices.Marshal.AllocHGlobal(needed);
            try
            {
                if (!GetSystemCpuSetInformation(buf, needed, out needed, IntPtr.Zero, 0)) return 1;
                var classes = new HashSet<byte>();
                // Records are not uniform-sized: each carries a size header, 18 is the EfficiencyClass offset.
                for (int off = 0; off < needed;)
                {
                    int len = System.Runtime.InteropServices.Marshal.ReadInt32(buf, off); // size, first int
                    // A zero or negative size would never advance off, so the walk stops there.
                    if (len <= 0) break;
                    classes.Add(System.Runtime.InteropServices.Marshal.ReadByte(buf, off + 18));
                    off += len;
                }
                return classes.Count;
            }
            finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buf); }
        }
        catch { return 1; }
    }
}

/// <summary>A display mode of one monitor.</summary>
public record MonitorMode(string Device, string Name, int Width, int Height, int Hz, int MaxHz, string Adapter);

public class InstalledRow(ModItem item, InstalledMod rec)
{
    public ModItem Item { get; } = item;
    public InstalledMod Rec { get; } = rec;
    public string Name => Item.Name;
    public string Version => "v" + Rec.Version;
    public ImageSource? Thumb => Item.Thumb;
    public string SizeText => Item.SizeLabel;
    public string DateText => Rec.Installed.ToString("d MMM yyyy, HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Shows the catalogue version from Item.Info when an update is flagged, next to the installed
    /// version held in Rec.
    /// </summary>
    public string StateText => Item.UpdateAvailable ? "Update to v" + Item.Info.Version + " available" : "Up to date";
    public Brush StateBrush => (Brush)Application.Current.Resources[Item.UpdateAvailable ? "Warn" : "Ok"];
}

public class DownloadEntry : System.ComponentModel.INotifyPropertyChanged
{
    public enum State { Active, Done, Failed, Cancelled }
    /// <summary>
    /// These four labels line up with Step values 0 to 3, and Step 4 means all of them are
    /// complete.
    /// </summary>
    public static readonly string[] Steps = { "License", "Your copy", "Download", "Unpack" };

    public ModItem Item { get; }
    public DownloadEntry(ModItem item) { Item = item; Started = DateTime.Now; }
    public string Name => Item.Name;
    public string Version => Item.Version;
    public ImageSource? Thumb => Item.Thumb;
    public DateTime Started { get; }
    public string StartedText => Started.ToString("HH:mm");

    /// <summary>
    /// Status and Stage feed Step, the brushes and the status text, so setting either one
    /// re-announces all of them through Refresh.
    /// </summary>
    public State Status { get => _state; set { _state = value; Changed(); Refresh(); } }
    public bool Active => _state == State.Active;
    public string Stage { get => _stage; set { _stage = value; Changed(); Refresh(); } }
                                            private string _stage = "Starting";

    public double Progress { get => _progress; set { _progress = value; Changed(); Changed(nameof(PercentText)); } }
    /// <summary>
    /// The value is clamped before rounding, so a Progress of 1.2 shows "100%" and a negative one
    /// shows "0%".
    /// </summary>
    public string PercentText => $"{Math.Round(Math.Clamp(_progress, 0, 1) * 100):0}%";
                                                                        private State _state;
    private double _progress;
    private long _done, _total, _lastDone;
    private double _speed;
    private DateTime _lastAt = DateTime.MinValue;
    private DateTime _shownAt = DateTime.MinValue;

    /// <summary>(done, total) of this mod's own download.</summary>
    public void Bytes(long done, long total)
    {
        var now = DateTime.Now;
        // A byte count lower than the last sample resets the baseline, so a restart never produces
        // a negative speed.
        if (_lastAt == DateTime.MinValue || done < _lastDone)      // first sample, or the download restarted
        { _lastAt = now; _lastDone = done; }
        else if ((now - _lastAt).TotalSeconds >= 1)                // smoothed over a second so the readout does not jump
        {
            double inst = (done - _lastDone) / (now - _lastAt).TotalSeconds;
            // An exponential average: at 10 MB/s, a second that moves 20 MB gives 0.6×10 + 0.4×20
            // = 14 MB/s.
            _speed = _speed == 0 ? inst : _speed * 0.6 + inst * 0.4;
            _lastAt = now; _lastDone = done;
        }
        _done = done; _total = total;
        // Notifications are limited to one every 250 ms, except when done equals total, so the
        // final count always shows.
        if ((now - _shownAt).TotalMilliseconds >= 250 || done == total)
        { _shownAt = now; foreach (var p in new[] { "BytesText", "SpeedText", "TimeLeftText", "StatsVisibility" }) Changed(p); }
    }

    /// <summary>
    /// Uses binary units, with two decimals only for GB: 5,242,880 bytes gives "5 MB" and
    /// 1,610,612,736 gives "1.50 GB".
    /// </summary>
    static string Size(long b) => b >= 1L << 30 ? $"{b / (double)(1L << 30):F2} GB"
                                               : b >= 1L << 20 ? $"{b / (double)(1L << 20):F0} MB"
                                               : $"{b / 1024.0:F0} KB";
    /// <summary>
    /// Before Bytes reports a total, the catalogue size is shown.
    /// </summary>
    public string SizeText => Size(_total > 0 ? _total : Item.Info.Size);

    /// <summary>
    /// Speed and time left appear only during the download step, with a known total, unfinished
    /// bytes and a measured speed of at least 1 byte per second.
    /// </summary>
    private bool Moving => Active && _speed >= 1 && _total > 0 && _done < _total && Step == 2;
    public string SpeedText => Moving ? $"{_speed / (1 << 20):F1} MB/s" : "";
    public string TimeLeftText
    {
        get
        {
            if (!Moving) return "";
            // For example, 300 MB remaining at 2 MB/s is 150 s, shown as "2 min 30 s left".
            var t = TimeSpan.FromSeconds((_total - _done) / _speed);
            return t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} min left"
                 : t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes} min {t.Seconds:00} s left"
                 : $"{t.Seconds} s left";
        }
    }
    public Visibility StatsVisibility => Moving ? Visibility.Visible : Visibility.Collapsed;
    public string BytesText => _total > 0 ? Size(_done) + " of " + Size(_total) : Size(Item.Info.Size);

    /// <summary>0 while queued or checking the license, 1 while the server prepares the copy, 2 while downloading,
    /// 3 while unpacking, 4 when done: the four steps the personal link flow goes through.</summary>
    public int Step =>
        _state == State.Done ? 4 :
        _stage.StartsWith("Queued")      ? 0 :
        _stage.StartsWith("Unpacking") || _stage.StartsWith("Removing") || _stage.StartsWith("Installed") ? 3 :
        _stage.StartsWith("Downloading") || _stage.StartsWith("Checking the copy") ? 2 :
        _stage.StartsWith("Preparing")   ? 1 : 0;
    /// <summary>
    /// Steps already passed use Accent, the current step uses Ink and later steps use LineStrong;
    /// at Step 4 all four are Accent.
    /// </summary>
    private Brush StepBrush(int i) => (Brush)Application.Current.Resources[i < Step ? "Accent" : i == Step ? "Ink" : "LineStrong"];
    public Brush Step0 => StepBrush(0);
    public Brush Step1 => StepBrush(1);
    public Brush Step2 => StepBrush(2);
    public Brush Step3 => StepBrush(3);
    /// <summary>
    /// Link i joins steps i and i+1 and turns Accent once Step moves past i.
    /// </summary>
    private Brush LinkBrush(int i) => (Brush)Application.Current.Resources[i < Step ? "Accent" : "LineStrong"];
    public Brush Link0 => LinkBrush(0);
    public Brush Link1 => LinkBrush(1);
    public Brush Link2 => LinkBrush(2);
    /// <summary>
    /// Within one step, the stage prefix chooses between two wordings.
    /// </summary>
    public string StepText => Step switch
    {
        0 => _stage.StartsWith("Queued") ? "Queued: starts when the download before it is done" : "Checking your license",
        1 => _stage.StartsWith("Preparing") ? "The server is preparing your personal copy" : "Getting your personal copy ready",
        2 => _stage.StartsWith("Checking the copy") ? "Using the copy already on this PC, no download needed" : "Downloading your copy",
        3 => "Unpacking into FiveM",
        _ => "Installed",
    };

    public string StatusText => _state switch
    {
        State.Done      => "Installed",
        State.Failed    => "Failed",
        State.Cancelled => "Cancelled",
        _               => "In progress",
    };
    /// <summary>
    /// On failure this appends whatever Stage last held.
    /// </summary>
    public string ResultText => _state == State.Failed ? "Failed: " + _stage : StatusText;
    public Brush StatusBrush => (Brush)Application.Current.Resources[_state switch
    {
        State.Done    => "Ok",
        State.Active  => "Accent",
        State.Failed  => "Bad",
        _             => "Warn",
    }];

    /// <summary>
    /// These names are plain strings, so renaming a derived property without updating this list
    /// leaves its binding stale.
    /// </summary>
    private void Refresh() { foreach (var p in new[] { "Active", "StatusText", "ResultText", "StatusBrush",
        "Step", "StepText", "Step0", "Step1", "Step2", "Step3", "Link0", "Link1", "Link2", "SpeedText", "TimeLeftText", "StatsVisibility", "SizeText" }) Changed(p); }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Called with no argument from a setter, CallerMemberName supplies that property's name.
    /// </summary>
    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new(p));
}
