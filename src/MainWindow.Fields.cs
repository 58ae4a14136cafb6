using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Norvetra;

public partial class MainWindow
{
    // Services, created once in the constructor from the shared API client.
    private readonly AccountService accountService;
    private readonly UpdateService updateService;
    private readonly StoreCloudService storeCloudService;
    private readonly StoreSessionCloud sessionCloud;

    // Filtered views over stores and products, and the flags that guard their refreshes.
    private ICollectionView? storeView;
    private ICollectionView? productView;
    private bool uiPrefsReady;
    private bool stateDirty;
    private bool smokeFreshNoSave;
    private bool crashPromptShown;
    // SelfTest reads this field by reflection, so it stays a non-public instance field.
    private bool storeDerivedRefreshQueued;
    private bool updatingGroupFilter;
    private Store? contextMenuStore;

    // Account session (null token = logged out), register form and updates.
    private string? currentToken;
    private byte[]? sessionSyncKey;
    private bool resetMode;
    private int verificationSecondsLeft;
    private bool authorizationCheckRunning;
    // SelfTest reads this field by reflection, so it stays a non-public instance field.
    private UpdateInfo? updateRequired;
    private bool updateFlowActive;
    private string? updateStatusMessage;
    private Task<bool>? preDownloadTask;
    private bool runtimeUpdatePromptShown;
    private bool runtimeUpdateCheckRunning;
    private RecordProgressWindow? recordWindow;
    private DeviceListResult devices = DeviceListResult.Failed(null);
    private DateTime? cloudSyncedAt;

    // Store login-state sync and health check.
    private bool sessionHealthRunning;
    private bool sessionSyncBusy;
    private bool sessionBackupHooked;
    private bool sessionBackupRunning;

    // Copy and capture pages, progress overlay.
    private bool copyRunning;
    private CancellationTokenSource? copyCancellation;
    private bool copyRefreshing;
    private bool copySourceLoading;
    private bool copyQueueMode;
    private bool copyQueueRunning;
    private bool copyNotifyFailed;
    private CopyQueueWindow? copyQueueWindow;
    private bool captureIntoCopyRows;
    private MerchantBrowserView? captureView;
    private MerchantBrowserView? overlayCaptureView;
    private MerchantBrowserView? overlayRecordView;
    private Action? overlayRecordCancel;
    private bool productPagesBuilt;
    private int pageLogLinesSinceScroll;
    // SelfTest reads this field by reflection, so it stays a non-public instance field.
    private ApiSnifferPanel? snifferPanel;

    // Background store sessions, IM switch, housekeeping and the game window.
    private Window? backgroundSessionWindow;
    private Grid? backgroundSessionPanel;
    private bool imSwitchRunning;
    private bool imSwitchCancelRequested;
    private bool housekeepingRunning;
    private DouDizhuWindow? douDizhuWindow;

    // Marquee and mascots.
    private LinearGradientBrush? marqueeBrush;
    private double marqueeOffset;
    private int marqueeTicks;
    private double mascotPhase;

    // Stock page.
    private bool stockBusy;
    private bool stockStoreRefreshing;
    private Store? stockLoadedStore;
    private DateTime? stockLoadedAt;
    // stock-history.json keeps only the latest 5000 entries.
    private const int StockHistoryLimit = 5000;
}
