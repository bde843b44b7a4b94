#pragma warning disable CS1591

namespace TellaNex {
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        
        /// <summary>
        /// Root
        /// </summary>
        internal System.Windows.Controls.Grid Root;
        
        #line 14 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Grid LoginView;
        
        #line default
        #line hidden
        
        
        #line 17 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Image LoginBack;
        
        #line default
        #line hidden
        
        
        #line 18 "..\..\MainWindow.xaml"
        internal System.Windows.Media.ScaleTransform LoginBackZ;
        
        #line default
        #line hidden
        
        
        #line 27 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Image LoginFront;
        
        #line default
        #line hidden
        
        
        #line 28 "..\..\MainWindow.xaml"
        internal System.Windows.Media.ScaleTransform LoginFrontZ;
        
        #line default
        #line hidden
        
        
        #line 43 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.ItemsControl LoginBars;
        
        #line default
        #line hidden
        
        
        #line 53 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock LoginCaption;
        
        #line default
        #line hidden
        
        
        #line 63 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Grid LoginCardHost;
        
        #line default
        #line hidden
        
        
        #line 64 "..\..\MainWindow.xaml"
        internal System.Windows.Media.TranslateTransform LoginShake;
        
        #line default
        #line hidden
        
        
        #line 65 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border LoginCard;
        
        #line default
        #line hidden
        
        
        #line 95 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock KeyOk;
        
        #line default
        #line hidden
        
        
        #line 100 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border KeyField;
        
        #line default
        #line hidden
        
        
        #line 119 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock KeyHint;
        
        #line default
        #line hidden
        
        
        #line 120 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBox KeyBox;
        
        #line default
        #line hidden
        
        
        #line 139 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button LoginBtn;
        
        #line default
        #line hidden
        
        
        #line 150 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border LoginMsgBox;
        
        #line default
        #line hidden
        
        
        #line 151 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock LoginMsg;
        
        #line default
        #line hidden
        
        
        #line 164 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Grid StoreView;
        
        #line default
        #line hidden
        
        
        #line 174 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock AvatarText;
        
        #line default
        #line hidden
        
        
        #line 178 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock OwnerText;
        
        #line default
        #line hidden
        
        
        #line 179 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock ExpiryText;
        
        #line default
        #line hidden
        
        
        #line 215 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border NavPill;
        
        #line default
        #line hidden
        
        
        #line 220 "..\..\MainWindow.xaml"
        internal System.Windows.Media.TranslateTransform NavPillT;
        
        #line default
        #line hidden
        
        
        #line 222 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.StackPanel NavStack;
        
        #line default
        #line hidden
        
        
        #line 224 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.RadioButton NavDashboard;
        
        #line default
        #line hidden
        
        
        #line 236 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.RadioButton NavMods;
        
        #line default
        #line hidden
        
        
        #line 240 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border ModsBadge;
        
        #line default
        #line hidden
        
        
        #line 244 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock ModsBadgeText;
        
        #line default
        #line hidden
        
        
        #line 261 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.RadioButton NavDownloads;
        
        #line default
        #line hidden
        
        
        #line 265 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border DownloadsBadge;
        
        #line default
        #line hidden
        
        
        #line 269 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock DownloadsBadgeText;
        
        #line default
        #line hidden
        
        
        #line 286 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.RadioButton NavGames;
        
        #line default
        #line hidden
        
        
        #line 307 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.RadioButton NavOptimize;
        
        #line default
        #line hidden
        
        
        #line 342 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.RadioButton NavSettings;
        
        #line default
        #line hidden
        
        
        #line 351 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.RadioButton NavHelp;
        
        #line default
        #line hidden
        
        
        #line 369 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBox TopSearch;
        
        #line default
        #line hidden
        
        
        #line 375 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock TopSearchHint;
        
        #line default
        #line hidden
        
        
        #line 389 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button BellBtn;
        
        #line default
        #line hidden
        
        
        #line 398 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border BellBadge;
        
        #line default
        #line hidden
        
        
        #line 402 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock BellBadgeText;
        
        #line default
        #line hidden
        
        
        #line 413 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.ScrollViewer DashboardView;
        
        #line default
        #line hidden
        
        
        #line 415 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border DashHero;
        
        #line default
        #line hidden
        
        
        #line 418 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Image DashHeroImg;
        
        #line default
        #line hidden
        
        
        #line 419 "..\..\MainWindow.xaml"
        internal System.Windows.Media.ScaleTransform DashHeroZ;
        
        #line default
        #line hidden
        
        
        #line 447 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock DashHello;
        
        #line default
        #line hidden
        
        
        #line 462 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock DashPlayTitle;
        
        #line default
        #line hidden
        
        
        #line 463 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock DashPlayText;
        
        #line default
        #line hidden
        
        
        #line 472 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock DashHeroCaption;
        
        #line default
        #line hidden
        
        
        #line 480 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock DashInstalled;
        
        #line default
        #line hidden
        
        
        #line 481 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock DashTotal;
        
        #line default
        #line hidden
        
        
        #line 484 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Primitives.UniformGrid DashPills;
        
        #line default
        #line hidden
        
        
        #line 493 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button UpdateAllBtn;
        
        #line default
        #line hidden
        
        
        #line 495 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border UpdatesCountChip;
        
        #line default
        #line hidden
        
        
        #line 497 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock UpdatesCount;
        
        #line default
        #line hidden
        
        
        #line 509 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.StackPanel UpdatesEmpty;
        
        #line default
        #line hidden
        
        
        #line 534 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.ItemsControl UpdatesList;
        
        #line default
        #line hidden
        
        
        #line 566 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border DiscoverCard;
        
        #line default
        #line hidden
        
        
        #line 571 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.ItemsControl DiscoverList;
        
        #line default
        #line hidden
        
        
        #line 594 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock RecentEmpty;
        
        #line default
        #line hidden
        
        
        #line 599 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.ItemsControl RecentList;
        
        #line default
        #line hidden
        
        
        #line 613 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.ScrollViewer ModsView;
        
        #line default
        #line hidden
        
        
        #line 618 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.RadioButton FilterAll;
        
        #line default
        #line hidden
        
        
        #line 622 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.RadioButton FilterInstalled;
        
        #line default
        #line hidden
        
        
        #line 656 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBox SearchBox;
        
        #line default
        #line hidden
        
        
        #line 658 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock SearchHint;
        
        #line default
        #line hidden
        
        
        #line 667 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.WrapPanel CategoryChips;
        
        #line default
        #line hidden
        
        
        #line 669 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.RadioButton CatAll;
        
        #line default
        #line hidden
        
        
        #line 705 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.RadioButton TabBundles;
        
        #line default
        #line hidden
        
        
        #line 764 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.StackPanel EmptyBox;
        
        #line default
        #line hidden
        
        
        #line 769 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock EmptyText;
        
        #line default
        #line hidden
        
        
        #line 777 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock EmptyHint;
        
        #line default
        #line hidden
        
        
        #line 781 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button EmptyClear;
        
        #line default
        #line hidden
        
        
        #line 801 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Grid ModScroll;
        
        #line default
        #line hidden
        
        
        #line 812 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.ItemsControl ModList;
        
        #line default
        #line hidden
        
        
        #line 840 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.StackPanel BundlesView;
        
        #line default
        #line hidden
        
        
        #line 850 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock BundlesEmpty;
        
        #line default
        #line hidden
        
        
        #line 852 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.ItemsControl BundleList;
        
        #line default
        #line hidden
        
        
        #line 874 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border GamesView;
        
        #line default
        #line hidden
        
        
        #line 915 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.ItemsControl GameList;
        
        #line default
        #line hidden
        
        
        #line 918 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock GamesMsg;
        
        #line default
        #line hidden
        
        
        #line 926 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border SettingsView;
        
        #line default
        #line hidden
        
        
        #line 942 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock FolderText;
        
        #line default
        #line hidden
        
        
        #line 956 "..\..\MainWindow.xaml"
        internal System.Windows.Shapes.Ellipse FiveMDot;
        
        #line default
        #line hidden
        
        
        #line 957 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock FiveMText;
        
        #line default
        #line hidden
        
        
        #line 963 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.ScrollViewer AccountView;
        
        #line default
        #line hidden
        
        
        #line 968 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock AccAvatar;
        
        #line default
        #line hidden
        
        
        #line 973 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock AccName;
        
        #line default
        #line hidden
        
        
        #line 979 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock AccState;
        
        #line default
        #line hidden
        
        
        #line 981 "..\..\MainWindow.xaml"
        internal System.Windows.Documents.Run AccDays;
        
        #line default
        #line hidden
        
        
        #line 982 "..\..\MainWindow.xaml"
        internal System.Windows.Documents.Run AccDaysUnit;
        
        #line default
        #line hidden
        
        
        #line 990 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock AccUntil;
        
        #line default
        #line hidden
        
        
        #line 1009 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button AccRenew;
        
        #line default
        #line hidden
        
        
        #line 1030 "..\..\MainWindow.xaml"
        internal System.Windows.Documents.Run AccInstalled;
        
        #line default
        #line hidden
        
        
        #line 1031 "..\..\MainWindow.xaml"
        internal System.Windows.Documents.Run AccOf;
        
        #line default
        #line hidden
        
        
        #line 1043 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock AccSpace;
        
        #line default
        #line hidden
        
        
        #line 1053 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock AccUpdates;
        
        #line default
        #line hidden
        
        
        #line 1067 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock AccModsEmpty;
        
        #line default
        #line hidden
        
        
        #line 1081 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.ItemsControl AccMods;
        
        #line default
        #line hidden
        
        
        #line 1095 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock AccPc;
        
        #line default
        #line hidden
        
        
        #line 1105 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock AccVersion;
        
        #line default
        #line hidden
        
        
        #line 1119 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border PlayBar;
        
        #line default
        #line hidden
        
        
        #line 1120 "..\..\MainWindow.xaml"
        internal System.Windows.Shapes.Ellipse PlayDot;
        
        #line default
        #line hidden
        
        
        #line 1121 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock PlayTitle;
        
        #line default
        #line hidden
        
        
        #line 1125 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock FooterText;
        
        #line default
        #line hidden
        
        
        #line 1127 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button PlayDl;
        
        #line default
        #line hidden
        
        
        #line 1132 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border DownloadsView;
        
        #line default
        #line hidden
        
        
        #line 1143 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.StackPanel DownloadsEmpty;
        
        #line default
        #line hidden
        
        
        #line 1153 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.ScrollViewer DownloadsScroll;
        
        #line default
        #line hidden
        
        
        #line 1157 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.ItemsControl ActiveDownloads;
        
        #line default
        #line hidden
        
        
        #line 1202 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border InstalledCard;
        
        #line default
        #line hidden
        
        
        #line 1203 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock InstalledHeader;
        
        #line default
        #line hidden
        
        
        #line 1205 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.ItemsControl InstalledDownloads;
        
        #line default
        #line hidden
        
        
        #line 1244 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border HistoryCard;
        
        #line default
        #line hidden
        
        
        #line 1245 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.DockPanel HistoryHeader;
        
        #line default
        #line hidden
        
        
        #line 1278 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.ItemsControl HistoryDownloads;
        
        #line default
        #line hidden
        
        
        #line 1290 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border HelpView;
        
        #line default
        #line hidden
        
        
        #line 1310 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Grid OptimizeView;
        
        #line default
        #line hidden
        
        
        #line 1313 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock OptTitle;
        
        #line default
        #line hidden
        
        
        #line 1317 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border OptProgress;
        
        #line default
        #line hidden
        
        
        #line 1329 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock OptSub;
        
        #line default
        #line hidden
        
        
        #line 1343 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button OptUndoBtn;
        
        #line default
        #line hidden
        
        
        #line 1347 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button CheckBtn;
        
        #line default
        #line hidden
        
        
        #line 1357 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button BenchBtn;
        
        #line default
        #line hidden
        
        
        #line 1360 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Primitives.UniformGrid BenchBar;
        
        #line default
        #line hidden
        
        
        #line 1361 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button BenchBeforeBtn;
        
        #line default
        #line hidden
        
        
        #line 1372 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button BenchAfterBtn;
        
        #line default
        #line hidden
        
        
        #line 1378 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button BenchClearBtn;
        
        #line default
        #line hidden
        
        
        #line 1382 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Primitives.UniformGrid ScanBar;
        
        #line default
        #line hidden
        
        
        #line 1384 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button ScanUndoBtn;
        
        #line default
        #line hidden
        
        
        #line 1389 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border BenchGraphBox;
        
        #line default
        #line hidden
        
        
        #line 1394 "..\..\MainWindow.xaml"
        internal System.Windows.Shapes.Polyline BenchLineBefore;
        
        #line default
        #line hidden
        
        
        #line 1399 "..\..\MainWindow.xaml"
        internal System.Windows.Shapes.Polyline BenchLineAfter;
        
        #line default
        #line hidden
        
        
        #line 1444 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button OptRunBtn;
        
        #line default
        #line hidden
        
        
        #line 1446 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button ScanRunBtn;
        
        #line default
        #line hidden
        
        
        #line 1451 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock OptMsg;
        
        #line default
        #line hidden
        
        
        #line 1456 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border AdvBorder;
        
        #line default
        #line hidden
        
        
        #line 1458 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.CheckBox AdvBox;
        
        #line default
        #line hidden
        
        
        #line 1472 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock AdvCpu;
        
        #line default
        #line hidden
        
        
        #line 1474 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.CheckBox HvciBox;
        
        #line default
        #line hidden
        
        
        #line 1492 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border ScanOpts;
        
        #line default
        #line hidden
        
        
        #line 1498 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.CheckBox ScanDeep;
        
        #line default
        #line hidden
        
        
        #line 1502 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.CheckBox ScanOnline;
        
        #line default
        #line hidden
        
        
        #line 1506 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.ItemsControl OptList;
        
        #line default
        #line hidden
        
        
        #line 1512 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Grid OfferView;
        
        #line default
        #line hidden
        
        
        #line 1522 "..\..\MainWindow.xaml"
        internal System.Windows.Media.ImageBrush OfferImg;
        
        #line default
        #line hidden
        
        
        #line 1535 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock OfferFor;
        
        #line default
        #line hidden
        
        
        #line 1542 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock OfferName;
        
        #line default
        #line hidden
        
        
        #line 1554 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock OfferDesc;
        
        #line default
        #line hidden
        
        
        #line 1562 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock OfferMeta;
        
        #line default
        #line hidden
        
        
        #line 1590 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button OfferYes;
        
        #line default
        #line hidden
        
        
        #line 1600 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.ItemsControl ToastHost;
        
        #line default
        #line hidden
        
        
        #line 1610 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Grid Lightbox;
        
        #line default
        #line hidden
        
        
        #line 1625 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock LbZoomText;
        
        #line default
        #line hidden
        
        
        #line 1629 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock LbTitle;
        
        #line default
        #line hidden
        
        
        #line 1631 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock LbCaption;
        
        #line default
        #line hidden
        
        
        #line 1638 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Grid LbStage;
        
        #line default
        #line hidden
        
        
        #line 1649 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock LbOffline;
        
        #line default
        #line hidden
        
        
        #line 1655 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Grid LbContent;
        
        #line default
        #line hidden
        
        
        #line 1656 "..\..\MainWindow.xaml"
        internal System.Windows.Media.ScaleTransform LbScale;
        
        #line default
        #line hidden
        
        
        #line 1657 "..\..\MainWindow.xaml"
        internal System.Windows.Media.TranslateTransform LbPan;
        
        #line default
        #line hidden
        
        
        #line 1658 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Grid LbPair;
        
        #line default
        #line hidden
        
        
        #line 1659 "..\..\MainWindow.xaml"
        internal System.Windows.Media.TranslateTransform LbSlide;
        
        #line default
        #line hidden
        
        
        #line 1660 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Image LbAfter;
        
        #line default
        #line hidden
        
        
        #line 1665 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Image LbBefore;
        
        #line default
        #line hidden
        
        
        #line 1674 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Canvas LbDivider;
        
        #line default
        #line hidden
        
        
        #line 1676 "..\..\MainWindow.xaml"
        internal System.Windows.Shapes.Rectangle LbLine;
        
        #line default
        #line hidden
        
        
        #line 1694 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border LbKnob;
        
        #line default
        #line hidden
        
        
        #line 1712 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border LbBeforeTag;
        
        #line default
        #line hidden
        
        
        #line 1714 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock LbBeforeText;
        
        #line default
        #line hidden
        
        
        #line 1726 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border LbAfterTag;
        
        #line default
        #line hidden
        
        
        #line 1727 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock LbAfterText;
        
        #line default
        #line hidden
        
        
        #line 1732 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button LbPrev;
        
        #line default
        #line hidden
        
        
        #line 1736 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button LbNext;
        
        #line default
        #line hidden
        
        
        #line 1740 "..\..\MainWindow.xaml"
        internal System.Windows.Controls.ListBox LbStrip;
        
        #line default
        #line hidden
        
        
        #line 1756 "..\..\MainWindow.xaml"
        internal System.Windows.Shapes.Path MaxIcon;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
    }
}

#pragma warning restore CS1591
