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
    private void LightboxFade_Completed(object sender, EventArgs e)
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
}
