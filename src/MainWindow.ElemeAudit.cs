/*
 * Runs a store check for one 饿了么 store and reports everything through ReleaseCheckLine.
 * ReleaseEleCheckAsync picks a store, prepares and warms a background session, opens the manage
 * page, and reads the shop's seller and store ids through ElemeCopyService before pulling item
 * JSON up to a cap. Each item is parsed into a row while per-key counters for status, sellability,
 * category levels and store category build up. Property rules are then fetched per category, and
 * each row is checked for missing required properties and for input properties filled with "1".
 * The raw items and a 30-row sample are dumped to files at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;

namespace Norvetra;

public partial class MainWindow : Window
{
    private async Task ReleaseEleCheckAsync()
    {
        try
        {
            var pick = Environment.GetEnvironmentVariable("NORVETRA_SMOKE_STORE") ?? "";
            // A non-blank NORVETRA_SMOKE_STORE picks the first store whose name contains it,
            // ignoring case. If it is unset or matches nothing, the first store on the 饿了么
            // platform is used instead.
            var store = string.IsNullOrWhiteSpace(pick)
                ? stores.FirstOrDefault(item => item.Platform == "饿了么")
                : stores.FirstOrDefault(item => item.Name.Contains(pick, StringComparison.OrdinalIgnoreCase)) ?? stores.FirstOrDefault(item => item.Platform == "饿了么");
            // When no store matches, the run stops here, before any session is created.
            if (store == null) { ReleaseCheckLine("no-eleme-store"); return; }
            ReleaseCheckLine($"store={store.Name}({store.Id}) platform={store.Platform}");
            var session = EnsureBackgroundSession(store);
            // The warm-up result is only logged below and is never checked, so the run carries on
            // whatever it returns.
            var warm = await WarmUpBackgroundAsync(session, store.Name);
            await ElemeCopyService.OpenManageAsync(session);
            var service = new ElemeCopyService(session, session);
            // On failure the run stops with the service's LastError. TargetSellerId and
            // TargetStoreId are logged and used only after this succeeds.
            if (!await service.ReadShopAsync(session)) { ReleaseCheckLine($"shop-error={service.LastError}"); return; }
            ReleaseCheckLine($"warm={warm} sellerId={service.TargetSellerId} storeId={service.TargetStoreId}");
            var cap = 80;
            {
                // The cap defaults to 80. An integer in the variable replaces it but is raised to
                // at least 1, so "0" or "-5" give 1. A non-number or a missing variable keeps 80.
                if (int.TryParse(Environment.GetEnvironmentVariable("NORVETRA_SMOKE_ELEAUDIT_PAGES"), out var n)) cap = Math.Max(n, 1);
            }
            // ReleaseCheckLine is passed in as the logging callback. Each returned string is one
            // item's JSON and is parsed separately below.
            var items = await service.ReadItemsAsync(session, service.TargetSellerId, service.TargetStoreId, ReleaseCheckLine, cap);
            ReleaseCheckLine($"items={items.Count}");
            // Status counts are keyed by the status number as text, so the listing below sorts
            // them as strings, not numerically.
            var statusCount = new Dictionary<string, int>(StringComparer.Ordinal);
            var canSellCount = new Dictionary<string, int>(StringComparer.Ordinal);
            var catCount = new Dictionary<string, int>(StringComparer.Ordinal);
            var subCatCount = new Dictionary<string, int>(StringComparer.Ordinal);
            var leafCount = new Dictionary<string, int>(StringComparer.Ordinal);
            var leafOffline = new Dictionary<string, int>(StringComparer.Ordinal);
            var storeCatCount = new Dictionary<string, int>(StringComparer.Ordinal);
            // Counts individual property entries. garbageItems further down counts items instead.
            var garbage = 0;
            var rows = new List<(string title, int stat, bool can, string cateId, string cate, string customCat, string outId, (string barCode, List<(long propId,string propText,string valueText,bool input)> props) info)>();
            foreach (var json in items)
            {
                try
                {
                    // If this item's parsing throws, only an item-parse-error line is logged. The
                    // item is then left out of rows and out of every counter.
                    using var doc = JsonDocument.Parse(json);
                    var r = doc.RootElement;
                    var title = CrossCopyHelpers.Text(r, "title");
                    var stat = (int)Math.Round(CrossCopyHelpers.Number(r, "status"));
                    // An item counts as sellable only when the raw itemCanSell text is exactly
                    // "true". A missing field or any other value counts as not sellable.
                    var can = CrossCopyHelpers.RawText(r, "itemCanSell") == "true";
                    var cate1 = CrossCopyHelpers.Text(r, "cateName1");
                    var cate2 = CrossCopyHelpers.Text(r, "cateName2");
                    var leafCate = CrossCopyHelpers.Text(r, "cateName");
                    var cateId = CrossCopyHelpers.RawText(r, "cateId");
                    // Only the non-empty category levels are joined, so "A", "" and "C" give
                    // "A/C".
                    var cate = string.Join('/', new[] { cate1, cate2, leafCate }.Where(part => part.Length > 0));
                    var customCat = CrossCopyHelpers.Text(r, "customCategoryName");
                    // If customCategoryName is empty, the first entry of a non-empty
                    // customCategoryList is read, using the keys customCategoryName and catePath.
                    if (customCat.Length == 0 && r.TryGetProperty("customCategoryList", out var ccat) && ccat.ValueKind == JsonValueKind.Array && ccat.GetArrayLength() > 0) customCat = CrossCopyHelpers.Text(ccat[0], "customCategoryName", "catePath");
                    var props = new List<(long propId, string propText, string valueText, bool input)>();
                    if (r.TryGetProperty("itemPropValues", out var pv) && pv.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var p in pv.EnumerateArray())
                        {
                            var propId = (long)Math.Round(CrossCopyHelpers.Number(p, "propId"));
                            var propText = CrossCopyHelpers.Text(p, "propText");
                            var valueText = CrossCopyHelpers.Text(p, "valueText");
                            var input = CrossCopyHelpers.RawText(p, "inputValue") == "true";
                            props.Add((propId, propText, valueText, input));
                            // Only input-type properties whose value is exactly "1" are counted
                            // here.
                            if (input && valueText == "1") garbage++;
                        }
                    }
                    rows.Add((title, stat, can, cateId, cate, customCat, CrossCopyHelpers.RawText(r, "outId"), (CrossCopyHelpers.Text(r, "barCode"), props)));
                    var k = stat.ToString();
                    statusCount[k] = statusCount.TryGetValue(k, out var v) ? v + 1 : 1;
                    var ck = can ? "可售" : "不可售";
                    canSellCount[ck] = canSellCount.TryGetValue(ck, out var v2) ? v2 + 1 : 1;
                    if (cate1.Length > 0) catCount[cate1] = catCount.TryGetValue(cate1, out var v3) ? v3 + 1 : 1;
                    if (cate2.Length > 0) subCatCount[cate2] = subCatCount.TryGetValue(cate2, out var v4) ? v4 + 1 : 1;
                    // Off-sale counts are kept per leaf category only for items whose rounded
                    // status equals StockBulkService.ElemeOffSale.
                    if (leafCate.Length > 0) { leafCount[leafCate] = leafCount.TryGetValue(leafCate, out var v5) ? v5 + 1 : 1; if (stat == StockBulkService.ElemeOffSale) leafOffline[leafCate] = leafOffline.TryGetValue(leafCate, out var v6) ? v6 + 1 : 1; }
                    if (customCat.Length > 0) storeCatCount[customCat] = storeCatCount.TryGetValue(customCat, out var v7) ? v7 + 1 : 1;
                }
                catch (Exception ex) { ReleaseCheckLine("item-parse-error: " + ex.Message); }
            }
            ReleaseCheckLine("--- 状态分布（0=在售 -2=已下架 -1=删除）---");
            foreach (var pair in statusCount.OrderBy(pair => pair.Key)) ReleaseCheckLine($"  status {pair.Key} = {pair.Value}");
            ReleaseCheckLine("--- 平台可售标记 ---");
            foreach (var pair in canSellCount.OrderByDescending(pair => pair.Value)) ReleaseCheckLine($"  {pair.Key} = {pair.Value}");
            ReleaseCheckLine("--- 一级类目分布 ---");
            // The category listings are cut to the 20, 20, 30 and 25 most frequent keys
            // respectively.
            foreach (var pair in catCount.OrderByDescending(pair => pair.Value).Take(20)) ReleaseCheckLine($"  {pair.Key} = {pair.Value}");
            ReleaseCheckLine("--- 二级类目分布 ---");
            foreach (var pair in subCatCount.OrderByDescending(pair => pair.Value).Take(20)) ReleaseCheckLine($"  {pair.Key} = {pair.Value}");
            ReleaseCheckLine("--- 叶子类目分布（含下架数）---");
            // A leaf category with no off-sale items shows 0.
            foreach (var pair in leafCount.OrderByDescending(pair => pair.Value).Take(30)) ReleaseCheckLine($"  {pair.Key} = {pair.Value}（下架 {(leafOffline.TryGetValue(pair.Key, out var off) ? off : 0)}）");
            ReleaseCheckLine("--- 店内分类分布 ---");
            foreach (var pair in storeCatCount.OrderByDescending(pair => pair.Value).Take(25)) ReleaseCheckLine($"  {pair.Key} = {pair.Value}");
            ReleaseCheckLine($"--- 属性垃圾填充（输入型属性填了 1）：{garbage} 处 ---");
            var ruleCache = new Dictionary<string, Dictionary<long, ElemeCopyService.PropRule>>(StringComparer.Ordinal);
            foreach (var sample in rows)
            {
                // Rules are fetched one request at a time, in row order, for at most 40 distinct
                // non-empty category ids. Rows in categories beyond that limit are skipped by the
                // required-property check.
                if (sample.cateId.Length == 0 || ruleCache.ContainsKey(sample.cateId) || ruleCache.Count >= 40) continue;
                ruleCache[sample.cateId] = await service.ReadPropRulesAsyncFor(sample.cateId);
            }
            ReleaseCheckLine($"--- 类目必填规则获取：{ruleCache.Count} 个类目 ---");
            var missingCount = new Dictionary<string, int>(StringComparer.Ordinal);
            var missingSamples = new List<string>();
            var garbageItems = 0;
            var requiredChecked = 0;
            foreach (var sample in rows)
            {
                var valueByProp = new Dictionary<long, string>();
                // Empty values are left out. If a propId appears more than once, the last
                // non-empty value wins.
                foreach (var p in sample.info.props) if (p.valueText.Length > 0) valueByProp[p.propId] = p.valueText;
                // 校验侧看到的「垃圾填 1」只看输入型属性：饿了么自有的选择型属性选项恰好是 1，不是垃圾
                if (sample.info.props.Any(prop => prop.input && prop.valueText == "1")) garbageItems++;
                // Rows with no category id, or whose category has no cached or null rules, still
                // count toward garbageItems but are not checked for required properties.
                if (sample.cateId.Length == 0 || !ruleCache.TryGetValue(sample.cateId, out var rules) || rules == null) continue;
                var missing = new List<string>();
                foreach (var rule in rules.Values)
                {
                    if (!rule.Required) continue;
                    // This counts checks, not items: 3 items in a category with 2 required rules
                    // add 6.
                    requiredChecked++;
                    // A required property counts as missing when the item has no non-empty value
                    // for its PropId.
                    if (!valueByProp.TryGetValue(rule.PropId, out var v) || v.Length == 0) missing.Add(rule.Name);
                }
                if (missing.Count == 0) continue;
                foreach (var name in missing) missingCount[name] = missingCount.TryGetValue(name, out var v) ? v + 1 : 1;
                // Only the first 25 items with missing properties, in row order, are kept as
                // samples.
                if (missingSamples.Count < 25) missingSamples.Add($"{sample.title}（status={sample.stat}）缺：{string.Join('、', missing)}");
            }
            ReleaseCheckLine($"--- 必填属性缺失：合计检查 {requiredChecked} 项必填，缺失分布如下 ---");
            foreach (var pair in missingCount.OrderByDescending(pair => pair.Value).Take(30)) ReleaseCheckLine($"  缺「{pair.Key}」= {pair.Value}");
            foreach (var sample in missingSamples) ReleaseCheckLine("  样本 " + sample);
            // The denominator is the number of parsed rows, which excludes items that failed to
            // parse.
            ReleaseCheckLine($"--- 带垃圾属性（输入型填 1）的商品数：{garbageItems}/{rows.Count} ---");
            // All raw item strings, including ones that failed to parse, are written one per line,
            // with the store name passed through SafeName for the file name.
            CrossCopyHelpers.Dump("饿了么门店体检-" + CrossCopyHelpers.SafeName(store.Name) + "-商品.jsonl", string.Join('\n', items));
            // Each of the first 30 rows becomes one pipe-separated line: status, sellability,
            // category path, store category, outId and title, followed by all property text=value
            // pairs.
            var lines = rows.Take(30).Select(item => $"{item.stat}|{(item.can ? "可售" : "不可售")}|{item.cate}|{item.customCat}|{item.outId}|{item.title}｜props=" + string.Join(';', item.info.props.Select(prop => prop.propText + "=" + prop.valueText)));
            CrossCopyHelpers.Dump("饿了么门店体检-" + CrossCopyHelpers.SafeName(store.Name) + "-样本.txt", string.Join(Environment.NewLine, lines));
            ReleaseCheckLine("done");
        }
        catch (Exception error)
        {
            // The full exception text, not just its message, is logged, and the run ends without
            // rethrowing.
            ReleaseCheckLine("异常：" + error?.ToString());
        }
    }
}
