/*
 * Runs the multi-store copy queue and a Meituan stock probe, and manages the hidden browser
 * sessions that copying works through. Background sessions live in dictionaries keyed by
 * "platform:store id" with a reference count, guarded by backgroundSessionsGate.
 * AcquireBackgroundSessionCore reuses or creates a session, ReleaseBackgroundSession drops one
 * reference, DiscardBackgroundSession removes a session whatever its count, and
 * CloseAllBackgroundSessions empties everything. PrepareCopySessionAsync chains the steps: take a
 * session, warm up its browser core, open the platform's back office, then run a read probe for
 * Meituan. After a failed step it rebuilds the background session once, and it returns null if the
 * retry also fails.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Norvetra;

public partial class MainWindow
{
    /// <summary>
    /// 「多店复制」批量队列：rows 是若干组「源店铺 | 目标店铺」任务，按顺序一组组自动跑完。
    /// 每组先把源/目标两个下拉框选到这一组，再走和手动复制相同的 StartFullCopyAsync 流程。
    /// 没有失败项的组交给 markDone，有失败项或出异常的组交给 markFailed 并继续跑下一组，最后汇总结果。
    /// </summary>
    internal async Task RunCopyQueueAsync(IReadOnlyList<CopyQueueRow> rows, Action<CopyQueueRow> markDone, Action<CopyQueueRow> markFailed)
    {
        // The queue refuses to start while a single copy is running. copyQueueRunning stays true
        // for the whole loop and is cleared in the finally block, even if a row or the summary
        // throws.
        if (copyRunning)
        {
            NotifyCopy("复制任务正在运行，等它结束再跑多店队列。");
            return;
        }
        copyQueueRunning = true;
        try
        {
            var total = rows.Count;
            var done = 0;
            var failed = 0;
            LogCopy($"多店队列：共 {total} 条任务，开始按顺序自动复制…");
            foreach (var row in rows)
            {
                // The hint is updated only when the queue window exists and is visible. done +
                // failed + 1 is the 1-based position of the current row: after 2 successes and 1
                // failure out of 5, it shows "4 / 5".
                if (copyQueueWindow is { IsVisible: true } popup)
                {
                    copyQueueWindow.HintText = $"正在执行第 {done + failed + 1} / {total} 条：{row.Source.Name} → {row.Target.Name}";
                }
                LogCopy($"多店队列 [{done + failed + 1}/{total}]：{row.Source.Name}（{row.Source.Id}）→ {row.Target.Name}（{row.Target.Id}）");
                try
                {
                    SelectCopyStoreOption(CopySourceBox, row.Source);
                    SelectCopyStoreOption(CopyTargetBox, row.Target);
                    // 先让界面刷新选中的门店，再开始复制。
                    await Task.Yield();
                    await StartFullCopyAsync(null);
                    // A row counts as done only if copyFailures is empty after StartFullCopyAsync
                    // returns, so the shared failure list from that run decides the outcome. A row
                    // with failures or an exception is passed to markFailed, and the loop goes on
                    // to the next row instead of stopping.
                    if (copyFailures.Count == 0)
                    {
                        done++;
                        markDone(row);
                    }
                    else
                    {
                        failed++;
                        markFailed(row);
                        LogCopy($"多店队列：本条有 {copyFailures.Count} 个失败项，稍后可点「失败任务重跑」只重跑失败的。");
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    markFailed(row);
                    AppLog.Write("多店队列任务异常", ex);
                    LogCopy("多店队列任务异常：" + ex.Message);
                }
            }

            // The notification is flagged as a failure, and suggests rerunning failed tasks,
            // whenever at least one row failed.
            var summary = $"多店队列结束：共 {total} 条任务，成功 {done} 条，失败 {failed} 条。";
            LogCopy(summary);
            Notifier.CopyFinished(failed > 0 ? "美宝：多店队列跑完（有失败）" : "美宝：多店队列跑完",
                summary + (failed > 0 ? " 可在队列窗口点「失败任务重跑」。" : ""), failed > 0);
        }
        finally
        {
            copyQueueRunning = false;
        }
    }

    /// <summary>
    /// 美团库存探针：读取门店的库存行并写进 report；指定货架号时只打印这些货架。
    /// 设置 NORVETRA_SMOKE_STOCK_PALLET=&lt;货盘文件&gt; 时，额外只读对照货盘数量和店铺库存。
    /// live 时再做写入验证：默认把选中的 SKU 存成库存+1、回读，再存回原值并回读；
    /// NORVETRA_SMOKE_STOCK_SET=&lt;货架号&gt;=&lt;库存&gt; 时改为把该货架的 SKU 设为指定库存，不还原。
    /// </summary>
    /// <param name="live">是否执行写入验证</param>
    /// <param name="shelf">探针关心的货架号，可用逗号/竖线/分号分隔多个。</param>
    private static async Task RunMeituanStockProbeAsync(CoreWebView2 core, Store store, bool live, string shelf, StringBuilder report)
    {
        // The ready flag is only recorded; the scan below runs even when readiness was not
        // confirmed.
        var ready = await StockService.EnsureMeituanReadyAsync(core, 60);
        report.AppendLine("ready=" + ready);
        var scan = await StockService.ScanMeituanAsync(core, store.Id, 30);
        report.AppendLine($"scan ok={scan.Ok} total={scan.Total} rows={scan.Rows.Count} msg={scan.Message}");

        // The shelf argument is split on comma, pipe or semicolon, with entries trimmed and empty
        // ones dropped; for example "A1, B2|" gives A1 and B2. An empty or all-separator value
        // prints the first 30 scanned rows instead.
        var targetShelves = shelf.Split(new[] { ',', '|', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (targetShelves.Length > 0)
        {
            foreach (var want in targetShelves)
            {
                // Matching is exact string equality on ShelfNo, and several rows can share one
                // shelf number, so every hit is printed.
                var hits = scan.Rows.Where(row => row.ShelfNo == want).ToList();
                if (hits.Count == 0)
                {
                    report.AppendLine($"shelf {want} = 未找到");
                    continue;
                }
                foreach (var hit in hits)
                {
                    report.AppendLine($"shelf {want} sku={hit.SkuId} stock={hit.Stock} {hit.ProductName}");
                }
            }
        }
        else
        {
            foreach (var row in scan.Rows.Take(30))
            {
                report.AppendLine($"row shelf={row.ShelfNo}|sku={row.SkuId}|spec={row.Spec}|stock={row.Stock}|{row.ProductName}");
            }
        }

        // 只读对照：用指定的本机货盘文件核对当前平台读到的库存。
        var palletPath = Environment.GetEnvironmentVariable("NORVETRA_SMOKE_STOCK_PALLET") ?? "";
        // The pallet comparison runs only when the variable names an existing file, and it only
        // reads; a parse or comparison error ends up as one report line.
        if (palletPath.Length > 0 && File.Exists(palletPath))
        {
            try
            {
                var parsed = PalletBatchService.ParsePallet(palletPath);
                var pallet = parsed.Item1;
                report.AppendLine($"pallet items={pallet.Count} note={parsed.Item2}");
                // Rows without a shelf number are left out. The rest are grouped by shelf number
                // so that each pallet item's Code can be looked up as a shelf number.
                var byShelf = scan.Rows
                    .Where(row => row.ShelfNo.Length > 0)
                    .GroupBy(row => row.ShelfNo)
                    .ToDictionary(group => group.Key, group => group.ToList());
                var mismatches = new List<string>();
                var unknown = new List<string>();
                var matchedStock = 0;
                var unknownStock = 0;
                var same = 0;
                foreach (var item in pallet)
                {
                    // A pallet code with no matching shelf goes to the "not found" list and is
                    // left out of the consistency counts.
                    if (!byShelf.TryGetValue(item.Code, out var hits))
                    {
                        unknownStock += 1;
                        unknown.Add($"  未找到 {item.Code} {item.Name}：货盘={item.Qty}");
                        continue;
                    }
                    matchedStock += 1;
                    // A shelf counts as consistent if any of its rows has the pallet quantity. For
                    // example, with store stocks 5 and 8, a pallet quantity of 8 is consistent,
                    // while 6 is reported as a mismatch showing "5/8".
                    if (hits.Any(row => row.Stock == item.Qty))
                    {
                        same += 1;
                    }
                    else
                    {
                        mismatches.Add($"  不一致 {item.Code} {item.Name}：货盘={item.Qty} 店铺={string.Join("/", hits.Select(row => row.Stock))}");
                    }
                }
                // The report writes the counts first, then all mismatch lines, then all not-found
                // lines.
                report.AppendLine($"pallet对照：命中={matchedStock} 未找到={unknownStock} 库存一致={same} 库存不一致={mismatches.Count}");
                foreach (var line in mismatches)
                {
                    report.AppendLine(line);
                }
                foreach (var line in unknown)
                {
                    report.AppendLine(line);
                }
            }
            catch (Exception ex)
            {
                report.AppendLine("pallet解析失败：" + ex.Message);
            }
        }

        // The write check runs only for a live probe with a successful, non-empty scan; otherwise
        // the probe stays read-only.
        if (!live || !scan.Ok || scan.Rows.Count == 0)
        {
            return;
        }
        // Here shelf is compared as one whole string, not split. If nothing matches, or shelf is
        // empty, the first scanned row is used.
        var pick = shelf.Length > 0 ? scan.Rows.FirstOrDefault(row => row.ShelfNo == shelf) : scan.Rows[0];
        pick ??= scan.Rows[0];
        report.AppendLine($"pick shelf={pick.ShelfNo} sku={pick.SkuId} stock={pick.Stock}");
        var setSpec = Environment.GetEnvironmentVariable("NORVETRA_SMOKE_STOCK_SET") ?? "";
        // The set spec must be exactly "shelf=value" with a value that parses as a long; for
        // example "A1=12" sets A1's SKU to 12 with no restore. A spec like "A1=x" or "a=b=c" falls
        // through to the +1 round trip below. An unknown shelf in the spec falls back to the
        // picked row.
        if (setSpec.Contains('='))
        {
            var parts = setSpec.Split('=');
            if (parts.Length == 2 && long.TryParse(parts[1], out var setValue))
            {
                var setRow = scan.Rows.FirstOrDefault(row => row.ShelfNo == parts[0]) ?? pick;
                var setResult = await StockService.SaveMeituanStockAsync(core, store.Id, setRow.SkuId, setValue);
                report.AppendLine($"set {setRow.ShelfNo} -> {setValue} ok={setResult.Item1} msg={setResult.Item2} raw={StockService.Clip(setResult.Item3, 300)}");
                var afterSet = await StockService.ScanMeituanAsync(core, store.Id, 30);
                var verifySet = afterSet.Rows.FirstOrDefault(row => row.SkuId == setRow.SkuId);
                report.AppendLine($"verify set = {(verifySet is null ? "not-found" : verifySet.Stock.ToString())}");
                return;
            }
        }
        // This is the default round trip: a stock of 7 is saved as 8, rescanned, saved back as 7
        // and rescanned again. The restore runs even if the +1 save reported failure, because
        // results are only written to the report.
        var saveResult = await StockService.SaveMeituanStockAsync(core, store.Id, pick.SkuId, pick.Stock + 1);
        report.AppendLine($"save+1 ok={saveResult.Item1} msg={saveResult.Item2} raw={StockService.Clip(saveResult.Item3, 400)}");
        var after = await StockService.ScanMeituanAsync(core, store.Id, 30);
        var verify = after.Rows.FirstOrDefault(row => row.SkuId == pick.SkuId);
        report.AppendLine($"verify after+1 = {(verify is null ? "not-found" : verify.Stock.ToString())}");
        var restore = await StockService.SaveMeituanStockAsync(core, store.Id, pick.SkuId, pick.Stock);
        report.AppendLine($"restore ok={restore.Item1} msg={restore.Item2}");
        var finalScan = await StockService.ScanMeituanAsync(core, store.Id, 30);
        var back = finalScan.Rows.FirstOrDefault(row => row.SkuId == pick.SkuId);
        report.AppendLine($"verify restored = {(back is null ? "not-found" : back.Stock.ToString())}");
    }

    // ---------------------------------------------------------- 复制用的后台会话（隐藏工作区）
    // 后台会话放在一个移到屏幕外、不进任务栏的窗口里，按「平台:门店 ID」登记并计数引用。
    /// <summary>
    /// 复制专用：优先复用界面上已经打开的同一家门店窗口，没有就取一个后台会话。
    /// </summary>
    private MerchantBrowserView EnsureCopySession(Store store)
    {
        // A store tab already open in the UI is returned directly and never counted in the
        // background reference counts.
        var tab = ViewFor(store);
        if (tab is not null)
        {
            AppLog.WriteDebug($"复制复用已打开的门店窗口：{store.Name}（{store.Platform}:{store.Id}）");
            return tab;
        }
        return EnsureBackgroundSession(store);
    }

    private (MerchantBrowserView view, bool fresh) AcquireBackgroundSession(Store store)
    {
        // Creating windows and browser controls needs the UI thread, so other threads marshal
        // through Dispatcher.Invoke. That call blocks until the tuple has been filled in through
        // the closure.
        if (!Dispatcher.CheckAccess())
        {
            MerchantBrowserView? made = null;
            var fresh = false;
            Dispatcher.Invoke(() => (made, fresh) = AcquireBackgroundSessionCore(store));
            return (made!, fresh);
        }
        return AcquireBackgroundSessionCore(store);
    }

    /// <summary>为这家门店确保一个后台会话（复用已有的，没有就新建一个）。</summary>
    private MerchantBrowserView EnsureBackgroundSession(Store store) => AcquireBackgroundSession(store).view;

    private (MerchantBrowserView view, bool fresh) AcquireBackgroundSessionCore(Store store)
    {
        // Reuse adds one reference, and a missing count is treated as zero, so it becomes 1. The
        // lock covers only the dictionaries; window and view creation happen outside it.
        lock (backgroundSessionsGate)
        {
            var key = store.Platform + ":" + store.Id;
            if (backgroundSessions.TryGetValue(key, out var existing))
            {
                backgroundSessionRefs[key] = backgroundSessionRefs.TryGetValue(key, out var references) ? references + 1 : 1;
                return (existing, false);
            }
        }
        // The host window is created lazily, the first time a session is needed, and then kept. It
        // sits at -4000,-4000, stays out of the taskbar and never takes focus. Owner = this ties
        // it to the main window.
        if (backgroundSessionWindow is null)
        {
            backgroundSessionPanel = new Grid();
            backgroundSessionWindow = new Window
            {
                Title = "美宝后台会话", Width = 900, Height = 700, Left = -4000, Top = -4000,
                ShowInTaskbar = false, ShowActivated = false, WindowStyle = WindowStyle.None,
                Background = System.Windows.Media.Brushes.White, Owner = this, Content = backgroundSessionPanel
            };
            backgroundSessionWindow.Show();
        }
        // A new view starts with one reference. It is added to the hidden panel before it is
        // registered, so registered sessions are always hosted in that window.
        var made = new MerchantBrowserView(store, null, null) { Quiet = true };
        backgroundSessionPanel!.Children.Add(made);
        lock (backgroundSessionsGate)
        {
            backgroundSessions[store.Platform + ":" + store.Id] = made;
            backgroundSessionRefs[store.Platform + ":" + store.Id] = 1;
        }
        return (made, true);
    }

    /// <summary>
    /// When this is called off the UI thread and the dispatcher call throws, the method reports no
    /// open tab rather than passing the error on.
    /// </summary>
    private bool HasOpenStoreTab(Store store)
    {
        if (Dispatcher.CheckAccess())
        {
            return ViewFor(store) is not null;
        }
        try { return Dispatcher.Invoke(() => ViewFor(store) is not null); }
        catch (Exception ex) { AppLog.WriteDebug("前台窗口检查失败：" + ex.Message); return false; }
    }

    /// <summary>
    /// Release only acts when the registered view for the key is the same instance as the one
    /// passed in. This way a caller holding a view that was already discarded and rebuilt cannot
    /// release the replacement.
    /// </summary>
    private void ReleaseBackgroundSession(Store store, string key, MerchantBrowserView view)
    {
        try
        {
            if (Dispatcher.CheckAccess())
            {
                Core();
            }
            else
            {
                Dispatcher.Invoke(Core);
            }
        }
        catch (Exception ex) { AppLog.WriteDebug("后台会话释放失败：" + ex.Message); }

        void Core()
        {
            MerchantBrowserView? shared = null;
            lock (backgroundSessionsGate)
            {
                if (backgroundSessions.TryGetValue(key, out var current) && ReferenceEquals(current, view))
                {
                    var references = backgroundSessionRefs.TryGetValue(key, out var count) ? count : 1;
                    // While other holders remain, only the count drops. When the count is at 1, or
                    // missing, the session is unregistered and then torn down outside the lock: it
                    // is removed from the panel, its profile environment is forgotten, and it is
                    // shut down.
                    if (references > 1)
                    {
                        backgroundSessionRefs[key] = references - 1;
                        return;
                    }
                    backgroundSessionRefs.Remove(key);
                    backgroundSessions.Remove(key);
                    shared = current;
                }
            }
            if (shared is null)
            {
                return;
            }
            try
            {
                backgroundSessionPanel?.Children.Remove(shared);
                BrowserEnvironment.Forget(ProfileRootOf(store));
                shared.Shutdown();
            }
            catch (Exception ex) { AppLog.WriteDebug("后台会话释放失败：" + ex.Message); }
        }
    }

    /// <summary>
    /// On the UI thread the cleanup runs right away. From other threads BeginInvoke queues it, so
    /// this method can return before any session has closed.
    /// </summary>
    private void CloseAllBackgroundSessions()
    {
        try
        {
            if (Dispatcher.CheckAccess())
            {
                Core();
                return;
            }
            _ = Dispatcher.BeginInvoke((Action)Core);
        }
        catch (Exception ex) { AppLog.WriteDebug("统一释放后台会话失败：" + ex.Message); }

        void Core()
        {
            List<MerchantBrowserView> shared;
            lock (backgroundSessionsGate)
            {
                // Distinct stops a view registered under more than one key from being shut down
                // twice. Reference counts are cleared whatever they were, so outstanding holders
                // are not waited for.
                shared = backgroundSessions.Values.Distinct().ToList();
                backgroundSessions.Clear();
                backgroundSessionRefs.Clear();
            }
            foreach (var view in shared)
            {
                try { backgroundSessionPanel?.Children.Remove(view); }
                catch (Exception ex) { AppLog.WriteIgnored(ex); }
                ShutdownBrowserView(view);
            }
            if (shared.Count > 0)
            {
                AppLog.WriteDebug($"复制结束：已释放 {shared.Count} 个后台浏览器会话");
            }
        }
    }

    /// <summary>
    /// Unlike release, discard ignores the reference count. It returns false when the view is not
    /// the registered background session, for example a foreground tab returned by
    /// EnsureCopySession. Callers use that false to give up instead of rebuilding.
    /// </summary>
    private bool DiscardBackgroundSession(Store store, MerchantBrowserView view)
    {
        var key = store.Platform + ":" + store.Id;
        var discarded = false;
        lock (backgroundSessionsGate)
        {
            if (backgroundSessions.TryGetValue(key, out var current) && ReferenceEquals(current, view))
            {
                backgroundSessions.Remove(key);
                backgroundSessionRefs.Remove(key);
                discarded = true;
            }
        }
        if (!discarded)
        {
            return false;
        }
        // Each teardown step has its own try, so a failure in one does not skip the others.
        try
        {
            backgroundSessionPanel?.Children.Remove(view);
        }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        try { BrowserEnvironment.Forget(ProfileRootOf(store)); }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        try { view.Shutdown(); }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        AppLog.Write($"复制会话已重建：{store.Name}（{store.Platform}:{store.Id}）");
        return true;
    }

    // 等后台会话的浏览器内核启动，最多等 attempts 轮；都没等到时返回会话是否已有登录凭证。
    private async Task<bool> WarmUpBackgroundAsync(MerchantBrowserView view, string label, int secondsPerAttempt = 30, int attempts = 3)
    {
        // With the values PrepareCopySessionAsync passes (22 seconds, 2 attempts), this waits up
        // to about 44 seconds before falling back to the credential check.
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            if (await view.WaitForCoreAsync(secondsPerAttempt))
            {
                return true;
            }
            LogCopy($"后台会话「{label}」还在启动，继续等待…");
        }
        return view.HasSession;
    }

    /// <summary>
    /// 复制准备阶段打开美团后台页。打不开时先确认登录状态（不自动恢复），
    /// 登录仍有效就再打开一次。
    /// </summary>
    private async Task<bool> OpenMeituanWorkbenchAsync(Store store, MerchantBrowserView view, string role, CancellationToken token, int maxSeconds = 90)
    {
        // The first open gets the full maxSeconds. On failure, cancellation is checked before
        // anything else, so a cancelled token throws instead of being logged as a login problem.
        var startedAt = DateTime.Now;
        LogCopy($"正在打开{role}「{store.Name}」后台页面…");
        if (await CopyService.OpenWorkbenchAsync(view, store.Id, token, seconds => LogCopy($"{role}后台加载较慢，已等待 {seconds} 秒…"), maxSeconds))
        {
            LogCopy($"{role}后台页面已就绪（{(int)(DateTime.Now - startedAt).TotalSeconds} 秒）。");
            return true;
        }
        token.ThrowIfCancellationRequested();
        var address = view.CurrentUrl;
        // The current URL is clipped to 120 characters plus an ellipsis so the log line stays
        // short.
        if (address.Length > 120)
        {
            address = address[..120] + "…";
        }
        LogCopy($"{role}后台页面没有就绪（当前页面：{(address.Length == 0 ? "空白页" : address)}），正在确认登录状态…");
        // The session check here does not restore a login, so an expired login ends the attempt.
        // Only a valid login leads to a second open with the same time limit; with 35 seconds,
        // that is up to two 35-second waits.
        if (!await EnsureStoreSessionAsync(store, view, restoreIfNeeded: false))
        {
            LogCopy($"{role}「{store.Name}」登录已失效：请在门店管理里打开这家门店登录一次（登录后会自动同步到账号），再回来复制。");
            return false;
        }
        LogCopy("登录状态已恢复，正在重新打开" + role + "后台页面…");
        var openedAfterRecover = await CopyService.OpenWorkbenchAsync(view, store.Id, token, seconds => LogCopy($"{role}后台加载较慢，已等待 {seconds} 秒…"), maxSeconds);
        if (openedAfterRecover)
        {
            LogCopy($"{role}后台页面已就绪。");
        }
        else
        {
            LogCopy($"{role}后台页面仍未就绪，请稍后重试，或点「检查门店登录身份」确认。");
        }
        return openedAfterRecover;
    }

    /// <summary>
    /// 复制准备阶段打开饿了么零售后台。打不开时先确认登录状态（不自动恢复），
    /// 登录仍有效就再打开一次。
    /// </summary>
    private async Task<bool> OpenElemeWorkbenchAsync(Store store, MerchantBrowserView view, string role, CancellationToken token, int maxSeconds = 90)
    {
        // This follows the same pattern as the Meituan version, but it opens the manage page
        // without a store id and does not log the current URL.
        var startedAt = DateTime.Now;
        LogCopy($"正在打开{role}「{store.Name}」饿了么零售后台…");
        if (await ElemeCopyService.OpenManageAsync(view, token, seconds => LogCopy($"{role}后台加载较慢，已等待 {seconds} 秒…"), maxSeconds))
        {
            LogCopy($"{role}后台页面已就绪（{(int)(DateTime.Now - startedAt).TotalSeconds} 秒）。");
            return true;
        }
        token.ThrowIfCancellationRequested();
        LogCopy($"{role}后台页面没有就绪，正在确认登录状态…");
        if (!await EnsureStoreSessionAsync(store, view, restoreIfNeeded: false))
        {
            LogCopy($"{role}「{store.Name}」登录已失效：请在门店管理里打开这家门店登录一次（登录后会自动同步到账号），再回来复制。");
            return false;
        }
        LogCopy("登录状态已恢复，正在重新打开" + role + "饿了么后台…");
        var openedAfterRecover = await ElemeCopyService.OpenManageAsync(view, token, seconds => LogCopy($"{role}后台加载较慢，已等待 {seconds} 秒…"), maxSeconds);
        if (openedAfterRecover)
        {
            LogCopy($"{role}后台页面已就绪。");
        }
        else
        {
            LogCopy($"{role}后台页面仍未就绪，请稍后重试，或点「检查门店登录身份」确认。");
        }
        return openedAfterRecover;
    }

    /// <summary>
    /// The result is null on any unrecoverable failure, and cancellation surfaces as an exception.
    /// A non-null result carries the view, plus the store, which may be corrected during
    /// verification.
    /// </summary>
    private async Task<PreparedCopySession?> PrepareCopySessionAsync(Store store, string role, CancellationToken token)
    {
        var view = EnsureCopySession(store);
        LogCopy($"正在准备{role}「{store.Name}」{store.Platform}会话…");
        if (!await WarmUpBackgroundAsync(view, store.Name, 22, 2))
        {
            token.ThrowIfCancellationRequested();
            LogCopy($"{role}会话启动没有响应，正在重建后台会话…");
            // If the view is a foreground tab, or no longer the registered background session,
            // discard returns false and preparation stops instead of rebuilding.
            if (!DiscardBackgroundSession(store, view))
            {
                LogCopy($"{role}「{store.Name}」会话没有启动成功：请点「检查门店登录身份」，或手动打开这家门店确认能进入商家后台。");
                return null;
            }
            view = EnsureBackgroundSession(store);
            if (!await WarmUpBackgroundAsync(view, store.Name, 22, 2))
            {
                LogCopy($"{role}「{store.Name}」会话重建后仍未启动：请稍后重试，或手动打开这家门店确认能进入商家后台。");
                return null;
            }
        }
        // 美团和饿了么各走自己的后台入口；打不开就关掉卡住的会话，新建后再试一次。
        bool opened;
        // Any platform other than Meituan takes the Eleme route. The first attempt allows 35
        // seconds for Meituan and 45 for Eleme; attempts after a rebuild allow 45 for both.
        if (store.Platform == "美团")
        {
            opened = await OpenMeituanWorkbenchAsync(store, view, role, token, 35);
        }
        else
        {
            opened = await OpenElemeWorkbenchAsync(store, view, role, token, 45);
        }
        if (opened)
        {
            return await VerifyCopySessionLoginAsync(store, view, role, token);
        }
        token.ThrowIfCancellationRequested();
        // The stuck session is rebuilt only once. A second failure after the rebuild ends with
        // null and no further retries.
        if (!DiscardBackgroundSession(store, view))
        {
            LogCopy($"{role}「{store.Name}」后台页面仍未就绪：请点「检查门店登录身份」，或手动打开这家门店刷新后再复制。");
            return null;
        }
        LogCopy($"{role}后台页面持续无响应，已关闭卡住的会话，正在新建后重试…");
        view = EnsureBackgroundSession(store);
        if (!await WarmUpBackgroundAsync(view, store.Name, 22, 2))
        {
            LogCopy($"{role}「{store.Name}」新建会话没有启动成功，请稍后重试。");
            return null;
        }
        if (store.Platform == "美团")
        {
            opened = await OpenMeituanWorkbenchAsync(store, view, role + "（重建后）", token, 45);
        }
        else
        {
            opened = await OpenElemeWorkbenchAsync(store, view, role + "（重建后）", token, 45);
        }
        if (opened)
        {
            return await VerifyCopySessionLoginAsync(store, view, role, token);
        }
        LogCopy($"{role}「{store.Name}」后台页面重建后仍未就绪：请点「检查门店登录身份」，确认这家门店能正常进入商家后台。");
        return null;
    }

    /// <summary>
    /// 打开美团后台后再做一次只读的门店分类探测，把登录失效或门店权限异常挡在复制之前。
    /// 探测报出这类错误时，先核对当前账号能访问的门店并尝试修正门店 ID，
    /// 再尝试用账号里的登录态自动恢复，恢复后重新探测一次。其他平台直接放行。
    /// </summary>
    private async Task<PreparedCopySession?> VerifyCopySessionLoginAsync(Store store, MerchantBrowserView view, string role, CancellationToken token)
    {
        // Only Meituan sessions get the read probe; other platforms are accepted once their back
        // office has opened.
        if (store.Platform != "美团")
        {
            return new PreparedCopySession(view, store);
        }
        var service = new CopyService(view, view);
        var error = await service.ProbeMeituanStoreReadAsync(store.Id);
        // An empty error string means the probe succeeded. Errors that do not look like login or
        // store-access problems are only logged at debug level, and the session is still accepted.
        if (error.Length == 0)
        {
            return new PreparedCopySession(view, store);
        }
        if (!CopyService.LooksMeituanStoreAccessError(error))
        {
            AppLog.WriteDebug($"{role}分类接口只读探测失败，但不像登录失效：{error}");
            return new PreparedCopySession(view, store);
        }
        LogCopy($"{role}平台接口提示登录或门店权限异常（{error}），正在核对当前账号实际可访问的门店…");
        var identity = await service.ReadTargetIdentityAsync();
        // A repair that yields a store continues with that store, which may carry a corrected id,
        // instead of the original. An Ambiguous or Conflict result stops preparation without
        // trying to restore the login.
        var repair = await TryRepairMeituanStoreIdAsync(store, view, role, token, identity);
        if (repair.Store is not null)
        {
            return new PreparedCopySession(view, repair.Store);
        }
        if (repair.Status is MeituanStoreIdRepairStatus.Ambiguous or MeituanStoreIdRepairStatus.Conflict)
        {
            return null;
        }
        // When the account lists stores and the local id is not among them, restoring the login
        // would not help, so preparation stops here.
        if (identity is not null && identity.Pois.Count > 0 && !identity.Knows(store.Id))
        {
            LogCopy($"{role}「{store.Name}」本地记录 ID {store.Id} 不在当前登录账号里。账号当前可访问：{identity.PoisLabel}。请在门店管理点“修改”核对门店 ID，或重新录入门店后再复制。");
            return null;
        }

        LogCopy($"{role}平台接口提示登录已失效（{error}），正在尝试用账号里的登录态自动恢复…");
        // This is the only place where restoreIfNeeded is true. After a restore, the back office
        // is reopened with a 45-second limit and the probe runs once more.
        if (!await EnsureStoreSessionAsync(store, view, restoreIfNeeded: true))
        {
            LogCopy($"{role}「{store.Name}」无法自动恢复登录：请在门店管理里打开这家门店，重新登录一次后再复制。");
            return null;
        }
        LogCopy($"{role}登录态已恢复，正在重新打开后台页面…");
        if (!await OpenMeituanWorkbenchAsync(store, view, $"{role}（恢复登录后）", token, 45))
        {
            LogCopy($"{role}「{store.Name}」登录恢复后后台仍未打开，请重新登录一次再复制。");
            return null;
        }

        // If the second probe still fails, the id repair is tried again. There is no third probe:
        // every remaining branch returns null, with the Unreachable status getting its own
        // message.
        error = await service.ProbeMeituanStoreReadAsync(store.Id);
        if (error.Length > 0)
        {
            LogCopy($"{role}「{store.Name}」登录恢复后平台接口仍返回异常（{error}），正在复核当前账号的门店 ID…");
            identity = await service.ReadTargetIdentityAsync();
            repair = await TryRepairMeituanStoreIdAsync(store, view, role, token, identity);
            if (repair.Store is not null)
            {
                return new PreparedCopySession(view, repair.Store);
            }
            if (repair.Status is MeituanStoreIdRepairStatus.Ambiguous or MeituanStoreIdRepairStatus.Conflict)
            {
                return null;
            }
            if (identity is not null && identity.Pois.Count > 0 && !identity.Knows(store.Id))
            {
                LogCopy($"{role}「{store.Name}」本地记录 ID {store.Id} 与当前账号不一致。账号当前可访问：{identity.PoisLabel}。请在门店管理点“修改”核对门店 ID，或重新录入门店后再复制。");
                return null;
            }
            if (repair.Status is MeituanStoreIdRepairStatus.Unreachable)
            {
                LogCopy($"{role}「{store.Name}」美团登录态已失效或当前账号没有这家门店权限。请打开「门店管理」找到这家门店，手动登录一次（必须登录这家门店所属的美团账号），登录后直接回来重试复制，不需要修改门店 ID。");
                return null;
            }
            LogCopy($"{role}「{store.Name}」登录恢复后平台接口仍不可用（{error}）：请在门店管理里重新登录一次。");
            return null;
        }
        LogCopy($"{role}平台登录状态已恢复。");
        // After a successful restore the original store record is returned unchanged.
        return new PreparedCopySession(view, store);
    }
}
