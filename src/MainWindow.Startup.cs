/*
 * Sets up the main window at startup and runs the application's update check. The constructor
 * restores saved login details and creates the account, update, store-cloud and session services
 * over one shared API client. It then loads the encrypted local state into the store, product and
 * audit collections, binds filtered views to the grids, and attaches a tick handler to each
 * DispatcherTimer. Environment variables can replace or add Loaded handlers for automated runs.
 * CheckForUpdatesAsync compares the server version with the assembly version, starts a background
 * pre-download, prompts the user and hands off to RunUpdateFlowAsync, which ends by shutting the
 * application down. If a check fails while a newer version is pending, a 90-second retry loop
 * starts, and it stops once a login token exists.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AppWindow = System.Windows.Window;
using WindowStartupLocation = System.Windows.WindowStartupLocation;
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCheckBoxColumn = System.Windows.Controls.DataGridCheckBoxColumn;
using DataGridCell = System.Windows.Controls.DataGridCell;
using DataGridRow = System.Windows.Controls.DataGridRow;
using DataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MouseButton = System.Windows.Input.MouseButton;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using Orientation = System.Windows.Controls.Orientation;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Separator = System.Windows.Controls.Separator;
using TabControl = System.Windows.Controls.TabControl;
using TabItem = System.Windows.Controls.TabItem;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using Color = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MediaBrush = System.Windows.Media.Brush;
using MediaAnimation = System.Windows.Media.Animation;
using FormsKeys = System.Windows.Forms.Keys;
using TextWrapping = System.Windows.TextWrapping;
using Key = System.Windows.Input.Key;
using Point = System.Windows.Point;
using Application = System.Windows.Application;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using TextBlock = System.Windows.Controls.TextBlock;
using Cursors = System.Windows.Input.Cursors;
using TextBoxBase = System.Windows.Controls.Primitives.TextBoxBase;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBoxImage = System.Windows.MessageBoxImage;
using FontFamily = System.Windows.Media.FontFamily;
using SystemColors = System.Windows.SystemColors;
using ComboBox = System.Windows.Controls.ComboBox;

namespace Norvetra;

public partial class MainWindow
{
    private string copyBulkElemeSeller = "";
    private string copyBulkElemeStore = "";
    /// <summary>
    /// Keys compare case-insensitively, so two tab keys that differ only in letter case share one
    /// last-used time.
    /// </summary>
    private readonly Dictionary<string, DateTime> merchantTabUsedAt = new(StringComparer.OrdinalIgnoreCase);
    private string currentNavKey = "stores";
    private string expiryReminderText = "";
    private string sessionHealthText = "登录态：还没体检";
    private readonly SecureDataStore dataStore = new();
    private readonly SessionStore sessionStore = new();
    private readonly CredentialStore credentialStore = new();
    private string sessionSyncText = "登录态：随账号同步";
    /// <summary>
    /// These session maps use ordinal keys, unlike the merchant tab maps, so keys that differ only
    /// in case are separate entries.
    /// </summary>
    private readonly Dictionary<string, DateTime> sessionVerifiedAt = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> sessionUploadedAt = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> sessionUploadedHashes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> sessionSkipUntil = new(StringComparer.Ordinal);
    private readonly object sessionStateGate = new();
    /// <summary>
    /// Ticks every 60 seconds while running; its tick handler is attached in the constructor.
    /// </summary>
    private readonly DispatcherTimer authorizationTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    private readonly Dictionary<string, TabItem> merchantTabs = new(StringComparer.OrdinalIgnoreCase);
    private string selectedPlatformFilter = "全部平台";
    private string copyEntryPlatform = "美团";
    private string currentVersionText = "1.0.0";
    /// <summary>
    /// Initial and maximum count of one, so only one caller holds it at a time and any other
    /// awaiting caller waits for the release.
    /// </summary>
    private readonly SemaphoreSlim storeSyncLock = new(1, 1);
    private string lastCloudPullNote = "";
    private readonly ObservableCollection<Store> stores = new();
    /// <summary>
    /// These two rows are shown only when no saved state loads; otherwise the constructor clears
    /// them before adding the saved products.
    /// </summary>
    private readonly ObservableCollection<Product> products = new()
    {
        new Product("宠物主粮 2kg", "样板门店", "89.00", "126", "上架", "2026-09-17 12:30", "", "", "", "", "", "", "", "", "", "", ""),
        new Product("冻干鸡胸肉 80g", "样板门店（宠物用品）", "22.90", "68", "上架", "2026-09-17 11:12", "", "", "", "", "", "", "", "", "", "", "")
    };
    private readonly ObservableCollection<AuditEntry> auditEntries = new();
    /// <summary>
    /// Restarting this timer with Stop and Start pushes its tick back a full 600 ms, so a burst of
    /// changes inside that window leads to one FlushStateSave call.
    /// </summary>
    private readonly DispatcherTimer stateSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };
    /// <summary>
    /// The cloud sync tick handler stops its timer, so each Start produces one cloud save 10
    /// seconds later, while the pull timer keeps ticking every 12 seconds.
    /// </summary>
    private readonly DispatcherTimer cloudSyncTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    private readonly DispatcherTimer cloudPullTimer = new() { Interval = TimeSpan.FromSeconds(12) };
    private readonly DispatcherTimer housekeepingTimer = new() { Interval = TimeSpan.FromMinutes(2) };
    private StoreCloudMeta cloudMeta = StoreCloudMeta.Load();
    /// <summary>
    /// Both search timers act as one-shot debouncers: each tick handler stops its timer first, so
    /// keystrokes that keep restarting it within 300 ms lead to a single refresh.
    /// </summary>
    private readonly DispatcherTimer storeSearchTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private readonly DispatcherTimer productSearchTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private readonly DispatcherTimer verificationTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer overlayTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private string overlayKind = "";
    private string overlayCaptureText = "";
    private int overlayRecordStep = 1;
    private string overlayRecordText = "";
    private string overlayRecordPlatform = "";
    private string cloudSyncText = "未登录";
    private string lastActionText = "应用启动";
    /// <summary>
    /// The marquee and mascot timers run only while the window is active and not minimized; the
    /// Activated, Deactivated and StateChanged handlers in the constructor start and stop them.
    /// </summary>
    private readonly DispatcherTimer marqueeTimer = new() { Interval = TimeSpan.FromMilliseconds(60) };
    private readonly DispatcherTimer mascotTimer = new() { Interval = TimeSpan.FromMilliseconds(120) };
    /// <summary>
    /// Drives the periodic update check while logged in; StartRuntimeUpdateWatch and
    /// StopRuntimeUpdateWatch control it.
    /// </summary>
    private readonly DispatcherTimer runtimeUpdateTimer = new() { Interval = TimeSpan.FromMinutes(15) };
    private readonly DispatcherTimer updateRetryTimer = new() { Interval = TimeSpan.FromSeconds(90) };
    private readonly Dictionary<TabItem, (string, string)> merchantTabLabels = new();
    private double marqueeHue = 205;
    private readonly Dictionary<FrameworkElement, TranslateTransform> mascotTransforms = new();
    private readonly List<ProductRow> captureRows = new();
    private readonly List<ProductRow> copyRows = new();
    private readonly List<CategoryNode> copyCategories = new();
    private string captureStoreName = "";
    private string fallbackCategory = "其他";
    private UiPrefs uiPrefs = new();
    private List<CopyStoreOption> copySourceAllStores = new();
    private List<CopyStoreOption> copyTargetAllStores = new();
    private string copySourceKeyword = "";
    private string copyTargetKeyword = "";
    private string copySourceSignature = "";
    private readonly List<CopyItemOutcome> copyFailures = new();
    private string copyNotifyTarget = "";
    private string copyNotifyText = "";
    private readonly ObservableCollection<CopyQueueRow> copyQueueTasks = new();
    private readonly Dictionary<string, MerchantBrowserView> backgroundSessions = new();
    private readonly object backgroundSessionsGate = new();
    private readonly Dictionary<string, int> backgroundSessionRefs = new(StringComparer.Ordinal);
    private List<StoreTag> copyTargetTags = new();
    private string captureCategoryFilter = "全部商品";
    private string captureViewStore = "";
    private readonly DispatcherTimer sessionBackupTimer = new() { Interval = TimeSpan.FromMinutes(5) };
    private List<CloudSessionInfo> sessionBackupCloud = new();
    private DateTime sessionBackupCloudAt = DateTime.MinValue;
    private readonly ObservableCollection<StockResultRow> stockResultRows = new();
    private readonly List<StockRow> stockRows = new();
    private readonly Dictionary<string, Store> stockStoreLabels = new();
    private string stockElemeSeller = "";
    private string stockElemeStore = "";
    private string stockKeyword = "";
    /// <summary>
    /// Each applied stock change, with the row and its quantity before and after.
    /// </summary>
    private List<(StockRow row, long before, long after)> lastStockApplied = new();
    private readonly StockStoreShelf stockStoreShelf = new();
    private string stockLiveKey = "";

    public MainWindow()
    {
        InitializeComponent();
        Version version = typeof(MainWindow).Assembly.GetName().Version ?? new Version(1, 0, 0);
        string versionText = $"{version.Major}.{version.Minor}.{version.Build}";
        currentVersionText = versionText;
        LoginVersionText.Text = "当前版本：" + versionText;
        LoginLatestVersionText.Text = "正在检查最新版本……";
        SidebarVersionText.Text = "美宝 " + versionText;
        SettingsVersionText.Text = "当前版本：" + versionText + "；启动时会先检查更新，需要更新时请先完成更新再手动点击登录。";
        // A saved credential fills in the phone and password and ticks the remember box; with
        // none, the fields keep their initial values.
        var saved = credentialStore.Load();
        if (saved != null)
        {
            PhoneBox.Text = saved.Phone;
            PasswordBox.Password = saved.Password;
            RememberCheck.IsChecked = true;
        }
        // All four services share this one client instance.
        var apiClient = new OpenSslApiClient();
        accountService = new AccountService(apiClient);
        updateService = new UpdateService(apiClient);
        storeCloudService = new StoreCloudService(apiClient);
        sessionCloud = new StoreSessionCloud(apiClient);
        LoadSessionState();
        uiPrefs = UiPrefs.Load();
        if (AutoCloseOverlayCheck != null) AutoCloseOverlayCheck.IsChecked = uiPrefs.AutoCloseOverlay;
        uiPrefsReady = true;
        ApplySavedUiPrefs();
        authorizationTimer.Tick += AuthorizationTimer_Tick;
        // The first update check waits for ContentRendered, so any prompt appears over a window
        // that has already drawn.
        ContentRendered += CheckForUpdates;

        // With no saved state, the stores stay empty and the sample products remain.
        var state = dataStore.Load();
        if (state != null)
        {
            stores.Clear();
            int merged;
            // Each saved store is copied with a with-expression: a blank platform gets the default
            // platform name and the note goes through CleanOwnerNote, and only then does duplicate
            // merging run.
            var loaded = state.Stores.Select(store => store with
            {
                Platform = string.IsNullOrWhiteSpace(store.Platform) ? "美团" : store.Platform,
                Note = CleanOwnerNote(store.Note)
            }).ToList();
            foreach (var store in MergeDuplicateStores(loaded, out merged))
                stores.Add(store);
            // If any stores were merged, the list in memory no longer matches what was loaded, so
            // the state is marked dirty and the save timer is restarted. Its tick handler is
            // attached further down in this constructor, which still happens before any tick,
            // because ticks are queued on this same UI dispatcher.
            if (merged > 0)
            {
                AppLog.Write($"加载门店数据：合并了 {merged} 条重复门店（同一平台同一门店ID只保留一条），已自动清理");
                stateDirty = true;
                stateSaveTimer.Stop();
                stateSaveTimer.Start();
            }
            products.Clear();
            foreach (var product in state.Products)
                products.Add(product);
            foreach (var entry in state.AuditEntries)
                auditEntries.Add(entry);
        }

        // Binding the raw collections makes the grids display their default collection views, so
        // the filters set on those same default views just below decide which rows the grids show.
        StoreGrid.ItemsSource = stores;
        ProductGrid.ItemsSource = products;
        SortStoresByRecent();
        storeView = CollectionViewSource.GetDefaultView(stores);
        storeView.Filter = item => item is Store store && StoreMatchesFilters(store);
        productView = CollectionViewSource.GetDefaultView(products);
        productView.Filter = item => item is Product product && ProductMatchesFilter(product);

        // A change to the store list schedules a derived refresh, while a change to the product
        // list updates the status bar and empty hint at once.
        stores.CollectionChanged += (_, _) => ScheduleStoreDerivedRefresh();
        products.CollectionChanged += (_, _) =>
        {
            UpdateStatusBar();
            UpdateEmptyHint();
        };
        ((INotifyCollectionChanged)CopyLogList.Items).CollectionChanged += (_, _) => UpdatePaneHints();
        ((INotifyCollectionChanged)StockLogList.Items).CollectionChanged += (_, _) => UpdatePaneHints();
        ((INotifyCollectionChanged)CopyCategoryList.Items).CollectionChanged += (_, _) => UpdatePaneHints();
        ((INotifyCollectionChanged)CopyGrid.Items).CollectionChanged += (_, _) => UpdatePaneHints();
        ((INotifyCollectionChanged)StockResultGrid.Items).CollectionChanged += (_, _) => UpdatePaneHints();

        // Each search tick stops its own timer before filtering, so one debounced burst of typing
        // gives exactly one refresh.
        storeSearchTimer.Tick += (_, _) =>
        {
            storeSearchTimer.Stop();
            Filter_Changed(null, new RoutedEventArgs());
        };
        productSearchTimer.Tick += (_, _) =>
        {
            productSearchTimer.Stop();
            RefreshProductView();
        };
        verificationTimer.Tick += (_, _) => UpdateVerificationCountdown();
        overlayTimer.Tick += (_, _) => UpdateProgressOverlay();
        marqueeTimer.Tick += (_, _) => MarqueeTick();
        marqueeTimer.Start();
        mascotTimer.Tick += (_, _) => MascotTick();
        mascotTimer.Start();
        // Losing focus stops both animations; gaining focus restarts whichever of them is stopped.
        Deactivated += (_, _) =>
        {
            marqueeTimer.Stop();
            mascotTimer.Stop();
        };
        Activated += (_, _) =>
        {
            if (!marqueeTimer.IsEnabled) marqueeTimer.Start();
            if (!mascotTimer.IsEnabled) mascotTimer.Start();
        };
        // Minimizing stops both animations; any other state change restarts only the marquee, and
        // only while the window is active.
        StateChanged += (_, _) =>
        {
            if (WindowState == System.Windows.WindowState.Minimized)
            {
                marqueeTimer.Stop();
                mascotTimer.Stop();
                return;
            }
            if (IsActive && !marqueeTimer.IsEnabled) marqueeTimer.Start();
        };
        // Every 15 minutes the runtime check is started and its result is not awaited.
        runtimeUpdateTimer.Tick += (_, _) => RuntimeUpdateCheckAsync();
        updateRetryTimer.Tick += (_, _) => UpdateRetryTick();
        ((INotifyCollectionChanged)MerchantTabs.Items).CollectionChanged += (_, _) => RefreshStoreTabsBar();
        MerchantTabs.SelectionChanged += (_, _) =>
        {
            RefreshStoreTabsBar();
            NoteTabUsage(MerchantTabs.SelectedItem as TabItem);
        };

        SetWorkspaceHeader("店铺管理");
        MarqueeText.Text = BuildMarqueeText(null);
        LoadMarqueeNotesAsync();
        RefreshGroupFilter();
        UpdateStatusBar();
        UpdateEmptyHint();
        stateSaveTimer.Tick += (_, _) => FlushStateSave();
        // The tick stops the timer before saving, so another cloud save happens only after
        // something calls Start again.
        cloudSyncTimer.Tick += (_, _) =>
        {
            cloudSyncTimer.Stop();
            SaveCloudStoresAsync();
        };
        cloudPullTimer.Tick += async (_, _) => await CloudPullTickAsync();
        housekeepingTimer.Tick += (_, _) => RunPeriodicHousekeepingAsync();
        // Housekeeping starts here without any condition and then runs every 2 minutes for the
        // life of the window.
        housekeepingTimer.Start();
        SaveState("应用启动", "已加载本地加密数据仓");

        // Setting the auto-login variable to "1" replaces the normal login preparation; the other
        // variables add handlers alongside whichever of the two was chosen.
        if (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_AUTOLOGIN") == "1")
            Loaded += SmokeAutoLogin;
        else
            Loaded += PrepareLoginOnStartup;
        if (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_LOGINGATE") == "1")
            Loaded += (_, _) => LoginGateProbe();
        if (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_UPDATE_PROBE") == "1")
            Loaded += SmokeUpdateProbe;
        if (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_DDZ") == "1") Loaded += async (_, _) => await RunDdzSmokeAsync();
        // The OCR variable must be non-empty to take effect, while the stock-scan variable takes
        // effect with any value, even an empty one, and its tail variable defaults to an empty
        // string.
        if (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_OCR") is { Length: > 0 } ocrPaths) Loaded += async (_, _) => await RunOcrSmokeAsync(ocrPaths);
        if (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_STOCKSCAN") is { } stockPick) Loaded += async (_, _) => await new StockScanSmoke(this).RunStockSmokeAsync(stockPick, Environment.GetEnvironmentVariable("NORVETRA_SMOKE_STOCK_TAIL") ?? "");
        if (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_ELEAUDIT") == "1") Loaded += async (_, _) => await ReleaseEleCheckAsync();
        if (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_SELFTEST") == "1") Loaded += async (_, _) => await RunSelfTestAsync();
    }

    /// <summary>
    /// The startup check stays quiet when the app is already current and shows a prompt only when a
    /// newer version exists.
    /// </summary>
    private async void CheckForUpdates(object sender, EventArgs e)
    {
        await CheckForUpdatesAsync(showCurrentMessage: false, startWithUpdate: false);
    }

    /// <summary>
    /// A manual check also reports "already current" and "cannot reach the server" in a message
    /// box.
    /// </summary>
    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync(showCurrentMessage: true, startWithUpdate: false);
    }

    /// <summary>
    /// Ignored while an update is already running. If a copy task is running, the user must confirm
    /// first, and the normal update prompt still follows.
    /// </summary>
    private async void RuntimeUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (updateFlowActive) return;
        if (copyRunning &&
            MessageBox.Show("当前有复制或采集任务正在运行，现在更新会中断任务。仍然继续更新吗？", "美宝自动更新",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        await CheckForUpdatesAsync(showCurrentMessage: false, startWithUpdate: false);
    }

    private async Task CheckForUpdatesAsync(bool showCurrentMessage, bool startWithUpdate, bool silentRetry = false)
    {
        // Re-entry is refused while an update flow is running, so the retry timer and manual
        // clicks cannot start a second download.
        if (updateFlowActive) return;
        try
        {
            var latest = await updateService.GetLatestAsync();
            // 冒烟模式（NORVETRA_SMOKE_UPDATE_FAKE）：用构造出的"新版本"更新信息跑完整更新流程。
            string fake = Environment.GetEnvironmentVariable("NORVETRA_SMOKE_UPDATE_FAKE") ?? "";
            if (fake.Length > 0)
                latest = new UpdateInfo(fake,
                    "https://updates.example/smoke-fake.zip",
                    new string('0', 64), "冒烟：模拟发现新版本", true, null);
            Version current = typeof(MainWindow).Assembly.GetName().Version ?? new Version(1, 0, 0);
            // A null result or a version string that cannot be parsed counts as a failed check,
            // not as "up to date", and updateRequired keeps whatever value it had.
            if (latest == null || !Version.TryParse(latest.Version, out Version? remote))
            {
                LoginLatestVersionText.Text = "最新版本：暂时无法获取，可点击「检查更新」重试";
                if (showCurrentMessage) MessageBox.Show("暂时无法检查更新，请确认网络连接后重试。", "美宝自动更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            LoginLatestVersionText.Text = "最新版本：v" + latest.Version;
            TraceUpdate("latest=" + latest.Version + " current=" + currentVersionText);
            if (remote <= current)
            {
                // Clearing updateRequired and stopping the retry timer ends any pending retry
                // loop.
                updateRequired = null;
                updateRetryTimer.Stop();
                if (showCurrentMessage) MessageBox.Show("当前已经是最新版本 v" + currentVersionText + "。", "美宝自动更新", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string notes = string.IsNullOrWhiteSpace(latest.Notes) ? "包含功能改进与问题修复。" : latest.Notes;
            // This is set before anything below can throw, so the catch block knows a newer
            // version is pending and can start the retry loop. It also stays set when the user
            // declines the prompt.
            updateRequired = latest;
            if (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_UPDATE_FAIL") == "1")
                throw new InvalidOperationException("冒烟：模拟更新失败（NORVETRA_SMOKE_UPDATE_FAIL=1）");
            StartPreDownload(latest);
            // Because this check runs right after the pre-download starts, it is true only when
            // the package was already complete from an earlier run.
            string preReady = UpdateService.HasPreDownload(latest.Version, latest.Sha256)
                ? "更新包已提前下载好，点「是」后很快就能完成。\n\n" : "";
            // With startWithUpdate set, as the retry timer uses it, there is no prompt. A
            // mandatory update shows only an OK button and proceeds on OK; an optional update
            // proceeds only on Yes.
            if (!startWithUpdate)
            {
                var choice = MessageBox.Show($"{preReady}发现最新版本 {latest.Version}（当前 {currentVersionText}）\n\n{notes}\n\n是否现在更新到最新版本？",
                    "美宝自动更新", latest.Mandatory ? MessageBoxButton.OK : MessageBoxButton.YesNo, MessageBoxImage.Information);
                if ((!latest.Mandatory && choice != MessageBoxResult.Yes) || (latest.Mandatory && choice != MessageBoxResult.OK)) return;
            }

            // Exceptions from the download or install come back to the catch block below.
            await RunUpdateFlowAsync(latest, notes);
        }
        catch (Exception ex)
        {
            // The full exception is appended to update.log under the local application data
            // folder, and the folder is created first so the append has a target.
            string support = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvetra");
            Directory.CreateDirectory(support);
            await File.AppendAllTextAsync(Path.Combine(support, "update.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {ex}\n");
            TraceUpdate("error " + ex.GetType().Name + ": " + ex.Message);
            EndUpdateUi();
            // Failures with no pending newer version do not start a retry; they only report, or
            // leave a login hint.
            if (updateRequired != null)
            {
                // A logged-out user is told that login stays blocked until the update succeeds,
                // and a logged-in user is told they may keep working. Silent retries show no
                // dialog at all.
                if (!silentRetry && Environment.GetEnvironmentVariable("NORVETRA_SMOKE_UPDATE_FAIL") != "1")
                    MessageBox.Show((string.IsNullOrWhiteSpace(currentToken)
                        ? "更新过程中出现异常，暂时无法完成更新。\n\n" +
                          "为了保证所有电脑都用最新版本，更新到 v" + updateRequired.Version +
                          " 之前不能登录使用；美宝会自动重试，也可以点「登录」立即重新开始更新。"
                        : "更新过程中出现异常，暂时无法完成更新。\n\n" +
                          "可以继续当前工作，下次打开美宝时会重新尝试更新到 v" + updateRequired.Version + "。"),
                        "美宝自动更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                // This only arms the timer while no user is logged in.
                StartUpdateRetry();
            }
            else if (showCurrentMessage)
            {
                MessageBox.Show("暂时无法检查更新，请确认网络连接后重试。", "美宝自动更新", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                LoginHint.Text = "暂时无法检查更新，可以先正常登录。";
            }
        }
    }

    private void StartUpdateRetry()
    {
        // Once a token exists, no retry is scheduled. Stop followed by Start restarts the full
        // 90-second wait from now.
        if (updateRequired == null || !string.IsNullOrWhiteSpace(currentToken)) return;
        updateRetryTimer.Stop();
        updateRetryTimer.Start();
    }

    private void UpdateRetryTick()
    {
        // The timer stops itself once no update is pending, an update is already running, or a
        // user has logged in.
        if (updateRequired == null || updateFlowActive || !string.IsNullOrWhiteSpace(currentToken))
        {
            updateRetryTimer.Stop();
            return;
        }
        // startWithUpdate skips the prompt and goes straight to installing, and silentRetry
        // suppresses the failure dialog. A further failure re-arms this timer through the catch
        // block.
        _ = CheckForUpdatesAsync(false, true, silentRetry: true);
    }

    /// <summary>新版本一出现就后台开始下载更新包，弹窗/自动执行阶段只剩安装。已在下载时不重复；失败就算了。</summary>
    private void StartPreDownload(UpdateInfo latest)
    {
        try
        {
            // Without a hash the package cannot be matched, so nothing is downloaded.
            if (latest == null || string.IsNullOrWhiteSpace(latest.Sha256)) return;
            if (UpdateService.HasPreDownload(latest.Version, latest.Sha256))
            {
                AppLog.WriteDebug("v" + latest.Version + " 更新包已在预下载目录，跳过重复下载");
                return;
            }
            var running = preDownloadTask;
            // An unfinished earlier download is left to run, and no second task is started.
            if (running != null && !running.IsCompleted) return;
            // The task is stored but not awaited, so the next call can see whether it is still
            // running.
            preDownloadTask = updateService.PreDownloadAsync(latest, message => AppLog.WriteDebug(message));
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("启动预下载失败：" + ex.Message);
        }
    }

    /// <summary>执行一次托管更新：下载并校验更新包，然后退出程序交给安装流程。</summary>
    private async Task RunUpdateFlowAsync(UpdateInfo latest, string notes)
    {
        // Switches the window to its update display before the download starts; the caller's catch
        // block calls EndUpdateUi to undo this when something fails.
        BeginUpdateUi(latest.Version, notes);
        // Both callbacks go through Dispatcher.Invoke, so the message text and the progress bar
        // are updated on the UI thread whichever thread the service reports from.
        await updateService.DownloadAndInstallAsync(latest, message =>
        {
            Dispatcher.Invoke(() => { UpdateMessageText.Text = message; TraceUpdate("msg " + message); });
        }, percent =>
        {
            Dispatcher.Invoke(() => ApplyUpdateProgress(percent));
        });
        TraceUpdate("install-ready");
        // The bar is forced to 100 once the call returns, whatever percentage was reported last.
        ApplyUpdateProgress(100);
        UpdateMessageText.Text = "更新包已就绪，正在安装并重启美宝……";
        // The dialog blocks, so Shutdown runs only after the user dismisses it.
        MessageBox.Show("v" + latest.Version + " 的更新包已经下载并校验完成，美宝马上开始安装，装好后会自动重新打开。\n\n请在登录页手动点击「登录」。如果安装失败，美宝会自动恢复到原来的版本，并在下次打开时告诉你。",
            "美宝自动更新", MessageBoxButton.OK, MessageBoxImage.Information);
        Application.Current.Shutdown();
    }

    // 每 15 分钟自动检查一次更新；开始后 10 秒先检查一次（已登录时）。
    private void StartRuntimeUpdateWatch()
    {
        // The prompt flag is reset and the button hidden, so each login starts the watch with no
        // earlier prompt remembered.
        runtimeUpdatePromptShown = false;
        if (RuntimeUpdateButton != null) RuntimeUpdateButton.Visibility = Visibility.Collapsed;
        runtimeUpdateTimer.Stop();
        runtimeUpdateTimer.Start();
        // A single extra check runs 10 seconds later, and only if a token still exists at that
        // moment.
        _ = RuntimeUpdateCheckLaterAsync(TimeSpan.FromSeconds(10));
    }

    private void StopRuntimeUpdateWatch()
    {
        runtimeUpdateTimer.Stop();
        runtimeUpdatePromptShown = false;
        if (RuntimeUpdateButton != null) RuntimeUpdateButton.Visibility = Visibility.Collapsed;
    }

    private async Task RuntimeUpdateCheckLaterAsync(TimeSpan delay)
    {
        try
        {
            await Task.Delay(delay);
            // The token is checked again after the delay, so a logout during the wait cancels this
            // check.
            if (!string.IsNullOrWhiteSpace(currentToken)) await RuntimeUpdateCheckAsync();
        }
        catch (Exception ex)
        {
            // The caller does not await this method, so failures are logged here instead of being
            // thrown.
            AppLog.Write("运行中检查更新失败", ex);
        }
    }
}
