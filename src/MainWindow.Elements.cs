/*
 * Declares every control of the main window as a field and wires them up in InitializeComponent.
 * Each field is created by its initializer when the window is constructed, so the instances
 * already exist before BuildView runs, and BuildView and the event handlers work on the same
 * objects. InitializeComponent makes Root the window content, calls BuildView, and only then
 * subscribes handlers for the login screen, the store views, the optimizer, the offer panel, the
 * lightbox and the window buttons. Many controls share one handler, so a handler that serves
 * several controls receives the control that raised the event as its sender argument.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TellaNex;

public partial class MainWindow : Window
{
	/// <summary>
	/// Root is made the window's Content at the start of InitializeComponent, before BuildView
	/// runs.
	/// </summary>
	internal Grid Root = new();

	/// <summary>
	/// LoginView's IsVisibleChanged handler fires both when the view is shown and when it is
	/// hidden, including when an ancestor's visibility changes.
	/// </summary>
	internal Grid LoginView = new();
	internal Image LoginBack = new();
	internal ScaleTransform LoginBackZ = new();
	internal Image LoginFront = new();
	internal ScaleTransform LoginFrontZ = new();
	internal ItemsControl LoginBars = new();
	internal TextBlock LoginCaption = new();
	internal Grid LoginCardHost = new();
	internal TranslateTransform LoginShake = new();
	internal Border LoginCard = new();
	internal TextBlock KeyOk = new();
	internal Border KeyField = new();
	internal TextBlock KeyHint = new();
	internal TextBox KeyBox = new();
	/// <summary>
	/// Buttons declared private readonly can't be reassigned, so the instance given a Click handler
	/// in InitializeComponent stays the one used by the rest of the class; the internal fields can
	/// also be reached from elsewhere in the assembly.
	/// </summary>
	private readonly Button KeyPasteBtn = new();
	internal Button LoginBtn = new();
	internal Border LoginMsgBox = new();
	internal TextBlock LoginMsg = new();
	private readonly Button GetLicenseBtn = new();

	internal Grid StoreView = new();
	internal TextBlock AvatarText = new();
	internal TextBlock OwnerText = new();
	internal TextBlock ExpiryText = new();
	private readonly Button AccountBtn = new();
	internal Border NavPill = new();
	internal TranslateTransform NavPillT = new();
	internal StackPanel NavStack = new();
	/// <summary>
	/// All seven nav radio buttons share Nav_Checked. Checked fires only for the button that
	/// becomes selected, not for the one being cleared, so the handler sees just the new choice.
	/// </summary>
	internal RadioButton NavDashboard = new();
	internal RadioButton NavMods = new();
	internal Border ModsBadge = new();
	internal TextBlock ModsBadgeText = new();
	internal RadioButton NavDownloads = new();
	internal Border DownloadsBadge = new();
	internal TextBlock DownloadsBadgeText = new();
	internal RadioButton NavGames = new();
	internal RadioButton NavOptimize = new();
	internal RadioButton NavSettings = new();
	internal RadioButton NavHelp = new();
	internal TextBox TopSearch = new();
	internal TextBlock TopSearchHint = new();
	internal Button BellBtn = new();
	internal Border BellBadge = new();
	internal TextBlock BellBadgeText = new();

	internal ScrollViewer DashboardView = new();
	internal Border DashHero = new();
	internal Image DashHeroImg = new();
	internal ScaleTransform DashHeroZ = new();
	internal TextBlock DashHello = new();
	internal TextBlock DashPlayTitle = new();
	internal TextBlock DashPlayText = new();
	private readonly Button DashPlayBtn = new();
	private readonly Button DashPrepareBtn = new();
	internal TextBlock DashHeroCaption = new();
	internal TextBlock DashInstalled = new();
	internal TextBlock DashTotal = new();
	internal UniformGrid DashPills = new();
	internal Button UpdateAllBtn = new();
	internal Border UpdatesCountChip = new();
	internal TextBlock UpdatesCount = new();
	internal StackPanel UpdatesEmpty = new();
	internal ItemsControl UpdatesList = new();
	internal Border DiscoverCard = new();
	private readonly Button DiscoverHelpBtn = new();
	internal ItemsControl DiscoverList = new();
	private readonly Button SeeAllBtn = new();
	internal TextBlock RecentEmpty = new();
	internal ItemsControl RecentList = new();

	internal ScrollViewer ModsView = new();
	/// <summary>
	/// FilterAll, FilterInstalled and FilterOther all raise the same Filter_Checked handler.
	/// </summary>
	internal RadioButton FilterAll = new();
	internal RadioButton FilterInstalled = new();
	private readonly RadioButton FilterOther = new();
	internal TextBox SearchBox = new();
	internal TextBlock SearchHint = new();
	internal WrapPanel CategoryChips = new();
	/// <summary>
	/// CatAll, the six CatChip buttons and TabBundles all go to Category_Checked, so choosing the
	/// bundles tab is handled as one more category choice.
	/// </summary>
	internal RadioButton CatAll = new();
	private readonly RadioButton CatChip1 = new();
	private readonly RadioButton CatChip2 = new();
	private readonly RadioButton CatChip3 = new();
	private readonly RadioButton CatChip4 = new();
	private readonly RadioButton CatChip5 = new();
	private readonly RadioButton CatChip6 = new();
	internal RadioButton TabBundles = new();
	internal StackPanel EmptyBox = new();
	internal TextBlock EmptyText = new();
	internal TextBlock EmptyHint = new();
	internal Button EmptyClear = new();
	internal Grid ModScroll = new();
	internal ItemsControl ModList = new();
	internal StackPanel BundlesView = new();
	internal TextBlock BundlesEmpty = new();
	internal ItemsControl BundleList = new();

	internal Border GamesView = new();
	internal ItemsControl GameList = new();
	internal TextBlock GamesMsg = new();

	internal Border SettingsView = new();
	internal TextBlock FolderText = new();
	private readonly Button FolderBtn = new();
	internal Ellipse FiveMDot = new();
	internal TextBlock FiveMText = new();
	private readonly Button RefreshBtn = new();
	private readonly Button UninstallAllBtn = new();
	private readonly Button SettingsLogoutBtn = new();

	internal ScrollViewer AccountView = new();
	internal TextBlock AccAvatar = new();
	internal TextBlock AccName = new();
	internal TextBlock AccState = new();
	/// <summary>
	/// AccDays and AccDaysUnit are Run elements, so the number and its unit can be set separately
	/// while sitting in one line of text.
	/// </summary>
	internal Run AccDays = new();
	internal Run AccDaysUnit = new();
	internal TextBlock AccUntil = new();
	internal Button AccRenew = new();
	internal Run AccInstalled = new();
	internal Run AccOf = new();
	internal TextBlock AccSpace = new();
	internal TextBlock AccUpdates = new();
	private readonly Button AccHelpModsBtn = new();
	internal TextBlock AccModsEmpty = new();
	internal ItemsControl AccMods = new();
	internal TextBlock AccPc = new();
	internal TextBlock AccVersion = new();
	private readonly Button AccPolicyBtn = new();
	private readonly Button AccMailBtn = new();
	private readonly Button AccLogoutBtn = new();

	internal Border PlayBar = new();
	internal Ellipse PlayDot = new();
	internal TextBlock PlayTitle = new();
	internal TextBlock FooterText = new();
	internal Button PlayDl = new();
	private readonly Button PlayPrepareBtn = new();
	private readonly Button PlayFiveMBtn = new();

	internal Border DownloadsView = new();
	internal StackPanel DownloadsEmpty = new();
	private readonly Button DownloadsBrowseBtn = new();
	internal ScrollViewer DownloadsScroll = new();
	internal ItemsControl ActiveDownloads = new();
	internal Border InstalledCard = new();
	internal TextBlock InstalledHeader = new();
	internal ItemsControl InstalledDownloads = new();
	internal Border HistoryCard = new();
	internal DockPanel HistoryHeader = new();
	private readonly Button DownloadsClearBtn = new();
	internal ItemsControl HistoryDownloads = new();

	internal Border HelpView = new();
	private readonly Button HelpModsBtn = new();
	private readonly Button HelpOptimizeBtn = new();
	private readonly Button HelpOptimizeCardBtn = new();
	private readonly Button HelpModsCardBtn = new();
	private readonly Button HelpPolicyBtn = new();
	private readonly Button HelpMailBtn = new();

	internal Grid OptimizeView = new();
	internal TextBlock OptTitle = new();
	private readonly Button OptCloseBtn = new();
	internal Border OptProgress = new();
	internal TextBlock OptSub = new();
	internal Button OptUndoBtn = new();
	internal Button CheckBtn = new();
	private readonly Button ScanBtn = new();
	internal Button BenchBtn = new();
	private readonly Button ClearCacheBtn = new();
	private readonly Button BloatBtn = new();
	internal UniformGrid BenchBar = new();
	/// <summary>
	/// BenchBeforeBtn and BenchAfterBtn share BenchMeasure_Click, so the sender is what separates a
	/// before measurement from an after one.
	/// </summary>
	internal Button BenchBeforeBtn = new();
	internal Button BenchAfterBtn = new();
	internal Button BenchClearBtn = new();
	internal UniformGrid ScanBar = new();
	private readonly Button ScanOpenBtn = new();
	private readonly Button ScanDefenderBtn = new();
	private readonly Button ScanQuarantineBtn = new();
	internal Button ScanUndoBtn = new();
	internal Border BenchGraphBox = new();
	internal Polyline BenchLineBefore = new();
	internal Polyline BenchLineAfter = new();
	internal Button OptRunBtn = new();
	internal Button ScanRunBtn = new();
	internal TextBlock OptMsg = new();
	internal Border AdvBorder = new();
	internal CheckBox AdvBox = new();
	internal TextBlock AdvCpu = new();
	internal CheckBox HvciBox = new();
	internal Border ScanOpts = new();
	internal CheckBox ScanDeep = new();
	internal CheckBox ScanOnline = new();
	internal ItemsControl OptList = new();

	internal Grid OfferView = new();
	internal ImageBrush OfferImg = new();
	/// <summary>
	/// OfferCloseBtn and OfferNoBtn both call OfferNo_Click, so closing the offer panel is handled
	/// the same way as declining it.
	/// </summary>
	private readonly Button OfferCloseBtn = new();
	internal TextBlock OfferFor = new();
	internal TextBlock OfferName = new();
	internal TextBlock OfferDesc = new();
	internal TextBlock OfferMeta = new();
	private readonly Button OfferNoBtn = new();
	internal Button OfferYes = new();

	internal ItemsControl ToastHost = new();

	/// <summary>
	/// Lightbox gets its own PreviewKeyDown handler, but preview events tunnel from the window
	/// downward. The window's Shortcuts_Key therefore sees each key first, and if it marks the key
	/// handled, Lightbox_Key is not called.
	/// </summary>
	internal Grid Lightbox = new();
	private readonly Button LbZoomOutBtn = new();
	internal TextBlock LbZoomText = new();
	private readonly Button LbZoomInBtn = new();
	private readonly Button LbFitBtn = new();
	private readonly Button LbCloseBtn = new();
	internal TextBlock LbTitle = new();
	internal TextBlock LbCaption = new();
	/// <summary>
	/// Wheel, left press, move and left release on LbStage each go to a separate handler, so any
	/// drag that spans press, move and release has to keep its progress in class state between
	/// these calls.
	/// </summary>
	internal Grid LbStage = new();
	internal TextBlock LbOffline = new();
	internal Grid LbContent = new();
	internal ScaleTransform LbScale = new();
	internal TranslateTransform LbPan = new();
	internal Grid LbPair = new();
	internal TranslateTransform LbSlide = new();
	internal Image LbAfter = new();
	internal Image LbBefore = new();
	internal Canvas LbDivider = new();
	internal Rectangle LbLine = new();
	internal Border LbKnob = new();
	internal Border LbBeforeTag = new();
	internal TextBlock LbBeforeText = new();
	internal Border LbAfterTag = new();
	internal TextBlock LbAfterText = new();
	internal Button LbPrev = new();
	internal Button LbNext = new();
	internal ListBox LbStrip = new();

	private readonly Button MinBtn = new();
	private readonly Button MaxBtn = new();
	internal System.Windows.Shapes.Path MaxIcon = new();
	private readonly Button CloseBtn = new();

	/// <summary>
	/// Sets the content and calls BuildView before any handler is attached. Events raised while
	/// BuildView sets up the controls, such as a radio button becoming checked, therefore reach
	/// none of these handlers. Handlers are added with +=, so each call adds another subscription,
	/// and a second call would make every handler run twice per event. Several handlers have more
	/// than one source: GetLicense_Click also serves AccRenew, PlayFiveM_Click and
	/// PrepareMods_Click serve both the dashboard and the play bar, Logout_Click serves settings
	/// and account, and HelpMods_Click serves four buttons.
	/// </summary>
	public void InitializeComponent()
	{
		Content = Root;
		BuildView();

		StateChanged += Window_StateChanged;
		PreviewKeyDown += Shortcuts_Key;

		LoginView.IsVisibleChanged += LoginView_Visible;
		KeyBox.KeyDown += KeyBox_KeyDown;
		KeyBox.TextChanged += KeyBox_Changed;
		KeyPasteBtn.Click += KeyPaste_Click;
		LoginBtn.Click += Login_Click;
		GetLicenseBtn.Click += GetLicense_Click;

		StoreView.IsVisibleChanged += StoreView_Visible;
		AccountBtn.Click += Account_Click;
		NavStack.Loaded += NavStack_Loaded;
		NavDashboard.Checked += Nav_Checked;
		NavMods.Checked += Nav_Checked;
		NavDownloads.Checked += Nav_Checked;
		NavGames.Checked += Nav_Checked;
		NavOptimize.Checked += Nav_Checked;
		NavSettings.Checked += Nav_Checked;
		NavHelp.Checked += Nav_Checked;
		TopSearch.TextChanged += TopSearch_Changed;
		BellBtn.Click += Bell_Click;

		DashboardView.IsVisibleChanged += Dashboard_Visible;
		DashHero.SizeChanged += DashHero_Size;
		DashPlayBtn.Click += PlayFiveM_Click;
		DashPrepareBtn.Click += PrepareMods_Click;
		UpdateAllBtn.Click += UpdateAll_Click;
		DiscoverHelpBtn.Click += HelpMods_Click;
		SeeAllBtn.Click += SeeAll_Click;

		FilterAll.Checked += Filter_Checked;
		FilterInstalled.Checked += Filter_Checked;
		FilterOther.Checked += Filter_Checked;
		SearchBox.TextChanged += Search_Changed;
		CatAll.Checked += Category_Checked;
		CatChip1.Checked += Category_Checked;
		CatChip2.Checked += Category_Checked;
		CatChip3.Checked += Category_Checked;
		CatChip4.Checked += Category_Checked;
		CatChip5.Checked += Category_Checked;
		CatChip6.Checked += Category_Checked;
		TabBundles.Checked += Category_Checked;
		EmptyClear.Click += ClearFilters_Click;
		ModList.SizeChanged += ModList_Size;

		FolderBtn.Click += Folder_Click;
		RefreshBtn.Click += Refresh_Click;
		UninstallAllBtn.Click += UninstallAll_Click;
		SettingsLogoutBtn.Click += Logout_Click;

		AccRenew.Click += GetLicense_Click;
		AccHelpModsBtn.Click += HelpMods_Click;
		AccPolicyBtn.Click += HelpPolicy_Click;
		AccMailBtn.Click += HelpMail_Click;
		AccLogoutBtn.Click += Logout_Click;

		PlayDl.Click += PlayDl_Click;
		PlayPrepareBtn.Click += PrepareMods_Click;
		PlayFiveMBtn.Click += PlayFiveM_Click;

		DownloadsBrowseBtn.Click += DownloadsBrowse_Click;
		DownloadsClearBtn.Click += DownloadsClear_Click;

		HelpModsBtn.Click += HelpMods_Click;
		HelpOptimizeBtn.Click += HelpOptimize_Click;
		HelpOptimizeCardBtn.Click += HelpOptimize_Click;
		HelpModsCardBtn.Click += HelpMods_Click;
		HelpPolicyBtn.Click += HelpPolicy_Click;
		HelpMailBtn.Click += HelpMail_Click;

		OptCloseBtn.Click += OptClose_Click;
		OptUndoBtn.Click += OptUndo_Click;
		CheckBtn.Click += PcCheck_Click;
		ScanBtn.Click += Scan_Click;
		BenchBtn.Click += Bench_Click;
		ClearCacheBtn.Click += ClearCache_Click;
		BloatBtn.Click += Bloat_Click;
		BenchBeforeBtn.Click += BenchMeasure_Click;
		BenchAfterBtn.Click += BenchMeasure_Click;
		BenchClearBtn.Click += BenchClear_Click;
		ScanOpenBtn.Click += ScanOpen_Click;
		ScanDefenderBtn.Click += ScanDefender_Click;
		ScanQuarantineBtn.Click += ScanQuarantine_Click;
		ScanUndoBtn.Click += ScanUndo_Click;
		OptRunBtn.Click += OptRun_Click;
		ScanRunBtn.Click += ScanRun_Click;

		OfferCloseBtn.Click += OfferNo_Click;
		OfferNoBtn.Click += OfferNo_Click;
		OfferYes.Click += OfferYes_Click;

		Lightbox.PreviewKeyDown += Lightbox_Key;
		LbZoomOutBtn.Click += LbZoomOut_Click;
		LbZoomInBtn.Click += LbZoomIn_Click;
		LbFitBtn.Click += LbFit_Click;
		LbCloseBtn.Click += LbClose_Click;
		LbStage.MouseWheel += LbStage_Wheel;
		LbStage.MouseLeftButtonDown += LbStage_Down;
		LbStage.MouseMove += LbStage_Move;
		LbStage.MouseLeftButtonUp += LbStage_Up;
		LbAfter.SizeChanged += LbAfter_Size;
		LbPrev.Click += LbPrev_Click;
		LbNext.Click += LbNext_Click;
		LbStrip.SelectionChanged += LbStrip_Changed;

		MinBtn.Click += Min_Click;
		MaxBtn.Click += Max_Click;
		CloseBtn.Click += Close_Click;
	}
}
