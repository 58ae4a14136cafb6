/*
 * Hosts an embedded WebView2 browser where a user signs in to a merchant back office, and gathers
 * the store's details from it. The constructor builds a status bar with buttons above the browser,
 * starts a 700 ms timer that drains sniffed response data, and defers browser startup to Loaded.
 * Startup installs a hook script before the first navigation, then wires crash reload, bounded
 * retry on transient network failures and frame tracking. In entry mode (no store and not probe
 * mode) it also adds response capture and two polling loops. Store data can also be read with the
 * step buttons or typed into a dialog, and those paths finish through CompleteCapture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;

namespace Norvetra;

public sealed partial class MerchantBrowserView : UserControl
{
    private readonly Microsoft.Web.WebView2.Wpf.WebView2 browser = new();
    /// <summary>
    /// FrameCreated appends each frame WebView2 reports to this list.
    /// </summary>
    private readonly List<CoreWebView2Frame> frames = [];
    private readonly TextBlock statusText = new();
    /// <summary>
    /// An empty string means the field has not been captured yet. PollVisibleCaptureAsync polls
    /// faster while name or id is still empty, and the manual dialog uses these values as defaults.
    /// </summary>
    private string capturedPhone = "", capturedName = "", capturedId = "", capturedCity = "";
    private string capturedAvatarUrl = "", capturedOwner = "";
    private readonly CancellationTokenSource lifetimeCts = new();
    private readonly List<string> diagnosticJsonResponses = [];
    // Response hits scanned off the UI thread, waiting for ApplyPendingHits.
    private readonly System.Collections.Concurrent.ConcurrentQueue<JsonHits> pendingHits = new();
    /// <summary>
    /// This is a DispatcherTimer, so DrainSnifferAsync runs on the UI thread. It is started in the
    /// constructor, which means it ticks before the browser exists.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer sniffTimer = new() { Interval = TimeSpan.FromMilliseconds(700) };
    /// <summary>
    /// This default is what the manual dialog path passes as the store status, unless other code
    /// overwrites it.
    /// </summary>
    private string capturedStoreStatus = "营业中";
    /// <summary>
    /// Starting at DateTime.MinValue makes the first elapsed-time check treat these moments as long
    /// past.
    /// </summary>
    private DateTime requiredCompleteSince = DateTime.MinValue;
    private DateTime lastLoginWaitNoticeAt = DateTime.MinValue;
    private DateTime lastLoginWaitLogAt = DateTime.MinValue;
    private DateTime lastAccountMenuClickAt = DateTime.MinValue;
    private DateTime elemeShopNavAt = DateTime.MinValue, elemeNoticeAt = DateTime.MinValue;

    /// <summary>
    /// A null store selects entry mode. That mode changes the status text, adds the three step
    /// buttons on one platform, clears automation session keys and enables response capture.
    /// </summary>
    private MerchantBrowserView(string platform, string profileKey, Store? store, Action<DiscoveredStore>? discovered, Action<bool, string>? sessionStateChanged, Action<IReadOnlyList<Product>, Store>? productsCaptured = null)
    {
        // Any value other than the exact first literal falls back to the second literal, so an
        // unknown or misspelled name selects that platform.
        this.platform = platform == "饿了么" ? "饿了么" : "美团";
        this.profileKey = profileKey;
        this.store = store;
        this.discovered = discovered;
        this.sessionStateChanged = sessionStateChanged;
        this.ProductsCaptured = productsCaptured;
        merchantUrl = this.platform == "饿了么" ? "https://nr.ele.me/#/" : "https://e.waimai.meituan.com/";
        // Each profileKey gets its own WebView2 user-data folder, so logins stay separate per
        // store. For example, key abc maps to LocalApplicationData\Norvetra\StoreProfiles\abc.
        ProfileRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvetra", "StoreProfiles", profileKey);

        // Row 0 sizes to the status bar and row 1 gives all remaining height to the browser.
        var grid = new Grid();
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        var bar = new Grid { Background = Brushes.White, Margin = new Thickness(14, 8, 14, 8) };
        statusText.Text = store == null
            ? (this.platform == "饿了么"
                ? "请在下方窗口登录淘宝闪购零售商家端；美宝会自动读取门店资料并完成录入，无需其它操作"
                : $"请登录{this.platform}；先展开账号菜单读取手机号，再进入门店信息完成录入")
            : $"{this.platform} · {store.Name}  |  独立登录会话已保留";
        statusText.Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105));
        statusText.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(statusText);
        var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // The step buttons appear only in entry mode on the non-first platform. On the other
        // platform manualCompleteButton stays unassigned here.
        if (store == null && this.platform != "饿了么")
        {
            var readPhone = new Button { Content = "① 读取手机号", Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 5, 12, 5) };
            readPhone.Click += async (_, _) => await CapturePhoneOnlyAsync();
            right.Children.Add(readPhone);
            var readStore = new Button { Content = "② 读取门店信息并完成", Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 5, 12, 5) };
            readStore.Click += async (_, _) => await CaptureStoreOnlyAsync();
            right.Children.Add(readStore);
            var manual = new Button { Content = "③ 手动补全并完成", Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 5, 12, 5) };
            manual.Click += (_, _) => OpenManualCompleteDialog();
            right.Children.Add(manual);
            manualCompleteButton = manual;
        }
        var refresh = new Button { Content = "刷新页面", Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 5, 12, 5) };
        // The null-conditional call makes a click before initialization a no-op rather than an
        // exception.
        refresh.Click += (_, _) => { try { browser.CoreWebView2?.Reload(); } catch (Exception error) { AppLog.WriteIgnored(error); } };
        right.Children.Add(refresh);
        var external = new Button { Content = "在系统浏览器打开", Padding = new Thickness(12, 5, 12, 5) };
        external.Click += (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(merchantUrl) { UseShellExecute = true });
        right.Children.Add(external);
        bar.Children.Add(right); grid.Children.Add(bar);
        Grid.SetRow(browser, 1); grid.Children.Add(browser); Content = grid;
        // Loaded can fire more than once, for example after re-parenting, which is why
        // InitializeBrowserAsync returns the same task.
        Loaded += async (_, _) => { await InitializeBrowserAsync(); };
        sniffTimer.Tick += async (_, _) => await DrainSnifferAsync();
        sniffTimer.Start();
    }

    // 入口幂等：已有 CoreWebView2 直接返回；否则缓存一次性初始化 Task，之后的 Loaded 一律复用。
    private Task InitializeBrowserAsync()
    {
        if (browser.CoreWebView2 != null)
        {
            return Task.CompletedTask;
        }
        // The cached task is cleared in InitializeBrowserCoreAsync's catch block, so a failed
        // start can be retried on the next Loaded.
        return browserInitTask ??= InitializeBrowserCoreAsync();
    }

    /// <summary>
    /// IsShutdown is checked again after every await because the view may close while the
    /// environment or core is still starting. The later exits call BrowserEnvironment.Forget for
    /// this profile.
    /// </summary>
    private async Task InitializeBrowserCoreAsync()
    {
        string? profileRoot = null;
        try
        {
            if (IsShutdown)
            {
                return;
            }
            profileRoot = ProfileRoot;
            var environment = await BrowserEnvironment.GetAsync(profileRoot);
            if (IsShutdown)
            {
                BrowserEnvironment.Forget(profileRoot);
                return;
            }
            // browserStartGate lets only one EnsureCoreWebView2Async run at a time. The release
            // sits in finally so that a failed start does not hold the gate.
            await browserStartGate.WaitAsync();
            try
            {
                if (IsShutdown)
                {
                    return;
                }
                await browser.EnsureCoreWebView2Async(environment);
            }
            finally
            {
                browserStartGate.Release();
            }
            if (IsShutdown)
            {
                BrowserEnvironment.Forget(profileRoot);
                return;
            }
            browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // userScript 必须在任何页面导航（含 CoreWebView2.Navigate）之前装上。
            try { await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(ApiSniffer.BuildHookScript()); }
            catch (Exception error) { AppLog.Write("安装接口嗅探脚本失败", error); }
            // A process failure is logged and then followed by an unconditional reload. This path
            // has no retry cap.
            browser.CoreWebView2.ProcessFailed += (_, failed) =>
            {
                AppLog.Write($"WebView2 进程异常：{failed.ProcessFailedKind}；reason={failed.Reason}；exit={failed.ExitCode}");
                statusText.Text = $"浏览器内核异常（{failed.ProcessFailedKind}），正在尝试自动恢复…";
                try { browser.CoreWebView2?.Reload(); } catch (Exception reloadError) { AppLog.WriteIgnored(reloadError); }
            };
            // A success resets the retry count and replaces any retry notice.
            browser.CoreWebView2.NavigationCompleted += (_, completed) =>
            {
                if (completed.IsSuccess)
                {
                    navigationRetryCount = 0;
                    if (navigationRetryNotice)
                    {
                        navigationRetryNotice = false;
                        statusText.Text = "页面已加载完成。";
                    }
                    return;
                }
                // 抓取已经完成后不再重试
                if (captureCompleted)
                {
                    return;
                }
                // The CompareExchange ensures only one retry timer is pending. The busy flag
                // clears only after that timer has issued its Reload. Because the count is
                // incremented first, the first retry waits RetryDelaySeconds(1).
                if (IsRetriableNavigationError(completed.WebErrorStatus)
                    && navigationRetryCount < MaxNavigationRetries
                    && Interlocked.CompareExchange(ref navigationRetryBusy, 1, 0) == 0)
                {
                    navigationRetryCount++;
                    navigationRetryNotice = true;
                    statusText.Text = $"页面加载被中断（{completed.WebErrorStatus}），正在自动重试第 {navigationRetryCount}/{MaxNavigationRetries} 次…";
                    AppLog.Write($"商家后台加载中断，自动重试第 {navigationRetryCount} 次｜{completed.WebErrorStatus}｜{browser.Source}");
                    // Each retry creates its own timer, which stops itself on its first tick and
                    // so fires once.
                    var retryTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(RetryDelaySeconds(navigationRetryCount)) };
                    retryTimer.Tick += (_, _) =>
                    {
                        retryTimer.Stop();
                        try { browser.CoreWebView2?.Reload(); } catch (Exception reloadError) { AppLog.Write("自动重试加载商家后台失败", reloadError); }
                        Interlocked.Exchange(ref navigationRetryBusy, 0);
                    };
                    retryTimer.Start();
                    return;
                }
                // This text is reached for non-retriable errors, once MaxNavigationRetries is used
                // up, or while a retry is already pending.
                statusText.Text = $"页面加载失败（{completed.WebErrorStatus}）。可点击页面上方「刷新页面」再试，或用「在系统浏览器打开」继续操作。";
            };
            // In entry mode every new frame has the automation step keys removed from its
            // sessionStorage, so the step sequence restarts inside that frame.
            browser.CoreWebView2.FrameCreated += async (_, e) =>
            {
                frames.Add(e.Frame);
                // 录入模式：每个 frame 创建时清除自动化步骤的会话状态。
                if (store == null)
                {
                    try { await e.Frame.ExecuteScriptAsync("sessionStorage.removeItem('__norvetraV4Step');sessionStorage.removeItem('__norvetraV4Phone');sessionStorage.removeItem('__norvetraV4AccountOpened');sessionStorage.removeItem('__norvetraV4StoreNav');sessionStorage.removeItem('__norvetraV4LicenseNav');"); }
                    catch (Exception error) { AppLog.WriteIgnored(error); }
                }
            };
            // 录入模式：接口抓取 + 可见数据轮询 + 自动化脚本轮询。
            if (store == null && !ProbeMode)
            {
                // Response capture is attached only in entry mode outside probe mode.
                browser.CoreWebView2.WebResourceResponseReceived += CaptureResponseAsync;
                // This handler was subscribed after the retry handler, so it runs after it. It
                // clears the step keys in the main document on the first completed navigation
                // only, and then runs CaptureVisibleDataAsync after every navigation, successful
                // or not.
                browser.CoreWebView2.NavigationCompleted += async (_, _) =>
                {
                    if (!captureStateInitialized)
                    {
                        captureStateInitialized = true;
                        try { await browser.CoreWebView2.ExecuteScriptAsync("sessionStorage.removeItem('__norvetraV4Step');sessionStorage.removeItem('__norvetraV4Phone');sessionStorage.removeItem('__norvetraV4AccountOpened');sessionStorage.removeItem('__norvetraV4StoreNav');sessionStorage.removeItem('__norvetraV4LicenseNav');"); }
                        catch (Exception error) { AppLog.WriteIgnored(error); }
                    }
                    await CaptureVisibleDataAsync();
                };
                // Both loops are started without being awaited. They run alongside the view and
                // stop on their own conditions.
                PollVisibleCaptureAsync();
                PollCaptureAsync();
            }
            // The hook script was added before this call so that it applies to the first page.
            // InitialUrlOverride takes precedence over the platform URL.
            browser.CoreWebView2.Navigate(InitialUrlOverride ?? merchantUrl);
            navigationRetryCount = 0;
            // Authorization monitoring starts only when there is a store to watch or at least one
            // login or discovery callback to notify.
            if (store != null || LoginDetected != null || discovered != null)
            {
                MonitorAuthorizationAsync();
            }
            if (ProbeMode) statusText.Text = "接口探测模式：即将打开商品管理页面并记录数据接口…";
        }
        catch (Exception error)
        {
            // When the view is closing, the error is logged only at debug level and no message is
            // shown.
            if (IsShutdown)
            {
                if (profileRoot != null)
                {
                    BrowserEnvironment.Forget(profileRoot);
                }
                AppLog.WriteDebug($"浏览器关闭过程中忽略初始化异常：{platform}｜{error.GetType().Name}");
                return;
            }
            browserInitTask = null; // 一次性门控失败不缓存，允许重试
            if (profileRoot != null)
            {
                BrowserEnvironment.Forget(profileRoot);
            }
            // A missing runtime, or any message that mentions WebView2, produces the install hint.
            // Every other failure produces the network hint.
            var detail = error is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException || error.Message.Contains("WebView2", StringComparison.OrdinalIgnoreCase)
                ? "本机缺少 Microsoft Edge WebView2 运行环境，请先安装再试：https://go.microsoft.com/fwlink/p/?LinkId=2124703"
                : "请检查网络连接后重试。";
            AppLog.Write($"打开{platform}商家后台失败", error);
            statusText.Text = $"无法打开{platform}商家后台。{detail}";
            // Quiet suppresses only the modal box. The status text and the log are still written.
            if (!Quiet) MessageBox.Show($"无法打开{platform}商家后台。\n\n{detail}\n\n{error.Message}", "美宝", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // 网络性瞬时中断（连接中断/重置/断开/无法连接/DNS/超时/服务不可达）允许自动重试；其余不重试
    private static bool IsRetriableNavigationError(CoreWebView2WebErrorStatus status) => status switch
    {
        CoreWebView2WebErrorStatus.ConnectionAborted
            or CoreWebView2WebErrorStatus.ConnectionReset
            or CoreWebView2WebErrorStatus.Disconnected
            or CoreWebView2WebErrorStatus.HostNameNotResolved
            or CoreWebView2WebErrorStatus.CannotConnect
            or CoreWebView2WebErrorStatus.Timeout
            or CoreWebView2WebErrorStatus.ServerUnreachable => true,
        _ => false
    };

    /// <summary>
    /// The script collapses whitespace in the top document's body text and returns the 1 plus ten
    /// digits that follow the bound-phone label. The JSON string returned by ExecuteScriptAsync is
    /// then unwrapped, so "\"1xxxxxxxxxx\"" becomes 1xxxxxxxxxx. TryCompleteCapture runs because
    /// the phone may be the last missing field. Any exception shows one generic retry message.
    /// </summary>
    private async Task CapturePhoneOnlyAsync()
    {
        if (browser.CoreWebView2 == null) return;
        try
        {
            var result = await browser.CoreWebView2.ExecuteScriptAsync("(() => { const text=(document.body?.innerText||'').replace(/\\s+/g,' '); return (text.match(/绑定手机\\s*(1\\d{10})/)||[])[1]||''; })()");
            capturedPhone = JsonSerializer.Deserialize<string>(result) ?? "";
            if (string.IsNullOrWhiteSpace(capturedPhone))
            {
                MessageBox.Show("未看到绑定手机号。请先展开右上角账号菜单，再点击此按钮。", "美宝录入");
                return;
            }
            statusText.Text = "手机号 " + capturedPhone + " 已读取；请进入“门店管理 → 门店信息”，再点击第二步";
            TryCompleteCapture();
            MessageBox.Show("手机号读取完成。现在请进入“门店管理 → 门店信息”。", "第一步完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch { MessageBox.Show("手机号读取失败，请保持账号菜单展开后重试。", "美宝录入"); }
    }

    /// <summary>
    /// Step two requires the phone from step one. StorePageScript returns JSON text inside a JSON
    /// string, so it is deserialized twice with case-insensitive names. Name, id and normalized
    /// city must all be non-blank. The phone is taken from capturedPhone ahead of the page's phone
    /// via FirstNonEmpty.
    /// </summary>
    private async Task CaptureStoreOnlyAsync()
    {
        if (browser.CoreWebView2 == null || discovered == null) return;
        if (string.IsNullOrWhiteSpace(capturedPhone))
        {
            MessageBox.Show("请先展开账号菜单并完成第一步“读取手机号”。", "美宝录入");
            return;
        }
        try
        {
            var result = await browser.CoreWebView2.ExecuteScriptAsync(StorePageScript);
            var jsonText = JsonSerializer.Deserialize<string>(result);
            var data = string.IsNullOrWhiteSpace(jsonText) ? null : JsonSerializer.Deserialize<StorePageData>(jsonText, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            var city = data == null ? "" : NormalizeCity(data.City);
            if (data == null || string.IsNullOrWhiteSpace(data.Name) || string.IsNullOrWhiteSpace(data.Id) || string.IsNullOrWhiteSpace(city))
            {
                MessageBox.Show("门店资料未读取完整。请确认当前已打开“门店管理 → 门店信息”页面，并能看到门店名称、ID 和地址；也可以点击“③ 手动补全并完成”。", "美宝录入");
                return;
            }
            CompleteCapture(new DiscoveredStore(data.Name.Trim(), data.Id.Trim(), city, platform, "已授权", profileKey, FirstNonEmpty(capturedPhone, data.Phone), data.StoreStatus, data.AvatarUrl, data.Owner));
        }
        catch { MessageBox.Show("门店资料读取失败，请保持“门店信息”页面打开后重试。", "美宝录入"); }
    }

    /// <summary>
    /// The dialog does nothing without a discovery callback or after completion. It attaches an
    /// owner only when the parent window is visible, and a cancelled dialog leaves the capture open
    /// for another try.
    /// </summary>
    private void OpenManualCompleteDialog()
    {
        if (discovered == null || captureCompleted) return;
        // 手动补全时沿用已自动抓到的字段作默认值
        var dialog = new CaptureCompleteWindow(platform, capturedName, capturedId, NormalizeCity(capturedCity), capturedPhone, capturedOwner, capturedAvatarUrl);
        var owner = System.Windows.Window.GetWindow(this);
        if (owner is { IsVisible: true }) dialog.Owner = owner;
        // 取消时不完成录入，稍后可再点
        if (dialog.ShowDialog() != true) return;
        CompleteCapture(new DiscoveredStore(dialog.StoreName, dialog.StoreId, dialog.City, platform, "已授权", profileKey, dialog.Phone, capturedStoreStatus, dialog.AvatarUrl, dialog.OwnerName));
    }

    /// <summary>
    /// Unwraps up to two nested data objects, then looks for eleId or merchantId and merchantName
    /// or loginMerchantName. Either one is enough, so {"data":{"data":{"merchantId":"9"}}} returns
    /// true. Malformed JSON returns false.
    /// </summary>
    private static bool ElemePayloadHasShop(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            {
                root = data;
                if (root.TryGetProperty("data", out var inner) && inner.ValueKind == JsonValueKind.Object)
                {
                    root = inner;
                }
            }
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            var id = JsonText(root, "eleId");
            if (id.Length == 0)
            {
                id = JsonText(root, "merchantId");
            }
            var name = JsonText(root, "merchantName");
            if (name.Length == 0)
            {
                name = JsonText(root, "loginMerchantName");
            }
            return id.Length > 0 || name.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The host is tested for passport, login or account, and the path for /login, /eb_login or
    /// /passport. These are substring matches, so a path like /login_status also counts. A relative
    /// or unparsable string makes the Uri constructor throw, which returns false.
    /// </summary>
    private static bool IsLoginEndpoint(string uri)
    {
        try
        {
            var parsed = new Uri(uri);
            var host = parsed.Host;
            if (host.Contains("passport", StringComparison.OrdinalIgnoreCase) || host.Contains("login", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (host.Contains("account", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            var path = parsed.AbsolutePath;
            return path.Contains("/login", StringComparison.OrdinalIgnoreCase)
                || path.Contains("/eb_login", StringComparison.OrdinalIgnoreCase)
                || path.Contains("/passport", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsDiagnosticUri(string uri) => IsShopDataUri(uri);

    /// <summary>
    /// This is a case-insensitive substring test on the whole string, query included, and any
    /// single marker is enough. For example, .../api/getShopInfo?x=1 matches through getshopinfo.
    /// </summary>
    private static bool IsShopDataUri(string uri) =>
        uri.Contains("/poi", StringComparison.OrdinalIgnoreCase)
        || uri.Contains("/shop", StringComparison.OrdinalIgnoreCase)
        || uri.Contains("wmpoi", StringComparison.OrdinalIgnoreCase)
        || uri.Contains("/store", StringComparison.OrdinalIgnoreCase)
        || uri.Contains("/qualification", StringComparison.OrdinalIgnoreCase)
        || uri.Contains("/retail", StringComparison.OrdinalIgnoreCase)
        || uri.Contains("/merchant", StringComparison.OrdinalIgnoreCase)
        || uri.Contains("/businessStatus", StringComparison.OrdinalIgnoreCase)
        || uri.Contains("/progress/", StringComparison.OrdinalIgnoreCase)
        || uri.Contains("/account/", StringComparison.OrdinalIgnoreCase)
        || uri.Contains("newretail", StringComparison.OrdinalIgnoreCase)
        || uri.Contains("/crm/", StringComparison.OrdinalIgnoreCase)
        || uri.Contains("getshopinfo", StringComparison.OrdinalIgnoreCase)
        || uri.Contains("getloginshopuser", StringComparison.OrdinalIgnoreCase)
        || uri.Contains("shopuserinfo", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any /order segment disqualifies the URI even when shop also appears. For example,
    /// .../shop/order/list returns false.
    /// </summary>
    private static bool IsElemeShopUri(string uri) =>
        !uri.Contains("/order", StringComparison.OrdinalIgnoreCase)
        && (uri.Contains("shop", StringComparison.OrdinalIgnoreCase)
            || uri.Contains("merchant", StringComparison.OrdinalIgnoreCase)
            || uri.Contains("storeSetup", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Time spent waiting for login does not count toward the 180 attempts, but the login cap is
    /// measured from the loop's start. After login the loop polls every 1 s while name or id is
    /// missing, otherwise every 2.5 s. A round is skipped while visiblePollBusy is already set.
    /// </summary>
    private async Task PollVisibleCaptureAsync()
    {
        var waitingLoginSince = DateTime.Now;
        var attempt = 0;
        while (attempt < 180 && !captureCompleted && !IsShutdown)
        {
            if (!loginDetected)
            {
                if (DateTime.Now - waitingLoginSince > TimeSpan.FromSeconds(LoginWaitCapSeconds))
                {
                    return;
                }
                await Task.Delay(TimeSpan.FromSeconds(1));
                continue;
            }
            attempt++;
            await Task.Delay(string.IsNullOrWhiteSpace(capturedName) || string.IsNullOrWhiteSpace(capturedId) ? 1000 : 2500);
            if (captureCompleted || IsShutdown)
            {
                return;
            }
            if (Interlocked.CompareExchange(ref visiblePollBusy, 1, 0) == 0)
            {
                try
                {
                    await CaptureVisibleDataAsync();
                }
                finally
                {
                    Interlocked.Exchange(ref visiblePollBusy, 0);
                }
            }
        }
    }

    /// <summary>
    /// The method waits up to 80 × 500 ms = 40 s for the core and otherwise returns no-core, then
    /// pauses a fixed 6 s. The route splits on |, with entries trimmed and blanks dropped, so "a|
    /// |b" runs steps a and b. A failing step is recorded in the report and the remaining steps
    /// still run.
    /// </summary>
    public async Task<string> ProbeAsync(string route, int seconds)
    {
        var report = new StringBuilder();
        var wait = 0;
        while (wait < 80 && browser.CoreWebView2 == null)
        {
            await Task.Delay(500);
            wait++;
        }
        if (browser.CoreWebView2 == null)
        {
            return "no-core";
        }
        await Task.Delay(6000);
        foreach (var step in route.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            report.AppendLine($"### route={step}");
            try
            {
                await RunProbeAsync(step, seconds, report);
            }
            catch (Exception error)
            {
                report.AppendLine("route-fail=" + error.Message);
            }
        }
        return report.ToString();
    }
}
