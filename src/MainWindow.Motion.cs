/*
 * Handles the motion and pointer behaviour of MainWindow: dragging, panning and zooming in the
 * screenshot lightbox, the login slideshow with its progress bars, key entry feedback, the sliding
 * nav pill, the Ctrl+number shortcuts, and the dashboard entrance animations. Lightbox handlers
 * share _zoom, _split, _splitting, _panning and the pan origin. The login slideshow keeps its
 * current index in _loginAt and advances on _loginTimer. Every animation checks Motion and falls
 * back to setting final values directly. Work that needs realized containers or finished layout is
 * queued on the Dispatcher at Loaded priority.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace TellaNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Presses on buttons are left to the buttons. A double-click in the image toggles between
        /// fit and 2.5x around the pointer. A single click outside the image closes the lightbox
        /// only when not zoomed.
        /// </summary>
        private void LbStage_Down(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject s && FindParent<Button>(s) != null) return;
            Point p = e.GetPosition(LbAfter);
            bool inImage = p.X >= 0 && p.Y >= 0 && p.X <= LbAfter.ActualWidth && p.Y <= LbAfter.ActualHeight;
            if (e.ClickCount == 2 && inImage) { SetZoom(_zoom > 1.01 ? 1 : 2.5, e.GetPosition(LbContent)); return; }
            if (!inImage && _zoom <= 1.01) { CloseLightbox(); return; }
            // The 26-unit divider hit zone is divided by _zoom, so at 2x zoom the tolerance is 13
            // image units.
            bool onDivider = Math.Abs(p.X - LbAfter.ActualWidth * _split) < 26 / _zoom;
            // For a compare shot, any press at fit drags the split, but when zoomed only a press
            // near the divider does. Otherwise a zoomed press pans.
            _splitting = _lb[_lbi].IsCompare && (_zoom <= 1.01 || onDivider);
            _panning = !_splitting && _zoom > 1.01;
            // Stage coordinates and the starting pan offset are recorded so each move applies the
            // total drag delta instead of adding up small steps.
            _dragFrom = e.GetPosition(LbStage);
            _panFrom = new Point(LbPan.X, LbPan.Y);
            if (_splitting) MoveSplit(e);
            // Capture keeps move and up events arriving when the pointer leaves the stage
            // mid-drag.
            if (_splitting || _panning) LbStage.CaptureMouse();
            LbStage.Cursor = _panning ? Cursors.SizeAll : _splitting ? Cursors.SizeWE : null;
        }

        private void LbStage_Move(object sender, MouseEventArgs e)
        {
            if (_splitting) { MoveSplit(e); return; }
            if (!_panning) return;
            var p = e.GetPosition(LbStage);
            // If the pan began at (10, 0) and the pointer moved from (100, 50) to (130, 40), the
            // new pan is (40, -10) before clamping.
            LbPan.X = _panFrom.X + p.X - _dragFrom.X;
            LbPan.Y = _panFrom.Y + p.Y - _dragFrom.Y;
            ClampPan();
        }

        private void LbStage_Up(object sender, MouseButtonEventArgs e)
        {
            // Releasing always ends both modes, even if neither was active.
            _splitting = _panning = false;
            LbStage.ReleaseMouseCapture();
            LbStage.Cursor = null;
        }

        private void MoveSplit(MouseEventArgs e)
        {
            // Before layout the width is zero, and dividing by it would give a non-finite split.
            if (LbAfter.ActualWidth <= 0) return;
            // The split is a fraction of the image width, so X = 300 on a 600-wide image gives
            // 0.5.
            _split = Math.Clamp(e.GetPosition(LbAfter).X / LbAfter.ActualWidth, 0, 1);
            UpdateDivider();
        }

        private void LbStrip_Changed(object sender, SelectionChangedEventArgs e)
        {
            // _lbStripSync suppresses the event when code itself moves the selection. An empty
            // selection or the shot already shown is ignored.
            if (!_lbStripSync && LbStrip.SelectedIndex >= 0 && LbStrip.SelectedIndex != _lbi)
                ShowShot(LbStrip.SelectedIndex);
        }

        private void Lightbox_Key(object sender, KeyEventArgs e)
        {
            // Zoom steps by a factor of 1.4 around the stage centre. Unlisted keys return early so
            // e.Handled stays false and other handlers still see them.
            switch (e.Key)
            {
                case Key.Escape: CloseLightbox(); break;
                case Key.Left:   ShowShot(_lbi - 1); break;
                case Key.Right:  ShowShot(_lbi + 1); break;
                case Key.OemPlus: case Key.Add:      SetZoom(_zoom * 1.4, StageCenter); break;
                case Key.OemMinus: case Key.Subtract: SetZoom(_zoom / 1.4, StageCenter); break;
                case Key.D0: case Key.NumPad0: Fit(); break;
                default: return;
            }
            e.Handled = true;
        }

        /// <summary>
        /// The divider position depends on the image's rendered width, so it is recomputed whenever
        /// that width changes.
        /// </summary>
        private void LbAfter_Size(object sender, SizeChangedEventArgs e) => UpdateDivider();
        private void LbPrev_Click(object sender, RoutedEventArgs e) => ShowShot(_lbi - 1);
        private void LbNext_Click(object sender, RoutedEventArgs e) => ShowShot(_lbi + 1);
        private void LbZoomIn_Click(object sender, RoutedEventArgs e) => SetZoom(_zoom * 1.4, StageCenter);
        private void LbZoomOut_Click(object sender, RoutedEventArgs e) => SetZoom(_zoom / 1.4, StageCenter);
        private void LbFit_Click(object sender, RoutedEventArgs e) => Fit();
        private void LbClose_Click(object sender, RoutedEventArgs e) => CloseLightbox();

        /// <summary>
        /// Each login picture is loaded on first request and cached in _loginPics by index.
        /// </summary>
        private ImageSource LoginPic(int i) =>
            _loginPics[i] ??= ModItem.Picture($"pack://application:,,,/img/{LoginShots[i].File}", 1600);

        private void LoginView_Visible(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Hiding the login view stops the slideshow. Only a true NewValue continues.
            if (e.NewValue is not bool b || !b) { _loginTimer?.Stop(); return; }
            // The bars list is built once and holds one index per shot.
            if (LoginBars.ItemsSource == null)
                LoginBars.ItemsSource = Enumerable.Range(0, LoginShots.Length).ToList();
            // Refreshes the hint and check mark for any text already in the box. The handler does
            // not read its arguments, so null is acceptable.
            KeyBox_Changed(KeyBox, null);
            // Resetting to -1 stops ShowLoginShot(0) from returning early as a repeat, and marks
            // the shot as the first.
            _loginAt = -1;
            ShowLoginShot(0);
            if (!Motion) return;
            _loginTimer ??= new DispatcherTimer { Interval = LoginShow };
            // Removing the handler before adding it keeps repeated show events from attaching
            // LoginTick more than once.
            _loginTimer.Tick -= LoginTick;
            _loginTimer.Tick += LoginTick;
            _loginTimer.Start();
        }

        private void LoginTick(object? sender, EventArgs e) => ShowLoginShot(_loginAt + 1);

        private void LoginBar_Click(object sender, MouseButtonEventArgs e)
        {
            // A bar's Tag must hold its int index. Anything else is ignored.
            if ((sender as FrameworkElement)?.Tag is not int i) return;
            ShowLoginShot(i);
            // Stopping and starting the timer restarts its interval, so the clicked shot gets a
            // full display period.
            _loginTimer?.Stop();
            _loginTimer?.Start();
        }

        private void ShowLoginShot(int i)
        {
            // Wraps the index: with 5 shots, advancing from 4 gives 5 % 5 = 0.
            i %= LoginShots.Length;
            if (i == _loginAt) return;
            bool first = _loginAt < 0;
            _loginAt = i;
            // The outgoing image moves to the back layer at its current zoom so nothing jumps, and
            // the new front fades in over it.
            LoginBack.Source = LoginFront.Source;
            LoginBackZ.ScaleX = LoginBackZ.ScaleY = LoginFrontZ.ScaleX;
            LoginFront.Source = LoginPic(i);
            LoginCaption.Text = "In the picture: " + LoginShots[i].Caption;
            if (!Motion)
            {
                LoginFront.Opacity = 1;
                LoginFrontZ.ScaleX = LoginFrontZ.ScaleY = 1;
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => FillBars(i, false)));
                return;
            }
            // The first shot fades in faster, 900 ms against 1400 ms for later changes.
            LoginFront.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(first ? 900 : 1400)));
            // The slow zoom lasts 1.5 s longer than a slide, so it is still moving when the next
            // shot replaces it.
            var z = new DoubleAnimation(1, 1.07, LoginShow + TimeSpan.FromSeconds(1.5));
            LoginFrontZ.BeginAnimation(ScaleTransform.ScaleXProperty, z);
            LoginFrontZ.BeginAnimation(ScaleTransform.ScaleYProperty, z);
            // Deferred to Loaded priority so the bar containers have been generated.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => FillBars(i, true)));
        }

        /// <summary>
        /// Bars before the open index are full, bars after it are empty, and the open bar fills
        /// over one slide interval. Bars whose container or template is not realized yet are
        /// skipped. The template must be a Grid whose second child is a Border.
        /// </summary>
        private void FillBars(int open, bool animate)
        {
            for (int k = 0; k < LoginShots.Length; k++)
            {
                if (LoginBars.ItemContainerGenerator.ContainerFromIndex(k) is not ContentPresenter p
                    || VisualTreeHelper.GetChildrenCount(p) == 0
                    || VisualTreeHelper.GetChild(p, 0) is not Grid row
                    || row.Children[1] is not Border b)
                    continue;
                var st = new ScaleTransform(k < open ? 1 : 0, 1);
                b.RenderTransform = st;
                if (k == open)
                {
                    if (animate) st.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0, 1, LoginShow));
                    else st.ScaleX = 1;
                }
            }
        }

        private void KeyBox_Changed(object sender, TextChangedEventArgs e)
        {
            // The hint uses the raw length, but the check mark tests the trimmed text, so
            // whitespace-only input hides the hint without showing a check.
            var k = KeyBox.Text.Trim();
            KeyHint.Visibility = KeyBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            KeyOk.Visibility = KeyShape.IsMatch(k) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void KeyPaste_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard access can throw COMException while another process holds the clipboard.
            // The paste then does nothing.
            try
            {
                if (!Clipboard.ContainsText()) return;
                KeyBox.Text = Clipboard.GetText().Trim().ToUpperInvariant();
                KeyBox.CaretIndex = KeyBox.Text.Length;
                KeyBox.Focus();
            }
            catch (COMException) { }
        }

        private void ShowLoginError(string msg)
        {
            LoginMsg.Text = msg;
            // An empty message hides the box and plays no shake.
            LoginMsgBox.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
            if (string.IsNullOrEmpty(msg) || !Motion) return;
            // The shake swings left and right with shrinking amplitude and ends at 0, so the box
            // settles back in place.
            var a = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(380) };
            foreach (var (x, ms) in new[] { (-10.0, 60), (9.0, 130), (-6.0, 200), (4.0, 270), (0.0, 380) })
                a.KeyFrames.Add(new EasingDoubleKeyFrame(x, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms))));
            LoginShake.BeginAnimation(TranslateTransform.XProperty, a);
        }

        /// <summary>
        /// Follows the system client-area animation setting, so turning animations off in Windows
        /// removes all motion here.
        /// </summary>
        private static bool Motion => SystemParameters.ClientAreaAnimation;

        private void NavStack_Loaded(object sender, RoutedEventArgs e)
            => MoveNavPill(NavStack.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true), false);

        private void StoreView_Visible(object sender, DependencyPropertyChangedEventArgs e)
        {
            // On showing the store, the pill is placed again without animation because positions
            // measured while hidden are not usable.
            if (e.NewValue is true) NavStack_Loaded(sender, new RoutedEventArgs());
        }

        private void MoveNavPill(RadioButton? nav, bool animate = true)
        {
            if (nav == null) return;
            // Deferred so layout has finished before the target's position is read. It animates
            // only while the store is visible.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
                new Action(() => SlidePill(nav, animate && StoreView.IsVisible)));
        }

        private void SlidePill(RadioButton nav, bool animate)
        {
            // TranslatePoint needs both elements loaded and visible to give a meaningful offset.
            if (!NavStack.IsLoaded || !nav.IsVisible) return;
            double y = nav.TranslatePoint(new Point(), NavStack).Y;
            // Clearing the animation first is needed because a held animation value would override
            // the local Y.
            if (!animate || !Motion) { NavPillT.BeginAnimation(TranslateTransform.YProperty, null); NavPillT.Y = y; return; }
            // With no From value, the pill glides from wherever it currently is.
            NavPillT.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(y, TimeSpan.FromMilliseconds(300)) { EasingFunction = EaseOut });
        }

        private void Shortcuts_Key(object sender, KeyEventArgs e)
        {
            // Shortcuts apply only in the store and never over the lightbox. Escape closes the
            // optimize view first.
            if (!StoreView.IsVisible || Lightbox.IsVisible) return;
            if (e.Key == Key.Escape && OptimizeView.IsVisible) { OptClose_Click(this, new RoutedEventArgs()); e.Handled = true; return; }
            // Only Control with no other modifier counts.
            if (Keyboard.Modifiers != ModifierKeys.Control) return;
            // Maps Ctrl+1 through Ctrl+7 on either the top row or the keypad to page index 0
            // through 6, so Ctrl+3 gives 2.
            int n = e.Key is >= Key.D1 and <= Key.D7 ? e.Key - Key.D1
                  : e.Key is >= Key.NumPad1 and <= Key.NumPad7 ? e.Key - Key.NumPad1 : -1;
            if (n < 0) return;
            var pages = NavStack.Children.OfType<RadioButton>().ToList();
            // Pressing the optimize page's shortcut while it is already checked returns without
            // marking the key handled.
            if (pages[n].IsChecked == true && pages[n] == NavOptimize) return;
            pages[n].IsChecked = true;
            e.Handled = true;
        }

        private void Dashboard_Visible(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is true) ShowDashHero();
            if (e.NewValue is not true || !Motion || DashboardView.Content is not Panel stack) return;
            int card = 0;
            // Grids are flattened one level so their children animate as separate cards. Each
            // visible card starts 45 ms after the one before.
            foreach (var child in stack.Children.OfType<FrameworkElement>()
                         .SelectMany(c => c is System.Windows.Controls.Grid g && c is not Border ? g.Children.OfType<FrameworkElement>() : new[] { c }))
            {
                if (child.Visibility != Visibility.Visible) continue;
                // A fresh transform per run restarts each card 16 units lower.
                child.RenderTransform = new TranslateTransform(0, 16);
                var delay = TimeSpan.FromMilliseconds(45 * card++);
                child.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320)) { BeginTime = delay });
                ((TranslateTransform)child.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(460)) { BeginTime = delay, EasingFunction = EaseOut });
            }
            int i = 0;
            foreach (Border pill in DashPills.Children.OfType<Border>())
            {
                // Pills grow upward from their bottom edge after 160 ms, 35 ms apart, with a
                // slight overshoot.
                pill.RenderTransformOrigin = new Point(.5, 1);
                var sc = new ScaleTransform(1, 0);
                pill.RenderTransform = sc;
                sc.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(420))
                {
                    BeginTime = TimeSpan.FromMilliseconds(160 + 35 * i++),
                    EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = .35 }
                });
            }
            CountUp(DashInstalled);
        }

        private static void CountUp(TextBlock tb)
        {
            // Counts up to the number currently shown. Text that is not a number, or is zero or
            // less, is left alone.
            if (!int.TryParse(tb.Text, out int end) || end <= 0) return;
            DateTime started = DateTime.Now;
            var timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
            timer.Tick += (_, _) =>
            {
                // Cubic ease-out over 550 ms: at t = 0.5 the factor is 1 - 0.125 = 0.875, so a
                // target of 40 shows 35.
                double t = Math.Min(1, (DateTime.Now - started).TotalMilliseconds / 550);
                tb.Text = Math.Round(end * (1 - Math.Pow(1 - t, 3))).ToString();
                if (t >= 1) timer.Stop();
            };
            tb.Text = "0";
            timer.Start();
        }

        private void FillDiscover()
        {
            // Takes up to three of the most recently updated items that can still be offered,
            // excluding any item that is another item's Addon.
            var pick = _items.Where(i => !i.Installed && !i.Manual && !i.Busy && !i.Info.Hidden && !BundleItem.IsBundleLook(i.Info)
                                && !i.Info.IsAddon && !_items.Any(p => p.Addon == i))
                             .OrderByDescending(i => i.Info.Updated).Take(3).ToList();
            DiscoverList.ItemsSource = pick;
            DiscoverCard.Visibility = pick.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ClearFilters_Click(object sender, RoutedEventArgs e)
        {
            SearchBox.Text = "";
            CatAll.IsChecked = true;
            FilterAll.IsChecked = true;
            RefilterMods();
        }

        private void ModGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // The grid comes from the list's items panel, so its reference is captured only when
            // it loads.
            _modGrid = sender as UniformGrid;
            FitModColumns();
        }

        private void ModList_Size(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged) FitModColumns();
        }

        private void FitModColumns()
        {
            if (_modGrid == null || ModList.ActualWidth <= 0) return;
            // Aims for about 302 units per column, clamped between 2 and 6, so a width of 1000
            // gives 3.
            int cols = Math.Clamp((int)(ModList.ActualWidth / 302), 2, 6);
            if (_modGrid.Columns != cols) _modGrid.Columns = cols;
        }

        private void Pic_Size(object sender, SizeChangedEventArgs e)
        {
            // Keeps a 960:420 aspect ratio, so a width of 480 gives a height of 210.
            if (e.WidthChanged && sender is System.Windows.FrameworkElement el && e.NewSize.Width > 0)
                el.Height = Math.Round(e.NewSize.Width * 420 / 960);
        }

        private void LinkAddon()
        {
            // Attaches the add-on to its parent item, then refreshes the default view so filters
            // and templates see the link.
            var look = _items.FirstOrDefault(i => i.Info.Id == ModItem.AddonParent);
            if (look != null) look.Addon = _items.FirstOrDefault(i => i.Info.Id == ModItem.AddonId);
            System.Windows.Data.CollectionViewSource.GetDefaultView(_items).Refresh();
        }

        private void ShowDashHero()
        {
            // The day of the year picks the hero shot: day 40 with 6 shots gives index 4, so the
            // hero changes daily.
            int day = DateTime.Now.DayOfYear;
            int i = day % LoginShots.Length;
            DashHeroImg.Source = LoginPic(i);
            DashHeroCaption.Text = "In the picture: " + LoginShots[i].Caption;
            if (!Motion) return;
            var a = new DoubleAnimation(1.06, 1, TimeSpan.FromMilliseconds(1400)) { EasingFunction = EaseOut };
            DashHeroZ.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            DashHeroZ.BeginAnimation(ScaleTransform.ScaleYProperty, a);
        }

        /// <summary>
        /// Clips the hero to a rounded rectangle with a radius of 20 that follows its size.
        /// </summary>
        private void DashHero_Size(object sender, SizeChangedEventArgs e)
            => DashHero.Clip = new RectangleGeometry(new Rect(e.NewSize), 20, 20);

        private void HelpMods_Click(object sender, RoutedEventArgs e) => NavMods.IsChecked = true;
        private void HelpOptimize_Click(object sender, RoutedEventArgs e) => NavOptimize.IsChecked = true;
        private void HelpMail_Click(object sender, RoutedEventArgs e) => OpenShell("mailto:support@modstore.example");

        /// <summary>
        /// The trailing slash is trimmed so the joined path has no double slash.
        /// </summary>
        private void HelpPolicy_Click(object sender, RoutedEventArgs e) =>
            OpenShell(Local.Settings.ServerUrl.TrimEnd('/') + "/kebijakan-en.html");

        private void GetLicense_Click(object sender, RoutedEventArgs e) => OpenShell(Local.Settings.ServerUrl);

        /// <summary>
        /// Opens the target through the shell. If no handler exists, the target is copied to the
        /// clipboard without its mailto: prefix and the user is told.
        /// </summary>
        private void OpenShell(string target)
        {
            try
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                Clipboard.SetText(target.Replace("mailto:", ""));
                Notify(NoteKind.Info, "Copied", target.Replace("mailto:", "") + " is on your clipboard.");
            }
        }

        /// <summary>The nearest <typeparamref name="T"/> at or above <paramref name="d"/> in the visual tree.</summary>
        private static T? FindParent<T>(DependencyObject? d) where T : DependencyObject
        {
            while (d != null && d is not T) d = VisualTreeHelper.GetParent(d);
            // Returns null when no ancestor of type T exists up to the root.
            return d as T;
        }
    }
}
