/*
 * Turns pasted or imported stock lines into a per-SKU write plan and writes it to the store that
 * is currently loaded, marking each row as it goes. RunBatchStockAsync parses the batch box
 * against stockRows and hands a list of (row, next) pairs to ApplyPlanAsync. ApplyPlanAsync locks
 * the store, confirms with the user, writes each item through StockService, and records the
 * successes in lastStockApplied and in a JSON history file. UndoStockAsync replays that list with
 * the old values, and RunMultiStoreBatchAsync loads each store in turn before running the
 * single-store batch. The stockBusy flag, the batch box text, stockRows and stockResultRows are
 * state that all these paths share.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace Norvetra;

public partial class MainWindow
{
    private async Task RunBatchStockAsync()
    {
        if (stockBusy) { StockHint("正在执行，请稍候…"); return; }
        if (stockLoadedStore == null) { StockHint("请先点「加载商品」把门店商品读出来。"); return; }
        var lines = (StockBatchBox.Text ?? "").Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
        if (lines.Count == 0) { StockHint("请在批量框里粘贴内容，每行「货架号 数量」。"); return; }
        // A line whose number has no sign and no third cell containing 设 uses the mode chosen in
        // the UI. For example, "A12 -3" forces decrease by 3, and "A12 10 设" forces set to 10.
        var defaultMode = StockModeBox.SelectedIndex; // 0 增加 1 减少 2 设为
        var plan = new List<(StockRow row, long next)>();
        // 同一规格被批量框写了两次时只执行最后一次，用下标表保持首次出现的位置。
        var planIndex = new Dictionary<string, int>();
        // Collects whole lines that failed to split or parse, and bare shelf numbers that matched
        // no row, so the log can show both kinds.
        var unmatched = new List<string>();
        foreach (var line in lines)
        {
            // Tabs, ASCII commas and full-width commas all count as separators, so "A12,5",
            // "A12\t5" and "A12 5" parse the same way.
            var cells = line.Replace("\t", " ").Replace(",", " ").Replace("，", " ")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (cells.Length < 2) { unmatched.Add(line); continue; }
            var shelf = cells[0].Trim();
            var numText = cells[1].Trim();
            var mode = defaultMode;
            if (numText.StartsWith('+')) { mode = 0; numText = numText[1..]; }
            else if (numText.StartsWith('-')) { mode = 1; numText = numText.TrimStart('-'); }
            else if (cells.Length > 2 && cells[2].Contains('设')) { mode = 2; }
            if (!long.TryParse(numText, out var value)) { unmatched.Add(line); continue; }
            // Shelf numbers match without regard to case, and one shelf can hit several SKU rows.
            // Each row hit gets its own plan entry with the same amount and mode.
            var hits = stockRows.Where(row => string.Equals(row.ShelfNo, shelf, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count == 0) { unmatched.Add(shelf); continue; }
            foreach (var hit in hits)
            {
                // Each entry is computed from hit.Stock, the row's current working stock, and
                // never from an earlier line's result. With stock 10, "A1 +2" followed by "A1 5 设"
                // leaves the entry at 5, not 12, and it stays at the position of the first line.
                var entry = (hit, NextStock(hit.Stock, value, mode));
                var key = StockRowKey(hit);
                if (planIndex.TryGetValue(key, out var existing)) plan[existing] = entry;
                else { planIndex[key] = plan.Count; plan.Add(entry); }
            }
        }
        // Only the first 20 unmatched items go into the log, which keeps a long failed paste from
        // flooding the list.
        if (unmatched.Count > 0) StockLog("没有匹配到：" + string.Join('、', unmatched.Take(20)));
        if (plan.Count == 0) { StockHint("没有可执行的货架号，请检查输入。"); return; }
        StockLog($"批量执行：{lines.Count} 行，命中 {plan.Count} 个规格");
        await ApplyPlanAsync(plan);
    }

    /// <summary>真正写入。每写一个商品立刻在表格里标记成功/失败，中断也不丢掉已经做完的结果。</summary>
    private async Task ApplyPlanAsync(List<(StockRow row, long next)> plan, bool skipConfirm = false)
    {
        // 执行前锁定门店：期间用户在左边切换门店不应牵动这次写入。
        var store = stockLoadedStore;
        // store is captured before any await, so every write in this run goes to the same store
        // even if stockLoadedStore changes while it runs.
        if (store == null) { StockHint("请先点「加载商品」。"); return; }
        if (plan.Count == 0) { StockHint("没有可执行的内容。"); return; }
        var browser = EnsureBackgroundSession(store);
        var core = browser.Core;
        if (core == null) { StockHint("门店会话没有就绪，请稍后再试。"); return; }
        var dryRun = StockDryRunCheck.IsChecked == true;
        // Dry runs skip restoring the session because they never call the platform.
        if (!dryRun) await EnsureStoreSessionAsync(store, browser, restoreIfNeeded: true);
        // 真的要改库存就先问一次，避免误触（界面自测显式跳过确认）。
        if (!dryRun && !skipConfirm && Environment.GetEnvironmentVariable("NORVETRA_SMOKE_STOCKUI") != "1" &&
            Environment.GetEnvironmentVariable("NORVETRA_SMOKE_SKIP_CONFIRM") != "1"
            && !await ConfirmStockPlanAsync(plan)) { StockHint("已取消本次库存修改，没有任何写入。"); StockLog("用户取消了本次执行"); return; }
        // This busy check comes after the confirm dialog because the wait for the user's answer is
        // await-free but modal. The flag is set only once the run is really starting, and the
        // finally block always clears it.
        if (stockBusy) { StockHint("正在执行，请稍候…"); return; }
        stockBusy = true;
        SetStockBusyButtons(false);
        var success = 0; var failed = 0; var pageRecovered = false; string? interrupted = null;
        var applied = new List<(StockRow row, long before, long after)>();
        try
        {
            // 写入前确认「商品列表写入页」就绪。
            if (!dryRun && store.Platform == "美团")
            {
                StockHint("正在确认美团商品列表写入页…");
                StockLog("正在确认商品列表写入页就绪…");
                if (!await StockService.EnsureMeituanStockWriteReadyAsync(core, 60))
                { interrupted = "商品列表写入页没有就绪，本次没有写入任何库存。请点「加载商品」后重试。";
                  StockHint("写入未开始：" + interrupted); StockLog("写入未开始：商品列表写入页没有就绪"); return; }
            }
            foreach (var item in plan)
            {
                var row = item.row; var next = item.next;
                // A dry run shows the planned value in the result table through UpdateStockRow,
                // then puts the working stock back to row.Stock. A later batch therefore still
                // computes from the platform's real value.
                if (dryRun) { success++; UpdateStockRow(row, next, "试运行", $"计划 {row.Stock} → {next}"); SetWorkingStock(StockRowKey(row), row.Stock); continue; }
                (bool ok, string message, string raw) result;
                if (store.Platform == "美团")
                    result = await StockService.SaveMeituanStockAsync(core, store.Id, row.SkuId, next);
                else
                    result = await StockService.SaveElemeStockAsync(core, stockElemeSeller!, stockElemeStore!, row.ProductId, row.SkuId, next);
                // 列表写入页失效时自动重新打开一次，再重试当前商品。
                if (!result.ok && store.Platform == "美团" && !pageRecovered &&
                    StockService.IsMeituanPageUnavailable(result.message))
                {
                    pageRecovered = true;
                    StockHint("商品列表写入页已失效，正在自动重新打开并重试…");
                    StockLog("商品列表写入页已失效，正在自动恢复后重试当前商品…");
                    if (await StockService.EnsureMeituanStockWriteReadyAsync(core, 60))
                        result = await StockService.SaveMeituanStockAsync(core, store.Id, row.SkuId, next);
                }
                // The note falls back to the raw response when the message is blank, and is
                // clipped to 200 characters for display.
                var note = StockService.Clip(string.IsNullOrWhiteSpace(result.message) ? result.raw : result.message, 200);
                // row.Stock is recorded as the value before the write. UndoStockAsync later writes
                // these values back.
                if (result.ok) { success++; applied.Add((row, row.Stock, next)); UpdateStockRow(row, next, "成功", note); StockLog($"货架号 {row.ShelfNo}：{row.Stock} → {next} 成功"); }
                else
                {
                    failed++;
                    UpdateStockRow(row, next, "失败", note);
                    // As after a dry run, the platform still holds row.Stock, so the working row
                    // goes back to it and the next batch computes from that.
                    SetWorkingStock(StockRowKey(row), row.Stock);
                    StockLog($"货架号 {row.ShelfNo}：写入失败（{note}）");
                    // 写入页「不可用」是整页状态：自动恢复过一次仍不可用就立即停。
                    if (store.Platform == "美团" && StockService.IsMeituanPageUnavailable(result.message))
                    {
                        interrupted = "商品列表写入页自动恢复一次后仍不可用，剩余商品没有继续写入。";
                        StockHint("写入已暂停：" + interrupted); StockLog("写入已暂停：商品列表写入页自动恢复失败，剩余商品未执行"); break;
                    }
                    // 返回登录页（被风控/会话失效）：再继续也只会一路失败，立即停。
                    if (StockService.LooksLikeHtml(result.raw) && failed >= 2)
                    {
                        StockHint("写入中断：门店后台登录态失效或被风控拦截（返回的是登录页面）。请点「加载商品」重新加载后再执行。");
                        StockLog("写入中断：门店后台登录态失效，请重新加载商品后重试。");
                        interrupted = "门店后台登录态失效或被风控拦截。"; break;
                    }
                }
                // Real writes are spaced 150 ms apart. Dry-run items have already continued above
                // and are not delayed.
                await Task.Delay(150);
            }
            // lastStockApplied is replaced only when at least one real write succeeded. A run with
            // no successes leaves the previous undo batch in place.
            if (!dryRun && applied.Count > 0) { lastStockApplied = applied; AppendStockHistory(store, applied); }
            if (interrupted != null) StockHint($"执行中断：成功 {success}，失败 {failed}。{interrupted}");
            else StockHint($"执行完成：成功 {success}，失败 {failed}{(dryRun ? "（试运行，没有写入）" : "")}");
        }
        catch (Exception ex) { StockHint("执行出错：" + ex.Message); AppLog.Write("库存管理写入失败", ex); }
        finally { stockBusy = false; SetStockBusyButtons(true); }
    }

    /// <summary>批量执行前的确认框：写明条数、前几行样例、数据新鲜度。</summary>
    private Task<bool> ConfirmStockPlanAsync(List<(StockRow row, long next)> plan)
    {
        // If the data was never loaded, the age counts as 0 minutes, so no freshness warning
        // appears. The warning shows only when the data is more than 30 minutes old.
        var minutes = stockLoadedAt == null ? 0 : (DateTime.Now - stockLoadedAt.Value).TotalMinutes;
        var sample = plan.Take(10).Select(item =>
            $"　{item.row.ShelfNo}　{item.row.ProductName}{(item.row.Spec.Length > 0 ? "（" + item.row.Spec + "）" : "")}　{item.row.Stock} → {item.next}").ToList();
        var lines = new List<string> { $"本次将写入 {plan.Count} 个规格：", string.Join('\n', sample) };
        // For example, a plan of 14 items lists 10 sample rows and adds a line saying the other 4
        // follow the same rule.
        if (plan.Count > sample.Count) lines.Add($"　…… 其余 {plan.Count - sample.Count} 个规格按同样规则处理");
        if (minutes > 30) lines.Add($"\n注意：商品数据是 {minutes:0} 分钟前加载的，平台库存可能已经变化，建议重新点「加载商品」后再执行。");
        lines.Add("\n确认执行这次库存修改吗？");
        // The modal MessageBox blocks until the user answers, and the result is wrapped in a
        // completed Task to fit the async call site.
        return Task.FromResult(MessageBox.Show(this, string.Join('\n', lines), "库存修改确认",
            MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK);
    }

    private void UndoStock_Click(object sender, RoutedEventArgs e) => UndoStockAsync();

    /// <summary>撤销上一次「成功写入」的批次：把涉及的规格库存还原为写入前的值。</summary>
    private async Task UndoStockAsync()
    {
        if (stockBusy) { StockHint("正在执行，请稍候…"); return; }
        if (lastStockApplied.Count == 0) { StockHint("还没有可撤销的库存修改（只有真正写入成功的批次才可以撤销）。"); return; }
        if (stockLoadedStore == null) { StockHint("请先点「加载商品」把门店商品读出来。"); return; }
        // Each undo item pairs the row with its pre-write stock, so the write sets that value
        // exactly rather than adding or subtracting.
        var plan = lastStockApplied.Select(item => (item.row, item.before)).ToList();
        StockLog($"撤销上一次修改：{plan.Count} 个规格还原回原库存");
        lastStockApplied = []; // 避免连点撤销把前一批再覆盖回去
        // The confirm dialog is skipped, but the dry-run checkbox still applies. With it ticked,
        // the undo only previews the change, and the batch has already been cleared.
        await ApplyPlanAsync(plan, skipConfirm: true);
    }

    // ---------- 结果 / 日志 ----------

    private void ExportStock_Click(object sender, RoutedEventArgs e)
    {
        if (stockResultRows.Count == 0) { StockHint("还没有库存数据，请先点「加载商品」。"); return; }
        // The default file name carries the loaded store's name, or a fixed fallback when no store
        // is loaded, plus a timestamp down to the minute.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "导出库存结果",
            FileName = $"美宝库存_{stockLoadedStore?.Name ?? "门店"}_{DateTime.Now:yyyyMMdd_HHmm}.csv",
            Filter = "CSV 文件|*.csv"
        };
        if (dialog.ShowDialog() != true) return;
        try { ExportStockResults(dialog.FileName); }
        catch (Exception ex) { AppLog.Write("导出库存结果失败", ex); StockHint("导出失败：" + ex.Message); return; }
        MessageBox.Show("导出完成。", "evbedor");
    }

    // ---------- 本地辅助 ----------

    private string ExportStockResults(string path)
    {
        var lines = new List<string> { "货架号,商品名称,规格,原库存,新库存,结果,说明" };
        foreach (var row in stockResultRows)
            lines.Add(Csv(row.ShelfNo, row.ProductName, row.Spec, row.Before.ToString(), row.After.ToString(), row.Result, row.Note));
        // UTF8Encoding(true) writes a byte-order mark at the start of the file. The same applies
        // to the history export below.
        File.WriteAllLines(path, lines, new System.Text.UTF8Encoding(true));
        StockLog($"已导出 {stockResultRows.Count} 行库存结果到 {path}");
        return path;
    }

    /// <summary>规格的组合键：商品 ID、SKU ID 和货架号。多个规格共用一个 SKU ID 时，
    /// 只按 SKU ID 更新会把它们同时改写，所以写入后的同步都按组合键匹配。</summary>
    private static string StockRowKey(StockRow row) => row.ProductId + "\u0001" + row.SkuId + "\u0001" + row.ShelfNo;

    private void UpdateStockRow(StockRow row, long next, string result, string note)
    {
        var key = StockRowKey(row);
        for (var i = 0; i < stockResultRows.Count; i++)
        {
            var x = stockResultRows[i];
            // Result rows are matched on all three key parts plus Spec, using ordinal comparison
            // with null treated as empty. Every matching row is updated, not just the first.
            if (SameText(x.ProductId, row.ProductId) && SameText(x.SkuId, row.SkuId) && SameText(x.ShelfNo, row.ShelfNo) && SameText(x.Spec, row.Spec))
                stockResultRows[i] = x with { After = next, Result = result, Note = note };
        }
        // The working rows are then matched by StockRowKey only, without Spec, using exact string
        // equality.
        SetWorkingStock(key, next);
    }

    private static bool SameText(string? left, string? right) => string.Equals(left ?? "", right ?? "", StringComparison.Ordinal);

    private void SetWorkingStock(string key, long stock)
    {
        for (var i = 0; i < stockRows.Count; i++)
            if (StockRowKey(stockRows[i]) == key) stockRows[i] = stockRows[i] with { Stock = stock };
    }

    /// <summary>
    /// The result is clamped at zero. With current 5 and amount 8, decrease gives -3, which becomes
    /// 0; set gives 8; increase gives 13.
    /// </summary>
    private static long NextStock(long current, long amount, int mode) =>
        Math.Max(0, mode switch { 1 => current - amount, 0 => current + amount, _ => amount });

    private static string ModeText(int mode) => mode == 1 ? "减少" : mode == 0 ? "增加" : "设为";

    private void StockLog(string message)
    {
        // The null check covers calls made before the XAML controls exist.
        if (StockLogList == null) return;
        // The newest entry goes on top and the list is trimmed to 300 entries. Every message is
        // also written to the app log.
        StockLogList.Items.Insert(0, $"{DateTime.Now:HH:mm:ss}  {message}");
        while (StockLogList.Items.Count > 300) StockLogList.Items.RemoveAt(StockLogList.Items.Count - 1);
        AppLog.Write("库存管理：" + message);
    }

    private void StockHint(string message)
    {
        if (StockHintText != null) StockHintText.Text = message;
    }

    // ---------- 库存变动历史（每次真正写入成功后追加一批记录到磁盘） ----------

    private static string StockHistoryFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvetra", "Data", "stock-history.json");

    /// <summary>把一批成功写入记到历史里（只保留最近 5000 条）。</summary>
    private void AppendStockHistory(Store store, List<(StockRow row, long before, long after)> applied)
    {
        try
        {
            // The existing history is read back in full, extended, and rewritten as one JSON
            // array. All entries in a batch share one timestamp.
            var list = LoadStockHistory();
            var at = DateTime.Now;
            foreach (var (row, before, after) in applied)
                list.Add(new StockHistoryEntry(at, store.Name, store.Platform, row.ShelfNo, row.ProductName, row.Spec, before, after));
            // Only the newest StockHistoryLimit entries are kept, dropped from the front because
            // entries are appended in time order.
            if (list.Count > StockHistoryLimit) list = list.Skip(list.Count - StockHistoryLimit).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(StockHistoryFile)!);
            File.WriteAllText(StockHistoryFile, JsonSerializer.Serialize(list));
        }
        catch (Exception ex) { AppLog.WriteDebug("库存变动历史写入失败：" + ex.Message); }
    }

    private List<StockHistoryEntry> LoadStockHistory()
    {
        try
        {
            // A missing file, JSON that deserializes to null, and any read or parse error all give
            // an empty list.
            if (!File.Exists(StockHistoryFile)) return [];
            return JsonSerializer.Deserialize<List<StockHistoryEntry>>(File.ReadAllText(StockHistoryFile)) ?? [];
        }
        catch (Exception ex) { AppLog.WriteDebug("库存变动历史读取失败：" + ex.Message); return []; }
    }

    private void StockHistory_Click(object sender, RoutedEventArgs e)
    {
        var all = LoadStockHistory();
        if (all.Count == 0) { StockHint("还没有库存变动历史（只有真正写入成功的记录才会进历史）。"); return; }
        // Today's count compares calendar dates in local time. The most recent entry is the last
        // one, because entries are appended.
        var today = all.Count(item => item.At.Date == DateTime.Today);
        var last = all[^1];
        if (MessageBox.Show(this,
                $"共 {all.Count} 条库存变动记录，其中今天 {today} 条。\n" +
                $"最近一次：{last.At:yyyy-MM-dd HH:mm}　{last.StoreName}　货架号 {last.ShelfNo}　{last.Before} → {last.After}\n\n要导出成 CSV 文件吗？",
                "库存变动历史", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "导出库存变动历史",
            FileName = $"库存变动历史_{DateTime.Now:yyyyMMdd_HHmm}.csv",
            Filter = "CSV 文件|*.csv"
        };
        if (dialog.ShowDialog() != true) return;
        var lines = new List<string> { "时间,门店,平台,货架号,商品名称,规格,原库存,新库存" };
        foreach (var item in all)
            lines.Add(Csv(item.At.ToString("yyyy-MM-dd HH:mm:ss"), item.StoreName, item.Platform, item.ShelfNo, item.ProductName, item.Spec, item.Before.ToString(), item.After.ToString()));
        try { File.WriteAllLines(dialog.FileName, lines, new System.Text.UTF8Encoding(true)); }
        catch (Exception ex) { AppLog.Write("导出库存变动历史失败", ex); StockHint("导出失败：" + ex.Message); return; }
        StockLog($"已导出 {all.Count} 条库存变动历史到 {dialog.FileName}");
        MessageBox.Show(this, "导出完成。", "evbedor");
    }

    // ---------- 导入商品库存 CSV 到批量框 ----------

    private void StockImportCsv_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "导入库存 CSV",
            Filter = "CSV 文件|*.csv|文本文件|*.txt|所有文件|*.*"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // The file is read as UTF-8. Each usable CSV row becomes one line in the batch box,
            // and rows with a store column get the 门店= prefix used by the multi-store format.
            var rows = ConvertStockCsv(File.ReadAllLines(dialog.FileName, System.Text.Encoding.UTF8), out var skipped, out var withStore);
            if (rows.Count == 0)
            {
                StockHint($"CSV 里没有可用的库存行（跳过 {skipped} 行）。列顺序应为：货架号,数量[,增加/减少/设为][,门店]");
                return;
            }
            StockBatchBox.Text = string.Join(Environment.NewLine, rows);
            StockLog($"已从 {Path.GetFileName(dialog.FileName)} 导入 {rows.Count} 行到批量框（跳过 {skipped} 行）{(withStore > 0 ? "，将按门店依次执行" : "")}");
            StockHint(withStore > 0 ? $"已导入 {rows.Count} 行（{withStore} 行带门店），点「批量执行」会按门店依次加载并写入。" : $"已导入 {rows.Count} 行，点「批量执行」即可写入。");
        }
        catch (Exception ex) { AppLog.Write("导入库存 CSV 失败", ex); StockHint("导入失败：" + ex.Message); }
    }

    /// <summary>把用户的库存 CSV（货架号,数量[,方式][,门店]）转成批量框的输入格式。</summary>
    public static List<string> ConvertStockCsv(IEnumerable<string> lines, out int skipped, out int withStore)
    {
        var result = new List<string>();
        skipped = 0;
        withStore = 0;
        foreach (var raw in lines)
        {
            var cells = SplitCsv(raw);
            // A row is skipped when it is blank, has an empty first cell, or has a second cell
            // that is not an integer once outer + and - are trimmed. A header row therefore drops
            // out on its own.
            if (cells.Count == 0 || cells[0].Length == 0) { skipped++; continue; }
            if (!long.TryParse(cells.Count > 1 ? cells[1].Trim().Trim('+', '-') : "", out _)) { skipped++; continue; }
            var shelf = cells[0].Trim();
            var amount = cells[1].Trim();
            var mode = cells.Count > 2 ? cells[2].Trim() : "";
            var store = cells.Count > 3 ? cells[3].Trim() : "";
            var number = amount.TrimStart('+', '-');
            if (number.Length == 0) { skipped++; continue; }
            // The mode column wins over the sign. "A1,5,减少" becomes "A1 -5" and "A1,5,设为" becomes
            // "A1 5 设". With no mode column, the amount is kept as written, sign included.
            var line = mode.Contains('设') ? $"{shelf} {number} 设" : mode.Contains('减') ? $"{shelf} -{number}" : mode.Contains('增') ? $"{shelf} +{number}" : $"{shelf} {amount}";
            // For example, "A1,5,增加,东店" becomes "门店=东店|A1 +5" and counts toward withStore.
            if (store.Length > 0) { line = $"门店={store}|{line}"; withStore++; }
            result.Add(line);
        }
        return result;
    }

    /// <summary>解析「多门店批量」格式。一行一条：</summary>
    /// <remarks>门店=门店关键词|货架号 数量[ 方式]　　#开头的行忽略。返回门店→行 的分组。</remarks>
    public static Dictionary<string, List<string>> ParseMultiStoreBatch(string text, out List<string> bad)
    {
        // Store keywords are grouped without regard to case, so 门店=abc and 门店=ABC go into one
        // group, in the order each keyword first appears.
        var groups = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        bad = [];
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // Lines starting with # are ignored quietly. Any other line without the 门店= prefix is
            // reported as bad.
            if (!line.StartsWith("门店=", StringComparison.Ordinal)) { if (!line.StartsWith("#")) bad.Add(line); continue; }
            // The prefix 门店= is three characters, so rest starts right after the equals sign.
            var rest = line[3..];
            var bar = rest.IndexOf('|');
            // A bar at index 0 means the store part is empty, and a bar at the last index means
            // the row part is empty. Both cases are rejected before slicing.
            if (bar <= 0 || bar >= rest.Length - 1) { bad.Add(line); continue; }
            var store = rest[..bar].Trim();
            var row = rest[(bar + 1)..].Trim();
            if (store.Length == 0 || row.Length == 0) { bad.Add(line); continue; }
            if (!groups.TryGetValue(store, out var rows)) groups[store] = rows = [];
            rows.Add(row);
        }
        return groups;
    }

    /// <summary>按「门店=…|货架号 数量」分组，逐家门店加载商品后执行。</summary>
    private async Task RunMultiStoreBatchAsync()
    {
        if (stockBusy) { StockHint("正在执行，请稍候…"); return; }
        var groups = ParseMultiStoreBatch(StockBatchBox.Text ?? "", out var bad);
        if (bad.Count > 0) StockLog($"忽略 {bad.Count} 行（格式应为「门店=关键词|货架号 数量」）：" + string.Join('、', bad.Take(5)));
        if (groups.Count == 0) { StockHint("多门店批量格式：每行「门店=门店关键词|货架号 数量」"); return; }
        var total = groups.Sum(pair => pair.Value.Count);
        var dryRun = StockDryRunCheck.IsChecked == true;
        var summary = string.Join('\n', groups.Select(pair => $"　{pair.Key}：{pair.Value.Count} 行"));
        if (!dryRun)
        {
            // The dialog lists each store keyword with its line count, and only real runs ask
            // here.
            if (MessageBox.Show(this, $"即将按 {groups.Count} 家门店依次执行库存修改：\n{summary}\n\n每家门店都会先加载商品再逐行写入{(dryRun ? "（当前是试运行，不会真正写入）" : "")}。\n确认开始吗？",
                    "多门店批量执行", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            { StockLog("用户取消了多门店批量执行"); return; }
        }
        var done = 0;
        foreach (var pair in groups)
        {
            var store = FindStockStore(pair.Key);
            if (store == null) { StockLog($"没有匹配到门店「{pair.Key}」，跳过 {pair.Value.Count} 行"); continue; }
            done++;
            StockLog($"【{done}/{groups.Count}】门店 {store.Name}：准备写入 {pair.Value.Count} 行");
            // The store must be selected and its products loaded before the batch runs, because
            // RunBatchStockAsync matches against the stockRows that this load fills. A null
            // stockLoadedStore afterwards is treated as a failed load.
            SelectStockStore(store);
            await LoadStockProductsAsync();
            if (stockLoadedStore == null) { StockLog($"门店 {store.Name} 商品加载失败，跳过这家门店"); continue; }
            // The batch box is overwritten with this store's rows, so after the loop it holds the
            // rows of the last store that loaded.
            StockBatchBox.Text = string.Join(Environment.NewLine, pair.Value);
            await RunBatchStockAsync();
        }
        StockHint($"多门店批量执行结束：{groups.Count} 家门店、{total} 行");
        StockLog($"多门店批量执行结束：{groups.Count} 家门店、{total} 行");
    }

    private static List<string> SplitCsv(string line)
    {
        var cells = new List<string>();
        if (string.IsNullOrWhiteSpace(line)) return cells;
        // A tab anywhere makes tab the delimiter. Otherwise semicolon is used only if the line has
        // no comma, and comma is used in all other cases.
        var delimiter = line.Contains('\t') ? '\t' : (line.Contains(';') && !line.Contains(',') ? ';' : ',');
        var current = new System.Text.StringBuilder();
        var quoted = false;
        foreach (var ch in line)
        {
            // Quote characters toggle quoted mode and are dropped, so a delimiter inside quotes
            // stays part of the cell.
            if (ch == '"') { quoted = !quoted; continue; }
            if (ch == delimiter && !quoted) { cells.Add(current.ToString()); current.Clear(); }
            else current.Append(ch);
        }
        // The last cell is added after the loop, so "A1,5," gives three cells, the last one empty.
        cells.Add(current.ToString());
        return cells.Select(cell => cell.Trim()).ToList();
    }
}
