/*
 * The window's code-behind for the account page, the bundle showcase banners and a photo lightbox
 * with zoom and a before/after divider. Account_Click hides the other views and calls FillAccount,
 * which builds the page from _expires, the mod items and the install records. Banner_Down and
 * Banner_Up turn a press on a banner into either a step through a bundle's photos or an
 * OpenLightbox call. OpenLightbox stores the shot list, then ShowShot wraps the index, resets the
 * divider and zoom through Fit, and watches downloads. _zoom, LbScale and LbPan are shared by Fit,
 * SetZoom and ClampPan; UpdateDivider reads LbAfter's laid-out size, so it needs layout or a
 * finished download first.
 */
using System.IO;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TellaNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Win32 imports for shaping the window: a rounded-rectangle region from GDI, applying it with
    /// SetWindowRgn, and the DWM attribute call the two constants below name.
    /// </summary>
    [DllImport("gdi32.dll")] private static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h);
    [DllImport("user32.dll")] private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool redraw);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hWnd, int attr, ref int value, int size);
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWCP_ROUND = 2;

    /// <summary>
    /// Read through ToLocalTime before it is compared with DateTime.Now, so a value of Unspecified
    /// kind is treated as UTC.
    /// </summary>
    private DateTime _expires;
    /// <summary>
    /// Index of the shot in the lightbox; -1 means nothing is shown yet, which ShowShot reads as
    /// "no slide direction".
    /// </summary>
    private int _lbi;
    private Point _dragFrom;
    private Point _panFrom;
    /// <summary>
    /// _lbStripSync is true only while code itself sets LbStrip's items or selection, marking those
    /// changes as not coming from the user.
    /// </summary>
    private bool _panning, _splitting, _lbStripSync;
    /// <summary>
    /// Element that had keyboard focus when the lightbox opened, given focus again on close.
    /// </summary>
    private IInputElement? _lbReturn;
    /// <summary>
    /// Upper zoom bound for SetZoom, 600%.
    /// </summary>
    private const double MaxZoom = 6;

    // Banner drag start, tracked separately from the images so dragging a banner
    // (to change its photo) and clicking one (to open it larger) stay different.
    private Point _bannerFrom;

    /// <summary>
    /// File name and caption pairs for the login screen's rotating cards.
    /// </summary>
    private static readonly (string File, string Caption)[] LoginShots =
    {
        ("disk-speed.jpg",    "Clear game files, cache and temp"),
        ("cleanmemory.jpg",   "Free up RAM and console memory"),
        ("internet.jpg",      "Use the full speed of your connection"),
        ("deep-clean.jpg",    "Remove anything FiveM leaves behind"),
        ("windows.jpg",       "Turn off background Windows tasks"),
        ("dakboost.jpg",      "Tune your graphics for maximum FPS"),
        ("beastmode.jpg",     "Give FiveM the power it asks for"),
        ("backup-restore.jpg","Back up settings and restore anytime"),
        ("login.jpg",         "Sign in to open the client"),
    };

    // How long a story card stays before it turns to the next.
    private static readonly TimeSpan LoginShow = TimeSpan.FromSeconds(3);

    private DispatcherTimer? _loginTimer;
    /// <summary>
    /// Anchored at both ends: exactly 24 ASCII letters or digits, so 23 characters, 25 characters
    /// or any dash fail.
    /// </summary>
    private static readonly Regex KeyShape = new(@"^[A-Za-z0-9]{24}$");
    private static readonly IEasingFunction EaseOut = new CubicEase { EasingMode = EasingMode.EaseOut };

    private UniformGrid? _modGrid;
    private const double MinCard = 290;
    private Api? _api;
    private readonly string[] _args;
    private string? _modsFolder;
    private bool _playing, _checkingUpdate;
    private TaskCompletionSource<bool>? _offer;

    // --- Account view ------------------------------------------------------
    // Shows who the buyer is, how long they have, what they installed and on
    // which PC. Renewing goes through the store.

    private void Account_Click(object sender, RoutedEventArgs e)
    {
        // The account page is not one of NavStack's radio buttons, so every button is cleared and
        // the pill that marks the selection is hidden; HideAccount brings the pill back.
        foreach (var r in NavStack.Children.OfType<RadioButton>()) r.IsChecked = false;
        NavPill.Opacity = 0;
        foreach (var v in new FrameworkElement?[] { DashboardView, ModsView, DownloadsView, GamesView, SettingsView, HelpView })
            v!.Visibility = Visibility.Collapsed;
        PlayBar.Visibility = Visibility.Visible;
        // Filled before it becomes visible so it never shows stale numbers for a frame.
        FillAccount();
        AccountView.Visibility = Visibility.Visible;
        AccountView.ScrollToTop();
    }

    /// <summary>
    /// Undoes only the account page's own changes; it checks no nav button and shows no other view.
    /// </summary>
    private void HideAccount()
    {
        AccountView.Visibility = Visibility.Collapsed;
        NavPill.Opacity = 1;
    }

    private void FillAccount()
    {
        AccName.Text = OwnerText.Text;
        AccAvatar.Text = AvatarText.Text;

        var left = (_expires.ToLocalTime() - DateTime.Now).TotalDays;
        // Partial days round up and the past floors at 0: 2.3 days left shows 3, while -3.2 gives
        // Ceiling -3 and then 0.
        var days = Math.Max(0, (int)Math.Ceiling(left));
        AccDays.Text = days.ToString();
        AccDaysUnit.Text = days == 1 ? " day left" : " days left";
        AccUntil.Text = "Until " + _expires.ToLocalTime().ToString("dd MMM yyyy");

        // soon is also true once expired, so the state checks left <= 0 first; 0.4 days left shows
        // "1 day left" and "Ends soon".
        var soon = left < 7;
        AccState.Text = left <= 0 ? "Ended" : soon ? "Ends soon" : "Active";
        AccState.Foreground = (Brush)FindResource(left <= 0 ? "Bad" : soon ? "Warn" : "Ok");
        AccDays.Foreground = soon ? (Brush)FindResource("Warn") : Brushes.White;
        AccRenew.Style = (Style)FindResource(soon ? "BtnPrimary" : "BtnOutline");

        // Bundle entries are left out, so every count below is per single mod.
        var mods = _items.Where(i => !BundleItem.IsBundleLook(i.Info)).ToList();
        // A mod copied by hand counts as installed even without an install record.
        AccInstalled.Text = mods.Count(m => m.Installed || m.Manual).ToString();
        AccOf.Text = " of " + mods.Count;
        AccUpdates.Text = mods.Count(m => m.UpdateAvailable).ToString();

        var recs = Local.Installed.Where(OnDisk).ToList();
        // Records whose file no longer exists add 0 bytes instead of throwing.
        var bytes = recs.Sum(r => File.Exists(r.Path) ? new FileInfo(r.Path).Length : 0L);
        AccSpace.Text = ModItem.SizeText(bytes);

        // Each installed mod is paired with its own record, not a companion's; newest installs
        // come first, and mods without a record sort last through DateTime.MinValue.
        var rows = mods.Where(m => m.Installed || m.Manual)
            .Select(m => (Item: m, Rec: recs.FirstOrDefault(r => r.Id == m.Info.Id && r.CompanionOf == null)))
            .OrderByDescending(x => x.Rec?.Installed ?? DateTime.MinValue)
            .Select(x => x.Rec == null
                ? new RecentRow(x.Item.Name + " " + x.Item.Version, x.Item.Manual ? "Copied by hand" : "Installed", null)
                : new RecentRow(x.Item.Name + " " + x.Item.Version, "Installed " + x.Rec.Installed.ToString("dd MMM yyyy"), x.Rec.Installed.ToString("dd MMM yyyy HH:mm")))
            .ToList();
        AccMods.ItemsSource = rows;
        AccModsEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        AccPc.Text = Environment.MachineName;
        // ToString(3) gives major.minor.build.
        AccVersion.Text = "v" + Updater.Current.ToString(3);
    }

    // --- Showcase banners -------------------------------------------------
    // A bundle card shows several of its own mods, one at a time. Dragging one
    // sideways steps through them; a plain click opens it larger.

    private void Banner_Down(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement f) return;
        _bannerFrom = e.GetPosition(f);
        // Capturing the mouse makes Banner_Up arrive even when the button is released outside the
        // banner.
        f.CaptureMouse();
    }

    private void Banner_Up(object sender, MouseButtonEventArgs e)
    {
        // Requiring capture means a release with no press on this banner is ignored.
        if (sender is not FrameworkElement f || f.Tag is not BundleItem bi || !f.IsMouseCaptured) return;
        f.ReleaseMouseCapture();

        var dx = e.GetPosition(f).X - _bannerFrom.X;
        // More than 40 px sideways is a drag: leftward (dx -60) steps Index up by one, rightward
        // steps it down; anything shorter counts as a click.
        if (Math.Abs(dx) > 40) { bi.Index += dx < 0 ? 1 : -1; return; }
        OpenLightbox(bi.Name, bi.Shots, bi.Index);
    }

    private void Banner_Size(object sender, SizeChangedEventArgs e)
    {
        if (sender is not FrameworkElement f) return;

        // Round the top corners to match the card behind it and let the bottom
        // run to the edge, so the image meets the strip below with a straight join.
        var geom = new PathGeometry();
        // Radius 15 matches the card's corners.
        geom.Figures.Add(RoundedTop(e.NewSize.Width, e.NewSize.Height, 15));

        f.Clip = geom;
    }

    /// <summary>
    /// Starts at the bottom-left, goes up to (0,r), arcs to (r,0), runs across to (w-r,0), arcs to
    /// (w,r) and down to (w,h); the closed figure's last edge is the straight bottom. For 300x200
    /// with r 15 the arcs span 0–15 and 285–300.
    /// </summary>
    private static PathFigure RoundedTop(double w, double h, double r) =>
        new(new Point(0, h), new PathSegment[]
        {
            new LineSegment(new Point(0, r), true),
            new ArcSegment(new Point(r, 0),     new Size(r, r), 0, false, SweepDirection.Clockwise, true),
            new LineSegment(new Point(w - r, 0), true),
            new ArcSegment(new Point(w, r),     new Size(r, r), 0, false, SweepDirection.Clockwise, true),
            new LineSegment(new Point(w, h), true),
        }, true);

    private void BannerPrev_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is BundleItem bi) bi.Index--;
    }

    private void BannerNext_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is BundleItem bi) bi.Index++;
    }

    // Letting go of the photo anywhere on its card opens it.
    private void CardPhoto_Click(object sender, MouseButtonEventArgs e)
    {
        // A mod card always opens at its first photo.
        if ((sender as FrameworkElement)?.Tag is not ModItem m) return;
        OpenLightbox(m.Name, Gallery.For(m), 0);
    }

    // --- Lightbox ----------------------------------------------------------

    private void OpenLightbox(string title, List<Shot> shots, int index)
    {
        // An empty list leaves the lightbox shut, which also keeps ShowShot's modulo off a zero
        // count.
        if (shots.Count == 0) return;
        _lb = shots; _lbTitle = title;
        _lbReturn = Keyboard.FocusedElement;
        _lbStripSync = true;
        LbStrip.ItemsSource = shots;
        _lbStripSync = false;
        // Arrows and strip are hidden when there is only one photo.
        LbPrev.Visibility = LbNext.Visibility = LbStrip.Visibility = shots.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

        // Clearing the animation drops any running fade-out; otherwise its animated value would
        // override the local Opacity of 1.
        Lightbox.BeginAnimation(OpacityProperty, null);
        Lightbox.Opacity = 1;
        Lightbox.Visibility = Visibility.Visible;

        // With -1 the first photo appears without a slide.
        _lbi = -1;
        ShowShot(index);
        if (SystemParameters.ClientAreaAnimation)
            Lightbox.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
        Lightbox.Focus();
    }

    private void CloseLightbox()
    {
        (_lbReturn as UIElement)?.Focus();
        // Without client-area animations the lightbox hides at once.
        if (!SystemParameters.ClientAreaAnimation) { Lightbox.Visibility = Visibility.Collapsed; return; }

        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(150));
        // Opacity is checked so a lightbox reopened during the fade, already back at 1, is not
        // collapsed by this completion.
        fade.Completed += (_, _) => { if (Lightbox.Opacity < 0.01) Lightbox.Visibility = Visibility.Collapsed; };
        Lightbox.BeginAnimation(OpacityProperty, fade);
    }

    private void ShowShot(int i)
    {
        // Slide toward where the user is heading, so switching photos says
        // which way they moved instead of just swapping the picture.
        double dir = _lbi < 0 || i == _lbi ? 0 : i > _lbi ? 1 : -1;

        // Wraps any integer into range: with 5 shots, -1 becomes (-1 + 5) % 5 = 4 and 5 becomes 0.
        _lbi = (i % _lb!.Count + _lb.Count) % _lb.Count;
        var s = _lb[_lbi];

        LbAfter.Source = s.Image;
        LbBefore.Source = s.Before;
        var pair = s.IsCompare ? Visibility.Visible : Visibility.Collapsed;
        // The before image, divider and both tags show only for a comparison shot.
        LbBefore.Visibility = LbDivider.Visibility = LbBeforeTag.Visibility = LbAfterTag.Visibility = pair;
        LbBeforeText.Text = s.BeforeLabel ?? "";
        LbAfterText.Text = s.Caption;

        // Each photo opens with the divider in the middle.
        _split = 0.5;
        LbTitle.Text = _lbTitle;
        LbCaption.Text = $"Photo {_lbi + 1} of {_lb.Count}. " +
                         (s.IsCompare ? "Before and after: drag the divider." : s.Caption == _lbTitle ? "" : s.Caption);
        // Fit resets zoom and pan and places the divider.
        Fit();

        _lbStripSync = true;
        LbStrip.SelectedIndex = _lbi;
        LbStrip.ScrollIntoView(s);
        _lbStripSync = false;

        WatchDownload(s.Image);
        if (s.Before is not null) WatchDownload(s.Before);

        if (SystemParameters.ClientAreaAnimation)
        {
            // The new photo fades up from 0.2 and slides in from 36 px on the side given by dir;
            // dir 0 means fade only.
            LbPair.BeginAnimation(OpacityProperty, new DoubleAnimation(0.2, 1, TimeSpan.FromMilliseconds(180)));
            LbSlide.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(dir * 36, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = EaseOut });
        }
    }

    private void WatchDownload(ImageSource img)
    {
        // A photo that has to download says so instead of sitting blank, and the
        // blank would otherwise read as "there is no better photo than this one".
        LbOffline.Text = "Loading the photo…";
        // The before image, watched second, never hides the notice that its after image still needs.
        if (img is not BitmapSource bmp || !bmp.IsDownloading) { if (img == LbAfter.Source) LbOffline.Visibility = Visibility.Collapsed; return; }
        LbOffline.Visibility = Visibility.Visible;
        // The divider is laid out from LbAfter's size, which is only known once the download ends.
        // A photo the user has already left says nothing about the one shown now.
        bmp.DownloadCompleted += (_, _) => { if (LbAfter.Source == img || LbBefore.Source == img) { LbOffline.Visibility = Visibility.Collapsed; UpdateDivider(); } };
        // A failure keeps the notice visible and changes only its text.
        bmp.DownloadFailed += (_, _) => { if (LbAfter.Source == img || LbBefore.Source == img) LbOffline.Text = "This photo could not load. Check your internet connection."; };
    }

    // --- Zoom and pan --------------------------------------------------------

    private void Fit()
    {
        _zoom = 1;
        LbScale.ScaleX = LbScale.ScaleY = 1;
        LbPan.X = LbPan.Y = 0;
        LbZoomText.Text = "100%";
        UpdateDivider();
    }

    /// <summary>
    /// Keeps the point under the cursor fixed: from zoom 1, pan 0, at x 100 to zoom 2, pan becomes
    /// 100 - 100 * 2 = -100, and content x 100 lands at 200 - 100 = 100.
    /// </summary>
    private void SetZoom(double z, Point at)
    {
        z = Math.Clamp(z, 1, MaxZoom);
        LbPan.X = at.X - (at.X - LbPan.X) * (z / _zoom);
        LbPan.Y = at.Y - (at.Y - LbPan.Y) * (z / _zoom);
        _zoom = z;
        LbScale.ScaleX = LbScale.ScaleY = z;
        ClampPan();
        LbZoomText.Text = $"{Math.Round(z * 100)}%";
    }

    private void ClampPan()
    {
        // Pan stays between size * (1 - zoom) and 0: width 800 at zoom 2 allows X from -800 to 0,
        // and at zoom 1 both bounds are 0.
        LbPan.X = Math.Clamp(LbPan.X, LbContent.ActualWidth * (1 - _zoom), 0);
        LbPan.Y = Math.Clamp(LbPan.Y, LbContent.ActualHeight * (1 - _zoom), 0);
    }

    /// <summary>
    /// Middle of LbContent in its own coordinates, the space SetZoom's point is measured in.
    /// </summary>
    private Point StageCenter => new(LbContent.ActualWidth / 2, LbContent.ActualHeight / 2);

    private void UpdateDivider()
    {
        // ActualWidth is 0 before layout or download, which puts the divider at 0 until a later
        // call.
        double w = LbAfter.ActualWidth, h = LbAfter.ActualHeight;
        double x = w * _split;
        // With w 1000 and _split 0.5 the before image shows its left 500 px; the offsets 1 and 19
        // place the line and knob around x.
        LbBefore.Clip = new RectangleGeometry(new Rect(0, 0, x, h));
        LbLine.Height = h;
        Canvas.SetLeft(LbLine, x - 1);
        Canvas.SetLeft(LbKnob, x - 19);
        Canvas.SetTop(LbKnob, h / 2 - 19);
    }

    private void LbStage_Wheel(object sender, MouseWheelEventArgs e)
    {
        // One notch (Delta 120) multiplies zoom by 1.2, 240 by 1.44, and a backward notch divides
        // by 1.2; marking it handled stops the wheel from also scrolling anything behind.
        SetZoom(_zoom * Math.Pow(1.2, e.Delta / 120.0), e.GetPosition(LbContent));
        e.Handled = true;
    }
}
