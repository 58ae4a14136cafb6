/*
 * Runs a diagnostic pass against one store's stock and reports every step through ReportLine. It
 * picks a store, opens a background browser session under a derived profile and checks the login,
 * then branches on the store's platform. Non-"美团" stores get a shop read and a stock scan, raw
 * item pages are dumped to a temp folder, and the window's batch stock write can optionally be
 * driven and then reverted. "美团" stores get a raw list fetch and a scan, and environment variables
 * can enable same-value saves, a +1 bump with restore, or an injected page script that finds and
 * calls a write function. Any exception ends the run with an "error=" line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Norvetra;

public partial class MainWindow
{
    private sealed partial class StockScanSmoke
    {
        /// <summary>
        /// An empty pick selects context.scanFallback directly; tail is only appended to the
        /// per-store profile key, and is ignored when the environment key override is set.
        /// </summary>
        internal async Task RunStockSmokeAsync(string pick, string tail)
        {
            // The first store in list order matching either way wins: an exact Id, or a Name
            // containing pick case-insensitively. For example, pick "gate" matches Name
            // "Northgate". No match falls back to scanFallback rather than failing.
            Store store = pick.Length <= 0
                ? context.scanFallback
                : (context.window.stores.FirstOrDefault(item => item.Id == pick || item.Name.Contains(pick, StringComparison.OrdinalIgnoreCase)) ?? context.scanFallback);
            string smokeKey = Environment.GetEnvironmentVariable("NORVETRA_SMOKE_STOCK_KEY") ?? "";
            // A non-empty NORVETRA_SMOKE_STOCK_KEY overrides the profile key. Without it, each
            // store gets its own "stockscan-" + Id + tail profile, e.g. Id "S1" with tail "-t"
            // gives "stockscan-S1-t".
            string profileKey = smokeKey.Length > 0 ? smokeKey : "stockscan-" + store.Id + tail;
            // The record copy carries the chosen profile key into the browser session calls, while
            // store keeps its original ProfileKey and is used for Id and Platform below.
            Store session = store with { ProfileKey = profileKey };
            // token and key are reported only as present or absent, so their values never reach
            // the report.
            ReportLine($"store={store.Name}|{store.Platform}|{store.Id}|profile={session.ProfileKey}|token={!string.IsNullOrWhiteSpace(context.window.currentToken)}|key={!(context.window.sessionSyncKey == null)}");
            try
            {
                // Warm-up, session restore and the login check only log their booleans; a false
                // result does not stop the run, and only a null Core below does.
                var browser = context.window.EnsureBackgroundSession(session);
                bool ok = await context.window.WarmUpBackgroundAsync(browser, session.Name, 30, 3);
                ReportLine("warmup=" + ok);
                ok = await context.window.EnsureStoreSessionAsync(session, browser, true, false);
                ReportLine("restore=" + ok);
                ok = await browser.HasMerchantSessionAsync(30);
                ReportLine("loggedIn=" + ok);
                var core = browser.Core;
                // Every scan, fetch and eval below needs Core, so nothing further can run without
                // it.
                if (core == null)
                {
                    ReportLine("core=null");
                    return;
                }

                // Any platform string other than exactly "美团" takes this branch, including empty
                // or unknown values.
                if (store.Platform != "美团")
                {
                    var copy = new ElemeCopyService(browser, browser);
                    ok = await copy.ReadShopAsync(browser, true);
                    ReportLine("shop=" + ok);
                    // An empty source store id ends the run silently after the shop= line,
                    // whatever ReadShopAsync returned.
                    if (copy.SourceStoreId.Length == 0)
                    {
                        return;
                    }

                    StockScan scan = await StockService.ScanElemeAsync(core, copy.SourceSellerId, copy.SourceStoreId, 30);
                    ReportLine($"scan ok={scan.Ok} total={scan.Total} rows={scan.Rows.Count} msg={scan.Message}");
                    // An empty SkuId still counts as one distinct value. For example, SKUs "", ""
                    // and "A" give emptySku=2 and distinctSku=2.
                    ReportLine($"rowstat emptySku={scan.Rows.Count(r => r.SkuId.Length == 0)} distinctSku={scan.Rows.Select(r => r.SkuId).Distinct().Count()} distinctItem={scan.Rows.Select(r => r.ProductId).Distinct().Count()}");
                    foreach (StockRow row in scan.Rows.Take(40))
                    {
                        ReportLine($"row shelf={row.ShelfNo}|sku={row.SkuId}|item={row.ProductId}|stock={row.Stock}|spec={row.Spec}|{row.ProductName}");
                    }

                    // Each run overwrites page files of the same number in this fixed temp folder,
                    // but pages beyond this run's last page stay from earlier runs.
                    string pageDir = Path.Combine(Path.GetTempPath(), "norvetra-eleme-pages");
                    Directory.CreateDirectory(pageDir);
                    var seen = new HashSet<string>();
                    // The loop requests at most 30 pages of 50 items each, so it can cover up to
                    // 1500 items before stopping on its own.
                    for (int page = 1; page <= 30; page++)
                    {
                        var (success, pageJson, error) = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.item.pagequery", ElemeProductCapture.BuildItemQueryData(copy.SourceSellerId, copy.SourceStoreId, page, 50), true, false, 4);
                        if (!success)
                        {
                            ReportLine($"page{page} fail={error}");
                            break;
                        }
                        // The two-digit format names files page-01.json, page-02.json and so on. A
                        // null response is written as an empty file so the page number still shows
                        // up.
                        File.WriteAllText(Path.Combine(pageDir, $"page-{page:00}.json"), pageJson ?? "");
                        var parsed = ElemeProductCapture.ParseItemPage(pageJson, "", null, "");
                        if (!parsed.Success)
                        {
                            ReportLine($"page{page} parse={parsed.Message}");
                            break;
                        }
                        // seen deduplicates PlatformId across pages, so added counts only ids new
                        // on this page.
                        int before = seen.Count;
                        foreach (Product product in parsed.Items)
                        {
                            seen.Add(product.PlatformId);
                        }
                        ReportLine($"page{page} items={parsed.Items.Count} total={parsed.Total} uniq={seen.Count} added={seen.Count - before}");
                        // Paging stops on an empty page or once the unique ids reach the reported
                        // total. For example, with total=120, page 3 brings seen to 120 and the
                        // loop stops. Ids repeated across pages keep seen below total, so more
                        // pages are fetched up to the 30-page cap.
                        if (parsed.Items.Count == 0 || seen.Count >= parsed.Total)
                        {
                            break;
                        }
                    }
                    ReportLine("probeDir=" + pageDir);

                    // Only the exact value "1" enables this block, which performs real stock
                    // writes through the window's batch path and then writes the original values
                    // back.
                    if (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_STOCKWRITE") == "1")
                    {
                        // The shelf list is comma-separated and trimmed, with blanks dropped; for
                        // example, "A1, ,B2" gives A1 and B2.
                        List<string> shelves = (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_STOCK_SHELF") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(item => item.Trim()).Where(item => item.Length > 0).ToList();
                        var window = context.window;
                        // RunBatchStockAsync works on the window's loaded-store fields and row
                        // lists, so these are pointed at this session and its scan before the
                        // batch runs.
                        window.stockLoadedStore = session;
                        window.stockElemeSeller = copy.SourceSellerId;
                        window.stockElemeStore = copy.SourceStoreId;
                        window.stockLoadedAt = DateTime.Now;
                        window.stockRows.Clear();
                        window.stockResultRows.Clear();
                        window.stockRows.AddRange(scan.Rows);
                        window.RefreshStockResultRows();
                        // Dry run is turned off so the batch really writes. Each shelf becomes one
                        // "+1" line; for example, shelves A1,B2 give "A1 +1" and "B2 +1" on
                        // separate lines.
                        window.StockModeBox.SelectedIndex = 0;
                        window.StockDryRunCheck.IsChecked = false;
                        window.StockBatchBox.Text = string.Join(Environment.NewLine, shelves.Select(item => item + " +1"));
                        // Original stock is keyed by position in stockRows, captured before the
                        // write. Every row on a listed shelf gets its own entry, so a shelf with
                        // two rows yields two entries.
                        Dictionary<int, long> originals = window.stockRows
                            .Select((item, index) => (item, index))
                            .Where(pair => shelves.Contains(pair.item.ShelfNo))
                            .ToDictionary(pair => pair.index, pair => pair.item.Stock);
                        ReportLine("write batch=" + string.Join(",", shelves));
                        await window.RunBatchStockAsync();
                        ReportLine("write hint=" + window.StockHintText.Text);
                        foreach (string line in window.StockLogList.Items.Cast<object>().Take(8).Select(item => item.ToString() ?? ""))
                        {
                            ReportLine("write log " + line);
                        }

                        // A listed shelf's result row counts as changed when After differs from
                        // Before. The count is compared against the number of captured originals.
                        int gridChanged = 0;
                        for (int i = 0; i < window.stockResultRows.Count; i++)
                        {
                            if (shelves.Contains(window.stockResultRows[i].ShelfNo) && window.stockResultRows[i].After != window.stockResultRows[i].Before)
                            {
                                gridChanged++;
                            }
                        }
                        ReportLine($"write gridChanged={gridChanged} expected={originals.Count}");

                        // The lists are refilled from the same scan.Rows, in the same order, so
                        // the positional keys in originals line up with stockRows again.
                        window.stockRows.Clear();
                        window.stockResultRows.Clear();
                        window.stockRows.AddRange(scan.Rows);
                        window.RefreshStockResultRows();
                        var plan = new List<(StockRow, long)>();
                        for (int i = 0; i < window.stockRows.Count; i++)
                        {
                            if (shelves.Contains(window.stockRows[i].ShelfNo))
                            {
                                // Each listed row is restored to its captured value. The fallback
                                // to the row's own Stock gives the same pre-write value, because
                                // the rows come from the unchanged scan.
                                plan.Add((window.stockRows[i], originals.TryGetValue(i, out long stock) ? stock : window.stockRows[i].Stock));
                            }
                        }
                        await window.ApplyPlanAsync(plan, true);
                        ReportLine("restore hint=" + window.StockHintText.Text);
                        foreach (string line in window.StockLogList.Items.Cast<object>().Take(6).Select(item => item.ToString() ?? ""))
                        {
                            ReportLine("restore log " + line);
                        }
                    }
                    // The return keeps this branch from falling through into the 美团 section below.
                    return;
                }

                ok = await StockService.EnsureMeituanReadyAsync(core, 60);
                ReportLine("ready=" + ok);
                // A first page of 50 is fetched directly and its response is logged with line
                // breaks flattened and clipped to 2000 characters, independent of the scan that
                // follows.
                string body = ProductCapture.BuildListBody(store.Id, 1, 50);
                string head = await StockService.PageFetchAsync(core, "/reuse/sc/product/retail/r/searchListPageNew?yodaReady=h5&csecplatform=4&csecversion=4.3.0", body, 30);
                ReportLine("plainHead=" + StockService.Clip(head.Replace('\r', ' ').Replace('\n', ' '), 2000));
                StockScan meituanScan = await StockService.ScanMeituanAsync(core, store.Id, 30);
                ReportLine($"scan ok={meituanScan.Ok} total={meituanScan.Total} rows={meituanScan.Rows.Count} msg={meituanScan.Message}");
                // A null Raw is logged as empty. Flattening line breaks keeps each report entry on
                // one line.
                ReportLine("raw=" + StockService.Clip((meituanScan.Raw ?? "").Replace('\r', ' ').Replace('\n', ' '), 4000));
                foreach (StockRow row in meituanScan.Rows.Take(5))
                {
                    ReportLine($"row shelf={row.ShelfNo}|sku={row.SkuId}|stock={row.Stock}|{row.ProductName}");
                }
                ReportLine($"rowstat emptySku={meituanScan.Rows.Count(r => r.SkuId.Length == 0)} distinctSku={meituanScan.Rows.Select(r => r.SkuId).Distinct().Count()} distinctItem={meituanScan.Rows.Select(r => r.ProductId).Distinct().Count()}");
                foreach (StockRow row in meituanScan.Rows.Take(40))
                {
                    ReportLine($"row2 shelf={row.ShelfNo}|sku={row.SkuId}|item={row.ProductId}|stock={row.Stock}|{row.ProductName}");
                }

                // "1" saves unchanged values only. "2" additionally runs the bump-and-restore test
                // below.
                string writeMode = Environment.GetEnvironmentVariable("NORVETRA_SMOKE_STOCKWRITE");
                if (writeMode == "1" || writeMode == "2")
                {
                    List<string> wShelves = (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_STOCK_SHELF") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(item => item.Trim()).Where(item => item.Length > 0).ToList();
                    // With no shelf filter, the first three rows are used. With a filter, up to
                    // three matching rows are used, and if none match, the first two rows are used
                    // instead.
                    List<StockRow> testRows = meituanScan.Rows.Where(row => wShelves.Count == 0 || wShelves.Contains(row.ShelfNo)).Take(3).ToList();
                    if (testRows.Count == 0)
                    {
                        testRows = meituanScan.Rows.Take(2).ToList();
                    }
                    foreach (StockRow row in testRows)
                    {
                        // Each save writes the row's current stock back unchanged, so a successful
                        // call leaves the quantity as it was.
                        var (saved, message, raw) = await StockService.SaveMeituanStockAsync(core, store.Id, row.SkuId, row.Stock);
                        ReportLine($"saveTest shelf={row.ShelfNo} sku={row.SkuId} poi={store.Id} stock={row.Stock} ok={saved} msg={StockService.Clip(message, 200)} raw={StockService.Clip((raw ?? "").Replace('\r', ' ').Replace('\n', ' '), 600)}");
                    }

                    // This re-reads the variable, so it matches writeMode == "2"; testRows is
                    // never empty here, because testRows only stays empty when the scan has no
                    // rows at all.
                    if (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_STOCKWRITE") == "2" && testRows.Count > 0)
                    {
                        StockRow bumpRow = testRows[0];
                        // The bump writes stock+1. After a 1.5 s pause, a rescan checks the first
                        // row on that shelf; if the shelf is absent, the line shows "not-found".
                        // The restore is then sent even if the bump failed.
                        var (bumped, bumpMessage, _) = await StockService.SaveMeituanStockAsync(core, store.Id, bumpRow.SkuId, bumpRow.Stock + 1L);
                        ReportLine($"bumpTest shelf={bumpRow.ShelfNo} sku={bumpRow.SkuId} stock={bumpRow.Stock + 1L} ok={bumped} msg={StockService.Clip(bumpMessage, 200)}");
                        await Task.Delay(1500);
                        StockRow after = (await StockService.ScanMeituanAsync(core, store.Id, 30)).Rows.FirstOrDefault(row => row.ShelfNo == bumpRow.ShelfNo);
                        ReportLine($"bumpVerify shelf={bumpRow.ShelfNo} stock={((after != null) ? after.Stock.ToString() : "not-found")} expect={bumpRow.Stock + 1L}");
                        // The original value is written back and verified with a second pause and
                        // rescan. An exception before this point skips the restore, because the
                        // catch below only logs.
                        var (restored, restoreMessage, _) = await StockService.SaveMeituanStockAsync(core, store.Id, bumpRow.SkuId, bumpRow.Stock);
                        ReportLine($"bumpRestore shelf={bumpRow.ShelfNo} stock={bumpRow.Stock} ok={restored} msg={StockService.Clip(restoreMessage, 200)}");
                        await Task.Delay(1500);
                        StockRow afterRestore = (await StockService.ScanMeituanAsync(core, store.Id, 30)).Rows.FirstOrDefault(row => row.ShelfNo == bumpRow.ShelfNo);
                        ReportLine($"bumpVerify2 shelf={bumpRow.ShelfNo} stock={((afterRestore != null) ? afterRestore.Stock.ToString() : "not-found")} expect={bumpRow.Stock}");
                    }
                }

                // Only "1" enables the page-script probe, which performs two real writes: one with
                // the same value and one with +1.
                if (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_JSPROBE") == "1")
                {
                    // The shelf variable is matched as one whole string here, not split on commas
                    // as above. If it matches nothing, the first scanned row is used, and an empty
                    // scan ends the run.
                    StockRow jsPick = meituanScan.Rows.FirstOrDefault(row => row.ShelfNo == (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_STOCK_SHELF") ?? "")) ?? meituanScan.Rows.FirstOrDefault();
                    if (jsPick == null)
                    {
                        ReportLine("jsprobe no-row");
                        return;
                    }

                    // In the page, the script finds an iframe whose window exposes the
                    // webpackChunkpackage_list array and pushes a chunk to capture its require
                    // function. It loads a fixed module id and searches the module source for
                    // quoted batchUpdateSkuStock names without WithSpu or BySku. For each match it
                    // takes the last "name=function(){" within the preceding 2500 characters and
                    // looks up the export key that returns it, trying 'Rf' if no candidate is a
                    // function. The chosen function is kept in window.__mbWriteFn and called with
                    // the current stock, then with stock+1. Progress goes to window.__mbVar as
                    // JSON {done, log}, with the log capped at 80 entries.
                    string probeScript = $"(async () => {{\r\n  const log = [];\r\n  const set = (done) => {{ window.__mbVar = JSON.stringify({{ done: done, log: log }}); }};\r\n  window.__mbVar = '';\r\n  set(false);\r\n  const add = (t) => {{ if (log.length < 80) log.push(String(t).replace(/\\s+/g, ' ')); }};\r\n  let live = null;\r\n  for (const fr of document.querySelectorAll('iframe')) {{\r\n    try {{ const cw = fr.contentWindow; if (cw && Object.keys(cw).some(k => k === 'webpackChunkpackage_list')) {{ live = cw; break; }} }} catch (e) {{ }}\r\n  }}\r\n  if (!live) {{ add('no iframe'); set(true); return; }}\r\n  const bucket = live.webpackChunkpackage_list;\r\n  if (bucket && bucket.push && !live.__wreq) {{ try {{ bucket.push([['__mbsave6'], {{}}, function (req) {{ live.__wreq = req; }}]); }} catch (e) {{ }} }}\r\n  const req = live.__wreq;\r\n  if (!req) {{ add('no req'); set(true); return; }}\r\n  let api = null; let src = '';\r\n  try {{ api = req(49308) || null; src = String(req.m[49308]); }} catch (e) {{ }}\r\n  if (!api || !src) {{ add('no api/src'); set(true); return; }}\r\n  const needle = 'batchUpdateSkuStock';\r\n  const cand = [];\r\n  let i = -1;\r\n  while ((i = src.indexOf(needle, i + 1)) >= 0) {{\r\n    const after = src.slice(i + needle.length, i + needle.length + 8);\r\n    if (after.charAt(0) !== '\"' && after.charAt(0) !== \"'\") continue;\r\n    if (after.indexOf('WithSpu') >= 0 || after.indexOf('BySku') >= 0) continue;\r\n    const back = src.slice(Math.max(0, i - 2500), i);\r\n    const re = /([A-Za-z0-9_$]+)=function\\(\\)\\{{/g;\r\n    let mm; let last = null;\r\n    while ((mm = re.exec(back))) last = mm[1];\r\n    if (!last) {{ cand.push('?'); continue; }}\r\n    const em = src.match(new RegExp('([A-Za-z0-9_$]+):\\\\(\\\\)=>' + last + '(?![A-Za-z0-9_$])'));\r\n    cand.push(last + '=>' + (em ? em[1] : '?'));\r\n  }}\r\n  add('candidates=' + cand.join(','));\r\n  let writeFn = null; let picked = '';\r\n  for (const c of cand) {{\r\n    const parts = c.split('=>');\r\n    if (parts.length === 2 && parts[1] !== '?' && typeof api[parts[1]] === 'function') {{ writeFn = api[parts[1]]; picked = c; break; }}\r\n  }}\r\n  if (!writeFn && typeof api['Rf'] === 'function') {{ writeFn = api['Rf']; picked = 'fallback Rf'; }}\r\n  add('picked=' + picked);\r\n  if (!writeFn) {{ add('no writeFn'); set(true); return; }}\r\n  window.__mbWriteFn = writeFn;\r\n  const poi = {JsonSerializer.Serialize(store.Id)}, sku = {JsonSerializer.Serialize(jsPick.SkuId)}, cur = {jsPick.Stock};\r\n  const tr = {{ trace: {{ biz: 'mb', traceId: 'mb' + Date.now(), ext: '' }} }};\r\n  const run = async (label, stock) => {{\r\n    try {{\r\n      const res = await writeFn({{ wmPoiId: poi, skuIds: sku, stock: stock, editSource: 1, packageConfirmFlag: false }}, tr);\r\n      add(label + ' => ' + JSON.stringify(res).slice(0, 400));\r\n    }} catch (err) {{\r\n      add(label + ' => ERR ' + String(err && err.message).slice(0, 200) + ' raw=' + JSON.stringify(err && err.response ? err.response.data : '').slice(0, 200));\r\n    }}\r\n    set(false);\r\n  }};\r\n  await run('write 同值 stock=' + cur, cur);\r\n  await run('write +1 stock=' + (cur + 1), cur + 1);\r\n  set(true);\r\n}})()";
                    // The returned value is not used; the script's progress is read by polling
                    // window.__mbVar below.
                    await StockService.EvalAsync(core, probeScript);
                    string state = "";
                    // The loop polls every 500 ms up to 60 times, about 30 seconds. The eval
                    // result is a JSON-encoded string, so it is deserialized once, and two
                    // characters or fewer count as nothing yet. If done never appears, the last
                    // state read is parsed anyway.
                    for (int i = 0; i < 60; i++)
                    {
                        await Task.Delay(500);
                        string value = await StockService.EvalAsync(core, "window.__mbVar || ''");
                        state = (value == null || value.Length <= 2) ? "" : (JsonSerializer.Deserialize<string>(value) ?? "");
                        if (state.Contains("\"done\":true"))
                        {
                            break;
                        }
                    }

                    // An empty or partial state makes parsing or GetProperty throw. That is caught
                    // here and logged with the clipped raw text, so the verify step below still
                    // runs.
                    try
                    {
                        using JsonDocument document = JsonDocument.Parse(state);
                        foreach (JsonElement entry in document.RootElement.GetProperty("log").EnumerateArray())
                        {
                            // The script already collapses whitespace in each entry, so the split
                            // normally yields a single line per entry.
                            foreach (string line in (entry.GetString() ?? "").Split('\n'))
                            {
                                ReportLine("jsprobe " + StockService.Clip(line, 2200));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ReportLine("jsprobe parse " + ex.Message + " text=" + StockService.Clip(state, 400));
                    }

                    // Verification expects the probe's +1 write to show on rescan, then restores
                    // through window.__mbWriteFn. If the probe never stored that function, the
                    // call throws inside the script and is recorded as an ERR string.
                    if (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_JSPROBE_VERIFY") == "1")
                    {
                        await Task.Delay(1200);
                        StockRow bumpedRow = (await StockService.ScanMeituanAsync(core, store.Id, 30)).Rows.FirstOrDefault(row => row.ShelfNo == jsPick.ShelfNo);
                        ReportLine($"jsverify +1 shelf={jsPick.ShelfNo} stock={((bumpedRow != null) ? bumpedRow.Stock.ToString() : "not-found")} expect={jsPick.Stock + 1L}");
                        string restoreScript = $"(async () => {{\r\n  window.__mbRestore = '';\r\n  try {{\r\n    const res = await window.__mbWriteFn({{ wmPoiId: {JsonSerializer.Serialize(store.Id)}, skuIds: {JsonSerializer.Serialize(jsPick.SkuId)}, stock: {JsonSerializer.Serialize(jsPick.Stock)}, editSource: 1, packageConfirmFlag: false }}, {{ trace: {{ biz: 'mb', traceId: 'mbr' + Date.now(), ext: '' }} }});\r\n    window.__mbRestore = JSON.stringify(res).slice(0, 300);\r\n  }} catch (err) {{ window.__mbRestore = 'ERR ' + String(err && err.message).slice(0, 200); }}\r\n  return 'ok';\r\n}})()";
                        await StockService.EvalAsync(core, restoreScript);
                        string restoreState = "";
                        // The loop polls every 500 ms up to 40 times, about 20 seconds, and stops
                        // at the first non-empty result. The result is either the clipped response
                        // or an ERR message.
                        for (int i = 0; i < 40; i++)
                        {
                            await Task.Delay(500);
                            string value = await StockService.EvalAsync(core, "window.__mbRestore || ''");
                            restoreState = (value == null || value.Length <= 2) ? "" : (JsonSerializer.Deserialize<string>(value) ?? "");
                            if (restoreState.Length > 0)
                            {
                                break;
                            }
                        }
                        ReportLine("jsrestore " + StockService.Clip(restoreState, 300));
                        await Task.Delay(1200);
                        StockRow restoredRow = (await StockService.ScanMeituanAsync(core, store.Id, 30)).Rows.FirstOrDefault(row => row.ShelfNo == jsPick.ShelfNo);
                        ReportLine($"jsverify restored shelf={jsPick.ShelfNo} stock={((restoredRow != null) ? restoredRow.Stock.ToString() : "not-found")} expect={jsPick.Stock}");
                    }
                }
            }
            catch (Exception ex)
            {
                // The full exception text, including its stack, is logged, and the rest of the run
                // is skipped, including any restore write that had not yet happened.
                ReportLine("error=" + ex);
            }
        }
    }
}
