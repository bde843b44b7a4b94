using System;
using System.Net.Cache;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TellaNex;

/// <summary>A screenshot for the detail view, optionally paired with a "before" image to compare against.</summary>
public record Shot(ImageSource Image, string Caption, ImageSource? Before = null, string? BeforeLabel = null)
{
    /// <summary>When set, the detail view shows an interactive compare slider.</summary>
    public bool IsCompare => Before != null;
}

/// <summary>
/// Maps mods/bundles to screenshots so a detail view can show "what it actually changes"
/// instead of a metadata page. Falls back to the card image when nothing else exists.
/// </summary>
public static class Gallery
{
    /// <summary>id -> (card, before, after, beforeLabel, afterLabel). When a mod has a before/after pair the detail view
    /// shows it as a drag-to-compare slider over the full image; otherwise it falls back to the single shot.</summary>
    private static readonly Dictionary<string, (string Card, string? Before, string? After, string BeforeLabel, string AfterLabel)> Web = new()
    {
        ["evergreen"]   = ("kartu_evergreen.jpg",   null,                  null,               "",        ""),
        ["sakura"]      = ("kartu_blossom.jpg",     null,                  null,               "",        ""),
        ["crimson"]     = ("kartu_crimson.jpg",     "crimson_sebelum.jpg", "crimson_sesudah.jpg", "Evergreen", "CRIMSON"),
        ["palem_matte"] = ("kartu_tropic.jpg",      "palem_vanilla.jpg",   "palem_matte.jpg",    "GTA",       "Matte Palms"),
        ["tanpa_billboard"] = ("kartu_billboard.jpg", "billboard_sebelum.jpg", "billboard_sesudah.jpg", "GTA", "No Billboards"),
        ["kota_bersih"]     = ("kartu_kota_bersih.jpg", "kota_bersih_sebelum.jpg", "kota_bersih_sesudah.jpg", "GTA", "Clean City"),
        ["lampu_putih"] = ("kartu_lampu_putih.jpg", null,                  null,               "",        ""),
        ["sandy_hijau"] = ("kartu_sandy_hijau.jpg", "sandy_hijau_sebelum.jpg", "sandy_hijau_sesudah.jpg", "GTA", "Bloomvale"),
        ["amberglen"]   = ("kartu_amberglen.jpg",   "amberglen_sebelum.jpg",   "amberglen_sesudah.jpg",   "GTA", "Amberglen"),
        ["kartun"]      = ("kartu_kartun.jpg",      "kartun_sebelum.jpg",      "kartun_sesudah.jpg",      "GTA", "Kartun"),
        ["aether_visual"]   = ("kartu_aether_visual.jpg", "aether_visual_sebelum.jpg", "aether_visual_sesudah.jpg", "Without Aether Visual", "Aether Visual"),
        ["panorama_visual"] = ("kartu_panorama_visual.jpg", "panorama_visual_cerah.jpg", "panorama_visual_hujan.jpg", "Clear", "Rain"),
        ["partikel"] = ("kartu_pj_partikel.jpg", "pj_partikel_vanila.jpg", "pj_partikel_kita.jpg", "GTA", "Particles"),
        ["suara_senjata_v1"]   = ("kartu_pj_senjata_v1.jpg",     null, null, "", ""),
        ["raymarching_clouds"] = ("kartu_raymarching_clouds.jpg", null, null, "", ""),
        ["pj_upscaler"]        = ("kartu_pj_upscaler.jpg",        null, null, "", ""),
        ["jalan_baru"] = ("jalan_baru.jpg", "aspal_sebelum.jpg", "aspal_sesudah.jpg", "GTA", "Fresh Asphalt"),
        ["terracotta"] = ("kartu_terracotta.jpg", null, null, "", ""),
        ["onyx"]       = ("kartu_onyx.jpg", null, null, "", ""),
        ["bloomvale_onyx"] = ("bundle_bloomvale_onyx.jpg", null, null, "", ""),
    };

    /// <summary>
    /// Keyed by file name, not mod id, so two mods that share a file share one BitmapImage. It is
    /// never evicted, and a failed load is not stored, so that file is tried again on the next
    /// call.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Cache = new();

    /// <summary>Full image from the server's mod image folder, cached in memory per file name.</summary>
    private static ImageSource? WebImage(string? file)
    {
        if (file is null) return null;
        if (Cache.TryGetValue(file, out var hit)) return hit;
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // TrimEnd keeps a ServerUrl ending in '/' from producing "//img/mods/".
            bmp.UriSource = new Uri(Local.Settings.ServerUrl.TrimEnd('/') + "/img/mods/" + file);
            // OnLoad reads the whole image when it loads and keeps no stream open on it.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            // CacheIfAvailable lets a reopened detail view take the image from the local request
            // cache instead of fetching it again.
            bmp.UriCachePolicy = new RequestCachePolicy(RequestCacheLevel.CacheIfAvailable);
            bmp.EndInit();
            // Only an image whose setup did not throw is cached. A download that fails later still
            // stays cached as the same object.
            return Cache[file] = bmp;
        }
        catch { return null; }
    }

    public static List<Shot> For(ModItem m)
    {
        var list = new List<Shot>();
        // An unknown id leaves w as the default tuple with all fields null, so every WebImage call
        // returns null and only m.Thumb can appear.
        Web.TryGetValue(m.Info.Id, out var w);
        // The card comes first, so a mod with no card and no Thumb gives an empty list.
        var card = WebImage(w.Card) ?? m.Thumb;
        if (card != null) list.Add(new Shot(card, m.Name));
        var after = WebImage(w.After);
        if (after != null)
        {
            var before = WebImage(w.Before);
            // A compare shot needs both halves. With only "after" and no "before" nothing is
            // added, not a plain shot.
            if (before != null) list.Add(new Shot(after, w.AfterLabel, before, w.BeforeLabel));
        }
        return list;
    }

    public static List<Shot> For(BundleItem b)
    {
        var list = new List<Shot>();
        if (b.Banner != null) list.Add(new Shot(b.Banner, b.Name));
        // Each mod brings its own card and compare pair, so a bundle of 3 mods with a banner gives
        // up to 1 + 3×2 = 7 shots.
        foreach (var m in b.Mods) list.AddRange(For(m));
        return list;
    }

    /// <summary>Catalog card for a mod id, for the checkout list. Null when it isn't in <see cref="Web"/> —
    /// the caller falls back to the bundled icon.</summary>
    public static ImageSource? CardFor(string id) =>
        Web.TryGetValue(id, out var w) ? WebImage(w.Card) : null;
}
