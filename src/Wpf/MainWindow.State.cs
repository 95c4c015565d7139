/*
 * The main window's shared state: the fields, constants and enums that its partial files read.
 * AllGamesKey to EventPageOrder, _currentPageKey to _shownOrder and HubSection's first four
 * members are copies of those in the older one-file window (MainWindow.8.xaml.cs, left out of the
 * build); the rest the newer files use and nothing declared.
 */
using System.Windows;
using System.Windows.Threading;
using Hub.Wpf.Views;

namespace Hub.Wpf;

public partial class MainWindow
{
    private const string AllGamesKey = "__allgames__";
    private const string HubBackgroundPath = "background/hub/bg.jpg";

    // Page positions on the switching axis: Home → games → sections. A move to a higher position
    // slides up, to a lower one down.
    private const int EventsPageOrderBase = 100;
    private const int StorePageOrderBase = 150;
    private const int InventoryPageOrderBase = 200;
    private const int EventPageOrder = 1000;
    private const int NewsListPageOrder = 300;
    private const int ArticlePageOrder = 310;
    private const int ProfilePageOrder = 400;
    private const int DownloadsPageOrder = 500;

    /// <summary>The page key of the empty library, which is no project.</summary>
    private const string EmptyLibraryKey = "__library__";
    /// <summary>Finished and failed downloads kept in the Downloads list.</summary>
    private const int HistoryLimit = 20;
    /// <summary>Height of the bottom bar and its buttons.</summary>
    private const double BottomBarHeight = 44;
    /// <summary>The social link that says where "Top up H-coin" goes: "hub", "soon" or a page.</summary>
    private const string HCoinTopUpKey = "HCoinTopUp";
    /// <summary>The audience of the account's game codes when the game names none.</summary>
    private const string ChibiNinjaResource = "chibininja";

    private string? _currentPageKey;
    private AllGamesView? _allGamesView;
    private HubSection _section = HubSection.Home;
    private InventoryView? _inventoryView;
    private StoreView? _storeView;
    private int _inventoryAvailable;
    private NewsSection? _eventsSection;
    private EventPageView? _eventPage;
    private Task? _eventsLoading;
    private DalratroSsoInfo? _accountSso;
    private DalratroAuthClient.Tokens? _dalratroTokens;
    private PortalBalance? _portalBalance;
    private bool _exiting;
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    private bool _trayCreated;
    private bool _pageShown;
    private int _shownOrder;

    private string? _storePageKey;
    private string? _lastLibraryKey;
    private Action? _storeBack;
    private Action? _newsListBack;
    private Action? _articleBack;
    private NewsListView? _newsList;
    private NewsArticleView? _articleView;
    private string? _articleSlug;
    private UIElement? _emptyLibraryView;
    private bool? _railLibraryMode;
    private HashSet<string>? _seenNotificationSet;
    private DateTime _notifyPopupClosedAt;
    private bool _trayBalloonOpensNotifications;
    private System.Windows.Forms.Timer? _trayClickTimer;
    private System.Windows.Forms.Padding _trayItemPadding;
    private HubUpdateInfo? _hubUpdate;
    private bool _hubPromptOpen;
    private bool _installedCheckRunning;
    private bool _installedCheckAgain;
    private bool _languageOffered;
    private DispatcherTimer? _languageOfferTimer;
    private CurrencyDrawer? _currencyDrawer;
    private HubCurrencyState? _currencyState;
    private FriendsData? _friends;
    private FriendsPanelView? _friendsView;
    private DispatcherTimer? _friendsTimer;
    private Task? _friendsSync;
    private Task? _profileSync;
    private bool _friendsSyncAgain;
    private bool _profileSyncAgain;
    private string? _sentGame;
    private ProfileView? _profileView;
    private ServerProfile? _serverProfile;
    private string? _otherProfileId;
    private bool _rebornShell;
    private DownloadsView? _downloadsView;

    private enum HubSection
    {
        Home,
        Events,
        Store,
        Inventory,
        Profile,
        Games,
    }
}

/// <summary>How an installed game's download ended.</summary>
internal enum InstallOutcome
{
    Done,
    Paused,
    Cancelled,
    Failed,
}

/// <summary>How a row of the Downloads list ended.</summary>
internal enum DownloadEnd
{
    Done,
    Failed,
    Paused,
}
