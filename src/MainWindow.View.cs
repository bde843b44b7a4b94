/*
 * Builds the whole window in code rather than in markup. BuildView gives the window its own
 * borderless frame, then fills Root's two rows with the caption strip and with each view or
 * overlay; later children in a cell paint over earlier ones. Each View method styles the window's
 * named elements, nests them with small helpers that hand back the element they were given, and
 * returns the top element. The store, the pages other than the dashboard, the dialogs and the
 * lightbox start collapsed. List rows come from FrameworkElementFactory trees made by F, T, Act,
 * Line and Box, with click and size handlers attached on the factories so every generated row gets
 * them.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;

namespace TellaNex;

/// <summary>
/// The window's view, built in code: every named element of MainWindow.Elements placed once under Root,
/// and an item template for each list the code fills. Called from InitializeComponent before the
/// handlers are wired, so setting the first checked buttons here raises nothing.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The window's size, frame and chrome are set first; the last step fills Root, so every View
    /// method runs once, in the order its result is placed. Each one returns the element that
    /// becomes a child of Root.
    /// </summary>
    private void BuildView()
    {
        Title = "PELSAREX";
        // MinWidth and MinHeight keep the 220-pixel side bar, the 360-pixel search box and the
        // three-column mod grid from being squeezed below a usable width.
        Width = 1280; Height = 800; MinWidth = 1000; MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.White;
        // No system frame: the top strip moves the window and its edges size it; Min, Max and
        // Close are the code's own buttons.
        WindowStyle = WindowStyle.None;
        // CaptionHeight 32 matches the 32-pixel first row that Cells gives Root below, so the
        // whole top strip drags the window. The 6-pixel resize border is the only way to size it
        // once the system frame is gone, and a zero glass frame keeps the system's frame from
        // being drawn around the content.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 32, ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0), UseAeroCaptionButtons = false,
        });

        // MaxIcon is a Path drawn only by its stroke; its brush comes from the "Ink" resource, so
        // it follows the theme like the text beside it.
        MaxIcon.Data = Geometry.Parse("M6 6h12v12H6z");
        MaxIcon.Width = MaxIcon.Height = 24;
        MaxIcon.StrokeThickness = 1.5;
        MaxIcon.SetResourceReference(Shape.StrokeProperty, "Ink");
        // Min, Max and Close sit in one horizontal row, which Dock.Right pins to the right end of
        // the caption strip.
        var chrome = Row(Btn(MinBtn, "—"), Btn(MaxBtn, MaxIcon), Btn(CloseBtn, "✕"));
        // Inside the caption height, WindowChrome would treat clicks as drags; marking the row
        // hit-test visible lets its three buttons receive their own clicks.
        WindowChrome.SetIsHitTestVisibleInChrome(chrome, true);

        // Row 0 is the caption strip; views and overlays share row 1, later ones on top.
        Cells(Root, "32,*", "",
            At(Dockp(Docked(chrome, Dock.Right), Place(Pad(Txt("PELSAREX", 13, true), 10, 0), HorizontalAlignment.Left, VerticalAlignment.Center)), 0),
            At(ViewLogin(), 1), At(ViewStore(), 1), At(ViewOptimize(), 1), At(ViewOffer(), 1),
            At(ViewToasts(), 1), At(ViewLightbox(), 1));
    }

    // --- Sign-in --------------------------------------------------------------

    private UIElement ViewLogin()
    {
        // Both sign-in pictures get the same setup. Each one's own transform is centred by the
        // 0.5, 0.5 origin, so any scale applied to it later grows from the middle and not from the
        // top left corner.
        foreach (var (img, z) in new[] { (LoginBack, LoginBackZ), (LoginFront, LoginFrontZ) })
        {
            img.Stretch = Stretch.UniformToFill;
            img.RenderTransformOrigin = new Point(.5, .5);
            img.RenderTransform = z;
        }
        // FillBars expects each bar to be a Grid whose second child is the fill Border.
        LoginBars.ItemsPanel = ItemsIn(F<UniformGrid>([UniformGrid.RowsProperty, 1]));
        // Each bar is 14 pixels high but its two Borders only 4, so the hand cursor and clicks
        // cover a taller strip. The Transparent background is what makes the empty part of the
        // Grid hit-testable, and Tag carries the bound item for LoginBar_Click.
        var bar = F<Grid>([TagProperty, new Binding(), HeightProperty, 14.0, MarginProperty, new Thickness(3, 0, 3, 0),
                Panel.BackgroundProperty, Brushes.Transparent, CursorProperty, Cursors.Hand],
            F<Border>([HeightProperty, 4.0, Border.BackgroundProperty, new Res("LineStrong")]),
            F<Border>([HeightProperty, 4.0, Border.BackgroundProperty, new Res("Accent")]));
        // Adding the handler on the factory attaches it to every bar the template produces, not
        // only to one.
        bar.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(LoginBar_Click));
        LoginBars.ItemTemplate = Tpl(bar);

        // LoginBack is added before LoginFront, so the front picture covers the back one in the
        // shared cell. The white caption band with the bars is added last and docks to the bottom
        // over both, and ClipToBounds keeps any scaled picture inside the grid.
        var pictures = Cells(new Grid { ClipToBounds = true }, "", "", LoginBack, LoginFront,
            Place(new Border { Background = Brushes.White, Padding = new Thickness(12), Child = Col(LoginBars, Soft(Txt("", 12, t: LoginCaption))) },
                HorizontalAlignment.Stretch, VerticalAlignment.Bottom));
        // The Track brush shows through wherever neither picture has loaded or covers the grid.
        pictures.SetResourceReference(Panel.BackgroundProperty, "Track");

        KeyBox.FontSize = 15;
        KeyField.BorderThickness = new Thickness(1);
        KeyField.SetResourceReference(Border.BorderBrushProperty, "LineStrong");
        // The Paste button is docked first and right, so the hinted key box, as the DockPanel's
        // last child, fills the rest of the field.
        KeyField.Child = Dockp(Docked(Btn(KeyPasteBtn, "Paste"), Dock.Right), Hinted(KeyBox, KeyHint, "Your 24-character license key"));
        LoginMsgBox.Padding = new Thickness(10);
        // LoginMsg is painted with the "Bad" resource; its box starts collapsed in the form below
        // until the code shows it.
        LoginMsgBox.Child = Tone(Txt("", t: LoginMsg), "Bad");
        LoginCard.Padding = new Thickness(28);
        LoginCard.Width = 400;
        // The form's order is its top-to-bottom order. KeyOk and LoginMsgBox start collapsed, so
        // until they are shown the card holds only the title, hint, field and buttons.
        var form = Col(
            Txt("Sign in", 24, true),
            Soft(Txt("Enter the license key you got with your purchase.")),
            Row(Txt("License key", 13, true), Tone(Txt(" ✓ looks right", t: Hide(KeyOk)), "Ok")),
            KeyField,
            Btn(LoginBtn, "Sign in", "BtnPrimary"),
            Hide(LoginMsgBox),
            Soft(Txt("No key yet?")),
            Btn(GetLicenseBtn, "Get a license", "BtnOutline"));
        // This runs after Btn and Hide have set their own margins, so every child, buttons
        // included, ends with the same 4-pixel gap above and below. Every child of this form is a
        // FrameworkElement, so the cast holds.
        foreach (FrameworkElement e in form.Children) e.Margin = new Thickness(0, 4, 0, 4);
        LoginCard.Child = form;
        // The shake transform sits on the host and not on LoginCard, so moving it shifts the
        // centred card without touching the card's own layout.
        LoginCardHost.RenderTransform = LoginShake;
        Fill(LoginCardHost, Place(LoginCard, HorizontalAlignment.Center, VerticalAlignment.Center));
        // Two equal star columns split the sign-in view in half: pictures on the left, the centred
        // card on the right.
        return Cells(LoginView, "", "*,*", At(pictures, 0), At(LoginCardHost, 0, 1));
    }

    // --- Store: side bar, top bar, pages and play bar --------------------------------

    private UIElement ViewStore()
    {
        // Round turns the avatar text into a 40-pixel accent circle (corner radius 20); AvatarText
        // is named so the code can later write the initials into it.
        var avatar = Round(Txt("", 16, true, t: AvatarText), 40);
        // The account button's content is the avatar beside a column of name and expiry;
        // HorizontalContentAlignment then pulls that content to the left edge of the side bar.
        Btn(AccountBtn, Row(avatar, Col(Txt("", 13, true, t: OwnerText), Soft(Txt("", 11, t: ExpiryText)))));
        AccountBtn.HorizontalContentAlignment = HorizontalAlignment.Left;

        // The array order is also the order in NavStack below, which is what an offset taken from
        // NavStack counts through.
        var nav = new[] { (NavDashboard, "Dashboard"), (NavMods, "Mods"), (NavDownloads, "Downloads"), (NavGames, "Games"),
                          (NavOptimize, "Optimize PC"), (NavSettings, "Settings"), (NavHelp, "Help") };
        foreach (var (r, label) in nav)
        {
            // All seven buttons share the "nav" group, so checking one unchecks the rest; only
            // Dashboard starts checked, matching the dashboard being the one page left visible.
            Radio(r, label, "nav", on: r == NavDashboard);
            r.Height = 36; r.Margin = new Thickness(12, 0, 0, 0);
        }
        // These two replace the plain label that Radio set with a row holding the label and a
        // badge; both badges start collapsed until the code has a count to show.
        NavMods.Content = Row(Txt("Mods"), Badge(ModsBadge, ModsBadgeText, "Warn"));
        NavDownloads.Content = Row(Txt("Downloads"), Badge(DownloadsBadge, DownloadsBadgeText, "Accent"));
        // The pill sits behind the checked button; SlidePill moves it by the button's offset in NavStack.
        NavPill.Height = 36;
        // The pill is as tall as one nav button (36) and is anchored at the top, so moving it down
        // by a button's offset lines it up exactly behind that button.
        NavPill.VerticalAlignment = VerticalAlignment.Top;
        NavPill.SetResourceReference(Border.BackgroundProperty, "Track");
        NavPill.RenderTransform = NavPillT;
        // NavStack is added after NavPill into the same cell, so the buttons draw on top of the
        // pill.
        Fill(NavStack, NavDashboard, NavMods, NavDownloads, NavGames, NavOptimize, NavSettings, NavHelp);
        var side = Col(AccountBtn, Cells(new Grid { Margin = new Thickness(0, 12, 0, 0) }, "", "", NavPill, NavStack));
        // Only the right edge gets a 1-pixel line, dividing the side bar from the pages.
        var sideBox = new Border { Child = side, Padding = new Thickness(8), BorderThickness = new Thickness(0, 0, 1, 0) };
        sideBox.SetResourceReference(Border.BorderBrushProperty, "Track");

        var search = new Border { Width = 360, BorderThickness = new Thickness(1), Margin = new Thickness(4),
            Child = Hinted(TopSearch, TopSearchHint, "Search mods (Ctrl+K)") };
        search.SetResourceReference(Border.BorderBrushProperty, "LineStrong");
        Btn(BellBtn, Row(Txt("Updates"), Badge(BellBadge, BellBadgeText, "Warn")));
        // The updates button is docked right; the search box, as the last child, takes the rest
        // but stays left-aligned at its own 360-pixel width.
        var top = Dockp(Docked(BellBtn, Dock.Right), Place(search, HorizontalAlignment.Left, VerticalAlignment.Center));
        top.Margin = new Thickness(12, 4, 12, 4);

        // Rows are the top bar, the pages and the play bar. Every page shares row 1 and all but
        // the dashboard start collapsed, so showing a page means collapsing the others. The play
        // bar alone uses row 2 and starts collapsed too.
        var main = Cells(new Grid(), "Auto,*,Auto", "",
            At(top, 0), At(ViewDashboard(), 1), At(Hide(ViewMods()), 1), At(Hide(ViewGames()), 1), At(Hide(ViewSettings()), 1),
            At(Hide(ViewAccount()), 1), At(Hide(ViewPlayBar()), 2), At(Hide(ViewDownloads()), 1), At(Hide(ViewHelp()), 1));
        // The whole store starts collapsed behind the sign-in view; its grid gives the side bar a
        // fixed 220 pixels and the pages the rest.
        return Hide(Cells(StoreView, "", "220,*", At(sideBox, 0), At(main, 0, 1)));
    }

    private UIElement ViewDashboard()
    {
        // UniformToFill crops the hero picture to cover the 280-pixel banner, and the centred
        // origin makes any scale on DashHeroZ grow from the middle.
        DashHeroImg.Stretch = Stretch.UniformToFill;
        DashHeroImg.RenderTransformOrigin = new Point(.5, .5);
        DashHeroImg.RenderTransform = DashHeroZ;
        // The greeting card has its own white background, so its text stays readable over whatever
        // part of the picture lies under it at the bottom left.
        var hello = new Border { Background = Brushes.White, Padding = new Thickness(16), Margin = new Thickness(16),
            Child = Col(Soft(Txt("", t: DashHello)), Txt("", 20, true, t: DashPlayTitle), Txt("", t: DashPlayText),
                Row(Btn(DashPlayBtn, "Play FiveM", "BtnPrimary"), Btn(DashPrepareBtn, "Prepare mods only", "BtnOutline"))) };
        DashHero.Height = 280;
        DashHero.Margin = new Thickness(8);
        DashHero.SetResourceReference(Border.BackgroundProperty, "Track");
        // Picture, greeting and caption share one cell: the picture first and underneath, the
        // greeting at the bottom left, the caption at the bottom right.
        DashHero.Child = Cells(new Grid(), "", "", DashHeroImg,
            Place(hello, HorizontalAlignment.Left, VerticalAlignment.Bottom),
            Place(new Border { Background = Brushes.White, Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(16),
                Child = Soft(Txt("", 11, t: DashHeroCaption)) }, HorizontalAlignment.Right, VerticalAlignment.Bottom));

        // DashPills is laid out as a single 48-pixel row, so its items share the width equally.
        DashPills.Rows = 1;
        DashPills.Height = 48;
        // The install count starts as "0"; the total sits beside it, padded 6 pixels left and
        // aligned to the bottom so it lines up with the base of the large number.
        var stats = Card(Col(Soft(Txt("Installed mods")), Row(Txt("0", 32, true, t: DashInstalled),
            Place(Pad(Soft(Txt("", 14, t: DashTotal)), 6, 0), HorizontalAlignment.Left, VerticalAlignment.Bottom)), DashPills));

        UpdatesList.ItemTemplate = Tpl(UpdateRow());
        // The Update all button and the count badge both start collapsed, so an empty update list
        // shows only its heading and the up-to-date text.
        var updates = Card(Col(
            Dockp(Docked(Hide(Btn(UpdateAllBtn, "Update all", "BtnPrimary")), Dock.Right),
                Row(Txt("Updates", 16, true), Badge(UpdatesCountChip, UpdatesCount, "Warn"))),
            Fill(UpdatesEmpty, Soft(Txt("Every installed mod is up to date."))),
            UpdatesList));

        DiscoverList.ItemTemplate = Tpl(DiscoverRow());
        // Card styles the named DiscoverCard in place rather than making a new Border, so the code
        // can reach that card by name later.
        Card(Col(Dockp(Docked(Btn(DiscoverHelpBtn, "All mods"), Dock.Right), Txt("Discover", 16, true)), DiscoverList), DiscoverCard);
        RecentList.ItemTemplate = Tpl(RecentRowTpl());
        // The Downloads button here is only a link to the downloads page; RecentEmpty is named so
        // the code can show or hide the empty-list text.
        var recent = Card(Col(Dockp(Docked(Btn(SeeAllBtn, "Downloads"), Dock.Right), Txt("Recently installed", 16, true)),
            Soft(Txt("Nothing installed yet.", t: RecentEmpty)), RecentList));

        // Dashboard_Visible animates each Border here, and each child of a Grid row.
        DashboardView.Content = Fill(new StackPanel { Margin = new Thickness(8) }, DashHero,
            Cells(new Grid(), "", "*,*", At(stats, 0), At(updates, 0, 1)),
            Cells(new Grid(), "", "*,*", At(DiscoverCard, 0), At(recent, 0, 1)));
        // DashboardView is a content control, so its one child is the scrolling stack of hero and
        // two card rows set above.
        return DashboardView;
    }

    private UIElement ViewMods()
    {
        // The mods search box sits inside a bordered Border, since Hinted clears the box's own
        // border.
        var search = new Border { Width = 320, BorderThickness = new Thickness(1), Margin = new Thickness(6),
            Child = Hinted(SearchBox, SearchHint, "Search by name or description") };
        search.SetResourceReference(Border.BorderBrushProperty, "LineStrong");
        // The three filter buttons share the "filter" group and carry "all", "installed" and "new"
        // in Tag, so one handler can tell them apart by Tag; All starts checked.
        var filters = Row(Radio(FilterAll, "All", "filter", "all", true), Radio(FilterInstalled, "Installed", "filter", "installed"),
            Radio(FilterOther, "New", "filter", "new"), search);

        // The six chips take their labels and Tag ids from the first six ModItem.StoreCategories,
        // so that list must hold at least six entries or the loop at 346 throws.
        var chips = new[] { CatChip1, CatChip2, CatChip3, CatChip4, CatChip5, CatChip6 };
        Fill(CategoryChips, Radio(CatAll, "All", "cat", "all", true));
        for (int i = 0; i < chips.Length; i++)
            Fill(CategoryChips, Radio(chips[i], ModItem.StoreCategories[i].Label, "cat", ModItem.StoreCategories[i].Id));
        // Bundles joins the same "cat" group as the category chips, so choosing it unchecks any
        // category and the reverse.
        Fill(CategoryChips, Radio(TabBundles, "Bundles", "cat", "bundles"));

        // The Clear filters button is placed top-left so it keeps its own width instead of
        // stretching across the box.
        Fill(EmptyBox, Txt("", 16, true, t: EmptyText), Soft(Txt("Try another word, or show every category.", t: EmptyHint)),
            Place(Btn(EmptyClear, "Clear filters"), HorizontalAlignment.Left, VerticalAlignment.Top));
        EmptyBox.Margin = new Thickness(8, 24, 8, 24);

        // The mod cards are laid out three to a row; the panel is made from a template, so
        // ModGrid_Loaded is the way the code gets hold of it once it exists.
        var grid = F<UniformGrid>([UniformGrid.ColumnsProperty, 3]);
        grid.AddHandler(LoadedEvent, new RoutedEventHandler(ModGrid_Loaded));
        ModList.ItemsPanel = ItemsIn(grid);
        ModList.ItemTemplate = Tpl(ModCard());
        // ModScroll is a panel holding ModList; BundlesView, the empty box and the grid share the
        // page's column and only some are visible at a time.
        Fill(ModScroll, ModList);
        BundleList.ItemTemplate = Tpl(BundleCard());
        Fill(BundlesView, Soft(Txt("No bundles for your account yet.", t: BundlesEmpty)), BundleList);

        // The page column reads top to bottom: filters, category chips, the collapsed empty box,
        // the mod grid and the collapsed bundle list.
        ModsView.Content = Col(filters, CategoryChips, Hide(EmptyBox), ModScroll, Hide(BundlesView));
        ModsView.Padding = new Thickness(12);
        return ModsView;
    }

    private UIElement ViewGames()
    {
        GameList.ItemTemplate = Tpl(GameRow());
        GamesView.Padding = new Thickness(20);
        // The heading block is docked to the top; the ScrollViewer, added last, fills the
        // remaining height so a long game list scrolls under a fixed heading.
        GamesView.Child = Dockp(
            Docked(Col(Txt("Games", 22, true), Soft(Txt("Games found on this PC. Play closes heavy background apps if you agree and boosts the game once it runs.")),
                Txt("", t: GamesMsg)), Dock.Top),
            new ScrollViewer { Content = GameList, Margin = new Thickness(0, 12, 0, 0) });
        return GamesView;
    }

    private UIElement ViewSettings()
    {
        // A 10-pixel dot sits left of FiveMText; its colour is left for the code that reports
        // FiveM's state.
        FiveMDot.Width = FiveMDot.Height = 10;
        FiveMDot.Margin = new Thickness(0, 0, 8, 0);
        SettingsView.Padding = new Thickness(20);
        // The whole settings column sits in a ScrollViewer, so it stays reachable when the window
        // is at its minimum height.
        SettingsView.Child = new ScrollViewer { Content = Col(
            Txt("Settings", 22, true),
            Pad(Txt("FiveM mods folder", 14, true), 0, 12), Txt("", t: FolderText), Place(Btn(FolderBtn, "Change folder"), HorizontalAlignment.Left, VerticalAlignment.Top),
            Pad(Txt("FiveM", 14, true), 0, 12), Row(Place(FiveMDot, HorizontalAlignment.Left, VerticalAlignment.Center), Txt("", t: FiveMText)),
            Pad(Txt("Mods", 14, true), 0, 12),
            Row(Btn(RefreshBtn, "Reload mod list"), Btn(UninstallAllBtn, "Uninstall all mods", "BtnOutline")),
            Pad(Txt("Account", 14, true), 0, 12), Place(Btn(SettingsLogoutBtn, "Sign out"), HorizontalAlignment.Left, VerticalAlignment.Top)) };
        return SettingsView;
    }

    private UIElement ViewAccount()
    {
        // FillAccount paints the day count white unless it runs low, so it sits on the accent colour.
        var days = new TextBlock { FontSize = 28, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };
        // The day count and its unit are two Runs in one TextBlock, so the code can change the
        // number and the word separately while they stay on one line.
        days.Inlines.Add(AccDays);
        days.Inlines.Add(AccDaysUnit);
        var daysBox = new Border { Child = days, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 8, 0, 4) };
        daysBox.SetResourceReference(Border.BackgroundProperty, "Accent");
        var installed = new TextBlock { FontSize = 16 };
        // AccInstalled and AccOf are filled by the code; the fixed " mods installed" Run closes
        // the sentence.
        installed.Inlines.Add(AccInstalled);
        installed.Inlines.Add(AccOf);
        installed.Inlines.Add(new Run(" mods installed"));
        // The account's mod list reuses the row template of the dashboard's recent list, so both
        // show the same fields.
        AccMods.ItemTemplate = Tpl(RecentRowTpl());

        AccountView.Padding = new Thickness(20);
        AccountView.Content = Col(
            Row(Round(Txt("", 20, true, t: AccAvatar), 56), Col(Txt("", 22, true, t: AccName), Txt("", 13, true, t: AccState))),
            Place(daysBox, HorizontalAlignment.Left, VerticalAlignment.Top), Soft(Txt("", t: AccUntil)),
            Place(Btn(AccRenew, "Renew", "BtnOutline"), HorizontalAlignment.Left, VerticalAlignment.Top),
            Card(Col(installed, Row(Soft(Txt("Space used: ")), Txt("", t: AccSpace)), Row(Soft(Txt("Updates waiting: ")), Txt("", t: AccUpdates)),
                Place(Btn(AccHelpModsBtn, "Open Mods"), HorizontalAlignment.Left, VerticalAlignment.Top))),
            Card(Col(Txt("Your mods", 16, true), Soft(Txt("No mods installed yet.", t: AccModsEmpty)), AccMods)),
            Card(Col(Row(Soft(Txt("This PC: ")), Txt("", t: AccPc)), Row(Soft(Txt("App version: ")), Txt("", t: AccVersion)))),
            Row(Btn(AccPolicyBtn, "Privacy policy"), Btn(AccMailBtn, "Email support"), Btn(AccLogoutBtn, "Sign out")));
        return AccountView;
    }

    private UIElement ViewPlayBar()
    {
        PlayDot.Width = PlayDot.Height = 10;
        PlayDot.Margin = new Thickness(0, 0, 10, 0);
        // UpdatePlayBar hands PlayDl the first active download as its DataContext.
        var dl = new TextBlock();
        // Fmt joins two paths of the DataContext into one text, for example a Name of "Cars" and a
        // PercentText of "40%" show as "Cars · 40%".
        dl.SetBinding(TextBlock.TextProperty, Fmt("{0} · {1}", "Name", "PercentText"));
        PlayBar.Padding = new Thickness(12, 6, 12, 6);
        PlayBar.BorderThickness = new Thickness(0, 1, 0, 0);
        PlayBar.SetResourceReference(Border.BorderBrushProperty, "Track");
        // The download link and the two buttons are docked right; the status dot with title and
        // footer fills the left. PlayDl starts collapsed.
        PlayBar.Child = Dockp(
            Docked(Row(Hide(Btn(PlayDl, dl)), Btn(PlayPrepareBtn, "Prepare mods", "BtnOutline"), Btn(PlayFiveMBtn, "Play FiveM", "BtnPrimary")), Dock.Right),
            Row(Place(PlayDot, HorizontalAlignment.Left, VerticalAlignment.Center), Col(Txt("", 13, true, t: PlayTitle), Soft(Txt("", 12, t: FooterText)))));
        return PlayBar;
    }

    private UIElement ViewDownloads()
    {
        // Each of the three lists gets its own row template: active downloads, installed mods and
        // past downloads.
        ActiveDownloads.ItemTemplate = Tpl(ActiveRow());
        InstalledDownloads.ItemTemplate = Tpl(InstalledRowTpl());
        HistoryDownloads.ItemTemplate = Tpl(HistoryRow());
        Fill(DownloadsEmpty, Txt("No downloads yet", 18, true), Soft(Txt("Mods you install show here while they download, and afterwards.")),
            Place(Btn(DownloadsBrowseBtn, "Browse mods", "BtnPrimary"), HorizontalAlignment.Left, VerticalAlignment.Top));
        // The empty-state panel is centred in the page and shares a cell with the scroll area, so
        // the code shows one or the other.
        Place(DownloadsEmpty, HorizontalAlignment.Center, VerticalAlignment.Center);
        // The Clear history button is docked right in the header with the "History" title added
        // after it.
        Fill(HistoryHeader, Docked(Btn(DownloadsClearBtn, "Clear history"), Dock.Right), Txt("History", 16, true));
        // InstalledCard and HistoryCard are named Borders given the card look in place, so the
        // code can hide either section as a whole.
        DownloadsScroll.Content = Col(Txt("Downloads", 22, true), ActiveDownloads,
            Card(Col(Txt("", 16, true, t: InstalledHeader), InstalledDownloads), InstalledCard),
            Card(Col(HistoryHeader, HistoryDownloads), HistoryCard));
        DownloadsView.Padding = new Thickness(20);
        DownloadsView.Child = Cells(new Grid(), "", "", DownloadsEmpty, DownloadsScroll);
        return DownloadsView;
    }

    private UIElement ViewHelp()
    {
        HelpView.Padding = new Thickness(20);
        // The help page is static text in a ScrollViewer; its buttons only lead to other pages or
        // contacts.
        HelpView.Child = new ScrollViewer { Content = Col(
            Txt("Help", 22, true),
            Row(Btn(HelpModsBtn, "Mods"), Btn(HelpOptimizeBtn, "Optimize PC")),
            Card(Col(Txt("Mods", 16, true),
                Txt("Install, update and remove mods in Mods. Installs run with FiveM closed. Your mods go into FiveM's mods folder when you press Play and leave it again when FiveM closes."),
                Place(Btn(HelpModsCardBtn, "Open Mods"), HorizontalAlignment.Left, VerticalAlignment.Top))),
            Card(Col(Txt("Optimize PC", 16, true),
                Txt("Clears cache and temp files and tunes Windows for games; Undo puts the settings back. PC Check, Scan PC and Benchmark only read and measure."),
                Place(Btn(HelpOptimizeCardBtn, "Open Optimize PC"), HorizontalAlignment.Left, VerticalAlignment.Top))),
            Row(Btn(HelpPolicyBtn, "Privacy policy"), Btn(HelpMailBtn, "Email support"))) };
        return HelpView;
    }

    // --- Overlays ---------------------------------------------------------------

    private UIElement ViewOptimize()
    {
        // SetProgress sizes OptProgress against its parent, the track.
        OptProgress.HorizontalAlignment = HorizontalAlignment.Left;
        // OptProgress is left-aligned inside the 4-pixel track, so a width set on it grows from
        // the left like a progress bar over the Track brush.
        OptProgress.SetResourceReference(Border.BackgroundProperty, "Accent");
        var track = new Border { Height = 4, Margin = new Thickness(0, 8, 0, 8), Child = OptProgress };
        track.SetResourceReference(Border.BackgroundProperty, "Track");

        // Both bars are one-row grids, so their buttons share the width equally.
        BenchBar.Rows = ScanBar.Rows = 1;
        // The two measure buttons carry which measurement they start in Tag, so they can share one
        // click handler.
        BenchBeforeBtn.Tag = "Before";
        BenchAfterBtn.Tag = "After";
        Fill(BenchBar, Btn(BenchBeforeBtn, "Measure before"), Btn(BenchAfterBtn, "Measure after"), Btn(BenchClearBtn, "Clear results"));
        Fill(ScanBar, Btn(ScanOpenBtn, "Open folder"), Btn(ScanDefenderBtn, "Scan with Defender"), Btn(ScanQuarantineBtn, "Quarantine"), Btn(ScanUndoBtn, "Undo quarantine"));
        // DrawBenchGraph gives X as 0..1 and Y in a 200-high frame; Fill stretches each line to the box.
        BenchLineBefore.SetResourceReference(Shape.StrokeProperty, "LineStrong");
        BenchLineAfter.SetResourceReference(Shape.StrokeProperty, "Accent");
        // Both graph lines get a 2-pixel stroke and Stretch.Fill, so a line's points are scaled to
        // the box whatever frame its points are given in.
        foreach (var l in new[] { BenchLineBefore, BenchLineAfter }) { l.Stretch = Stretch.Fill; l.StrokeThickness = 2; }
        BenchGraphBox.Height = 140;
        BenchGraphBox.Padding = new Thickness(8);
        BenchGraphBox.BorderThickness = new Thickness(1);
        BenchGraphBox.SetResourceReference(Border.BorderBrushProperty, "Track");
        // The two lines share one cell, with the after line drawn over the before line, and a
        // small legend in the matching colours at the top right.
        BenchGraphBox.Child = Cells(new Grid(), "", "", BenchLineBefore, BenchLineAfter,
            Place(Row(Tone(Txt("Before  ", 11), "LineStrong"), Tone(Txt("After", 11), "Accent")), HorizontalAlignment.Right, VerticalAlignment.Top));

        AdvBorder.Padding = ScanOpts.Padding = new Thickness(8);
        // HvciBox starts collapsed inside the advanced box; AdvCpu is a named text below the
        // advanced check for the code to fill.
        AdvBorder.Child = Col(Check(AdvBox, "Advanced boost (asks for admin): services, telemetry, hibernate, core parking, NVIDIA profile"),
            Soft(Txt("", 12, t: AdvCpu)), Hide(Check(HvciBox, "Also turn off memory integrity (needs a restart)")));
        ScanOpts.Child = Row(Check(ScanDeep, "Deep scan"), Check(ScanOnline, "Check files online (sends file hashes to the store)"));
        // Keying each template by item type lets OptList hold OptStep and ScanRow items together:
        // each item gets the template of its own type, and only scan rows get the check box.
        OptList.Resources.Add(new DataTemplateKey(typeof(OptStep)), Tpl(StepRow(false)));
        OptList.Resources.Add(new DataTemplateKey(typeof(ScanRow)), Tpl(StepRow(true)));

        // DockPanel docks in child order: title, track, subtitle, tool buttons and the collapsed
        // bench and scan parts take the top, the run buttons and options the bottom, and the
        // ScrollViewer, last, fills what remains between them.
        var card = Dockp(
            Docked(Dockp(Docked(Btn(OptCloseBtn, "✕"), Dock.Right), Txt("", 22, true, t: OptTitle)), Dock.Top),
            Docked(track, Dock.Top), Docked(Soft(Txt("", t: OptSub)), Dock.Top),
            Docked(Fill(new WrapPanel(), Btn(OptUndoBtn, "Undo"), Btn(CheckBtn, "PC Check"), Btn(ScanBtn, "Scan PC"), Btn(BenchBtn, "Benchmark"),
                Btn(ClearCacheBtn, "Clear FiveM cache"), Btn(BloatBtn, "Remove bloatware")), Dock.Top),
            Docked(Hide(BenchBar), Dock.Top), Docked(Hide(ScanBar), Dock.Top), Docked(Hide(BenchGraphBox), Dock.Top),
            Docked(Col(Row(Btn(OptRunBtn, "Optimize now", "BtnPrimary"), Hide(Btn(ScanRunBtn, "Scan now", "BtnPrimary"))),
                Txt("", 12, t: OptMsg), AdvBorder, Hide(ScanOpts)), Dock.Bottom),
            new ScrollViewer { Content = OptList, Margin = new Thickness(0, 8, 0, 8) });
        // Overlay dims the view behind and starts collapsed; the card is a centred 780-pixel
        // dialog.
        return Overlay(OptimizeView, Dialog(card, 780));
    }

    private UIElement ViewOffer()
    {
        // OfferImg is a brush, painted as the background of a Border so it crops to the 200-pixel
        // picture area.
        OfferImg.Stretch = Stretch.UniformToFill;
        // The close button sits in the same cell as the picture, over its top right corner.
        var pic = Cells(new Grid { Height = 200 }, "", "", new Border { Background = OfferImg },
            Place(Btn(OfferCloseBtn, "✕"), HorizontalAlignment.Right, VerticalAlignment.Top));
        var body = Col(pic, Pad(Soft(Txt("", 12, t: OfferFor)), 0, 8), Txt("", 20, true, t: OfferName), Txt("", t: OfferDesc), Soft(Txt("", 12, t: OfferMeta)),
            Place(Row(Btn(OfferNoBtn, "No thanks", "BtnOutline"), Btn(OfferYes, "Add", "BtnPrimary")), HorizontalAlignment.Right, VerticalAlignment.Top));
        // The offer shares the dimmed overlay style with Optimize, with a narrower 480-pixel
        // dialog.
        return Overlay(OfferView, Dialog(body, 480));
    }

    private UIElement ViewToasts()
    {
        // Toasts stack from the bottom right over every view, since this host is added to Root
        // after the views.
        ToastHost.ItemTemplate = Tpl(ToastCard());
        ToastHost.Margin = new Thickness(16);
        return Place(ToastHost, HorizontalAlignment.Right, VerticalAlignment.Bottom);
    }

    private UIElement ViewLightbox()
    {
        Lightbox.Background = new SolidColorBrush(Color.FromArgb(0xF0, 0x10, 0x12, 0x16));
        // Focusable lets the lightbox take keyboard focus when it is shown.
        Lightbox.Focusable = true;
        // The foreground is set as an inherited value, so every text inside the lightbox draws
        // white unless it sets its own colour.
        TextElement.SetForeground(Lightbox, Brushes.White);
        // The zoom controls and close button are docked right; title and caption fill the rest of
        // the bar.
        var bar = Dockp(
            Docked(Row(Btn(LbZoomOutBtn, "−"), Place(Pad(Txt("100%", t: LbZoomText), 6, 0, 6), HorizontalAlignment.Left, VerticalAlignment.Center),
                Btn(LbZoomInBtn, "+"), Btn(LbFitBtn, "Fit"), Btn(LbCloseBtn, "✕")), Dock.Right),
            Pad(Col(Txt("", 16, true, t: LbTitle), Txt("", 12, t: LbCaption)), 12, 4));

        // The divider parts are laid out in LbAfter's box: LbPair shrinks to the picture.
        LbAfter.Stretch = LbBefore.Stretch = Stretch.Uniform;
        LbLine.Width = 2;
        LbLine.Fill = Brushes.White;
        // A 38-pixel square with corner radius 19 (half its side) is drawn as a white circle on
        // the divider line.
        LbKnob.Width = LbKnob.Height = 38;
        LbKnob.CornerRadius = new CornerRadius(19);
        LbKnob.Background = Brushes.White;
        Fill(LbDivider, LbLine, LbKnob);
        // The same loop styles both labels: half-transparent dark box, padding and a named text.
        // The before label is placed top-left, the after label top-right.
        foreach (var (tag, text, h) in new[] { (LbBeforeTag, LbBeforeText, HorizontalAlignment.Left), (LbAfterTag, LbAfterText, HorizontalAlignment.Right) })
        {
            tag.Background = new SolidColorBrush(Color.FromArgb(0xB0, 0, 0, 0));
            tag.Padding = new Thickness(8, 3, 8, 3);
            tag.Margin = new Thickness(10);
            tag.Child = Txt("", 12, t: text);
            Place(tag, h, VerticalAlignment.Top);
        }
        // LbSlide moves the whole pair, pictures, divider and labels together.
        LbPair.RenderTransform = LbSlide;
        // Child order is z-order: LbAfter at the back, LbBefore over it, then the divider and both
        // labels on top.
        Fill(Place(LbPair, HorizontalAlignment.Center, VerticalAlignment.Center), LbAfter, LbBefore, LbDivider, LbBeforeTag, LbAfterTag);
        // Scale then pan, both from the top left corner: SetZoom's sums rely on that order.
        LbContent.RenderTransform = new TransformGroup { Children = { LbScale, LbPan } };
        // LbContent carries the zoom and pan transforms, so the pair inside is scaled and moved as
        // one.
        Fill(LbContent, LbPair);
        // A transparent background makes the stage hit-testable over its empty area, so mouse
        // input reaches it outside the picture too.
        LbStage.Background = Brushes.Transparent;
        // ClipToBounds keeps a zoomed picture from spilling over the title bar and the strip.
        LbStage.ClipToBounds = true;
        // The offline text is added first, under the content; the previous and next buttons come
        // last, so they stay clickable over the picture.
        Fill(LbStage, Place(Txt("", t: LbOffline), HorizontalAlignment.Center, VerticalAlignment.Center), LbContent,
            Place(Btn(LbPrev, "‹"), HorizontalAlignment.Left, VerticalAlignment.Center),
            Place(Btn(LbNext, "›"), HorizontalAlignment.Right, VerticalAlignment.Center));

        // The 82-pixel strip holds the 54-pixel thumbnails with room for the horizontal scroll bar
        // it shows when the row overflows.
        LbStrip.Height = 82;
        LbStrip.Background = Brushes.Transparent;
        ScrollViewer.SetHorizontalScrollBarVisibility(LbStrip, ScrollBarVisibility.Auto);
        LbStrip.ItemsPanel = ItemsIn(F<StackPanel>([StackPanel.OrientationProperty, Orientation.Horizontal]));
        // Each thumbnail binds to its item's Image and is cropped to 96 by 54.
        LbStrip.ItemTemplate = Tpl(Pic("Image", 96, 54));
        // Rows are the bar, the stage that takes all remaining height, and the strip; the lightbox
        // starts collapsed.
        return Hide(Cells(Lightbox, "Auto,*,Auto", "", At(bar, 0), At(LbStage, 1), At(LbStrip, 2)));
    }

    // --- Item templates ---------------------------------------------------------

    private FrameworkElementFactory ModCard()
    {
        // The photo keeps the 960:420 shape through Pic_Size; letting go on it opens the lightbox.
        var photo = F<Grid>([TagProperty, new Binding(), Panel.BackgroundProperty, new Res("Track"), CursorProperty, Cursors.Hand, ClipToBoundsProperty, true],
            F<TextBlock>([TextBlock.TextProperty, new Binding("Initial"), TextBlock.FontSizeProperty, 40.0, HorizontalAlignmentProperty, HorizontalAlignment.Center,
                VerticalAlignmentProperty, VerticalAlignment.Center, VisibilityProperty, new Binding("PlaceholderVisibility")]),
            F<Image>([Image.SourceProperty, new Binding("Thumb"), Image.StretchProperty, Stretch.UniformToFill]));
        // Both handlers go on the photo factory, so every card's photo opens the lightbox and
        // keeps its shape on resize; Tag holds the card's item for them.
        photo.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(CardPhoto_Click));
        photo.AddHandler(SizeChangedEvent, new SizeChangedEventHandler(Pic_Size));
        // Box stacks the parts in this order; Beta, the add-on line, progress and Uninstall are
        // each shown only when their bound visibility says so.
        return Box(photo,
            T("Name", 15, true),
            F<TextBlock>([TextBlock.TextProperty, "Beta", TextBlock.FontSizeProperty, 11.0, TextBlock.ForegroundProperty, new Res("Warn"), VisibilityProperty, new Binding("BetaVisibility")]),
            T(Fmt("{0} · {1}", "Version", "SizeLabel"), 12, fg: new Res("InkSoft")),
            T("CategoryHint", 12, fg: new Res("InkSoft")),
            T("Description", 12),
            Vis(T(Fmt("With its add-on {0}", "Addon.Name"), 12), "AddonVisibility"),
            T("StatusText", 12, true, new Binding("StatusBrush")),
            Vis(Progress(), "ProgressVisibility"),
            Vis(T("Stage", 12, fg: new Res("InkSoft")), "ProgressVisibility"),
            F<StackPanel>([StackPanel.OrientationProperty, Orientation.Horizontal],
                Act(new Binding("ActionText"), Install_Click), Vis(Act("Uninstall", Remove_Click), "RemoveVisibility")));
    }

    private FrameworkElementFactory BundleCard()
    {
        // Dragging the banner sideways steps through its photos; a click opens them larger.
        var banner = F<Grid>([TagProperty, new Binding(), HeightProperty, 240.0, Panel.BackgroundProperty, new Res("Track")],
            F<Image>([Image.SourceProperty, new Binding("Current.Image"), Image.StretchProperty, Stretch.UniformToFill]),
            Vis(Placed(Act("‹", BannerPrev_Click), HorizontalAlignment.Left, VerticalAlignment.Center), "CarouselVisibility"),
            Vis(Placed(Act("›", BannerNext_Click), HorizontalAlignment.Right, VerticalAlignment.Center), "CarouselVisibility"),
            Vis(Placed(OverPic(new Binding("Current.Caption")), HorizontalAlignment.Left, VerticalAlignment.Bottom), "CaptionVisibility"),
            Vis(Placed(OverPic(new Binding("Counter")), HorizontalAlignment.Right, VerticalAlignment.Bottom), "CarouselVisibility"));
        // Down and Up are handled as a pair on the banner, so a press and its release can be
        // compared to tell a sideways drag from a click.
        banner.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(Banner_Down));
        banner.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(Banner_Up));
        banner.AddHandler(SizeChangedEvent, new SizeChangedEventHandler(Banner_Size));
        // The Install bundle button carries the bundle item itself in Tag, since Act is given no
        // tag path.
        return Box(banner, T("Name", 17, true), T("Tagline", 13, fg: new Res("InkSoft")), T("Description", 12),
            T(Fmt("{0} {1} in all.", "CountText", "SizeText"), 12, fg: new Res("InkSoft")),
            Act("Install bundle", InstallBundle_Click));
    }

    /// <summary>
    /// The change list's font size is set as the inherited TextBlock.FontSize on the ItemsControl,
    /// so each line it shows comes out at 12.
    /// </summary>
    private FrameworkElementFactory UpdateRow() => Line(Act("Update", Install_Click), null,
        T("Name", 13, true), T("UpdateFromTo", 12, fg: new Res("InkSoft")),
        F<ItemsControl>([ItemsControl.ItemsSourceProperty, new Binding("ChangeLines"), TextBlock.FontSizeProperty, 12.0]));

    /// <summary>
    /// The row's Install button calls ActionFromBrowse with the discover item in Tag.
    /// </summary>
    private FrameworkElementFactory DiscoverRow() => Line(Act("Install", ActionFromBrowse), Pic("Thumb", 96, 54),
        T("Name", 13, true), T(Fmt("{0} · {1}", "CategoryLabel", "SizeLabel"), 12, fg: new Res("InkSoft")));

    private static FrameworkElementFactory RecentRowTpl()
    {
        var row = Line(T("When", 12, fg: new Res("InkSoft")), null, T("Title"));
        // The row shows a short When text; hovering shows the Exact value as a tooltip.
        row.SetBinding(ToolTipProperty, new Binding("Exact"));
        return row;
    }

    /// <summary>
    /// Each game row shows name, store and folder, with Play on the right carrying the game item.
    /// </summary>
    private FrameworkElementFactory GameRow() => Line(Act("Play", PlayClick), null,
        T("Name", 14, true), T(Fmt("{0} · {1}", "Store", "Folder"), 12, fg: new Res("InkSoft")));

    private FrameworkElementFactory ActiveRow()
    {
        // The four steps of DownloadEntry.Steps, each lit by its Step brush, with the Link brushes between them.
        var steps = F<StackPanel>([StackPanel.OrientationProperty, Orientation.Horizontal, MarginProperty, new Thickness(0, 4, 0, 4)]);
        // Each pass adds a step label bound to Step i; every pass after the first first adds a
        // link bound to Link i−1, so Step0, Link0, Step1, Link1 and so on, with one link fewer
        // than steps.
        for (int i = 0; i < DownloadEntry.Steps.Length; i++)
        {
            if (i > 0) steps.AppendChild(F<Border>([WidthProperty, 24.0, HeightProperty, 2.0, MarginProperty, new Thickness(6, 0, 6, 0),
                Border.BackgroundProperty, new Binding("Link" + (i - 1)), VerticalAlignmentProperty, VerticalAlignment.Center]));
            steps.AppendChild(F<TextBlock>([TextBlock.TextProperty, DownloadEntry.Steps[i], TextBlock.FontSizeProperty, 12.0,
                TextBlock.ForegroundProperty, new Binding("Step" + i)]));
        }
        // The active row gets the shared card look from Boxed, with Cancel on the right and the
        // thumbnail on the left.
        return F<Border>(Boxed, Line(Act("Cancel", DownloadCancel_Click), Pic("Thumb", 96, 54),
            T(Fmt("{0} {1}", "Name", "Version"), 14, true), T("StepText", 12, fg: new Res("InkSoft")), steps, Progress(),
            T(Fmt("{0} · {1}", "PercentText", "BytesText"), 12),
            Vis(T(Fmt("{0} · {1}", "SpeedText", "TimeLeftText"), 12), "StatsVisibility"),
            T("Stage", 12, fg: new Res("InkSoft"))));
    }

    /// <summary>
    /// The tag path "Item" makes Uninstall carry the row's Item property in Tag rather than the row
    /// itself.
    /// </summary>
    private FrameworkElementFactory InstalledRowTpl() => Line(Act("Uninstall", Remove_Click, "Item"), Pic("Thumb", 64, 36),
        T(Fmt("{0} {1}", "Name", "Version"), 13, true), T(Fmt("{0} · {1}", "SizeText", "DateText"), 12, fg: new Res("InkSoft")),
        T("StateText", 12, fg: new Binding("StateBrush")));

    /// <summary>
    /// History rows have no button: the start time is the right-hand part of Line and the result
    /// takes its colour from StatusBrush.
    /// </summary>
    private static FrameworkElementFactory HistoryRow() => Line(T("StartedText", 12, fg: new Res("InkSoft")), Pic("Thumb", 64, 36),
        T(Fmt("{0} {1}", "Name", "Version"), 13, true), T("ResultText", 12, fg: new Binding("StatusBrush")));

    // A step of Optimize, PC Check, Benchmark or Scan; a scan finding gets the box Quarantine reads.
    private static FrameworkElementFactory StepRow(bool scan)
    {
        // The result sits at the top right, capped at 280 pixels wide so long results wrap instead
        // of crowding out the title.
        var result = Placed(T("Result", 12, true, new Binding("ResultBrush")), HorizontalAlignment.Right, VerticalAlignment.Top);
        result.SetValue(MaxWidthProperty, 280.0);
        // Only scan rows get a check box; it binds Selected and is enabled only while CanSelect is
        // true.
        var box = scan ? F<CheckBox>([ToggleButton.IsCheckedProperty, new Binding("Selected"), IsEnabledProperty, new Binding("CanSelect"),
            VerticalAlignmentProperty, VerticalAlignment.Top, MarginProperty, new Thickness(0, 2, 8, 0)]) : null;
        return Line(result, box, T("Title", 13, true), T("Detail", 12, fg: new Res("InkSoft")));
    }

    private FrameworkElementFactory ToastCard()
    {
        // A 36-pixel circle (radius 18) tinted per toast holds a 24-pixel icon whose geometry and
        // stroke colour come from the toast item.
        var icon = F<Border>([WidthProperty, 36.0, HeightProperty, 36.0, Border.CornerRadiusProperty, new CornerRadius(18),
                Border.BackgroundProperty, new Binding("Tint"), MarginProperty, new Thickness(0, 0, 10, 0), VerticalAlignmentProperty, VerticalAlignment.Top],
            F<System.Windows.Shapes.Path>([System.Windows.Shapes.Path.DataProperty, new Binding("Icon"), Shape.StrokeProperty, new Binding("Tone"),
                Shape.StrokeThicknessProperty, 2.0, WidthProperty, 24.0, HeightProperty, 24.0]));
        // Toasts are a fixed 360 pixels wide, with a border in the same Tone colour as the icon.
        return F<Border>([WidthProperty, 360.0, Border.BackgroundProperty, Brushes.White, Border.BorderBrushProperty, new Binding("Tone"),
                Border.BorderThicknessProperty, new Thickness(1), Border.CornerRadiusProperty, new CornerRadius(8),
                Border.PaddingProperty, new Thickness(12), MarginProperty, new Thickness(0, 6, 0, 0)],
            Line(Act("✕", ToastClose_Click), icon, T("Title", 13, true), T("Body", 12)));
    }

    // --- Helpers: elements ------------------------------------------------------

    private static TextBlock Txt(string text, double size = 13, bool bold = false, TextBlock? t = null)
    {
        // With t given, the named TextBlock itself is configured and returned, which is how the
        // code keeps a handle on texts it fills later; otherwise a new one is made.
        t ??= new TextBlock();
        t.Text = text;
        t.FontSize = size;
        // Every text wraps, so long strings break onto new lines instead of being cut off in
        // narrow columns.
        t.TextWrapping = TextWrapping.Wrap;
        if (bold) t.FontWeight = FontWeights.SemiBold;
        return t;
    }

    /// <summary>
    /// Only left and top are required: Pad(x, 10, 0) gives a 10-pixel left margin; right and bottom
    /// default to 0. The margin replaces any the element had.
    /// </summary>
    private static T Pad<T>(T e, double left, double top, double right = 0, double bottom = 0) where T : FrameworkElement
    {
        e.Margin = new Thickness(left, top, right, bottom);
        return e;
    }

    private static T Tone<T>(T e, string key) where T : FrameworkElement
    {
        // The foreground is a resource reference on the inherited TextElement property, so it
        // tracks theme changes and also colours text nested in a panel.
        e.SetResourceReference(TextElement.ForegroundProperty, key);
        return e;
    }

    private static T Soft<T>(T e) where T : FrameworkElement => Tone(e, "InkSoft");

    /// <summary>
    /// Btn fills in the given named button and returns it; a style key, when given, is looked up as
    /// a dynamic resource.
    /// </summary>
    private static Button Btn(Button b, object content, string? style = null)
    {
        b.Content = content;
        b.Margin = new Thickness(4);
        b.Padding = new Thickness(12, 5, 12, 5);
        if (style != null) b.SetResourceReference(StyleProperty, style);
        return b;
    }

    /// <summary>
    /// The group name ties buttons into one choice; Tag carries the id the code reads; IsChecked
    /// set here raises nothing, since handlers are wired afterwards.
    /// </summary>
    private static RadioButton Radio(RadioButton r, object content, string group, string? tag = null, bool on = false)
    {
        r.Content = content;
        r.GroupName = group;
        r.Tag = tag;
        r.IsChecked = on;
        r.Margin = new Thickness(6, 4, 10, 4);
        r.VerticalContentAlignment = VerticalAlignment.Center;
        return r;
    }

    private static CheckBox Check(CheckBox c, string text)
    {
        c.Content = text;
        c.Margin = new Thickness(4);
        return c;
    }

    private static T Fill<T>(T p, params UIElement[] kids) where T : Panel
    {
        // A WPF element can have only one parent, so each named element may be passed to Fill
        // once; placing it a second time throws.
        foreach (var k in kids) p.Children.Add(k);
        return p;
    }

    private static StackPanel Col(params UIElement[] kids) => Fill(new StackPanel(), kids);
    private static StackPanel Row(params UIElement[] kids) => Fill(new StackPanel { Orientation = Orientation.Horizontal }, kids);
    private static DockPanel Dockp(params UIElement[] kids) => Fill(new DockPanel(), kids);

    /// <summary>Rows and columns as "Auto,*,32"; an empty string leaves one.</summary>
    private static Grid Cells(Grid g, string rows, string cols, params UIElement[] kids)
    {
        // "Auto" gives Auto, "*" one star, "2*" two stars, and a plain number pixels: "Auto,*,32"
        // yields Auto, 1*, 32 px. Numbers are parsed with the invariant culture, so "1.5" means
        // the same on every system.
        static GridLength Len(string s) => s == "Auto" ? GridLength.Auto
            : s.EndsWith('*') ? new GridLength(s.Length == 1 ? 1 : double.Parse(s[..^1], CultureInfo.InvariantCulture), GridUnitType.Star)
            : new GridLength(double.Parse(s, CultureInfo.InvariantCulture));
        // RemoveEmptyEntries turns an empty string into no parts, so nothing is added and the grid
        // keeps its single implicit row or column.
        foreach (var r in rows.Split(',', StringSplitOptions.RemoveEmptyEntries)) g.RowDefinitions.Add(new RowDefinition { Height = Len(r) });
        foreach (var c in cols.Split(',', StringSplitOptions.RemoveEmptyEntries)) g.ColumnDefinitions.Add(new ColumnDefinition { Width = Len(c) });
        return Fill(g, kids);
    }

    /// <summary>
    /// Row and column are attached values on the element; column defaults to 0.
    /// </summary>
    private static T At<T>(T e, int row, int col = 0) where T : UIElement
    {
        Grid.SetRow(e, row);
        Grid.SetColumn(e, col);
        return e;
    }

    private static T Docked<T>(T e, Dock d) where T : UIElement
    {
        DockPanel.SetDock(e, d);
        return e;
    }

    private static T Place<T>(T e, HorizontalAlignment h, VerticalAlignment v) where T : FrameworkElement
    {
        e.HorizontalAlignment = h;
        e.VerticalAlignment = v;
        return e;
    }

    /// <summary>
    /// Collapsed rather than Hidden, so a hidden element takes no layout space and stacked pages or
    /// list parts close up.
    /// </summary>
    private static T Hide<T>(T e) where T : UIElement
    {
        e.Visibility = Visibility.Collapsed;
        return e;
    }

    /// <summary>
    /// Passing a named Border styles it in place; without one a new card is made. Each card has
    /// 16-pixel padding, 8-pixel margin and a rounded Track-coloured edge.
    /// </summary>
    private static Border Card(UIElement child, Border? b = null)
    {
        b ??= new Border();
        b.Child = child;
        b.Padding = new Thickness(16);
        b.Margin = new Thickness(8);
        b.BorderThickness = new Thickness(1);
        b.CornerRadius = new CornerRadius(8);
        b.SetResourceReference(Border.BorderBrushProperty, "Track");
        return b;
    }

    private static Border Round(TextBlock t, double size)
    {
        // Place returns the TextBlock, so its foreground is set to white on the same line as its
        // centring.
        Place(t, HorizontalAlignment.Center, VerticalAlignment.Center).Foreground = Brushes.White;
        // The corner radius of half the size turns the square Border into a circle: size 40 gives
        // radius 20.
        var b = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Margin = new Thickness(0, 0, 10, 0), Child = t };
        b.SetResourceReference(Border.BackgroundProperty, "Accent");
        return b;
    }

    /// <summary>
    /// Each badge starts collapsed, with white bold 11-point text on the colour of the given
    /// resource key.
    /// </summary>
    private static Border Badge(Border b, TextBlock t, string key)
    {
        b.Child = Txt("", 11, true, t: t);
        t.Foreground = Brushes.White;
        b.CornerRadius = new CornerRadius(8);
        b.Padding = new Thickness(6, 0, 6, 0);
        b.Margin = new Thickness(8, 0, 0, 0);
        b.VerticalAlignment = VerticalAlignment.Center;
        b.SetResourceReference(Border.BackgroundProperty, key);
        return Hide(b);
    }

    /// <summary>A box with a hint text over it; the hint lets clicks through to the box.</summary>
    private static Grid Hinted(TextBox box, TextBlock hint, string text)
    {
        // The text box loses its own border, since each caller wraps it in a bordered Border.
        box.BorderThickness = new Thickness(0);
        box.Padding = new Thickness(4);
        box.VerticalContentAlignment = VerticalAlignment.Center;
        // Soft and Txt both return the hint itself, so IsHitTestVisible is turned off on the hint
        // TextBlock.
        Soft(Txt(text, t: hint)).IsHitTestVisible = false;
        hint.Margin = new Thickness(8, 0, 0, 0);
        hint.VerticalAlignment = VerticalAlignment.Center;
        // Box and hint share one cell, the hint added second so it draws over the box; showing or
        // hiding it is left to the code.
        return Cells(new Grid(), "", "", box, hint);
    }

    private static Grid Overlay(Grid g, UIElement dialog)
    {
        // A half-transparent black fill dims the views behind; because a Grid with a background is
        // hit-testable, clicks on the dimmed area land on the overlay, not on the views under it.
        g.Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0));
        return Hide(Fill(g, dialog));
    }

    /// <summary>
    /// A fixed-width white card centred in the overlay; the 24-pixel top and bottom margins keep a
    /// tall dialog off the window edges.
    /// </summary>
    private static Border Dialog(UIElement child, double width) => new()
    {
        Child = child, Width = width, Margin = new Thickness(0, 24, 0, 24), Padding = new Thickness(20),
        Background = Brushes.White, CornerRadius = new CornerRadius(10),
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
    };

    // --- Helpers: templates -----------------------------------------------------

    /// <summary>A resource key for a template property, looked up where the template is used.</summary>
    private sealed record Res(string Key);

    /// <summary>
    /// One shared array of property pairs gives cards and active rows the same padding, margin,
    /// edge and rounded corners; its Res is resolved per generated element.
    /// </summary>
    private static readonly object[] Boxed = [Border.PaddingProperty, new Thickness(12), MarginProperty, new Thickness(6),
        Border.BorderThicknessProperty, new Thickness(1), Border.CornerRadiusProperty, new CornerRadius(8), Border.BorderBrushProperty, new Res("Track")];

    /// <summary>An element of type T with properties given as pairs: a value, a binding or a <see cref="Res"/>.</summary>
    private static FrameworkElementFactory F<T>(object[] props, params FrameworkElementFactory[] kids)
    {
        // The factory records what to set; each element is built only when the template is applied
        // to an item.
        var f = new FrameworkElementFactory(typeof(T));
        // Properties come in pairs, a property at each even index and its value after it, so the
        // array length is even.
        for (int i = 0; i < props.Length; i += 2)
        {
            var p = (DependencyProperty)props[i];
            switch (props[i + 1])
            {
                // Any BindingBase, a Binding or a MultiBinding from Fmt, is bound rather than set
                // as a value.
                case BindingBase b: f.SetBinding(p, b); break;
                // A Res becomes a dynamic resource reference, looked up from where the generated
                // element sits in the tree.
                case Res r: f.SetResourceReference(p, r.Key); break;
                // Plain values must already be of the property's type, which is why numbers are
                // passed as doubles such as 14.0 and not as ints.
                default: f.SetValue(p, props[i + 1]); break;
            }
        }
        // Children are appended in the order given, which is their z-order in a Grid and their
        // order in a panel.
        foreach (var k in kids) f.AppendChild(k);
        return f;
    }

    private static DataTemplate Tpl(FrameworkElementFactory root) => new() { VisualTree = root };
    /// <summary>
    /// The panel factory becomes the ItemsPanel, so each list lays out its generated items in that
    /// panel type.
    /// </summary>
    private static ItemsPanelTemplate ItemsIn(FrameworkElementFactory panel) => new(panel);

    private static MultiBinding Fmt(string format, params string[] paths)
    {
        // StringFormat fills {0}, {1} in the order of the paths, each path read from the same
        // DataContext.
        var m = new MultiBinding { StringFormat = format };
        foreach (var p in paths) m.Bindings.Add(new Binding(p));
        return m;
    }

    /// <summary>A text block bound to a property (a string is its path) or to a <see cref="Fmt"/>.</summary>
    private static FrameworkElementFactory T(object text, double size = 13, bool bold = false, object? fg = null)
    {
        // A string is taken as a binding path; anything else, such as a MultiBinding from Fmt, is
        // passed on as it is, and F's switch then binds it. The weight is always set, Normal when
        // not bold.
        var props = new List<object> { TextBlock.TextProperty, text is string path ? new Binding(path) : text, TextBlock.FontSizeProperty, size,
            TextBlock.TextWrappingProperty, TextWrapping.Wrap, TextBlock.FontWeightProperty, bold ? FontWeights.SemiBold : FontWeights.Normal };
        // Foreground is only added when given, either a Res key or a Binding to a brush on the
        // item.
        if (fg != null) props.AddRange([TextBlock.ForegroundProperty, fg]);
        // The list is spread into a new array, since F takes its pairs as an array.
        return F<TextBlock>([.. props]);
    }

    /// <summary>A caption over a picture.</summary>
    private static FrameworkElementFactory OverPic(Binding text) => F<TextBlock>([TextBlock.TextProperty, text, TextBlock.FontSizeProperty, 12.0,
        TextBlock.BackgroundProperty, Brushes.White, TextBlock.PaddingProperty, new Thickness(6, 2, 6, 2), MarginProperty, new Thickness(8)]);

    /// <summary>
    /// The picture is cropped to w by h with UniformToFill and sits top-left of its row with a
    /// 10-pixel gap to the text.
    /// </summary>
    private static FrameworkElementFactory Pic(string path, double w, double h) => F<Image>([Image.SourceProperty, new Binding(path),
        WidthProperty, w, HeightProperty, h, Image.StretchProperty, Stretch.UniformToFill, MarginProperty, new Thickness(0, 0, 10, 0),
        VerticalAlignmentProperty, VerticalAlignment.Top]);

    /// <summary>
    /// Maximum 1 means Progress is a fraction: 0.4 fills 40% of the bar. Value binds two-way by
    /// default, so OneWay keeps the bar from writing back to the item.
    /// </summary>
    private static FrameworkElementFactory Progress() => F<ProgressBar>([RangeBase.MaximumProperty, 1.0, HeightProperty, 6.0,
        MarginProperty, new Thickness(0, 4, 0, 4), RangeBase.ValueProperty, new Binding("Progress") { Mode = BindingMode.OneWay }]);

    /// <summary>A template button that carries its item (or the item's <paramref name="tag"/> property) in Tag.</summary>
    private static FrameworkElementFactory Act(object content, RoutedEventHandler click, string? tag = null)
    {
        // Content may be a fixed string or a Binding, which F then binds, as with ModCard's
        // ActionText. A Binding with no path gives Tag the whole item; with a tag path it gives
        // that property of the item.
        var f = F<Button>([ContentControl.ContentProperty, content, TagProperty, tag == null ? new Binding() : new Binding(tag),
            MarginProperty, new Thickness(4), PaddingProperty, new Thickness(12, 4, 12, 4), VerticalAlignmentProperty, VerticalAlignment.Top]);
        // The handler is registered on the factory for Button's Click, so each generated button
        // calls the same method and tells items apart by Tag.
        f.AddHandler(ButtonBase.ClickEvent, click);
        return f;
    }

    /// <summary>
    /// The bound property must give a Visibility, since the binding carries no converter.
    /// </summary>
    private static FrameworkElementFactory Vis(FrameworkElementFactory f, string path)
    {
        f.SetBinding(VisibilityProperty, new Binding(path));
        return f;
    }

    /// <summary>
    /// Set on the factory, the alignment applies to every element generated from it.
    /// </summary>
    private static FrameworkElementFactory Placed(FrameworkElementFactory f, HorizontalAlignment h, VerticalAlignment v)
    {
        f.SetValue(HorizontalAlignmentProperty, h);
        f.SetValue(VerticalAlignmentProperty, v);
        return f;
    }

    /// <summary>A card of stacked parts.</summary>
    private static FrameworkElementFactory Box(params FrameworkElementFactory[] kids) =>
        F<Border>(Boxed, F<StackPanel>([], kids));

    /// <summary>A list row: <paramref name="right"/> docked right, <paramref name="left"/> (if any) left, the text stacked between.</summary>
    private static FrameworkElementFactory Line(FrameworkElementFactory right, FrameworkElementFactory? left, params FrameworkElementFactory[] text)
    {
        // The right part is appended first and docked right, so it takes the full row height at
        // the right edge before the left part is placed.
        right.SetValue(DockPanel.DockProperty, Dock.Right);
        var row = F<DockPanel>([MarginProperty, new Thickness(0, 4, 0, 4)], right);
        if (left != null) { left.SetValue(DockPanel.DockProperty, Dock.Left); row.AppendChild(left); }
        // The text stack is the DockPanel's last child, so it fills whatever width the right and
        // left parts leave.
        row.AppendChild(F<StackPanel>([], text));
        return row;
    }
}
