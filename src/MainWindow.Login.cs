/*
 * Covers the login, registration and runtime-update side of the main window: signing in,
 * registering or resetting a password, and the update prompt and progress UI. A background check
 * compares the server's latest version with the assembly version, shows an update button, and may
 * prompt once before handing off to the shared update flow. BeginUpdateUi, ApplyUpdateProgress and
 * EndUpdateUi bracket that flow, and the updateFlowActive and updateRequired fields they leave
 * behind are what LoginAsync checks to block or retry sign-in. It also keeps the merchant tab chip
 * bar in step with the MerchantTabs control, and on sign-in it clears local data left by a
 * different account.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System;
using System.Windows;
using System.Windows.Input;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;
using ZipEntry = System.IO.Compression.ZipArchiveEntry;
namespace Norvetra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs on each tick of the runtime update watch. It builds a key=value report that the finally
    /// block always writes out, whichever branch returns, so every path adds exactly one result
    /// line before leaving.
    /// </summary>
    private async Task RuntimeUpdateCheckAsync()
    {
        // 定时检查：升级流程进行中或未登录时本轮跳过。
        if (runtimeUpdateCheckRunning || updateFlowActive || string.IsNullOrWhiteSpace(currentToken))
            return;

        // Set before the first await so that a tick arriving while this check is still waiting
        // returns at the guard above instead of running a second check alongside it.
        runtimeUpdateCheckRunning = true;
        var report = new List<string>
        {
            "version=" + currentVersionText,
            "timer=" + runtimeUpdateTimer.IsEnabled,
            "loggedIn=" + (currentToken.Length > 0)
        };

        try
        {
            var info = await updateService.GetLatestAsync();
            var current = typeof(MainWindow).Assembly.GetName().Version ?? new Version(1, 0, 0);
            // An unreachable service or a version string that will not parse ends the round
            // quietly; the button keeps whatever visibility an earlier round gave it.
            if (info is null || !Version.TryParse(info.Version, out var latest))
            {
                report.Add("latest=unavailable");
                return;
            }

            report.Add("latest=" + info.Version + ";current=" + current);
            if (latest <= current)
            {
                report.Add("result=up-to-date");
                // The button is hidden only when the server is not newer, so a button left over
                // from an earlier round disappears once the installed version catches up.
                RuntimeUpdateButton.Visibility = Visibility.Collapsed;
                return;
            }

            var notes = string.IsNullOrWhiteSpace(info.Notes)
                ? "包含功能改进与问题修复。"
                : info.Notes;
            // 先把更新包在后台下载好：用户点「是」的时候就不用等下载了
            StartPreDownload(info);
            // Read right after StartPreDownload is called, so it only reports true if a matching
            // package was already present; a download started by this call shows up in later
            // rounds.
            var preText = UpdateService.HasPreDownload(info.Version, info.Sha256)
                ? "更新包已提前下载好，点「是」后很快就能完成。\n\n"
                : "";

            // 升级按钮常驻主控制区，一眼可见、一直可点
            RuntimeUpdateButton.Content = "发现新版本 v" + info.Version + "，点此立即更新";
            RuntimeUpdateButton.ToolTip = notes + "\n\n点击后会先下载再更新，更新完成后软件自动重启，请在登录页手动点击「登录」。";
            RuntimeUpdateButton.Visibility = Visibility.Visible;
            report.Add("result=update-available;banner=" + RuntimeUpdateButton.Visibility);
            // 顺手刷一下公告跑马灯
            LoadMarqueeNotesAsync();

            // The prompt is shown at most once while runtimeUpdatePromptShown stays true, but the
            // button above is refreshed on every round.
            if (runtimeUpdatePromptShown)
            {
                report.Add("prompt=skipped-already-shown");
                return;
            }

            // smoke 环境变量：只更新横幅与报告、不弹窗。
            if (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_UPDATEWATCH") == "1")
            {
                // Setting the flag here means the smoke run records the prompt as handled once and
                // never shows a dialog on later rounds either.
                runtimeUpdatePromptShown = true;
                report.Add("prompt=auto-no(smoke)");
                return;
            }

            // In this busy case the flag is deliberately not set, so the next tick can try the
            // prompt again once copying has stopped and the record window is gone.
            if (copyRunning || recordWindow is not null)
            {
                report.Add("prompt=deferred-busy");
                return;
            }

            // Marked as shown before the modal opens, so the dialog is not offered twice even if
            // the user dismisses it.
            runtimeUpdatePromptShown = true;
            var result = MessageBox.Show(
                $"{preText}美宝发现新版本 {info.Version}（当前 v{currentVersionText}）。\n\n{notes}\n\n是否现在更新到最新版本？更新完成后软件会自动重新打开，请在登录页手动点击「登录」。",
                "美宝自动更新",
                info.Mandatory ? MessageBoxButton.OK : MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            report.Add("prompt=shown;choice=" + result);
            // A mandatory update offers only OK and proceeds only on OK; closing the box gives a
            // different result and skips the update. An optional update proceeds only on Yes.
            if (info.Mandatory ? result != MessageBoxResult.OK : result != MessageBoxResult.Yes)
                return;

            await RunUpdateFlowAsync(info, notes);
        }
        catch (Exception ex)
        {
            // Failures are logged and added to the report, and the flag is still cleared in
            // finally, so the next tick can check again.
            AppLog.Write("运行中检查更新失败", ex);
            report.Add("error=" + ex.GetType().Name + ":" + ex.Message);
        }
        finally
        {
            runtimeUpdateCheckRunning = false;
            WriteRuntimeUpdateReport(report);
        }
    }

    /// <summary>
    /// 把定时检查的结果写到临时目录供验收脚本读（NORVETRA_SMOKE_UPDATEWATCH 控制），不影响正常用户。
    /// </summary>
    private static void WriteRuntimeUpdateReport(List<string> report)
    {
        try
        {
            // Without the smoke variable nothing is written. With it, each round replaces the
            // whole file, so the file holds only the latest report.
            if (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_UPDATEWATCH") != "1")
                return;
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "norvetra-updatewatch.txt"), string.Join(Environment.NewLine, report));
        }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
    }

    private void SetWorkspaceHeader(string title)
    {
        WorkspaceTitle.Text = title;
        // The subtitle control is null-checked while the title is not, so the title can be set
        // even where no subtitle element exists.
        if (WorkspaceSubtitle is not null) WorkspaceSubtitle.Text = WorkspaceSubtitleFor(title);
    }

    /// <summary>
    /// The order of the checks matters: the workspace prefix is tested first, then any title
    /// containing the copy keyword, and only then exact titles. A title such as "门店工作台 - 某店" takes
    /// the first branch even if it also contains the copy keyword.
    /// </summary>
    private static string WorkspaceSubtitleFor(string title)
    {
        if (title.StartsWith("门店工作台", StringComparison.Ordinal))
            return "已打开的门店窗口一直显示在顶部标签条，点标签即可切换。";
        if (title.Contains("复制", StringComparison.Ordinal))
            return "选好源门店和目标门店，一键把商品复制到目标门店，支持美团 ⇄ 饿了么互相复制。";
        return title switch
        {
            "门店管理" or "全部门店" or "美团门店" or "饿了么门店" => "统一管理美团与饿了么门店。首次录入并登录后，以后可直接打开对应商家后台。",
            "商品管理" => "维护已绑定店铺的商品资料；商品实际发布与更新须经平台官方授权接口。",
            "批量数据" => "统一导出门店资料，或为选中的本地商品资料批量设置库存和状态。",
            "商品采集" => "选择门店，一键采集该门店商家后台的商品；数据只在本次使用期间保留，退出后不写盘、不上云。",
            "接口嗅探" => "实时查看商家后台正在调用的数据接口（方法、耗时、状态、请求与响应）。",
            "库存管理" => "不用打开商家后台改库存：先选门店并「加载商品」，再输入货架号 + 数量直接调整。",
            "设置" => "账号、版本与更新设置；发现新版本时软件内会自动提示。",
            _ => "美团与饿了么门店统一管理。"
        };
    }

    /// <summary>
    /// Releases a merchant browser's resources on the thread that owns the view. Invoke is
    /// synchronous, so the release has finished before this method returns. A failure is only
    /// debug-logged, so closing a tab still goes on.
    /// </summary>
    private void ShutdownBrowserView(MerchantBrowserView? view)
    {
        if (view is null)
            return;

        try
        {
            if (view.Dispatcher.CheckAccess())
                Release();
            else
                view.Dispatcher.Invoke(Release);
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("切换界面线程关闭店铺浏览器失败：" + ex.Message);
        }

        void Release()
        {
            view.ReleaseBrowserResources();
        }
    }

    /// <summary>
    /// Removes a merchant tab from every structure that refers to it: the tab control, the key map,
    /// the label map and the progress overlay. It then frees the browser and rebuilds the chip bar.
    /// </summary>
    private void CloseMerchantTab(TabItem tab, UserControl content)
    {
        MerchantTabs.Items.Remove(tab);

        // The matching keys are copied with ToList before any are removed, because removing
        // entries while enumerating the same dictionary would throw. Every key that points at this
        // tab is removed, not only the first.
        foreach (var key in merchantTabs
            .Where(pair => pair.Value == tab)
            .Select(pair => pair.Key)
            .ToList())
        {
            merchantTabs.Remove(key);
        }

        // 把编码登记也一并清掉，标签条不显示已关闭的门店窗口
        merchantTabLabels.Remove(tab);

        // 关掉的正是进度浮层所指的记录页时，一并收起浮层
        if (overlayKind == "record" && ReferenceEquals(overlayRecordView, content))
            HideProgressOverlay();

        ShutdownBrowserView(content as MerchantBrowserView);

        // When the last tab is closed, the window falls back to the store management page instead
        // of showing an empty tab area.
        if (MerchantTabs.Items.Count == 0)
            ShowPage(StoresPage, "门店管理");

        RefreshStoreTabsBar();
    }

    /// <summary>
    /// Rebuilds the chip bar from scratch on every call: each TabItem in MerchantTabs gets one chip
    /// in its current order, so the chip count always equals the tab count. Callers must call it
    /// again after any change to tabs or selection.
    /// </summary>
    private void RefreshStoreTabsBar()
    {
        if (StoreTabsBar is null) return;
        StoreTabsBar.Children.Clear();

        // The items are copied with ToList because a chip's handlers can change
        // MerchantTabs.Items; the copy keeps the loop over a fixed list.
        foreach (var tab in MerchantTabs.Items.OfType<TabItem>().ToList())
        {
            // 平台 + 门店名
            var (platformTag, label) = merchantTabLabels.TryGetValue(tab, out var tag)
                ? tag
                : ("", "门店窗口");

            var selected = ReferenceEquals(MerchantTabs.SelectedItem, tab);
            var fore = selected
                ? System.Windows.Media.Brushes.White
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(91, 67, 81));

            // 标签左边的平台小徽标：饿了么蓝 / 美团黄
            var labelPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            if (platformTag.Length > 0)
            {
                // Any platform tag other than this exact string gets the second badge style, so an
                // unknown non-empty tag is drawn the same way.
                var isEle = platformTag == "饿了么";
                labelPanel.Children.Add(new Border
                {
                    Width = 16,
                    Height = 16,
                    CornerRadius = new System.Windows.CornerRadius(5),
                    Margin = new System.Windows.Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = new System.Windows.Media.SolidColorBrush(isEle
                        ? System.Windows.Media.Color.FromRgb(0, 145, 255)
                        : System.Windows.Media.Color.FromRgb(255, 195, 0)),
                    Child = new TextBlock
                    {
                        Text = isEle ? "饿" : "美",
                        FontSize = 10,
                        FontWeight = System.Windows.FontWeights.Bold,
                        Foreground = isEle
                            ? System.Windows.Media.Brushes.White
                            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(90, 61, 0)),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                });
            }
            labelPanel.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12,
                MaxWidth = 150,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = fore
            });
            var closeButton = new Button
            {
                Content = "×",
                Margin = new System.Windows.Thickness(8, 0, 0, 0),
                Padding = new System.Windows.Thickness(4, 0, 4, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = fore,
                ToolTip = "关闭该门店窗口"
            };
            closeButton.Click += (_, e) =>
            {
                // Button.Click is a bubbling routed event, so without Handled the close click
                // would also reach the chip's Click handler and reselect the tab that was just
                // closed.
                e.Handled = true;
                CloseMerchantTab(tab, tab.Content as UserControl);
            };
            labelPanel.Children.Add(closeButton);

            var chip = new Button
            {
                Content = labelPanel,
                Padding = new System.Windows.Thickness(10, 5, 10, 5),
                Margin = new System.Windows.Thickness(0, 0, 6, 0),
                BorderThickness = new System.Windows.Thickness(1),
                Style = TryFindResource("StoreTabButtonStyle") as System.Windows.Style,
                Tag = selected ? "active" : null,
                Background = new System.Windows.Media.SolidColorBrush(selected
                    ? System.Windows.Media.Color.FromRgb(255, 111, 174)
                    : System.Windows.Media.Color.FromRgb(255, 240, 247)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(selected
                    ? System.Windows.Media.Color.FromRgb(255, 111, 174)
                    : System.Windows.Media.Color.FromRgb(255, 220, 235)),
                ToolTip = label
            };
            // Shows the tab area, selects the tab, then rebuilds the bar so the selected styling
            // moves to the clicked chip.
            chip.Click += (_, _) =>
            {
                ShowMerchantTabs();
                MerchantTabs.SelectedItem = tab;
                RefreshStoreTabsBar();
            };
            StoreTabsBar.Children.Add(chip);
        }

        var count = StoreTabsBar.Children.Count;
        // The whole row is hidden when there are no chips; for example three open tabs give the
        // text "共 3 家".
        StoreTabsRow.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        StoreTabsCountText.Text = count > 0 ? $"共 {count} 家" : string.Empty;
    }

    /// <summary>
    /// Appends one timestamped line per call to the trace file in the temp folder, and only when
    /// the trace variable is "1". A write failure is swallowed, so tracing never breaks the update.
    /// </summary>
    private void TraceUpdate(string message)
    {
        if (Environment.GetEnvironmentVariable("NORVETRA_TRACE_UPDATE") != "1")
            return;

        try
        {
            File.AppendAllText(
                Path.Combine(Path.GetTempPath(), "norvetra-update-trace.txt"),
                $"{DateTime.Now:HH:mm:ss.fff} {message}\n");
        }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
    }

    /// <summary>
    /// Sets updateFlowActive, which both the periodic check and LoginAsync read to stay out of the
    /// way. When signed out, the login panel turns into an update screen with mode switching and
    /// registration disabled. When signed in, only the status bar message changes.
    /// </summary>
    private void BeginUpdateUi(string version, string notes)
    {
        TraceUpdate("begin version=" + version + " current=" + currentVersionText);
        updateFlowActive = true;
        var subtitle = string.IsNullOrWhiteSpace(notes) ? "正在准备下载……" : notes;
        if (string.IsNullOrWhiteSpace(currentToken))
        {
            // 未登录时：登录面板换成「正在更新」，更新完成前登录被拦截
            DashboardPanel.Visibility = Visibility.Collapsed;
            LoginPanel.Visibility = Visibility.Visible; ShowLoginMode();

            UpdatePanel.Visibility = Visibility.Visible;
            UpdateTitleText.Text = "发现最新版本 v" + version + "，正在更新到最新版本";
            UpdateMessageText.Text = subtitle;
            UpdateProgressBar.IsIndeterminate = true;
            UpdateProgressBar.Value = 0;
            UpdatePercentText.Text = "正在准备更新……";
            LoginModeButton.IsEnabled = false;
            RegisterModeButton.IsEnabled = false;
            LoginButton.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(243, 190, 214));
            LoginButton.Content = "请先完成更新";
            RegisterButton.IsEnabled = false;
            LoginHint.Text = "软件更新中，请勿关闭窗口。";
            return;
        }

        updateStatusMessage = "发现最新版本 v" + version + "，正在更新……";
        UpdateStatusBar();
    }

    private void ApplyUpdateProgress(double percent)
    {
        // A negative percent means the size is not known yet, so the bar switches to indeterminate
        // and the last value is left as it was.
        if (percent < 0)
        {
            UpdateProgressBar.IsIndeterminate = true;
            UpdatePercentText.Text = "正在准备更新……";
            return;
        }

        // Clamped before display, so 103.7 shows as "100.0%" and 42.36 as "42.4%".
        var value = Math.Clamp(percent, 0, 100);
        UpdateProgressBar.IsIndeterminate = false;
        UpdateProgressBar.Value = value;
        UpdatePercentText.Text = $"{value:0.0}%";
        // The status bar is updated only when signed in; when signed out, progress is shown only
        // in the update panel that BeginUpdateUi revealed.
        if (!string.IsNullOrWhiteSpace(currentToken))
        {
            updateStatusMessage = $"正在更新美宝…… {value:0.0}%（完成后会自动重新打开，请手动登录）";
            UpdateStatusBar();
        }

        TraceUpdate($"percent={value:0.0}");
    }

    /// <summary>
    /// Undoes BeginUpdateUi on every outcome. When updateRequired is still set, the login button is
    /// enabled again but keeps its blocked look and text, so a click goes to the retry branch in
    /// LoginAsync.
    /// </summary>
    private void EndUpdateUi()
    {
        updateFlowActive = false;
        updateStatusMessage = null;
        UpdatePanel.Visibility = Visibility.Collapsed;
        UpdateProgressBar.IsIndeterminate = false;

        LoginModeButton.IsEnabled = true;
        RegisterModeButton.IsEnabled = true;
        RegisterButton.IsEnabled = true;
        LoginButton.IsEnabled = true;
        if (updateRequired is { } pending)
        {
            LoginButton.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(243, 190, 214));
            LoginButton.Content = "请先完成更新";
            LoginHint.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 74, 74));
            LoginHint.Text = "更新没有完成：必须更新到 v" + pending.Version + " 才能登录使用。点「登录」立即重试，或等待自动重试。";
        }
        else
        {
            LoginButton.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 111, 174));
            LoginButton.Content = "登录";
        }

        if (!string.IsNullOrWhiteSpace(currentToken))
            UpdateStatusBar();
    }

    /// <summary>
    /// Tags local data with the account that owns it. A different phone with a non-empty previous
    /// owner first gets an encrypted snapshot of the local stores and products, then those and the
    /// sync bookkeeping are cleared. A first-time owner is simply recorded. Any exception is only
    /// debug-logged, so sign-in goes on.
    /// </summary>
    private void PrepareAccountSwitch(string phone)
    {
        try
        {
            var previous = cloudMeta.OwnerPhone ?? "";
            // With the same owner, nothing is cleared; the inner save happens only when both
            // values are empty, which writes an empty owner in place of a missing one.
            if (string.Equals(previous, phone, StringComparison.Ordinal))
            {
                if (previous.Length == 0) { cloudMeta.OwnerPhone = phone; cloudMeta.Save(); }
                return;
            }

            // 换账号：上一个账号在本机留下的门店与临时商品资料先留加密快照，再清空
            if (previous.Length > 0)
            {
                // The snapshot and clearing happen only when there is local data; an empty store
                // list and product list skip straight to recording the new owner.
                if (stores.Count > 0 || products.Count > 0)
                {
                    var snapshotPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Norvetra", "Data",
                        $"account-switch-{previous}-{DateTime.Now:yyyyMMddHHmmss}.dat");
                    SecureDataStore.WriteEncryptedSnapshot(new AppState(stores.ToList(), products.ToList(), new List<AuditEntry>()), snapshotPath);
                    AppLog.Write($"换账号：本机 {stores.Count} 家门店、{products.Count} 条临时商品资料已在清理前留加密快照 {Path.GetFileName(snapshotPath)}");
                    stores.Clear(); products.Clear();
                    // The sync ticks, hashes and deletion marks are cleared along with the data,
                    // so the next sync does not compare the new account's cloud data against the
                    // old account's records.
                    cloudMeta.Ticks.Clear();
                    cloudMeta.Hashes.Clear();
                    cloudMeta.Deleted.Clear();
                    cloudSyncText = "未同步";
                    cloudSyncedAt = null;
                    sessionHealthText = "登录态：换账号后自动体检一次";
                    // The grid's ItemsSource is set to the now-empty collection again so it
                    // reflects the cleared products.
                    if (ProductGrid is not null) ProductGrid.ItemsSource = products;
                    SaveState("切换账号", "已清空上一个账号在本机的门店与临时商品资料");
                }
            }

            cloudMeta.OwnerPhone = phone;
            cloudMeta.Save();
            AppLog.Write("云同步元数据归属账号已登记为 " + phone);
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("账号切换清理失败：" + ex.Message);
        }
    }
    /// <summary>
    /// The returned task is discarded; LoginAsync reports its own failures through LoginHint and
    /// the log.
    /// </summary>
    private void Login_Click(object sender, RoutedEventArgs e) => _ = LoginAsync();

    /// <summary>
    /// Sign-in is blocked while an update is running. A pending required update is restarted here
    /// instead of logging in.
    /// </summary>
    private async Task LoginAsync()
    {
        LoginHint.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 74, 74));

        if (updateFlowActive)
        {
            LoginHint.Text = "软件正在更新，请先完成更新后再登录。";
            return;
        }

        // 上次更新没有完成：这里立即重试更新；重试期间登录仍然被拦截
        if (updateRequired is { } pending)
        {
            LoginHint.Text = "需要先更新到 v" + pending.Version + " 才能登录使用，正在重新开始更新……";
            // A silent retry that goes straight into the update; the user's credentials are not
            // sent in this case.
            CheckForUpdatesAsync(showCurrentMessage: false, startWithUpdate: true, silentRetry: true);
            return;
        }

        if (string.IsNullOrWhiteSpace(PhoneBox.Text) || PasswordBox.Password.Length == 0)
        {
            LoginHint.Text = "请输入手机号和密码。";
            return;
        }

        LoginButton.IsEnabled = false;
        LoginButton.Content = "正在校验...";
        LoginHint.Text = string.Empty;

        try
        {
            var result = await accountService.LoginAsync(PhoneBox.Text.Trim(), PasswordBox.Password);
            if (!result.Success || string.IsNullOrWhiteSpace(result.Token))
            {
                LoginHint.Text = result.Error ?? "登录失败。";
                return;
            }

            if (RememberCheck.IsChecked == true)
                credentialStore.Save(PhoneBox.Text.Trim(), PasswordBox.Password);
            else
                credentialStore.Clear();

            // After the server accepts the sign-in, the token is persisted, then the sync key is
            // derived from the same phone and password and saved.
            sessionStore.Save(result.Token);
            currentToken = result.Token;
            // 同步密钥按这一轮校验密码重新派生，并保存一份
            sessionSyncKey = StoreSessionSync.DeriveKey(PhoneBox.Text.Trim(), PasswordBox.Password);
            SaveSessionKey(sessionSyncKey);
            // Runs before the timers and the cloud load, so a previous account's local stores are
            // cleared before this account's stores are loaded.
            PrepareAccountSwitch(PhoneBox.Text.Trim());
            authorizationTimer.Start();
            cloudPullTimer.Start();

            // 登录后开始运行时升级巡检
            StartRuntimeUpdateWatch();

            LoginPanel.Visibility = Visibility.Collapsed;
            DashboardPanel.Visibility = Visibility.Visible;
            RestoreLastPage();
            SyncStoreSessionsAsync(bidirectional: true);   // 历史门店登录态双向合并上云
            // Awaited, so the cloud store list is loaded before AfterLoginAsync is started.
            await LoadCloudStoresAsync(true, true);
            AfterLoginAsync();
            return;
        }
        catch (Exception ex)
        {
            AppLog.Write("登录失败", ex);
            LoginHint.Text = "登录时发生意外错误，请稍后重试。";
            return;
        }
        finally
        {
            // Runs on every path, including success and the server-rejection return, so the button
            // is always restored after a sign-in attempt.
            LoginButton.IsEnabled = true;
            LoginButton.Content = "登录";
        }
    }

    /// <summary>
    /// Requests an SMS code for registration or for a password reset, depending on resetMode. On
    /// success the button stays disabled and the countdown takes over. On failure or an exception
    /// it is enabled again at once.
    /// </summary>
    private async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        var phone = RegisterPhoneBox.Text.Trim();
        // Only an 11-character, all-digit phone is sent; surrounding whitespace is trimmed first.
        if (phone.Length != 11 || !phone.All(char.IsDigit))
        {
            RegisterHint.Text = "请输入正确的 11 位手机号。";
            return;
        }

        SendCodeButton.IsEnabled = false;
        SendCodeButton.Content = "正在发送";
        RegisterHint.Text = "正在发送验证码...";
        try
        {
            var result = await accountService.SendCodeAsync(phone, resetMode ? "reset" : "register");
            if (result.Success)
            {
                RegisterHint.Text = "验证码已发送，请在 5 分钟内填写。";
                verificationSecondsLeft = 60;
                UpdateVerificationCountdown();
                verificationTimer.Start();
            }
            else
            {
                SendCodeButton.IsEnabled = true;
                SendCodeButton.Content = "获取验证码";
                RegisterHint.Text = result.Error ?? "发送失败。";
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("发送验证码失败", ex);
            SendCodeButton.IsEnabled = true;
            SendCodeButton.Content = "获取验证码";
            RegisterHint.Text = "发送失败，请稍后重试。";
        }
    }

    /// <summary>
    /// Each call shows the current count and then decrements it: starting from 60, the first call
    /// shows "重新发送(60)" and leaves 59. The call that finds 0 stops the timer and enables the button
    /// again.
    /// </summary>
    private void UpdateVerificationCountdown()
    {
        if (verificationSecondsLeft <= 0)
        {
            verificationTimer.Stop();
            SendCodeButton.IsEnabled = true;
            SendCodeButton.Content = "获取验证码";
            return;
        }
        SendCodeButton.IsEnabled = false;
        SendCodeButton.Content = $"重新发送({verificationSecondsLeft})";
        verificationSecondsLeft--;
    }

    /// <summary>
    /// Serves both registration and password reset from the same form. The checks run in order
    /// (phone, code, password length 8 to 72, confirmation, agreement) and the first failure stops
    /// with its own hint.
    /// </summary>
    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        var phone = RegisterPhoneBox.Text.Trim();
        if (phone.Length != 11 || !phone.All(char.IsDigit))
        {
            RegisterHint.Text = "请输入正确的 11 位手机号。";
            return;
        }
        if (string.IsNullOrWhiteSpace(VerifyCodeBox.Text))
        {
            RegisterHint.Text = "请输入短信验证码。";
            return;
        }
        if (RegisterPasswordBox.Password.Length < 8)
        {
            RegisterHint.Text = "密码至少需要 8 位（最多 72 位）。";
            return;
        }
        if (RegisterPasswordBox.Password.Length > 72)
        {
            RegisterHint.Text = "密码最多 72 位。";
            return;
        }
        if (RegisterPasswordBox.Password != RegisterPasswordConfirmBox.Password)
        {
            RegisterHint.Text = "两次输入的密码不一致。";
            return;
        }
        if (AgreementCheck.IsChecked != true)
        {
            RegisterHint.Text = "请先阅读并同意用户协议和隐私政策。";
            return;
        }

        RegisterButton.IsEnabled = false;
        RegisterButton.Content = "正在注册...";
        RegisterHint.Text = string.Empty;
        try
        {
            // The reset branch returns early; on success it leaves reset mode and switches to the
            // login form with a hint that other sessions are logged out.
            if (resetMode)
            {
                var r = await accountService.ResetPasswordAsync(phone, VerifyCodeBox.Text.Trim(), RegisterPasswordBox.Password);
                if (!r.Success)
                {
                    RegisterHint.Text = r.Error ?? "重置失败，请稍后重试。";
                    return;
                }
                ResetResetMode();
                ShowLoginMode();
                LoginHint.Text = "密码已重置，请用新密码登录（其它电脑上的登录会被下线）。";
                return;
            }

            var result = await accountService.RegisterAsync(phone, VerifyCodeBox.Text.Trim(), RegisterPasswordBox.Password);
            if (!result.Success)
            {
                RegisterHint.Text = result.Error ?? "注册失败。";
                return;
            }

            // After registering, the phone is copied into the login form. The message says the
            // account still needs to be activated by an administrator before sign-in works.
            PhoneBox.Text = phone;
            ShowLoginMode();
            LoginHint.Text = "注册成功，请等待管理员开通账号后登录。";
        }
        catch (Exception ex)
        {
            AppLog.Write("注册失败", ex);
            RegisterHint.Text = "注册时发生意外错误，请稍后重试。";
        }
        finally
        {
            RegisterButton.IsEnabled = true;
            RegisterButton.Content = "注册账号";
        }
    }

    private void ShowLoginMode_Click(object sender, RoutedEventArgs e) => ShowLoginMode();

    /// <summary>
    /// Leaves reset mode first, so opening registration never keeps a reset that was half set up.
    /// It then swaps the forms and the highlight of the two mode buttons.
    /// </summary>
    private void ShowRegisterMode_Click(object sender, RoutedEventArgs e)
    {
        ResetResetMode();
        LoginForm.Visibility = Visibility.Collapsed;
        RegisterForm.Visibility = Visibility.Visible;
        LoginModeButton.Background = System.Windows.Media.Brushes.White;
        LoginModeButton.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 111, 174));
        RegisterModeButton.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 111, 174));
        RegisterModeButton.Foreground = System.Windows.Media.Brushes.White;
        RegisterHint.Text = string.Empty;
    }
}
