/*
 * Loads a store's product list through the embedded WebView2 browser page by page and hands it to
 * ProductsCaptured subscribers, and separately records what the product editor's save request
 * looks like. CaptureProductsAsync waits for the browser core and takes the productCaptureBusy
 * flag. It then either delegates to CaptureElemeProductsAsync or opens the product list page,
 * polls a readiness script and calls the list endpoint through RunPageFetchAsync, which starts a
 * fetch inside the page and polls its status. Both capture loops stop on an empty page, on
 * reaching the reported total, after three consecutive failures, or when captureStopRequested is
 * set. CaptureSavePayloadAsync turns on ApiSniffer recording, opens editor pages, clicks save
 * buttons through generated click scripts and returns a text report of the save calls it saw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Norvetra;

public sealed partial class MerchantBrowserView : UserControl
{
    /// <summary>
    /// Reports its outcome as a short status string rather than throwing: "no-session", "no-core",
    /// "busy", "stopped", "not-ready:…", "empty:…", or a "products=…;total=…" summary. autoOpen
    /// only matters when no ProductsCaptured handler is attached.
    /// </summary>
    public async Task<string> CaptureProductsAsync(bool autoOpen = false)
    {
        if (store == null) return "no-session";
        var wait = 0;
        // Polls at most 80 times, 500 ms apart, so this waits about 40 seconds for WebView2
        // initialisation before giving up.
        while (wait < 80 && browser.CoreWebView2 == null) { await Task.Delay(500); wait++; }
        if (browser.CoreWebView2 == null) return "no-core";
        // CompareExchange sets the flag only when it was 0, so a concurrent second call sees 1 and
        // returns "busy" without touching the browser; the finally block clears it on every exit,
        // including the early return from the other platform's branch.
        if (Interlocked.CompareExchange(ref productCaptureBusy, 1, 0) != 0) return "busy";
        // Reset only after the busy flag is held, so a stop request left over from an earlier run
        // does not end this one.
        Interlocked.Exchange(ref captureStopRequested, 0);
        try
        {
            // This platform value is handled by a separate mtop-based flow, which still runs under
            // the busy flag taken above.
            if (platform == "饿了么")
            {
                return await CaptureElemeProductsAsync();
            }
            ReportProgress("正在打开该门店的商品管理页面…");
            browser.CoreWebView2.Navigate("https://shangoue.meituan.com/#/reuse/sc/product/page/list/product/list");
            var ready = false;
            var lastState = "";
            // Up to 40 one-second checks. Ready requires both "ready" and "onProductPage" to be
            // true in the JSON text returned by ReadinessScript; a missing property keeps ready
            // false, and a parse or script error is logged and the next attempt runs.
            for (var attempt = 0; attempt < 40 && !ready; attempt++)
            {
                await Task.Delay(1000);
                if (Volatile.Read(ref captureStopRequested) == 1)
                {
                    ReportProgress("已停止采集。");
                    return "stopped";
                }
                try
                {
                    lastState = await browser.CoreWebView2.ExecuteScriptAsync(ProductCapture.ReadinessScript);
                    var state = JsonSerializer.Deserialize<JsonElement>(lastState);
                    ready = state.TryGetProperty("ready", out var r) && r.GetBoolean() && state.TryGetProperty("onProductPage", out var p) && p.GetBoolean();
                }
                catch (Exception ex)
                {
                    AppLog.WriteIgnored(ex);
                }
            }
            // lastState keeps the last raw script result. If ExecuteScriptAsync throws, it keeps
            // the previous value, and it is appended to the return string for diagnosis.
            if (!ready)
            {
                AppLog.Write("商品采集页面未就绪：" + lastState);
                ReportProgress("商品页面没有加载完成：请先点“显示门店后台”，在该门店里登录商家后台，再回来采集。");
                return "not-ready:" + lastState;
            }
            // A fixed 4-second pause after readiness, before the first list request.
            await Task.Delay(4000);
            var collected = new List<Product>();
            // wait is reused here as the total reported by the server; 0 means the total is still
            // unknown and is shown as "?".
            wait = 0;
            const int pageSize = 50;
            var page = 1;
            var failures = 0;
            var message = "";
            // Caps the run at 100 pages of 50 items. A failed page is retried without advancing
            // page. failures counts consecutive errors: for example, page 3 failing twice and then
            // succeeding resets it to 0 and moves on to page 4.
            while (page <= 100)
            {
                if (Volatile.Read(ref captureStopRequested) == 1)
                {
                    ReportProgress($"已停止采集，已获取 {collected.Count} 个商品。");
                    break;
                }
                ReportProgress($"商品采集中：第 {page} 页，已获取 {collected.Count}/{(wait == 0 ? "?" : wait.ToString())} 个商品…");
                var raw = await RunPageFetchAsync("/reuse/sc/product/retail/r/searchListPageNew?yodaReady=h5&csecplatform=4&csecversion=4.3.0",
                    ProductCapture.BuildListBody(store.Id, page, pageSize));
                // An empty string is RunPageFetchAsync's signal for a missing core, a failed start
                // script or a timeout.
                if (raw.Length == 0)
                {
                    failures++;
                    message = "接口没有返回内容";
                    AppLog.Write($"商品采集失败：{store.Name} 第{page}页 接口没有返回内容");
                    if (failures >= 3) break;
                    await Task.Delay(1500);
                    continue;
                }
                var result = ProductCapture.ParsePage(raw, store.Name, platform, store.Id);
                if (!result.Success)
                {
                    failures++;
                    message = result.Message;
                    AppLog.Write($"商品采集失败：{store.Name} 第{page}页 {result.Message}");
                    if (failures >= 3) break;
                    await Task.Delay(1500);
                    continue;
                }
                failures = 0;
                // Overwritten only when positive, so a later page reporting 0 keeps the earlier
                // total.
                if (result.Total > 0) wait = result.Total;
                if (result.Items.Count == 0) break;
                collected.AddRange(result.Items);
                // Example: a total of 120 with pages of 50 gives 50, 100, then 120 after page 3,
                // which meets the total and stops without requesting page 4. With no total, the
                // loop runs until an empty page.
                if (wait > 0 && collected.Count >= wait) break;
                page++;
                // A 420 ms pause between successful pages.
                await Task.Delay(420);
            }
            // page is the last page attempted, not the number of successful pages. Stopping at the
            // total on page 3 logs 3, while stopping on an empty page 4 logs 4.
            AppLog.Write($"商品采集完成：{store.Name}｜{collected.Count}/{wait} 个商品｜共 {page} 页｜{message}");
            if (collected.Count == 0)
            {
                ReportProgress("没有采集到商品。" + (message.Length > 0 ? message : "请确认该门店后台的商品列表能正常打开。"));
                return "empty:" + message;
            }
            // collected is known to be non-empty here, so reading collected[0] is safe from index
            // errors.
            var summary = $"products={collected.Count};total={wait};pages={page};store={store.Name};first={collected[0].Name}|{collected[0].Price}|{collected[0].Stock}|{collected[0].Status}";
            ReportProgress($"商品采集完成：{collected.Count} 个商品已载入（只在本次使用期间保留）。");
            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot null it. It runs on the Dispatcher, is awaited, and receives the
            // collected list itself.
            var handler = ProductsCaptured;
            if (handler != null)
            {
                await Dispatcher.InvokeAsync(() => handler(collected, store));
            }
            else if (autoOpen)
            {
                // The message box appears only when no handler is attached and the caller asked
                // for autoOpen.
                await Dispatcher.InvokeAsync(() => MessageBox.Show($"已采集 {collected.Count} 个商品（本次使用期间有效）。", "美宝商品采集"));
            }
            return summary;
        }
        finally
        {
            // Clears the busy flag on every path, including exceptions, so later captures are not
            // locked out.
            Interlocked.Exchange(ref productCaptureBusy, 0);
        }
    }

    /// <summary>
    /// Relies on CaptureProductsAsync already holding the busy flag. It returns "no-core",
    /// "signin-required:…", "no-seller", "empty:…" or a summary.
    /// </summary>
    private async Task<string> CaptureElemeProductsAsync()
    {
        var core = browser.CoreWebView2;
        if (core == null || store == null) return "no-core";
        // When the current source is not an http(s) URL (or is null), this navigates to
        // merchantUrl and waits up to 30 seconds (60 × 500 ms) for Source to change, then 2.5 s
        // more. A navigation exception is only logged; the following mtop call then reports the
        // failure.
        if (!(browser.Source?.AbsoluteUri ?? "").StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                core.Navigate(merchantUrl);
            }
            catch (Exception ex)
            {
                AppLog.WriteIgnored(ex);
            }
            for (var wait = 0; wait < 60; wait++)
            {
                if ((browser.Source?.AbsoluteUri ?? "").StartsWith("http", StringComparison.OrdinalIgnoreCase)) break;
                await Task.Delay(500);
            }
            await Task.Delay(2500);
        }
        ReportProgress("正在读取淘宝闪购零售门店资料…");
        // The shop account call comes first; if it fails, the user is treated as not signed in and
        // nothing else is requested.
        var shopInfo = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.ebai.AccountReadMtopService.getShopUserInfo", "{}", false, false, 4);
        if (!shopInfo.ok)
        {
            AppLog.Write("淘宝闪购零售商品采集失败：" + store.Name + "｜" + shopInfo.error);
            ReportProgress("没有读取到登录状态。请先点“显示门店后台”，在该门店里登录淘宝闪购零售商家端，再回来采集。");
            return "signin-required:" + shopInfo.error;
        }
        var sellerId = "";
        var storeId = "";
        try
        {
            using var doc = JsonDocument.Parse(shopInfo.body);
            // Expects the nested data.data.shopInfo shape. Any other shape leaves both ids empty,
            // and the check below returns "no-seller"; parse errors are logged.
            if (doc.RootElement.TryGetProperty("data", out var outer) && outer.TryGetProperty("data", out var inner) && inner.TryGetProperty("shopInfo", out var shop))
            {
                sellerId = ElemeMtop.Text(shop, "sellerId");
                storeId = ElemeMtop.Text(shop, "storeId");
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("淘宝闪购零售门店资料解析失败", ex);
        }
        if (sellerId.Length == 0 || !ElemeCopyService.IsValidStoreId(storeId))
        {
            ReportProgress("没有读取到有效的门店 storeId（当前：" + (storeId.Length == 0 ? "空" : storeId) + "）。请先完成并保存门店资料，确认 storeId 不为 0 后再加载商品。");
            return "no-seller";
        }
        // Maps custom category id to name with ordinal keys, keeping the first name for a
        // duplicate id. If the category call fails, the map stays empty and capture still
        // continues.
        var categoryNames = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            // The req value is a JSON string that itself contains JSON. The ids are inserted
            // unquoted: sellerId 12 and storeId 34 give
            // {"req":"{\"sellerId\":12,\"storeId\":34,…}"}, so both must be numeric text.
            var categoryQuery = "{\"req\":" + JsonSerializer.Serialize($"{{\"sellerId\":{sellerId},\"storeId\":{storeId},\"bizType\":2,\"returnAllChild\":true}}") + "}";
            var categories = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.customcategory.querylist", categoryQuery, true, false, 4);
            if (categories.ok)
            {
                using var doc = JsonDocument.Parse(categories.body);
                if (doc.RootElement.TryGetProperty("data", out var outer) && outer.TryGetProperty("data", out var list) && list.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in list.EnumerateArray())
                    {
                        var id = ElemeMtop.TextAny(item, "customCategoryId");
                        var name = ElemeMtop.Text(item, "customCategoryName");
                        if (id.Length > 0 && name.Length > 0 && !categoryNames.ContainsKey(id))
                        {
                            categoryNames[id] = name;
                        }
                    }
                }
            }
            AppLog.Write($"饿了么店内分类：{store.Name}｜{categoryNames.Count} 个");
        }
        catch (Exception ex)
        {
            AppLog.Write("饿了么店内分类读取失败", ex);
        }
        var collected = new List<Product>();
        var total = 0;
        var page = 1;
        var failures = 0;
        var message = "";
        // Follows the same paging rules as the other loop, but with a 200-page cap, 50 items per
        // page and a 320 ms pause.
        while (page <= 200)
        {
            if (Volatile.Read(ref captureStopRequested) == 1)
            {
                ReportProgress($"已停止采集，已获取 {collected.Count} 个商品。");
                break;
            }
            ReportProgress($"商品采集中：第 {page} 页，已获取 {collected.Count}/{(total == 0 ? "?" : total.ToString())} 个商品…");
            var response = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.item.pagequery", ElemeProductCapture.BuildItemQueryData(sellerId, storeId, page, 50), true, false, 4);
            if (!response.ok)
            {
                failures++;
                message = response.error;
                AppLog.Write($"商品采集失败：{store.Name} 第{page}页 {response.error}");
                if (failures >= 3) break;
                await Task.Delay(1500);
                continue;
            }
            // categoryNames is passed in so each item gets a CategoryName, which the summary below
            // also reports.
            var result = ElemeProductCapture.ParseItemPage(response.body, store.Name, categoryNames, store.Id);
            if (!result.Success)
            {
                failures++;
                message = result.Message;
                AppLog.Write($"商品采集失败：{store.Name} 第{page}页 {result.Message}");
                if (failures >= 3) break;
                await Task.Delay(1500);
                continue;
            }
            failures = 0;
            if (result.Total > 0) total = result.Total;
            if (result.Items.Count == 0) break;
            collected.AddRange(result.Items);
            if (total > 0 && collected.Count >= total) break;
            page++;
            await Task.Delay(320);
        }
        AppLog.Write($"商品采集完成：{store.Name}｜{collected.Count}/{total} 个商品｜共 {page} 页｜{message}");
        if (collected.Count == 0)
        {
            ReportProgress("没有采集到商品。" + (message.Length > 0 ? message : "请确认该门店后台的商品列表能正常打开。"));
            return "empty:" + message;
        }
        var summary = $"products={collected.Count};total={total};pages={page};store={store.Name};first={collected[0].Name}|{collected[0].Price}|{collected[0].Stock}|{collected[0].Status}|{collected[0].CategoryName}";
        ReportProgress($"商品采集完成：{collected.Count} 个商品已载入（只在本次使用期间保留）。");
        // Unlike CaptureProductsAsync, there is no message-box fallback when no handler is
        // attached.
        var handler = ProductsCaptured;
        if (handler != null)
        {
            await Dispatcher.InvokeAsync(() => handler(collected, store));
        }
        return summary;
    }

    /// <summary>
    /// Sets statusText directly, so callers must be on the UI thread; CaptureProgress subscribers
    /// are optional.
    /// </summary>
    private void ReportProgress(string text)
    {
        statusText.Text = text;
        CaptureProgress?.Invoke(text);
    }

    /// <summary>
    /// Uses three scripts: the start script launches the request inside the page, the status script
    /// is polled every 250 ms, and the read script returns the response text. The default of 30
    /// seconds gives 120 polls. It returns "" on a missing core, a failed start or a timeout.
    /// </summary>
    private async Task<string> RunPageFetchAsync(string path, string body, int timeoutSeconds = 30)
    {
        var core = browser.CoreWebView2;
        if (core == null) return "";
        try
        {
            await core.ExecuteScriptAsync(ProductCapture.BuildStartScript(path, body));
        }
        catch
        {
            return "";
        }
        for (var attempt = 0; attempt < timeoutSeconds * 4; attempt++)
        {
            await Task.Delay(250);
            try
            {
                var status = JsonSerializer.Deserialize<JsonElement>(await core.ExecuteScriptAsync(ProductCapture.FetchStatusScript));
                // Any value other than a literal JSON true for "done" means the request is still
                // pending, so polling continues.
                if (!status.TryGetProperty("done", out var done) || done.ValueKind != JsonValueKind.True) continue;
                var error = status.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
                // The read script's result arrives as a JSON string literal and is decoded to
                // plain text. Even when an error is reported, that text is still returned after
                // the error is logged.
                var text = JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync(ProductCapture.FetchReadScript)) ?? "";
                if (error.Length > 0)
                {
                    AppLog.Write("页面接口请求失败：" + path + "｜" + error);
                }
                return text;
            }
            catch (Exception ex)
            {
                AppLog.WriteIgnored(ex);
            }
        }
        AppLog.Write("页面接口请求超时：" + path);
        return "";
    }

    /// <summary>
    /// A case-insensitive substring test against six fragments; for example, a URL containing
    /// "/api/goods/detail" matches through "goods".
    /// </summary>
    private static bool IsProductUrl(ApiCall call)
    {
        var url = call.Url;
        return url.Contains("product", StringComparison.OrdinalIgnoreCase)
            || url.Contains("/sku", StringComparison.OrdinalIgnoreCase)
            || url.Contains("goods", StringComparison.OrdinalIgnoreCase)
            || url.Contains("/spu", StringComparison.OrdinalIgnoreCase)
            || url.Contains("commodity", StringComparison.OrdinalIgnoreCase)
            || url.Contains("item/list", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when there is no core; otherwise it returns ClickTextAsync's status string.
    /// </summary>
    private async Task<string?> ClickMenuAsync(string label)
    {
        if (browser.CoreWebView2 == null) return null;
        return await ClickTextAsync(browser.CoreWebView2, label);
    }

    /// <summary>
    /// Returns the script's status string, "no-result" if the script yields null, or "fail:" plus
    /// the exception message.
    /// </summary>
    private static async Task<string> ClickTextAsync(CoreWebView2 core, string label)
    {
        var script = ClickTextScript(label);
        try
        {
            return JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync(script)) ?? "no-result";
        }
        catch (Exception ex)
        {
            return "fail:" + ex.Message;
        }
    }

    /// <summary>
    /// The frame overload behaves the same but runs the script inside a single frame.
    /// </summary>
    private static async Task<string> ClickTextAsync(CoreWebView2Frame frame, string label)
    {
        var script = ClickTextScript(label);
        try
        {
            return JsonSerializer.Deserialize<string>(await frame.ExecuteScriptAsync(script)) ?? "no-result";
        }
        catch (Exception ex)
        {
            return "fail:" + ex.Message;
        }
    }

    /// <summary>
    /// The label is JSON-serialized so quotes and backslashes stay valid inside the script.
    /// Visibility requires a non-null offsetParent and a positive width, and text has its
    /// whitespace collapsed. There are four passes in order: exact match on button-like elements,
    /// exact match on any listed element (the fewest descendants wins), substring match on buttons,
    /// then substring match on elements whose text is at most the label length plus 4. For example,
    /// with label "保存", a div reading "保存草稿" (4 ≤ 2 + 4) can be clicked in the last pass.
    /// </summary>
    private static string ClickTextScript(string label)
    {
        return $$"""
            (() => {
              const wanted = {{JsonSerializer.Serialize(label)}};
              const visible = node => node && node.offsetParent !== null && node.getBoundingClientRect().width > 0;
              const textOf = node => (node.innerText || node.textContent || '').replace(/\s+/g, ' ').trim();
              const clickable = Array.from(document.querySelectorAll('button,a,[role=button],input[type=submit]')).filter(visible);
              let hit = clickable.find(node => textOf(node) === wanted);
              if (hit) { hit.click(); return 'clicked-button'; }
              const all = Array.from(document.querySelectorAll('a,li,span,div,p,button')).filter(visible);
              const exact = all.filter(node => textOf(node) === wanted).sort((a, b) => textOf(a).length - textOf(b).length || a.querySelectorAll('*').length - b.querySelectorAll('*').length);
              if (exact.length) { exact[0].click(); return 'clicked-deepest'; }
              hit = clickable.find(node => textOf(node).indexOf(wanted) >= 0);
              if (hit) { hit.click(); return 'clicked-button-partial'; }
              const partial = all.filter(node => textOf(node).indexOf(wanted) >= 0 && textOf(node).length <= wanted.length + 4);
              if (partial.length) { partial[0].click(); return 'clicked-partial'; }
              return 'not-found';
            })()
            """;
    }

    /// <summary>
    /// Clicks the first element in document order whose trimmed innerText equals the label and
    /// whose offsetParent is set. It returns "clicked:"/"not-found:" plus the label, or null when
    /// there is no core or the script fails.
    /// </summary>
    private async Task<string?> ClickMenuAsyncLegacy(string label)
    {
        if (browser.CoreWebView2 == null) return null;
        var script = $$"""
            (() => {
              const wanted = {{JsonSerializer.Serialize(label)}};
              const nodes = Array.from(document.querySelectorAll('a,li,div,span,button'));
              for (const node of nodes) {
                const text = (node.innerText || '').trim();
                if (text === wanted && node.offsetParent !== null) { node.click(); return 'clicked:' + wanted; }
              }
              return 'not-found:' + wanted;
            })()
            """;
        try
        {
            return JsonSerializer.Deserialize<string>(await browser.CoreWebView2.ExecuteScriptAsync(script));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a diagnostic text report. It does not take the busy flag, and it leaves ApiSniffer
    /// recording switched on.
    /// </summary>
    public async Task<string> CaptureSavePayloadAsync()
    {
        var report = new StringBuilder();
        if (store == null) return "no-session";
        var wait = 0;
        while (wait < 80 && browser.CoreWebView2 == null) { await Task.Delay(500); wait++; }
        if (browser.CoreWebView2 == null) return "no-core";
        ApiSniffer.IsRecording = true;
        report.AppendLine($"store={store.Name}|{store.Id}|{platform}");
        browser.CoreWebView2.Navigate("https://shangoue.meituan.com/#/reuse/sc/product/page/list/product/list");
        // The readiness loop only breaks early; if the page never becomes ready, the steps below
        // still run.
        for (wait = 0; wait < 40; wait++)
        {
            await Task.Delay(1000);
            try
            {
                var state = JsonSerializer.Deserialize<JsonElement>(await browser.CoreWebView2.ExecuteScriptAsync(ProductCapture.ReadinessScript));
                if (state.TryGetProperty("ready", out var r) && r.GetBoolean() && state.TryGetProperty("onProductPage", out var p) && p.GetBoolean()) break;
            }
            catch (Exception ex)
            {
                AppLog.WriteIgnored(ex);
            }
        }
        await Task.Delay(4000);
        // Only the first page of 50 items is fetched; an empty fetch result is handed to ParsePage
        // as-is.
        var list = ProductCapture.ParsePage(
            await RunPageFetchAsync("/reuse/sc/product/retail/r/searchListPageNew?yodaReady=h5&csecplatform=4&csecversion=4.3.0", ProductCapture.BuildListBody(store.Id, 1, 50)),
            store.Name, platform, store.Id);
        report.AppendLine($"list success={list.Success} total={list.Total} items={list.Items.Count} msg={list.Message}");
        if (list.Items.Count == 0) return report.ToString();
        // Delisted items come first, then the rest, up to ten in total: for example, 3 delisted
        // among 50 gives those 3 followed by the first 7 others.
        var candidates = list.Items.Where(item => item.Status == "已下架")
            .Concat(list.Items.Where(item => item.Status != "已下架"))
            .Take(10)
            .ToList();

        // Tries "保存并同步至门店" first, then "保存". For each label it tries the main document, then each
        // live frame until a result starts with "clicked", records the result, and stops after the
        // first label that was clicked.
        async Task ClickSaveAsync(string tag)
        {
            foreach (var label in new[] { "保存并同步至门店", "保存" })
            {
                var hit = browser.CoreWebView2 == null ? "no-core" : await ClickTextAsync(browser.CoreWebView2, label);
                foreach (var frame in frames.ToArray())
                {
                    try
                    {
                        // IsDestroyed returns 0 for a live frame; frames is snapshotted with
                        // ToArray so later changes to the collection do not affect this loop.
                        if (frame.IsDestroyed() == 0 && !hit.StartsWith("clicked", StringComparison.Ordinal))
                        {
                            hit = await ClickTextAsync(frame, label);
                        }
                    }
                    catch
                    {
                    }
                }
                report.AppendLine($"{tag}[{label}]={hit}");
                if (hit.StartsWith("clicked", StringComparison.Ordinal)) break;
            }
        }

        foreach (var product in candidates)
        {
            report.AppendLine($"--- try {product.PlatformId}|{product.Name}|{product.Status}");
            var core = browser.CoreWebView2;
            if (core == null) break;
            // Opens the editor using PlatformId as the spuId, then waits a fixed 13 seconds for it
            // to render.
            core.Navigate("https://shangoue.meituan.com/#/reuse/sc/product/views/merchant/product/edit?spuId=" + product.PlatformId);
            await Task.Delay(13000);
            var blocked = false;
            // If any frame's body text contains either required-attribute phrase, the product is
            // skipped, since its save would be blocked.
            foreach (var frame in frames.ToArray())
            {
                try
                {
                    if (frame.IsDestroyed() != 0) continue;
                    var text = JsonSerializer.Deserialize<string>(await frame.ExecuteScriptAsync(BodyTextScript)) ?? "";
                    if (text.Contains("填写完整商品才能上架售卖", StringComparison.Ordinal)) blocked = true;
                    if (!blocked && text.Contains("必填属性", StringComparison.Ordinal)) blocked = true;
                }
                catch (Exception ex)
                {
                    AppLog.WriteIgnored(ex);
                }
            }
            if (blocked)
            {
                report.AppendLine("blocked=必填属性未填完，跳过");
                continue;
            }
            // The sniffed-call count taken before clicking; the difference after 9 seconds shows
            // whether the click triggered any requests.
            var before = ApiSniffer.TotalCount;
            await ClickSaveAsync("click");
            await Task.Delay(9000);
            var calls = ApiSniffer.TotalCount - before;
            report.AppendLine($"callsAfterClick={calls}");
            // With no new calls, this runs DiagnoseScript once in each frame and discards the
            // result, clicks again and waits 6 s, then reruns it and appends href, buttons, modals
            // and logs. The second count is still measured from the same starting value.
            if (calls == 0)
            {
                foreach (var frame in frames.ToArray())
                {
                    try
                    {
                        if (frame.IsDestroyed() == 0) await frame.ExecuteScriptAsync(DiagnoseScript);
                    }
                    catch
                    {
                    }
                }
                await ClickSaveAsync("reclick");
                await Task.Delay(6000);
                report.AppendLine($"callsAfterSecondClick={ApiSniffer.TotalCount - before}");
                foreach (var frame in frames.ToArray())
                {
                    try
                    {
                        if (frame.IsDestroyed() != 0) continue;
                        using var diag = JsonDocument.Parse(JsonSerializer.Deserialize<string>(await frame.ExecuteScriptAsync(DiagnoseScript)) ?? "");
                        var root = diag.RootElement;
                        if (root.TryGetProperty("href", out var href))
                        {
                            report.AppendLine("diag.href=" + href.GetString());
                        }
                        if (root.TryGetProperty("buttons", out var buttons) && buttons.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var button in buttons.EnumerateArray()) report.AppendLine("diag.button=" + button.GetString());
                        }
                        if (root.TryGetProperty("modals", out var modals) && modals.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var modal in modals.EnumerateArray()) report.AppendLine("diag.modal=" + modal.GetString());
                        }
                        if (root.TryGetProperty("logs", out var logs) && logs.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var log in logs.EnumerateArray()) report.AppendLine("diag.log=" + log.GetString());
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLog.WriteIgnored(ex);
                    }
                }
            }
            // Searches every recorded call, not just those after this click, for the three URL
            // fragments and keeps the last six.
            var saves = ApiSniffer.Calls
                .Where(call => call.Url.Contains("uniSave", StringComparison.OrdinalIgnoreCase)
                    || call.Url.Contains("saveOrUpdate", StringComparison.OrdinalIgnoreCase)
                    || call.Url.Contains("preValidate", StringComparison.OrdinalIgnoreCase))
                .TakeLast(6)
                .ToList();
            // No matching call means the next candidate product is tried.
            if (saves.Count == 0) continue;
            foreach (var call in saves)
            {
                report.AppendLine($"SAVE {call.Method} {call.UrlText} status={call.StatusText} size={call.SizeText}");
                // The request body is cut to 6000 characters and the response to 900 to keep the
                // report bounded.
                report.AppendLine("SAVE.req=" + (call.RequestBody.Length > 6000 ? call.RequestBody.Substring(0, 6000) : call.RequestBody));
                report.AppendLine("SAVE.resp=" + (call.ResponseBody.Length > 900 ? call.ResponseBody.Substring(0, 900) : call.ResponseBody));
            }
            // Returns as soon as one product yields matching calls, so later candidates are not
            // opened.
            return report.ToString();
        }
        // Reached only after every candidate was skipped or produced no matching call.
        report.AppendLine("no-save-captured");
        return report.ToString();
    }
}
