/*
 * Drives store-copy runs from the main window in three kinds: an activity-only copy between stores
 * of the same platform, an Eleme-to-Eleme product copy that is followed by an activity copy, and a
 * cross-platform product copy in either direction. Each run follows the same pattern. It sets
 * copyRunning and the button states, creates copyCancellation, resets the progress bar and log,
 * and shows the overlay. It then prepares the source session and then the target session with
 * PrepareCopySessionAsync, and hands the work to a copy service. A finally block always clears the
 * flag, closes background sessions, disposes the token source and raises the completion notice.
 * Service callbacks are marshalled to the UI thread with Dispatcher.Invoke. After each product
 * run, copyFailures is refilled from the report so the retry button can offer the failed items
 * again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Microsoft.Web.WebView2.Core;
using Forms = System.Windows.Forms;
using UiClipboard = System.Windows.Clipboard;
using UiKeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace Norvetra;

/// <summary>
/// 门店复制流水线。菜单复制只走无界面 HTTP（ElemeCopyService / MeituanToElemeCopyService /
/// ElemeToMeituanCopyService）；店铺活动只走 ElemeActivityCopyService。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Copies only shop activities between two stores of the same platform. It shares copyRunning,
    /// the buttons, the overlay and the log list with the product copies, so an activity run and a
    /// product run can never overlap.
    /// </summary>
    private async Task CopyActivityOnlyAsync()
    {
        // Both running checks happen before any UI change, so a rejected click leaves the active
        // run's progress, log and buttons untouched.
        if (copyRunning)
        {
            NotifyCopy("有复制任务正在运行，等它结束再单独复制店铺活动。");
            return;
        }

        if (copyBulkRunning)
        {
            NotifyCopy("目标门店整店操作正在执行，等它结束再单独复制店铺活动。");
            return;
        }

        Store? sourceStore = SelectedCopySourceStore();
        Store? targetStore = SelectedCopyTargetStore();
        if (sourceStore == null || targetStore == null)
        {
            NotifyCopy("请先选择源门店和目标门店。");
            return;
        }

        // Stores are compared by Id, so two stores that share a name are still accepted.
        if (sourceStore.Id == targetStore.Id)
        {
            NotifyCopy("目标门店不能和源门店相同。");
            return;
        }

        if (sourceStore.Platform != targetStore.Platform)
        {
            NotifyCopy("店铺活动只支持同平台复制（美团→美团、饿了么→饿了么）；跨平台复制商品时活动会自动跳过。");
            return;
        }

        // The checkbox is read once here, so toggling it mid-run has no effect on this run.
        bool dryRun = CopyDryRunCheck.IsChecked == true;
        // The flag is set before the first await, which is what makes the check above reject a
        // second click while the sessions are still being prepared.
        copyRunning = true;
        CopyStartButton.IsEnabled = false;
        CopyStopButton.IsEnabled = true;
        CopyRetryButton.IsEnabled = false;
        // Each run gets a fresh token source, and finally disposes it and sets it to null, so code
        // that reads copyCancellation after a run must expect null.
        copyCancellation = new CancellationTokenSource();
        // A maximum of 1 makes the bar a single step: it stays at 0 while working and is filled
        // only when the activity copy returns normally.
        CopyProgressBar.Maximum = 1;
        CopyProgressBar.Value = 0;
        CopyProgressText.Text = "正在准备复制店铺活动…";
        CopyLogList.Items.Clear();
        CopyIdentityText.Text = $"源门店：{sourceStore.Name}（{sourceStore.Id}）　目标门店：{targetStore.Name}（{targetStore.Id}）　只复制店铺活动{(dryRun ? "　· 试运行" : "")}";
        ShowProgressOverlay("正在复制店铺活动：" + sourceStore.Name + " → " + targetStore.Name,
            "只复制活动、不复制商品" + (dryRun ? "（试运行，不写入平台）" : ""), "copy", "停止复制");
        AppLog.Write($"单独复制店铺活动：{sourceStore.Name}({sourceStore.Id}) → {targetStore.Name}({targetStore.Id})｜试运行={dryRun}");

        try
        {
            // Sessions are prepared one after another, source first. A null result ends the run
            // here, but because the return is inside try, finally still resets the flag, closes
            // sessions and calls NotifyCopyCompletion. The copyNotify fields are not assigned on
            // this path.
            MainWindow.PreparedCopySession? prepared =
                await PrepareCopySessionAsync(sourceStore, "源门店", copyCancellation.Token);
            if (prepared is null)
            {
                return;
            }

            MerchantBrowserView sourceView = prepared.View;
            // The store is replaced with the one the prepared session returns, and that store's
            // name and Id are what later messages and notices show.
            sourceStore = prepared.Store;
            MainWindow.PreparedCopySession? prepared2 =
                await PrepareCopySessionAsync(targetStore, "目标门店", copyCancellation.Token);
            if (prepared2 is null)
            {
                return;
            }

            MerchantBrowserView targetView = prepared2.View;
            targetStore = prepared2.Store;
            // force is true here, but the full Eleme copy passes false when it chains
            // promotions after the products.
            await RunShopActivityCopyAsync(sourceStore, targetStore, dryRun, sourceView, targetView, copyCancellation.Token, force: true);
            // These lines run only if the activity copy returns without throwing.
            CopyProgressBar.Value = CopyProgressBar.Maximum;
            CopyProgressText.Text = "店铺活动复制完成（详细结果见右侧操作日志）";
            copyNotifyTarget = $"「{sourceStore.Name}」→「{targetStore.Name}」";
            copyNotifyText = "店铺活动复制完成";
            copyNotifyFailed = false;
        }
        catch (OperationCanceledException)
        {
            // A stop request counts as a normal end with copyNotifyFailed false. Any other
            // exception sets it to true, so the notice is shown as a failure.
            LogCopy("店铺活动复制已停止。");
            copyNotifyTarget = $"「{sourceStore.Name}」→「{targetStore.Name}」";
            copyNotifyText = "店铺活动复制已停止（手动停止）";
            copyNotifyFailed = false;
        }
        catch (Exception ex)
        {
            AppLog.Write("单独复制店铺活动异常", ex);
            LogCopy("店铺活动复制异常：" + ex.Message);
            copyNotifyTarget = $"「{sourceStore.Name}」→「{targetStore.Name}」";
            copyNotifyText = "店铺活动复制异常：" + ex.Message;
            copyNotifyFailed = true;
        }
        finally
        {
            // CopyRetryButton is not touched here, so after an activity-only run it stays
            // disabled, as set at the start.
            copyRunning = false;
            CloseAllBackgroundSessions();
            CopyStartButton.IsEnabled = true;
            CopyStopButton.IsEnabled = false;
            copyCancellation?.Dispose();
            copyCancellation = null;
            FinishProgressOverlay("店铺活动复制结束");
            NotifyCopyCompletion();
        }
    }


    /// <summary>
    /// Reads the Eleme source store's activities, resolves the shop number the target uses in
    /// self-marketing, and passes both to ElemeActivityCopyService.RunAsync. Every outcome ends as
    /// log lines, including read failures, cancellation and unexpected exceptions, so this method
    /// returns normally to its caller.
    /// </summary>
    private async Task RunElemeShopActivityCopyAsync(Store sourceStore, Store targetStore,
        bool dryRun, MerchantBrowserView sourceView, MerchantBrowserView targetView, CancellationToken token)
    {
        LogCopy("开始复制店铺活动（饿了么 · 整店满减 / 配送费满减）…");
        try
        {
            // If either view has no Core, the step is skipped with a log line instead of throwing.
            if (sourceView.Core == null || targetView.Core == null)
            {
                LogCopy("店铺活动复制跳过：门店会话没有就绪。");
                return;
            }
            (bool readOk, string readError, List<ElemeStoreActivity> sourceItems) =
                await ElemeActivityCopyService.ReadActivitiesAsync(sourceView, token);
            // A failed read ends only this step; nothing is written to the target.
            if (!readOk)
            {
                LogCopy("读取源门店活动失败：" + readError);
                return;
            }

            LogCopy($"源门店现有活动 {sourceItems.Count} 个（进行中的整店满减 / 配送费满减会被复制到目标门店）。");
            // 目标门店自营销的门店号优先用从网站读取到的那个；读不到才退回门店ID。
            string targetShopId = targetStore.Id;
            (bool shopOk, string shopIdFromPage, string shopError) =
                await ElemeActivityCopyService.ReadShopIdAsync(targetView, token);
            if (shopOk && shopIdFromPage.Length > 0)
            {
                targetShopId = shopIdFromPage;
            }
            else
            {
                LogCopy("没有读取到目标门店在自营销里的门店号，改用门店ID：" + shopError);
            }

            // The log callback wraps LogCopy in Dispatcher.Invoke, so lines the service writes
            // from another thread reach the log list on the UI thread. Invoke blocks the service
            // until each line has been added.
            ElemeActivityCopyReport report = await ElemeActivityCopyService.RunAsync(
                sourceView, sourceItems, targetView, targetShopId, dryRun, CopyActivityDays(),
                line => Dispatcher.Invoke(() => LogCopy(line)), token);
            foreach (string note in report.Notes)
            {
                LogCopy("提示：" + note);
            }

            // Successes are derived rather than reported. For example, Total 6, Skipped 2 and
            // Failed 1 give 6 − 2 − 1 = 3.
            LogCopy($"店铺活动：成功 {report.Total - report.Skipped - report.Failed} 个，跳过 {report.Skipped} 个，失败 {report.Failed} 个。");
            foreach (string failure in report.Failures)
            {
                LogCopy("店铺活动失败：" + failure);
            }
        }
        catch (OperationCanceledException)
        {
            // Catching cancellation here means a stop during this step does not propagate; the
            // awaiting caller carries on as if the step had finished.
            LogCopy("店铺活动复制已停止。");
        }
        catch (Exception ex)
        {
            AppLog.Write("饿了么店铺活动复制异常", ex);
            LogCopy("饿了么店铺活动复制异常：" + ex.Message);
        }
    }


    /// <summary>
    /// Copies products from one Eleme store to another. It reads both shop identities, reads all
    /// source items as raw JSON, and optionally narrows them to a retry batch and drops titles the
    /// target already has. It then runs ElemeCopyService.RunAsync with live progress, saves a
    /// report file for real runs, and finally copies shop activities.
    /// </summary>
    private async Task RunElemeCopyAsync(Store sourceStore, Store targetStore,
        bool dryRun, IReadOnlyList<CopyJobItem>? overrideItems = null)
    {
        // overrideItems 非空时只复制 / 试运行这批（饿了么失败项重试用）。
        copyRunning = true;
        CopyStartButton.IsEnabled = false;
        CopyStopButton.IsEnabled = true;
        CopyRetryButton.IsEnabled = false;
        copyCancellation = new CancellationTokenSource();
        // The failure list is cleared even for a retry run, so during the run it holds nothing
        // until the new report fills it.
        copyFailures.Clear();
        CopyProgressBar.Maximum = 1;
        CopyProgressBar.Value = 0;
        CopyProgressText.Text = "正在读取饿了么门店数据…";
        CopyLogList.Items.Clear();
        CopyIdentityText.Text = $"源门店：{sourceStore.Name}　目标门店：{targetStore.Name}　正在读取饿了么门店数据…";
        ShowProgressOverlay("正在复制：" + sourceStore.Name + " → " + targetStore.Name,
            "饿了么整店复制" + (dryRun ? "（试运行，不写入平台）" : ""), "copy", "停止复制");
        AppLog.Write($"饿了么复制：{sourceStore.Name}({sourceStore.Id}) → {targetStore.Name}({targetStore.Id})｜试运行={dryRun}");

        try
        {
            // 店铺身份（sellerId / storeId）由选中的门店在独立会话里读取，
            // 避免采集和复制指向两家不同的门店。
            MainWindow.PreparedCopySession? prepared =
                await PrepareCopySessionAsync(sourceStore, "源门店", copyCancellation.Token);
            if (prepared is null)
            {
                return;
            }

            MerchantBrowserView sourceView = prepared.View;
            sourceStore = prepared.Store;
            MainWindow.PreparedCopySession? prepared2 =
                await PrepareCopySessionAsync(targetStore, "目标门店", copyCancellation.Token);
            if (prepared2 is null)
            {
                return;
            }

            MerchantBrowserView targetView = prepared2.View;
            targetStore = prepared2.Store;

            // One service instance holds both views. Both ReadShopAsync calls must succeed before
            // any item work, because they fill the seller and store ids that later reads and the
            // summary log use; on failure, LastError carries the reason.
            ElemeCopyService service = new(sourceView, targetView);
            if (!await service.ReadShopAsync(sourceView, isSource: true))
            {
                FailCopyBeforeRun(sourceStore, targetStore, service.LastError);
                return;
            }

            if (!await service.ReadShopAsync(targetView, isSource: false))
            {
                FailCopyBeforeRun(sourceStore, targetStore, service.LastError);
                return;
            }

            // The check compares the platform store ids read from the pages, not Store.Id. Setting
            // the environment variable to exactly "1" lets a store copy onto itself.
            if (service.SourceStoreId == service.TargetStoreId
                && Environment.GetEnvironmentVariable("NORVETRA_ELEME_ALLOW_SELF") != "1")
            {
                LogCopy("源门店与目标门店是同一个饿了么门店，无需复制。");
                return;
            }

            CopyIdentityText.Text = $"源门店：{sourceStore.Name}（{service.SourceStoreId}）　目标门店：{targetStore.Name}（{service.TargetStoreId}）";
            LogCopy($"门店信息读取成功：源 {service.SourceSellerId}/{service.SourceStoreId}，目标 {service.TargetSellerId}/{service.TargetStoreId}");

            // The same page size of 80 is used for the source read and the target duplicate read.
            const int collectPageSize = 80;

            LogCopy("正在读取源门店全部商品…");
            // Each entry is one product as raw JSON text. The method parses it only to pick out
            // itemId or title, and the untouched raw text is what RunAsync receives.
            List<string> items = await service.ReadItemsAsync(
                sourceView, service.SourceSellerId, service.SourceStoreId,
                message => Dispatcher.Invoke(() => LogCopy(message)),
                collectPageSize);
            LogCopy($"源门店共读取到 {items.Count} 个商品。");

            // Retry mode keeps only source items whose itemId exactly matches (ordinal) a SpuId in
            // overrideItems. For example, 120 source items and 3 retry ids with 2 matches leave 2
            // items. An entry that fails to parse is logged as ignored and dropped.
            if (overrideItems is { Count: > 0 })
            {
                HashSet<string> retryIds = new(overrideItems.Select(entry => entry.SpuId), StringComparer.Ordinal);
                List<string> retryRaws = new();
                foreach (string raw in items)
                {
                    try
                    {
                        using JsonDocument document = JsonDocument.Parse(raw);
                        if (retryIds.Contains(ElemeMtop.TextAny(document.RootElement, "itemId")))
                        {
                            retryRaws.Add(raw);
                        }
                    }
                    catch (Exception exception)
                    {
                        AppLog.WriteIgnored(exception);
                    }
                }

                LogCopy($"重试模式：源门店共 {items.Count} 个商品，本次只重试 {retryRaws.Count} 个失败项。");
                items = retryRaws;
            }

            // This check comes after retry filtering, so it covers both an empty source store and
            // a retry batch with no matching items.
            if (items.Count == 0)
            {
                LogCopy("源门店没有读取到商品，复制结束。");
                return;
            }

            List<string> itemsToRun = items;
            // Duplicates are detected by exact (ordinal) title only. The target is read with a
            // null log callback, so that read adds no per-page log lines.
            if (CopyFilterDuplicate.IsChecked == true)
            {
                LogCopy("正在读取目标门店现有商品名单，用于跳过重复商品…");
                List<string> targetItems = await service.ReadItemsAsync(
                    targetView, service.TargetSellerId, service.TargetStoreId, null, collectPageSize);
                HashSet<string> existingTitles = new(StringComparer.Ordinal);
                foreach (string raw in targetItems)
                {
                    try
                    {
                        using JsonDocument document = JsonDocument.Parse(raw);
                        existingTitles.Add(ElemeMtop.Text(document.RootElement, "title"));
                    }
                    catch (Exception exception)
                    {
                        AppLog.WriteIgnored(exception);
                    }
                }

                // If no target titles were read, because the target is empty or nothing parsed,
                // the filter is skipped instead of being treated as an error.
                if (existingTitles.Count > 0)
                {
                    List<string> fresh = new();
                    int skipped = 0;
                    foreach (string raw in items)
                    {
                        string title = "";
                        try
                        {
                            using JsonDocument document = JsonDocument.Parse(raw);
                            title = ElemeMtop.Text(document.RootElement, "title");
                        }
                        catch (Exception exception)
                        {
                            AppLog.WriteIgnored(exception);
                        }

                        // Items with an empty title, including those whose JSON failed to parse,
                        // are never skipped. For example, target titles {A, B} and source items A,
                        // C and one unparsable entry give skipped = 1 and fresh = [C, unparsable].
                        if (title.Length > 0 && existingTitles.Contains(title))
                        {
                            skipped++;
                        }
                        else
                        {
                            fresh.Add(raw);
                        }
                    }

                    itemsToRun = fresh;
                    LogCopy($"目标门店已有 {existingTitles.Count} 个商品：跳过同名 {skipped} 个，本次实际复制 {itemsToRun.Count} 个。");
                }
                else
                {
                    LogCopy("没有读取到目标门店商品名单（不影响复制，仅不做重复跳过）。");
                }
            }

            if (itemsToRun.Count == 0)
            {
                LogCopy("目标门店已包含本次要复制的全部商品，无需再复制。");
                return;
            }

            // The bar switches from the one-step preparation scale to one step per item that will
            // run.
            CopyProgressBar.Maximum = itemsToRun.Count;
            CopyProgressBar.Value = 0;
            CopyProgressText.Text = $"0 / {itemsToRun.Count}";

            int succeeded = 0;
            int failed = 0;
            List<string> outcomes = new();
            // The lock keeps succeeded, failed and outcomes consistent if the service calls the
            // progress callback concurrently. The counts are copied into locals before
            // Dispatcher.Invoke, so the UI shows the totals as of this item.
            object reportGate = new();
            // The checkbox is also handed to the service, as a second duplicate check on top of
            // the title filter above.
            service.SkipTargetDuplicates = CopyFilterDuplicate.IsChecked == true;
            ElemeCopyReport report = await service.RunAsync(
                itemsToRun, dryRun,
                progress =>
                {
                    int okCount;
                    int failCount;
                    lock (reportGate)
                    {
                        // Only "success" and "failure" change the counters. "dryrun" and any other
                        // status are recorded in outcomes but counted as neither.
                        if (progress.Status == "success")
                        {
                            succeeded++;
                        }
                        else if (progress.Status == "failure")
                        {
                            failed++;
                        }

                        outcomes.Add($"{progress.Status}\t{progress.Name}\t{progress.Message}");
                        okCount = succeeded;
                        failCount = failed;
                    }

                    Dispatcher.Invoke(() =>
                    {
                        // Math.Min keeps the bar value within Maximum even if progress.Index goes
                        // past the item count.
                        CopyProgressBar.Value = Math.Min(progress.Index, CopyProgressBar.Maximum);
                        CopyProgressText.Text = $"{progress.Index} / {progress.Total}　成功 {okCount}　失败 {failCount}";
                        string label = progress.Status switch
                        {
                            "success" => "成功",
                            "failure" => "失败",
                            "dryrun" => "试运行",
                            _ => progress.Status
                        };
                        LogCopy($"[{progress.Index}/{progress.Total}] {label}｜{progress.Name}{(string.IsNullOrWhiteSpace(progress.Message) ? "" : "｜" + progress.Message)}");
                    });
                },
                copyCancellation.Token,
                message => Dispatcher.Invoke(() => LogCopy(message)));
            // Failures are keyed by ItemId, the same field the retry filter above matches against.
            // The retry button is enabled only when at least one item failed.
            copyFailures.Clear();
            copyFailures.AddRange(report.Failures
                .Select(item => new CopyItemOutcome(item.ItemId, item.Name, item.Status, item.Message)));
            CopyRetryButton.IsEnabled = report.Failures.Count > 0;

            foreach (string note in report.Notes)
            {
                LogCopy(note);
            }

            // StopReason is appended only when it is not blank.
            string summary = $"{sourceStore.Name} → {targetStore.Name}：共 {report.Total} 个商品，成功 {report.Succeeded} 个，失败 {report.Failed} 个，跳过 {report.Skipped} 个。{(string.IsNullOrWhiteSpace(report.StopReason) ? "" : report.StopReason + "。")}";
            CopyProgressText.Text = $"完成 {report.Processed} / {report.Total}　成功 {report.Succeeded}　失败 {report.Failed}";
            LogCopy(summary);

            // 将成功/失败明细写到报告文件，便于事后核对
            if (!dryRun && outcomes.Count > 0)
            {
                // The file is written only for real runs that produced at least one progress
                // outcome. A write error goes to AppLog alone and does not change the run result
                // or the notice.
                try
                {
                    string reportDir = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Norvetra", "Reports");
                    System.IO.Directory.CreateDirectory(reportDir);
                    string reportPath = System.IO.Path.Combine(
                        reportDir, $"饿了么复制报告-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
                    List<string> lines = new()
                    {
                        $"源门店：{sourceStore.Name}（{sourceStore.Id}）",
                        $"目标门店：{targetStore.Name}（{targetStore.Id}）",
                        $"时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                        $"共 {report.Total} 个商品：成功 {report.Succeeded}，失败 {report.Failed}，跳过 {report.Skipped}",
                        "",
                        "状态\t商品名\t说明"
                    };
                    // Outcome lines are tab-separated status, name and message under the header
                    // row, with the untranslated status strings.
                    lines.AddRange(outcomes);
                    System.IO.File.WriteAllLines(reportPath, lines);
                    LogCopy("复制报告已保存：" + reportPath);
                }
                catch (Exception exception)
                {
                    AppLog.Write("写入饿了么复制报告失败", exception);
                }
            }

            // The activity step follows every product run that gets this far, including dry runs
            // (dryRun is passed through) and runs with failures. Because its errors stay inside
            // it, the summary below is still logged.
            await RunShopActivityCopyAsync(sourceStore, targetStore, dryRun, sourceView, targetView, copyCancellation.Token, force: false);

            if (report.Failures.Count == 0)
            {
                LogCopy("全部商品处理完成，没有失败项。");
            }
            else
            {
                LogCopy("有失败项：原因见上方日志。");
            }

            // The notice is set here or in the catch below. Earlier returns inside try leave the
            // copyNotify fields unassigned before NotifyCopyCompletion runs.
            SetCopyNotification(sourceStore, targetStore, summary, dryRun, report.Failed);
        }
        catch (Exception ex)
        {
            // There is no separate cancellation handler here, so an OperationCanceledException
            // that escapes the service lands in this block and is marked as failed.
            AppLog.Write("饿了么复制异常", ex);
            LogCopy("复制过程中出现异常：" + ex.Message);
            copyNotifyTarget = $"「{sourceStore.Name}」→「{targetStore.Name}」";
            copyNotifyText = "复制过程中出现异常：" + ex.Message;
            copyNotifyFailed = true;
        }
        finally
        {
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


    // 跨平台复制（美团→饿了么 / 饿了么→美团）。
    private async Task RunCrossPlatformCopyAsync(Store sourceStore, Store targetStore,
         bool dryRun, IReadOnlyList<CopyJobItem>? overrideItems)
    {
        // The direction text is built from the two platform strings, for example 美团复制到饿了么.
        string direction = sourceStore.Platform + "复制到" + targetStore.Platform;
        // A retry passes its batch in. Otherwise items come from BuildCopyItems, which may set
        // failureText to explain an empty result.
        List<CopyJobItem>? items = overrideItems?.ToList();
        string? failureText = null;
        if (items == null)
        {
            items = BuildCopyItems(out failureText, true);
        }

        // This return happens before copyRunning and the buttons are set and outside the try, so
        // no finally runs and the UI is left as it was.
        if (items.Count == 0)
        {
            NotifyCopy(failureText ?? "没有可复制的商品：请先采集「" + sourceStore.Name + "」的商品（需要带平台商品ID）。");
            return;
        }

        copyRunning = true;
        CopyStartButton.IsEnabled = false;
        CopyStopButton.IsEnabled = true;
        CopyRetryButton.IsEnabled = false;
        copyCancellation = new CancellationTokenSource();
        // On a retry the previous failure list is kept until the new report replaces it, so a
        // retry that throws still leaves the old failures available.
        if (overrideItems == null)
        {
            copyFailures.Clear();
        }

        CopyProgressBar.Maximum = items.Count;
        CopyProgressBar.Value = 0;
        CopyProgressText.Text = $"0 / {items.Count}";
        CopyLogList.Items.Clear();
        CopyIdentityText.Text = $"跨平台复制：{direction}　源门店：{sourceStore.Name}　目标门店：{targetStore.Name}　共 {items.Count} 个商品{(dryRun ? "　· 试运行" : "")}";
        string overlayTitle = "正在复制：" + sourceStore.Name + " → " + targetStore.Name;
        ShowProgressOverlay(overlayTitle,
            $"{direction}　共 {items.Count} 个商品" + (dryRun ? "（试运行，不写入平台）" : ""), "copy", "停止复制");
        AppLog.Write($"跨平台复制：{direction}｜{sourceStore.Name}({sourceStore.Id}) → {targetStore.Name}({targetStore.Id})｜{items.Count} 个商品｜试运行={dryRun}");

        try
        {
            MainWindow.PreparedCopySession? prepared =
                await PrepareCopySessionAsync(sourceStore, "源门店", copyCancellation.Token);
            if (prepared is null)
            {
                return;
            }

            MerchantBrowserView sourceView = prepared.View;
            sourceStore = prepared.Store;
            MainWindow.PreparedCopySession? prepared2 =
                await PrepareCopySessionAsync(targetStore, "目标门店", copyCancellation.Token);
            if (prepared2 is null)
            {
                return;
            }

            MerchantBrowserView targetView = prepared2.View;
            targetStore = prepared2.Store;
            CrossCopyReport report;
            // Only a source platform equal to "美团" takes the Meituan-to-Eleme service; any other
            // source platform goes the Eleme-to-Meituan way.
            if (sourceStore.Platform == "美团")
            {
                MeituanToElemeCopyService service = new(sourceView, targetView);
                service.SkipTargetDuplicates = CopyFilterDuplicate.IsChecked == true;
                LogCopy("正在校验已打开的美团源门店身份…");
                // In both branches PrepareAsync receives the Meituan store's id: the source id
                // here and the target id in the other branch. pagesPrepared is true because both
                // sessions were already opened above.
                if (!await service.PrepareAsync(sourceStore.Id, pagesPrepared: true,
                    log: message => LogCopy(message)))
                {
                    FailCopyBeforeRun(sourceStore, targetStore, service.LastError);
                    return;
                }

                CopyIdentityText.Text = $"跨平台复制：{direction}　源美团门店 {service.SourcePoiId}　目标饿了么门店 {service.TargetStoreId}" + (dryRun ? "　· 试运行" : "");
                LogCopy($"身份校验通过：美团 {service.SourcePoiId} → 饿了么 {service.TargetSellerId}/{service.TargetStoreId}（{targetStore.Name}）");
                // Both services share ReportCrossCopy for progress and the same dispatcher-wrapped
                // log callback.
                report = await service.RunAsync(items, dryRun,
                    progress => ReportCrossCopy(progress),
                    copyCancellation.Token,
                    message => Dispatcher.Invoke(() => LogCopy(message)));
            }
            else
            {
                ElemeToMeituanCopyService service = new(sourceView, targetView);
                service.SkipTargetDuplicates = CopyFilterDuplicate.IsChecked == true;
                LogCopy("正在校验已打开的饿了么源门店身份…");
                if (!await service.PrepareAsync(targetStore.Id, pagesPrepared: true,
                    log: message => LogCopy(message)))
                {
                    FailCopyBeforeRun(sourceStore, targetStore, service.LastError);
                    return;
                }

                CopyIdentityText.Text = $"跨平台复制：{direction}　源饿了么门店 {service.SourceStoreId}　目标美团门店 {service.TargetPoiId}" + (dryRun ? "　· 试运行" : "");
                LogCopy($"身份校验通过：饿了么 {service.SourceSellerId}/{service.SourceStoreId}（{sourceStore.Name}）→ 美团 {service.TargetPoiId}");
                report = await service.RunAsync(items, dryRun,
                    progress => ReportCrossCopy(progress),
                    copyCancellation.Token,
                    message => Dispatcher.Invoke(() => LogCopy(message)));
            }

            // Cross-platform failures are keyed by SourceId, so a retry batch lists them by their
            // source-store product id.
            copyFailures.Clear();
            copyFailures.AddRange(report.Failures
                .Select(item => new CopyItemOutcome(item.SourceId, item.Name, item.Status, item.Message)));
            CopyRetryButton.IsEnabled = report.Failures.Count > 0;

            foreach (string note in report.Notes)
            {
                LogCopy(note);
            }

            string summary = $"{sourceStore.Name} → {targetStore.Name}（{direction}）：共 {report.Total} 个商品，成功 {report.Succeeded} 个，失败 {report.Failed} 个，跳过 {report.Skipped} 个。{(string.IsNullOrWhiteSpace(report.StopReason) ? "" : report.StopReason + "。")}";
            CopyProgressText.Text = $"完成 {report.Processed} / {report.Total}　成功 {report.Succeeded}　失败 {report.Failed}";
            LogCopy(summary);
            if (report.Failures.Count > 0)
            {
                LogCopy("有失败项：原因见上方日志，可点“重试失败项”再试。");
            }
            else
            {
                LogCopy("全部商品处理完成，没有失败项。");
            }

            SetCopyNotification(sourceStore, targetStore, summary, dryRun, report.Failed);
        }
        catch (Exception ex)
        {
            AppLog.Write("跨平台复制异常", ex);
            LogCopy("跨平台复制出现异常：" + ex.Message);
            copyNotifyTarget = $"「{sourceStore.Name}」→「{targetStore.Name}」";
            copyNotifyText = "复制过程中出现异常：" + ex.Message;
            copyNotifyFailed = true;
        }
        finally
        {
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


    /// <summary>
    /// Shows cross-platform progress on the UI thread through Dispatcher.Invoke, so the services
    /// may call it from any thread. Unlike the Eleme path, it shows the raw status string and keeps
    /// no running success or failure counts.
    /// </summary>
    private void ReportCrossCopy(CrossCopyProgress progress)
    {
        Dispatcher.Invoke(() =>
        {
            // The clamp keeps the bar within its maximum if the service reports an index larger
            // than the item count.
            CopyProgressBar.Value = Math.Min(progress.Index, CopyProgressBar.Maximum);
            CopyProgressText.Text = $"{progress.Index} / {progress.Total}";
            string line = $"[{progress.Index}/{progress.Total}] {progress.Status}｜{progress.Name}" +
                          (string.IsNullOrWhiteSpace(progress.Message) ? "" : "｜" + progress.Message);
            LogCopy(line);
        });
    }
}
