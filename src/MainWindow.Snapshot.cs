/*
 * Drives two window features: removing preinstalled apps after the user confirms, and a capture
 * mode that builds a chosen screen, saves it as a PNG and quits. Bloat_Click runs the scan and the
 * removal on worker threads and reports each stage in OptMsg. Snapshot picks a setup branch from
 * the view name, fills the store with a live, recorded or sample catalog, and switches the
 * navigation to the requested page. It then waits for rendering and calls SavePng once, or twice
 * for the store views. SavePng draws an element at the monitor's DPI over the window background
 * and writes the image to disk.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TellaNex;

public partial class MainWindow : Window
{
    async void Bloat_Click(object sender, RoutedEventArgs e)
    {
        OptMsg.Text = "Looking for bloatware...";
        // Scanning runs through Task.Run so the window stays responsive; the await brings control
        // back to the UI thread before OptMsg is touched again.
        var found = await Task.Run(PcCheck.FindBloat);
        // An empty result ends the click here, with no dialog shown.
        if (found.Count == 0) { OptMsg.Text = "No bloatware found."; return; }
        var names = string.Join(", ", found.Select(PcCheck.FriendlyName));
        // Any answer other than Yes clears the status text and removes nothing.
        if (MessageBox.Show(this, "Remove these preinstalled apps for your account?\n\n" + names
            + "\n\nYou can reinstall any of them from the Microsoft Store.",
            "TORTEVO — Remove bloatware", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) { OptMsg.Text = ""; return; }
        OptMsg.Text = "Removing...";
        // The same found list is passed on, and n is the count RemoveBloat returns, so the message
        // can read, for example, "Removed 3 of 4 apps."
        var n = await Task.Run(() => PcCheck.RemoveBloat(found));
        OptMsg.Text = $"Removed {n} of {found.Count} apps.";
    }

    // Renders the screen to a PNG and exits (used by video recording / testing).
    // Must run on the UI thread.
    async Task Snapshot(string png, string view)
    {
        // optional fixed window width, so recordings have a known resolution
        var wEnv = Environment.GetEnvironmentVariable("PJ_SNAP_W");
        // The value is parsed with double.Parse, so text that is not a number throws; the height
        // is always 960, and the 100 ms pause lets the new size reach layout before anything else
        // runs.
        if (!string.IsNullOrEmpty(wEnv)) { Width = double.Parse(wEnv); Height = 960; await Task.Delay(100); }
        // Any view name not matched below falls through to the login screen.
        if (view == "live")
        {
            // real login: token + server catalog
            var l = await _api.Login(_args.Length > 3 ? _args[3] : "", Local.Hwid());
            // The token from the login result is stored on the client before EnterStore runs with
            // the owner and expiry from the same result.
            _api.Token = l.Token;
            await EnterStore(l.Owner, l.Expires);
            _fivemTimer.Stop();
            // IsChecked is set to the comparison on every chip, so only the chip whose Tag equals
            // the fifth argument ends up checked.
            if (_args.Length > 4)
                foreach (var rb in CategoryChips.Children.OfType<RadioButton>())
                    rb.IsChecked = (string)rb.Tag == _args[4];
        }
        else if (view == "installed" || view == "overview")
        {
            // installed mods from the Mods folder; overview opens the Mods page instead of Downloads
            LoginView.Visibility = Visibility.Collapsed;
            StoreView.Visibility = Visibility.Visible;
            _modsFolder = Local.DetectModsFolder();
            UpdateFolderText();
            // a recorded inventory if present, else this PC's real mods folder
            var inv = @"D:\PELSAREX_kerja\katalog_uji.txt";
            // Only lines containing '|' are read; each must have at least nine fields, because
            // f[0]..f[8] are indexed and f[4] goes through long.Parse. Empty f[6] or f[7] become
            // null, and only the exact text "True" in f[8] sets the flag. Without the file, each
            // installed record becomes an entry with a fixed size of 1048576 bytes.
            var rec = File.Exists(inv)
                ? File.ReadAllLines(inv).Where(l => l.Contains('|')).Select(l => l.Split('|'))
                    .Select(f => new ModInfo(f[0], f[1], "test", f[2], f[3], long.Parse(f[4]), 0, "",
                        DateTime.Now, f[5], f[6] == "" ? null : f[6], null, f[8] == "True",
                        f[7] == "" ? null : f[7], null)).ToList()
                : Local.Installed.Select(r => new ModInfo(r.Id, r.Id, "test", r.Version,
                    Path.GetFileName(r.Path), 1048576, 0, "", DateTime.Now, "rpf", null, null,
                    false, null, null)).ToList();
            // The overview view lands on the Mods page and the installed view on Downloads.
            ApplyCatalog(rec);
            (view == "overview" ? NavMods : NavDownloads).IsChecked = true;
        }
        else if (view == "bundles" || view.StartsWith("photos"))
        {
            // bundles and the photo viewer, with a sample catalog
            LoginView.Visibility = Visibility.Collapsed;
            StoreView.Visibility = Visibility.Visible;
            OwnerText.Text = "Uji Owner";
            ExpiryText.Text = "Active until 24 Nov 2026";
            AvatarText.Text = "U";
            _modsFolder = @"C:\Users\player\AppData\Local\FiveM\FiveM.app\mods";
            UpdateFolderText();
            UpdateFiveMStatus();
            // A fixed four-entry sample catalog, so the bundle and photo screens have content
            // without a server.
            ApplyCatalog(new List<ModInfo>()
            {
                new("sakura", "Petalfall", "Every tree turns into pink blossom, big hillside shrub trees too, with falling petals and real leaf shadows.", "2.0", "tortevo_petalfall.rpf", 156_471_296, 0, "", DateTime.Now, "rpf", "pohon", null, false, "vegetasi", null),
                new("sandy_hijau", "Bloomvale", "The desert and hills turn into a fresh green valley with pink shrubs, petal grass and mossy rocks.", "4.0", "tortevo_bloomvale.rpf", 2_932_000_000, 0, "", DateTime.Now, "rpf", "tanah", "sandy_hijau2", false, "vegetasi", null),
                new("sandy_hijau2", "Bloomvale (part 2)", "", "4.0", "tortevo_bloomvale_2.rpf", 3_845_000_000, 0, "", DateTime.Now, "rpf", null, null, true, null, null),
                new("spring_bloom_look", "Spring Bloom Look", "ReShade with the Aether Visual preset made for this bundle.", "1.0", "tortevo_spring_bloom_look.zip", 4_387_640, 0, "", DateTime.Now, "reshade", null, null, false, null, null),
            });
            NavMods.IsChecked = true;
            TabBundles.IsChecked = true;
        }
        else if (view == "store" || view == "dashboard" || view == "optimize" || view == "games"
                 || view == "downloads" || view == "scan" || view == "settings" || view == "help" || view == "account")
        {
            // main screen with a realistic catalog
            LoginView.Visibility = Visibility.Collapsed;
            StoreView.Visibility = Visibility.Visible;
            OwnerText.Text = "Uji Owner";
            ExpiryText.Text = "Active until 24 Nov 2026";
            AvatarText.Text = "U";
            // The expiry is 22 days from the moment of capture, while the visible expiry text is
            // fixed.
            _expires = DateTime.Now.AddDays(22);
            _modsFolder = @"C:\Users\player\AppData\Local\FiveM\FiveM.app\mods";
            UpdateFolderText();
            UpdateFiveMStatus();
            var all = new ModInfo[]
            {
                new("evergreen","EVERGREEN","Theme 1: all trees and all vegetation in one pack - calm evergreen green trees, outlined anime leaves, clean flat trunks, rebuilt olive, street and birch trees, no bananas, no autumn.","5.0","evergreen.rpf",968_429_056,0,"",DateTime.Now,"rpf","tema1,pohon,vegetasi",null,false,"vegetasi",null),
                new("crimson","CRIMSON","Theme 2: all trees and all vegetation in one pack - crimson, deep red and orange maple trees in three colours, distant trees in the same colours, calm green bushes and grass. Installs instead of EVERGREEN.","1.0","crimson.rpf",3_090_572_800,0,"",DateTime.Now,"rpf","tema2,pohon,vegetasi",null,false,"vegetasi",new[]{"Distant trees now use the same three reds as the near ones","Lighter on the GPU in forests, same look"}),
                new("palem_matte","Matte Palms 4K","Fresh green palms with no yellow glow or sun glare, grey-brown trunks.","3.0","sawit_hd.rpf",99_902_976,0,"",DateTime.Now,"rpf","palem",null,false,"vegetasi",null),
                new("jalan_baru","Fresh Asphalt Roads","Every road in one fresh asphalt with clean paint; stains, patches and litter removed.","3.3","jalan_gpt.rpf",3_250_787_840,0,"",DateTime.Now,"rpf","jalan",null,false,"road",null),
                new("panorama_visual","Panorama Visual","A new sky and weather: its own timecycle, rain, storms, fog, snow, wet roads, starry nights.","1.4","tortevo_panorama.zip",5_872_025,0,"",DateTime.Now,"reshade",null,null,false,"special",null),
                new("partikel","TORTEVO Particles","New fire, explosions and smoke for GTA V, made to go with Panorama Visual.","1.1","tortevo_particles.rpf",14_868_480,0,"",DateTime.Now,"rpf",null,null,false,"special",null),
                new("suara_senjata_v1","TORTEVO Weapon Sounds V1","Realistic gunshot sounds made from real firearm recordings.","1.0","tortevo_weapon_sounds.rpf",9_437_184,0,"",DateTime.Now,"rpf",null,null,false,"sound",null),
            };
            // The items are rebuilt in array order, so the indexes used below mean: 0 evergreen, 1
            // crimson, 2 palem_matte, 3 jalan_baru, 4 panorama_visual.
            _items.Clear();
            foreach (var m in all)
                _items.Add(new ModItem(m));
            LinkAddon();
            // Item 0 gets the same version as its catalog entry (5.0), while item 1 gets 0.9
            // against 1.0, so the two show different states.
            _items[0].InstalledVersion = "5.0";
            _items[1].InstalledVersion = "0.9";   // update available
            // Item 2 is shown mid-download at 42 percent.
            _items[2].Busy = true;
            _items[2].Progress = 0.42;
            _items[2].Stage = "Downloading 1310.4 / 3100.2 MB";
            UpdatePlayBar(false);
            // Both flags take the result of a comparison, so each is cleared for other views;
            // settings and help are only ever set to true.
            NavMods.IsChecked = view == "store";
            NavDashboard.IsChecked = view == "dashboard";
            if (view == "settings") NavSettings.IsChecked = true;
            if (view == "help") NavHelp.IsChecked = true;
            if (view == "store" && _args.Length > 3)
            {
                // An argument such as "q:palm" puts "palm" in the search box, and the same whole
                // argument is then compared against each chip Tag.
                if (_args[3].StartsWith("q:")) TopSearch.Text = _args[3].Substring(2);
                foreach (var rb in CategoryChips.Children.OfType<RadioButton>())
                    rb.IsChecked = (string)rb.Tag == _args[3];
                // First throws if no item has this id; the array above contains it.
                if (_args.Length > 4 && _args[4] == "offer") AddonOffer(_items.First(i => i.Info.Id == "panorama_visual"));
            }
            FooterText.Text = "5 mods for your account. Installs run with FiveM closed; every file is signed to your account.";
            if (view == "games") { NavGames.IsChecked = true; await LoadGames(); }
            if (view == "downloads")
            {
                // Entry a is built on item 3, whose size 3_250_787_840 matches the totals passed
                // to Bytes. The 1100 ms delay separates the first byte report from the later ones.
                var a = new DownloadEntry(_items[3]) { Stage = "Downloading 1240.2 / 3100.0 MB", Progress = 0.42 };
                a.Bytes(0, 3_250_787_840); await Task.Delay(1100);
                a.Bytes(6_800_000, 3_250_787_840); a.Bytes(1_300_000_000, 3_250_787_840);
                // Three history entries cover the Done, Cancelled and Failed states.
                var b = new DownloadEntry(_items[1]) { Stage = "Installed", Progress = 1, Status = DownloadEntry.State.Done };
                var c = new DownloadEntry(_items[4]) { Stage = "Cancelled, nothing was changed", Status = DownloadEntry.State.Cancelled };
                var d = new DownloadEntry(_items[2]) { Stage = "The download keeps stalling. Check your internet connection and try again.", Status = DownloadEntry.State.Failed };
                // The badge is updated only after both lists are filled, so it counts all four
                // entries.
                _activeDl.Add(a); _historyDl.Add(b); _historyDl.Add(c); _historyDl.Add(d); UpdateDownloadsBadge();
                NavDownloads.IsChecked = true;
            }
            if (view == "optimize")
            {
                ShowOptimize();
                OptStep[] plan = _opt;
                // The plan is copied into a local before the worker starts. The callback goes
                // through Dispatcher.Invoke, so each action the optimizer hands back runs on the
                // UI thread.
                await Task.Run(() => Optimizer.Run(plan, true, a => Dispatcher.Invoke(a)));
                AdvBox.IsChecked = true;
                // The advanced pass also runs off the UI thread, and its result is passed on to
                // ShowAdvanced.
                var advUi = await Task.Run(() => OptimizerAdmin.Run(true, false));
                ShowAdvanced(AdvancedRow("", "InkSoft"), advUi);
            }
            if (view == "scan")
            {
                ShowOptimize();
                ShowScan(null);
                ScanOnline.IsChecked = false; // this capture works offline
                await RunScan();
                var first = _scanRows.FirstOrDefault(r => r.CanSelect);
                // ItemsSource is set to null and then back to the same list because assigning the
                // same reference again would not rebuild the rows.
                if (first != null) { first.Selected = true; OptList.ItemsSource = null; OptList.ItemsSource = _scanRows; }
            }
        }
        else
        {
            ShowLogin(null);
            KeyBox.Text = "PJ-XXXX-XXXX";
        }
        // The account view first goes through the store setup above, so the account screen opens
        // on top of it.
        if (view == "account") Account_Click(this, new RoutedEventArgs());
        if (view.StartsWith("photos"))
        {
            // Yielding at Render priority lets pending layout finish before bundles are built from
            // the items.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            var b = BundleItem.From(_items, _items.Select(i => i.Info).ToList())[0];
            // FindIndex returns -1 when no shot is a comparison shot, and Math.Max turns that into
            // 0, the first shot.
            OpenLightbox(b.Name, b.Shots, view == "photos_cmp" ? Math.Max(0, b.Shots.FindIndex(s => s.IsCompare)) : 0);
            if (view == "photos_zoom") SetZoom(2.2, StageCenter);
            // The viewer then gets four seconds before the capture.
            await Task.Delay(4000);
        }
        // The dashboard waits 1400 ms and every other view 600 ms before the capture.
        await Task.Delay(view == "dashboard" ? 1400 : 600);
        // A final Render-priority yield makes sure the latest changes are drawn into the visual
        // tree before it is copied.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
        var src = (FrameworkElement)Content;
        SavePng(src, png);
        // The extra image keeps the original name with "_all.png" added, and is written only if
        // the list has been laid out.
        if (view == "live" || view == "store")
        {
            // also capture the whole mod list even if it extends past the window
            if (ModList.ActualHeight > 0)
                SavePng(ModList, System.IO.Path.ChangeExtension(png, null) + "_all.png");
        }
        // The app shuts down after the images are written, so every view captures once and exits.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Pixel size is the element's size in device-independent units times the DPI scale. For
    /// example, 1280 units at 150 percent scale give 1920 pixels, recorded as 144 dpi.
    /// </summary>
    void SavePng(FrameworkElement el, string png)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        var bmp = new RenderTargetBitmap((int)(el.ActualWidth * dpi.DpiScaleX), (int)(el.ActualHeight * dpi.DpiScaleY),
            96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, System.Windows.Media.PixelFormats.Pbgra32);
        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen())
            dc.DrawRectangle(Background, null, new Rect(0, 0, el.ActualWidth, el.ActualHeight));
        // The background is drawn first because a new RenderTargetBitmap starts fully transparent.
        bmp.Render(dv);
        // The window content is rendered directly. A nested element is painted through a
        // VisualBrush instead, because rendering it directly would apply its offset within its
        // parent.
        if (el == (FrameworkElement)Content) bmp.Render(el);
        else
        {
            // paint the element through a VisualBrush at its own size, anchored top-left
            var dv2 = new System.Windows.Media.DrawingVisual();
            using (var dc = dv2.RenderOpen())
                dc.DrawRectangle(new VisualBrush(el) { Stretch = Stretch.None,
                    AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top },
                    null, new Rect(0, 0, el.ActualWidth, el.ActualHeight));
            bmp.Render(dv2);
        }
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        // File.Create replaces any existing file at this path.
        using (var fs = File.Create(png)) enc.Save(fs);
    }
}
