/*
 * Handles the window's account and stock chores: filling in and backing up per-store login
 * sessions, the final save on close, encrypted backup export, and the two-platform stock sync. The
 * stock sync runs as a chain. The click handler opens a store picker and saves the choices.
 * RunCrossPlatformStockSyncAsync then reads the source store and the target store through
 * ReadCrossSyncStoreAsync, builds a preview, asks for confirmation and writes. The flags
 * copyRunning, sessionSyncBusy, sessionBackupRunning and stockBusy keep these WebView2-driven jobs
 * from overlapping. Session auto-backup hooks a timer once, and each tick uploads at most two
 * stores that have no copy in the account.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.IO;
using System.Diagnostics;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WinRT;
using System.Threading.Tasks;
using System.Windows.Documents;

namespace Norvetra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tries only the first five stores in fresh and skips any whose session already looks fresh.
    /// If a copy starts mid-loop, the method returns at once, before the closing status update.
    /// </summary>
    private async Task PrefetchStoreSessionsAsync(List<Store> fresh)
    {
        if (sessionSyncBusy) return;
        var restored = 0;
        foreach (var store in fresh.Take(5))
        {
            if (copyRunning) return;
            if (SessionLooksFresh(store)) continue;
            sessionSyncText = "登录态：正在补齐「" + store.Name + "」…";
            UpdateStatusBar();
            try
            {
                // A failure is logged and the loop moves on to the next store. Only successful
                // restores are counted in the final status text.
                if (await RestoreStoreSessionInBackgroundAsync(store)) restored++;
            }
            catch (Exception ex)
            {
                AppLog.Write("新门店登录态补齐失败", ex);
            }
        }
        // For example, two restored stores give the count text with 2. Zero restored gives the
        // plain "follows the account" text.
        sessionSyncText = restored > 0 ? $"登录态：已补齐本机 {restored} 家新门店" : "登录态：随账号同步";
        UpdateStatusBar();
    }

    /// <summary>把这一轮的本地门店结果同步到账号。</summary>
    async Task SaveCloudStoresAsync()
    {
        // The token is read once, so the whole sync uses the same value even if currentToken
        // changes during the awaits.
        var token = currentToken;
        if (string.IsNullOrWhiteSpace(token)) return;
        // storeSyncLock lets one sync run at a time. The finally releases it even when the core
        // sync throws.
        await storeSyncLock.WaitAsync();
        try { await SyncCloudStoresCoreAsync(token); }
        finally { storeSyncLock.Release(); }
    }
    /// <summary>
    /// Fingerprint is the full JSON of the list, so any changed field or a different order gives a
    /// different string. SyncFingerprint instead uses CloudSyncPlanner's own rule.
    /// </summary>
    static string Fingerprint(IEnumerable<Store> items) => JsonSerializer.Serialize(items);
    static string SyncFingerprint(IEnumerable<Store> items) => CloudSyncPlanner.Fingerprint(items);

    /// <summary>
    /// Runs in order: cancel any copy, shut the browser views, and stop both timers so no tick
    /// fires during shutdown. Only then does it save preferences and, if data changed, do one last
    /// state save.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        try { copyCancellation?.Cancel(); } catch (Exception ex) { AppLog.WriteIgnored(ex); }
        ShutdownAllBrowserViews();
        stateSaveTimer.Stop();
        verificationTimer.Stop();
        SaveUiPrefs();
        if (stateDirty)
        {
            stateDirty = false;
            if (smokeFreshNoSave)
            {
                // 烟测临时库会贴近 30 家上限写几十条日志；落盘会让每次体检多等一秒多。
                AppLog.Write("烟测：禁落盘模式，退出时不写本地数据");
            }
            else
            {
                // Saves stores and audit entries with an empty middle list. A failure is only
                // logged and the window still closes.
                try { dataStore.Save(new AppState([.. stores], [], [.. auditEntries])); } catch (Exception ex) { AppLog.Write("退出时保存失败", ex); }
            }
        }
        base.OnClosing(e);
    }

    private void OpenLogFolder_Click(object sender, RoutedEventArgs e) => OpenFolder(AppLog.LogFolder);
    private void OpenDataFolder_Click(object sender, RoutedEventArgs e) => OpenFolder(dataStore.DataFolder);
    private static void OpenFolder(string path)
    {
        // The folder is created first so Explorer opens a real path even before anything has been
        // written there. Any failure is logged instead of thrown.
        try { Directory.CreateDirectory(path); Process.Start(new ProcessStartInfo("explorer.exe", path) { UseShellExecute = true }); }
        catch (Exception ex) { AppLog.Write("打开文件夹失败", ex); }
    }

    private void ExportBackup_Click(object sender, RoutedEventArgs e)
    {
        // Saves state first so the exported backup contains the current in-memory data.
        SaveState("导出备份", "用户创建本地加密备份");
        // The suggested file name carries the local date as yyyyMMdd.
        var dialog = new SaveFileDialog { Title = "导出美宝加密备份", FileName = $"NorvetraBackup_{DateTime.Now:yyyyMMdd}.mbak", Filter = "美宝加密备份|*.mbak" };
        if (dialog.ShowDialog() != true) return;
        // On failure the error is shown and the method returns, so the success message appears
        // only after a completed export.
        try { dataStore.ExportEncryptedBackup(dialog.FileName); }
        catch (Exception ex) { AppLog.Write("导出备份失败", ex); System.Windows.MessageBox.Show("导出失败：" + ex.Message, "美宝"); return; }
        System.Windows.MessageBox.Show("加密备份已导出。该文件仅能由当前 Windows 用户还原。", "美宝");
    }

    /// <summary>
    /// The sessionBackupHooked flag attaches the Tick handler only once, so repeated calls don't
    /// add duplicate handlers. Stop then Start restarts the interval. One tick also runs directly
    /// after 45 seconds rather than waiting a full interval.
    /// </summary>
    private async Task StartSessionAutoBackupAsync()
    {
        if (!sessionBackupHooked)
        {
            sessionBackupHooked = true;
            // The task is discarded. SessionAutoBackupTickAsync catches its own exceptions and
            // resets its flag in finally.
            sessionBackupTimer.Tick += (_, _) => _ = SessionAutoBackupTickAsync();
        }
        sessionBackupTimer.Stop();
        sessionBackupTimer.Start();
        try { await Task.Delay(TimeSpan.FromSeconds(45)); } catch (Exception ex) { AppLog.WriteIgnored(ex); }
        await SessionAutoBackupTickAsync();
    }

    /// <summary>新录入门店：当场上传；失败只在后台补传。</summary>
    async Task UploadRecordedStoreSessionAsync(Store store, MerchantBrowserView view)
    {
        // The key is computed up front because it is needed for the skip clear after both attempts
        // fail.
        var storeKey = StoreSessionSync.KeyFor(store.Platform, store.Id);
        try
        {
            try
            {
                // The first attempt uploads from the view the store was just recorded in. A true
                // result ends the method, and the finally still closes the view.
                if (await UploadStoreSessionAsync(store, view, true))
                {
                    AppLog.Write("新录入门店登录态已上传：" + store.Name);
                    LogCopy("「" + store.Name + "」的登录态已备份到账号，其它电脑打开这家店不用再登录。");
                    return;
                }
            }
            catch (Exception ex) { AppLog.Write("新录入门店登录态上传失败", ex); }
            // 当场没传上去：稍等片刻再用后台会话补传一次。
            await Task.Delay(TimeSpan.FromSeconds(20));
            try
            {
                // The second attempt uses the store's background session instead of the recording
                // view.
                if (await UploadStoreSessionInBackgroundAsync(store))
                {
                    AppLog.Write("新录入门店登录态已补传：" + store.Name);
                    LogCopy("「" + store.Name + "」的登录态已备份到账号，其它电脑打开这家店不用再登录。");
                    return;
                }
            }
            catch (Exception ex) { AppLog.Write("新录入门店登录态补传失败", ex); }
            // Both attempts failed. Clearing any skip entry for this key lets the next auto-backup
            // tick choose the store, since skipped keys are excluded there.
            SessionSkipClear(storeKey);
            AppLog.Write("新录入门店登录态这次没有传上去（后台会自动重试）：" + store.Name);
        }
        finally
        {
            // The recording view is shut down on every path: success, two failures, or an
            // exception.
            ShutdownBrowserView(view);
        }
    }

    /// <summary>
    /// Uploads local login sessions that the account lacks, a few stores per tick. Cloud state
    /// comes from a list cached in sessionBackupCloud.
    /// </summary>
    async Task SessionAutoBackupTickAsync()
    {
        // 体检/复制的 WebView2 操作并发在一个 UI 进程里会互相卡死。
        if (sessionBackupRunning || copyRunning || sessionSyncBusy) return;
        // Preferences are reloaded from disk each tick, so toggling the setting takes effect
        // without a restart.
        if (!UiPrefs.Load().AutoCheckLogins) return;       // 尊重设置里的「自动体检」开关
        var token = currentToken;
        // The session key is loaded lazily and cached. If it loads as null, nothing is cached and
        // the next tick tries again.
        var key = sessionSyncKey ??= LoadSessionKey();
        if (string.IsNullOrWhiteSpace(token) || key is null || stores.Count == 0) return;
        // Set only after every guard has passed. The finally clears it, including on the early
        // return when listing fails.
        sessionBackupRunning = true;
        try
        {
            // 云端列表每十分钟才刷新一次。
            if (DateTime.Now - sessionBackupCloudAt > TimeSpan.FromMinutes(10))
            {
                // The cloud list is refetched only when the cached copy is more than ten minutes
                // old. A fetch at minute 0 is reused until minute 10 has passed.
                var (listOk, cloudItems) = await sessionCloud.TryListAsync(token);
                // On a failed listing both the cache and its timestamp stay as they were, so the
                // next tick retries.
                if (!listOk) return;                          // 读不到云端就什么都不动
                sessionBackupCloud = cloudItems;
                sessionBackupCloudAt = DateTime.Now;
            }
            // Keys already present in the account, compared ordinally. PickSessionBackupCandidates
            // excludes these.
            var existing = sessionBackupCloud.Select(item => item.Key).ToHashSet(StringComparer.Ordinal);
            // At most two stores per tick, which bounds the time one tick spends driving
            // background sessions.
            var candidates = PickSessionBackupCandidates(
                stores,
                existing,
                store => File.Exists(CookieFileOf(store)),
                HasOpenStoreTab,
                SessionSkipActive,
                limit: 2);
            var done = 0;
            foreach (var store in candidates)
            {
                // A copy starting mid-tick stops the loop. Stores not yet reached remain
                // candidates for a later tick.
                if (copyRunning) break;
                var storeKey = StoreSessionSync.KeyFor(store.Platform, store.Id);
                // done counts attempts, not successes. With two candidates the status shows 1/2,
                // then 2/2.
                done++;
                sessionSyncText = $"登录态：正在自动备份本机登录态 {done}/{candidates.Count} 家…";
                UpdateStatusBar();
                if (await UploadStoreSessionInBackgroundAsync(store))
                {
                    // Adds the new key to the cached list so later ticks within the ten-minute
                    // window don't upload this store again.
                    sessionBackupCloud.Add(new CloudSessionInfo(storeKey, store.Platform, store.Id, store.Name, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), 0));
                    AppLog.Write("登录态自动备份完成：" + store.Name);
                    LogCopy("「" + store.Name + "」的登录态已自动备份到账号，其它电脑打开不用再登录。");
                }
                else
                {
                    // A failed store is skipped for 30 minutes. This lets the two-per-tick slots
                    // go to other stores instead of retrying the same one.
                    SessionSkipFor(storeKey, TimeSpan.FromMinutes(30));
                }
            }
        }
        catch (Exception ex) { AppLog.WriteDebug("登录态自动备份失败：" + ex.Message); }
        finally { sessionBackupRunning = false; UpdateStatusBar(); }
    }

    /// <summary>选出这一轮后台备份的门店。</summary>
    public static List<Store> PickSessionBackupCandidates(
        IEnumerable<Store> stores,
        IReadOnlySet<string> cloudKeys,
        Func<Store, bool> hasLocalProfile,
        Func<Store, bool> isOpen,
        Func<string, bool> isSkipped,
        int limit)
    {
        // Walks stores in their given order and keeps each one that has no cloud key, isn't open,
        // isn't skipped, and has a local profile. It stops at the cap. For example, with limit 2
        // and stores A in cloud, B open, then C, D, E, it returns C and D.
        var candidates = new List<Store>();
        // A limit of zero or less still allows one candidate.
        var cap = Math.Max(limit, 1);
        foreach (var store in stores)
        {
            if (candidates.Count >= cap) break;
            var storeKey = StoreSessionSync.KeyFor(store.Platform, store.Id);
            // The local-profile check runs last, so the file lookup passed in by the tick happens
            // only for stores that pass the other checks.
            if (cloudKeys.Contains(storeKey) || isOpen(store) || isSkipped(storeKey) || !hasLocalProfile(store))
                continue;
            candidates.Add(store);
        }
        return candidates;
    }

    private void StockCrossSync_Click(object sender, RoutedEventArgs e)
    {
        // Fire-and-forget. The run itself catches its exceptions and reports them in the progress
        // window.
        _ = OpenStockCrossSyncAsync();
    }

    private async Task OpenStockCrossSyncAsync()
    {
        // Checked here as well as in the run, so the picker never opens while a stock job is
        // active.
        if (stockBusy) { StockHint("正在执行，请稍候…"); return; }
        // 本机还没有门店时先从云端补一次，否则会看到缺门店的下拉框。
        if (stores.Count == 0 && !string.IsNullOrWhiteSpace(currentToken))
            await SyncStockStoresAsync(true);
        // Checked again after the optional cloud fetch, which may still leave the list empty.
        if (stores.Count == 0)
        {
            StockHint("本机还没有门店数据，请先到「全部门店」录入门店或点「刷新门店」。");
            return;
        }

        var prefs = UiPrefs.Load();
        // A missing or unparseable saved direction falls back to the enum's default value.
        var initialDirection = Enum.TryParse<StockSyncDirection>(prefs.StockSyncDirection, out var savedDirection)
            ? savedDirection : default;
        var window = new StockSyncWindow(
            stores.ToList(),
            prefs.StockSyncMeituanKey, prefs.StockSyncElemeKey,
            initialDirection,
            prefs.StockSyncProducts, prefs.StockSyncStatuses,
            stockLoadedStore) { Owner = this };
        // A cancelled dialog or a null Selection returns before any preference is changed.
        if (window.ShowDialog() != true || window.Selection is not { } selection) return;

        // The choices are saved as store keys before the run starts, so the picker can preselect
        // them next time even if the sync fails.
        prefs.StockSyncMeituanKey = StoreSessionSync.KeyFor(selection.MeituanStore.Platform, selection.MeituanStore.Id);
        prefs.StockSyncElemeKey = StoreSessionSync.KeyFor(selection.ElemeStore.Platform, selection.ElemeStore.Id);
        prefs.StockSyncDirection = selection.Direction.ToString();
        prefs.StockSyncProducts = selection.SyncStock;
        prefs.StockSyncStatuses = selection.SyncStatus;
        prefs.Save();

        await RunCrossPlatformStockSyncAsync(selection);
    }

    private async Task<CrossSyncStoreScan> ReadCrossSyncStoreAsync(
        Store store,
        CopyProgressWindow progress,
        Func<bool> cancelled)
    {
        // Every result carries the store and its view. Failure is signalled by the final error
        // text. The session gets up to 30 warm-up attempts.
        var view = EnsureBackgroundSession(store);
        if (!await WarmUpBackgroundAsync(view, store.Name, attempts: 30))
            return new CrossSyncStoreScan(store, view, [], "", "", "门店后台会话启动失败，请先打开这家门店完成登录");
        // Cancellation is checked between the slow steps and reported as a stopped result.
        if (cancelled()) return new CrossSyncStoreScan(store, view, [], "", "", "已停止");

        var core = view.Core;
        if (core is null)
            return new CrossSyncStoreScan(store, view, [], "", "", "门店会话没有就绪");

        try
        {
            // Restores the store's login session if needed before any scan.
            await EnsureStoreSessionAsync(store, view, restoreIfNeeded: true, openPreview: true);
            if (cancelled()) return new CrossSyncStoreScan(store, view, [], "", "", "已停止");

            // On 美团, an HTML raw reply is reported as an expired or blocked login rather than as
            // the scan's own message. Seller and store ids stay empty.
            if (store.Platform == "美团")
            {
                var scan = await ScanMeituanWithRecoveryAsync(view, store, core, message => progress.Append(message));
                return scan.Ok ? new CrossSyncStoreScan(store, view, scan.Rows, "", "")
                    : new CrossSyncStoreScan(store, view, [], "", "",
                        StockService.LooksLikeHtml(scan.Raw)
                            ? "门店登录态失效或被风控拦截"
                            : scan.Message);
            }

            // On 饿了么 the seller and store ids are read from the shop first, and they stay in the
            // result even when the scan fails.
            var shop = new ElemeCopyService(view, view);
            if (!await shop.ReadShopAsync(view, isSource: true))
                return new CrossSyncStoreScan(store, view, [], "", "", "读取饿了么店铺信息失败：" + shop.LastError);
            var scan2 = await StockService.ScanElemeAsync(core, shop.SourceSellerId, shop.SourceStoreId);
            return scan2.Ok
                ? new CrossSyncStoreScan(store, view, scan2.Rows, shop.SourceSellerId, shop.SourceStoreId)
                : new CrossSyncStoreScan(store, view, [], shop.SourceSellerId, shop.SourceStoreId, scan2.Message);
        }
        catch (Exception ex)
        {
            // Exceptions become an error result, so the caller handles every failure through the
            // same Ok check.
            AppLog.Write("双平台库存同步读取失败", ex);
            return new CrossSyncStoreScan(store, view, [], "", "", ex.Message);
        }
    }

    /// <summary>
    /// stockBusy and the disabled buttons cover the whole run and are restored in finally. The stop
    /// button sets the captured cancelled flag. That flag is checked between phases and passed into
    /// both reads and the write. Progress runs in three steps: read source, read target, compare.
    /// </summary>
    private async Task RunCrossPlatformStockSyncAsync(StockSyncSelection selection)
    {
        if (stockBusy) { StockHint("正在执行，请稍候…"); return; }
        stockBusy = true;
        SetStockBusyButtons(false);
        var cancelled = false;
        var progress = new CopyProgressWindow { Owner = this };
        progress.StopRequested = () => cancelled = true;
        progress.SetHint("同步期间请保持美宝窗口打开。只会修改目标门店已存在的同货架号商品；售罄按“保持上架、库存 0”处理。");
        progress.SetStopLabel("停止同步");
        progress.BeginTask("双平台同步：" + selection.SourceStore.Name + " → " + selection.TargetStore.Name, 3);
        progress.Show();

        try
        {
            StockHint(selection.DirectionText + "：正在读取主门店商品…");
            StockLog($"双平台同步开始：{selection.DirectionText}｜{selection.SourceStore.Name} → {selection.TargetStore.Name}");
            progress.ReportTask(0, 3, 0, 0, "正在读取主门店：" + selection.SourceStore.Platform + " · " + selection.SourceStore.Name);
            // The source is read first. A failure here ends the run before the target store is
            // touched.
            var sourceScan = await ReadCrossSyncStoreAsync(selection.SourceStore, progress, () => cancelled);
            if (!sourceScan.Ok)
            {
                progress.CompleteTask("同步未开始", sourceScan.Error);
                StockHint("读取主门店失败：" + sourceScan.Error);
                StockLog("双平台同步终止：" + sourceScan.Error);
                return;
            }
            // A stop after a read reports that nothing was written, which is true since writing
            // starts only after confirmation.
            if (cancelled)
            {
                progress.CompleteTask("已停止", "没有写入任何数据。");
                return;
            }

            StockHint(selection.DirectionText + "：正在读取目标门店商品…");
            progress.ReportTask(1, 3, 0, 0,
                $"主门店读取完成：{sourceScan.Rows.Count} 个规格；正在读取目标门店：{selection.TargetStore.Platform} · {selection.TargetStore.Name}");
            var targetScan = await ReadCrossSyncStoreAsync(selection.TargetStore, progress, () => cancelled);
            if (!targetScan.Ok)
            {
                progress.CompleteTask("同步未开始", targetScan.Error);
                StockHint("读取目标门店失败：" + targetScan.Error);
                StockLog("双平台同步终止：" + targetScan.Error);
                return;
            }
            if (cancelled)
            {
                progress.CompleteTask("已停止", "没有写入任何数据。");
                return;
            }

            // Pairs source and target rows by shelf number, as the hint text and the skip summary
            // describe. Only the chosen kinds of change, stock and/or sale status, are planned.
            var preview = StockCrossPlatformSync.BuildPreview(
                sourceScan.Rows, targetScan.Rows, selection.SyncStock, selection.SyncStatus);
            progress.ReportTask(2, 3, 0, 0,
                $"读取完成：主门店 {preview.SourceRows} 个规格，目标门店 {preview.TargetRows} 个规格，可匹配 {preview.Matched} 个");
            StockLog($"双平台差异：可匹配 {preview.Matched}，库存需改 {preview.StockChanges}，" +
                     $"状态需改 {preview.StatusChanges}，已一致 {preview.Unchanged}，跳过 {preview.Issues.Count} 项");
            // Zero matches and zero needed changes are reported separately, and neither writes
            // anything.
            if (preview.Matched == 0)
            {
                progress.CompleteTask("没有可同步商品", BuildIssueSummary(preview));
                StockHint("两边没有匹配到相同货架号的商品，未写入任何数据。");
                return;
            }
            if (preview.ChangedPairs == 0)
            {
                progress.CompleteTask("两边已经一致", $"匹配 {preview.Matched} 个规格，库存与售卖状态都不需要修改。\n" + BuildIssueSummary(preview));
                StockHint("两边已经一致，没有需要写入的项目。");
                return;
            }
            // If stop was pressed, the short-circuit skips the confirmation dialog.
            if (cancelled || !ConfirmCrossSyncPreview(preview, selection))
            {
                progress.CompleteTask("已取消", "没有写入任何数据。");
                StockHint("已取消双平台同步，没有写入任何数据。");
                StockLog("用户取消了双平台同步");
                return;
            }

            // The progress total counts stock and status changes separately, so a pair needing
            // both counts twice. For example, 3 stock and 2 status changes make 5. Max keeps the
            // total at least 1.
            progress.BeginTask("正在写入：" + selection.TargetStore.Name,
                Math.Max(1, preview.StockChanges + preview.StatusChanges));
            StockHint($"正在写入 {selection.TargetStore.Name}：库存 {preview.StockChanges} 项，上下架 {preview.StatusChanges} 项…");
            var result = await ApplyCrossSyncPreviewAsync(
                preview, targetScan, progress, () => cancelled);
            var summary = result.Summary;
            progress.CompleteTask(summary,
                result.Errors.Count == 0 ? "同步完成。返回库存页可重新加载目标门店核对。"
                : "部分项目未完成，详情见上方日志。");
            StockHint("双平台同步结束：" + summary);
            StockLog("双平台同步结束：" + summary);
            // Only the first 20 errors are appended to the progress log.
            foreach (var error in result.Errors.Take(20))
                progress.Append("未完成｜" + error);
        }
        catch (Exception ex)
        {
            AppLog.Write("双平台库存同步失败", ex);
            progress.CompleteTask("同步出错", ex.Message);
            StockHint("双平台同步出错：" + ex.Message);
            StockLog("双平台同步出错：" + ex.Message);
        }
        finally
        {
            // Runs on every early return as well as after errors, so the stock buttons always come
            // back.
            stockBusy = false;
            SetStockBusyButtons(true);
        }
    }

    /// <summary>
    /// Builds a text preview with the store names, counts, the skip summary and up to 12 changed
    /// pairs. It returns true only when OK is pressed; closing the box counts as cancel.
    /// </summary>
    private bool ConfirmCrossSyncPreview(StockSyncPreview preview, StockSyncSelection selection)
    {
        var lines = new List<string>
        {
            "主门店：" + selection.SourceStore.Platform + " · " + selection.SourceStore.Name,
            "目标门店：" + selection.TargetStore.Platform + " · " + selection.TargetStore.Name,
            "方向：" + selection.DirectionText,
            "",
            $"可匹配 {preview.Matched} 个规格；库存需改 {preview.StockChanges} 项；上下架需改 {preview.StatusChanges} 项；已一致 {preview.Unchanged} 项。",
            BuildIssueSummary(preview),
            "",
            "前 12 条差异："
        };
        foreach (var pair in preview.Pairs.Where(item => item.HasChange).Take(12))
        {
            var changes = new List<string>();
            // The stock change shows the target's current stock followed by the planned value.
            if (pair.StockChange) changes.Add($"库存 {pair.Target.Stock} → {pair.PlannedStock}");
            if (pair.StatusChange) changes.Add(pair.PlannedOnSale ? "改为上架" : "改为下架");
            // Lines are indented with full-width spaces. The spec is shown in brackets only when
            // it is non-empty.
            lines.Add($"\u3000{pair.Target.ShelfNo}\u3000{pair.Target.ProductName}{(pair.Target.Spec.Length > 0 ? "（" + pair.Target.Spec + "）" : "")}\u3000{string.Join("；", changes)}");
        }
        // For example, 30 changed pairs leave 18 unlisted. With 5 changed pairs the count is 0 and
        // no extra line is added.
        var hiddenCount = preview.ChangedPairs - Math.Min(12, preview.ChangedPairs);
        if (hiddenCount > 0) lines.Add($"\u3000…… 其余 {hiddenCount} 个待写入项目按同样规则处理");
        lines.Add("");
        lines.Add("售罄商品会保持在售并把库存写成 0；仅“已下架”会改目标平台下架。");
        lines.Add("确认写入目标门店吗？");
        return System.Windows.MessageBox.Show(this, string.Join('\n', lines), "双平台库存同步预览",
                   MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
    }

    /// <summary>
    /// Lists only the non-zero skip counters, in a fixed order. When every counter is zero it
    /// returns the no-skips sentence.
    /// </summary>
    private static string BuildIssueSummary(StockSyncPreview preview)
    {
        var issues = new List<string>();
        if (preview.MissingShelf > 0) issues.Add($"主门店缺货架号 {preview.MissingShelf}");
        if (preview.TargetMissing > 0) issues.Add($"目标缺少 {preview.TargetMissing}");
        if (preview.Ambiguous > 0) issues.Add($"无法唯一匹配 {preview.Ambiguous}");
        if (preview.TargetOnly > 0) issues.Add($"目标独有未改 {preview.TargetOnly}");
        return issues.Count == 0 ? "没有被跳过的商品。" : "安全跳过：" + string.Join("，", issues) + "。";
    }
}
