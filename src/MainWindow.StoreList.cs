/*
 * Runs the main window's login page, periodic session checks, logout, store list filtering, status
 * bar and empty-state hints, and the flow that records a new store from a merchant browser tab.
 * The login, logout and timer handlers share state such as currentToken, resetMode, the sync
 * timers and the status-bar text fields. Filter changes always refresh storeView first, then
 * UpdateStatusBar and UpdateEmptyHint, because both read the grid's filtered item count. The
 * updatingGroupFilter and storeDerivedRefreshQueued flags stop refreshes from running again while
 * a refresh is already in progress. AddStore ties a capture browser view, a provisional tab and
 * the progress overlay together through one callback that saves the recorded store.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System.Text.RegularExpressions;

namespace Norvetra;

/// <summary>
/// 主窗口后台代码。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Leaves reset mode first so the register button no longer acts as a reset button, then hides
    /// the register form. The active mode button gets a pink background with white text, and the
    /// inactive one gets the reverse.
    /// </summary>
    private void ShowLoginMode()
    {
        ResetResetMode();
        RegisterForm.Visibility = Visibility.Collapsed;
        LoginForm.Visibility = Visibility.Visible;
        RegisterModeButton.Background = Brushes.White;
        RegisterModeButton.Foreground = new SolidColorBrush(Color.FromRgb(255, 111, 174));
        LoginModeButton.Background = new SolidColorBrush(Color.FromRgb(255, 111, 174));
        LoginModeButton.Foreground = Brushes.White;
    }

    private void ResetResetMode()
    {
        // Does nothing outside reset mode, so calling it on every switch to login does not wipe
        // text on a normal register form.
        if (!resetMode)
        {
            return;
        }
        resetMode = false;
        // 退出重置模式：注册按钮/发码恢复默认文案，避免再点会误触发重置
        RegisterButton.Content = "注册账号";
        SendCodeButton.Content = "获取验证码";
        RegisterHint.Text = "";
        RegisterPasswordBox.Clear();
        RegisterPasswordConfirmBox.Clear();
        VerifyCodeBox.Clear();
    }

    /// <summary>
    /// Runs on authorizationTimer. authorizationCheckRunning stops a tick from starting while an
    /// earlier async check is still awaiting, and the token check skips ticks while logged out.
    /// </summary>
    private async void AuthorizationTimer_Tick(object? sender, EventArgs e)
    {
        if (authorizationCheckRunning || string.IsNullOrWhiteSpace(currentToken))
        {
            return;
        }
        authorizationCheckRunning = true;
        try
        {
            SessionValidation result = await accountService.ValidateSessionAsync(currentToken);
            // A logout decision from the server wins over everything else. Only a valid session
            // goes on to cloud work.
            if (result.ShouldLogout)
            {
                ForceLogout(result.Error ?? "登录已失效");
            }
            else if (result.Valid)
            {
                // When local changes are still waiting to upload, Stop then Start restarts
                // cloudSyncTimer's interval rather than pulling, so a pull cannot overwrite
                // pending edits. Otherwise stores are pulled silently.
                if (HasPendingCloudUpload())
                {
                    cloudSyncTimer.Stop();
                    cloudSyncTimer.Start();
                }
                else
                {
                    await LoadCloudStoresAsync(force: false, showMessage: false);
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("账号状态检查失败", ex);
        }
        finally
        {
            // Cleared in finally so that an exception or a forced logout does not block every
            // later tick.
            authorizationCheckRunning = false;
        }
    }

    private void PrepareLoginOnStartup(object? sender, RoutedEventArgs e)
    {
        // Unsubscribes itself, so this runs only on the first Loaded event.
        Loaded -= PrepareLoginOnStartup;
        try
        {
            string? installResult = UpdateService.ConsumeInstallResult();
            if (installResult is not null)
            {
                AppLog.Write("更新结果：" + installResult.Replace("\n", " "));
                // A result starting with "已更新" counts as success: it is shown in the login hint
                // and the method returns early, skipping the saved-account hint. Any other result
                // shows a warning dialog and continues.
                if (installResult.StartsWith("已更新"))
                {
                    LoginHint.Foreground = new SolidColorBrush(Color.FromRgb(255, 111, 174));
                    LoginHint.Text = installResult;
                    return;
                }
                else
                {
                    System.Windows.MessageBox.Show(installResult, "美宝自动更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            // 不再自动登录：保留上次手机号便于用户点「登录」，但必须由用户手动输入密码
            SavedCredential? saved = credentialStore.Load();
            // The hint appears if either a saved credential or a stored session exists. Neither
            // one fills the password or logs in.
            bool hasSession = !string.IsNullOrWhiteSpace(sessionStore.Load());
            if (saved is not null || hasSession)
            {
                LoginHint.Foreground = new SolidColorBrush(Color.FromRgb(91, 67, 81));
                LoginHint.Text = "已检测到上次登录账号，美宝不再自动登录，请点击「登录」继续。";
            }
            AppLog.Write("启动进入登录页，等待用户手动登录");
        }
        catch (Exception ex)
        {
            AppLog.Write("准备登录页失败", ex);
        }
    }

    private void LoginInput_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        e.Handled = true;
        // Enter in the phone box only moves focus to the password box. Enter in any other box
        // wired to this handler starts a login without awaiting it.
        if (sender == PhoneBox)
        {
            PasswordBox.Focus();
        }
        else
        {
            LoginAsync();
        }
    }

    private void RegisterInput_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        e.Handled = true;
        // Enter in any register field behaves like clicking the register button. The
        // null-forgiving sender is passed straight through.
        Register_Click(sender!, e);
    }

    private void ForgetPassword_Click(object sender, MouseButtonEventArgs e)
    {
        // 「忘记密码？」切到注册页的「重置密码」模式（手机号 + 验证码 + 新密码）。
        ShowRegisterMode_Click(this, new RoutedEventArgs());
        // Set after ShowRegisterMode_Click so the form is visible before the reset labels are
        // applied. The trimmed login phone is copied over so the user does not retype it.
        // ResetResetMode later restores the normal labels.
        resetMode = true;
        RegisterPhoneBox.Text = PhoneBox.Text.Trim();
        RegisterButton.Content = "重置密码";
        SendCodeButton.Content = "获取验证码";
        SendCodeButton.IsEnabled = true;
        RegisterHint.Text = "输入手机号收验证码，验证通过后直接设置新密码；重置后其它电脑上的登录会被下线。";
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+F：切到门店管理并聚焦搜索框（常用快捷键）
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            ShowPage(StoresPage, "门店管理");
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
            return;
        }
        // Esc：在门店搜索框内按 Esc 直接清除搜索关键词
        if (e.Key == Key.Escape && SearchBox.IsKeyboardFocusWithin && SearchBox.Text.Length > 0)
        {
            SearchBox.Clear();
            e.Handled = true;
        }
    }

    private void ForceLogout(string reason)
    {
        // 账号被其它设备登录/失效时，停止后台复制/采集再回登录页，避免任务继续跑、日志被冲洗
        try
        {
            if (copyRunning)
            {
                copyCancellation?.Cancel();
                LogCopy("账号已失效，正在停止复制…");
            }
            if (overlayKind == "capture")
            {
                overlayCaptureView?.RequestStopCapture();
                LogCopy("账号已失效，正在停止采集…");
            }
            if (overlayKind == "record")
            {
                overlayRecordCancel?.Invoke();
            }
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("账号失效时停止任务失败：" + ex.Message);
        }
        // Same local teardown as Logout_Click, but with no server call, and the reason is shown
        // both in the login hint and in a warning dialog.
        authorizationTimer.Stop();
        cloudPullTimer.Stop();
        StopRuntimeUpdateWatch();
        currentToken = null;
        sessionStore.Clear();
        expiryReminderText = "";
        cloudSyncText = "未登录";
        cloudSyncedAt = null;
        UpdateStatusBar();
        DashboardPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        ShowLoginMode();
        PasswordBox.Clear();
        LoginHint.Text = reason;
        System.Windows.MessageBox.Show(reason + "，请重新登录或联系管理员。", "美宝授权提醒", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (System.Windows.MessageBox.Show("确定退出登录吗？\n\n退出后需要重新输入手机号和密码；本机门店与商家登录态会保留，下次登录自动同步。",
            "退出登录", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // The token is copied before the await because currentToken is cleared below. A failed
        // server notification is only logged, and local logout still proceeds.
        string? token = currentToken;
        if (!string.IsNullOrWhiteSpace(token))
        {
            try
            {
                await accountService.LogoutAsync(token);
            }
            catch (Exception ex)
            {
                AppLog.WriteDebug("退出登录通知服务端失败：" + ex.Message);
            }
        }

        authorizationTimer.Stop();
        cloudPullTimer.Stop();
        StopRuntimeUpdateWatch();
        currentToken = null;
        sessionStore.Clear();
        expiryReminderText = "";
        cloudSyncText = "未登录";
        cloudSyncedAt = null;
        UpdateStatusBar();
        DashboardPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        ShowLoginMode();
        PasswordBox.Clear();
    }

    private void Filter_Changed(object? sender, RoutedEventArgs e)
    {
        // 初始化期间控件尚未全部创建完，跳过统计刷新
        if (StoreGrid is null || SearchBox is null || updatingGroupFilter)
        {
            return;
        }
        // The view is refreshed first so that StoreGrid.Items.Count, read by the status bar and
        // empty hint, reflects the new filter.
        storeView?.Refresh();
        UpdateStatusBar();
        UpdateEmptyHint();
    }

    private void ScheduleStoreDerivedRefresh()
    {
        // Coalesces bursts of calls into a single Background-priority dispatch. The flag is
        // cleared at the start of the callback, so a call made during the refresh schedules one
        // more pass.
        if (storeDerivedRefreshQueued)
        {
            return;
        }
        storeDerivedRefreshQueued = true;
        Dispatcher.InvokeAsync(() =>
        {
            storeDerivedRefreshQueued = false;
            try
            {
                RefreshGroupFilter();
                UpdateStatusBar();
                UpdateEmptyHint();
                RefreshStockStoreBox();
                RefreshCopyStores();
            }
            catch (Exception ex)
            {
                AppLog.WriteIgnored(ex);
            }
        }, DispatcherPriority.Background);
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // ClearSearchButton can still be null while the window is being built, because TextChanged
        // may fire during initialization.
        if (ClearSearchButton is null)
        {
            return;
        }
        ClearSearchButton.Visibility = SearchBox.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // 输入后防抖重新过滤门店列表
        storeSearchTimer.Stop();
        storeSearchTimer.Start();
    }

    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Clear();
        SearchBox.Focus();
        Filter_Changed(null, new RoutedEventArgs());
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Filter_Changed(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>
    /// The search text matches a store if it is a case-insensitive substring of Name, Id, Note or
    /// Phone, and empty text matches every store. Platform, group and status use exact equality
    /// unless their "all" label is chosen. A combo box with no selection is treated as "all".
    /// Example: query "12" with group "默认" keeps a store whose Phone contains 12 and whose Group is
    /// exactly "默认".
    /// </summary>
    private bool StoreMatchesFilters(Store s)
    {
        string query = SearchBox.Text.Trim();
        string platform = selectedPlatformFilter;
        string group = (GroupFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "全部分组";
        string status = (StatusFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "全部营业状态";
        bool queryMatch = string.IsNullOrEmpty(query)
            || s.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || s.Id.Contains(query, StringComparison.OrdinalIgnoreCase)
            || s.Note.Contains(query, StringComparison.OrdinalIgnoreCase)
            || s.Phone.Contains(query, StringComparison.OrdinalIgnoreCase);
        bool platformMatch = platform == "全部平台" || s.Platform == platform;
        bool groupMatch = group == "全部分组" || s.Group == group;
        bool statusMatch = status == "全部营业状态" || s.StoreStatus == status;
        return queryMatch && platformMatch && groupMatch && statusMatch;
    }

    private void SearchStore_Click(object sender, RoutedEventArgs e)
    {
        Filter_Changed(sender, e);
    }

    private void ResetStoreFilters()
    {
        // All four filters are reset before the single Filter_Changed call, so the list refreshes
        // once rather than four times. Index 0 of GroupFilter is the "全部分组" item that
        // RefreshGroupFilter always inserts first.
        selectedPlatformFilter = "全部平台";
        SearchBox.Clear();
        GroupFilter.SelectedIndex = 0;
        StatusFilter.SelectedIndex = 0;
        Filter_Changed(null, new RoutedEventArgs());
    }

    private void AddMeituanStore_Click(object sender, RoutedEventArgs e)
    {
        AddStore("美团");
    }

    private bool ProductMatchesFilter(Product product)
    {
        string query = ProductSearchBox.Text.Trim();
        // Whitespace-only search text counts as empty and shows every product.
        return string.IsNullOrWhiteSpace(query)
            || product.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || product.StoreName.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private void RefreshProductView()
    {
        productView?.Refresh();
        UpdateStatusBar();
        UpdateEmptyHint();
    }

    private void RefreshGroupFilter()
    {
        if (GroupFilter is null)
        {
            return;
        }
        // 保证“全部分组”项始终存在；重建列表后（如新增门店带入新分组）也能选回全部
        string previous = (GroupFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "全部分组";
        // Distinct is case-insensitive, so groups "A" and "a" appear once, in whichever spelling
        // comes first. Sorting uses the current culture.
        List<string> groups = stores.Select(store => store.Group)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group, StringComparer.CurrentCulture)
            .ToList();
        updatingGroupFilter = true;
        try
        {
            GroupFilter.Items.Clear();
            GroupFilter.Items.Add(new ComboBoxItem { Content = "全部分组", IsSelected = true });
            foreach (string group in groups)
            {
                GroupFilter.Items.Add(new ComboBoxItem { Content = group });
            }
            ComboBoxItem? match = GroupFilter.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals(item.Content?.ToString(), previous, StringComparison.OrdinalIgnoreCase));
            // The previous group is restored if it still exists, compared case-insensitively.
            // Otherwise selection falls back to "全部分组" at index 0.
            GroupFilter.SelectedItem = match ?? GroupFilter.Items[0];
        }
        finally
        {
            updatingGroupFilter = false;
        }
        // One refresh after the flag is cleared, in place of the refreshes suppressed during the
        // rebuild.
        storeView?.Refresh();
    }

    private void UpdateStatusBar()
    {
        if (StatusSummaryText is null)
        {
            return;
        }
        int chosen = stores.Count(store => store.IsChosen);
        // The shown count comes from the grid's filtered items, falling back to the full list
        // before the grid exists. Example: 10 stores, 4 visible, 2 ticked gives "门店 10 家（当前显示 4
        // 家，已选 2 家）". With no ticks, the "已选" part is omitted.
        int shown = StoreGrid?.Items.Count ?? stores.Count;
        string syncedText = cloudSyncedAt is DateTime syncedAt
            ? $"{cloudSyncText} {syncedAt:HH:mm}"
            : cloudSyncText;
        string reminderPrefix = expiryReminderText.Length > 0 ? expiryReminderText + "    " : "";
        StatusSummaryText.Text = $"{reminderPrefix}门店 {stores.Count} 家（当前显示 {shown} 家{(chosen > 0 ? $"，已选 {chosen} 家" : "")}）    云同步：{syncedText}    {sessionSyncText}    最近：{lastActionText}";
        // A non-null updateStatusMessage replaces the right-hand text entirely.
        StatusRightText.Text = updateStatusMessage ?? $"本地数据已加密保存 · 操作日志 {auditEntries.Count} 条";
        if (ChosenHintText is not null)
        {
            ChosenHintText.Text = chosen > 0 ? $"已勾选 {chosen} 家门店，可批量打开" : "勾选门店后可批量打开；双击行可直接打开商家后台";
        }
    }

    private void UpdateEmptyHint()
    {
        if (EmptyStoresHint is not null)
        {
            bool empty = StoreGrid.Items.Count == 0;
            EmptyStoresHint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            if (empty)
            {
                // Tells apart no stores at all and stores hidden by filters. Example: 5 stores
                // with 0 visible rows shows the "no matches" hint rather than the "add a store"
                // hint.
                EmptyStoresHint.Text = stores.Count == 0
                    ? "还没有门店。点击右上角“＋ 美团门店 / ＋ 饿了么门店”，登录对应商家后台后即可自动录入。"
                    : "没有符合当前搜索或筛选条件的门店，试试清空搜索或切换筛选条件。";
            }
        }
        if (ProductsHint is not null)
        {
            bool emptyProducts = ProductGrid.Items.Count == 0;
            ProductsHint.Visibility = emptyProducts ? Visibility.Visible : Visibility.Collapsed;
            if (emptyProducts)
            {
                ProductsHint.Text = products.Count == 0
                    ? "还没有商品资料。点击上方“＋ 新建商品资料”开始创建。"
                    : "没有符合搜索条件的商品资料。";
            }
        }
        UpdatePaneHints();
    }

    /// <summary>复制/库存/日志面板列表区的空态提示（与门店/商品一致）。</summary>
    private void UpdatePaneHints()
    {
        try
        {
            // Each hint shows only when its list exists and is empty. A missing list keeps the
            // hint collapsed. Any exception is logged and ignored.
            if (CopyCategoryEmptyHint is not null)
            {
                CopyCategoryEmptyHint.Visibility = CopyCategoryList is not null && CopyCategoryList.Items.Count == 0
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            if (CopyGridEmptyHint is not null)
            {
                CopyGridEmptyHint.Visibility = CopyGrid is not null && CopyGrid.Items.Count == 0
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            if (CopyLogEmptyHint is not null)
            {
                CopyLogEmptyHint.Visibility = CopyLogList is not null && CopyLogList.Items.Count == 0
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            if (StockGridEmptyHint is not null)
            {
                StockGridEmptyHint.Visibility = StockResultGrid is not null && StockResultGrid.Items.Count == 0
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            if (StockLogEmptyHint is not null)
            {
                StockLogEmptyHint.Visibility = StockLogList is not null && StockLogList.Items.Count == 0
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            AppLog.WriteIgnored(ex);
        }
    }

    private void AddElemeStore_Click(object sender, RoutedEventArgs e)
    {
        AddStore("饿了么");
    }

    private void AddStore(string platform)
    {
        // The Guid "N" format (32 hex digits) makes each capture id unique. provisionalKey indexes
        // the temporary tab in merchantTabs until the capture finishes or is cancelled.
        string captureId = $"capture-{platform}-{Guid.NewGuid():N}";
        string provisionalKey = "capture:" + captureId;
        TextBlock title = new()
        {
            Text = platform + " · 正在录入",
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // tab, cancelled and recordViewRef are captured by the callback and the cancel action.
        // They are assigned after the view is built, so the callback checks tab for null.
        TabItem? tab = null;
        bool cancelled = false;
        MerchantBrowserView? recordViewRef = null;
        MerchantBrowserView view = new(platform, captureId, data =>
        {
            // Set by overlayRecordCancel, so data arriving after the user cancels is dropped
            // without saving.
            if (cancelled)
            {
                return;
            }
            Store? existing = stores.FirstOrDefault(store => store.Platform == data.Platform && store.Id == data.Id);
            // 美团门店 ID 一经分配通常不变，但极少数情况下会变更并产生新的数字 ID；
            // 这时旧记录（门店名/手机号完全一致）极可能与本次门店是同一家，再用宽松条件查一次，
            // 避免“已有记录 ID=…”与本次 ID 不一致却没弹重复提示的逻辑漏洞。
            existing ??= stores.FirstOrDefault(store => store.Platform == data.Platform
                && !string.IsNullOrWhiteSpace(store.Phone)
                && store.Phone == data.Phone
                && string.Equals(store.Name, data.Name, StringComparison.Ordinal));
            if (existing is not null)
            {
                AppLog.Write($"自动录入判定重复：本次 {data.Name}｜ID={data.Id}｜城市={data.City}｜手机={data.Phone}；已有 {existing.Name}｜ID={existing.Id}");
                MessageBoxResult answer = System.Windows.MessageBox.Show(
                    $"这家店可能已经录入过了：\n已有记录：{existing.Name}（ID {existing.Id}）\n本次读取：{data.Name}（ID {data.Id}）· {data.City} · {data.Phone}\n\n如果这是另一家门店，选“是”继续录入；选“否”关闭录入页面、不做改动。",
                    "美宝录入", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // "No" closes the tab, shuts down the view and returns without saving. "Yes" falls
                // through and saves a second record next to the existing one.
                if (answer != MessageBoxResult.Yes)
                {
                    HideProgressOverlay();
                    if (tab is not null)
                    {
                        MerchantTabs.Items.Remove(tab);
                        merchantTabs.Remove(provisionalKey);
                    }
                    ShutdownBrowserView(recordViewRef);
                    ShowPage(StoresPage, "门店管理");
                    return;
                }
            }
            string note = CleanOwnerNote(data.Owner);
            overlayRecordStep = 3;
            overlayRecordText = $"已读取门店信息：{data.Name}（ID {data.Id}），正在保存…";
            UpdateProgressOverlay();
            // Sequence is 1 for an empty list, otherwise the current maximum plus 1. Example:
            // sequences 1, 2, 5 give 6. New stores start in group "默认", unticked, stamped with the
            // current time.
            Store store = new(
                stores.Count == 0 ? 1 : stores.Max(s => s.Sequence) + 1,
                data.Name,
                data.Id,
                data.Platform,
                data.City,
                "0",
                "0",
                data.StoreStatus,
                data.Authorization,
                "默认",
                note,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                DateTime.Now,
                false,
                data.ProfileKey,
                data.Phone,
                data.AvatarUrl);
            stores.Add(store);
            // 录入/新增的门店按创建时间排到列表最上面
            SortStoresByRecent();
            // Filters are cleared after sorting so the new store is guaranteed to be visible.
            // SaveState then persists it with an audit label.
            ResetStoreFilters();
            SaveState("平台自动录入门店", platform + " · " + store.Name);
            // 录入完成后先给用户看到成功结果，再收起进度卡
            overlayRecordStep = 3;
            overlayRecordText = $"已录入门店：{store.Name}（ID {store.Id}）";
            UpdateProgressOverlay();
            HideProgressOverlay();
            AppLog.Write($"门店已保存：{store.Name}｜ID={store.Id}｜城市={store.City}｜平台={store.Platform}");
            // 录入成功：直接关闭录入页面（不再跳到刚录入的门店商家后台悬浮页），
            // 用户回到门店列表即可看到已录入的门店，需要时自行打开。
            merchantTabs.Remove(provisionalKey);
            if (tab is not null)
            {
                MerchantTabs.Items.Remove(tab);
            }
            ShowPage(StoresPage, "门店管理");
            // The store is looked up again by platform and Id, falling back to the local instance,
            // so the grid selects the object actually in the list.
            Store? savedStore = stores.LastOrDefault(item => item.Platform == store.Platform && item.Id == store.Id) ?? store;
            try
            {
                // 只选中、不打开商家后台
                StoreGrid.SelectedItem = savedStore;
                StoreGrid.ScrollIntoView(savedStore);
            }
            catch (Exception ex)
            {
                AppLog.WriteIgnored(ex);
            }
            if (recordViewRef is not null)
            {
                // The view is handed over to upload its login session rather than shut down here.
                UploadRecordedStoreSessionAsync(savedStore, recordViewRef); // 录入成功后把登录态上云
            }
            else
            {
                ShutdownBrowserView(recordViewRef);
            }
            System.Windows.MessageBox.Show(
                $"已自动提取并保存：\n门店：{store.Name}\n门店 ID：{store.Id}\n城市：{(string.IsNullOrWhiteSpace(store.City) ? "平台未提供" : store.City)}\n手机号：{store.Phone}\n营业状态：{store.StoreStatus}\n授权状态：{store.Authorization}\n\n录入页面已关闭，可在门店列表中查看。",
                "门店录入完成", MessageBoxButton.OK, MessageBoxImage.Information);
        });
        // Tab creation happens after the callback is defined but before any capture data can
        // arrive. The tab is registered both in the dictionary and in the visible tab control.
        tab = CreateMerchantTab(provisionalKey, title, view);
        merchantTabs[provisionalKey] = tab;
        MerchantTabs.Items.Add(tab);
        ShowMerchantTabs();
        MerchantTabs.SelectedItem = tab;
        // Also called from ForceLogout when the overlay is in record mode. It marks the capture
        // cancelled, removes the tab and shuts down this view.
        overlayRecordCancel = () =>
        {
            cancelled = true;
            HideProgressOverlay();
            if (tab is not null)
            {
                MerchantTabs.Items.Remove(tab);
                merchantTabs.Remove(provisionalKey);
            }
            ShutdownBrowserView(view);
            ShowPage(StoresPage, "门店管理");
        };
        recordViewRef = view;
        overlayRecordView = view;
        overlayRecordPlatform = platform;
        // Step 2 text is prepared now. ShowRecordProgress runs only once the view reports a login.
        overlayRecordStep = 2;
        overlayRecordText = "已登录" + platform + "商家后台，正在读取门店信息…";
        view.LoginDetected = () => ShowRecordProgress(platform, view);
    }

    private static Store? FindStoreFromElement(object? source)
    {
        DependencyObject? current = source as DependencyObject;
        while (current is not null)
        {
            if (current is DataGridRow row)
            {
                return row.DataContext as Store;
            }
            // VisualTreeHelper.GetParent accepts only Visual or Visual3D nodes. Content elements
            // such as text runs are walked through their logical Parent. Returns null if no row is
            // reached or if the row's DataContext is not a Store.
            current = current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                : (current as FrameworkContentElement)?.Parent;
        }
        return null;
    }

    private static bool IsInteractiveElement(DependencyObject source)
    {
        DependencyObject? current = source;
        while (current is not null)
        {
            // A button found before any row or grid means the click belongs to that button.
            // Reaching a row or the grid ends the search as not interactive.
            if (current is System.Windows.Controls.Primitives.ButtonBase)
            {
                return true;
            }
            if (current is DataGridRow or DataGrid)
            {
                return false;
            }
            current = current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                : (current as FrameworkContentElement)?.Parent;
        }
        return false;
    }

    private void StoreGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Skips double-clicks on buttons inside a row so a button press does not also open the
        // store.
        if (e.OriginalSource is DependencyObject source && IsInteractiveElement(source))
        {
            return;
        }
        if (FindStoreFromElement(e.OriginalSource) is Store store)
        {
            OpenStore(store);
        }
    }

    private void StoreGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Stores the row under the pointer for the menu handlers to use, instead of the grid
        // selection. Right-clicking an empty area hides the store-specific menu items.
        contextMenuStore = FindStoreFromElement(e.OriginalSource);
        Visibility v = contextMenuStore is null ? Visibility.Collapsed : Visibility.Visible;
        CtxOpenStore.Visibility = v;
        CtxEditStore.Visibility = v;
        CtxEditNote.Visibility = v;
        CtxDeleteStore.Visibility = v;
    }

    private void CtxOpenStore_Click(object sender, RoutedEventArgs e)
    {
        if (contextMenuStore is not null)
        {
            OpenStore(contextMenuStore);
        }
    }
}
