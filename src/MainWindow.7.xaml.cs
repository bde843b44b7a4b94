using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TellaNex;

public partial class MainWindow
{
    /// <summary>Lightbox fade on its opacity: once the animation's done, drop
    /// it off the visual tree so clicks reach the window again.</summary>
    private void LightboxFade_Completed(object a, EventArgs o)
    {
        // The near-zero check leaves the lightbox visible if the fade ended early because a new
        // fade-in took over.
        if (Lightbox.Opacity < 0.01) Lightbox.Visibility = Visibility.Collapsed;
    }

    /// <summary>Relative time text such as "3 minutes ago".</summary>
    internal static string Ago(int n, string unit) => $"{n} {unit}{(n == 1 ? "" : "s")} ago";

    /// <summary>Toast card: title, body, two brushes and an icon.</summary>
    public sealed record Toast(string Title, string Body, Brush Tone, Brush Tint, Geometry Icon);

    /// <summary>One row of the 'Recently changed' list.</summary>
    public record RecentRow(string Title, string When, string Exact);

    private async void InstallBundle_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not BundleItem b) return;
        // Busy mods are left out so a second click doesn't start a mod twice.
        var todo = b.Mods.Where(m => !m.Busy && (!m.Installed || m.UpdateAvailable)).ToList();
        if (todo.Count == 0) { FooterText.Text = b.Name + ": everything is installed and up to date."; return; }
        // Every outstanding mod starts at once and they run side by side; the footer confirmation
        // is skipped here, so InstallItem is called with false so each result can surface on its
        // own.
        await Task.WhenAll(todo.Select(m => InstallItem(m, false)));
    }
}
