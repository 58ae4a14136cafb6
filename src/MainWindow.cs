/*
 * Runs whole-store bulk actions on the store chosen as the copy target: putting every product on
 * sale, taking every product off sale, or deleting every product, plus two navigation-bar
 * handlers. Both bulk entry points follow the same sequence. They check that no other long
 * operation is running, ask for confirmation, open a progress window, read the store's product
 * list, and then write changes per platform. Meituan changes are sent in delayed batches; Eleme
 * changes are sent per item with limited concurrency. The copyBulkRunning and
 * copyBulkCancelRequested fields are shared state: the first keeps bulk actions, copying and the
 * IM switch from overlapping, and the second is the Stop button's flag, checked before each batch
 * or item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Norvetra;

public partial class MainWindow : Window
{
    // ================================================================
    // 目标门店一键操作：上架 / 下架 / 清空（整店都作用在「复制粘贴 → 目标门店」）
    // ================================================================

    /// <summary>目标门店全部上架 / 全部下架</summary>
    private async Task SetTargetStoreShelfStatusAsync(bool onSale)
    {
        // These three guards make bulk actions exclusive with each other, with the copy task and
        // with the IM switch. Each one returns before any state changes.
        if (copyBulkRunning) { NotifyCopy("整店操作正在执行，请稍候…"); return; }
        if (copyRunning) { NotifyCopy("复制任务正在运行，等它结束再做整店操作。"); return; }
        if (imSwitchRunning) { NotifyCopy("一键 IM 开关正在执行，等它结束再做整店操作。"); return; }

        var targetStore = SelectedCopyTargetStore();
        if (targetStore == null) { NotifyCopy("请先选择目标门店。"); return; }

        var actionText = onSale ? "全部上架（改为在售）" : "全部下架";
        var confirm = MessageBox.Show(this,
            $"即将把「目标门店」{targetStore.Platform} · {targetStore.Name} 的全部商品{actionText}。\n\n"
            + (onSale ? "上架后顾客可以正常下单这些商品。" : "下架后顾客将无法购买这些商品（随时可以再点「一键全部上架」恢复）。")
            + "\n\n美宝会先读取这家门店的商品清单，再批量提交；执行过程中可以随时点「停止操作」。\n\n确认继续吗？",
            $"目标门店一键{actionText}", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.OK)
        {
            LogCopy($"用户取消了目标门店一键{actionText}");
            CopyIdentityText.Text = $"已取消一键{actionText}，没有做任何修改。";
            return;
        }

        // The running flag is set before the first await so a second click is rejected at once. It
        // is cleared, and the buttons re-enabled, only in the finally block, so an exception
        // cannot leave the UI locked.
        copyBulkRunning = true;
        SetCopyBulkButtons(false);
        var window = OpenCopyBulkWindow($"正在读取目标门店 {targetStore.Platform} · {targetStore.Name} 的商品清单…");
        var succeeded = 0;
        var failed = 0;
        var failedIds = new List<string>();
        try
        {
            // Every failure below goes through FinishCopyBulk and returns, so the user always sees
            // a closing summary in the same window.
            var view = EnsureBackgroundSession(targetStore);
            var read = await ReadTargetStoreProductsAsync(targetStore, view, window);
            if (!read.Ok) { FinishCopyBulk(window, "读取失败", read.Error); return; }
            if (read.Links.Count == 0)
            {
                FinishCopyBulk(window, "目标门店当前没有商品", $"「{targetStore.Name}」在平台上没有商品，不需要{(onSale ? "上架" : "下架")}。");
                return;
            }
            var links = read.Links;
            window.BeginTask($"正在{actionText}：{targetStore.Platform} · {targetStore.Name}（共 {links.Count} 个商品）", links.Count);
            window.Append($"目标门店现有 {links.Count} 个商品，开始{actionText}…");

            // Any platform value other than "美团" falls through to the Eleme branch.
            if (targetStore.Platform == "美团")
            {
                var core = view.Core;
                if (core == null) { FinishCopyBulk(window, "会话未就绪", "门店会话没有就绪，请稍后再试。"); return; }
                window.Append("正在等待商品管理页批量写入组件就绪…");
                // The write step waits up to the given limit for the store's product-management
                // page to be ready; without it the batch calls below would have nothing to run
                // against.
                if (!await StockService.EnsureMeituanStockWriteReadyAsync(core, 60))
                {
                    FinishCopyBulk(window, "商品管理页未就绪", "目标门店的商品管理页没有加载完成。请在美宝里打开这家门店的商品管理页，等商品列表显示后再点整店操作。");
                    return;
                }
                var done = 0;
                // SPU and SKU lists for a batch are built from the same batch in the same order,
                // so position i in each list refers to the same product. A failed batch counts
                // every item in it as failed. For example, with a batch size of 50 and one failed
                // batch of 50, failed rises by 50 and all 50 SPU ids go into failedIds.
                foreach (var batch in StockBulkService.SplitBatches(links, StockBulkService.SellStatusBatchSize))
                {
                    // Stop is honoured only between batches; a batch already sent finishes and is
                    // counted.
                    if (copyBulkCancelRequested) break;
                    var result = await StockBulkService.MeituanSetSellStatusAsync(core, targetStore.Id,
                        batch.Select(l => l.SpuId).ToList(), batch.Select(l => l.SkuId).ToList(), onSale);
                    var batchIds = batch.Select(l => l.SpuId).ToList();
                    done += batch.Count;
                    if (result.Ok) succeeded += batch.Count;
                    else { failed += batch.Count; failedIds.AddRange(batchIds); }
                    window.ReportTask(done, links.Count, succeeded, failed,
                        $"{(result.Ok ? "成功" : "失败")} {batch.Count} 个商品（{DescribeTargetIds(batchIds, read.Names)}）{(result.Ok ? "" : "｜" + StockService.Clip(result.Message, 120))}");
                    // The pause spaces out consecutive batch requests to the platform.
                    await Task.Delay(350);
                }
            }
            else
            {
                // 饿了么：逐个商品改 status（-2=下架 0=上架）
                var itemIds = links.Select(l => l.SpuId).ToList();
                // The Eleme writer returns its own totals, which replace the three local counters
                // wholesale.
                var writeResult = await RunTargetElemeWritesAsync(window, view, itemIds, read.Names, onSale ? StockBulkService.ElemeOnSale : StockBulkService.ElemeOffSale, onSale ? "已上架" : "已下架");
                succeeded = writeResult.Ok;
                failed = writeResult.Failed;
                failedIds = writeResult.FailedIds;
            }

            var stopped = copyBulkCancelRequested ? "（已按停止中断，剩余商品没有处理）" : "";
            LogCopy($"目标门店整店{(onSale ? "上架" : "下架")}完成：{targetStore.Platform} · {targetStore.Name}｜成功 {succeeded}，失败 {failed}{stopped}");
            // Only the first 20 failed ids are written to the log. With 35 failures, the log shows
            // 20 ids followed by "等 35 个".
            if (failedIds.Count > 0) LogCopy("失败商品：" + string.Join('、', failedIds.Take(20)) + (failedIds.Count > 20 ? $" 等 {failedIds.Count} 个" : ""));
            // The closing hint is chosen by priority: any failures first, then a user stop, then
            // plain success.
            FinishCopyBulk(window, $"成功 {succeeded}　失败 {failed}",
                failedIds.Count > 0
                    ? $"有失败的商品：失败明细在左边操作日志里，可以稍后对同一家目标门店再来一次（重复上架 / 下架是安全的）。"
                    : copyBulkCancelRequested ? "已按停止中断，剩余商品没有处理。"
                    : $"目标门店全部{(onSale ? "上架" : "下架")}完成。可以关闭本窗口回到复制页。");
        }
        catch (Exception ex)
        {
            AppLog.Write($"目标门店整店上下架失败", ex);
            // Nothing is rolled back here; products already changed stay changed.
            FinishCopyBulk(window, "执行出错", "出错详情见日志；已经处理的商品不会回退。");
        }
        finally
        {
            copyBulkRunning = false;
            SetCopyBulkButtons(true);
        }
    }

    /// <summary>一键清空目标门店全部商品（二次确认 + 「先回收站、再彻底删除」两步）</summary>
    private async Task ClearTargetStoreProductsAsync()
    {
        if (copyBulkRunning) { NotifyCopy("整店操作正在执行，请稍候…"); return; }
        if (copyRunning) { NotifyCopy("复制任务正在运行，等它结束再做整店操作。"); return; }
        if (imSwitchRunning) { NotifyCopy("一键 IM 开关正在执行，等它结束再做整店操作。"); return; }

        var targetStore = SelectedCopyTargetStore();
        if (targetStore == null) { NotifyCopy("请先选择目标门店。"); return; }

        var pathHint = targetStore.Platform == "美团"
            ? "美团：先把商品批量移入回收站（顾客立刻看不到、搜不到），再自动清空回收站彻底删除。"
            : "饿了么：把商品逐个删除，删除后不可恢复。";
        var confirm = MessageBox.Show(this,
            $"即将清空「目标门店」{targetStore.Platform} · {targetStore.Name} 的全部商品！\n\n"
            + $"{pathHint}\n\n这个操作不可撤销，已经删除的商品无法找回（只影响这家目标门店，源门店不受影响）。\n\n确认要继续吗？",
            "清空目标门店商品", MessageBoxButton.OKCancel, MessageBoxImage.Error);
        if (confirm != MessageBoxResult.OK)
        {
            LogCopy("用户取消了清空目标门店商品");
            CopyIdentityText.Text = "已取消清空商品，没有删除任何内容。";
            return;
        }
        // A second confirmation requires typing the store name or ID; cancelling the dialog and a
        // mismatched entry both stop before anything is read or deleted.
        var typed = new TextEntryWindow("清空目标门店 · 二次确认", "",
            $"请输入目标门店名称「{targetStore.Name}」或店铺 ID 以确认清空（防止误操作）", "确认清空") { Owner = this };
        if (typed.ShowDialog() != true)
        {
            LogCopy("用户取消了清空目标门店商品（没有输入确认）");
            CopyIdentityText.Text = "已取消清空商品。";
            return;
        }
        if (!StockBulkService.ConfirmClearInput(targetStore.Name, targetStore.Id, typed.Value))
        {
            CopyIdentityText.Text = "输入与门店名称、店铺 ID 都不一致，已取消清空。";
            MessageBox.Show(this, "输入与门店名称、店铺 ID 都不一致，已取消清空（没有删除任何商品）。", "美宝", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        copyBulkRunning = true;
        SetCopyBulkButtons(false);
        var window = OpenCopyBulkWindow($"正在读取目标门店 {targetStore.Platform} · {targetStore.Name} 的商品清单…");
        try
        {
            var view = EnsureBackgroundSession(targetStore);
            var read = await ReadTargetStoreProductsAsync(targetStore, view, window);
            if (!read.Ok) { FinishCopyBulk(window, "读取失败", read.Error); return; }
            if (read.Links.Count == 0)
            {
                FinishCopyBulk(window, "目标门店当前没有商品", $"「{targetStore.Name}」在平台上没有商品，不需要清空。");
                return;
            }
            // Only SPU ids are used for deletion; the SKU part of each link is ignored on both
            // platforms.
            var ids = read.Links.Select(l => l.SpuId).ToList();
            var total = ids.Count;
            window.BeginTask($"正在清空：{targetStore.Platform} · {targetStore.Name}（共 {total} 个商品）", total);

            if (targetStore.Platform == "美团")
            {
                var core = view.Core;
                if (core == null) { FinishCopyBulk(window, "会话未就绪", "门店会话没有就绪，请稍后再试。"); return; }
                window.Append("正在等待商品管理页批量写入组件就绪…");
                if (!await StockService.EnsureMeituanStockWriteReadyAsync(core, 60))
                {
                    FinishCopyBulk(window, "商品管理页未就绪", "目标门店的商品管理页没有加载完成。请在美宝里打开这家门店的商品管理页，等商品列表显示后再点整店清空。");
                    return;
                }
                // 第一步：批量移入回收站（顾客立刻看不到、搜不到）
                var moved = 0;
                var moveFailed = 0;
                var done = 0;
                var movedIds = new List<string>();
                var firstMoveError = "";
                // Phase one moves batches to the recycle bin and records exactly which ids moved.
                // Phase two deletes only those ids, so products that failed to move are never
                // permanently deleted.
                foreach (var batch in StockBulkService.SplitBatches(ids, StockBulkService.RecycleBatchSize))
                {
                    if (copyBulkCancelRequested) break;
                    var result = await StockBulkService.MeituanRecycleAsync(core, targetStore.Id, batch, true);
                    done += batch.Count;
                    if (result.Ok) { moved += batch.Count; movedIds.AddRange(batch); }
                    else
                    {
                        moveFailed += batch.Count;
                        // Only the first error message is kept, clipped to 240 characters, for the
                        // final dialog.
                        if (firstMoveError.Length == 0) firstMoveError = StockService.Clip(result.Message, 240);
                        // The condition is true when the first failing batch is counted, so the
                        // full platform message goes to the app log for that batch.
                        if (moveFailed == batch.Count) AppLog.Write($"整店清空移入回收站失败：{targetStore.Name}｜{result.Message}");
                    }
                    window.ReportTask(done, total, moved, moveFailed,
                        $"移入回收站{(result.Ok ? "成功" : "失败")} {batch.Count} 个商品（{DescribeTargetIds(batch, read.Names)}）{(result.Ok ? "" : "｜" + StockService.Clip(result.Message, 120))}");
                    await Task.Delay(350);
                }
                // 第二步：清空回收站 = 彻底删除（只清刚移入回收站的这些商品）
                if (movedIds.Count == 0)
                {
                    var stoppedNow = copyBulkCancelRequested ? "（已按停止中断，剩余商品没有处理）" : "";
                    LogCopy($"目标门店清空未执行彻底删除：{targetStore.Platform} · {targetStore.Name}｜没有商品成功移入回收站{stoppedNow}");
                    FinishCopyBulk(window, "移入回收站失败", "没有商品成功移入回收站，因此没有执行彻底删除。请检查目标门店登录状态和商品管理页，稍后重试。"
                        + (firstMoveError.Length > 0 ? "\n\n平台返回：" + firstMoveError : ""));
                    return;
                }
                var cleared = 0;
                var clearFailed = 0;
                var done2 = 0;
                // Calling BeginTask again resets the progress bar to the size of the second phase.
                // For example, 120 products with 100 moved gives a new total of 100.
                window.BeginTask($"正在彻底删除回收站商品：{targetStore.Name}（共 {movedIds.Count} 个商品）", movedIds.Count);
                foreach (var batch in StockBulkService.SplitBatches(movedIds, StockBulkService.RecycleBatchSize))
                {
                    if (copyBulkCancelRequested) break;
                    var result = await StockBulkService.MeituanClearRecycleAsync(core, targetStore.Id, batch, true);
                    done2 += batch.Count;
                    if (result.Ok) cleared += batch.Count; else clearFailed += batch.Count;
                    window.ReportTask(done2, movedIds.Count, cleared, clearFailed,
                        $"彻底删除{(result.Ok ? "成功" : "失败")} {batch.Count} 个商品（{DescribeTargetIds(batch, read.Names)}）{(result.Ok ? "" : "｜" + StockService.Clip(result.Message, 120))}");
                    await Task.Delay(350);
                }
                var stopped = copyBulkCancelRequested ? "（已按停止中断，剩余商品没有处理）" : "";
                LogCopy($"目标门店清空完成：{targetStore.Platform} · {targetStore.Name}｜移入回收站成功 {moved} / 失败 {moveFailed}；彻底删除成功 {cleared} / 失败 {clearFailed}{stopped}");
                // The total count is reported as fully cleared only when both phases had zero
                // failures and no stop was requested. Otherwise a partial summary is shown with
                // separate moved and deleted counts.
                if (moveFailed == 0 && clearFailed == 0 && !copyBulkCancelRequested)
                    FinishCopyBulk(window, $"已清空 {total} 个商品", $"「{targetStore.Name}」的 {total} 个商品已删除，可以关闭本窗口回到复制页，直接开始复制。");
                else
                    FinishCopyBulk(window, $"移入回收站 {moved}　彻底删除 {cleared}",
                        "有部分商品没有删干净：已经在回收站里的商品顾客看不到，可以稍后在美团商家后台「商品 → 回收站」里手动彻底删除。");
            }
            else
            {
                // 饿了么：逐个商品删除（status -1）
                var result = await RunTargetElemeWritesAsync(window, view, ids, read.Names, StockBulkService.ElemeDeleted, "已删除");
                var stopped = copyBulkCancelRequested ? "（已按停止中断，剩余商品没有处理）" : "";
                LogCopy($"目标门店清空完成：{targetStore.Platform} · {targetStore.Name}｜成功删除 {result.Ok}，失败 {result.Failed}{stopped}");
                // Unlike the on-sale and off-sale path, this log line lists at most 20 ids but
                // adds no overall count.
                if (result.FailedIds.Count > 0) LogCopy("删除失败的商品：" + string.Join('、', result.FailedIds.Take(20)));
                FinishCopyBulk(window, $"成功删除 {result.Ok}　失败 {result.Failed}",
                    result.Failed > 0
                        ? "有失败的商品：失败明细在左边操作日志里，可以稍后对同一家目标门店再清一次。"
                        : copyBulkCancelRequested ? "已按停止中断，剩余商品没有处理。"
                        : $"「{targetStore.Name}」的商品已全部删除，可以关闭本窗口回到复制页，直接开始复制。");
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("清空目标门店商品失败", ex);
            FinishCopyBulk(window, "执行出错", "出错详情见日志；已经删除的商品不会回退。");
        }
        finally
        {
            copyBulkRunning = false;
            SetCopyBulkButtons(true);
        }
    }

    /// <summary>读取目标门店平台上的商品清单（SPU），结果是明确的「读取成功 / 读取失败」两种状态</summary>
    private async Task<(bool Ok, List<TargetProductLink> Links, Dictionary<string, string> Names, string Error)>
        ReadTargetStoreProductsAsync(Store target, MerchantBrowserView view, CopyProgressWindow window)
    {
        // Returns a tuple whose Ok field separates a successful read from a failed one. On
        // failure, Links and Names are empty and Error holds a message for the user; on success,
        // Error is empty. A successful read with zero links is a separate outcome that the callers
        // handle.
        window.Append($"正在启动「{target.Name}」的后台会话…");
        if (!await WarmUpBackgroundAsync(view, target.Name, 30, 3))
            return (false, new(), new(), $"「{target.Name}」的后台会话没有启动成功：已为你打开这家门店，请先登录商家后台，再点一次整店操作。");
        var core = view.Core;
        if (core == null) return (false, new(), new(), "门店会话没有就绪，请稍后再试。");

        if (target.Platform == "美团")
        {
            // For Meituan, the store session is prepared first, and the scan then runs with its
            // own recovery, streaming progress lines into the window.
            await EnsureStoreSessionAsync(target, view, true, false);
            var scan = await ScanMeituanWithRecoveryAsync(view, target, core, message => window.Append(message));
            if (!scan.Ok)
            {
                // A scan whose raw response looks like HTML is reported as an expired login, not
                // as a generic read error.
                var reason = StockService.LooksLikeHtml(scan.Raw)
                    ? $"「{target.Name}」的商家后台登录态失效了（返回的是登录 / 验证页面）：请到「店铺管理」打开这家门店，确认能进入商品管理页后再试一次。"
                    : "读取目标门店商品失败：" + StockService.Clip(scan.Message, 180);
                return (false, new(), new(), reason);
            }
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            // Names are keyed by product id with ordinal comparison; the first name seen for an id
            // is kept, and rows with an empty id are skipped.
            foreach (var row in scan.Rows) if (row.ProductId.Length > 0 && !names.ContainsKey(row.ProductId)) names[row.ProductId] = row.ProductName;
            var links = BuildMeituanLinks(scan.Rows);
            window.Append($"美团目标门店读取完成：{links.Count} 个商品");
            return (true, links, names, "");
        }

        var shop = new ElemeCopyService(view, view);
        if (!await shop.ReadShopAsync(view, false))
            return (false, new(), new(), "读取饿了么目标门店信息失败：" + StockService.Clip(shop.LastError, 160));
        // These fields keep the Eleme seller and store ids for RunTargetElemeWritesAsync, which
        // reads them for every write. This read must therefore run before any Eleme write.
        copyBulkElemeSeller = shop.TargetSellerId;
        copyBulkElemeStore = shop.TargetStoreId;
        if (copyBulkElemeSeller.Length == 0 || copyBulkElemeStore.Length == 0)
            return (false, new(), new(), "饿了么目标门店信息不完整（sellerId / storeId 为空）：请重新登录这家门店的后台再试。");
        var raw = await shop.ReadItemsAsync(view, copyBulkElemeSeller, copyBulkElemeStore, message => window.Append(message), 80);
        var nameMap = ParseElemeItemMap(raw);
        window.Append($"饿了么目标门店读取完成：{nameMap.Count} 个商品");
        // Eleme links carry only the item id with an empty SKU. The product count comes from
        // parsed items, so raw entries that fail to parse or lack an itemId are not included.
        var elemeLinks = nameMap.Keys.Select(id => new TargetProductLink(id, "")).ToList();
        return (true, elemeLinks, nameMap, "");
    }

    /// <summary>把饿了么商品读取得到的原始 JSON 字符串解析成 itemId→名称</summary>
    public static Dictionary<string, string> ParseElemeItemMap(IEnumerable<string> rawItems)
    {
        // Blank entries are skipped. Entries that throw while parsing are logged at debug level
        // and skipped, so one bad item does not stop the rest. Duplicate item ids keep the first
        // trimmed title.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in rawItems)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            try
            {
                using var doc = JsonDocument.Parse(raw);
                var item = ElemeMtop.TextAny(doc.RootElement, "itemId");
                if (item.Length == 0) continue;
                if (!map.ContainsKey(item)) map[item] = ElemeMtop.Text(doc.RootElement, "title").Trim();
            }
            catch (Exception ex) { AppLog.WriteDebug("解析饿了么商品失败：" + ex.Message); }
        }
        return map;
    }

    /// <summary>饿了么目标门店批量写入：4 并发，结果逐条进进度条并返回成功 / 失败两个清单</summary>
    private async Task<(int Ok, int Failed, List<string> FailedIds)> RunTargetElemeWritesAsync(
        CopyProgressWindow window, MerchantBrowserView view, IReadOnlyList<string> itemIds, Dictionary<string, string> names,
        int status, string statusText)
    {
        // Items run through a semaphore of 4, so at most four status writes are in flight at once.
        // The loop waits for a free slot before starting each task, which also throttles how fast
        // tasks are created.
        var succeeded = 0;
        var failed = 0;
        var done = 0;
        var failedIds = new List<string>();
        using var gate = new SemaphoreSlim(4);
        var tasks = new List<Task>();
        foreach (var item in itemIds)
        {
            // Stop prevents new items from starting, but items already started still finish, and
            // WhenAll waits for them.
            if (copyBulkCancelRequested) break;
            await gate.WaitAsync();
            var itemId = item;
            tasks.Add(Task.Run(async () =>
            {
                (bool Ok, string Message, string Raw) result;
                // An exception from the write becomes an ordinary failure result. The slot is
                // released in finally, so the loop cannot stall on a failing item.
                try { result = await StockBulkService.ElemeSetStatusViaViewAsync(view, copyBulkElemeSeller, copyBulkElemeStore, itemId, status); }
                catch (Exception ex) { result = (false, ex.Message, ""); }
                finally { gate.Release(); }
                // The counters are shared across concurrent tasks, so they change only through
                // Interlocked, and failedIds is appended under a lock. The index comes from the
                // increment, so each task reports a distinct completed count.
                var index = Interlocked.Increment(ref done);
                if (result.Ok) Interlocked.Increment(ref succeeded);
                else { Interlocked.Increment(ref failed); lock (failedIds) failedIds.Add(itemId); }
                // Progress lines fall back to the item id when there is no name or the name is
                // empty.
                var name = names.TryGetValue(itemId, out var n) && n.Length > 0 ? n : itemId;
                var message = result.Ok ? $"{statusText}｜{name}" : $"{statusText}失败｜{name}｜{StockService.Clip(result.Message, 100)}";
                // Progress updates are marshalled to the UI thread through the Dispatcher, because
                // these tasks run on the thread pool.
                await Dispatcher.InvokeAsync(() => window.ReportTask(index, itemIds.Count, succeeded, failed, message));
            }));
        }
        await Task.WhenAll(tasks);
        return (succeeded, failed, failedIds);
    }

    /// <summary>把美团商品扫描结果整理成「每个商品一条」的写入清单</summary>
    public static List<TargetProductLink> BuildMeituanLinks(IEnumerable<StockRow> rows)
    {
        // Rows missing either the SPU or the SKU are dropped, and only the first SKU of each SPU
        // is kept. For example, rows (A,1), (A,2), (B,empty) and (C,7) produce the links (A,1) and
        // (C,7).
        var links = new List<TargetProductLink>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var spu = (row.ProductId ?? "").Trim();
            var sku = (row.SkuId ?? "").Trim();
            if (spu.Length == 0 || sku.Length == 0) continue;
            if (seen.Add(spu)) links.Add(new TargetProductLink(spu, sku));
        }
        return links;
    }

    /// <summary>
    /// Opens the non-modal progress window used by both bulk actions and wires its Stop button to
    /// the shared cancel flag.
    /// </summary>
    private CopyProgressWindow OpenCopyBulkWindow(string headline)
    {
        // The flag is reset here so a Stop from a previous run does not abort this one at its
        // first check.
        copyBulkCancelRequested = false;
        var window = new CopyProgressWindow { Owner = this, Title = "美宝 · 目标门店整店操作" };
        window.SetHint("整店操作期间请保持美宝窗口打开。可以点「停止操作」随时中断，已经执行的商品不会回退。");
        window.SetStopLabel("停止操作");
        // A placeholder total of 1 shows activity while the product list is read; callers call
        // BeginTask again once the real count is known.
        window.BeginTask(headline, 1);
        window.StopRequested = () => copyBulkCancelRequested = true;
        window.Show();
        return window;
    }

    /// <summary>
    /// Sends the same closing hint to three places: the progress window, the copy page's status
    /// line and the copy log.
    /// </summary>
    private void FinishCopyBulk(CopyProgressWindow window, string summary, string hint)
    {
        window.CompleteTask(summary, hint);
        CopyIdentityText.Text = hint;
        LogCopy(hint);
    }

    /// <summary>
    /// Each control is null-checked before use. The start button is re-enabled only if no copy is
    /// running, even when enabled is true.
    /// </summary>
    private void SetCopyBulkButtons(bool enabled)
    {
        if (CopyTargetAllOnSaleButton != null) CopyTargetAllOnSaleButton.IsEnabled = enabled;
        if (CopyTargetAllOffSaleButton != null) CopyTargetAllOffSaleButton.IsEnabled = enabled;
        if (CopyTargetClearButton != null) CopyTargetClearButton.IsEnabled = enabled;
        if (CopyTargetPalletButton != null) CopyTargetPalletButton.IsEnabled = enabled;
        if (CopyStartButton != null) CopyStartButton.IsEnabled = enabled && !copyRunning;
    }

    /// <summary>
    /// Builds a short label from at most three entries, using the name when one is present and the
    /// id otherwise. For example, five ids where only the first has a name give "NameA、id2、id3 等 5
    /// 个"; two ids give just those two, with no suffix.
    /// </summary>
    private static string DescribeTargetIds(IReadOnlyList<string> ids, Dictionary<string, string> names)
    {
        var sample = ids.Take(3).Select(id => names.TryGetValue(id, out var n) && n.Length > 0 ? n : id).ToList();
        return string.Join('、', sample) + (ids.Count > sample.Count ? $" 等 {ids.Count} 个" : "");
    }

    // ================================================================
    // 导航栏：子菜单展开 / 收起、小游戏窗口
    // ================================================================
    private void NavFunHeader_Click(object sender, MouseButtonEventArgs e)
    {
        // Toggles the group based on its current visibility. Collapsing it also clears the
        // navigation selection.
        var expanded = NavFunChildren.Visibility != Visibility.Visible;
        SetGroupExpanded(NavFunChildren, NavFunArrow, expanded);
        if (!expanded) SetNavSelection("");
    }
    private void NavGame_Click(object sender, MouseButtonEventArgs e)
    {
        // Only one game window exists at a time: a visible one is brought forward. The Closed
        // handler clears the field so the next click creates a fresh window.
        if (douDizhuWindow != null && douDizhuWindow.IsVisible) { douDizhuWindow.Activate(); return; }
        douDizhuWindow = new DouDizhuWindow { Owner = this };
        douDizhuWindow.Closed += (_, _) => douDizhuWindow = null;
        douDizhuWindow.Show();
    }
}
