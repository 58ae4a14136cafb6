/*
 * Drives the view's embedded WebView2 for the copy feature. It waits for the browser core,
 * navigates to merchant pages, restores a saved login payload and probes whether a session is
 * logged in. It also runs injected script files across the top document and its frames, and issues
 * platform API calls through ElemeMtop. Several methods first call WaitForCoreAsync, which polls
 * TryCore every 500 ms until a core exists or the view is shut down, and only then read
 * browser.CoreWebView2. Page readiness is judged by polling scripts, not navigation events, with
 * counters so a brief redirect is not taken as ready. BuildCopyPayload and the ret helpers are
 * pure string and JSON transforms for copy requests and API error text.
 */
using System.IO;
using Microsoft.Web.WebView2.Core;
using Norvetra;

namespace Norvetra;

/// <summary>每个商家账号各自独立的内嵌 WebView2，为「复制菜单/商品」功能提供登录会话。</summary>
public sealed partial class MerchantBrowserView : System.Windows.Controls.UserControl
{
    /// <summary>一次性请求管理器：注入量庞大的复制脚本，跑在就绪的 WebView2 商家页的主线程。</summary>
    public async Task<string> RunScriptFileAsync(string scriptPath, string argsJson, string? startUrl = null)
    {
        // With neither a stored session object nor an explicit start URL there is nothing to open,
        // so the method returns the marker string no-session instead of throwing.
        if (store == null && string.IsNullOrWhiteSpace(startUrl))
            return "no-session";
        // Polls for the WebView2 core at most 80 times at 500 ms, about 40 seconds, and stops as
        // soon as CoreWebView2 is non-null.
        var tries = 0;
        while (tries < 80 && browser.CoreWebView2 == null)
        {
            await Task.Delay(500);
            tries++;
        }
        var core = browser.CoreWebView2;
        // A core that is still null after the poll budget means the browser never initialised, so
        // the method reports no-core instead of navigating.
        if (core == null)
            return "no-core";
        // The script file is read before navigating, so a missing or unreadable file throws here
        // before the page is touched.
        var script = await File.ReadAllTextAsync(scriptPath);
        ReportProgress("脚本探针：正在打开该门店的商品页面…");
        // A non-blank startUrl wins; a null, empty or whitespace one falls back to the fixed
        // product list page.
        core.Navigate(string.IsNullOrWhiteSpace(startUrl)
            ? "https://shangoue.meituan.com/#/reuse/sc/product/page/list/product/list"
            : startUrl);
        // Waits up to 60 one-second rounds for ProductCapture.ReadinessScript to report
        // ready:true. A missing ready property, a false value or any exception just keeps waiting,
        // and running out of rounds still goes on to inject rather than failing.
        for (var wait = 0; wait < 60; wait++)
        {
            await Task.Delay(1000);
            try
            {
                var json = await core.ExecuteScriptAsync(ProductCapture.ReadinessScript);
                var doc = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(json);
                if (doc.TryGetProperty("ready", out var ready) && ready.GetBoolean()) break;
            }
            catch (Exception ex) { AppLog.WriteIgnored(ex); }
        }
        // A fixed 3-second pause follows either the readiness signal or the 60-second cap, before
        // anything is injected.
        await Task.Delay(3000);
        ReportProgress("脚本探针：正在执行脚本…");
        // 先往顶层 + 各子框架种下参数；脚本的自主循环只在「种过参数」的里面找会话
        var seed = "window.__mbArgs = " + argsJson + "; window.__mbScript = null;";
        // Labels of the contexts where the seed ran successfully, used only for the log line and
        // the timeout message.
        var seeded = new System.Collections.Generic.List<string>();
        if (await TryRunAsync(core, seed)) seeded.Add("top");
        // frames is snapshotted with ToArray so changes to it during the awaits do not affect the
        // loop; destroyed frames are skipped, and frames that throw are ignored.
        foreach (var f in frames.ToArray())
        {
            try
            {
                if (f.IsDestroyed() == 0 && await TryRunAsync(f, seed))
                    seeded.Add(FrameLabel(f));
            }
            catch { /* 不能跨域访问的框架 */ }
        }
        AppLog.Write($"脚本探针：已注入 {seeded.Count} 个上下文（{string.Join('、', seeded)}）");
        // The full script runs in the top document and then in every live frame, whether or not
        // seeding succeeded there; the boolean from TryRunAsync is ignored and errors are
        // swallowed, so one frame cannot stop the rest.
        await TryRunAsync(core, script);
        foreach (var f in frames.ToArray())
        {
            try
            {
                if (f.IsDestroyed() == 0)
                    await TryRunAsync(f, script);
            }
            catch { }
        }
        // Result polling runs up to 600 rounds of 500 ms, about five minutes. Each round checks
        // frames before the top document, and the first context whose result is longer than 2
        // characters is returned with its label prefixed; a body of length 0 to 2 counts as no
        // result yet.
        for (var wait = 0; wait < 600; wait++)
        {
            await Task.Delay(500);
            foreach (var f in frames.ToArray())
            {
                try
                {
                    if (f.IsDestroyed() != 0) continue;
                    var body = await ReadScriptResultAsync(f);
                    if (body.Length > 2) return "[" + FrameLabel(f) + "] " + body;
                }
                catch (Exception ex) { AppLog.WriteIgnored(ex); }
            }
            var body2 = await ReadScriptResultAsync(core);
            if (body2.Length > 2) return "[top] " + body2;
        }
        // On timeout the seeded contexts are reported, for example timeout:seeded=top when only
        // the top document accepted the seed.
        return "timeout:seeded=" + string.Join(',', seeded);
    }

    /// <summary>
    /// True only while the view is not shut down and TryCore yields a core.
    /// </summary>
    public bool HasSession => !IsShutdown && TryCore() != null;

    /// <summary>
    /// CompareExchange with comparand and value both 1 reads navigationRetryBusy atomically without
    /// changing it, so this is true when the notice flag is set or the busy field is non-zero.
    /// </summary>
    public bool NavigationRetryPending =>
        navigationRetryNotice || System.Threading.Interlocked.CompareExchange(ref navigationRetryBusy, 1, 1) != 0;

    /// <summary>
    /// Returns whatever TryCore yields, so callers must handle null.
    /// </summary>
    public CoreWebView2? Core => TryCore();

    public string StatusText => statusText.Text;

    /// <summary>The browser profile this view keeps open (housekeeping must not delete it).</summary>
    public string? ActiveProfileKey => ProfileKey;

    /// <summary>Releases the WebView2 and its timers; the same as Shutdown. Call on the view's thread.</summary>
    public void ReleaseBrowserResources() => Shutdown();

    public void Shutdown()
    {
        // Interlocked.Exchange sets the flag and returns its previous value, so only the first
        // call proceeds and any later call returns at once.
        if (System.Threading.Interlocked.Exchange(ref shutdownRequested, 1) != 0)
            return;
        // Each release step has its own try, so a throw from cancelling the token or stopping the
        // timer still lets the browser be disposed.
        try { lifetimeCts.Cancel(); }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        try { sniffTimer.Stop(); }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        try { browser.Dispose(); }
        catch (Exception ex) { AppLog.WriteDebug("关闭 WebView2 失败：" + ex.Message); }
    }

    // ================= 登录态探测 =================

    /// <summary>商家页本质都展示登录页时会被带回登录地址。</summary>
    public static bool IsLoginUrl(string? url) =>
        !string.IsNullOrEmpty(url) && (url.Contains("login", StringComparison.OrdinalIgnoreCase)
            || url.Contains("passport", StringComparison.OrdinalIgnoreCase));

    /// <summary>探测本次 VIEW 会话是否登录。
    /// 美团优先看当前注入会话里与门店绑定的 POI；饿了么保留用户态接口读取校验。</summary>
    public async Task<bool> HasMerchantSessionAsync(int seconds = 25)
    {
        // The same seconds budget is used for the core wait and again for the polling deadline, so
        // the worst case is roughly twice seconds plus one 1.8 s delay and the call times.
        var ready = await WaitForCoreAsync(seconds);
        if (!ready)
        {
            AppLog.WriteDebug($"登录态探测：{platform} 浏览器未就绪（{seconds}s 超时）");
            return false;
        }
        var core = browser.CoreWebView2;
        if (core == null)
        {
            AppLog.WriteDebug($"登录态探测：{platform} 内核为空");
            return false;
        }
        // With no http(s) page loaded, for example when Source is still null, the method navigates
        // to merchantUrl so there is a page to read the session from; a navigation error is logged
        // and probing continues.
        if (!(browser.Source?.AbsoluteUri ?? "").StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            try { core.Navigate(merchantUrl); }
            catch (Exception ex) { AppLog.WriteIgnored(ex); }
        }
        // The do-while makes at least one probe even when seconds is 0; with the default 25 s, the
        // 1.8 s delay allows about 13 to 14 probes.
        var deadline = DateTime.Now.AddSeconds(seconds);
        do
        {
            await Task.Delay(1800);
            try
            {
                // For the platform value compared here, success means the shop user info call
                // reports ok. For any other platform, success means a source identity with at
                // least one POI.
                if (platform == "饿了么")
                {
                    var account = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.ebai.AccountReadMtopService.getShopUserInfo", "{}", post: true, attempts: 4);
                    if (account.ok) return true;
                }
                else
                {
                    var identity = await new CopyService(this, this).ReadSourceIdentityAsync();
                    if (identity != null && identity.Pois.Count > 0) return true;
                }
            }
            catch (Exception ex) { AppLog.WriteIgnored(ex); }
            // Checked after every probe: landing on a URL containing login or passport ends the
            // wait early with false instead of spending the whole deadline.
            var url = browser.Source?.AbsoluteUri ?? "";
            if (IsLoginUrl(url))
            {
                AppLog.WriteDebug($"登录态探测：{platform} 未登录（{url}）");
                return false;
            }
        } while (DateTime.Now < deadline);
        AppLog.WriteDebug($"登录态探测：{platform} 未登录（{seconds}s 内没读到门店信息）｜url={browser.Source?.AbsoluteUri}");
        return false;
    }

    /// <summary>把内存登录态注入本次 VIEW 会话；返回 (已写入, 失败) 数量。</summary>
    public async Task<(int restored, int failed)> ApplySessionAsync(string payload, int settleSeconds = 5)
    {
        // If no core appears within 30 s, nothing is restored and the method reports (0, 0).
        var ready = await WaitForCoreAsync(30);
        if (!ready) return (0, 0);
        var core = browser.CoreWebView2;
        if (core == null) return (0, 0);
        // The restore runs before navigation, so the home page loads with the restored state; the
        // restore counts are returned even if Navigate throws.
        var result = await StoreSessionSync.RestoreAsync(core, payload);
        try { core.Navigate(platform == "饿了么" ? "https://nr.ele.me/#/" : "https://e.waimai.meituan.com/"); }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        // A settleSeconds of 0 or less skips the wait and returns as soon as navigation has been
        // started.
        if (settleSeconds > 0) await Task.Delay(TimeSpan.FromSeconds(settleSeconds));
        return result;
    }

    /// <summary>诊断：读取饿了么活动列表、活动详情及商户信息等接口，汇总成报告。</summary>
    public async Task<string> ElemeActivityProbeAsync()
    {
        // Builds a line-oriented diagnostic report. Each call appends its ok flag, error and body
        // length, then a body clipped to a fixed length, so the report stays bounded.
        var report = new System.Text.StringBuilder();
        var ready = await WaitForCoreAsync(60);
        if (!ready) return "no-core";
        // Waits up to 30 s (60 × 500 ms) for an http page and then 4 s more; if no page appears,
        // the calls still run.
        for (var wait = 0; wait < 60; wait++)
        {
            if ((browser.Source?.AbsoluteUri ?? "").StartsWith("http", StringComparison.OrdinalIgnoreCase)) break;
            await Task.Delay(500);
        }
        await Task.Delay(4000);
        var core = browser.CoreWebView2;
        report.AppendLine("href=" + browser.Source?.AbsoluteUri);
        // The query object is serialized a second time as a string, so listData becomes
        // {"query":"{...}"} with escaped inner quotes.
        var listData = "{\"query\":" + System.Text.Json.JsonSerializer.Serialize("{\"activityType\":[-1],\"pageIndex\":1,\"pageSize\":50}") + "}";
        var list = await ElemeMtop.CallAsync(core, "mtop.me.ele.merchant.Common.queryPageActivityCreateList", listData, post: true, attempts: 2);
        report.AppendLine($"listPost.ok={list.ok}|err={list.error}|len={list.body.Length}");
        report.AppendLine("listPost.body=" + list.body[..Math.Min(list.body.Length, 4000)]);
        if (list.ok)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(list.body);
                if (doc.RootElement.TryGetProperty("data", out var outer) && outer.TryGetProperty("data", out var inner)
                    && inner.TryGetProperty("list", out var items))
                {
                    // Every entry with a non-empty activityId gets a detail call. Type 107 uses
                    // the V2 shipping detail API and any other type uses the part-reduce one; the
                    // id is inserted unquoted into the request JSON.
                    foreach (var item in items.EnumerateArray())
                    {
                        var id = ElemeMtop.TextAny(item, "activityId");
                        var type = ElemeMtop.TextAny(item, "activityType");
                        if (id.Length == 0) continue;
                        var api = type == "107"
                            ? "mtop.me.ele.merchant.shipping.pc.getActivityDetailV2"
                            : "mtop.me.ele.merchant.partreduce.pc.getActivityDetail";
                        var detail = await ElemeMtop.CallAsync(core, api, "{\"activityId\":" + id + "}", post: true, attempts: 2);
                        report.AppendLine($"detail[{type}].ok={detail.ok}|err={detail.error}|len={detail.body.Length}");
                        report.AppendLine("detail.body=" + detail.body[..Math.Min(detail.body.Length, 4000)]);
                    }
                }
            }
            catch (Exception ex)
            {
                // A parse failure stops the remaining detail calls and is recorded in the report,
                // but the GET list, info, shops and tied calls below still run.
                report.AppendLine("detail.parse=" + ex.Message);
            }
        }
        // The same list request is sent again as GET, so its result can be compared with the POST
        // above.
        var listGet = await ElemeMtop.CallAsync(core, "mtop.me.ele.merchant.Common.queryPageActivityCreateList", listData, post: false, attempts: 2);
        report.AppendLine($"listGet.ok={listGet.ok}|err={listGet.error}|len={listGet.body.Length}");
        report.AppendLine("listGet.body=" + listGet.body[..Math.Min(listGet.body.Length, 1500)]);
        var info = await ElemeMtop.CallAsync(core, "mtop.me.ele.merchant.Common.getMerchantInfo", "{}", post: true, attempts: 2);
        report.AppendLine($"info.ok={info.ok}|err={info.error}|len={info.body.Length}");
        report.AppendLine("info.body=" + info.body[..Math.Min(info.body.Length, 1200)]);
        var shops = await ElemeMtop.CallAsync(core, "mtop.me.ele.merchant.Common.getUserSupplierShopInfo", "{}", post: true, attempts: 2);
        report.AppendLine($"shops.ok={shops.ok}|err={shops.error}|len={shops.body.Length}");
        report.AppendLine("shops.body=" + shops.body[..Math.Min(shops.body.Length, 3000)]);
        var tied = await ElemeMtop.CallAsync(core, "mtop.me.ele.merchant.Common.getStoreTiedInfo", "{}", post: true, attempts: 2);
        report.AppendLine($"tied.ok={tied.ok}|err={tied.error}|len={tied.body.Length}");
        report.AppendLine("tied.body=" + tied.body[..Math.Min(tied.body.Length, 1500)]);
        return report.ToString();
    }

    /// <summary>诊断：从当前登录会话解出 sellerId，调只读接口看返回，汇总成报告。</summary>
    public async Task<string> ElemeProbeAsync()
    {
        var report = new System.Text.StringBuilder();
        var ready = await WaitForCoreAsync(60);
        if (!ready) return "no-core";
        for (var wait = 0; wait < 60; wait++)
        {
            if ((browser.Source?.AbsoluteUri ?? "").StartsWith("http", StringComparison.OrdinalIgnoreCase)) break;
            await Task.Delay(500);
        }
        await Task.Delay(4000);
        var core = browser.CoreWebView2;

        report.AppendLine("href=" + browser.Source?.AbsoluteUri);
        // Reads the shop user info by GET. sellerId and storeId stay empty unless the response has
        // data.data.shopInfo.
        var user = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.ebai.AccountReadMtopService.getShopUserInfo", "{}", post: false, attempts: 4);
        report.AppendLine($"user.ok={user.ok}|err={user.error}|len={user.body.Length}");
        report.AppendLine("user.body=" + user.body[..Math.Min(user.body.Length, 1200)]);
        var sellerId = "";
        var storeId = "";
        if (user.ok)
        {
            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(user.body);
                if (document.RootElement.TryGetProperty("data", out var outer)
                    && outer.TryGetProperty("data", out var inner)
                    && inner.TryGetProperty("shopInfo", out var shopInfo))
                {
                    sellerId = ElemeMtop.Text(shopInfo, "sellerId");
                    storeId = ElemeMtop.Text(shopInfo, "storeId");
                }
            }
            catch (Exception ex) { report.AppendLine("user.parse=" + ex.Message); }
        }
        report.AppendLine($"sellerId={sellerId}|storeId={storeId}");

        // The store calls run only with a non-empty sellerId and a storeId that
        // ElemeCopyService.IsValidStoreId accepts; otherwise the report ends after the id line.
        if (sellerId.Length > 0 && ElemeCopyService.IsValidStoreId(storeId))
        {
            // inner is built here but sent last, as the product page query.
            var inner = "{\"pageSize\":3,\"pageNum\":1,\"sellerId\":\"" + sellerId + "\",\"includeAssociatedStoreData\":true,\"categoryItemOrderSort\":false}";
            var storeIds = "[" + storeId + "]";
            // storeIds is array text that is then serialized as a JSON string, so with a store id
            // of 123 the request carries "storeIds":"[123]" rather than a real array.
            var itemData = $"{{\"sellerId\":\"{sellerId}\",\"storeIds\":{System.Text.Json.JsonSerializer.Serialize(storeIds)},\"pageNum\":1,\"pageSize\":3}}";
            var itemQuery = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.item.pagequery", itemData, post: true, attempts: 4);
            report.AppendLine($"itemQuery.ok={itemQuery.ok}|len={itemQuery.body.Length}");
            report.AppendLine("itemQuery.head=" + itemQuery.body[..Math.Min(itemQuery.body.Length, 500)]);
            try
            {
                using (var document = System.Text.Json.JsonDocument.Parse(itemQuery.body))
                {
                    if (document.RootElement.TryGetProperty("data", out var outer)
                        && outer.TryGetProperty("data", out var recordList) && recordList.ValueKind == System.Text.Json.JsonValueKind.Array
                        && recordList.GetArrayLength() > 0)
                    {
                        // Only the first record is sampled: its raw text clipped to 1200
                        // characters, plus its category name and id.
                        var raw = recordList[0];
                        report.AppendLine("itemQuery.total=" + ElemeMtop.Text(outer, "total"));
                        report.AppendLine("itemQuery.sample=" + raw.GetRawText()[..Math.Min(raw.GetRawText().Length, 1200)]);
                        report.AppendLine("itemQuery.cat=" + ElemeMtop.Text(raw, "customCategoryName") + "|id=" + ElemeMtop.Text(raw, "customCategoryId"));
                    }
                }
            }
            catch (Exception ex) { report.AppendLine("itemQuery.parse=" + ex.Message); }
            // sellerId and storeId go in as bare numbers in the inner object, and that object is
            // then string-encoded under req.
            var catData = "{\"req\":" + System.Text.Json.JsonSerializer.Serialize($"{{\"sellerId\":{sellerId},\"storeId\":{storeId},\"bizType\":2,\"returnAllChild\":true}}") + "}";
            var categories = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.customcategory.querylist", catData, post: true, attempts: 4);
            report.AppendLine($"categories.ok={categories.ok}|len={categories.body.Length}");
            report.AppendLine("categories.head=" + categories.body[..Math.Min(categories.body.Length, 700)]);

            var data = "{\"merchantProductPageQuery\":" + System.Text.Json.JsonSerializer.Serialize(inner) + "}";
            var probe = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.product.pagesquery", data, post: true, attempts: 4);
            report.AppendLine($"list.ok={probe.ok}|err={probe.error}|len={probe.body.Length}");
            report.AppendLine("list.head=" + probe.body[..Math.Min(probe.body.Length, 900)]);
            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(probe.body);
                if (document.RootElement.TryGetProperty("data", out var outer)
                    && outer.TryGetProperty("data", out var wrapper)
                    && wrapper.TryGetProperty("merchantProductList", out var items) && items.ValueKind == System.Text.Json.JsonValueKind.Array
                    && items.GetArrayLength() > 0)
                {
                    // Records the property names of the first product, so the response's shape can
                    // be read from the report, plus up to 6000 characters of its raw text.
                    var item = items[0];
                    report.AppendLine("total=" + ElemeMtop.Text(wrapper, "total"));
                    var keys = new System.Collections.Generic.List<string>();
                    foreach (var p in item.EnumerateObject()) keys.Add(p.Name);
                    report.AppendLine("keys=" + string.Join(',', keys));
                    report.AppendLine("item=" + item.GetRawText()[..Math.Min(item.GetRawText().Length, 6000)]);
                }
            }
            catch (Exception ex) { report.AppendLine("list.parse=" + ex.Message); }
        }
        return report.ToString();
    }

    // ================= 复制 =================

    /// <summary>生成 PCCMD 里的复制请求 JSON：源返回原样 + 目标换 sellerId/storeId + 指定字段覆盖 + 可选删字段。
    /// 不重组源对象结构——只动指定字段，其余原值逐字节透传。</summary>
    private static string BuildCopyPayload(string sourceRaw, string sellerId, string storeId, string dropList, string setJson)
        => BuildCopyPayload(sourceRaw, sellerId, storeId, dropList, setJson, "", false);
    /// <summary>
    /// Works on key and raw-JSON pairs kept in insertion order. Source properties come first, then
    /// sellerId, storeId and setJson overrides replace by key. Set removes an existing pair before
    /// appending, so an overridden key moves to the end of the object.
    /// </summary>
    private static string BuildCopyPayload(string sourceRaw, string sellerId, string storeId, string dropList, string setJson, string keepList, bool dropNull)
    {
        // Both lists are comma separated, with blanks trimmed and empty entries dropped, and names
        // match case-sensitively. A * in dropList skips every source property, leaving only
        // sellerId, storeId and the overrides.
        var drop = new System.Collections.Generic.HashSet<string>(
            (dropList ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.Ordinal);
        var keep = new System.Collections.Generic.HashSet<string>(
            (keepList ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.Ordinal);
        var dropAll = drop.Contains("*");
        var pairs = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
        void Set(string key, string raw)
        {
            pairs.RemoveAll(pair => pair.Key == key);
            pairs.Add(new System.Collections.Generic.KeyValuePair<string, string>(key, raw));
        }
        var enrolled = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

        using (var source = System.Text.Json.JsonDocument.Parse(sourceRaw))
        {
            foreach (var property in source.RootElement.EnumerateObject())
            {
                if (dropAll) break;
                if (drop.Contains(property.Name)) continue;
                if (!enrolled.Add(property.Name)) continue; // 源里重复的字段只收一次
                // An empty keepList keeps every remaining name; a non-empty one acts as a
                // whitelist.
                if (keep.Count > 0 && !keep.Contains(property.Name)) continue;
                // With dropNull set, properties whose value is JSON null are left out.
                if (dropNull && property.Value.ValueKind == System.Text.Json.JsonValueKind.Null) continue;
                pairs.Add(new System.Collections.Generic.KeyValuePair<string, string>(property.Name, property.Value.GetRawText()));
            }
        }
        // sellerId is inserted as raw JSON text, so the caller must pass a valid JSON value: a
        // sellerId of 7 is emitted as the number 7, and text must already carry its quotes.
        Set("sellerId", sellerId);
        if (storeId.Length > 0) Set("storeId", storeId); // 空 storeId 就别覆盖，保留源的
        if (!string.IsNullOrWhiteSpace(setJson))
            using (var overrides = System.Text.Json.JsonDocument.Parse(setJson))
                foreach (var property in overrides.RootElement.EnumerateObject())
                    Set(property.Name, property.Value.GetRawText());

        // Keys are escaped by serialization while values are copied verbatim. Example: source
        // {"a":1,"sellerId":5}, sellerId 7, empty storeId and setJson {"a":2} gives
        // {"sellerId":7,"a":2}.
        var builder = new System.Text.StringBuilder("{");
        for (var i = 0; i < pairs.Count; i++)
        {
            if (i > 0) builder.Append(',');
            builder.Append(System.Text.Json.JsonSerializer.Serialize(pairs[i].Key)).Append(':').Append(pairs[i].Value);
        }
        return builder.Append('}').ToString();
    }

    /// <summary>
    /// Keeps the first max characters and appends the count cut off; 10 characters with max 4
    /// becomes the first 4 followed by …[+6].
    /// </summary>
    private static string ProbeClip(string text, int max)
        => text.Length <= max ? text : text[..max] + "…[+" + (text.Length - max) + "]";

    /// <summary>返回整串 ret，不只首行——错误里常带前缀/后缀（例如“session 校验失败：…”）。</summary>
    private static string ExtractProbeError(string body)
    {
        // Keeps everything after the first ::, so A::x | B::y becomes x | B::y; without :: the
        // joined ret text is returned unchanged.
        var outer = RetJson(body);
        var index = outer.IndexOf("::", StringComparison.Ordinal);
        return index >= 0 ? outer[(index + 2)..] : outer;
    }

    private static string RetJson(string body)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(body);
            // Joins the entries of a non-empty ret array with " | ". Invalid JSON, a non-string
            // entry, or a missing or empty ret all yield an empty string.
            if (document.RootElement.TryGetProperty("ret", out var rets) && rets.ValueKind == System.Text.Json.JsonValueKind.Array && rets.GetArrayLength() > 0)
                return string.Join(" | ", rets.EnumerateArray().Select(entry => entry.GetString() ?? ""));
        }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        return "";
    }

    public async Task<bool> NavigateReadyAsync(string url, int maxSeconds = 90, bool forceReload = false, CancellationToken cancel = default, Action<int>? waited = null, IReadOnlyList<string>? altMarkers = null)
    {
        var ready = await WaitForCoreAsync();
        if (!ready) return false;
        var core = browser.CoreWebView2;
        // The marker is the URL's path and query, without any fragment. A relative or malformed
        // url makes new Uri throw before any navigation happens.
        var marker = new Uri(url).PathAndQuery;
        try
        {
            var current = browser.Source?.AbsoluteUri ?? "";
            // Navigates only when forced or when the current address differs ignoring case;
            // otherwise the page already loaded is simply re-checked.
            if (forceReload || !string.Equals(current, url, StringComparison.OrdinalIgnoreCase))
                core.Navigate(url);
        }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        // 不阻塞主线程：一边等一边上报已等秒数
        var startedAt = Environment.TickCount64;
        var lastReport = 0;
        var loginHits = 0;
        var readyHits = 0;   // 就绪须至少稳定 3 次（~1.5s）再放行，避开「先落目标页、再被跳去门店总览」的自动跳转
        // Runs maxSeconds × 2 rounds of 500 ms, checking cancellation at the top of each round and
        // throwing OperationCanceledException when it is requested.
        for (var attempt = 0; attempt < maxSeconds * 2; attempt++)
        {
            if (cancel.IsCancellationRequested) throw new OperationCanceledException(cancel);
            await Task.Delay(500);
            try
            {
                var json = await ExecWithTimeoutAsync(core, CopyReadinessScript, 5000);
                if (json != null)
                {
                    // The script returns a JSON-encoded string, so it is decoded to text and
                    // searched with plain Contains rather than parsed. Readiness also needs the
                    // marker or an alternative marker, and no pending navigation retry.
                    var jsonText = System.Text.Json.JsonSerializer.Deserialize<string>(json) ?? "";
                    if (jsonText.Contains("\"ready\":true") && (jsonText.Contains(marker) || (altMarkers != null && altMarkers.Any(item => jsonText.Contains(item)))) && !NavigationRetryPending)
                    {
                        if (++readyHits >= 3)
                            return true;   // 页面已稳定就绪
                    }
                    else readyHits = 0;
                }
                else readyHits = 0;
            }
            catch (Exception ex) { AppLog.WriteIgnored(ex); }
            var current = browser.Source?.AbsoluteUri ?? "";
            // Four login URLs in a row, about 2 s, end the wait with false; any other URL resets
            // the count, so a brief pass through a login address is tolerated.
            if (IsLoginUrl(current))
            {
                if (++loginHits >= 4)
                {
                    AppLog.WriteDebug("页面跳转到登录页，提前结束等待：" + url + "｜当前 " + current);
                    return false;
                }
            }
            else loginHits = 0;
            // waited is called at most once per 10 elapsed wall-clock seconds, script time
            // included, for example at 10, 20 and 30.
            var elapsed = (int)((Environment.TickCount64 - startedAt) / 1000);
            if (waited != null && elapsed >= lastReport + 10)
            {
                lastReport = elapsed;
                waited(elapsed);
            }
        }
        AppLog.WriteDebug($"页面就绪等待超时（{maxSeconds}s）：{url}｜当前 {browser.Source?.AbsoluteUri}");
        return false;  // 超时 = 会话没就绪，绝不放行取数
    }

    public async Task<bool> WaitForCoreAsync(int maxSeconds = 60)
    {
        // Checks every 500 ms, up to maxSeconds × 2 times, and stops early on shutdown or once
        // TryCore yields a core; both conditions are checked again for the result.
        for (var wait = 0; wait < maxSeconds * 2 && !IsShutdown && TryCore() == null; wait++)
            await Task.Delay(500);
        return !IsShutdown && TryCore() != null;
    }

    public async Task<(bool ok, string body, string error)> MtopAsync(string api, string dataJson, bool post = true, int retries = 3)
    {
        // The wait and the call both run through OnCoreThreadAsync. retries is passed as the
        // attempt count, and a missing core becomes (false, "", "no-core").
        return await OnCoreThreadAsync(async () =>
        {
            var ready = await WaitForCoreAsync();
            if (!ready) return (false, "", "no-core");
            return await ElemeMtop.CallAsync(browser.CoreWebView2, api, dataJson, post, attempts: retries);
        });
    }

    /// <summary>在当前商家页执行任意 JS（表达式或 async IIFE），取回其字符串结果。</summary>
    public async Task<string> EvalRawAsync(string script)
    {
        if (browser.CoreWebView2 == null) return "";
        // The script is capped at 15 s by ExecWithTimeoutAsync, and a null result becomes an empty
        // string, the same as when no core exists.
        return await OnCoreThreadAsync(() => ExecWithTimeoutAsync(browser.CoreWebView2, script, 15000)) ?? "";
    }
}
