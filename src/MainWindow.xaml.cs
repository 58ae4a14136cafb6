/*
 * Handles the bulk actions on a target store: each of the four click handlers starts an async task
 * and discards it. The pallet path refuses to start while a bulk, copy or IM-switch job is
 * running. It then takes a Meituan store and an Excel file, parses the file and asks for
 * confirmation. After that it warms up the store's background WebView2 session, fills the official
 * template into a temp .xls, uploads and checks it, asks how to treat items in platform activities
 * if any, and submits. copyBulkRunning is the shared guard: it is set before the progress window
 * opens and cleared in the finally block, with the bulk buttons disabled in between.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Norvetra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Guard for all target-store bulk work; true from just before the progress window opens until
    /// the finally block of the running operation.
    /// </summary>
    private bool copyBulkRunning;
    /// <summary>
    /// Passed to the upload as a lambda, so each check there reads the field's value at that moment
    /// rather than a copy taken at start.
    /// </summary>
    private bool copyBulkCancelRequested;
    private void CopyTargetAllOnSale_Click(object sender, RoutedEventArgs e)
    {
        // The returned task is discarded, so the click returns at once and the work continues on
        // the UI thread's async continuations.
        _ = SetTargetStoreShelfStatusAsync(onSale: true);
    }

    private void CopyTargetAllOffSale_Click(object sender, RoutedEventArgs e)
    {
        _ = SetTargetStoreShelfStatusAsync(onSale: false);
    }

    private void CopyTargetClearProducts_Click(object sender, RoutedEventArgs e)
    {
        _ = ClearTargetStoreProductsAsync();
    }

    private void CopyTargetPalletUpload_Click(object sender, RoutedEventArgs e)
    {
        _ = UploadPalletToTargetStoreAsync();
    }

    // 货盘批量改库存·上传：选客户发的发货清单（编号 + 数量）→ 解析 → 预览 → 上传 → 份数预览 → 确认 → 提交。
    private async Task UploadPalletToTargetStoreAsync()
    {
        // These three checks come before any dialog, so a blocked run never opens a file picker or
        // touches the store session.
        if (copyBulkRunning) { NotifyCopy("整店操作正在执行，请稍候…"); return; }
        if (copyRunning) { NotifyCopy("复制任务正在运行，等它结束再做货盘批量改库存。"); return; }
        if (imSwitchRunning) { NotifyCopy("一键 IM 开关正在执行，等它结束再做货盘批量改库存。"); return; }

        var target = SelectedCopyTargetStore();
        if (target == null) { NotifyCopy("请先选择目标门店。"); return; }
        // 只支持美团门店
        if (target.Platform != "美团") { NotifyCopy("货盘批量改库存目前只支持美团门店。"); return; }

        var dialog = new OpenFileDialog
        {
            Title = "选择客户货盘（Excel 发货清单）",
            Filter = "Excel 文件|*.xlsx;*.xls",
        };
        // Returns before copyBulkRunning is set, so cancelling here leaves the buttons and guard
        // untouched.
        if (dialog.ShowDialog(this) != true) { LogCopy("用户取消了货盘批量改库存（没有选择文件）"); CopyIdentityText.Text = "已取消货盘批量改库存。"; return; }
        var palletPath = dialog.FileName;

        // 解析
        List<PalletBatchService.PalletItem> items;
        string parseNote;
        try
        {
            (items, parseNote) = PalletBatchService.ParsePallet(palletPath);
        }
        catch (Exception ex)
        {
            LogCopy("货盘解析失败：" + ex.Message);
            MessageBox.Show(this, "这份货盘没有解析成功：\n\n" + ex.Message, "货盘批量改库存", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A file that parses without error can still yield no rows; that case stops here before
        // any session is started.
        if (items.Count == 0)
        {
            MessageBox.Show(this, "这份货盘里没有找到「编号 + 数量」的有效商品行，请确认选的是客户的发货清单表。", "货盘批量改库存", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Shows at most 8 rows; with 12 items the first 8 are listed and the "…" line is added
        // because 12 > 8.
        var preview = string.Join('\n', items.Take(8).Select(item => $"    {item.Code}　{item.Name}　×{item.Qty}"));
        var confirm = $"货盘解析完成：{parseNote}\n\n预览前 {Math.Min(8, items.Count)} 个：\n{preview}\n{(items.Count > 8 ? "\n    …\n" : "")}" +
            $"\n将按「货号」匹配「{target.Name}」的商品，只修改：\n  · 库存 = 货盘数量\n  · 售卖状态 = 立即上架\n\n确认上传并执行吗？";
        if (MessageBox.Show(this, confirm, "货盘批量改库存 · 确认", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            LogCopy("用户取消了货盘批量改库存（确认框）");
            CopyIdentityText.Text = "已取消货盘批量改库存。";
            return;
        }

        // Set only after every cancel and early-return point above, so the finally block is the
        // only place that clears it.
        copyBulkRunning = true;
        SetCopyBulkButtons(false);
        var window = OpenCopyBulkWindow($"正在准备货盘批量改库存：{target.Name}（{items.Count} 个商品）");
        try
        {
            window.Append(parseNote);
            var view = EnsureBackgroundSession(target);
            window.Append($"正在启动「{target.Name}」的后台会话…");
            // Arguments 30 and 3 go to WarmUpBackgroundAsync unchanged; on failure the window is
            // finished with a login hint and finally still resets the guard.
            if (!await WarmUpBackgroundAsync(view, target.Name, 30, 3))
            {
                FinishCopyBulk(window, "会话未就绪", $"「{target.Name}」的后台会话没有启动成功：已为你打开这家门店，请先登录商家后台，再试一次。");
                return;
            }
            var core = view.Core;
            // view.Core may still be null after a successful warm-up, and every later service call
            // needs a non-null core.
            if (core == null) { FinishCopyBulk(window, "会话未就绪", "门店会话没有就绪，请稍后再试。"); return; }

            window.Append("正在打开商品管理页…");
            if (!await StockService.EnsureMeituanReadyAsync(core, 60))
            {
                FinishCopyBulk(window, "页面未就绪", $"没有打开「{target.Name}」的美团商品管理页：请先登录美团商家后台，再试一次。");
                return;
            }

            // 用美团官方模板（Excel 97-2003 .xls）回填：货号匹配(3) + 库存 + 立即上架(1)
            var templatePath = PalletBatchService.EnsureTemplateFile();
            var safeName = target.Name;
            // Makes the store name usable in a file name, e.g. "A/B店" becomes "A_B店" since '/' is
            // an invalid file-name character.
            foreach (var invalid in Path.GetInvalidFileNameChars()) safeName = safeName.Replace(invalid, '_');
            // The minute-level timestamp keeps runs for the same store in different minutes from
            // sharing a temp path.
            var fileName = $"美团批量修改-{safeName}-{DateTime.Now:yyyyMMdd-HHmm}.xls";
            var tempPath = Path.Combine(Path.GetTempPath(), fileName);
            PalletBatchService.FillTemplate(templatePath, items, tempPath);
            window.Append($"已生成美团批量修改模板：{items.Count} 行（货号匹配 + 库存 + 立即上架）");

            window.BeginTask($"正在上传货盘到「{target.Name}」（{items.Count} 个商品）", items.Count);
            var result = await PalletBatchService.UploadAndCheckAsync(core, target.Id, tempPath, fileName,
                message => window.Append(message), () => copyBulkCancelRequested);
            // Deletes the temp file after the upload returns, whatever the result; a failed delete
            // is swallowed so it cannot replace the upload outcome with an exception.
            try { File.Delete(tempPath); } catch { }

            // Cancelled and failed uploads end here, before SubmitAsync, so nothing is submitted
            // for this task.
            if (result.Cancelled) { FinishCopyBulk(window, "已取消", "这次货盘批量修改已取消，店铺里的商品没有改动。"); return; }
            if (!result.Ok) { FinishCopyBulk(window, "失败", result.Message); return; }

            // 校验没返回未匹配货号时 → 用「模板商品数 − 匹配到商品数」补推出未匹配数量
            var unmatched = PalletBatchService.ResolveMissed(result.Identified, result.Matched, result.Missed);
            var missedCodesText = result.MissedCodes.Count > 0
                ? string.Join("、", result.MissedCodes.Take(20)) + (result.MissedCodes.Count > 20 ? "…" : "")
                : "";
            // The unmatched count goes to the progress window and the log here, and is repeated in
            // the activity prompt and the final summary.
            if (unmatched > 0)
            {
                // 先把详情推进执行中弹窗，确认弹窗不作为唯一信息源
                var missedDetail = missedCodesText.Length > 0 ? "：" + missedCodesText : "（平台未返回货号明细）";
                window.Append($"平台未匹配 {unmatched} 个商品{missedDetail}");
                LogCopy($"货盘未匹配 {unmatched} 个" + (result.MissedCodes.Count > 0 ? "：" + string.Join(",", result.MissedCodes) : ""));
            }

            // 有商品正在活动时弹确认框
            int dealType = 2;
            // dealType stays 2 when no uploaded item is in an activity, so no prompt appears and
            // submission uses the keep-activity mode.
            if (result.InActivity > 0)
            {
                // The same matched and in-activity counts are computed both ways, so the prompt
                // can show the expected update count for each choice.
                var savedCount = PalletBatchService.EffectiveUpdateCount(result.Matched, result.InActivity, true);
                var overwriteCount = PalletBatchService.EffectiveUpdateCount(result.Matched, result.InActivity, false);
                var badPart = unmatched > 0
                    ? $"未匹配 {unmatched} 个" + (missedCodesText.Length > 0 ? "：" + missedCodesText : "（明细未返回）")
                    : $"未匹配 0 个";
                var choice = MessageBox.Show(this,
                    $"平台校验完成：识别 {result.Identified} 个，匹配 {result.Matched} 个，{badPart}\n\n" +
                    $"其中 {result.InActivity} 个商品正在参与平台活动：\n" +
                    $"　确定 = 优先保留活动，预计只更新 {savedCount} 个\n" +
                    $"　取消 = 强制更新，预计更新 {overwriteCount} 个，但活动会下线或调整",
                    "货盘批量改库存 · 活动冲突", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                // OK maps to 2 (keep activities, fewer updates) and Cancel or closing the box maps
                // to 1 (force update).
                dealType = choice == MessageBoxResult.OK ? 2 : 1;
            }

            window.Append("正在提交执行（活动处理方式：" + (dealType == 2 ? "优先保留活动" : "活动可能下线") + "）…");
            var (submitOk, submitMessage, submitBody) = await PalletBatchService.SubmitAsync(core, target.Id, result.TaskId, dealType);
            // The response body is clipped to 200 characters so a long server reply stays readable
            // in the final message.
            if (!submitOk) { FinishCopyBulk(window, "提交失败", "提交没有成功：" + submitMessage + "｜" + StockService.Clip(submitBody, 200)); return; }

            // The boolean tells the summary whether activities were kept, matching the dealType
            // sent to SubmitAsync.
            var summary = PalletBatchService.BuildResultSummary(result, dealType == 2);
            LogCopy($"货盘批量改库存完成：{target.Name}｜{summary}");
            if (result.MissUrl.Length > 0) LogCopy("未匹配明细下载：" + result.MissUrl);
            var unmatchedPart = unmatched > 0
                ? $"\n未匹配 {unmatched} 个" + (missedCodesText.Length > 0 ? "：" + missedCodesText : "，平台未返回货号明细")
                : "";
            FinishCopyBulk(window, "执行完成", $"「{target.Name}」货盘批量改库存完成：{summary}。{unmatchedPart}");
        }
        catch (Exception ex)
        {
            AppLog.Write("货盘批量改库存失败", ex);
            // Any exception after the guard was set lands here; the message states that parts
            // already submitted are not rolled back.
            FinishCopyBulk(window, "执行出错", "出错详情见日志；已经提交的部分不会回退。");
        }
        finally
        {
            // Runs on every exit from the try, including the early returns, so the guard and the
            // buttons are always restored.
            copyBulkRunning = false;
            SetCopyBulkButtons(true);
        }
    }
}
