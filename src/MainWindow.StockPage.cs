/*
 * Drives the stock management page: it keeps a keyword-filtered store dropdown and switches the
 * live product list between stores by archiving it to a shelf keyed by platform and store id, then
 * restoring that store's snapshot. It loads SKU rows through a background browser session: Meituan
 * with up to three scan rounds, Eleme after first reading the seller and store identifiers. It
 * applies single-shelf changes, and it writes cross-store sync previews with stock first and
 * on/off sale status second. The shared fields stockBusy, stockStoreRefreshing and stockLiveKey
 * block re-entry, mute selection events during programmatic rebinds, and record which store the
 * live list belongs to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;

namespace Norvetra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Writes a sync preview into the target store and returns success, failure and skip counts
    /// plus error lines. Stock writes run first, one pair at a time. Status changes run only if the
    /// user has not stopped and the Meituan write page has not been given up on. Every product
    /// whose stock write failed goes into failedProducts, so a later on-sale action for it is not
    /// sent.
    /// </summary>
    private async Task<CrossSyncRunResult> ApplyCrossSyncPreviewAsync(StockSyncPreview preview, CrossSyncStoreScan target, CopyProgressWindow progress, Func<bool> cancelled)
    {
        var errors = new List<string>();
        int stockOk = 0, stockFailed = 0, statusOk = 0, statusFailed = 0, statusSkipped = 0;
        var applied = new List<(StockRow Row, long Before, long After)>();
        var failedProducts = new HashSet<string>(StringComparer.Ordinal);
        var statusActions = BuildStatusActions(preview, errors);
        // The denominator is floored at 1 so the progress window never gets a zero total; with no
        // stock changes and no status actions, total is 1.
        int total = Math.Max(1, preview.StockChanges + statusActions.Count), done = 0;
        progress.BeginTask($"正在写入：{target.Store.Name}", total);
        var core = target.View.Core;
        bool isMeituanTarget = target.Store.Platform == "美团";
        bool pageRecovered = false;
        bool pageUnavailableStop = false;
        // Without a live session core nothing is written, so every planned stock change and status
        // action is reported as failed.
        if (core is null)
        {
            errors.Add("目标门店会话已断开，未写入任何数据");
            return new(0, preview.StockChanges, 0, statusActions.Count, 0, errors);
        }

        // The Meituan write page is checked before the loop so that a page that is not ready
        // aborts the whole run instead of failing each SKU.
        if (isMeituanTarget && !await StockService.EnsureMeituanStockWriteReadyAsync(core!))
        {
            errors.Add("美团商品列表写入页没有就绪，本次没有写入任何库存。请重新打开目标门店后再试。");
            return new(0, preview.StockChanges, 0, statusActions.Count, 0, errors);
        }

        foreach (var pair in preview.Pairs.Where(item => item.StockChange))
        {
            if (cancelled()) { errors.Add("用户停止了同步"); break; }
            (bool Ok, string Message, string Raw) result;
            if (isMeituanTarget)
            {
                // Meituan writes address a SKU, so a row without one counts as failed. Its product
                // is marked so that putting it on sale is skipped later.
                if (pair.Target.SkuId.Length == 0)
                {
                    stockFailed++; failedProducts.Add(pair.Target.ProductId);
                    errors.Add($"{pair.Target.ShelfNo} {pair.Target.ProductName}：缺少美团规格 ID");
                    done++; continue;
                }
                result = await StockService.SaveMeituanStockAsync(core!, target.Store.Id, pair.Target.SkuId, pair.PlannedStock);
            }
            else
            {
                if (target.SellerId.Length == 0 || target.StoreId.Length == 0)
                {
                    stockFailed++; failedProducts.Add(pair.Target.ProductId);
                    errors.Add($"{pair.Target.ShelfNo} {pair.Target.ProductName}：缺少饿了么店铺标识");
                    done++; continue;
                }
                result = await StockService.SaveElemeStockAsync(core!, target.SellerId, target.StoreId, pair.Target.ProductId, pair.Target.SkuId, pair.PlannedStock);
            }
            // pageRecovered limits the page reopen and retry to once per run, covering only the
            // first unavailable-page failure.
            if (!result.Ok && isMeituanTarget && !pageRecovered && StockService.IsMeituanPageUnavailable(result.Message))
            {
                pageRecovered = true;
                progress.Append("商品列表写入页已失效，正在自动重新打开并重试当前商品…");
                if (await StockService.EnsureMeituanStockWriteReadyAsync(core!))
                    result = await StockService.SaveMeituanStockAsync(core!, target.Store.Id, pair.Target.SkuId, pair.PlannedStock);
            }
            if (result.Ok)
            {
                stockOk++; applied.Add((pair.Target, pair.Target.Stock, pair.PlannedStock));
            }
            else
            {
                stockFailed++; failedProducts.Add(pair.Target.ProductId);
                string reason = StockService.Clip(string.IsNullOrWhiteSpace(result.Message) ? result.Raw : result.Message);
                errors.Add($"{pair.Target.ShelfNo} {pair.Target.ProductName}：库存 {pair.Target.Stock} → {pair.PlannedStock} 失败（{reason}）");
                // Reached when the retry also failed, or when a later item hits the same page
                // error after the single recovery was used; either way both stock and status
                // phases stop.
                if (isMeituanTarget && StockService.IsMeituanPageUnavailable(result.Message))
                {
                    errors.Add("商品列表写入页自动恢复一次后仍不可用，库存与状态同步已暂停");
                    pageUnavailableStop = true;
                    break;
                }
                // stockFailed includes rows skipped for missing ids, so the stop needs an HTML
                // response and at least two failures of any kind in total.
                if (StockService.LooksLikeHtml(result.Raw) && stockFailed >= 2)
                {
                    errors.Add("目标门店登录态失效或被风控拦截，库存写入已中断");
                    break;
                }
            }
            done++;
            // Progress is reported every fifth item and once done reaches total, which keeps UI
            // updates sparse; missing-id rows skip this report because they continue early.
            if (done % 5 == 0 || done >= total)
                progress.ReportTask(done, total, stockOk + statusOk, stockFailed + statusFailed, $"库存 {pair.Target.ShelfNo}：{pair.Target.Stock} → {pair.PlannedStock}");
            await Task.Delay(120);
        }
        // History is written even when the loop broke early, so writes that succeeded before the
        // stop are still recorded.
        if (applied.Count > 0) AppendStockHistory(target.Store, applied);
        if (!cancelled() && !pageUnavailableStop)
        {
            if (isMeituanTarget)
            {
                // Grouping by OnSale gives each Meituan batch call a single target state.
                foreach (var onSaleGroup in statusActions.GroupBy(action => action.OnSale))
                {
                    // Off-sale actions are always kept, while on-sale actions are dropped when the
                    // product's stock write failed. Example: five on-sale actions, one with failed
                    // stock and one without a SKU id give batchActions 4, ready 3 and blocked 1,
                    // and statusSkipped grows by 2.
                    var batchActions = onSaleGroup.Where(action => !action.OnSale || !failedProducts.Contains(action.ProductId)).ToList();
                    var ready = batchActions.Where(action => action.SkuId.Length > 0).ToList();
                    int blocked = batchActions.Count - ready.Count;
                    statusSkipped += onSaleGroup.Count() - ready.Count;
                    if (blocked > 0) errors.Add($"美团{(onSaleGroup.Key ? "上架" : "下架")}：{blocked} 个商品缺少规格 ID，已跳过");
                    // done advances only by the SKU-less actions, not the dropped on-sale ones;
                    // the Math.Min below keeps the reported value within total.
                    done += blocked;
                    // A batch succeeds or fails as a whole, so its full count goes to statusOk or
                    // statusFailed.
                    var batches = StockBulkService.SplitBatches(ready, StockBulkService.SellStatusBatchSize);
                    foreach (var batch in batches)
                    {
                        // This break leaves only the current group. The next group checks again at
                        // its first batch, so a stop can add this message once more.
                        if (cancelled()) { errors.Add("用户停止了同步"); break; }
                        var status = await StockBulkService.MeituanSetSellStatusAsync(
                            core!, target.Store.Id, batch.Select(action => action.ProductId).ToList(), batch.Select(action => action.SkuId).ToList(), onSaleGroup.Key);
                        if (status.Ok) statusOk += batch.Count;
                        else { statusFailed += batch.Count; errors.Add($"美团{(onSaleGroup.Key ? "上架" : "下架")} {batch.Count} 个商品失败（{StockService.Clip(status.Message)}）"); }
                        done += batch.Count;
                        progress.ReportTask(Math.Min(done, total), total, stockOk + statusOk, stockFailed + statusFailed,
                            $"美团批量{(onSaleGroup.Key ? "上架" : "下架")} {batch.Count} 个商品");
                    }
                }
            }
            else foreach (var action in statusActions)
            {
                if (cancelled()) { errors.Add("用户停止了同步"); break; }
                if (target.SellerId.Length == 0 || target.StoreId.Length == 0)
                {
                    statusFailed++; errors.Add($"{action.Name}：缺少饿了么店铺标识，未改状态");
                    done++; continue;
                }
                // Only going on sale is blocked by a failed stock write; taking a product off sale
                // still goes ahead.
                if (action.OnSale && failedProducts.Contains(action.ProductId))
                {
                    statusSkipped++; errors.Add($"{action.Name}：库存没有写入成功，为避免错误上架，已跳过上架");
                    done++; continue;
                }
                // Maps the planned state to the Eleme status constants before sending it through
                // the target view.
                int elemeStatus = action.OnSale ? StockBulkService.ElemeOnSale : StockBulkService.ElemeOffSale;
                var status = await StockBulkService.ElemeSetStatusViaViewAsync(target.View, target.SellerId, target.StoreId, action.ProductId, elemeStatus);
                if (status.Ok) statusOk++;
                else
                {
                    statusFailed++; errors.Add($"{action.Name}：{(action.OnSale ? "上架" : "下架")}失败（{StockService.Clip(status.Message)}）");
                }
                done++;
                progress.ReportTask(Math.Min(done, total), total, stockOk + statusOk, stockFailed + statusFailed,
                    $"饿了么{(action.OnSale ? "上架" : "下架")}：{action.Name}");
                await Task.Delay(120);
            }
        }
        return new(stockOk, stockFailed, statusOk, statusFailed, statusSkipped, errors);
    }

    /// <summary>
    /// Turns status-change pairs into one action per target product id, compared by ordinal. A
    /// blank id, or pairs that disagree on the planned on-sale state, produce an error line and no
    /// action, and such groups are not counted in the caller's status totals. The SKU id is the
    /// first non-blank one in the group, or an empty string, which the Meituan path then treats as
    /// blocked.
    /// </summary>
    private static List<CrossSyncStatusAction> BuildStatusActions(StockSyncPreview preview, List<string> errors)
    {
        var actions = new List<CrossSyncStatusAction>();
        foreach (var group in preview.Pairs.Where(pair => pair.StatusChange).GroupBy(pair => pair.Target.ProductId, StringComparer.Ordinal))
        {
            if (string.IsNullOrWhiteSpace(group.Key))
            {
                errors.Add($"{group.First().Target.ShelfNo} {group.First().Target.ProductName}：目标商品 ID 为空，未改状态");
                continue;
            }
            var states = group.Select(pair => pair.PlannedOnSale).Distinct().ToList();
            if (states.Count != 1)
            {
                errors.Add($"{group.First().Target.ShelfNo} {group.First().Target.ProductName}：同一商品的主门店状态不一致，未改状态");
                continue;
            }
            var skuId = group.Select(pair => pair.Target.SkuId).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
            actions.Add(new CrossSyncStatusAction(group.Key, skuId, states[0], group.First().Target.ProductName));
        }
        return actions;
    }

    private void NavStock_Click(object sender, MouseButtonEventArgs e) => ShowStockPage();

    /// <summary>
    /// Rebinds the dropdown and result grid before showing the page. When no stores are listed and
    /// a login token exists, it starts a non-manual store sync without awaiting it.
    /// </summary>
    private void ShowStockPage()
    {
        RefreshStockStoreBox();
        if (StockResultGrid is not null) StockResultGrid.ItemsSource = stockResultRows;
        ShowPage(StockPage, "库存管理");
        if (StockStoreBox is not null && StockStoreBox.Items.Count == 0 && !string.IsNullOrWhiteSpace(currentToken))
            _ = SyncStockStoresAsync(manual: false);
    }

    private void RefreshStockStore_Click(object sender, RoutedEventArgs e) => _ = SyncStockStoresAsync(manual: true);

    /// <summary>
    /// Cancelling the dialog leaves the keyword and the list unchanged; an empty keyword matches
    /// every store.
    /// </summary>
    private void SearchStockStore_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new TextEntryWindow("搜索门店", stockKeyword, "输入门店名称、备注（人员姓名）或店铺 ID 关键词（留空显示全部门店）", "搜索") { Owner = this };
        if (dialog.ShowDialog() != true) return;
        stockKeyword = dialog.Value;
        RefreshStockStoreBox();
        StockLog("门店筛选改为「" + (stockKeyword.Length == 0 ? "全部" : stockKeyword) + "」");
    }

    /// <summary>
    /// Lists stores whose name, id or note contains the keyword, ignoring case. When two stores
    /// produce the same label, TryAdd keeps only the first, and the later one cannot be selected.
    /// The refreshing flag is restored to its earlier value, not reset to false, so a rebind nested
    /// inside another one keeps the outer suppression.
    /// </summary>
    private void RefreshStockStoreBox()
    {
        if (StockStoreBox is null) return;
        // 刷新下拉框会清掉当前选择（重新绑定后会发 SelectionChanged），先记住选中项，事后再还原。
        var previousSelection = StockStoreBox.SelectedItem as string;
        stockStoreLabels.Clear();
        var labels = new List<string>();
        foreach (var store in stores.Where(store => stockKeyword.Length == 0
            || store.Name.Contains(stockKeyword, StringComparison.OrdinalIgnoreCase)
            || store.Id.Contains(stockKeyword, StringComparison.OrdinalIgnoreCase)
            || store.Note.Contains(stockKeyword, StringComparison.OrdinalIgnoreCase)))
        {
            var label = store.Note.Length > 0 ? $"{store.Platform} · {store.Name} · {store.Note}" : $"{store.Platform} · {store.Name}";
            if (stockStoreLabels.TryAdd(label, store)) labels.Add(label);
        }
        bool wasRefreshing = stockStoreRefreshing;
        stockStoreRefreshing = true;
        try
        {
            StockStoreBox.ItemsSource = labels;
            StockStoreBox.SelectedItem = previousSelection != null && labels.Contains(previousSelection)
                ? previousSelection : labels.FirstOrDefault();
        }
        finally { stockStoreRefreshing = wasRefreshing; }
        // Selection events are muted during the rebind, so the live list is synced to the new
        // selection explicitly here.
        SyncStockLiveToSelection();
        if (labels.Count > 0) return;
        if (stores.Count == 0)
        {
            StockHint(string.IsNullOrWhiteSpace(currentToken)
                ? "本机还没有门店数据：请先到「全部门店」录入门店（登录后云端门店会自动同步过来）。"
                : "本机还没有门店数据，正在从云端同步…如果一直为空，点「刷新门店」重试。");
        }
        else StockHint($"当前筛选「{stockKeyword}」没有匹配的门店：点「搜索门店」把关键词清空就能看到全部 {stores.Count} 家。");
    }

    /// <summary>
    /// Returns null when nothing is selected or the label is no longer in the lookup.
    /// </summary>
    private Store? SelectedStockStore()
        => (StockStoreBox?.SelectedItem as string) is { } label && stockStoreLabels.TryGetValue(label, out var store) ? store : null;

    private void StockStore_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A change made while a job runs is undone, so the live list and the running task stay on
        // the same store.
        if (stockStoreRefreshing || StockStoreBox is null) return;
        if (stockBusy) { StockHint("正在执行，请等结束后再切换门店。"); RevertStockStoreSelection(); return; }
        SyncStockLiveToSelection();
    }

    /// <summary>把正在操作的列表对到当前下拉框选中的门店（必要时先备份手上这家）。</summary>
    private void SyncStockLiveToSelection()
    {
        // The key is empty when no store is selected. An unchanged key returns early, so
        // reselecting the same store never wipes its rows.
        var store = SelectedStockStore();
        string key = store == null ? "" : StoreSessionSync.KeyFor(store.Platform, store.Id);
        if (key == stockLiveKey) return;
        ArchiveStockLive();
        stockLiveKey = key;
        stockRows.Clear(); stockResultRows.Clear();
        stockElemeSeller = ""; stockElemeStore = "";
        stockLoadedStore = null; stockLoadedAt = null;
        lastStockApplied = [];
        var shelf = stockStoreShelf.Restore(key);
        // Without a snapshot the list stays cleared; when the store is null this happens silently,
        // with no hint or log.
        if (shelf != null && store != null)
        {
            stockRows.AddRange(shelf.Rows);
            foreach (var row in shelf.ResultRows) stockResultRows.Add(row);
            stockElemeSeller = shelf.ElemeSeller;
            stockElemeStore = shelf.ElemeStore;
            stockLoadedStore = store;
            stockLoadedAt = shelf.LoadedAt;
            lastStockApplied = shelf.LastApplied.ToList();
            StockHint($"已切换回 {store.Platform} · {store.Name}：这家上次加载的 {stockRows.Count} 个规格还在下面。");
            StockLog($"切换门店：{store.Platform} · {store.Name}（恢复上次加载的 {stockRows.Count} 个规格）");
            return;
        }
        if (store != null)
        {
            StockHint($"已切换到 {store.Platform} · {store.Name}：这家的商品还没加载，点「加载商品」读取。");
            StockLog($"切换门店：{store.Platform} · {store.Name}（还没加载过，列表已清空）");
        }
    }

    /// <summary>把正在操作的门店整本列表合并进搁架（不碰当前操作列表和还在后台跑的任务）。</summary>
    private void ArchiveStockLive()
    {
        // Only a store that finished loading is archived. The lists are copied, so later edits to
        // the live list do not alter the snapshot.
        if (stockLiveKey.Length == 0 || stockLoadedStore == null) return;
        stockStoreShelf.Save(stockLiveKey, new StockStoreSnapshot(
            stockRows.ToList(), stockResultRows.ToList(), stockElemeSeller, stockElemeStore, stockLoadedAt, lastStockApplied.ToList()));
    }

    /// <summary>
    /// Reselects the label whose key matches the live store. If none matches, the user's new
    /// selection stays. Unlike the rebind, this sets the flag straight back to false.
    /// </summary>
    private void RevertStockStoreSelection()
    {
        stockStoreRefreshing = true;
        try
        {
            foreach (var pair in stockStoreLabels)
            {
                if (StoreSessionSync.KeyFor(pair.Value.Platform, pair.Value.Id) != stockLiveKey) continue;
                StockStoreBox!.SelectedItem = pair.Key;
                break;
            }
        }
        finally { stockStoreRefreshing = false; }
    }

    private void LoadStockProducts_Click(object sender, RoutedEventArgs e) => _ = LoadStockProductsAsync();

    /// <summary>
    /// Holds stockBusy for the whole load and re-enables the buttons in finally, even when an early
    /// return or an exception occurs. The live list is cleared only once the session is ready, so a
    /// failed warm-up keeps the previous rows. After a later failure stockLoadedStore stays null,
    /// so the emptied list is not archived, and run actions ask for a reload.
    /// </summary>
    private async Task LoadStockProductsAsync()
    {
        if (stockBusy) { StockHint("正在执行，请稍候…"); return; }
        var store = SelectedStockStore();
        if (store is null) { StockHint("请先选择门店。"); return; }
        var view = EnsureBackgroundSession(store);
        stockBusy = true;
        SetStockBusyButtons(false);
        try
        {
            StockHint($"正在读取 {store.Platform} · {store.Name} 的商品…");
            StockLog($"开始加载 {store.Platform} · {store.Name}");
            if (!await WarmUpBackgroundAsync(view, store.Name)) { StockHint("门店会话启动失败：请先在该门店打开一次商家后台完成登录。"); return; }
            var core = view.Core;
            if (core is null) { StockHint("门店会话没有就绪，请稍后再试。"); return; }

            stockRows.Clear(); stockResultRows.Clear(); lastStockApplied = [];
            stockLoadedStore = null; stockElemeSeller = ""; stockElemeStore = "";
            // The live key is moved to the loaded store so that the archive and the switch logic
            // attribute these rows to it.
            stockLiveKey = StoreSessionSync.KeyFor(store.Platform, store.Id);
            if (store.Platform == "美团")
            {
                var result = await ScanMeituanWithRecoveryAsync(view, store, core, StockLog);
                if (!result.Ok)
                {
                    // An HTML reply means a login or verification page came back, which gets
                    // separate guidance; other failures show the service message.
                    string message = StockService.LooksLikeHtml(result.Raw)
                        ? "加载失败：这家门店的商家后台登录态失效了（返回的是登录 / 验证页面）。软件已自动还原登录态并重试 3 次仍未成功：请到「店铺管理」打开这家门店，确认能进入商品管理页后，回到这里再点「加载商品」。"
                        : "加载失败：" + result.Message;
                    StockHint(message); StockLog("加载失败：" + result.Message); return;
                }
                stockRows.AddRange(result.Rows);
                StockHint($"已加载 {store.Name}：{result.Rows.Count} 个规格（共 {result.Total} 个商品）");
            }
            else
            {
                await EnsureStoreSessionAsync(store, view, true, false);
                var probe = new ElemeCopyService(view, view);
                if (!await probe.ReadShopAsync(view, true))
                {
                    StockHint("读取饿了么店铺信息失败：" + probe.LastError); StockLog("饿了么店铺信息读取失败：" + probe.LastError); return;
                }
                stockElemeSeller = probe.SourceSellerId; stockElemeStore = probe.SourceStoreId;
                var result = await StockService.ScanElemeAsync(core, stockElemeSeller, stockElemeStore);
                if (!result.Ok) { StockHint("加载失败：" + result.Message); StockLog("加载失败：" + result.Message); return; }
                stockRows.AddRange(result.Rows);
                StockHint($"已加载 {store.Name}：{result.Rows.Count} 个规格（共 {result.Total} 个商品）");
            }
            stockLoadedStore = store; stockLoadedAt = DateTime.Now;
            RefreshStockResultRows();
            StockLog($"加载完成：{stockRows.Count} 个规格");
        }
        catch (Exception ex) { StockHint("加载出错：" + ex.Message); AppLog.Write("库存管理加载失败", ex); }
        finally { stockBusy = false; SetStockBusyButtons(true); }
    }

    /// <summary>
    /// Makes up to three Meituan scan rounds. Before round 2 it waits 1500 ms and before round 3 it
    /// waits 3000 ms, restoring the store session each time. Only HTML replies are retried; any
    /// other failure returns at once. After the loop, failure is always set, because every round
    /// that did not return stored its result.
    /// </summary>
    private async Task<StockScan> ScanMeituanWithRecoveryAsync(MerchantBrowserView view, Store store, CoreWebView2 core, Action<string>? progress = null)
    {
        StockScan? failure = null;
        for (int round = 1; round <= 3; round++)
        {
            if (round > 1)
            {
                progress?.Invoke($"第 {round - 1} 次读取失败：正在自动恢复门店登录态并重试（第 {round} 次）…");
                await Task.Delay(round == 2 ? 1500 : 3000);
                await EnsureStoreSessionAsync(store, view, restoreIfNeeded: true, openPreview: false);
            }
            await StockService.EnsureMeituanReadyAsync(core);
            var result = await StockService.ScanMeituanAsync(core, store.Id);
            if (result.Ok) return result;
            failure = result;
            if (!StockService.LooksLikeHtml(result.Raw)) return result;
        }
        return failure!;
    }

    /// <summary>
    /// Rebuilds one result row per loaded SKU, with the before and after stock equal and both text
    /// columns blank.
    /// </summary>
    private void RefreshStockResultRows()
    {
        stockResultRows.Clear();
        foreach (var row in stockRows)
            stockResultRows.Add(new StockResultRow(row.SkuId, row.ShelfNo, row.ProductName, row.Spec, row.Stock, row.Stock, "", "", row.ProductId));
    }

    private void RunStock_Click(object sender, RoutedEventArgs e) => _ = RunSingleStockAsync();

    /// <summary>
    /// Requires a finished load, a non-blank shelf number and an integer amount, which may be
    /// negative, for example -3. The shelf number matches rows ignoring case. Each matched row's
    /// new stock comes from NextStock using the mode's list index, and the plan is then handed to
    /// ApplyPlanAsync.
    /// </summary>
    private async Task RunSingleStockAsync()
    {
        if (stockBusy) { StockHint("正在执行，请稍候…"); return; }
        if (stockLoadedStore is null) { StockHint("请先点「加载商品」把门店商品读出来。"); return; }
        string shelf = (StockShelfBox.Text ?? "").Trim();
        if (shelf.Length == 0) { StockHint("请输入货架号。"); return; }
        if (!long.TryParse((StockAmountBox.Text ?? "").Trim(), out long amount)) { StockHint("请输入数字数量，例如 5 或 -3。"); return; }
        int mode = StockModeBox.SelectedIndex;
        var matched = stockRows.Where(row => string.Equals(row.ShelfNo, shelf, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matched.Count == 0) { StockHint($"没有找到货架号「{shelf}」的商品，请确认已点「加载商品」或货架号是否正确。"); StockLog($"货架号 {shelf}：没有匹配到商品"); return; }
        var plan = matched.Select(row => (Row: row, After: NextStock(row.Stock, amount, mode))).ToList();
        StockLog($"货架号 {shelf}：命中 {matched.Count} 个规格，{ModeText(mode)} {amount}");
        await ApplyPlanAsync(plan);
    }

    private void RunStockBatch_Click(object sender, RoutedEventArgs e)
    {
        // Batch text containing the marker "门店=" is routed to the multi-store run; any other text
        // runs as a single-store batch.
        if ((StockBatchBox?.Text ?? "").Contains("门店=", StringComparison.Ordinal)) { _ = RunMultiStoreBatchAsync(); return; }
        _ = RunBatchStockAsync();
    }
}
