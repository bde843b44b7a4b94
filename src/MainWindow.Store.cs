/*
 * Runs the main window of a mod store. It handles license sign-in and session resume, then loads
 * the server catalog into an observable list that is filtered and sorted through its default
 * collection view. It keeps each row's installed state matched to the files on disk, starts the
 * game with mods moved into the mods folder, and parks them back out after the game exits. It also
 * checks for app updates in the background. The constructor wires the timers and window events.
 * Loaded then resumes any parked session, signs in and starts a 30-minute timer that checks for
 * updates and reloads the list. _playing and each item's Busy flag hold back restarts, reloads and
 * state syncs while a game session or an install is running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace TellaNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Store rows. The constructor binds ModList to this list and puts a filter (ModVisible) and a
    /// name sort on its default view, so RefilterMods only has to refresh that view.
    /// </summary>
    private readonly ObservableCollection<ModItem> _items = new();
    /// <summary>
    /// Polls game status every 2 seconds. EnterStore starts it and ShowLogin stops it.
    /// </summary>
    private readonly DispatcherTimer _fivemTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Full catalog from the last load, including hidden entries that never become rows.
    /// </summary>
    private List<ModInfo> _catalog = [];
    private List<Shot> _lb = [];
    private double _zoom = 1, _split = 0.5;
    /// <summary>
    /// Its Tick handler is attached inside Loaded, after the first startup check has finished.
    /// </summary>
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// Tag of the checked filter button: "installed", "new", or anything else meaning all.
    /// </summary>
    private string _filter = "all";
    /// <summary>
    /// Tag of the checked category. "bundles" swaps the mod list for the bundle list.
    /// </summary>
    private string _category = "all";
    private readonly ObservableCollection<Toast> _toasts = [];
    private readonly ObservableCollection<DownloadEntry> _activeDl = [];
    private readonly ObservableCollection<DownloadEntry> _historyDl = [];
    private readonly SemaphoreSlim _installGate = new(1, 1);
    private OptStep[] _opt = Optimizer.NewSteps();
    private readonly ObservableCollection<OptStep> _optRows = [];
    private List<ScanRow> _scanRows = [];
    private string _lbTitle = "";
    private ImageSource?[] _loginPics = new ImageSource?[LoginShots.Length];
    private int _loginAt = -1;

    public MainWindow(string[] args)
    {
        InitializeComponent();
        _args = args;
        // Not awaited, so window setup carries on while this runs on a worker thread.
        _ = Task.Run(GtaBench.RestorePending);
        _api = new Api(Local.Settings.ServerUrl);
        ModList.ItemsSource = _items;
        ActiveDownloads.ItemsSource = _activeDl;
        HistoryDownloads.ItemsSource = _historyDl;
        UpdateDownloadsBadge();
        // ModVisible reads the current search text, category and filter on every refresh, so later
        // changes need only view.Refresh().
        var view = CollectionViewSource.GetDefaultView(_items);
        view.Filter = o => o is ModItem i && ModVisible(i);
        view.SortDescriptions.Add(new SortDescription(nameof(ModItem.Name), ListSortDirection.Ascending));
        _fivemTimer.Tick += (_, _) =>
        {
            if (WindowState != WindowState.Minimized) UpdateFiveMStatus();
        };
        // Corners are applied again once the window handle exists and on every resize, because on
        // older Windows the clip region is built from the window's pixel size.
        SourceInitialized += (_, _) => RoundCorners();
        SizeChanged += (_, _) => RoundCorners();
        PreviewKeyDown += (_, e) =>
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+K does nothing, and the shortcut
            // works only while the store is showing.
            if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control && StoreView.IsVisible)
            {
                TopSearch.Focus();
                TopSearch.SelectAll();
                e.Handled = true;
            }
        };
        // Coming back to the window re-reads the disk, so files added or removed outside the app
        // show correctly.
        Activated += (_, _) => { if (StoreView.Visibility == Visibility.Visible) SyncInstalledState(); };
        Closing += (_, e) =>
        {
            // Closing during a game session would leave mods in the folder, so the window is
            // minimized instead. Otherwise Session.Park moves the mods out before exit.
            if (_playing && Local.FiveMRunning())
            {
                e.Cancel = true;
                WindowState = WindowState.Minimized;
            }
            else Session.Park();
        };
        Loaded += async (_, _) =>
        {
            // "snapshot <png> <view> …" renders that view to a PNG and exits; no session is touched.
            if (_args.Length >= 3 && _args[0] == "snapshot") { await Snapshot(_args[1], _args[2]); return; }
            // When parking reports a negative result and mods are still in the folder,
            // WatchSession waits for the game to exit and parks them then.
            if (Session.Park() < 0 && Session.InMods) _ = WatchSession();
            Session.RegisterLogonPark();
            // Sign-in or the login view comes first. The startup update check may then restart the
            // app.
            await TryResumeSession();
            await CheckUpdate(atStart: true);
            // Reloading is skipped while any row is Busy, because LoadMods clears and rebuilds
            // _items under a running install.
            _updateTimer.Tick += async (_, _) =>
            {
                await CheckUpdate();
                if (StoreView.Visibility == Visibility.Visible && !_items.Any(i => i.Busy))
                    await LoadMods();
            };
            _updateTimer.Start();
        };
    }

    // Keeps checking for newer versions while the app is open (updates the store itself).
    private async Task CheckUpdate(bool atStart = false)
    {
        // Stops checks from overlapping, for example a timer tick arriving while an earlier check
        // is still waiting for a session to end. The finally block resets the flag on every early
        // return.
        if (_checkingUpdate) return;
        _checkingUpdate = true;
        try
        {
            // A startup check that takes 15 seconds or more no longer counts as "just opened".
            var took = Stopwatch.StartNew();
            var u = await Task.Run(() => Updater.Download(Local.Settings.ServerUrl, default));
            // Nothing to apply. The finally block still clears the flag.
            if (u == null) return;
            // Everyday updates install on the next start, unless the app has only just
            // opened and nothing is going on yet.
            if (!u.Required && !(atStart && took.Elapsed < TimeSpan.FromSeconds(15)
                                 && !_playing && !_items.Any(i => i.Busy)))
            {
                FooterText.Text = $"Raldevex Labs {u.Version} is downloaded and installs itself next time you open the app.";
                return;
            }
            // The app never restarts while FiveM runs or a mod is downloading.
            while (_playing || _items.Any(i => i.Busy))
                await Task.Delay(5000);
            // The wait loop above has ended, so the game and all installs are idle at this point.
            if (u.Required)
            {
                MessageBox.Show(this,
                    $"A new version of Raldevex Labs ({u.Version}) is needed.\n\nThe app restarts now to update (your mods stay installed).",
                    "RALDEVEX LABS", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else FooterText.Text = $"Updating Raldevex Labs to {u.Version}...";
            // Checked again because a session or install may have started while the modal message
            // box was open.
            if (_playing || _items.Any(i => i.Busy)) return;
            // A Win32Exception from starting the updater leaves the app running, and a later check
            // tries again.
            try { Updater.Run(u); } catch (System.ComponentModel.Win32Exception) { return; }
            Application.Current.Shutdown();
        }
        finally { _checkingUpdate = false; }
    }

    /// <summary>
    /// say receives each status text; both buttons pass a footer setter. With launch false, mods
    /// are only prepared and the user starts the game through an outside launcher.
    /// </summary>
    private async Task PlayFiveM(Action<string> say, bool launch = true)
    {
        if (_playing) { say("FiveM is already running with your mods."); return; }
        if (_modsFolder == null) { Notify(NoteKind.Warn, "Pick the mods folder first", "Settings → Change folder, then pick FiveM's mods folder."); return; }
        // Asking once per set of files is enough.
        if (!OtherModsOk()) return;
        // Set before the first await, so a second click during preparation hits the early return
        // above.
        _playing = true;
        try
        {
            // Prepare runs on a worker thread and reports progress through Dispatcher.Invoke,
            // because say touches the UI. Progress 0.42 shows as 42 percent.
            try
            {
                // Mods go in when this starts, not when the app opens.
                var count = await Task.Run(() => Session.Prepare(_api, (s, p) =>
                    Dispatcher.Invoke(() => say($"{s} {p:P0}")), default));
                say(launch
                    ? (count > 0
                        ? $"FiveM is starting with {count} Raldevex Labs mod(s). Keep Raldevex Labs open: the mods leave the mods folder again when FiveM closes."
                        : "FiveM is starting (no Raldevex Labs mods installed)."
                        )
                    : $"{count} Raldevex Labs mod(s) ready. Open your server's launcher now (within 10 min) and keep Raldevex Labs open.");
                // Only the launch path starts the game itself.
                if (launch) Session.Launch(_modsFolder);
                // The longer wait of 600 matches the ten minutes promised in the prepare message.
                // ran is false when no game process was seen, and the mods are parked either way.
                var ran = await Task.Run(() => Session.WaitForExit(launch ? 180 : 600));
                // FiveM is closed now.
                if (!await Task.Run(Session.ParkWhenClosed))
                    say("Some Raldevex Labs mods could not leave the mods folder (file in use). Restart the PC, then open Raldevex Labs.");
                else
                    say(ran ? "FiveM closed." : launch ? "FiveM did not start, mods put back." : "Launcher not detected, mods put back.");
            }
            catch (ApiException ex) when (ex.Status == 401)
            {
                // A 401 means the token was rejected. Mods are parked first, then TryResumeSession
                // shows the login or returns to the store.
                Session.Park();
                Notify(NoteKind.Bad, "Signed out", ex.Message);
                await TryResumeSession();
            }
            catch (Exception ex)
            {
                // Any other failure also parks the mods, so none stay in the folder.
                Session.Park();
                say(ex.Message);
            }
        }
        finally { _playing = false; }
        // Called after the finally block has cleared _playing, also when an exception was caught.
        AutoUpdateMods();
    }

    private async Task WatchSession()
    {
        // Covers a game that was already running at startup. Updates, restarts and Close wait
        // until it exits and the mods have been parked.
        _playing = true;
        try { await Task.Run(() => { Session.WaitForExit(); Session.ParkWhenClosed(); }); }
        finally { _playing = false; }
    }

    /// <summary>Asks once if anything is in the mods folder besides Raldevex Labs mods.</summary>
    private bool OtherModsOk()
    {
        // Other files sitting next to this app's mods in the chosen folder.
        var others = Session.OtherRpf(_modsFolder);
        // With no Raldevex Labs rpf files to conflict, other mods need no warning.
        if (others.Length == 0 || !Session.HasRpf) return true;
        // Asks only once per set of files.
        var seenFile = Path.Combine(Local.Dir, "other_mods_seen.txt");
        // Any added, removed or reordered file changes the key, so the prompt shows again.
        var key = string.Join("|", others);
        try { if (File.Exists(seenFile) && File.ReadAllText(seenFile) == key) return true; }
        catch (IOException) { } // Cannot read the file, the prompt shows again.
        // At most eight names are listed. With 11 others, eight lines are shown plus "...and 3
        // more".
        var shown = string.Join("\n", others.Take(8))
            + (others.Length > 8 ? $"\n...and {others.Length - 8} more" : "");
        var r = MessageBox.Show(this,
            "Other mods found in your mods folder:\n" + shown
            + "\n\nIf one of them changes the same thing as a Raldevex Labs mod (road or tree textures, bullet tracers, blood, explosions), the Raldevex Labs version shows in game and yours does not. Renaming the file does not change this."
            + "\n\nAether Visual and Petalfall replace the game's particle effects file, so tracer and particle mods do not show while one of them is installed."
            + "\n\nTo use your own mod for that, uninstall the Raldevex Labs mod that changes the same thing."
            + "\n\nPlay now?",
            "RALDEVEX LABS", MessageBoxButton.YesNo, MessageBoxImage.Information);
        // The key is saved whether the answer is Yes or No, so a No cancels only this run and the
        // same set plays without asking next time. If the write fails, the prompt simply returns.
        try { File.WriteAllText(seenFile, key); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return r == MessageBoxResult.Yes;
    }

    private async void PlayFiveM_Click(object sender, RoutedEventArgs e)
        => await PlayFiveM(s => FooterText.Text = s);
    /// <summary>
    /// Same flow without launching; the user starts the game themselves.
    /// </summary>
    private async void PrepareMods_Click(object sender, RoutedEventArgs e)
        => await PlayFiveM(s => FooterText.Text = s, launch: false);

    private void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Max_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        var max = WindowState == WindowState.Maximized;
        // While maximized, Root gets a 7-unit margin and the button icon swaps to the restore
        // shape. RoundCorners then drops or rebuilds the region.
        Root.Margin = max ? new Thickness(7) : new Thickness(0);
        MaxIcon.Data = Geometry.Parse(max ? "M8 4h12v12 M4 8h12v12H4z" : "M6 6h12v12H6z");
        RoundCorners();
    }

    /// <summary>Rounded corners. On Windows 11 the system draws them; on Windows 10 they are
    /// set by clipping the window region instead.</summary>
    private void RoundCorners()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // There is no handle before SourceInitialized, so early SizeChanged calls do nothing.
        if (hwnd == IntPtr.Zero) return;
        // Build 22000 and later is Windows 11, where the DWM corner preference applies.
        if (Environment.OSVersion.Version.Build >= 22000)
        {
            int pref = DWMWCP_ROUND;
            DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, sizeof(int));
            return;
        }
        // A null region removes the clip, so a maximized window has square corners.
        if (WindowState == WindowState.Maximized) { SetWindowRgn(hwnd, IntPtr.Zero, true); return; }
        var dpi = VisualTreeHelper.GetDpi(this);
        // Regions use device pixels, so WPF units are scaled. At 150%, 800x600 becomes 1200x900
        // with a 36-pixel corner. The +1 covers the last row and column, which a GDI region leaves
        // out.
        var w = (int)Math.Round(ActualWidth * dpi.DpiScaleX);
        var h = (int)Math.Round(ActualHeight * dpi.DpiScaleY);
        var d = (int)Math.Round(24 * dpi.DpiScaleX);
        SetWindowRgn(hwnd, CreateRoundRectRgn(0, 0, w + 1, h + 1, d, d), true);
    }

    private async Task TryResumeSession()
    {
        // Without a stored token, the login view shows.
        var token = Local.Token;
        if (token == null) { ShowLogin(); return; }
        _api.Token = token;
        try
        {
            var me = await _api.Me();
            await EnterStore(me.Owner, me.Expires);
        }
        catch (ApiException ex) when (ex.Status == 401)
        {
            // The stored token is cleared only on 401, so other errors keep it for the next resume
            // attempt. LicenseEndedMessage may also remove the installed mods.
            var message = LicenseEndedMessage(ex);
            Local.Token = null; _api.Token = null; ShowLogin(message);
        }
        catch (ApiException ex) { ShowLogin(ex.Message); }
    }

    private static string LicenseEndedMessage(ApiException ex)
    {
        // Mods are removed only when the error marks the license as ended.
        if (!ex.LicenseEnded) return ex.Message;
        var removed = Installer.RemoveAll();
        // Example: 3 removed gives "<message>. 3 ... mods were removed from FiveM." A negative
        // count means removal was blocked while the game is running, and 0 adds nothing.
        if (removed > 0) return $"{ex.Message}. {removed} Raldevex Labs mods were removed from FiveM.";
        if (removed < 0) return $"{ex.Message}. Close FiveM so Raldevex Labs mods can be removed.";
        return ex.Message;
    }

    private void ShowLogin(string? msg = null)
    {
        // Status polling belongs to the store view, so it stops here.
        _fivemTimer.Stop();
        StoreView.Visibility = Visibility.Collapsed;
        LoginView.Visibility = Visibility.Visible;
        // A null message becomes empty, which clears any earlier error.
        ShowLoginError(msg ?? "");
        KeyBox.Focus();
    }

    private async void Login_Click(object sender, RoutedEventArgs e) => await DoLogin();
    private async void KeyBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await DoLogin();
    }

    private async Task DoLogin()
    {
        var key = KeyBox.Text.Trim();
        // Keys shorter than 8 characters after trimming are rejected without a server call.
        if (key.Length < 8) { ShowLogin("Enter your license key first."); return; }
        // Disabling the button blocks a second login while this one is awaiting. The finally block
        // restores it after both success and failure.
        LoginBtn.IsEnabled = false;
        LoginBtn.Content = "Checking...";
        try
        {
            var r = await _api.Login(key, Local.Hwid());
            // The token is saved before entering the store, so the next start resumes without the
            // key.
            Local.Token = r.Token;
            _api.Token = r.Token;
            await EnterStore(r.Owner, r.Expires);
        }
        catch (ApiException ex) { ShowLogin(LicenseEndedMessage(ex)); }
        finally { LoginBtn.IsEnabled = true; LoginBtn.Content = "Sign in"; }
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        Local.Token = null;
        _api.Token = null;
        // Only the session and rows are cleared. Installed files on disk stay untouched.
        _items.Clear();
        ShowLogin();
    }

    private async Task EnterStore(string owner, DateTime expires)
    {
        LoginView.Visibility = Visibility.Collapsed;
        StoreView.Visibility = Visibility.Visible;
        OwnerText.Text = owner;
        _expires = expires;
        // Uses the first letter of the trimmed owner in upper case, e.g. " alex" becomes "A", and
        // "?" for a blank owner.
        AvatarText.Text = string.IsNullOrWhiteSpace(owner) ? "?" : owner.Trim()[..1].ToUpperInvariant();
        // Fractional days. 3.6 days left shows "3 days left" in the Warn color, and a past expiry
        // is clamped to 0.
        var daysLeft = (expires.ToLocalTime() - DateTime.Now).TotalDays;
        ExpiryText.Text = $"Active until {expires.ToLocalTime():dd MMM yyyy}"
            + (daysLeft < 7 ? $"  ·  {Math.Max(0, (int)daysLeft)} days left" : "");
        ExpiryText.Foreground = (Brush)FindResource(daysLeft < 7 ? "Warn" : "InkSoft");
        // Detected before LoadMods, because ApplyCatalog's manual-copy check reads _modsFolder.
        _modsFolder = Local.DetectModsFolder();
        UpdateFolderText();
        UpdateFiveMStatus();
        _fivemTimer.Start();
        await LoadMods();
    }

    private async Task LoadMods()
    {
        FooterText.Text = "Loading mod list...";
        try
        {
            // On 401 the catch calls TryResumeSession, which either enters the store again
            // (loading the list again) or shows the login.
            ApplyCatalog(await _api.Mods());
            // Installed mods with a new version update right away (after the list is shown).
            AutoUpdateMods();
        }
        catch (ApiException ex) when (ex.Status == 401) { await TryResumeSession(); }
        catch (ApiException ex) { FooterText.Text = ex.Message; }
    }

    /// <summary>A mod is considered installed if its file is actually in place, not just noted in
    /// the list.</summary>
    private static bool OnDisk(InstalledMod x)
        => File.Exists(x.Path) || x.Cache != null && File.Exists(x.Cache)
           || x.Path.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase) && File.Exists(Session.Parked(x));

    /// <summary>Marks each mod as installed or not by checking the list of files (and that each of them is actually there). Nothing is downloaded.</summary>
    private void SyncInstalledState()
    {
        // Hands off while a download, install or remove is in progress.
        if (_items.Count == 0 || _items.Any(i => i.Busy)) { UpdateDownloadsBadge(); return; }
        // A list entry whose file is gone counts as not installed, because OnDisk filters it out.
        var installed = Local.Installed;
        foreach (var it in _items)
        {
            var ins = installed.FirstOrDefault(x => x.Id == it.Info.Id && OnDisk(x));
            if (ins?.Version != it.InstalledVersion) it.InstalledVersion = ins?.Version;
        }
        UpdateDownloadsBadge();
    }

    /// <summary>Builds the store list. Also removes installed mods the store no longer has.</summary>
    private void ApplyCatalog(List<ModInfo> mods)
    {
        _catalog = mods;
        // Orphans and withdrawn mods are removed before the rows are rebuilt, so those mods never
        // appear as installed.
        Installer.SweepOrphans();
        var removed = Installer.RemoveWithdrawn(mods);
        _items.Clear();
        var installed = Local.Installed;
        // Hidden mods never get a row.
        foreach (var it in mods.Where(m => !m.Hidden)
                     .Select(m => new ModItem(m)).OrderBy(i => i.CategoryRank).ToList())
        {
            var m = it.Info;
            var ins = installed.FirstOrDefault(x => x.Id == m.Id && OnDisk(x));
            if (ins != null) it.InstalledVersion = ins.Version;
            // Installed manually in the mods folder (not via Raldevex Labs): same file name, but not tracked by this.
            else if (!m.IsAddon && _modsFolder != null)
                it.Manual = IsManualCopy(m, mods);
            _items.Add(it);
        }
        // Runs after every row exists, because ModVisible checks Addon links across rows.
        LinkAddon();
        RefilterMods();
        var bundles = BundleItem.From(_items, mods);
        BundleList.ItemsSource = bundles;
        BundlesEmpty.Visibility = bundles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Bundle entries are left out of the count shown in the footer.
        var standalone = _items.Count(i => !BundleItem.IsBundleLook(i.Info));
        FooterText.Text = $"{standalone} mods for your account. Installs run with FiveM closed; every file is signed to your account."
            + (removed.Count > 0 ? " Removed from this PC (no longer in the store): " + string.Join(", ", removed) + "." : "");
        UpdatePlayBar(Local.FiveMRunning());
        UpdateDownloadsBadge();
    }

    /// <summary>A file of the same name is in the mods folder, but it was not installed by this app (no note in its list).</summary>
    private bool IsManualCopy(ModInfo m, List<ModInfo> catalog)
    {
        // The caller has already checked _modsFolder for null.
        var f = new FileInfo(Path.Combine(_modsFolder!, m.InstallName));
        if (!f.Exists) return false;
        bool Matches(ModInfo x) => x.Size == f.Length;
        // Several mods can install under the same file name; the file is matched to one of them.
        var sameFile = catalog.Where(x => x.InstallName == m.InstallName).ToList();
        // Example: A and B both install as x.rpf, with sizes 100 and 200. A file of 200 marks B as
        // manual, and A is not marked. A file of 150 matches neither, so it goes to the first
        // entry in catalog order, A.
        return Matches(m) || !sameFile.Any(Matches) && sameFile[0].Id == m.Id;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadMods();

    private bool ModVisible(ModItem m)
    {
        if (BundleItem.IsBundleLook(m.Info)) return false; // listed under Bundles
        // A parent is hidden when another row links it as its Addon.
        if (m.IsParentAddon && _items.Any(i => i.Addon == m)) return false; // listed with its add-on
        // The null check covers calls made before SearchBox exists.
        var q = SearchBox?.Text.Trim() ?? "";
        if (q.Length > 0 && !m.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                         && !m.Description.Contains(q, StringComparison.OrdinalIgnoreCase))
            return false;
        if (_category != "all" && m.CategoryId != _category) return false;
        return _filter switch
        {
            "installed" => m.Installed || m.Manual,
            "new" => !m.Installed && !m.Manual, // already installed means never new
            _ => true
        };
    }

    private void RefilterMods()
    {
        var view = CollectionViewSource.GetDefaultView(_items);
        view.Refresh();
        var bundlesShown = _category == "bundles";
        BundlesView.Visibility = bundlesShown ? Visibility.Visible : Visibility.Collapsed;
        ModScroll.Visibility = bundlesShown ? Visibility.Collapsed : Visibility.Visible;
        // The empty box shows only when rows exist but all are filtered out, and never on the
        // bundles tab.
        var emptyShown = !bundlesShown && _items.Count > 0 && view.IsEmpty;
        // The skin category with no skin rows shows a fixed notice and hides the hint and the
        // clear button.
        var skinSoon = _category == "skin" && !_items.Any(i => i.CategoryId == "skin");
        var q = SearchBox.Text.Trim();
        EmptyText.Text = skinSoon ? "Skin senjata segera hadir."
            : q.Length > 0 ? $"No mods match \"{q}\"" : "No mods match these filters";
        EmptyHint.Visibility = EmptyClear.Visibility = skinSoon ? Visibility.Collapsed : Visibility.Visible;
        EmptyBox.Visibility = emptyShown ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Category_Checked(object sender, RoutedEventArgs e)
    {
        _category = (sender as RadioButton)?.Tag as string ?? "all";
        // Checked also fires while the XAML loads, before the rows exist.
        if (IsLoaded) RefilterMods();
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The two boxes mirror each other. The inequality checks stop the endless back-and-forth,
        // since setting Text raises the other box's handler.
        if (TopSearch.Text != SearchBox.Text) TopSearch.Text = SearchBox.Text;
        RefilterMods();
    }

    private void TopSearch_Changed(object sender, TextChangedEventArgs e)
    {
        TopSearchHint.Visibility = TopSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (SearchBox.Text == TopSearch.Text) return;
        SearchBox.Text = TopSearch.Text;
        // Any non-empty top search switches to the Mods tab, where the results show.
        if (TopSearch.Text.Length > 0) NavMods.IsChecked = true; // Show results on the Mods tab
    }

    private void Bell_Click(object sender, RoutedEventArgs e)
    {
        NavDashboard.IsChecked = true;
        DashboardView.ScrollToTop();
    }

    private async void UpdateAll_Click(object sender, RoutedEventArgs e)
    {
        // The list is copied first, so flags changing during installs do not affect it. All listed
        // installs start at once.
        var queue = _items.Where(i => i.UpdateAvailable && !i.Busy).ToList();
        await Task.WhenAll(queue.Select(i => InstallItem(i)));
    }

    private void SeeAll_Click(object sender, RoutedEventArgs e) => NavDownloads.IsChecked = true;

    private void Filter_Checked(object sender, RoutedEventArgs e)
    {
        _filter = (sender as RadioButton)?.Tag as string ?? "all";
        if (IsLoaded) RefilterMods();
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // The pill moves even while loading. The views are switched only once the window has
        // loaded.
        MoveNavPill(sender as RadioButton);
        if (!IsLoaded) return;
        // Optimize is handled separately and returns before the other views are toggled.
        if (sender == NavOptimize) { ShowOptimize(); return; }
        HideAccount();
        DashboardView.Visibility = sender == NavDashboard ? Visibility.Visible : Visibility.Collapsed;
        PlayBar.Visibility = sender == NavDashboard ? Visibility.Collapsed : Visibility.Visible;
        ModsView.Visibility = sender == NavMods ? Visibility.Visible : Visibility.Collapsed;
        DownloadsView.Visibility = sender == NavDownloads ? Visibility.Visible : Visibility.Collapsed;
        // The side tabs show what is really in GTA, not a leftover "installed" note.
        if (sender == NavDownloads || sender == NavMods || sender == NavDashboard) SyncInstalledState();
        GamesView.Visibility = sender == NavGames ? Visibility.Visible : Visibility.Collapsed;
        SettingsView.Visibility = sender == NavSettings ? Visibility.Visible : Visibility.Collapsed;
        HelpView.Visibility = sender == NavHelp ? Visibility.Visible : Visibility.Collapsed;
        // Games are scanned again each time the tab opens, without awaiting the scan.
        if (sender == NavGames) _ = LoadGames();
    }

    private async Task LoadGames()
    {
        GamesMsg.Text = "Looking for games...";
        // The scan runs on a worker thread, and the results are assigned back on the UI thread
        // after the await.
        var games = await Task.Run(GameLibrary.Scan);
        GameList.ItemsSource = games;
        GamesMsg.Text = games.Count == 0 ? "No games found (Steam, Epic, EA, Ubisoft, Battle.net, Riot, GOG, FiveM)."
            : $"{games.Count} games found.";
    }
}
