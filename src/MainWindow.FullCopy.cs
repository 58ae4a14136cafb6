/*
 * Runs a product copy between two stores from the main window and repairs a rejected Meituan store
 * ID. StartFullCopyAsync checks busy flags and the selected stores, then hands Eleme pairs and
 * cross-platform pairs to other runners. For other same-platform pairs it opens both sessions,
 * checks identities, preflights the editing modules, aligns categories, optionally drops duplicate
 * names, runs the copy, then copies activities and saves a report. TryRepairMeituanStoreIdAsync
 * probes same-name stores under the account, and ApplyMeituanStoreIdRepair swaps the local record
 * only when exactly one store passes. The code shares copyRunning, copyCancellation, copyFailures,
 * copyTargetTags, fallbackCategory and the notification fields.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Norvetra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a status, and carries a store only on Repaired. Candidates are tested one at a time
    /// in the same view, and the local record changes only after the sole reachable candidate is
    /// reopened under its new ID and probed a second time.
    /// </summary>
    private async Task<MeituanStoreIdRepairResult> TryRepairMeituanStoreIdAsync(
        Store store,
        MerchantBrowserView view,
        string role,
        System.Threading.CancellationToken token,
        StoreSessionIdentity? identity)
    {
        // Without an identity or any accessible POI there is nothing to match against, so no
        // candidate search runs.
        if (identity is null || identity.Pois.Count == 0)
        {
            return new MeituanStoreIdRepairResult(MeituanStoreIdRepairStatus.NoIdentity, null);
        }

        // The candidate list comes from the store's local ID, its name and the account's POI list;
        // an empty result ends the repair with NoCandidate.
        List<(string PoiId, string PoiName)> candidates = CopyService.FindMeituanStoreCandidatesByName(store.Id, store.Name, identity.Pois);
        if (candidates.Count == 0)
        {
            LogCopy($"{role}「{store.Name}」本地门店 ID {store.Id} 被平台拒绝，但账号里没有其他同名门店；账号当前可访问：{identity.PoisLabel}。");
            return new MeituanStoreIdRepairResult(MeituanStoreIdRepairStatus.NoCandidate, null);
        }

        if (candidates.Count > 1)
        {
            LogCopy($"{role}「{store.Name}」账号里有 {candidates.Count} 家同名门店，正在逐个验证接口权限，避免复制到错误门店…");
        }
        // The same view is passed as both source and target, so ReadTargetIdentityAsync and the
        // probe read whichever candidate's workbench was loaded last.
        var service = new CopyService(view, view);
        var accessible = new List<(string PoiId, string PoiName)>();
        var probeErrors = new List<string>();
        if (candidates.Count == 1)
        {
            LogCopy($"{role}「{store.Name}」发现同名候选门店 {candidates[0].PoiName}({candidates[0].PoiId})，正在切换到该门店后台验证接口权限…");
        }
        // Candidates run sequentially because they share one view; cancellation is checked before
        // each reload, and a reload that fails is recorded and skipped rather than ending the
        // loop.
        foreach (var candidate in candidates)
        {
            token.ThrowIfCancellationRequested();
            if (!await CopyService.ReloadWorkbenchAsync(view, candidate.PoiId, token, null, 20))
            {
                probeErrors.Add($"{candidate.PoiName}({candidate.PoiId})：后台打不开或跳转到登录页");
                continue;
            }
            var pageIdentity = await service.ReadTargetIdentityAsync();
            // An empty string from the probe means the read passed; any other text is the error
            // and is kept with the page URL and cookie store for the final log.
            var probeError = await service.ProbeMeituanStoreReadAsync(candidate.PoiId);
            if (probeError.Length == 0)
            {
                accessible.Add(candidate);
                LogCopy($"{role}候选门店 {candidate.PoiName}({candidate.PoiId}) 接口验证通过（页面：{pageIdentity?.Href ?? "未知"}，Cookie门店：{pageIdentity?.CookiePoi ?? "未读到"}）。");
            }
            else
            {
                probeErrors.Add($"{candidate.PoiName}({candidate.PoiId})：{probeError}（页面：{pageIdentity?.Href ?? "未知"}，Cookie门店：{pageIdentity?.CookiePoi ?? "未读到"}）");
            }
        }
        if (accessible.Count == 0)
        {
            LogCopy($"{role}「{store.Name}」账号里的同名门店接口都不可访问：{string.Join("；", probeErrors)}。请在门店管理里重新登录或核对门店 ID。");
            return new MeituanStoreIdRepairResult(MeituanStoreIdRepairStatus.Unreachable, null);
        }
        // More than one candidate passing is treated as unresolvable. For example, two same-name
        // stores that both probe cleanly return Ambiguous and change nothing.
        if (accessible.Count > 1)
        {
            var names = string.Join("、", accessible.Select(item => $"{item.PoiName}({item.PoiId})"));
            LogCopy($"{role}「{store.Name}」账号里有 {accessible.Count} 家同名且都可访问的门店（{names}），为避免复制到错误门店已停止自动改 ID，请在门店管理里核对。");
            return new MeituanStoreIdRepairResult(MeituanStoreIdRepairStatus.Ambiguous, null);
        }

        var (repairedPoiId, repairedName) = accessible[0];
        // Another local store on the same platform that already holds the new ID blocks the
        // repair. The current store is excluded by reference, not by value.
        var existing = stores.FirstOrDefault(other =>
            !ReferenceEquals(other, store)
            && other.Platform == store.Platform
            && other.Id == repairedPoiId);
        if (existing is not null)
        {
            LogCopy($"{role}平台返回的门店 ID {repairedPoiId} 已被本地「{existing.Name}」使用，未自动改动，请人工核对门店记录。");
            return new MeituanStoreIdRepairResult(MeituanStoreIdRepairStatus.Conflict, null);
        }

        // The with-expression builds a new record with the new Id and refresh time; the original
        // store stays in the list until ApplyMeituanStoreIdRepair replaces it.
        var repairedStore = store with
        {
            Id = repairedPoiId,
            LastRefreshed = DateTime.Now
        };
        LogCopy($"{role}发现平台当前门店 ID 已变化：{store.Id} → {repairedPoiId}（{repairedName}），正在按新 ID 重新打开后台验证…");
        // This reopen allows a longer wait than the 20 used for candidates and logs progress. If
        // it fails, the method returns Unreachable before any local state is touched.
        if (!await CopyService.ReloadWorkbenchAsync(
            view,
            repairedStore.Id,
            token,
            seconds => LogCopy($"{role}按新门店 ID 加载中…已等待 {seconds} 秒"),
            45))
        {
            LogCopy($"{role}按新门店 ID 打开后台失败，未改动本地门店记录。");
            return new MeituanStoreIdRepairResult(MeituanStoreIdRepairStatus.Unreachable, null);
        }
        // A new CopyService is built for the second probe after the reload, rather than reusing
        // the one created for the candidate loop.
        var retryError = await new CopyService(view, view).ProbeMeituanStoreReadAsync(repairedStore.Id);
        if (retryError.Length > 0)
        {
            LogCopy($"{role}按新门店 ID 验证仍未通过（{retryError}），未改动本地门店记录。");
            return new MeituanStoreIdRepairResult(MeituanStoreIdRepairStatus.Unreachable, null);
        }

        // Local state is only changed here, after the reload and the second probe have both
        // passed.
        ApplyMeituanStoreIdRepair(store, repairedStore, view);
        return new MeituanStoreIdRepairResult(MeituanStoreIdRepairStatus.Repaired, repairedStore);
    }

    /// <summary>
    /// Replaces the old store record with the repaired one everywhere the UI and saved state use
    /// it. The step order matters: selections are read before the store list is refreshed, so they
    /// can be restored to the new record afterwards.
    /// </summary>
    private void ApplyMeituanStoreIdRepair(Store oldStore, Store repairedStore, MerchantBrowserView view)
    {
        // Tabs are keyed as "Platform:Id". For example, "美团:111" becomes "美团:222" only when no tab
        // already uses the new key; otherwise the old entry is left as it is.
        var oldKey = $"{oldStore.Platform}:{oldStore.Id}";
        var newKey = $"{repairedStore.Platform}:{repairedStore.Id}";
        bool source;
        var selectedSource = SelectedCopySourceStore();
        // This records whether the old store was the selected source or target. Without it,
        // RefreshCopyStores would lose the selection once the old ID disappears.
        source = selectedSource?.Platform == oldStore.Platform && selectedSource.Id == oldStore.Id;
        bool target;
        var selectedTarget = SelectedCopyTargetStore();
        target = selectedTarget?.Platform == oldStore.Platform && selectedTarget.Id == oldStore.Id;

        if (merchantTabs.TryGetValue(oldKey, out var tab) && !merchantTabs.ContainsKey(newKey))
        {
            merchantTabs.Remove(oldKey);
            merchantTabs[newKey] = tab;
        }
        // The record is replaced and the old ID marked deleted in the cloud before saving, so the
        // saved state and cloud copy name only the new ID.
        ReplaceStore(oldStore, repairedStore);
        MarkStoreDeletedInCloud(oldStore);
        SaveState("自动校正门店ID", $"{oldStore.Name}：{oldStore.Id} → {repairedStore.Id}");
        RefreshCopyStores();
        if (source && CopySourceBox is not null)
        {
            SelectCopyStoreOption(CopySourceBox, repairedStore);
        }
        if (target && CopyTargetBox is not null)
        {
            SelectCopyStoreOption(CopyTargetBox, repairedStore);
        }
        UpdateCopySummary();
        // The session for the new key is marked verified and its skip flag cleared, so later steps
        // see the repaired store as usable.
        MarkSessionVerified(StoreSessionSync.KeyFor(repairedStore.Platform, repairedStore.Id));
        SessionSkipClear(StoreSessionSync.KeyFor(repairedStore.Platform, repairedStore.Id));
        LogCopy($"已自动校正「{oldStore.Name}」的门店 ID：{oldStore.Id} → {repairedStore.Id}，后续复制和云同步都会使用新 ID。");
        // The session upload is not awaited, so this method returns without waiting for it.
        UploadStoreSessionAsync(repairedStore, view, quiet: true);
    }

    /// <summary>
    /// Copies items from the selected source store to the selected target. When overrideItems is
    /// supplied it is used instead of BuildCopyItems, and copyFailures is kept until the run's
    /// report replaces it.
    /// </summary>
    private async Task StartFullCopyAsync(IReadOnlyList<CopyJobItem>? overrideItems = null)
    {
        // A second start while a copy runs returns silently, before ResetCopyNotification, so the
        // running copy's notification is left alone.
        if (copyRunning)
        {
            return;
        }

        ResetCopyNotification();

        // Bulk target-store operations and the IM switch block a copy from starting; the user is
        // told to wait.
        if (copyBulkRunning)
        {
            NotifyCopy("目标门店整店操作正在执行，等它结束再开始复制。");
            return;
        }
        if (imSwitchRunning)
        {
            NotifyCopy("一键 IM 开关正在执行，等它结束再开始复制。");
            return;
        }

        var sourceStore = SelectedCopySourceStore();
        var targetStore = SelectedCopyTargetStore();
        if (sourceStore is null || targetStore is null)
        {
            NotifyCopy("请先选择源门店和目标门店。");
            return;
        }
        // Only the IDs are compared here, not the platforms.
        if (sourceStore.Id == targetStore.Id)
        {
            NotifyCopy("目标门店不能和源门店相同。");
            return;
        }

        var dryRun = CopyDryRunCheck.IsChecked == true;
        string? skipReason = null;
        // The last argument is true only for a Meituan-to-Meituan pair. If no items result, the
        // skip reason from BuildCopyItems is shown in preference to the generic hint.
        IReadOnlyList<CopyJobItem> items = overrideItems ?? BuildCopyItems(out skipReason, sourceStore.Platform == "美团" && targetStore.Platform == "美团");
        if (items.Count == 0)
        {
            NotifyCopy(skipReason ?? "没有可复制的商品：请先在“商品采集”里采集源门店商品（需要带平台商品ID）。");
            return;
        }

        // Eleme pairs and cross-platform pairs return before copyRunning is set, so the
        // try/finally below does not run for them.
        if (sourceStore.Platform == "饿了么" && targetStore.Platform == "饿了么")
        {
            await RunElemeCopyAsync(sourceStore, targetStore, dryRun, items);
            return;
        }
        if (sourceStore.Platform != targetStore.Platform)
        {
            await RunCrossPlatformCopyAsync(sourceStore, targetStore, dryRun, items);
            return;
        }

        // From here the Start and Retry buttons are locked; the finally block unlocks Start and
        // disables Stop on every exit path, including early returns.
        copyRunning = true;
        CopyStartButton.IsEnabled = false;
        CopyStopButton.IsEnabled = true;
        CopyRetryButton.IsEnabled = false;
        // A fresh cancellation source is created for each run, and its token is passed to every
        // awaited step below.
        copyCancellation = new System.Threading.CancellationTokenSource();
        if (overrideItems is null)
        {
            copyFailures.Clear();
        }

        CopyProgressBar.Maximum = items.Count;
        CopyProgressBar.Value = 0;
        CopyProgressText.Text = $"0 / {items.Count}";
        CopyLogList.Items.Clear();
        CopyIdentityText.Text = $"源门店：{sourceStore.Name}（{sourceStore.Id}）　目标门店：{targetStore.Name}（{targetStore.Id}）　共 {items.Count} 个商品{(dryRun ? "　· 试运行" : "")}";

        var progressTitle = $"正在复制：{sourceStore.Name} → {targetStore.Name}";
        ShowProgressOverlay(progressTitle, $"共 {items.Count} 个商品{(dryRun ? "（试运行，不写入平台）" : "")}", "copy",
            "停止复制", null);

        AppLog.Write($"全自动复制：{sourceStore.Name}({sourceStore.Id}) → {targetStore.Name}({targetStore.Id})｜{items.Count} 个商品｜试运行={dryRun}");
        try
        {
            // A null session ends the run; the return still goes through finally. Each store
            // variable is replaced by the session's Store so later steps use the record the
            // session actually opened.
            var sourceSession = await PrepareCopySessionAsync(sourceStore, "源门店", copyCancellation.Token);
            if (sourceSession is null)
            {
                return;
            }
            var sourceView = sourceSession.View;
            sourceStore = sourceSession.Store;
            var targetSession = await PrepareCopySessionAsync(targetStore, "目标门店", copyCancellation.Token);
            if (targetSession is null)
            {
                return;
            }
            var targetView = targetSession.View;
            targetStore = targetSession.Store;
            var service = new CopyService(sourceView, targetView);

            var sourceIdentity = await service.ReadSourceIdentityAsync();
            var targetIdentity = await service.ReadTargetIdentityAsync();
            // Because of ??, only the first problem is reported, and the source is checked before
            // the target.
            var problemMessage =
                DescribeIdentityProblem("源门店", sourceStore, sourceIdentity, pageReady: true, sourceStore.Platform == "美团")
                ?? DescribeIdentityProblem("目标门店", targetStore, targetIdentity, pageReady: true, targetStore.Platform == "美团");
            if (problemMessage is not null)
            {
                CopyIdentityText.Text = problemMessage;
                LogCopy(problemMessage);
                return;
            }
            // A null problem message is taken to mean both identities were read, which is what the
            // null-forgiving operators rely on.
            CopyIdentityText.Text = $"登录身份正常　源门店：{sourceIdentity!.PoisLabel}　目标门店：{targetIdentity!.PoisLabel}";

            // 写 API 依赖后台页面的内部状态：先确认源、目标门店后台的商品模块都已就绪。
            LogCopy("正在检查门店后台的商品编辑模块…");
            // Only the side that failed is reloaded, and preflight runs once more afterwards; a
            // second failure stops the run with no further retries.
            var preflight = await service.PreflightAsync(12000);
            if (!preflight.SourceOk || !preflight.TargetOk)
            {
                // The label names whichever side failed. For example, SourceOk false and TargetOk
                // true gives "源门店"; both false gives "源门店和目标门店".
                var which = (!preflight.SourceOk && !preflight.TargetOk)
                    ? "源门店和目标门店"
                    : (!preflight.SourceOk ? "源门店" : "目标门店");
                AppLog.Write($"复制前置自检失败：源门店模块={preflight.SourceOk}，目标门店模块={preflight.TargetOk}｜源页面={sourceView.CurrentUrl}｜目标页面={targetView.CurrentUrl}");
                LogCopy($"商品编辑模块没有就绪（{which}，页面可能停在半加载状态），正在只刷新出问题的门店后台后重试…");
                if (!preflight.SourceOk)
                {
                    await CopyService.ReloadWorkbenchAsync(
                        sourceView,
                        sourceStore.Id,
                        copyCancellation.Token,
                        seconds => LogCopy($"源门店后台重新加载中…已等待 {seconds} 秒"),
                        90);
                }
                if (!preflight.TargetOk)
                {
                    await CopyService.ReloadWorkbenchAsync(
                        targetView,
                        targetStore.Id,
                        copyCancellation.Token,
                        seconds => LogCopy($"目标门店后台重新加载中…已等待 {seconds} 秒"),
                        90);
                }
                preflight = await service.PreflightAsync(12000);
            }
            if (!preflight.SourceOk || !preflight.TargetOk)
            {
                var which = (!preflight.SourceOk && !preflight.TargetOk)
                    ? "源门店和目标门店"
                    : (!preflight.SourceOk ? "源门店" : "目标门店");
                AppLog.Write($"复制前置自检刷新后仍失败：源门店模块={preflight.SourceOk}，目标门店模块={preflight.TargetOk}｜源页面={sourceView.CurrentUrl}｜目标页面={targetView.CurrentUrl}");
                LogCopy($"刷新后{which}的商品编辑模块仍未就绪，已停止本次复制（多为网络原因）。请稍后重试；如果反复出现，请点「检查门店登录身份」确认两个门店都能正常打开。");
                return;
            }

            // 分类映射：目标门店的分类 ID 要从目标门店真实读取。
            copyTargetTags = await service.ReadTargetTagsAsync(targetStore.Id);
            var fallback = copyTargetTags.FirstOrDefault(tag => tag.Name == fallbackCategory) ?? copyTargetTags.FirstOrDefault();
            service.FallbackTagId = fallback?.Id ?? "";
            service.FallbackTagName = fallback?.Name ?? "";
            if (fallback is not null)
            {
                fallbackCategory = fallback.Name;
            }

            // 分类对齐：复制前读取源门店的店内分类，把目标门店缺的分类自动建齐（顶级分类）。
            // 这样目标门店的商品能直接挂到与源门店同名的分类下，不再全部落进“门店热门”兜底。
            LogCopy("正在读取源门店的店内分类…");
            // Category errors and failed creations are only logged; the product copy continues
            // either way.
            var sourceTagsList = await service.ReadSourceTagsAsync(sourceStore.Id);
            if (sourceTagsList.Count > 0)
            {
                LogCopy($"源门店有 {sourceTagsList.Count} 个分类，正在与目标门店对齐（缺失的会自动创建）…");
                var sync = await service.EnsureTargetTagsAsync(targetStore.Id, sourceTagsList);
                if (sync.Error.Length > 0)
                {
                    LogCopy($"分类同步未完成：{sync.Error}，商品仍会按名称尽量对应。");
                }
                if (sync.Created.Count > 0)
                {
                    LogCopy($"已在目标门店自动创建 {sync.Created.Count} 个分类：{string.Join('、', sync.Created)}。");
                }
                foreach (var failure in sync.Failed)
                {
                    LogCopy($"分类「{failure.Source}」创建失败：{failure.Reason}，相关商品会归入兜底分类。");
                }
                // 用最新的目标分类覆盖映射（含新建的）。
                if (sync.Tags.Count > 0)
                {
                    // Keys are ordinal and the first Id wins for a repeated name. For example, two
                    // target tags named "饮品" with Ids 1 and 2 map to 1. TagMap is replaced only
                    // when the sync returned tags.
                    var merged = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var tag in sync.Tags)
                    {
                        if (!merged.ContainsKey(tag.Name))
                        {
                            merged[tag.Name] = tag.Id;
                        }
                    }
                    service.TagMap = merged;
                }
                if (sync.Created.Count == 0 && sync.Failed.Count == 0 && sync.Error.Length == 0)
                {
                    LogCopy("目标门店分类已齐全，商品会挂到与源店同名的分类下。");
                }
                // 刷新一次供展示与日志使用
                copyTargetTags = await service.ReadTargetTagsAsync(targetStore.Id);
            }
            else
            {
                LogCopy("没有读取到源门店分类（不影响商品复制）。");
            }

            if (copyTargetTags.Count == 0)
            {
                LogCopy("目标门店没有可用分类，商品将不带分类写入。");
            }
            else
            {
                LogCopy($"目标门店现有 {copyTargetTags.Count} 个分类，商品按名称对应挂载，兜底分类「{fallbackCategory}」。");
            }

            var itemsToRun = items;
            // Items whose Name appears in the target's name list are dropped. The progress bar
            // maximum is kept at least 1; if every item is dropped, activities are still copied
            // before returning.
            if (CopyFilterDuplicate.IsChecked == true)
            {
                LogCopy("正在读取目标门店现有商品名单，用于跳过重复商品…");
                // An empty name list is not treated as an error. No items are removed, but
                // SkipTargetDuplicates is still set on the service below.
                var existingNames = await service.ReadTargetSpuNamesAsync(targetStore.Id);
                if (existingNames.Count > 0)
                {
                    var remaining = items.Where(item => !existingNames.Contains(item.Name)).ToList();
                    var skipped = items.Count - remaining.Count;
                    if (skipped > 0)
                    {
                        itemsToRun = remaining;
                        LogCopy($"目标门店已有 {existingNames.Count} 个商品：跳过同名 {skipped} 个，本次实际复制 {itemsToRun.Count} 个。");
                        CopyProgressBar.Maximum = Math.Max(itemsToRun.Count, 1);
                        CopyProgressBar.Value = 0;
                        CopyProgressText.Text = $"0 / {itemsToRun.Count}";
                    }
                    else
                    {
                        LogCopy($"目标门店已有 {existingNames.Count} 个商品，没有与本次重复的。");
                    }
                    if (itemsToRun.Count == 0)
                    {
                        LogCopy("目标门店已包含本次要复制的全部商品，无需再复制。");
                        await RunShopActivityCopyAsync(sourceStore, targetStore, dryRun, sourceView, targetView, copyCancellation.Token);
                        return;
                    }
                }
                else
                {
                    LogCopy("没有读取到目标门店商品名单（不影响复制，仅不做重复跳过）。");
                }
            }

            LogCopy("登录身份校验通过，开始并发复制…");

            // These counters and outcomes are shared across progress callbacks. The lock keeps
            // them consistent, and the snapshot taken inside it is what the Dispatcher shows.
            var succeeded = 0;
            var outcomes = new List<string>();
            var failed = 0;
            var reportGate = new object();
            service.SkipTargetDuplicates = CopyFilterDuplicate.IsChecked == true;
            var report = await service.RunAsync(
                itemsToRun,
                sourceStore.Id,
                targetStore.Id,
                dryRun,
                progress =>
                {
                    int okCount, failCount;
                    lock (reportGate)
                    {
                        // Any status other than "成功" counts toward the live failed tally; the
                        // final summary uses the report's own figures instead.
                        if (progress.Status == "成功") { succeeded++; } else { failed++; }
                        outcomes.Add($"{progress.Status}\t{progress.Name}\t{progress.Message}");
                        okCount = succeeded;
                        failCount = failed;
                    }
                    Dispatcher.Invoke(() =>
                    {
                        CopyProgressBar.Value = progress.Index;
                        CopyProgressText.Text = $"{progress.Index} / {progress.Total}　成功 {okCount}　失败 {failCount}";
                        LogCopy($"[{progress.Index}/{progress.Total}] {progress.Status}｜{progress.Name}{(string.IsNullOrWhiteSpace(progress.Message) ? "" : "｜" + progress.Message)}");
                    });
                },
                copyCancellation.Token,
                message => Dispatcher.Invoke(() => LogCopy(message)));

            // Failures from this run replace the list, and Retry is enabled only when there is at
            // least one.
            copyFailures.Clear();
            copyFailures.AddRange(report.Failures);
            CopyRetryButton.IsEnabled = report.Failures.Count > 0;

            var summary = $"{sourceStore.Name} → {targetStore.Name}：共 {report.Total} 个商品，成功 {report.Succeeded} 个，失败 {report.Failed} 个，跳过 {report.Skipped} 个。{(string.IsNullOrWhiteSpace(report.StopReason) ? "" : report.StopReason + "。")}";
            CopyProgressText.Text = $"完成 {report.Processed} / {report.Total}　成功 {report.Succeeded}　失败 {report.Failed}";
            LogCopy(summary);

            // Activities are copied after products, on the same views and token.
            await RunShopActivityCopyAsync(sourceStore, targetStore, dryRun, sourceView, targetView, copyCancellation.Token);

            SetCopyNotification(sourceStore, targetStore, summary, dryRun, report.Failed);

            // 把"店铺复制"结果写入历史报告，方便回溯哪些成功、哪些失败
            if (!dryRun && outcomes.Count > 0)
            {
                try
                {
                    var folder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Norvetra",
                        "Reports");
                    Directory.CreateDirectory(folder);
                    var path = Path.Combine(folder, $"复制报告-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
                    var lines = new List<string>
                    {
                        $"源门店：{sourceStore.Name}（{sourceStore.Id}）",
                        $"目标门店：{targetStore.Name}（{targetStore.Id}）",
                        $"时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                        $"共 {report.Total} 个商品：成功 {report.Succeeded}，失败 {report.Failed}，跳过 {report.Skipped}",
                        "",
                        "状态\t商品名\t说明"
                    };
                    lines.AddRange(outcomes);
                    File.WriteAllLines(path, lines);
                    LogCopy("复制报告已保存：" + path);
                }
                catch (Exception ex)
                {
                    AppLog.Write("写入复制报告失败", ex);
                }
            }

            if (report.Failures.Count > 0)
            {
                LogCopy("有失败项：原因见上方日志，可点“重试失败项”只重跑失败的。");
            }
        }
        catch (Exception ex)
        {
            // The notification fields are set here so NotifyCopyCompletion in the finally block
            // reports the run as failed.
            AppLog.Write("全自动复制异常", ex);
            LogCopy("复制过程中出现异常：" + ex.Message);
            copyNotifyTarget = $"「{sourceStore.Name}」→「{targetStore.Name}」";
            copyNotifyText = "复制过程中出现异常：" + ex.Message;
            copyNotifyFailed = true;
        }
        finally
        {
            // Runs on every exit, including the early returns: it clears the running flag, closes
            // background sessions, disposes the token source, closes the overlay and sends the
            // notification.
            copyRunning = false;
            CloseAllBackgroundSessions();
            CopyStartButton.IsEnabled = true;
            CopyStopButton.IsEnabled = false;
            copyCancellation?.Dispose();
            copyCancellation = null;
            FinishProgressOverlay("复制任务结束");
            NotifyCopyCompletion();
        }
    }

    private int CopyActivityDays()
    {
        // Maps the selector index to days. For example, index 3 gives 60, and any unlisted index,
        // including -1 with no selection, gives 30.
        return CopyActivityDaysBox.SelectedIndex switch { 0 => 7, 1 => 15, 2 => 30, 3 => 60, 4 => 90, _ => 30 };
    }

    /// <summary>在同平台门店之间复制店铺活动和商品活动。
    /// <paramref name="force"/> 为 true 时跳过「店铺复制活动」复选框（专用按钮用）。</summary>
    private async Task RunShopActivityCopyAsync(Store sourceStore, Store targetStore, bool dryRun, MerchantBrowserView sourceView, MerchantBrowserView targetView,
        System.Threading.CancellationToken token, bool force = false)
    {
        // Without force, the run is skipped unless the activity checkbox is ticked.
        if (!force && CopyStoreActivityCheck.IsChecked != true)
        {
            return;
        }
        if (sourceStore.Platform != targetStore.Platform)
        {
            LogCopy("店铺活动只在同平台之间复制（美团→美团、饿了么→饿了么），跨平台跳过。");
            return;
        }
        // Eleme activities use their own runner; the code below covers the remaining same-platform
        // case.
        if (targetStore.Platform == "饿了么")
        {
            await RunElemeShopActivityCopyAsync(sourceStore, targetStore, dryRun, sourceView, targetView, token);
            return;
        }
        LogCopy("开始复制店铺活动（店铺满减 / 新客立减 / 立减运费 / 折扣活动 / 超值单品）…");
        try
        {
            // Both browser cores must exist, because the activity services work on the cores
            // rather than the views.
            if (sourceView.Core is not { } activitySourceCore || targetView.Core is not { } activityTargetCore)
            {
                LogCopy("店铺活动复制跳过：门店会话没有就绪。");
                return;
            }
            // Shop activities run first, then item activities, one after the other with the same
            // cores, day range and token; a failure inside one report is logged per item.
            var report = await ActivityCopyService.RunAsync(
                activitySourceCore,
                sourceStore.Id,
                activityTargetCore,
                targetStore.Id,
                dryRun,
                CopyActivityDays(),
                message => Dispatcher.Invoke(() => LogCopy(message)),
                token);
            LogCopy($"店铺活动：成功 {report.Succeeded} 个，跳过 {report.Skipped} 个，失败 {report.Failed} 个。");
            foreach (var failure in report.Failures)
            {
                LogCopy($"店铺活动失败：{failure.ShopName}｜{failure.Error}");
            }
            var itemReport = await ItemActivityCopyService.RunAsync(
                activitySourceCore,
                sourceStore.Id,
                activityTargetCore,
                targetStore.Id,
                dryRun,
                CopyActivityDays(),
                message => Dispatcher.Invoke(() => LogCopy(message)),
                token);
            LogCopy($"商品活动：成功 {itemReport.Succeeded} 个，跳过 {itemReport.Skipped} 个，失败 {itemReport.Failed} 个。");
            foreach (var failure in itemReport.Failures)
            {
                LogCopy($"商品活动失败：{failure.Activity}｜{failure.Reason}");
            }
        }
        catch (OperationCanceledException)
        {
            LogCopy("店铺活动复制已停止。");
        }
        catch (Exception ex)
        {
            AppLog.Write("店铺活动复制异常", ex);
            LogCopy("店铺活动复制异常：" + ex.Message);
        }
    }

    private void CopyActivityOnly_Click(object sender, RoutedEventArgs e)
    {
        // The task is discarded, so the click handler returns at once and exceptions from
        // CopyActivityOnlyAsync are not seen here.
        _ = CopyActivityOnlyAsync();
    }
}
