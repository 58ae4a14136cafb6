/*
 * Runs the product copy page: it turns the cached product list for the chosen source store into
 * selectable rows and a category tree, filters them for display, and builds copy job items from
 * them. LoadCopyProductsAsync warms a background browser session and swaps in its own capture
 * callbacks for the duration of the capture. It then rebuilds the rows through LoadCopyRows.
 * ApplyCopyFilter refreshes the grid and summary, and the filter, tab and selection handlers each
 * end by calling it. BuildCopyItems applies its own ownership, ID, scope, shelf and duplicate
 * rules, and when nothing survives, DescribeEmptyCopyReason explains the largest skip count.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Norvetra;

public partial class MainWindow
{
    // ================== 店铺复制 ==================

    private void LoadCopyRows()
    {
        // Rows and categories are cleared before the null check, so an unresolved source leaves
        // both lists empty instead of showing stale rows.
        var source = SelectedCopySourceStore();
        copyRows.Clear();
        copyCategories.Clear();
        if (source != null)
        {
            // Only products owned by the source that carry a platform ID become rows. Each row's
            // callback refreshes the summary whenever its selection changes.
            copyRows.AddRange(products
                .Where(product => ProductStoreMatch.BelongsTo(product, source) && !string.IsNullOrWhiteSpace(product.PlatformId))
                .Select(product => new ProductRow(product, _ => UpdateCopySummary())));
        }
        // 分类树：按 TagName 分组
        foreach (var group in copyRows.GroupBy(row => row.TagName).OrderByDescending(group => group.Count()))
        {
            // Groups are added largest first. A node's toggle sets every row in its group and then
            // refreshes the summary once; ticking a 12-row category sets 12 rows.
            copyCategories.Add(new CategoryNode(group.Key, group.ToList(),
                (node, value) =>
                {
                    foreach (var row in node.Rows) row.IsSelected = value;
                    UpdateCopySummary();
                }));
        }
        // 重建分类树，确保每次加载门店商品后滚动条状态正确刷新。
        CopyCategoryList.ItemsSource = null;
        CopyCategoryList.ItemsSource = copyCategories;
        // With no source, the store name interpolates as empty text while the counts read 0.
        AppLog.WriteDebug($"店铺复制：已加载「{source?.Name}」{copyRows.Count} 个商品，{copyCategories.Count} 个分类");
        // Runs last so the grid, hints and summary reflect the rebuilt rows.
        ApplyCopyFilter();
    }

    /// <summary>按“全部/队列”“只复制上架/仅下架商品”和搜索框过滤源商品表。</summary>
    private void ApplyCopyFilter()
    {
        // Filters stack in order: queue mode keeps only selected rows, then the shelf filter
        // applies, then the keyword.
        IEnumerable<ProductRow> view = copyQueueMode
            ? copyRows.Where(row => row.IsSelected)
            : copyRows;
        var onlyOnShelf = CopyOnlyOnSale.IsChecked == true;
        var onlyOffShelf = CopyOnlyOffSale.IsChecked == true;
        if (onlyOnShelf || onlyOffShelf)
        {
            view = view.Where(row => ProductShelfState.MatchesFilter(row.Status, onlyOnShelf, onlyOffShelf));
        }

        // After trimming, an empty keyword applies no text filter. Otherwise a row matches when
        // its name or spec contains the keyword, ignoring case.
        var keyword = CopySearchBox.Text.Trim();
        if (keyword.Length > 0)
        {
            view = view.Where(row => row.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                                     || row.Spec.Contains(keyword, StringComparison.OrdinalIgnoreCase));
        }
        // ToList hands the grid a snapshot, so a row unticked in queue mode stays visible until
        // the filter is reapplied.
        CopyGrid.ItemsSource = view.ToList();
        UpdatePaneHints();
        UpdateCopySummary();
    }

    /// <summary>
    /// Guards against re-entry: setting the other checkbox inside CopyFilter_Changed can raise the
    /// handler again, and this flag makes that nested call return before filtering.
    /// </summary>
    private bool copyShelfFilterSyncing;

    private void CopyFilter_Changed(object sender, RoutedEventArgs e)
    {
        if (copyShelfFilterSyncing) return;
        copyShelfFilterSyncing = true;
        try
        {
            // Keeps the two shelf filters mutually exclusive: checking one clears the other, while
            // unchecking either leaves both off.
            if (sender == CopyOnlyOnSale && CopyOnlyOnSale.IsChecked == true)
                CopyOnlyOffSale.IsChecked = false;
            else if (sender == CopyOnlyOffSale && CopyOnlyOffSale.IsChecked == true)
                CopyOnlyOnSale.IsChecked = false;
        }
        finally
        {
            copyShelfFilterSyncing = false;
        }

        ApplyCopyFilter();
    }

    private void CopySearch_Changed(object sender, TextChangedEventArgs e) => ApplyCopyFilter();

    /// <summary>
    /// Both buttons force a refresh, so from the UI the cached-rows shortcut in
    /// LoadCopyProductsAsync is never taken.
    /// </summary>
    private async void LoadCopyProducts_Click(object sender, RoutedEventArgs e) => await LoadCopyProductsAsync(forceRefresh: true);

    private async void RefreshCopyProducts_Click(object sender, RoutedEventArgs e)
        => await LoadCopyProductsAsync(forceRefresh: true);

    private async Task LoadCopyProductsAsync(bool forceRefresh)
    {
        // Prevents overlapping loads. The flag is set only after the cheap checks below, so those
        // paths never hold it.
        if (copySourceLoading) return;
        // Rebuilds from the cache first, so the count checked by the non-forced path belongs to
        // the currently selected source.
        LoadCopyRows();
        var source = SelectedCopySourceStore();
        if (source == null)
        {
            NotifyCopy("请先选择源门店。");
            return;
        }
        if (!forceRefresh && copyRows.Count > 0)
        {
            CopyIdentityText.Text = $"已载入「{source.Name}」的 {copyRows.Count} 个商品、{copyCategories.Count} 个分类（本次使用期间有效）。";
            return;
        }
        // This comes after the cached path, so cached rows can still be shown while a copy runs,
        // but a fresh capture cannot start.
        if (copyRunning)
        {
            NotifyCopy("复制任务正在运行，等它结束再加载源门店商品。");
            return;
        }

        copySourceLoading = true;
        try
        {
            var reason = forceRefresh
                ? $"正在从{source.Platform}商家后台重新采集「{source.Name}」的商品…"
                : $"还没有「{source.Name}」的商品，正在从{source.Platform}商家后台实时拉取…";
            CopyIdentityText.Text = reason;
            LogCopy(reason);
            CopyProgressBar.Value = 0;

            var session = EnsureBackgroundSession(source);
            // Allows up to three warm-up attempts of 30 seconds each. If all fail, the store is
            // opened so the user can log in; the return still passes through the finally block
            // below.
            if (!await WarmUpBackgroundAsync(session, source.Name, secondsPerAttempt: 30, attempts: 3))
            {
                var failReason = $"「{source.Name}」的{source.Platform}后台会话没有启动成功：已为你打开这家门店，请先登录商家后台，再点一次「加载源门店商品」。";
                LogCopy(failReason);
                CopyIdentityText.Text = failReason;
                OpenStore(source);
                return;
            }

            ShowProgressOverlay($"正在采集「{source.Name}」的商品", $"来源：{source.Platform}\u3000门店 ID {source.Id}", "capture",
                "停止采集", session);
            // The session's existing callbacks are saved and restored in the inner finally, so its
            // normal handlers come back even if the capture throws.
            var previousProgress = session.CaptureProgress;
            var previousHandler = session.ProductsCaptured;
            session.CaptureProgress = text =>
            {
                overlayCaptureText = text;
                if (CopyPage.Visibility == Visibility.Visible) CopyProgressText.Text = text;
            };
            session.ProductsCaptured = MergeCapturedProducts;
            captureIntoCopyRows = true;
            string result;
            try
            {
                result = await session.CaptureProductsAsync(false);
            }
            finally
            {
                captureIntoCopyRows = false;
                session.CaptureProgress = previousProgress;
                session.ProductsCaptured = previousHandler;
            }

            AppLog.Write($"店铺复制：采集源门店商品 {source.Name}｜{result}");
            // Rebuilds rows from the products merged during the capture.
            LoadCopyRows();
            if (copyRows.Count == 0)
            {
                // Results starting with not-ready, no-core or no-session are treated as a probable
                // login problem. Only in that case is the store opened for the user.
                var loginMaybe = result.StartsWith("not-ready", StringComparison.Ordinal)
                                 || result.StartsWith("no-core", StringComparison.Ordinal)
                                 || result.StartsWith("no-session", StringComparison.Ordinal);
                var hint = loginMaybe
                    ? $"没有采集到「{source.Name}」的商品：已为你打开这家门店的商家后台，请先登录，再点一次「加载源门店商品」。（{result}）"
                    : $"没有采集到「{source.Name}」的商品：请稍后重试，或打开这家门店的商家后台确认商品列表能正常打开，再点「加载源门店商品」。（{result}）";
                LogCopy(hint);
                CopyIdentityText.Text = hint;
                if (loginMaybe) OpenStore(source);
            }
            else
            {
                var ok = $"已加载「{source.Name}」{copyRows.Count} 个商品、{copyCategories.Count} 个分类，可以开始复制。";
                LogCopy(ok);
                CopyIdentityText.Text = ok;
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("店铺复制：加载源门店商品异常", ex);
            LogCopy($"加载源门店商品失败：{ex.Message}");
        }
        finally
        {
            // Runs on every exit path, including the warm-up failure return, so the loading flag
            // is always released and the overlay is closed.
            copySourceLoading = false;
            FinishProgressOverlay("采集结束");
            // Progress text is kept while a copy is running, because that run owns it.
            if (!copyRunning) CopyProgressText.Text = "";
        }
    }

    private void SelectAllCopy_Click(object sender, RoutedEventArgs e) => SetCopySelection(true);

    private void ClearCopySelection_Click(object sender, RoutedEventArgs e) => SetCopySelection(false);

    private void SetCopySelection(bool selected)
    {
        // Rows are set first and category nodes refreshed afterwards, so each node reflects the
        // new row states before the grid is refiltered.
        foreach (var row in copyRows) row.IsSelected = selected;
        foreach (var node in copyCategories) node.Refresh();
        AppLog.Write($"{(selected ? "全选" : "清空勾选")}：{copyRows.Count} 个商品");
        ApplyCopyFilter();
    }

    private void AddToQueue_Click(object sender, RoutedEventArgs e)
    {
        // Switches to queue mode without restyling the tab buttons; only the CopyTab handlers
        // change their colours.
        copyQueueMode = true;
        AppLog.Write($"已加入复制队列：{copyRows.Count(row => row.IsSelected)} 个商品");
        ApplyCopyFilter();
    }

    private void CopyTab_All(object sender, RoutedEventArgs e)
    {
        copyQueueMode = false;
        // The active tab turns white and the other turns transparent. The other tab's foreground
        // is not reset here.
        CopyAllTab.Background = Brushes.White;
        CopyAllTab.Foreground = Brushes.DimGray;
        CopyQueueTab.Background = Brushes.Transparent;
        ApplyCopyFilter();
    }

    private void CopyTab_Queue(object sender, RoutedEventArgs e)
    {
        copyQueueMode = true;
        CopyQueueTab.Background = Brushes.White;
        CopyQueueTab.Foreground = Brushes.DimGray;
        CopyAllTab.Background = Brushes.Transparent;
        ApplyCopyFilter();
    }

    private void UpdateCopySummary()
    {
        var selected = copyRows.Count(row => row.IsSelected);
        CopyQueueTab.Content = $"复制队列 ({selected})";
        // In cross-platform mode the target is the other platform from the entry platform;
        // otherwise the target stays on the same platform.
        var targetPlatform = CopyModeCross.IsChecked == true ? OtherPlatform(copyEntryPlatform) : copyEntryPlatform;
        CopySummaryText.Text = $"源门店 {copyRows.Count} 个商品 · 已勾选 {selected} 个 · 目标门店 {(CopyTargetBox.SelectedItem as CopyStoreOption)?.Name ?? "未选择"}（{targetPlatform}） · 兜底类目 {fallbackCategory}";
    }

    /// <summary>把下拉框里的选项解析回具体门店。</summary>
    private Store? ResolveStoreOption(CopyStoreOption? option)
    {
        if (option == null) return null;
        // A store matches only on both platform and Id, so the same Id on another platform is a
        // different store. The first match wins.
        return stores.FirstOrDefault(store => store.Platform == option.Platform && store.Id == option.Id);
    }

    private Store? SelectedCopySourceStore() => ResolveStoreOption(CopySourceBox.SelectedItem as CopyStoreOption);

    private Store? SelectedCopyTargetStore() => ResolveStoreOption(CopyTargetBox.SelectedItem as CopyStoreOption);

    private static void SelectCopyStoreOption(ComboBox box, Store store)
    {
        // Leaves the current selection unchanged if the items are not CopyStoreOption values or no
        // option matches the store.
        var option = (box.ItemsSource as IEnumerable<CopyStoreOption>)?.FirstOrDefault(item => item.Platform == store.Platform && item.Id == store.Id);
        if (option != null) box.SelectedItem = option;
    }

    /// <summary>切到门店会话的标签，等浏览器内核就绪。</summary>
    private async Task<bool> WarmUpSessionAsync((TabItem Tab, MerchantBrowserView View) session)
    {
        ShowMerchantTabs();
        MerchantTabs.SelectedItem = session.Tab;
        // Yielding at Background priority lets the tab switch render before waiting up to the
        // given limit of 40 for the browser core.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
        return await session.View.WaitForCoreAsync(40);
    }

    /// <summary>按指定平台取得门店的会话，不动当前标签（复制要同时用两个平台的会话）。</summary>
    private (TabItem Tab, MerchantBrowserView View) EnsureStoreSession(Store store)
    {
        // Tabs are keyed by platform and Id, for example "P:123". An existing tab is reused only
        // when its content is a browser view.
        var key = store.Platform + ":" + store.Id;
        if (merchantTabs.TryGetValue(key, out var existing) && existing.Content is MerchantBrowserView existingView)
        {
            return (existing, existingView);
        }
        var view = new MerchantBrowserView(store, (authorized, storeStatus) => UpdateStoreState(store.Platform, store.Id, authorized, storeStatus), MergeCapturedProducts);
        var tab = CreateMerchantTab(key, new TextBlock { Text = store.Name, VerticalAlignment = VerticalAlignment.Center }, view);
        merchantTabs[key] = tab;
        MerchantTabs.Items.Add(tab);
        NoteMerchantTabUsed(key);
        // The new tab is marked as used before the limit is enforced, and its key is passed along
        // with it.
        EnforceTabLimit(key);
        return (tab, view);
    }

    /// <summary>构建复制任务列表，顺手做可复制性过滤（不属于源门店、没平台编号、被复选框/筛选排除的）。</summary>
    private List<CopyJobItem> BuildCopyItems() => BuildCopyItems(out _);

    /// <summary>
    /// When applyTargetDuplicateFilter is false, the target name set stays empty and the duplicate
    /// check below is skipped entirely.
    /// </summary>
    private List<CopyJobItem> BuildCopyItems(out string? emptyReason, bool applyTargetDuplicateFilter = true)
    {
        var source = SelectedCopySourceStore();
        var targetStore = SelectedCopyTargetStore();
        var sourceName = source?.Name ?? "";
        var targetName = targetStore?.Name ?? "";
        // Scope index 1 means only ticked rows are copied; any other index copies every eligible
        // row.
        bool selectedOnly = CopyScopeBox.SelectedIndex == 1;
        // 目标门店现有商品名集合：按名称预判重，命中的直接跳过（不去点复制）。
        var targetProductNames = !applyTargetDuplicateFilter || targetStore == null
            ? new HashSet<string>()
            : new HashSet<string>(
                products.Where(product => ProductStoreMatch.BelongsTo(product, targetStore)).Select(product => product.Name));
        var items = new List<CopyJobItem>();
        int foreignStore = 0, withoutId = 0, uncheckedRows = 0, onSaleSkipped = 0, offSaleSkipped = 0, duplicateSkipped = 0;
        // Rules run in a fixed order, and a row is counted only under the first rule it fails.
        // Reordering them changes which reason DescribeEmptyCopyReason reports.
        foreach (var row in copyRows)
            {
                // 队列、类目勾选和搜索框只改变界面筛选，不改变源商品身份。
            if (source == null || !ProductStoreMatch.BelongsTo(row.Product, source))
            {
                foreignStore++;
                continue;
            }
            if (string.IsNullOrWhiteSpace(row.Product.PlatformId))
            {
                withoutId++;
                continue;
            }
            if (selectedOnly && !row.IsSelected)
            {
                uncheckedRows++;
                continue;
            }
            if (CopyOnlyOnSale.IsChecked == true && !ProductShelfState.IsOnShelf(row.Product.Status))
            {
                onSaleSkipped++;
                continue;
            }
            if (CopyOnlyOffSale.IsChecked == true && !ProductShelfState.IsOffShelf(row.Product.Status))
            {
                offSaleSkipped++;
                continue;
            }
            // Duplicates are exact name matches using the default string comparer, so names that
            // differ only in case or spacing are not skipped.
            if (applyTargetDuplicateFilter && CopyFilterDuplicate.IsChecked == true && targetProductNames.Contains(row.Product.Name))
            {
                duplicateSkipped++;
                continue;
            }
            items.Add(new CopyJobItem(row.Product.PlatformId, row.Product.Name));
        }
        // emptyReason is null whenever at least one item was built.
        emptyReason = items.Count > 0 ? null : DescribeEmptyCopyReason(sourceName, targetName, foreignStore, withoutId, uncheckedRows, onSaleSkipped, offSaleSkipped, duplicateSkipped);
        return items;
    }

    /// <summary>复制一项都没有时，说清楚最可能的原因，别只弹一句「没有勾选商品」。</summary>
    private string DescribeEmptyCopyReason(string source, string target, int foreignStore, int withoutId, int uncheckedRows,
        int onSaleSkipped, int offSaleSkipped, int duplicateSkipped)
    {
        // With no rows at all, the message depends only on whether a source store was resolved,
        // shown by an empty name.
        if (copyRows.Count == 0)
        {
            return source.Length == 0
                ? "没有可复制的商品：请先选择源门店，并到“商品采集”里采集源门店商品（需要带平台商品ID）。"
                : $"「{source}」还没有商品数据：请点「加载商品」先从平台采集一次（需要带平台商品ID）。";
        }
        // Each reason is paired with its skip count. The on-shelf and off-shelf counts are summed
        // into one entry, with text chosen by which of them is non-zero.
        var causes = new List<(int Count, string Reason)>
        {
            (foreignStore, $"列表里的 {foreignStore} 个商品不属于已选的源门店「{source}」：请点「加载商品」按当前门店重新加载。"),
            (withoutId, $"{withoutId} 个商品没有平台商品ID，无法复制：请到「商品采集」里重新采集「{source}」的商品。"),
            (uncheckedRows, $"复制范围选的是「仅勾选商品」，但列表里一个都没勾（共 {uncheckedRows} 个）：请重新勾选，或把范围改回「全部商品」。"),
            (onSaleSkipped + offSaleSkipped, onSaleSkipped > 0 && offSaleSkipped > 0
                ? $"同时勾选了「只复制上架商品」和「只复制下架商品」，两个条件互相排斥，{onSaleSkipped + offSaleSkipped} 个商品全部被筛掉：请只保留一个筛选。"
                : (onSaleSkipped > 0
                    ? $"{onSaleSkipped} 个商品不在「在售」状态，被「只复制上架商品」筛掉：取消该筛选后重试。"
                    : $"{offSaleSkipped} 个在售商品被「只复制下架商品」筛掉：取消该筛选后重试。")),
            (duplicateSkipped, $"{duplicateSkipped} 个商品在目标门店「{target}」已有同名商品，被「过滤重复商品」全部跳过：取消勾选「过滤重复商品」即可强制复制。")
        };
        // The largest non-zero count wins, and ties keep list order because OrderByDescending is
        // stable. For example, unchecked 8 and on-shelf 3 yield the unchecked message. If every
        // count is 0, the default tuple has Count 0 and the generic message is returned.
        var top = causes.Where(item => item.Count > 0).OrderByDescending(item => item.Count).FirstOrDefault();
        return top.Count > 0 ? top.Reason : $"没有可复制的商品：源门店「{source}」的商品都被当前筛选条件跳过了，请检查复制范围与筛选条件。";
    }


    /// <summary>描述门店的身份检查结果：只有会话身份和门店资料一致才返回 null。</summary>
    private static string? DescribeIdentityProblem(string label, Store store, StoreSessionIdentity identity, bool pageReady, bool probeVerified = false)
    {
        // Checks run in order: page ready, then any logged-in POIs, then whether the store Id is
        // among them. A verified probe skips only the last check.
        if (!pageReady || identity == null)
        {
            return $"{label}「{store.Name}」的商家后台页面没有打开成功：请在门店管理里打开这家门店，确认能正常进入商家后台。";
        }
        if (identity.Pois.Count == 0)
        {
            return $"{label}「{store.Name}」（ID {store.Id}）当前会话没有登录美团商家账号：请打开这家门店完成登录后重试。";
        }
        if (!probeVerified && !identity.Knows(store.Id))
        {
            return $"{label}记录是「{store.Name}」（ID {store.Id}），但这个浏览器会话实际登录的是 {identity.PoisLabel}。请在门店管理里重新登录这家门店，让登录账号与门店资料一致。";
        }
        return null;
    }

    /// <summary>上次异常退出时，询问用户是否生成反馈包发给管理员；每次运行只提示一次。</summary>
    private void PromptLastCrashIfAny()
    {
        // crashPromptShown is set before the dialog appears, so declining still suppresses any
        // further prompt in this run.
        if (crashPromptShown || !App.LastRunCrashed)
        {
            return;
        }
        crashPromptShown = true;
        var extra = "上次启动时间 " + App.LastRunCrashInfo;
        var choice = MessageBox.Show(this,
            $"上次美宝没有正常退出（{extra}）。\n\n常见原因：程序崩溃、电脑强制关机，或被任务管理器结束。\n\n要现在生成一个「反馈包」（含版本、系统环境与最近的运行日志）发给管理员吗？",
            "evbedor", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (choice != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            var bundle = CrashReporter.CreateBundle("上次异常退出反馈包", null, extra,
                new AppState(stores.ToList(), new List<Product>(), auditEntries.ToList()));
            OpenFolder(Path.GetDirectoryName(bundle));
            MessageBox.Show(this, "反馈包已生成：\n" + bundle + "\n\n把它发给管理员即可。", "evbedor", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppLog.Write("生成反馈包失败", ex);
        }
    }

    private void LogCopy(string message)
    {
        // Off the UI thread the message is written to the app log and the call is re-posted to the
        // dispatcher, which then updates the list.
        if (!Dispatcher.CheckAccess())
        {
            AppLog.Write("店铺复制：" + message);
            try { Dispatcher.BeginInvoke(() => LogCopy(message)); }
            catch (Exception ex) { AppLog.WriteIgnored(ex); }
            return;
        }
        // The list keeps at most 3000 lines and drops the oldest first.
        CopyLogList.Items.Add($"{DateTime.Now:HH:mm:ss}  {message}");
        while (CopyLogList.Items.Count > 3000) CopyLogList.Items.RemoveAt(0);
        // Scroll failures are logged and ignored so logging never throws.
        try { CopyLogList.ScrollIntoView(CopyLogList.Items[CopyLogList.Items.Count - 1]); }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        AppLog.Write("店铺复制：" + message);
    }

    private void StartFullCopy_Click(object sender, RoutedEventArgs e) => StartFullCopyAsync(null);

    private void RetryFailedCopy_Click(object sender, RoutedEventArgs e)
    {
        if (copyRunning) return;
        if (copyFailures.Count == 0)
        {
            MessageBox.Show("当前没有失败记录。", "美宝店铺复制");
            return;
        }
        // A retry builds jobs only from recorded failures, using each failure's SpuId and name.
        StartFullCopyAsync(copyFailures.Select(item => new CopyJobItem(item.SpuId, item.Name)).ToList());
    }

    private void StopFullCopy_Click(object sender, RoutedEventArgs e)
    {
        // Only requests cancellation; the button is disabled so the request isn't repeated while
        // the current product finishes.
        copyCancellation?.Cancel();
        CopyStopButton.IsEnabled = false;
        LogCopy("已请求停止，正在收尾当前商品…");
    }

    private void CheckCopyIdentity_Click(object sender, RoutedEventArgs e) => CheckCopyIdentityAsync();

    /// <summary>
    /// Checks the source and then the target, one after the other. The warm-up result is ignored,
    /// and readiness comes from opening the workbench.
    /// </summary>
    private async Task CheckCopyIdentityAsync()
    {
        var source = SelectedCopySourceStore();
        var target = SelectedCopyTargetStore();
        if (source == null || target == null)
        {
            NotifyCopy("请先选择源门店和目标门店。");
            return;
        }
        CopyIdentityText.Text = "正在检查两个门店的登录身份…";
        var lines = new List<string>();
        foreach (var (label, store) in new[] { ("源门店", source), ("目标门店", target) })
        {
            var session = EnsureBackgroundSession(store);
            await WarmUpBackgroundAsync(session, store.Name, secondsPerAttempt: 30, attempts: 3);
            var ready = await CopyService.OpenWorkbenchAsync(session, store.Id);
            var service = new CopyService(session, session);
            var identity = await service.ReadSourceIdentityAsync();
            // A null problem means the identity matches, so the line reports the logged-in POIs.
            lines.Add(DescribeIdentityProblem(label, store, identity, ready) ?? $"{label}「{store.Name}」登录正常（{identity.PoisLabel}）");
        }
        ShowPage(CopyPage, "店铺商品复制");
        CopyIdentityText.Text = string.Join("\u3000｜\u3000", lines);
        LogCopy("登录身份检查：" + string.Join("；", lines));
    }

    private void NotifyCopy(string message)
    {
        // Unlike LogCopy, this replaces the whole log with the single message.
        CopyLogList.Items.Clear();
        CopyLogList.Items.Add($"{DateTime.Now:HH:mm:ss}  {message}");
        AppLog.Write("店铺复制：" + message);
        CopyIdentityText.Text = message;
    }

    /// <summary>在任何浏览器/会话副作用之前把复制失败说清楚（源/目标/选择与店铺匹配问题）。</summary>
    private void FailCopyBeforeRun(Store source, Store target, string reason)
    {
        // Records the failure in the notification fields, so a later NotifyCopyCompletion reports
        // it as a failed copy.
        var message = "复制未开始：" + reason;
        LogCopy(message);
        CopyProgressText.Text = message;
        copyNotifyTarget = $"「{source.Name}」→「{target.Name}」";
        copyNotifyText = message;
        copyNotifyFailed = true;
    }

    private void ResetCopyNotification()
    {
        copyNotifyTarget = "";
        copyNotifyText = "";
        copyNotifyFailed = false;
    }

    /// <summary>弹桌面通知，让用户知道复制结果。</summary>
    private void NotifyCopyCompletion()
    {
        // 队列还在跑时不弹通知，免得刷屏。
        if (copyQueueRunning) return;
        // Nothing is shown unless some path has recorded notification text.
        if (copyNotifyText.Length == 0) return;
        var title = copyNotifyFailed ? "evbedor：复制有失败项" : "evbedor：复制完成";
        var message = copyNotifyTarget.Length > 0 ? copyNotifyTarget + "｜" + copyNotifyText : copyNotifyText;
        Notifier.CopyFinished(title, message, copyNotifyFailed);
    }

    private void SetCopyNotification(Store source, Store target, string summary, bool dryRun, int failed)
    {
        copyNotifyTarget = $"「{source.Name}」→「{target.Name}」";
        copyNotifyText = summary + (dryRun ? "（演练）" : "");
        // A dry run is never flagged as failed, whatever the failure count.
        copyNotifyFailed = !dryRun && failed > 0;
    }

    // ---------------- 多任务排队 ----------------

    /// <summary>「打开队列窗口」：单例，已经开着就拉前台。</summary>
    private void OpenCopyQueue_Click(object sender, RoutedEventArgs e)
    {
        // Only one queue window exists at a time; if one is visible it is brought to the front
        // instead.
        if (copyQueueWindow is { IsVisible: true })
        {
            copyQueueWindow.Activate();
            return;
        }
        copyQueueWindow = new CopyQueueWindow(copyQueueTasks, CurrentCopySelection) { Owner = this };
        // Clearing the field on close lets the next click create a fresh window.
        copyQueueWindow.Closed += (_, _) => copyQueueWindow = null;
        copyQueueWindow.Show();
    }

    private (Store Source, Store Target)? CurrentCopySelection()
    {
        var source = SelectedCopySourceStore();
        var target = SelectedCopyTargetStore();
        // Returns null when either store is missing or both sides are the same store (same
        // platform and Id); && binds tighter than ||.
        if (source == null || target == null || source.Platform == target.Platform && source.Id == target.Id) return null;
        return (source, target);
    }
}
