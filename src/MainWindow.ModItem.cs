/*
 * Adds two button handlers to the main window and defines the per-mod item that the store and
 * manage lists bind to. The browse handler installs a mod, plus an optional addon, concurrently.
 * The play handler either hands off to the FiveM launcher, or offers to close heavy background
 * apps, then launches the game and waits for it to be boosted. ModItem wraps a ModInfo and derives
 * display text, category ordering and a lazily cached thumbnail from it. Setting InstalledVersion,
 * Manual or Busy calls Refresh, so the derived status properties notify the bound UI together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TellaNex;

namespace TellaNex
{
    public partial class MainWindow : Window
    {
        public enum NoteKind { Info, Ok, Warn, Bad }

        private async void ActionFromBrowse(object sender, RoutedEventArgs e)
        {
            // Only buttons whose Tag holds a ModItem are handled; any other sender is ignored.
            if (!((sender as Button)?.Tag is ModItem mod)) return;
            // A busy mod gets no addon offer, so only the mod itself is passed on.
            ModItem? addon = mod.Busy ? null : await AddonOffer(mod);
            // OfType drops a null addon, so one or two installs run concurrently and the handler
            // resumes when all of them finish.
            await Task.WhenAll(new[] { mod, addon }.OfType<ModItem>().Select(m => InstallItem(m, false)));
        }

        private async void PlayClick(object sender, RoutedEventArgs e)
        {
            if (!((sender as Button)?.Tag is GameInfo game)) return;

            // FiveM skips the heavy-app prompt and the boost wait; its status messages reach
            // GamesMsg through the callback.
            if (game.Store == "FiveM")
            {
                await PlayFiveM(msg => GamesMsg.Text = msg, true);
                return;
            }

            var heavy = PlayMode.RunningHeavy(game);
            if (heavy.Count > 0)
            {
                var answer = MessageBox.Show(this,
                    $"Close these to give {game.Name} more RAM and CPU?\n\n{string.Join(", ", heavy.Select(h => h.Name))}\n\n" +
                    "Browsers are only asked to close (they keep their tabs). Steam and Discord are never closed.\n\n" +
                    "Yes = close and play · No = just play",
                   "Orchard Mods — Play mode", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                // Cancel returns without launching; No skips closing the apps but still launches.
                if (answer == MessageBoxResult.Cancel) return;
                if (answer == MessageBoxResult.Yes)
                {
                    GamesMsg.Text = "Closing background apps...";
                    // Closing apps runs on the thread pool so the window stays responsive
                    // meanwhile.
                    await Task.Run(() => PlayMode.Close(heavy));
                }
            }

            // A launch failure is reported and returns before any waiting or boosting.
            try { PlayMode.Launch(game); }
            catch (Exception ex) { GamesMsg.Text = "Couldn't start " + game.Name + ": " + ex.Message; return; }

            GamesMsg.Text = "Starting " + game.Name + "… it gets boosted as soon as it's running.";
            // A null pid means no running process was found for boosting.
            var pid = await Task.Run(() => PlayMode.WaitAndBoost(game));
            GamesMsg.Text = pid != null
                ? "✓ " + game.Name + " is running and boosted (above-normal priority, full-speed cores). Have fun!"
                : game.Name + " didn't start within 3 minutes — boost skipped.";
        }
    }

    public class ModItem : INotifyPropertyChanged
    {
        public ModInfo Info { get; }
        /// <summary>
        /// Array order sets CategoryRank, and an unknown category falls back to "ekstra".
        /// </summary>
        public static readonly (string Id, string Label)[] StoreCategories = new (string, string)[]
        {
            ("special",  "Special"),
            ("vegetasi", "Vegetation"),
            ("road",     "Roads"),
            ("skin",     "Skins"),
            ("sound",    "Sound"),
            ("ekstra",   "Extras"),
        };
        /// <summary>
        /// Array order sets GroupRank inside a category; labels feed GroupLabel and CategoryHint.
        /// </summary>
        static readonly (string Id, string Label)[] Groups = new[]
        {
            ("pohon", "Trees"),
            ("palem", "Palms"),
            ("vegetasi", "Vegetation"),
            ("langit", "Sky"),
            ("jalan", "Roads"),
            ("bunga", "Flower Fields"),
            ("tanah", "Ground"),
            ("lampu", "Street Lights"),
            ("extras", "Extras"),
            ("reshade", "ReShade Look"),
            ("awanvol", "Volumetric Clouds"),
        };

        // Two tricks, no mapping pack to keep in sync for new mods:
        //  1. img/<id>.jpg – add the real screenshot and it's used.
        //  2. Otherwise the theme's first screenshot is picked by keywords in the name.
        private ImageSource? LoadThumb()
        {
            // An exact img/<id>.jpg wins; otherwise keywords are tried in order. For example, id
            // "Awan_Tebal" becomes "awan_tebal" and, without its own image, matches "awan", giving
            // "langit".
            var name = Info.Id.ToLowerInvariant();
            var header = HasImage(name) ? name
                : name.Contains("sakura") ? "sakura"
                : name.Contains("awan") || name.Contains("langit") || name.Contains("cloud") ? "langit"
                : name.Contains("palem") || name.Contains("sawit") || name.Contains("vegetasi") ? "palem"
                : name.Contains("genangan") || name.Contains("rain") ? "genangan"
                : (string?)null;
            return header == null ? null : Picture("pack://application:,,,/img/" + header + ".jpg", 640);
        }
        internal static ImageSource Picture(string uri, int width)
        {
            var bm = new System.Windows.Media.Imaging.BitmapImage();
            bm.BeginInit();
            bm.UriSource = new Uri(uri);
            // Decoding at a fixed width keeps memory low; height is left unset, so the aspect
            // ratio is kept.
            bm.DecodePixelWidth = width;
            // OnLoad reads the whole image during EndInit, so nothing stays open afterwards.
            bm.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bm.EndInit();
            // A frozen bitmap is immutable and can be used from any thread.
            bm.Freeze();
            return bm;
        }
        static bool HasImage(string name)
        {
            // A missing resource counts as absent whether it shows up as null or as IOException;
            // the stream is disposed at once because only existence matters.
            try { using var s = Application.GetResourceStream(new Uri("pack://application:,,,/img/" + name + ".jpg"))?.Stream; return s != null; }
            catch (IOException) { return false; }
        }
        private ImageSource? _thumb;
        /// <summary>
        /// The ??= only caches a non-null result, so if both sources give null the lookup is
        /// repeated on every read.
        /// </summary>
        public ImageSource? Thumb => _thumb ??= LoadThumb() ?? Gallery.CardFor(Info.Id);

        public Visibility PlaceholderVisibility => Visibility.Visible;
        public bool ActionIsPrimary => !Installed || UpdateAvailable;

        /// <summary>
        /// Below 1 MB the size is shown in whole KB, below 1 GB in whole MB, otherwise in GB with
        /// one decimal. For example, 500 bytes gives "0 KB" and 1,610,612,736 gives "1.5 GB".
        /// </summary>
        internal static string SizeText(long b) => b < 1024L*1024*1024
            ? (b < 1024L*1024 ? $"{b/1024.0:F0} KB" : $"{b/1048576.0:F0} MB")
            : $"{b/1073741824.0:F1} GB";
        public const string AddonId = "partikel";
        public const string AddonParent = "panorama_visual";
        public string Name => IsParentAddon ? "Panorama Visual Particles" : Info.Name;
        public bool IsParentAddon => Info.Id == AddonId;
        private ModItem? _addon;
        public ModItem? Addon
        {
            get => _addon;
            // AddonVisibility depends on the same field, so it is raised too.
            set { _addon = value; Changed(); Changed(nameof(AddonVisibility)); }
        }
        public Visibility AddonVisibility => _addon == null ? Visibility.Collapsed : Visibility.Visible;
        public Visibility BetaVisibility =>
            Info.Id == AddonParent ? Visibility.Visible : Visibility.Collapsed;
        public string Description => IsParentAddon
            ? Info.Description.Replace("Orchard Mods Particles", "Panorama Visual Particles")
            : Info.Description;
        /// <summary>
        /// Uses the first character of the display name, or "?" when the name is empty.
        /// </summary>
        public string Initial => !string.IsNullOrEmpty(Name) ? Name[..1].ToUpperInvariant() : "?";
        public string Version => "v" + Info.Version;
        public string SizeLabel => SizeText(Info.Size);
        public string TitleUpper => Name.ToUpperInvariant();
        /// <summary>
        /// Mapping unknown or null categories to "ekstra" keeps the First call in CategoryLabel
        /// from throwing.
        /// </summary>
        public string CategoryId =>
            StoreCategories.Any(c => c.Id == Info.Category) ? Info.Category : "ekstra";
        public string CategoryLabel => StoreCategories.First(c => c.Id == CategoryId).Label;
        /// <summary>
        /// GroupRank stays between -1 and 99, so categories sort in separate blocks. For example,
        /// "road" (index 2) with group "jalan" (index 4) gives 204, and a theme pack in "road"
        /// gives 199.
        /// </summary>
        public int CategoryRank => Array.FindIndex(StoreCategories, c => c.Id == CategoryId) * 100 + GroupRank;
        /// <summary>
        /// Only "tema" followed by digits counts: "tema2" gives "Tema 2", while "tema" alone or
        /// "temaX" gives no theme.
        /// </summary>
        string? Theme => Info.Groups.Where(g => g.Length > 4 && g.StartsWith("tema") && g[4..].All(char.IsDigit))
            .Select(g => "Tema " + g[4..]).FirstOrDefault();
        string? MainGroup => Info.Groups.FirstOrDefault(g => !g.StartsWith("tema"));
        /// <summary>
        /// Array.Find returns a default tuple with a null Label when no entry matches, so the raw
        /// group id, then "", is used instead.
        /// </summary>
        string? GroupLabel => Array.Find(Groups, c => c.Id == MainGroup).Label ?? MainGroup ?? "";
        /// <summary>
        /// Addons sort last (99) and theme packs first (-1). Known groups use their array index,
        /// and unknown or missing groups use Groups.Length (11).
        /// </summary>
        int GroupRank => Info.IsAddon ? 99 : Theme != null ? -1
            : MainGroup is { } g ? (Array.FindIndex(Groups, c => c.Id == g) is var i && i >= 0 ? i : Groups.Length) : Groups.Length;
        /// <summary>
        /// Whether a mod combines freely is decided by Info.Group being null. Theme packs list the
        /// labels of their non-theme groups, falling back to the raw id.
        /// </summary>
        public string CategoryHint =>
            CategoryLabel + " · " + (Info.Group == null
                ? "Can be combined with any other mod"
                : Theme != null
                    ? Theme + ": one pack for " + string.Join(" + ", Info.Groups.Where(g => !g.StartsWith("tema")).Select(g => Array.Find(Groups, p => p.Id == g).Label ?? g)) + " (installing it replaces those mods)"
                    : GroupLabel + ": only one of these can be installed at a time (installing another replaces it)");

        public ModItem(ModInfo info) => Info = info;

        #region Status
        string? _installedVersion;
        bool _manual, _busy;
        double _progress;
        string _stage = "";
        public CancellationTokenSource? Cts;

        /// <summary>
        /// A null version means not installed; a change also refreshes every status-derived
        /// property.
        /// </summary>
        public string? InstalledVersion { get => _installedVersion; set { _installedVersion = value; Changed(); Refresh(); } }
        // No matching packed and checksummed release: it was put in the folder manually, and
        // we can't tell (or prove) which version it is – so never call it "current".
        public bool Manual { get => _manual; set { _manual = value; Refresh(); } }
        public bool Busy { get => _busy; set { _busy = value; Changed(); Refresh(); } }
        /// <summary>
        /// Progress and Stage raise only their own change, which keeps frequent progress updates
        /// cheap.
        /// </summary>
        public double Progress { get => _progress; set { _progress = value; Changed(); } }
        public string Stage { get => _stage; set { _stage = value; Changed(); } }

        // Changes to this version (manifest "changes"), with a sensible fallback.
        public IReadOnlyList<string> ChangeLines =>
            Info.Changes is { Count: > 0 } ? Info.Changes : new[] { "New version ready" };
        public string UpdateFromTo => "v" + InstalledVersion + " → v" + Info.Version;
        /// <summary>
        /// The month name follows the current culture.
        /// </summary>
        public string UpdatedText => Info.Updated.ToString("dd MMM yyyy");
        public bool Installed => InstalledVersion != null;
        /// <summary>
        /// Any string mismatch counts as an update, so an installed version that differs in either
        /// direction is reported.
        /// </summary>
        public bool UpdateAvailable => Installed && InstalledVersion != Info.Version;

        /// <summary>
        /// Precedence is busy first, then update available, then not installed (manual or not),
        /// then installed.
        /// </summary>
        public string StatusText => Busy ? "Processing"
            : UpdateAvailable ? $"Update available (v{InstalledVersion} → v{Info.Version})"
            : !Installed ? (Manual ? "In mods folder (manual copy)" : "Not installed")
            : "Installed";

        // Short version for the manage list, where rows are narrow and scanned quickly.
        public string ShortStatus => Busy ? "Processing"
            : UpdateAvailable ? "New version"
            : !Installed ? (Manual ? "Manual copy" : "Not installed")
            : "Installed";

        /// <summary>
        /// A manual copy shows the warning brush even when nothing is recorded as installed.
        /// </summary>
        public Brush StatusBrush =>
            (Brush)Application.Current.Resources[UpdateAvailable || Manual ? "Warn" : Installed ? "Ok" : "InkSoft"];

        public string ActionText => Busy ? "Cancel" : UpdateAvailable ? "Update" : Installed ? "Reinstall" : "Install";
        /// <summary>
        /// Remove is also offered for manual copies and is hidden while an operation runs.
        /// </summary>
        public Visibility RemoveVisibility => (Installed || Manual) && !Busy ? Visibility.Visible : Visibility.Collapsed;
        public Visibility ProgressVisibility => Busy ? Visibility.Visible : Visibility.Collapsed;
        public bool CanAct => true;

        private void Refresh()
        {
            // Installed and ActionIsPrimary are listed because they derive from InstalledVersion;
            // a new status-derived property must be added here, or the UI will not refresh it.
            foreach (var p in new[] { nameof(StatusText), nameof(ShortStatus), nameof(StatusBrush), nameof(ActionText),
                nameof(RemoveVisibility), nameof(ProgressVisibility), nameof(CanAct), nameof(Installed), nameof(ActionIsPrimary) })
                Changed(p);
        }
        #endregion

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// When called from a setter, CallerMemberName fills in that property's name.
        /// </summary>
        void Changed([CallerMemberName] string? p = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
