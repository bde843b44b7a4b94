/*
 * Drives the window's mod lifecycle and its Optimize PC panel: buttons pick the mods folder,
 * install single mods or bundles, uninstall, and run the optimizer. Status views are rebuilt from
 * the shared _items, _activeDl and _historyDl collections. Every install goes through InstallItem,
 * which queues on _installGate, reports progress into both the mod row and a DownloadEntry, and in
 * every outcome moves that entry from the active list to history. UpdateDownloadsBadge is the
 * common refresh path: it rebuilds the installed list, the play bar and, through RefreshOverview,
 * the dashboard counts and update badges. The add-on offer waits on a TaskCompletionSource, and
 * toasts expire through dispatcher timers.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Windows;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;

namespace TellaNex;

public partial class MainWindow
{
    private void UpdateFolderText()
    {
        // Shows the chosen mods folder, or a hint when none is set; the Warn brush flags the
        // missing folder, which also makes Install_Click refuse to install.
        FolderText.Text = _modsFolder ?? "FiveM not found — click Change folder (pick the FiveM.app\\mods folder)";
        FolderText.Foreground = (Brush)FindResource(_modsFolder == null ? "Warn" : "Ink");
    }

    // ---- Play bar ----
    private void UpdatePlayBar(bool run)
    {
        var n = _items.Count(i => i.Installed);
        // n counts installed items, so n = 1 reads "1 Raldevex Labs mod" and n = 3 reads "3
        // Raldevex Labs mods"; a running game overrides both texts.
        var title = run ? "FiveM is running" : n > 0 ? $"Ready to play with {n} Raldevex Labs mod{(n == 1 ? "" : "s")}" : "Ready to play";
        PlayDot.Fill = (Brush)FindResource(run ? "Warn" : "Ok");
        PlayTitle.Text = DashPlayTitle.Text = title;
        DashPlayText.Text = run ? "Close FiveM before installing or updating mods."
            : n > 0 ? "Your mods go in place when you press Play and leave the mods folder when FiveM closes."
            : "Install a mod in Mods, then press Play.";
        // Only the first active download appears in the play bar; it is bound as DataContext so
        // the bar's template can read it, and the bar collapses when no download is active.
        var dl = _activeDl.FirstOrDefault();
        PlayDl.DataContext = dl;
        PlayDl.Visibility = dl != null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Clicking the play-bar download jumps to the Downloads page by checking its navigation
    /// button.
    /// </summary>
    private void PlayDl_Click(object sender, RoutedEventArgs e) => NavDownloads.IsChecked = true;

    private void UpdateFiveMStatus()
    {
        // The process state is queried once, so the play bar and the status dot always agree.
        var r = Local.FiveMRunning();
        UpdatePlayBar(r);
        FiveMDot.Fill = (Brush)FindResource(r ? "Warn" : "Ok");
        FiveMText.Text = r ? "FiveM is running — close it before installing" : "FiveM closed";
    }

    private void Folder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Pick FiveM's mods folder (FiveM.app\\mods)" };
        // Cancel or close returns without touching the settings.
        if (dlg.ShowDialog(this) != true) return;
        var picked = dlg.FolderName;
        // Picked the FiveM.app folder? Use its mods subfolder.
        if (Path.GetFileName(picked).Equals("FiveM.app", StringComparison.OrdinalIgnoreCase))
            picked = Path.Combine(picked, "mods");
        // Creates the folder when it is missing and does nothing when it exists, so a FiveM.app
        // without a mods folder still gives a usable target.
        Directory.CreateDirectory(picked);
        // Settings is read, changed and assigned back as a whole rather than edited in place; the
        // mod list is then reloaded against the new folder.
        var s = Local.Settings; s.ModsFolder = picked; Local.Settings = s;
        _modsFolder = picked;
        UpdateFolderText();
        LoadMods();
    }

    // ---- Install / Play ----
    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button carries its ModItem in Tag; a busy item ignores repeat clicks.
        var it = (sender as FrameworkElement)?.Tag as ModItem;
        if (it == null || it.Busy) return;
        if (_playing) return;                           // a mod must not be half-swapped into a running game
        // Without a folder, the user is sent to the Dashboard page with a footer hint instead of
        // installing.
        if (_modsFolder == null) { NavDashboard.IsChecked = true; FooterText.Text = "Go to Dashboard and pick FiveM's mods folder first, then install."; return; }
        var offer = await AddonOffer(it);               // particles is optional: ask before installing it
        // An accepted add-on is installed and awaited first, then the parent mod; both go through
        // InstallItem, so each takes its turn at the gate.
        if (offer != null) await InstallItem(offer);
        await InstallItem(it);
    }

    private async Task<ModItem?> AddonOffer(ModItem it)
    {
        // Only the designated parent mod triggers the offer, and only while the add-on is neither
        // installed nor busy; null means "install just the parent".
        if (it.Info.Id != ModItem.AddonParent) return null;
        var p = _items.FirstOrDefault(i => i.Info.Id == ModItem.AddonId && !i.Installed && !i.Busy);
        if (p == null) return null;
        OfferImg.ImageSource = p.Thumb;
        OfferFor.Text = "Add-on for " + it.Name;
        OfferName.Text = p.Name;
        OfferDesc.Text = p.Description;
        OfferMeta.Text = p.Version + ", " + p.SizeLabel;
        OfferYes.Content = "Add Particles";
        // A new TaskCompletionSource is made for each offer; the Yes/No handlers complete it, and
        // awaiting it suspends this method without blocking the UI thread until the user answers.
        _offer = new TaskCompletionSource<bool>();
        StoreView.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 22, RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance };
        OfferView.Visibility = Visibility.Visible;
        var yes = await _offer.Task;
        OfferView.Visibility = Visibility.Collapsed;
        // The blur is left in place while the Optimize overlay is visible, because both overlays
        // use the same StoreView effect.
        if (OptimizeView.Visibility != Visibility.Visible) StoreView.Effect = null;
        return yes ? p : null;
    }

    /// <summary>
    /// TrySetResult ignores a second click once the offer is answered, and the null check covers
    /// clicks made before any offer exists.
    /// </summary>
    private void OfferYes_Click(object sender, RoutedEventArgs e) => _offer?.TrySetResult(true);
    private void OfferNo_Click(object sender, RoutedEventArgs e) => _offer?.TrySetResult(false);

    private async void InstallBundle_Click(object sender, RoutedEventArgs e)
    {
        var b = (sender as FrameworkElement)?.Tag as BundleItem;
        if (b == null || b.Busy) return;
        if (_playing) return;
        // Unlike a single install, the bundle adds the add-on without asking: it is picked when a
        // mod still to install is the add-on parent and the add-on itself is free.
        var offerDl = _items.Where(m => b.Contains(m.Info.Id) && !m.Installed && !m.Busy)                      // the looks ask to add particles too
            .Select(m => m.Info.Id == ModItem.AddonParent ? _items.FirstOrDefault(i => i.Info.Id == ModItem.AddonId && !i.Installed && !i.Busy) : null).OfType<ModItem>().FirstOrDefault();
        var queue = _items.Where(m => b.Contains(m.Info.Id) && !m.Installed && !m.Busy).ToList();
        // The add-on goes straight after its parent; for example, the queue [A, Parent, B] becomes
        // [A, Parent, Addon, B].
        if (offerDl != null) queue.Insert(queue.FindIndex(m => m.Info.Id == ModItem.AddonParent) + 1, offerDl);
        // An empty queue means every bundle mod is already installed or busy.
        if (queue.Count == 0) { Notify(NoteKind.Ok, b.Name + " already installed", "Open Mods to update it anytime."); return; }
        Notify(NoteKind.Ok, "Downloading " + b.Name, "Each mod downloads in turn. Keep FiveM closed until it finishes.");
        foreach (var m in queue)
        {
            // This is checked before each mod because the game may start in the middle of a
            // bundle; stopping leaves the later mods for a second press.
            if (_modsFolder == null || Local.FiveMRunning()) break;          // the rest waits; press install again afterwards
            // This is re-evaluated on every pass, so a mod installed earlier in this loop with the
            // same InstallName (case-insensitive) is also skipped.
            if (_items.Any(i => i.Installed && string.Equals(i.Info.InstallName, m.Info.InstallName, StringComparison.OrdinalIgnoreCase)))
                continue;                                                    // already there under another pack
            // Mods are awaited one by one, so the footer below is written only after the loop
            // finishes or breaks.
            await InstallItem(m);
        }
        FooterText.Text = b.Name + (Local.FiveMRunning() ? ": close FiveM, then press install again to finish." : ": done. Start FiveM and Play while the mods folder still holds your mods.");
    }

    // Installs available updates on their own, quietly.
    private void AutoUpdateMods()
    {
        // Nothing runs while no folder is set, a play session is on, or FiveM is running.
        if (_modsFolder == null || _playing || Local.FiveMRunning()) return;
        // ToList takes a snapshot because InstallItem changes Busy; the tasks start without being
        // awaited, but _installGate still runs them in turn, and auto keeps them from navigating
        // or showing toasts.
        foreach (var m in _items.Where(i => i.UpdateAvailable && !i.Busy).ToList())
            _ = InstallItem(m, auto: true);
    }

    // ---- Notifications ----
    private void Notify(NoteKind tone, string title, string body, bool? sticky = null)
    {
        // The toast list is bound on first use.
        ToastHost.ItemsSource ??= _toasts;
        // Each tone maps to a brush resource key and a path string that Geometry.Parse turns into
        // the icon.
        var (key, glyph) = tone switch
        {
            NoteKind.Ok => ("Ok", "M5 12.5l4.5 4.5L19 7"),
            NoteKind.Warn => ("Warn", "M12 3.5L21.5 20h-19z M12 10v4.5 M12 17.2v.01"),
            NoteKind.Bad => ("Bad", "M12 21a9 9 0 1 0 0-18 9 9 0 0 0 0 18z M9 9l6 6 M15 9l-6 6"),
            _ => ("AccentText", "M12 21a9 9 0 1 0 0-18 9 9 0 0 0 0 18z M12 11v5 M12 7.8v.01")
        };
        var c = ((SolidColorBrush)FindResource(key)).Color;
        // The same colour at alpha 38 of 255 (about 15%) gives the soft background; Freeze makes
        // the brush immutable.
        var soft = new SolidColorBrush(Color.FromArgb(38, c.R, c.G, c.B));
        soft.Freeze();
        // A toast with the same title is replaced rather than stacked, and at most three stay, the
        // oldest dropped first.
        foreach (var old in _toasts.Where(x => x.Title == title).ToList()) _toasts.Remove(old);
        var t = new Toast(title, body, (Brush)FindResource(key), soft, Geometry.Parse(glyph));
        _toasts.Add(t);
        while (_toasts.Count > 3) _toasts.RemoveAt(0);
        // With sticky null, Warn and Bad toasts stay until closed and the other tones expire;
        // sticky true keeps any tone and false lets any tone expire.
        if (sticky ?? tone is NoteKind.Warn or NoteKind.Bad) return;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        timer.Tick += (_, _) =>
        {
            // While the pointer is over the toasts, the timer keeps ticking every six seconds, so
            // the toast waits until the mouse leaves.
            if (ToastHost.IsMouseOver) return;
            timer.Stop();
            CloseToast(t);
        };
        timer.Start();
    }

    private void CloseToast(Toast t)
    {
        // A toast with no generated container is removed at once; otherwise it fades to zero over
        // 160 ms and is removed when the fade completes.
        if (ToastHost.ItemContainerGenerator.ContainerFromItem(t) is not UIElement el) { _toasts.Remove(t); return; }
        var a = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(160));
        a.Completed += (_, _) => { _toasts.Remove(t); };
        el.BeginAnimation(OpacityProperty, a);
    }

    private void ToastClose_Click(object sender, RoutedEventArgs e)
    {
        // The close button's DataContext is the toast item from the template.
        if ((sender as FrameworkElement)?.DataContext is Toast t) CloseToast(t);
    }

    // ---- Install / Play ----
    private async Task InstallItem(ModItem it, bool auto = false)
    {
        if (_modsFolder == null || it.Busy) return;
        // The game state is sampled once; it decides the guard below and the wording of the
        // success messages.
        var game = Local.FiveMRunning();
        // A running game holds the mod .rpf open: file swaps silently corrupt it in place.
        if (game && it.Installed)
        {
            // Only manual clicks are redirected to Downloads; auto-updates return silently.
            if (!auto) { NavDownloads.IsChecked = true; FooterText.Text = $"Close FiveM first, then install {it.Name} ({it.Info.InstallName})."; }
            return;
        }
        // Busy and a new token source are set before queuing, so repeat clicks are ignored and
        // DownloadCancel_Click can cancel even while the install waits at the gate.
        it.Busy = true; it.Cts = new CancellationTokenSource();
        var dl = new DownloadEntry(it) { Stage = "Queued" };
        _activeDl.Add(dl); UpdateDownloadsBadge();
        // Progress<T> created here on the UI thread posts its callbacks back to that thread, so
        // the installer may report from any thread while the mod row and the download entry update
        // together.
        IProgress<(double p, string s)> p = new Progress<(double p, string s)>(v => { it.Progress = v.p; it.Stage = v.s; dl.Progress = v.p; dl.Stage = v.s; });
        IProgress<(long done, long total)> bytes = new Progress<(long done, long total)>(v => dl.Bytes(v.done, v.total));
        try
        {
            var info = it.Info;
            // Installs take turns; the row reads "Queued" until this one's turn comes.
            await _installGate.WaitAsync(it.Cts.Token);
            try
            {
                // The installer reports (stage, fraction); the lambda swaps these into the (p, s)
                // order of the progress tuple, and byte counts reach only the download entry.
                await Installer.Install(_api!, info, _modsFolder, (s, x) => p.Report((x, s)), it.Cts.Token, _catalog, (d, t) => bytes.Report((d, t)));
            }
            finally { _installGate.Release(); }
            // The version is recorded only after Install returns without throwing.
            it.InstalledVersion = info.Version;
            dl.Progress = 1; dl.Stage = "Installed"; dl.Status = DownloadEntry.State.Done;
            FooterText.Text = $"{it.Name} installed." + (game ? " It goes live when FiveM closes." : "");
            if (!auto) Notify(NoteKind.Ok, $"{it.Name} ready", game ? "It goes live the next time you start FiveM." : "Open FiveM and join a server to see it.");
            UpdateDownloadsBadge();
        }
        catch (OperationCanceledException)
        {
            // Cancellation while waiting at the gate or during the install ends here, and no toast
            // is shown.
            FooterText.Text = $"{it.Name}: install cancelled.";
            dl.Stage = "Cancelled, nothing was changed"; dl.Status = DownloadEntry.State.Cancelled;
        }
        catch (Exception ex)
        {
            FooterText.Text = $"{it.Name}: install failed — {ex.Message}";
            dl.Stage = ex.Message; dl.Status = DownloadEntry.State.Failed;
            if (!auto) Notify(NoteKind.Bad, it.Name + " didn't install", ex.Message);
        }
        finally { it.Busy = false; it.Cts = null; _activeDl.Remove(dl); _historyDl.Insert(0, dl); UpdateDownloadsBadge(); }
    }

    // ---- Installed on this PC ----
    private void RefreshInstalledList()
    {
        // Companion records are hidden; each remaining record is paired with its catalog item,
        // records with no item are dropped, and the newest install comes first.
        var rows = Local.Installed.Where(r => r.CompanionOf == null)
            .Select(r => (r, item: _items.FirstOrDefault(i => i.Info.Id == r.Id)))
            .Where(x => x.item != null).OrderByDescending(x => x.r.Installed)
            .Select(x => new InstalledRow(x.item!, x.r)).ToList();
        InstalledDownloads.ItemsSource = rows;
        InstalledHeader.Text = rows.Count == 0 ? "Installed on this PC" : $"Installed on this PC ({rows.Count})";
        // The card, header and list all collapse together when nothing is installed.
        InstalledCard.Visibility = InstalledHeader.Visibility = InstalledDownloads.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateDownloadsBadge()
    {
        // This is rebuilt first so the empty check below can count InstalledDownloads.Items.
        RefreshInstalledList();
        DownloadsBadge.Visibility = _activeDl.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        DownloadsBadgeText.Text = _activeDl.Count.ToString();
        UpdatePlayBar(Local.FiveMRunning());
        // The Downloads page shows its empty message only when it has no active, past or installed
        // rows.
        var any = _activeDl.Count + _historyDl.Count > 0 || InstalledDownloads.Items.Count > 0;
        DownloadsEmpty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        DownloadsScroll.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        HistoryCard.Visibility = HistoryHeader.Visibility = _historyDl.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshOverview();
    }

    // ---- Overview: dashboard, update alerts, recent ----
    private void RefreshOverview()
    {
        FillDiscover();
        // Bundle looks are left out of the counts, and mods copied in by hand count as installed.
        var mods = _items.Where(i => !BundleItem.IsBundleLook(i.Info)).ToList();
        var got = mods.Count(m => m.Installed || m.Manual);
        DashInstalled.Text = got.ToString();
        DashTotal.Text = $"of {mods.Count}";
        DashHello.Text = string.IsNullOrWhiteSpace(OwnerText.Text) ? "Welcome back" : "Welcome back, " + OwnerText.Text;
        // The share is mapped onto 0 to 10 pills: 3 of 7 gives round(4.29) = 4, and an empty
        // catalog gives 0.
        DrawPills(mods.Count == 0 ? 0 : (int)Math.Round(10.0 * got / mods.Count), got > 0);
        // Recent rows take only records still on disk, no companions, newest first, and at most
        // five that match a catalog item.
        var recent = Local.Installed.Where(OnDisk).Where(r => r.CompanionOf == null).OrderByDescending(r => r.Installed)
            .Select(r => (r, item: _items.FirstOrDefault(i => i.Info.Id == r.Id))).Where(x => x.item != null).Take(5)
            .Select(x => new RecentRow(x.item!.Name + " " + x.item.Version, Ago(x.r.Installed), x.r.Installed.ToString("dd MMM yyyy HH:mm"))).ToList();
        RecentList.ItemsSource = recent;
        RecentEmpty.Visibility = recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // One list drives every update indicator below; the Update all button appears only when
        // two or more updates exist.
        var upd = mods.Where(i => i.UpdateAvailable).ToList();
        UpdatesList.ItemsSource = upd;
        UpdatesEmpty.Visibility = upd.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateAllBtn.Visibility = upd.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        ModsBadge.Visibility = upd.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ModsBadgeText.Text = upd.Count.ToString();
        ModsBadge.ToolTip = upd.Count == 1 ? "1 mod has a new version" : $"{upd.Count} mods have a new version";
        UpdatesCountChip.Visibility = upd.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdatesCount.Text = $"{upd.Count} new";
        BellBadge.Visibility = upd.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        BellBadgeText.Text = upd.Count.ToString();
        BellBtn.ToolTip = upd.Count > 0 ? $"{upd.Count} mod update{(upd.Count == 1 ? "" : "s")} available" : "No updates: every installed mod is up to date";
    }

    // Ten pills, filled in proportion to the installed mods; filled pills grow in height.
    private void DrawPills(int filled, bool any)
    {
        // For example, 1 of 30 installed rounds to 0 pills and is raised to 1 here.
        if (any) filled = Math.Max(1, filled);          // at least one pill once anything is installed
        DashPills.Children.Clear();
        for (var step = 0; step < 10; step++)
        {
            var live = step < filled;
            // Live pills grow toward 44 px: with filled = 4 the heights are 26, 32, 38 and 44, and
            // unlit pills stay at 44. With filled = 0 the division gives infinity, but then no
            // pill is live, so the value is never used.
            var pill = (double)(step + 1) / filled;
            DashPills.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(13), Margin = new Thickness(3, 0, 3, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
                Height = live ? 20 + (pill * 24) : 44,
                Background = (Brush)FindResource(live ? "Accent" : "Track")
            });
        }
    }

    private static string Ago(DateTime t)
    {
        // Each branch truncates: 90 minutes reads as 1 hour, and 30 hours reads "yesterday".
        var span = DateTime.Now - t;
        if (span.TotalMinutes < 1) return "just now";
        if (span.TotalHours < 1) return Ago((int)span.TotalMinutes, "minute");
        if (span.TotalDays < 1) return Ago((int)span.TotalHours, "hour");
        if (span.TotalDays < 2) return "yesterday";
        return Ago((int)span.TotalDays, "day");
    }

    private void DownloadsBrowse_Click(object sender, RoutedEventArgs e) => NavMods.IsChecked = true;

    private void DownloadCancel_Click(object sender, RoutedEventArgs e)
    {
        // Finished entries are ignored; cancelling trips the item's token, which InstallItem sees
        // at the gate or inside the installer.
        if ((sender as Button)?.Tag is not DownloadEntry d || !d.Active) return;
        d.Item.Cts?.Cancel();
        d.Stage = d.Item.Stage = "Cancelling...";
    }

    private void DownloadsClear_Click(object sender, RoutedEventArgs e)
    {
        _historyDl.Clear();
        UpdateDownloadsBadge();      // panel still shows while other downloads are active
    }

    // ---- Uninstall / Optimize ----
    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not ModItem it) return;
        if (MessageBox.Show(this, $"Uninstall {it.Name} from FiveM?", "RALDEVEX LABS",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // Both checks run, so an item that is tracked and also copied by hand is cleared both
            // ways.
            if (it.Installed)
            {
                Installer.Uninstall(it.Info.Id);
            }
            if (it.Manual && _modsFolder != null)
                Installer.UninstallManual(_modsFolder, it.Info.InstallName);
            // The flags are reset only after the calls return; a throw leaves them as they were
            // and shows a Bad toast that stays until closed.
            it.InstalledVersion = null; it.Manual = false;
            FooterText.Text = $"{it.Name} uninstalled.";
            UpdateDownloadsBadge();
        }
        catch (Exception ex) { Notify(NoteKind.Bad, it.Name + ": uninstall failed", ex.Message); }
    }

    private void UninstallAll_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Uninstall ALL Raldevex Labs mods from FiveM?\n(includes Raldevex Labs files you copied into the mods folder yourself)",
            "RALDEVEX LABS", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // The returned count picks the footer wording, and every item is reset afterwards
            // whatever that count is.
            var n = Installer.UninstallEverything(_modsFolder, _catalog);
            foreach (var it in _items) { it.InstalledVersion = null; it.Manual = false; }
            FooterText.Text = n > 0 ? $"Uninstalled {n} Raldevex Labs file(s). FiveM is back to normal." : "No Raldevex Labs mods were installed.";
            UpdateDownloadsBadge();
        }
        catch (Exception ex) { Notify(NoteKind.Bad, "Uninstall failed", ex.Message); }
    }

    /// <summary>
    /// Undo stays enabled if either the normal or the admin optimizer has something to revert.
    /// </summary>
    private static bool AnyUndo => Optimizer.CanUndo || OptimizerAdmin.CanUndo;

    // OPTIMIZE PC: tune FiveM and Windows for best FPS
    private void Optimize_Click(object sender, RoutedEventArgs e) => ShowOptimize();

    private void ShowOptimize()
    {
        // A new step set is made each time the panel opens and copied into the bound _optRows
        // collection so the list shows it.
        _opt = Optimizer.NewSteps();
        _optRows.Clear();
        foreach (var s in _opt) _optRows.Add(s);
        ShowOptimizeList();
        OptUndoBtn.IsEnabled = AnyUndo;
        OptRunBtn.IsEnabled = true;
        OptRunBtn.Content = "Optimize now";
        var cpu = CpuInfo.Get();
        AdvCpu.Text = "Detected: " + cpu.Short + ", " + cpu.Kind;
        HvciBox.IsChecked = false;
        // The HVCI box starts unchecked on every open and is shown only when it can be switched.
        HvciBox.Visibility = OptimizerAdmin.HvciSwitchable ? Visibility.Visible : Visibility.Collapsed;
        OptMsg.Text = Local.FiveMRunning()
            ? "FiveM is open: the cache can't be cleared now, the rest still works. Close FiveM for the full clean."
            : "Tip: run this before playing. Nothing personal is deleted — only cache and temp files.";
        // This is the same blur the add-on offer uses; AddonOffer keeps it while this overlay is
        // visible.
        StoreView.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 22, RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance };
        OptimizeView.Visibility = Visibility.Visible;
    }

    private void ShowOptimizeList()
    {
        OptTitle.Text = "Optimize PC";
        OptSub.Text = "System status: Ready to optimize";
        HideScan();
        BenchBar.Visibility = BenchGraphBox.Visibility = Visibility.Collapsed;
        AdvBorder.Visibility = Visibility.Visible;
        OptList.ItemsSource = _optRows;
        SetProgress(0);
    }

    // Slim progress line at the bottom of the box, filled as steps complete.
    private void SetProgress(double p)
    {
        if (OptProgress.Parent is not FrameworkElement track) return;
        // The width is a fraction of the parent's rendered width; before layout ActualWidth is 0,
        // so the line stays empty.
        OptProgress.Width = Math.Max(0, track.ActualWidth * Math.Clamp(p, 0, 1));
    }

    // Status line: completed steps out of the total.
    private void StepProgress()
    {
        // A step counts as done once its Result is non-empty and not "Working..."; 3 of 8 done
        // gives 37.5% and "Optimizing… 3 / 8".
        var done = _opt.Count(s => s.Result.Length > 0 && s.Result != "Working...");
        SetProgress((double)done / _opt.Length);
        OptSub.Text = done < _opt.Length ? $"Optimizing… {done} / {_opt.Length}" : "System status: Optimized";
    }

    private async void OptRun_Click(object sender, RoutedEventArgs e)
    {
        ShowOptimizeList();       // back to the step list
        // Earlier results are cleared so StepProgress counts from zero.
        foreach (var s in _opt) { s.Result = ""; s.Tone = "InkSoft"; }
        OptRunBtn.IsEnabled = false;
        OptRunBtn.Content = "Optimizing...";
        try
        {
            // The local copy keeps the background work on this run's step array.
            var steps = _opt;
            // PlayMode.Take runs on the thread pool before and after the cleanup, and
            // PlayMode.Report compares the two snapshots.
            var before = await Task.Run(PlayMode.Take);     // snapshot before the cleanup
            await Task.Run(() => Optimizer.Run(steps, false,
                a => Dispatcher.Invoke(() => { a(); StepProgress(); })));
            var after = await Task.Run(PlayMode.Take);      // snapshot after the cleanup
            // Takes the freed size, such as "1.2 GB", from the first step's result text; when
            // nothing matches, "0 MB" is reported.
            var freed = System.Text.RegularExpressions.Regex.Match(steps[0].Result, @"[\d.]+ [MG]B").Value;
            OptMsg.Text = PlayMode.Report(before, after, freed.Length > 0 ? freed : "0 MB")
                + (Optimizer.OverlayHelp.Count > 0 ? "\nOverlays to turn off yourself: " + string.Join(" · ", Optimizer.OverlayHelp) : "");
            // The checked Advanced box asks for admin right away.
            if (AdvBox.IsChecked == true)
            {
                var adv = AdvancedRow("Waiting for admin permission...", "InkSoft");
                // Read here: the box can't be read from the background thread.
                var hvci = HvciBox.IsVisible && HvciBox.IsChecked == true;
                // A null result means admin permission was refused; otherwise the returned lines
                // fill the advanced row.
                var lines = await Task.Run(() => OptimizerAdmin.RunElevated(undo: false, hvci: hvci));
                if (lines == null) { adv.Result = "Cancelled (admin not allowed)"; adv.Tone = "Warn"; }
                else ShowAdvanced(adv, lines);
            }
        }
        catch (Exception ex) { OptMsg.Text = "Something went wrong: " + ex.Message; }
        finally { OptRunBtn.Content = "Optimize again"; OptRunBtn.IsEnabled = true; OptUndoBtn.IsEnabled = AnyUndo; }
    }

    private OptStep AdvancedRow(string result, string tone)
    {
        // An existing Advanced boost row is reused, so repeated runs update one row instead of
        // adding more.
        var row = _optRows.FirstOrDefault(r => r.Title.StartsWith("Advanced boost"))
            ?? new OptStep("Advanced boost (admin)", "Services, telemetry, hibernate, core parking, NVIDIA profile.");
        if (!_optRows.Contains(row)) _optRows.Add(row);
        row.Result = result; row.Tone = tone;
        return row;
    }
}
