/*
 * Backs the optimize popup, which shows one of several views in a single list (OptList) with a
 * title, subtitle, progress bar (SetProgress) and message line (OptMsg). The views are PC check,
 * suspicious-program scan with Defender scan, quarantine and undo, a before/after FPS benchmark,
 * cache clearing, and the summary of the advanced boost and its undo. Each view is switched in by
 * toggling the visibility of ScanBar, BenchBar, AdvBorder and the run buttons. Slow work runs
 * through Task.Run with its button or bar disabled, and progress from background threads comes
 * back through Dispatcher.Invoke. Scan results live in _scanRows, which the scan actions read and
 * update in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;

namespace TellaNex;

/* Scan + Optimize popup. No FPS claims; everything is measured. */
public partial class MainWindow
{
    // ── Shared ──────────────────────────────────────────────────────────

    private void ShowAdvanced(OptStep row, List<string> lines)
    {
        // Lines starting with "✓" or "would" count as done and lines starting with "–" count as
        // skipped. For example, ["✓ a", "would b", "– c"] gives "✓ 2 done · 1 skipped".
        var done = lines.Count(l => l.StartsWith("✓") || l.StartsWith("would"));
        var skipped = lines.Count(l => l.StartsWith("–"));
        row.Result = $"✓ {done} done · {skipped} skipped";
        row.Tone = "Ok";
        // Only the skipped lines are listed under the headline, with their leading dashes and
        // spaces trimmed, so the reasons read as plain text.
        OptMsg.Text = "Advanced boost done — restart the PC to finish.\n"
            + string.Join("\n", lines.Where(l => l.StartsWith("–")).Select(l => l.TrimStart('–', ' ')));
    }

    private async void OptUndo_Click(object sender, RoutedEventArgs e)
    {
        OptUndoBtn.IsEnabled = false;
        try
        {
            // The normal undo runs synchronously on the UI thread. The elevated undo runs only
            // when OptimizerAdmin.CanUndo is true, and it runs on a background thread. A null
            // result from RunElevated is reported as admin refused.
            var msg = Optimizer.Undo();
            if (OptimizerAdmin.CanUndo)
            {
                var adv = await Task.Run(() => OptimizerAdmin.RunElevated(true, false));
                msg += adv is null
                    ? "  Advanced boost NOT undone (admin not allowed)."
                    : "  Advanced boost undone — restart the PC.";
            }
            OptMsg.Text = msg;
        }
        catch (Exception ex) { OptMsg.Text = "Undo failed: " + ex.Message; }
        // Re-enabled from AnyUndo rather than true, so the button stays off once nothing is left
        // to undo. This and the row reset also run after a caught failure.
        OptUndoBtn.IsEnabled = AnyUndo;
        foreach (var r in _optRows) { r.Result = ""; r.Tone = "InkSoft"; }
    }

    private void OptClose_Click(object sender, RoutedEventArgs e)
    {
        // Closing also clears StoreView's effect. If the Optimize nav button is still checked, the
        // check moves to whichever view is visible, tested in the order Settings, Help, Mods, with
        // Dashboard as the fallback.
        OptimizeView.Visibility = Visibility.Collapsed;
        StoreView.Effect = null;
        if (NavOptimize.IsChecked == true)
        {
            (SettingsView.IsVisible ? NavSettings : HelpView.IsVisible ? NavHelp
                : ModsView.IsVisible ? NavMods : NavDashboard).IsChecked = true;
        }
    }

    // ── PC Check ────────────────────────────────────────────────────────

    private async void PcCheck_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled and relabelled while the check runs, and the finally block
        // restores both whether the check succeeds or throws.
        CheckBtn.IsEnabled = false;
        CheckBtn.Content = "Checking...";
        try
        {
            // The check runs off the UI thread. After the await, ShowCheck runs back on the UI
            // thread, so it can touch controls.
            var rows = await Task.Run(PcCheck.Run);
            ShowCheck(rows);
        }
        catch (Exception ex) { OptMsg.Text = "PC Check failed: " + ex.Message; }
        finally
        {
            CheckBtn.IsEnabled = true;
            CheckBtn.Content = "PC Check";
        }
    }

    private void ShowCheck(List<PcCheck.Row> rows)
    {
        OptTitle.Text = "PC Check";
        HideScan();
        BenchBar.Visibility = BenchGraphBox.Visibility = Visibility.Collapsed;
        AdvBorder.Visibility = Visibility.Visible;
        var ok = rows.Count(r => r.Tone == "Ok");
        OptSub.Text = $"System status: {ok} / {rows.Count} checks OK";
        // The bar shows the fraction of checks that are OK, so 3 OK of 4 gives 0.75. Math.Max(1,
        // …) keeps an empty list at 0 instead of dividing by zero.
        SetProgress((double)ok / Math.Max(1, rows.Count));
        // Rows are sorted Bad, then Warn, then everything else. OrderBy is stable, so rows with
        // the same tone keep the order PcCheck returned.
        OptList.ItemsSource = rows
            .OrderBy(r => r.Tone == "Bad" ? 0 : r.Tone == "Warn" ? 1 : 2)
            .Select(r => new OptStep(r.Title, r.Advice)
            {
                Result = r.Result,
                Tone = r.Tone,
            })
            .ToList();
        var bad = rows.Count(r => r.Tone == "Bad");
        var warn = rows.Count(r => r.Tone == "Warn");
        OptMsg.Text = bad + warn == 0
            ? "All good — nothing slowing your PC down here."
            : $"{bad} problem(s), {warn} tip(s). Fix the red ones first: they matter more than any tweak.";
    }

    // Swap the buttons between Scan and Run optimization.
    private void HideScan()
    {
        // The chained assignment collapses all three scan controls at once. Every non-scan view
        // calls this before filling the list.
        ScanBar.Visibility = ScanRunBtn.Visibility = ScanOpts.Visibility = Visibility.Collapsed;
        OptRunBtn.Visibility = Visibility.Visible;
    }

    private void Scan_Click(object sender, RoutedEventArgs e) => ShowScan();

    private void ShowScan(string? message = null)
    {
        OptTitle.Text = "Scan PC";
        BenchBar.Visibility = BenchGraphBox.Visibility = Visibility.Collapsed;
        AdvBorder.Visibility = OptRunBtn.Visibility = Visibility.Collapsed;
        ScanBar.Visibility = ScanRunBtn.Visibility = ScanOpts.Visibility = Visibility.Visible;
        // Undo is offered only while ScanFix reports something to restore.
        ScanUndoBtn.IsEnabled = ScanFix.CanUndo;
        var bad = _scanRows.Count(r => r.Tone == "Bad");
        var warn = _scanRows.Count(r => r.Tone == "Warn");
        // The subtitle has three states: never scanned (empty list), scanned with no Bad or Warn
        // rows, and a count of each.
        OptSub.Text = _scanRows.Count == 0 ? "System status: not scanned yet"
            : bad + warn == 0 ? "System status: nothing suspicious"
            : $"System status: {bad} to check first · {warn} to look at";
        SetProgress(_scanRows.Count > 0 ? 1 : 0);
        // The cast lets both branches of the conditional share one type. With no results, a single
        // explanatory row is shown instead of an empty list.
        OptList.ItemsSource = _scanRows.Count > 0 ? (System.Collections.IEnumerable)_scanRows
            : new List<OptStep> { new("What Scan PC looks for",
                "Crypto miners (busy hidden programs, mining-pool connections), programs hiding in AppData/Temp or using Windows names, odd autostart entries, and signs that protection was weakened (Defender off or excluded, hosts file, proxy, Task Manager blocked). It only reads: nothing changes unless you tick a row and pick an action.") };
        OptMsg.Text = message ?? "Not an antivirus: it shows what is worth checking, not proof of a virus. Keep Microsoft Defender (or your antivirus) on.";
    }

    private async void ScanRun_Click(object sender, RoutedEventArgs e) => await RunScan();

    private async Task RunScan()
    {
        ScanRunBtn.IsEnabled = false;
        ScanRunBtn.Content = "Scanning...";
        // Checkbox states and _api are read on the UI thread before the background work starts.
        // Copying _api to a local fixes the client used for the whole scan.
        var deep = ScanDeep.IsChecked == true;
        var api = _api; // for the online double-check
        // When online checking is ticked, the callback blocks on the async KnownHashes call. This
        // is acceptable only because ScanPc.Run invokes it on the background thread. When the box
        // is unticked, null is passed.
        Func<List<string>, Dictionary<string, string>>? online =
            ScanOnline.IsChecked == true ? h => api.KnownHashes(h).GetAwaiter().GetResult() : null;
        try
        {
            // Clearing first makes ShowScan show the not-scanned state together with the
            // in-progress message. If the scan throws, the list stays empty.
            _scanRows.Clear();
            ShowScan("Scanning… this takes about half a minute. Nothing is changed.");
            // Each progress report blocks the scan thread in Dispatcher.Invoke until the subtitle
            // and bar are updated.
            var found = await Task.Run(() => ScanPc.Run(deep, online, (s, p) =>
                Dispatcher.Invoke(() => { OptSub.Text = s; SetProgress(p); })));
            // Findings are ordered Bad, Warn, InkSoft, then the rest, and each is wrapped in a
            // ScanRow. Assigning a new list makes the next ShowScan rebind OptList to it.
            _scanRows = found.OrderBy(r => r.Tone == "Bad" ? 0 : r.Tone == "Warn" ? 1 : r.Tone == "InkSoft" ? 2 : 3)
                .Select(r => new ScanRow(r)).ToList();
            var bad = _scanRows.Count(r => r.Tone == "Bad");
            var warn = _scanRows.Count(r => r.Tone == "Warn");
            ShowScan(bad + warn == 0
                ? "Nothing suspicious found. Not an antivirus: keep Microsoft Defender (or your antivirus) on."
                : $"{bad} red, {warn} yellow: suspicious, check first. If you know a program, it's fine. Tick a row to open its folder, scan it with Defender, or quarantine it (Undo puts it back).");
        }
        catch (Exception ex) { OptMsg.Text = "Scan failed: " + ex.Message; }
        finally
        {
            ScanRunBtn.IsEnabled = true;
            ScanRunBtn.Content = "Scan again";
        }
    }

    private List<ScanRow> Ticked()
    {
        var rows = _scanRows.Where(r => r.Selected).ToList();
        // On an empty selection this sets the hint itself, so callers only need to check the count
        // and return.
        if (rows.Count == 0) OptMsg.Text = "Tick a row first (the box on the left of a result).";
        return rows;
    }

    private void ScanOpen_Click(object sender, RoutedEventArgs e)
    {
        // At most three folders are opened, and rows without a file are skipped. An error only
        // replaces the message, and the loop moves on to the next row.
        foreach (var r in Ticked().Where(r => r.Finding.File != null).Take(3))
            try { ScanFix.OpenFolder(r.Finding.File!); } catch (Exception ex) { OptMsg.Text = ex.Message; }
    }

    private async void ScanDefender_Click(object sender, RoutedEventArgs e)
    {
        // Only ticked rows whose file still exists are scanned.
        var rows = Ticked().Where(r => r.Finding.File != null && File.Exists(r.Finding.File)).ToList();
        if (rows.Count == 0)
        {
            // If nothing was ticked, Ticked already set the hint, so the message is replaced only
            // when some rows were ticked but none had a file.
            if (_scanRows.Any(r => r.Selected)) OptMsg.Text = "The ticked rows have no file to scan.";
            return;
        }
        ScanBar.IsEnabled = false;
        // Files are scanned one at a time, each awaited before the next. Each row's result text
        // and colour are updated as soon as its scan returns.
        foreach (var r in rows)
        {
            OptMsg.Text = "Microsoft Defender is scanning " + System.IO.Path.GetFileName(r.Finding.File) + "…";
            var result = await Task.Run(() => ScanFix.DefenderScan(r.Finding.File!));
            r.Result = result;
            // The tone comes from the result's first character: "✗" is Bad, "✓" is Ok, and
            // anything else is Warn.
            r.Tone = result.StartsWith("✗") ? "Bad" : result.StartsWith("✓") ? "Ok" : "Warn";
        }
        ScanBar.IsEnabled = true;
        OptMsg.Text = "Defender scan done. Defender only reported; it changed nothing. Quarantine what it flags, or remove it in Windows Security.";
    }

    private async void ScanQuarantine_Click(object sender, RoutedEventArgs e)
    {
        var rows = Ticked();
        if (rows.Count == 0) return;
        if (MessageBox.Show(this,
                $"Quarantine {rows.Count} item(s)?\n\n{string.Join("\n", rows.Select(r => "• " + (r.Finding.File ?? r.Title)))}\n\nTheir autostart entry is turned off and the file is moved to the RALDEVEX LABS quarantine folder. Nothing is deleted: \"Undo quarantine\" puts everything back.",
                "RALDEVEX LABS — Quarantine", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // A file that's running can't be moved: ask (here, on the UI thread), then end those programs.
        var running = rows.Where(r => r.Finding.File != null).SelectMany(r => ScanFix.Running(r.Finding.File!)).ToList();
        // Running processes are collected and the user is asked here on the UI thread. Only the
        // yes/no answer reaches Quarantine, and it stays false when nothing is running.
        bool end = false;
        if (running.Count > 0)
            end = MessageBox.Show(this,
                $"{running.Count} of these programs are running now ({string.Join(", ", running.Select(p => p.ProcessName).Distinct())}). End them so the file can be moved?",
                "RALDEVEX LABS — Quarantine", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        // The Process objects are needed only for their names, so they are disposed before
        // quarantining starts.
        foreach (var p in running) p.Dispose();
        ScanBar.IsEnabled = false;
        foreach (var r in rows)
        {
            try
            {
                // Rows are quarantined one at a time. An exception on one row becomes a Warn
                // result on that row, so the remaining rows are still processed.
                var result = await Task.Run(() => ScanFix.Quarantine(r.Finding, end));
                r.Result = result;
                r.Tone = result.StartsWith("✓") ? "Ok" : "Warn";
            }
            catch (Exception ex) { r.Result = "failed: " + ex.Message; r.Tone = "Warn"; }
            // Each row is unticked whatever its result, so a second click does not repeat the
            // action on it.
            r.Selected = false;
        }
        ScanBar.IsEnabled = true;
        ScanUndoBtn.IsEnabled = ScanFix.CanUndo;
        // Setting ItemsSource to null and back forces the list to redraw, because _scanRows is the
        // same instance that was bound before.
        OptList.ItemsSource = null; OptList.ItemsSource = _scanRows;
        OptMsg.Text = "Quarantine done. Restart the PC to be sure nothing of it still runs. \"Undo quarantine\" puts everything back.";
    }

    private async void ScanUndo_Click(object sender, RoutedEventArgs e)
    {
        ScanUndoBtn.IsEnabled = false;
        try { OptMsg.Text = await Task.Run(ScanFix.Undo); }
        catch (Exception ex) { OptMsg.Text = "Undo failed: " + ex.Message; }
        // The button reflects ScanFix.CanUndo afterwards, including when the undo threw.
        ScanUndoBtn.IsEnabled = ScanFix.CanUndo;
    }

    private void Bench_Click(object sender, RoutedEventArgs e) => ShowBenchmark();

    private void ShowBenchmark(string? message = null)
    {
        // The whole view is rebuilt from the saved runs each time it is shown. Measure, Clear and
        // the folder-picker paths all end by calling it with their own message.
        var runs = Benchmark.Load();
        var before = runs.Where(r => r.Label == "Before").ToList();
        var after = runs.Where(r => r.Label == "After").ToList();
        OptTitle.Text = "Benchmark";
        HideScan();
        OptSub.Text = $"{before.Count} run(s) before · {after.Count} run(s) after";
        // Progress counts toward six runs, three before and three after. For example, 2 before and
        // 1 after gives 3/6 = 0.5, capped at 1.
        SetProgress(Math.Min(1, (before.Count + after.Count) / 6.0));
        // When the comparison returns no rows, instructional rows are shown instead and the
        // verdict is ignored.
        var cmp = Benchmark.Compare(before, after, out var verdict);
        var rows = cmp.Count > 0
            ? cmp.Select(r => new OptStep(r.Title, r.Detail) { Result = r.Result, Tone = r.Tone }).ToList()
            : new List<OptStep>
            {
                new("No comparison yet", "1) Measure before (3 times is best).  2) Optimize now, restart if it asks.  3) Measure after (3 times)."),
                new("Automatic: GTA V benchmark", $"With no game open, Measure starts GTA V's own benchmark: graphics at the highest, the same 5 scenes every time, about 3–5 minutes with loading. GTA V closes by itself and your GTA V settings are put back. FiveM mods and ReShade aren't loaded there, so it shows what Optimize does for the PC."),
                new("Your own game", "With a game open (FiveM, …), Measure records 60 s of it instead: stand in one spot and do the same thing each run."),
            };
        var last = runs.LastOrDefault();
        if (last != null)
        {
            // If the last run recorded no load data, its row shows the fallback text instead of a
            // verdict.
            rows.Add(new OptStep("Last run · " + last.Label + " · " + last.Game, last.Load?.Verdict()
                    ?? "CPU/GPU load wasn't recorded for this run.")
                { Result = $"{last.Avg:F1} FPS · 1% {last.Low1:F1}", Tone = "InkSoft" });
            // The hardware row is added only when a GPU temperature or CPU speed was recorded. It
            // turns Warn when the GPU slowed from heat or the CPU limit figure reaches 10 or more.
            if (last.Load is { } lv && (lv.GpuTempMax > 0 || lv.CpuSpeedPct > 0))
                rows.Add(new OptStep("Hardware during the last run", "CPU speed = % of its base clock (Windows counter). GPU values from the NVIDIA driver. CPU temperature isn't readable without extra drivers.")
                    {
                        Result = (lv.CpuSpeedPct > 0 ? $"CPU {lv.CpuSpeedPct:F0} % speed" : "")
                            + (lv.GpuTempMax > 0 ? $" · GPU max {lv.GpuTempMax} °C · {lv.GpuClock:F0} MHz" : ""),
                        Tone = (lv.GpuSlowedHeat || lv.CpuLimitedPct >= 10) ? "Warn" : "InkSoft",
                    });
        }
        OptList.ItemsSource = rows;
        // The graph uses the latest Before run and the latest After run, whichever order they were
        // saved in.
        DrawBenchGraph(runs.LastOrDefault(r => r.Label == "Before"), runs.LastOrDefault(r => r.Label == "After"));
        BenchBar.Visibility = Visibility.Visible;
        AdvBorder.Visibility = Visibility.Collapsed;
        // The graph box is shown only when at least one run is saved.
        BenchGraphBox.Visibility = runs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        OptMsg.Text = message ?? (cmp.Count > 0 ? verdict
            : "No game open = automatic GTA V benchmark. With a game open: one admin prompt per run, recording starts 10 s after you accept and lasts 60 s — switch to your game and stay in the same spot. Numbers are measured, never estimated.");
    }

    // Both runs on one frame. The top line is the highest FPS of either run so before/after stay comparable.
    private void DrawBenchGraph(BenchRun? before, BenchRun? after)
    {
        // The scale is the highest value across both runs, floored at 1. DefaultIfEmpty(0) keeps
        // Max from throwing on an empty graph, and the floor avoids dividing by zero when every
        // value is 0.
        var max = Math.Max(1, Math.Max(before?.Graph.DefaultIfEmpty(0).Max() ?? 0d,
            after?.Graph.DefaultIfEmpty(0).Max() ?? 0d));
        System.Windows.Point[] Points(BenchRun? r)
        {
            // A line needs at least two samples, so shorter graphs produce no points.
            if (r is null || r.Graph.Length < 2) return Array.Empty<System.Windows.Point>();
            var n = r.Graph.Length;
            // X runs from 0 to 1 across the samples. Y is (18 - 16·v/max)·10, so the peak maps to
            // 20 and zero maps to 180. For example, with max 120 and v 60, y = (18 - 8)·10 = 100.
            // Higher FPS is drawn nearer the top.
            return r.Graph.Select((v, i) => new System.Windows.Point(
                n == 1 ? 0 : (double)i / (n - 1), (18 - 16.0 * v / max) * 10)).ToArray();
        }
        BenchLineBefore.Points = new PointCollection(Points(before));
        BenchLineAfter.Points = new PointCollection(Points(after));
    }

    private async void BenchMeasure_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the label, "Before" or "After", under which the run is saved.
        var label = (string)((Button)sender).Tag; // Before / After
        // When no game process is found, the built-in GtaBench path runs. Otherwise the open
        // game's process is measured.
        var game = Benchmark.FindGame();
        BenchBar.IsEnabled = false;
        if (game is null)
        {
            OptMsg.Text = $"No game is open, so the GTA V benchmark runs by itself: graphics set to the highest, 5 fixed scenes, then your settings are put back.";
            try
            {
                // A non-null result string is a message that replaces the success summary.
                // GtaBench.NotFound in particular triggers the folder picker.
                var (run, result) = await Task.Run(() => GtaBench.Run(label, s => Dispatcher.Invoke(() => OptMsg.Text = s)));
                // A missing install opens the folder picker.
                if (result == GtaBench.NotFound)
                {
                    // If the picker is cancelled, the view is redrawn with a hint and the handler
                    // returns. The finally block still re-enables the bar.
                    var dlg = new OpenFolderDialog { Title = "Locate GTA V — pick the folder that has GTA5.exe in it" };
                    if (dlg.ShowDialog(this) != true)
                    { ShowBenchmark("GTA V wasn't found. Press Measure again and pick your GTA V folder, or start any game yourself and press Measure."); return; }
                    // A non-null return from SaveFolder is shown and stops the handler. Otherwise
                    // the benchmark is retried once with the chosen folder.
                    var saved = GtaBench.SaveFolder(dlg.FolderName);
                    if (saved is not null) { ShowBenchmark(saved); return; }
                    (run, result) = await Task.Run(() => GtaBench.Run(label, s => Dispatcher.Invoke(() => OptMsg.Text = s)));
                }
                ShowBenchmark(result ?? $"{label} (GTA V benchmark): {run.Avg:F1} FPS average · {run.Low1:F1} FPS 1% low · {run.Stutters} stutter(s) in {run.Seconds:F0} s. Run it again for a steadier number.");
            }
            catch (Exception ex) { OptMsg.Text = "Benchmark failed: " + ex.Message; }
            finally { BenchBar.IsEnabled = true; }
            // This return ends the no-game path, so the live-measurement code below runs only when
            // a game was found.
            return;
        }
        OptMsg.Text = $"Measuring {game.Value.Name} ({label.ToLowerInvariant()}). Accept the admin prompt, then switch to the game — recording starts in 10 s and takes 60 s. Stay in the same spot.";
        try
        {
            // Measurement targets the found process by id. A non-null error replaces the whole
            // summary.
            var (run, error) = await Task.Run(() => Benchmark.Measure(game.Value.Pid, game.Value.Name, label));
            // Extra lines are appended only when a frame cap was detected or load data was
            // recorded.
            ShowBenchmark(error ?? $"{label}: {run.Avg:F1} FPS average · {run.Low1:F1} FPS 1% low · {run.Stutters} stutter(s) in {run.Seconds:F0} s. Measure again for a steadier number."
                + (run.CappedAt > 0 ? $"\n⚠ FPS was locked at {run.CappedAt} (FPS limit or V-Sync): turn the limit off before benchmarking, or before/after will look the same." : "")
                + (run.Load is { } lv ? "\n" + lv.Verdict() : ""));
        }
        catch (Exception ex) { OptMsg.Text = "Benchmark failed: " + ex.Message; }
        finally { BenchBar.IsEnabled = true; }
    }

    private void BenchClear_Click(object sender, RoutedEventArgs e)
    {
        // Clearing deletes every saved run, so it requires a Yes. Any other answer leaves the data
        // alone.
        if (MessageBox.Show(this, "Delete all saved benchmark runs?", "RALDEVEX LABS — Benchmark",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        Benchmark.Clear();
        ShowBenchmark("Benchmark results cleared.");
    }

    private void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        // The cache is refused while the client is running. The user is notified and no sizes are
        // computed.
        if (Local.FiveMRunning())
        {
            Notify(NoteKind.Info, "Close FiveM first", "This needs FiveM closed. Close it, then try again.");
            return;
        }
        // Both sizes are measured before asking, so the dialog can show what each choice would
        // free.
        var cache = Optimizer.FolderSize("cache") + Optimizer.FolderSize("server-cache");
        var priv = Optimizer.FolderSize("server-cache-priv");
        var pick = MessageBox.Show(this,
            $"Clear FiveM cache ({Optimizer.Size(cache)})? Fixes stuck loading, crashes and some stutter.\n\n" +
            $"Also delete downloaded server files ({Optimizer.Size(priv)})?\n" +
            "  Yes = cache + server files (servers download them again on your next join — slower first join)\n" +
            "  No = cache only\n" +
            "  Cancel = nothing",
            "RALDEVEX LABS — Clear FiveM cache", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Cancel does nothing. Yes passes true to also remove server files, and No passes false to
        // clear the cache only.
        if (pick == MessageBoxResult.Cancel) return;
        // The freed byte count returned by ClearFiveMCache is formatted by Optimizer.Size. A
        // failure only replaces the message line.
        try { OptMsg.Text = "FiveM cache cleared: " + Optimizer.Size(Optimizer.ClearFiveMCache(pick == MessageBoxResult.Yes, false)) + " freed."; }
        catch (Exception ex) { OptMsg.Text = ex.Message; }
    }
}
