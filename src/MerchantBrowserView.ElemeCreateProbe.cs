/*
 * Runs a diagnostic probe inside the embedded browser session and returns a plain-text report of
 * `key=value` lines, or "no-core" when the WebView core never becomes ready. It waits for the page
 * to load, then reads the logged-in shop's seller and store IDs. Both IDs are needed before any
 * further call is made. The `NORVETRA_CREATE_PROBE_MODE` environment variable then picks one
 * block, which issues mtop calls through `ElemeMtop.CallAsync`, `MtopAsync` or an
 * `ElemeCopyService` instance. Each block appends its results to the shared `report` builder. When
 * `NORVETRA_CREATE_PROBE_PAYLOAD` is set, a final block sends those raw payloads whatever the
 * mode.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace Norvetra;

public sealed partial class MerchantBrowserView : System.Windows.Controls.UserControl
{
    private async Task<string?> ElemeCreateProbeAsync()
    {
        // Every step appends to this one builder, and every exit after the core check returns its
        // text, so the report holds whatever was collected up to the point of return.
        var report = new StringBuilder();
        if (!await WaitForCoreAsync()) return "no-core";
        // Polls every 500 ms, up to 60 times (about 30 seconds), until the browser's source is an
        // http(s) URL. A null source counts as not ready because it falls back to "". The loop
        // gives up quietly, and the probe carries on either way.
        for (var i = 0; i < 60 && !(browser.Source?.AbsoluteUri ?? "").StartsWith("http", StringComparison.OrdinalIgnoreCase); i++) await Task.Delay(500);
        // The fixed 4-second pause runs after the URL check, so every probe spends at least this
        // long before its first mtop call.
        await Task.Delay(4000);
        var core = browser.CoreWebView2;
        report.AppendLine("href=" + browser.Source?.AbsoluteUri);
        string sellerId = "", storeId = "";
        // Shop identity comes from `data.data.shopInfo` in the response. If the call fails or the
        // path is missing, both IDs stay "", and the check below ends the probe.
        var (userOk, userBody, _) = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.ebai.AccountReadMtopService.getShopUserInfo", "{}", false);
        if (userOk)
        {
            try
            {
                using var doc = JsonDocument.Parse(userBody);
                var root = doc.RootElement;
                if (root.TryGetProperty("data", out var a) && a.TryGetProperty("data", out var b)
                    && b.TryGetProperty("shopInfo", out var s))
                {
                    sellerId = ElemeMtop.Text(s, "sellerId");
                    storeId = ElemeMtop.Text(s, "storeId");
                }
            }
            catch (Exception ex) { report.AppendLine("user.parse=" + ex.Message); }
        }
        report.AppendLine($"sellerId={sellerId}|storeId={storeId}");
        // Requires a non-empty `sellerId` and a `storeId` accepted by
        // `ElemeCopyService.IsValidStoreId`. Otherwise the report so far, holding only the href
        // and the ID line, is returned.
        if (sellerId.Length == 0 || !ElemeCopyService.IsValidStoreId(storeId)) return report.ToString();

        var probePayload = Environment.GetEnvironmentVariable("NORVETRA_CREATE_PROBE_PAYLOAD") ?? "";
        var probeMode = Environment.GetEnvironmentVariable("NORVETRA_CREATE_PROBE_MODE") ?? "";
        string sourceRaw = "";
        // `storeIds` is sent as a JSON string that holds a bracketed list. For example, storeId
        // 123 serializes to `"storeIds":"[123]"`. With `pageSize` 1, at most the first listed item
        // becomes `sourceRaw`.
        var pageBody = $$"""{"sellerId":"{{sellerId}}","storeIds":{{JsonSerializer.Serialize("[" + storeId + "]")}},"pageNum":1,"pageSize":1}""";
        var (iq, iqb, iqe) = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.item.pagequery", pageBody);
        report.AppendLine($"itemQuery.ok={iq}|err={iqe}");
        if (iq)
        {
            try
            {
                using var doc = JsonDocument.Parse(iqb);
                var root = doc.RootElement;
                if (root.TryGetProperty("data", out var a) && a.TryGetProperty("data", out var b)
                    && b.ValueKind == JsonValueKind.Array && b.GetArrayLength() > 0)
                {
                    var first = b[0];
                    // `sourceRaw` keeps the first item's full JSON. The `matrix` and `copyitem`
                    // modes need it to be non-empty, so an empty shop or a failed query skips both
                    // of them.
                    sourceRaw = first.GetRawText();
                    // The key list and the clipped item dump are written only when no mode is set.
                    // This keeps the plain run a read-only look at one item's shape.
                    if (probeMode.Length == 0)
                    {
                        var keys = new List<string>();
                        foreach (var p in first.EnumerateObject()) keys.Add(p.Name);
                        report.AppendLine("sourceKeys=" + string.Join(',', keys));
                        report.AppendLine("sourceItem=" + ProbeClip(sourceRaw, 16000));
                    }
                }
            }
            catch (Exception ex) { report.AppendLine("itemQuery.parse=" + ex.Message); }
        }

        if (probeMode == "catcreate")
        {
            // `catBody` nests the real request as a JSON string under `req`. `sellerId` and
            // `storeId` are placed unquoted, so sellerId 42 and storeId 7 give
            // `{"req":"{\"sellerId\":42,\"storeId\":7,...}"}`. Both IDs must therefore be numeric
            // text.
            var catBody = """{"req":""" + JsonSerializer.Serialize($$"""{"sellerId":{{sellerId}},"storeId":{{storeId}},"bizType":2,"returnAllChild":true}""") + "}";
            var (q0, q0b, q0e) = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.customcategory.querylist", catBody);
            // The category list from before the create is saved to the temp folder so it can be
            // compared with the list saved after it.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "norvetra-catbefore.txt"), q0b);
            report.AppendLine("before.len=" + q0b.Length);
            var name = "美宝测试分类";
            var create = """{"req":""" + JsonSerializer.Serialize($$"""{"customCategory":{"customCategoryName":"{{name}}","depth":1},"sellerId":{{sellerId}},"storeId":{{storeId}},"bizType":2}""") + "}";
            // Creates a depth-1 custom category under the fixed test name. `attempts: 2` allows
            // one retry of the call.
            var (cr, crb, cre) = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.customcategory.create", create, attempts: 2);
            report.AppendLine("create.ret=" + RetJson(crb));
            report.AppendLine("create.body=" + ProbeClip(crb, 900));
            var (q1, q1b, q1e) = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.customcategory.querylist", catBody);
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "norvetra-catafter.txt"), q1b);
            string createdId = "";
            try
            {
                using var doc = JsonDocument.Parse(q1b);
                var root = doc.RootElement;
                if (root.TryGetProperty("data", out var a) && a.TryGetProperty("data", out var arr)
                    && arr.ValueKind == JsonValueKind.Array)
                {
                    report.AppendLine("after.count=" + arr.GetArrayLength());
                    // Finds the new category by exact name in the re-queried list. If the name
                    // appears more than once, the last match's ID wins.
                    foreach (var item in arr.EnumerateArray())
                        if (ElemeMtop.Text(item, "customCategoryName") == name)
                            createdId = ElemeMtop.TextAny(item, "customCategoryId");
                }
            }
            catch (Exception ex) { report.AppendLine("after.parse=" + ex.Message); }
            report.AppendLine($"createdId={createdId}");
            // The delete and the re-check run only when the category was found. `stillThere` is a
            // plain ordinal substring test of the name against the raw response text.
            if (createdId.Length > 0)
            {
                var del = """{"req":""" + JsonSerializer.Serialize($$"""{"customCategory":{"customCategoryId":{{createdId}}},"sellerId":{{sellerId}},"storeId":{{storeId}},"bizType":2}""") + "}";
                var (dl, dlb, dle) = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.customcategory.delete", del, attempts: 2);
                report.AppendLine($"delete.ret=" + RetJson(dlb) + "|body=" + ProbeClip(dlb, 500));
                var (q2, q2b, q2e) = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.customcategory.querylist", catBody);
                report.AppendLine($"stillThere=" + q2b.Contains(name, StringComparison.Ordinal));
            }
        }

        // Cleanup scans the item list for titles containing a marker string and sends each match a
        // status -1 update. The marker defaults to "probe-do-not-touch" when the title variable is
        // unset or blank.
        if (probeMode == "cleanup")
        {
            var title = Environment.GetEnvironmentVariable("NORVETRA_CREATE_PROBE_TITLE");
            if (string.IsNullOrWhiteSpace(title)) title = "probe-do-not-touch";
            report.AppendLine("cleanupTitle=" + title);
            var probeIds = new List<string>();
            // Reads at most 6 pages of 100 items, so up to 600 items are scanned. The loop stops
            // early only on a page that parses to an empty array. A parse failure leaves `empty`
            // false, and the next page is still tried.
            for (var page = 1; page <= 6; page++)
            {
                var listBody = $$"""{"sellerId":"{{sellerId}}","storeIds":{{JsonSerializer.Serialize("[" + storeId + "]")}},"pageNum":{{page}},"pageSize":100}""";
                var (lo, lb, le) = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.item.pagequery", listBody);
                int found = 0; bool empty = false;
                try
                {
                    using var doc = JsonDocument.Parse(lb);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("data", out var a) && a.TryGetProperty("data", out var arr)
                        && arr.ValueKind == JsonValueKind.Array)
                    {
                        var pageSample = new List<string>();
                        foreach (var t in arr.EnumerateArray())
                        {
                            var ti = ElemeMtop.Text(t, "title");
                            var id = ElemeMtop.TextAny(t, "itemId");
                            // Matching is an ordinal "contains" on the title. Items without an
                            // `itemId` are skipped, and `probeIds.Contains` stops an item that
                            // appears on two pages from being queued twice.
                            if (ti.Contains(title, StringComparison.Ordinal) && id.Length > 0 && !probeIds.Contains(id))
                            { probeIds.Add(id); found++; }
                            // Up to 6 `title@status` samples per page go into the report, whether
                            // or not they match.
                            if (pageSample.Count < 6) pageSample.Add(ti + "@" + ElemeMtop.TextAny(t, "status"));
                        }
                        // `empty` is set after the loop, so an empty page still gets its `total=0`
                        // line before the loop breaks.
                        empty = arr.GetArrayLength() == 0;
                        report.AppendLine($"page{page}.total={arr.GetArrayLength()}|probe={found}|sample={string.Join(" / ", pageSample)}");
                    }
                }
                catch (Exception ex) { report.AppendLine($"page{page}.parse={ex.Message}"); }
                if (empty) break;
            }
            report.AppendLine("probeIds=" + string.Join(',', probeIds));
            // With no matches, the update loop below sends nothing, but the verification query
            // still runs.
            if (probeIds.Count == 0) report.AppendLine("no-probe-items");
            foreach (var id in probeIds)
            {
                // `itemEditDTO` is the inner edit JSON serialized as a string. Here every ID is
                // quoted. The report labels each update `del`.
                var q = "{\"itemEditDTO\":" + JsonSerializer.Serialize($$"""{"itemId":"{{id}}","sellerId":"{{sellerId}}","storeId":"{{storeId}}","fromChannel":"ITEM_EDIT","status":-1}""") + "}";
                var (ok, body, _) = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.channel.item.update", q, attempts: 2);
                report.AppendLine($"[del {id}] ret={RetJson(body)}");
            }
            // 二次确认
            var (v, vb, ve) = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.item.pagequery",
                $$"""{"sellerId":"{{sellerId}}","storeIds":{{JsonSerializer.Serialize("[" + storeId + "]")}},"pageNum":1,"pageSize":100}""");
            // Verification reads only page 1 (100 items), so matches beyond the first page are not
            // counted. A parse failure goes to the app log, not the report, and leaves `remain` at
            // whatever it had reached.
            int remain = 0;
            try
            {
                using var doc = JsonDocument.Parse(vb);
                var root = doc.RootElement;
                if (root.TryGetProperty("data", out var a) && a.TryGetProperty("data", out var arr)
                    && arr.ValueKind == JsonValueKind.Array)
                    foreach (var t in arr.EnumerateArray())
                        if (ElemeMtop.Text(t, "title").Contains(title, StringComparison.Ordinal)) remain++;
            }
            catch (Exception ex) { AppLog.WriteIgnored(ex); }
            report.AppendLine("remaining=" + remain);
        }
        if (probeMode == "agreement")
        {
            // When the variable is unset, the category ID falls back to a fixed value. It is
            // inserted unquoted, so any override must be numeric text for the body to be valid
            // JSON.
            var cate = Environment.GetEnvironmentVariable("NORVETRA_CREATE_PROBE_CATE") ?? "201218047";
            var propBody = $$"""{"categoryId":{{cate}},"sellerId":"{{sellerId}}","storeId":"{{storeId}}","hiddenProp":true}""";
            var (pr, prb, pre) = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.category.queryPropertyDetail", propBody);
            // The full property-detail response is written to a temp file because the report
            // records only its length.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "norvetra-catprops.txt"), prb);
            report.AppendLine($"catProps.ok={pr}|err={pre}|len={prb.Length}");
            var signBody = $$"""{"sellerId":"{{sellerId}}","storeId":"{{storeId}}"}""";
            var (sq, sqb, sqe) = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.disclaimersign.platformitem.query", signBody);
            report.AppendLine("signQuery.body=" + ProbeClip(sqb, 1200));
            var listBody = $$"""{"sellerId":"{{sellerId}}","storeIds":{{JsonSerializer.Serialize("[" + storeId + "]")}},"pageNum":1,"pageSize":50}""";
            var (lr, lrb, lre) = await ElemeMtop.CallAsync(core, "mtop.ele.newretail.item.pagequery", listBody);
            try
            {
                using var doc = JsonDocument.Parse(lrb);
                var root = doc.RootElement;
                if (root.TryGetProperty("data", out var a) && a.TryGetProperty("data", out var arr)
                    && arr.ValueKind == JsonValueKind.Array)
                {
                    report.AppendLine("listCount=" + arr.GetArrayLength());
                    foreach (var t in arr.EnumerateArray())
                    {
                        var ti = ElemeMtop.Text(t, "title");
                        // Items whose titles contain "probe", case-insensitively, are listed with
                        // their `itemId`. This mode only reads and deletes nothing.
                        if (ti.Contains("probe", StringComparison.OrdinalIgnoreCase))
                            report.AppendLine("probeFound=" + ti + "|itemId=" + ElemeMtop.Text(t, "itemId"));
                    }
                }
            }
            catch (Exception ex) { report.AppendLine("list.parse=" + ex.Message); }
        }


        // Each element of the matrix array describes one create attempt made from the same source
        // item. `name` defaults to "case". `drop`, `set` and `keep` default to "". `dropNull` is
        // on only for a JSON `true`, and `wrap` is on unless it is a JSON `false`.
        if (probeMode == "matrix" && sourceRaw.Length > 0)
        {
            var matrix = Environment.GetEnvironmentVariable("NORVETRA_CREATE_PROBE_MATRIX") ?? "[]";
            var apiOverride = Environment.GetEnvironmentVariable("NORVETRA_CREATE_PROBE_API") ?? "mtop.ele.newretail.channel.item.create";
            // One try block covers the whole loop. A matrix that fails to parse, a non-array root
            // (where `EnumerateArray` throws), or an exception in any case ends all remaining
            // cases with a single `matrix.error` line.
            try
            {
                using var doc = JsonDocument.Parse(matrix);
                foreach (var c in doc.RootElement.EnumerateArray())
                {
                    var name = c.TryGetProperty("name", out var nm) ? (nm.GetString() ?? "case") : "case";
                    var drop = c.TryGetProperty("drop", out var dr) ? (dr.GetString() ?? "") : "";
                    var set = c.TryGetProperty("set", out var st) ? (st.GetString() ?? "") : "";
                    var keep = c.TryGetProperty("keep", out var kp) ? (kp.GetString() ?? "") : "";
                    var dropNull = c.TryGetProperty("dropNull", out var dn) && dn.ValueKind == JsonValueKind.True;
                    // With wrap on, the inner payload is serialized as a string under
                    // `itemAddDTO`. For example, `{"name":"a","wrap":false}` sends the built
                    // payload as the raw body.
                    var wrap = !c.TryGetProperty("wrap", out var wp) || wp.ValueKind != JsonValueKind.False;
                    var inner = BuildCopyPayload(sourceRaw, sellerId, storeId, drop, set, keep, dropNull);
                    var payload = wrap ? "{\"itemAddDTO\":" + System.Text.Json.JsonSerializer.Serialize(inner) + "}" : inner;
                    var (ok, body, err) = await ElemeMtop.CallAsync(core, apiOverride, payload, attempts: 2);
                    report.AppendLine($"[{name}] ok={ok}|msg={ExtractProbeError(body)}|transport={err}|len={payload.Length}");
                    report.AppendLine("  ret=" + ProbeClip(RetJson(body), 900));
                    report.AppendLine("  body=" + ProbeClip(body, 1400));
                    // `Math.Max` keeps the start index at or above zero. A 300-character body
                    // gives `Substring(0)` and so the whole body, while a 2000-character body
                    // gives its last 800 characters.
                    report.AppendLine("  tail=" + body.Substring(Math.Max(0, body.Length - 800)));
                    // When the dump variable is "1", each case's full response is appended, not
                    // overwritten, to one temp file under a `=====` header with its name.
                    if (Environment.GetEnvironmentVariable("NORVETRA_CREATE_PROBE_DUMP") == "1")
                        System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "norvetra-dto.txt"), $"===== {name} =====\r\n{body}\r\n");
                }
            }
            catch (Exception ex) { report.AppendLine("matrix.error=" + ex.Message); }
        }

        if (probeMode == "copyitem" && sourceRaw.Length > 0)
        {
            // Only the drop list and the set JSON come from the environment here; `keep` and
            // `dropNull` are not passed. The default API is `channel.item.create`, the same
            // default the matrix mode uses.
            var inner = BuildCopyPayload(sourceRaw, sellerId, storeId,
                dropList: Environment.GetEnvironmentVariable("NORVETRA_CREATE_PROBE_DROP") ?? "",
                setJson: Environment.GetEnvironmentVariable("NORVETRA_CREATE_PROBE_SET") ?? "");
            var payload = "{\"itemAddDTO\":" + System.Text.Json.JsonSerializer.Serialize(inner) + "}";
            report.AppendLine("copyPayload=" + ProbeClip(payload, 9000));
            var apiOverride = Environment.GetEnvironmentVariable("NORVETRA_CREATE_PROBE_API") ?? "mtop.ele.newretail.channel.item.create";
            var (ok, body, err) = await ElemeMtop.CallAsync(core, apiOverride, payload, attempts: 2);
            report.AppendLine($"copyCreate.ok={ok}|err={err}");
            report.AppendLine("copyCreate.body=" + ProbeClip(body, 3000));
        }
        // From here on the modes form one else-if chain. Since `probeMode` is a single string, at
        // most one mode block runs in the whole method. The payload block at the end is separate
        // from all of them.
        if (probeMode == "elecopy")
        {
            var svc = new ElemeCopyService(this, this);
            // The shop is read twice, with `true` then `false`. Either failure stops the mode and
            // reports `svc.LastError`. Later reads use the Source IDs for the item list and the
            // Target IDs for verification and cleanup.
            if (!await svc.ReadShopAsync(this, true))
            {
                report.AppendLine("elecopy.shopError=" + svc.LastError);
            }
            else if (!await svc.ReadShopAsync(this, false))
            {
                report.AppendLine("elecopy.shopError=" + svc.LastError);
            }
            else
            {
                report.AppendLine($"elecopy.shop={svc.SourceSellerId}/{svc.SourceStoreId}");
                // The limit defaults to 2 and the skip to 0 when unset, unparsable or not
                // positive. For example, skip=3 and limit=2 pick the items at indices 3 and 4.
                var limit = int.TryParse(Environment.GetEnvironmentVariable("NORVETRA_ELEME_COPY_LIMIT"), out var lv) && lv > 0 ? lv : 2;
                var skip = int.TryParse(Environment.GetEnvironmentVariable("NORVETRA_ELEME_COPY_SKIP"), out var sv) && sv > 0 ? sv : 0;
                var items = await svc.ReadItemsAsync(this, svc.SourceSellerId, svc.SourceStoreId, s => AppLog.Write($"[新零售复制] {s}"));
                report.AppendLine($"elecopy.items={items.Count}|skip={skip}|limit={limit}");
                var picked = items.Skip(skip).Take(limit).ToList();
                // Every source `itemId` is recorded before copying. The post-copy check uses this
                // set to tell newly created items from ones that were already listed.
                var existingIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var raw in items)
                {
                    try { using var dp = JsonDocument.Parse(raw); existingIds.Add(ElemeMtop.TextAny(dp.RootElement, "itemId")); }
                    catch (Exception ex) { AppLog.WriteIgnored(ex); }
                }
                foreach (var raw in picked)
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(raw);
                        report.AppendLine($"elecopy.pick={ElemeMtop.TextAny(doc.RootElement, "itemId")}|{ElemeMtop.Text(doc.RootElement, "title")}|bar={ElemeMtop.Text(doc.RootElement, "barCode")}");
                    }
                    catch (Exception ex) { AppLog.WriteIgnored(ex); }
                }
                ElemeCopyProgress? lastProg = null;
                // `RunAsync` receives only the picked items. Its progress callback keeps just the
                // latest progress value, and its log callback writes to the app log under the copy
                // tag.
                var report2 = await svc.RunAsync(picked, false, p =>
                    lastProg = p,
                    CancellationToken.None, s => AppLog.Write($"[新零售复制] {s}"));
                report.AppendLine($"elecopy.done total={report2.Total} ok={report2.Succeeded} fail={report2.Failed} skip={report2.Skipped} reason={report2.StopReason}");
                foreach (var n in report2.Notes) report.AppendLine("elecopy.note=" + n);
                foreach (var f in report2.Failures) report.AppendLine($"elecopy.fail={f.ItemId}|{f.Name}|{f.Message}");
                // 复制后验证：按条码/外部编码前缀找出新建商品
                var afterRaw = await svc.ReadItemsAsync(this, svc.TargetSellerId, svc.TargetStoreId);
                // An item in the target list counts as created only when three things hold: its
                // barcode starts with "wm" (case-insensitive), its `outId` starts with "MB"
                // (ordinal), and its `itemId` is not in the pre-copy set.
                var createdIds = new List<string>();
                foreach (var raw in afterRaw)
                {
                    try
                    {
                        using var d2 = JsonDocument.Parse(raw);
                        var root = d2.RootElement;
                        var bar = ElemeMtop.Text(root, "barCode");
                        var outId = ElemeMtop.Text(root, "outId");
                        if (bar.StartsWith("wm", StringComparison.OrdinalIgnoreCase)
                            && outId.StartsWith("MB", StringComparison.Ordinal)
                            && !existingIds.Contains(ElemeMtop.TextAny(root, "itemId")))
                        {
                            var id = ElemeMtop.TextAny(root, "itemId");
                            createdIds.Add(id);
                            report.AppendLine($"elecopy.created={id}|{ElemeMtop.Text(root, "title")}|price={ElemeMtop.TextAny(root, "price")}|cate={ElemeMtop.TextAny(root, "cateId")}|bar={bar}|out={outId}");
                        }
                    }
                    catch (Exception ex) { AppLog.WriteIgnored(ex); }
                }
                report.AppendLine("elecopy.createdIds=" + string.Join(',', createdIds));
                // 默认不清理，验证通过后再打开自动删除
                if (Environment.GetEnvironmentVariable("NORVETRA_ELEME_AUTOCLEAN") == "1")
                {
                    // Auto-delete runs only when `NORVETRA_ELEME_AUTOCLEAN` is exactly "1". Each
                    // delete result is reported per ID, and `elecopy.cleaned=1` follows even if
                    // some deletes returned false.
                    foreach (var id in createdIds)
                    {
                        var ok = await svc.DeleteItemAsync(svc.TargetSellerId, svc.TargetStoreId, id);
                        report.AppendLine($"elecopy.delete={id}|{ok}");
                    }
                    report.AppendLine("elecopy.cleaned=1");
                }
            }
        }
        else if (probeMode == "elelist")
        {
            var svc = new ElemeCopyService(this, this);
            if (!await svc.ReadShopAsync(this, true))
            {
                report.AppendLine("elelist.shopError=" + svc.LastError);
            }
            else
            {
                // This mode needs only the first shop read and lists the source store. Every item
                // becomes a row in a temp file, whether or not it matches the query.
                var items = await svc.ReadItemsAsync(this, svc.SourceSellerId, svc.SourceStoreId);
                var rows = new List<string>();
                var query = Environment.GetEnvironmentVariable("NORVETRA_ELEME_QUERY") ?? "";
                int matched = 0;
                foreach (var raw in items)
                {
                    try
                    {
                        using var d = JsonDocument.Parse(raw);
                        var root = d.RootElement;
                        var title = ElemeMtop.Text(root, "title");
                        var itemId = ElemeMtop.TextAny(root, "itemId");
                        rows.Add($"{itemId}|{title}|price={ElemeMtop.TextAny(root, "price")}|stock={ElemeMtop.TextAny(root, "quantity")}|status={ElemeMtop.TextAny(root, "status")}|cate={ElemeMtop.TextAny(root, "cateId")}|cat={ElemeMtop.TextAny(root, "customCategoryId")}|bar={ElemeMtop.Text(root, "barCode")}|out={ElemeMtop.Text(root, "outId")}|shelf={ElemeMtop.Text(root, "shelvesNum")}");
                        // Title matching is case-insensitive and is skipped entirely when the
                        // query is empty. Only the first 30 matches are echoed, and `rows[^1]` is
                        // the row just added for this item.
                        if (query.Length > 0 && title.Contains(query, StringComparison.OrdinalIgnoreCase))
                        {
                            matched++;
                            if (matched <= 30) report.AppendLine("elelist.match=" + rows[^1]);
                        }
                    }
                    catch (Exception ex) { AppLog.WriteIgnored(ex); }
                }
                File.WriteAllLines(Path.Combine(Path.GetTempPath(), "norvetra-elelist.txt"), rows);
                report.AppendLine($"elelist.total={items.Count}|matched={matched}|query={query}");
            }
        }
        else if (probeMode == "elerestore")
        {
            var svc = new ElemeCopyService(this, this);
            if (!await svc.ReadShopAsync(this, true))
            {
                report.AppendLine("elerestore.shopError=" + svc.LastError);
            }
            else if (!await svc.ReadShopAsync(this, false))
            {
                report.AppendLine("elerestore.shopError=" + svc.LastError);
            }
            else
            {
                // 按 itemId:status 改写商品状态
                var ids = Environment.GetEnvironmentVariable("NORVETRA_ELEME_RESTORE") ?? "";
                // The input is comma-separated `itemId:status` pairs. Entries without exactly one
                // colon are skipped, and an unparsable status becomes 0. For example,
                // "11:1,22:x,33:1:2" updates 11 to 1 and 22 to 0, and skips 33.
                foreach (var pair in ids.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = pair.Split(':');
                    if (kv.Length != 2) continue;
                    var id = kv[0].Trim();
                    var status = int.TryParse(kv[1].Trim(), out var st) ? st : 0;
                    var q = "{\"itemEditDTO\":" + JsonSerializer.Serialize($$"""{"itemId":"{{id}}","sellerId":"{{svc.TargetSellerId}}","storeId":"{{svc.TargetStoreId}}","fromChannel":"ITEM_EDIT","status":{{status}}}""") + "}";
                    var (ok, body, _) = await MtopAsync("mtop.ele.newretail.channel.item.update", q, true);
                    report.AppendLine($"[restore {id} -> {status}] ok={ok}|msg={ElemeCopyService.Describe(body)}");
                }
                // 复盘：回查商品实际状态
                var after = await svc.ReadItemsAsync(this, svc.TargetSellerId, svc.TargetStoreId);
                // Maps each target item's ID to its current status. A later duplicate ID
                // overwrites an earlier one, and unparsable rows are only logged.
                var map = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var raw in after)
                {
                    try
                    {
                        using var d = JsonDocument.Parse(raw);
                        map[ElemeMtop.TextAny(d.RootElement, "itemId")] = ElemeMtop.TextAny(d.RootElement, "status");
                    }
                    catch (Exception ex) { AppLog.WriteIgnored(ex); }
                }
                // The same pairs are parsed again only to report each ID as present, with its
                // status, or as missing from the re-read list.
                foreach (var pair in ids.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = pair.Split(':');
                    if (kv.Length != 2) continue;
                    var id = kv[0].Trim();
                    report.AppendLine(map.TryGetValue(id, out var now)
                        ? $"elerestore.present={id}|status={now}"
                        : $"elerestore.missing={id}");
                }
                report.AppendLine("elerestore.total=" + after.Count);
            }
        }
        else if (probeMode == "elefill")
        {
            var svc = new ElemeCopyService(this, this);
            if (!await svc.ReadShopAsync(this, true))
            {
                report.AppendLine("elefill.shopError=" + svc.LastError);
            }
            else
            {
                // 按标题/条码回填查询探针
                var fill = Environment.GetEnvironmentVariable("NORVETRA_ELEME_FILL") ?? "";
                // Entries are separated by '|' and split on '~' into title and barcode. For
                // example, "apple~6901|pear" queries ("apple", "6901") and then ("pear", ""). Both
                // values are JSON-escaped before the call.
                foreach (var pair in fill.Split('|', StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = pair.Split('~');
                    var title = kv[0];
                    var barcode = kv.Length > 1 ? kv[1] : "";
                    var innerQ = $$"""{"title":{{JsonSerializer.Serialize(title)}},"barCode":{{JsonSerializer.Serialize(barcode)}},"pageSize":50,"pageNum":1,"sellerId":"{{svc.SourceSellerId}}","storeId":"{{svc.SourceStoreId}}"}""";
                    var q = "{\"backFillByTitleOrBarcodeQuery\":" + JsonSerializer.Serialize(innerQ) + "}";
                    var (ok, body, _) = await MtopAsync("mtop.ele.newretail.backFill.queryByTitleOrBarcode", q, true);
                    report.AppendLine($"elefill[{title}] ok={ok}|len={body.Length}");
                    report.AppendLine("  body=" + ProbeClip(body, 3000));
                }
            }
        }
        else if (probeMode == "elerebuild")
        {
            // 按快照文件重建商品
            var svc = new ElemeCopyService(this, this);
            if (!await svc.ReadShopAsync(this, true)) { report.AppendLine("elerebuild.shopError=" + svc.LastError); }
            else if (!await svc.ReadShopAsync(this, false)) { report.AppendLine("elerebuild.shopError=" + svc.LastError); }
            else
            {
                var file = Environment.GetEnvironmentVariable("NORVETRA_ELEME_REBUILD_FILE") ?? "";
                if (!File.Exists(file)) report.AppendLine("elerebuild.noFile=" + file);
                else
                {
                    var dry = Environment.GetEnvironmentVariable("NORVETRA_ELEME_REBUILD_DRY") == "1";
                    // The source store's categories are loaded as an ID-to-ID map, which is passed
                    // with the per-category property rules into `BuildCreatePayload`.
                    var licensed = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var c in await svc.ReadCategoriesAsync(this, svc.SourceSellerId, svc.SourceStoreId))
                        licensed[c.Id] = c.Id;
                    var raw = File.ReadAllText(file);
                    // The snapshot file must hold a JSON array of item rows. A parse failure here
                    // is not caught inside this method.
                    using var arr = JsonDocument.Parse(raw);
                    foreach (var row in arr.RootElement.EnumerateArray())
                    {
                        var title = ElemeMtop.Text(row, "title");
                        var cateId = ElemeMtop.TextAny(row, "cateId");
                        var bar = ElemeMtop.Text(row, "barCode");
                        var outId = ElemeMtop.Text(row, "outId");
                        var price = ElemeMtop.TextAny(row, "price");
                        var stock = ElemeMtop.TextAny(row, "stock");
                        // A missing stock becomes "0" and a missing status becomes "-5". `cateId`,
                        // `price`, `stock` and `status` are placed unquoted into the payload
                        // below, so they must be numeric text for the JSON to be valid.
                        if (stock.Length == 0) stock = "0";
                        var status = ElemeMtop.TextAny(row, "status");
                        if (status.Length == 0) status = "-5";
                        var inner = $$"""{"title":{{JsonSerializer.Serialize(title)}},"cateId":{{cateId}},"customCategoryId":"{{ElemeMtop.TextAny(row, "customCategoryId")}}","barCode":{{JsonSerializer.Serialize(bar)}},"outId":{{JsonSerializer.Serialize(outId)}},"price":{{price}},"quantity":{{stock}},"itemWeight":1,"status":{{status}},"images":[],"itemPropValues":[]}""";
                        // 按类目读取属性规则
                        var srcRules = await svc.ReadPropRulesAsyncFor(cateId);
                        // Property rules are read separately for every row's `cateId`, so each row
                        // makes its own rules call before the create.
                        var payload = svc.BuildCreatePayload(inner, licensed, srcRules);
                        // 注入源商品ID
                        var srcPid = ElemeMtop.TextAny(row, "productId");
                        // Splices `productId` in as the first field by dropping the payload's
                        // leading brace. For example, `{"title":"x"}` with ID 77 becomes
                        // `{"productId":77,"title":"x"}`. This relies on the payload starting with
                        // '{'.
                        if (srcPid.Length > 0) payload = "{\"productId\":" + srcPid + "," + payload.Substring(1);
                        // Dry-run mode reports each built payload and skips creation. An empty
                        // string returned from `CreateItemAsync` counts as success.
                        if (dry) { report.AppendLine($"elerebuild.dry[{title}]={payload}"); continue; }
                        var err = await svc.CreateItemAsync(payload);
                        report.AppendLine(err.Length == 0 ? $"elerebuild.ok[{title}]" : $"elerebuild.fail[{title}]={err}");
                    }
                }
            }
        }
        else if (probeMode == "eleresolve")
        {
            // 只读探测：按 ID 查询商品信息。
            var svc = new ElemeCopyService(this, this);
            if (!await svc.ReadShopAsync(this, true)) { report.AppendLine("eleresolve.shopError=" + svc.LastError); }
            else
            {
                var ids = (Environment.GetEnvironmentVariable("NORVETRA_ELEME_IDS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
                foreach (var id in ids)
                {
                    // Each ID is tried both as a product ID, placed unquoted in
                    // `merchantProductQuery`, and as an item ID, quoted, against the source shop.
                    // Both clipped responses are reported.
                    var q1 = "{\"merchantProductQuery\":" + JsonSerializer.Serialize($"{{\"productId\":{id}}}") + "}";
                    var (ok1, b1, _) = await MtopAsync("mtop.ele.newretail.product.query", q1, true);
                    report.AppendLine($"[product.query {id}] len={b1.Length}");
                    report.AppendLine("  " + ProbeClip(b1, 2500));
                    // 再按 itemId 走 item.query
                    var q2 = $$"""{"itemId":"{{id}}","sellerId":"{{svc.SourceSellerId}}","storeId":"{{svc.SourceStoreId}}","izQuerySupplyRelation":false}""";
                    var (ok2, b2, _) = await MtopAsync("mtop.ele.newretail.item.query", q2, true);
                    report.AppendLine($"[item.query {id}] len={b2.Length}");
                    report.AppendLine("  " + ProbeClip(b2, 2500));
                }
            }
        }
        else if (probeMode == "elerestore2")
        {
            // 在目标店恢复商品状态。
            // 环境变量：NORVETRA_ELEME_RESTORE_ID=商品ID
            //   NORVETRA_ELEME_RESTORE_CASE=A | B | C | D
            var svc = new ElemeCopyService(this, this);
            if (!await svc.ReadShopAsync(this, true)) { report.AppendLine("elerestore2.shopError=" + svc.LastError); }
            else if (!await svc.ReadShopAsync(this, false)) { report.AppendLine("elerestore2.shopError=" + svc.LastError); }
            else
            {
                var id = Environment.GetEnvironmentVariable("NORVETRA_ELEME_RESTORE_ID") ?? "";
                var sellerT = svc.TargetSellerId;
                var storeT = svc.TargetStoreId;
                var mode = Environment.GetEnvironmentVariable("NORVETRA_ELEME_RESTORE_CASE") ?? "A";
                // Cases A to D send one call each for the single ID against the target shop. Any
                // other value of `NORVETRA_ELEME_RESTORE_CASE` sends nothing.
                if (mode == "A")
                {
                    var payload = "{\"itemEditDTO\":" + JsonSerializer.Serialize($$"""{"itemId":"{{id}}","sellerId":"{{sellerT}}","storeId":"{{storeT}}","fromChannel":"ITEM_EDIT","status":0}""") + "}";
                    var (ok, body, _) = await MtopAsync("mtop.ele.newretail.channel.item.update", payload, true);
                    report.AppendLine("caseA=" + ElemeCopyService.Describe(body));
                }
                else if (mode == "B")
                {
                    var payload = "{\"merchantProduct\":" + JsonSerializer.Serialize($$"""{"productId":{{id}},"sellerId":"{{sellerT}}","storeId":"{{storeT}}","status":0}""") + "}";
                    var (ok, body, _) = await MtopAsync("mtop.ele.newretail.product.editProduct", payload, true);
                    report.AppendLine("caseB=" + ElemeCopyService.Describe(body));
                }
                else if (mode == "C")
                {
                    var payload = "{\"merchantProduct\":" + JsonSerializer.Serialize($$"""{"productId":{{id}},"sellerId":"{{sellerT}}","storeId":"{{storeT}}","status":0}""") + "}";
                    var (ok, body, _) = await MtopAsync("mtop.ele.newretail.product.addProduct", payload, true);
                    report.AppendLine("caseC=" + ElemeCopyService.Describe(body));
                    report.AppendLine("caseC.raw=" + ProbeClip(body, 1200));
                }
                else if (mode == "D")
                {
                    // Unlike the other cases, `storeId` is placed unquoted here, and the product
                    // ID is inserted as a raw number.
                    var payload = "{\"itemAddDTO\":" + JsonSerializer.Serialize($$"""{"productId":{{id}},"sellerId":"{{sellerT}}","storeId":{{storeT}},"sceneType":"newHandFormPc"}""") + "}";
                    var (ok, body, _) = await MtopAsync("mtop.ele.newretail.channel.item.create", payload, true);
                    report.AppendLine("caseD=" + ElemeCopyService.Describe(body));
                }
            }
        }
        else if (probeMode == "elepagefilter")
        {
            // 列表 status 过滤探针：判定 pagequery 是否支持按状态 -1 过滤。
            var svc = new ElemeCopyService(this, this);
            if (!await svc.ReadShopAsync(this, true)) { report.AppendLine("elepagefilter.shopError=" + svc.LastError); }
            else
            {
                // `baseBody` is left without its closing brace on purpose, so each case can append
                // one extra filter field before the final "}". The first case sends no filter and
                // serves as the baseline count.
                var baseBody = $$"""{"sellerId":"{{svc.SourceSellerId}}","storeIds":{{JsonSerializer.Serialize("[" + svc.SourceStoreId + "]")}},"pageNum":1,"pageSize":100""";
                var cases = new[]
                {
                    baseBody + "}",
                    baseBody + ",\"status\":-1}",
                    baseBody + ",\"itemStatus\":-1}",
                    baseBody + ",\"queryDeleted\":true}",
                    baseBody + ",\"statusList\":[-1]}",
                    baseBody + ",\"itemStatusList\":[-1]}"
                };
                foreach (var q in cases)
                {
                    var (ok, body, _) = await MtopAsync("mtop.ele.newretail.item.pagequery", q, true);
                    // A count of -1 means the response had no `data.data` array or did not parse,
                    // which keeps it apart from a real count of 0.
                    int count = -1;
                    try
                    {
                        using var doc = JsonDocument.Parse(body);
                        var root = doc.RootElement;
                        if (root.TryGetProperty("data", out var a) && a.TryGetProperty("data", out var arr) && arr.ValueKind == JsonValueKind.Array)
                            count = arr.GetArrayLength();
                    }
                    catch (Exception ex) { AppLog.WriteIgnored(ex); }
                    report.AppendLine($"elepagefilter[{q}] count={count}|msg={ElemeCopyService.Describe(body)}");
                }
            }
        }
        else if (probeMode == "eleproducts")
        {
            // 商品库 SPU 探针：product.pageQuery。
            var svc = new ElemeCopyService(this, this);
            if (!await svc.ReadShopAsync(this, true)) { report.AppendLine("eleproducts.shopError=" + svc.LastError); }
            else
            {
                // The three query bodies differ only by an added status filter or a fixed barcode.
                // Each is wrapped as a string under `merchantProductPageQuery` and numbered
                // `case1` to `case3` in the report.
                var bodies = new[]
                {
                    $$"""{"sellerId":"{{svc.SourceSellerId}}","storeId":"{{svc.SourceStoreId}}","pageNum":1,"pageSize":5}""",
                    $$"""{"sellerId":"{{svc.SourceSellerId}}","storeId":"{{svc.SourceStoreId}}","pageNum":1,"pageSize":5,"status":-1}""",
                    $$"""{"sellerId":"{{svc.SourceSellerId}}","storeId":"{{svc.SourceStoreId}}","pageNum":1,"pageSize":5,"barCode":"wm0587476331516"}"""
                };
                var i = 0;
                foreach (var b in bodies)
                {
                    i++;
                    var q = "{\"merchantProductPageQuery\":" + JsonSerializer.Serialize(b) + "}";
                    var (ok, body, _) = await MtopAsync("mtop.ele.newretail.product.pageQuery", q, true);
                    report.AppendLine($"eleproducts.case{i} msg={ElemeCopyService.Describe(body)}");
                    report.AppendLine("  body=" + ProbeClip(body, 2600));
                }
            }
        }
        else if (probeMode == "eledel")
        {
            // 清理探针商品：按 itemId 删除（环境变量 NORVETRA_ELEME_DEL_IDS，逗号分隔）
            var svc = new ElemeCopyService(this, this);
            if (!await svc.ReadShopAsync(this, true)) { report.AppendLine("eledel.shopError=" + svc.LastError); }
            else
            {
                var ids = (Environment.GetEnvironmentVariable("NORVETRA_ELEME_DEL_IDS") ?? "")
                    .Split(',', StringSplitOptions.RemoveEmptyEntries);
                // Deletes each comma-separated item ID from the source shop, one call at a time.
                // Blank entries are dropped by the split.
                foreach (var id in ids)
                {
                    var ok = await svc.DeleteItemAsync(svc.SourceSellerId, svc.SourceStoreId, id);
                    report.AppendLine($"eledel={id}|{ok}");
                }
            }
        }
        else if (probeMode == "elerec")
        {
            // 类目可见性探针：按名称反查 categoryId（category.recommend）
            var svc = new ElemeCopyService(this, this);
            if (!await svc.ReadShopAsync(this, true)) { report.AppendLine("elerec.shopError=" + svc.LastError); }
            else
            {
                var keys = Environment.GetEnvironmentVariable("NORVETRA_ELEME_REC") ?? "";
                foreach (var k in keys.Split('|', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Each '|'-separated key is JSON-escaped and sent with `resultType` 2. The
                    // reply is reported clipped to 1500 characters.
                    var q = "{\"resultType\":2,\"key\":" + JsonSerializer.Serialize(k) + "}";
                    var (ok, body, _) = await MtopAsync("mtop.ele.newretail.category.recommend", q, true);
                    report.AppendLine($"[rec {k}] msg={ElemeCopyService.Describe(body)}");
                    report.AppendLine("  " + ProbeClip(body, 1500));
                }
            }
        }

        if (probePayload.Length > 0)
        {
            // 多候选 payload 之一：{sellerId}/{storeId} 会被替换为真实值。
            var candidates = new List<string>();
            // Input that starts with "[" is treated as a list of candidates. String elements are
            // used as their text and other elements as their raw JSON, so `["{...}",{"a":1}]`
            // gives two candidates. A parse failure leaves the list empty, and nothing is sent.
            if (probePayload.TrimStart().StartsWith("[", StringComparison.Ordinal))
            {
                try
                {
                    using var arr = JsonDocument.Parse(probePayload);
                    foreach (var c in arr.RootElement.EnumerateArray())
                        candidates.Add(c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : c.GetRawText());
                }
                catch (Exception ex) { report.AppendLine($"payloadArray.parse={ex.Message}"); }
            }
            else candidates.Add(probePayload);
            var attempt = 0;
            foreach (var template in candidates)
            {
                attempt++;
                // Plain text substitution, applied before any JSON handling. For example,
                // `{"s":"{sellerId}"}` with sellerId 42 becomes `{"s":"42"}`.
                var p = template.Replace("{sellerId}", sellerId).Replace("{storeId}", storeId);
                report.AppendLine($"--- attempt{attempt} ---");
                report.AppendLine("payload=" + ProbeClip(p, 2000));
                // This default API is `item.create`, which differs from the `channel.item.create`
                // default used by the matrix and copyitem modes.
                var apiOverride = Environment.GetEnvironmentVariable("NORVETRA_CREATE_PROBE_API") ?? "mtop.ele.newretail.item.create";
                var (ok, body, err) = await ElemeMtop.CallAsync(core, apiOverride, p, attempts: 2);
                report.AppendLine($"create.ok={ok}|err={err}");
                report.AppendLine("create.body=" + ProbeClip(body, 2500));
            }
        }
        return report.ToString();
    }

}
