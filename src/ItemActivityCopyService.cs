/*
 * Copies live item-level promotions of two kinds, the discount activities and the 超值单品 list, from
 * a source store to a target store by driving two logged-in back-office WebView2 pages. RunAsync
 * reads the source lists page by page, keeps entries whose IsLive check passes, and reads the
 * target's own live entries so that skus already covered are skipped. It then resolves each source
 * item to a target skuId through the skuQuery search and either reports a dry run or posts create
 * and save requests. Every request is a fetch injected into the page by CallOnceAsync, which parks
 * its result on one shared window global that StatusScript polls and ReadScript consumes, so calls
 * on the same WebView must run one at a time. The JSON helpers at the end turn missing or
 * string-typed fields into defaults instead of throwing.
 */
using System.Text.Json;

namespace Norvetra;

public static class ItemActivityCopyService
{
    /// <summary>
    /// Sent unchanged as actType in the discount list, activity-name and create request bodies.
    /// </summary>
    public const int DiscountActType = 17;
    /// <summary>
    /// Sent unchanged as type in the list and save bodies, and as both policyType and type in
    /// skuQuery bodies.
    /// </summary>
    public const int ExplosiveType = 56;

    /// <summary>
    /// The paths are relative, so the injected fetch resolves them against the page's own origin
    /// and sends the page's cookies. The WebView must therefore already be showing the store's back
    /// office. The query strings are sent exactly as written.
    /// </summary>
    public const string DiscountListPath = "/sg/business/item/activity/query/pageList?yodaReady=h5&csecplatform=4&csecversion=4.3.0";
    public const string ExplosiveListPath = "/api/sg/promotion/productAct/list?yodaReady=h5&csecplatform=4&csecversion=4.3.0";
    public const string SkuQueryPath = "/api/sg/promotion/skuQuery?yodaReady=h5&csecplatform=4&csecversion=4.3.0";
    /// <summary>
    /// Unlike the list and query paths, the two write paths carry no query string.
    /// </summary>
    public const string DiscountCreatePath = "/sg/business/activity/uploadActivityOnline";
    public const string ExplosiveSavePath = "/api/sg/promotion/saleProduct/syncSave";

    /// <summary>
    /// Reads the shared fetch state without clearing it. When the global is null, for example after
    /// ReadScript has consumed it, it reports not done with an empty error and status 0.
    /// </summary>
    private const string StatusScript = "(() => { const state = window.__mbItemActFetch; return state ? { done: !!state.done, error: state.error || '', status: state.status || 0 } : { done: false, error: '', status: 0 }; })()";
    /// <summary>
    /// Returns the response text and nulls the global. This keeps a later status poll from seeing a
    /// finished state that belongs to an earlier request.
    /// </summary>
    private const string ReadScript = "(() => { const state = window.__mbItemActFetch; const text = (state && state.text) || ''; window.__mbItemActFetch = null; return text; })()";

    // ── 解析 ──
    public static (bool Ok, string Message, List<DiscountItem> Items, int TotalCount) ParseDiscountList(string json)
    {
        // Every return path hands back this list, never null, so callers can enumerate Items
        // without a check.
        var items = new List<DiscountItem>();
        // An empty or whitespace body is reported as a failure, not as an empty list.
        // ReadDiscountsAsync already handles an empty string itself, so this mainly guards direct
        // callers.
        if (string.IsNullOrWhiteSpace(json)) return (false, "折扣活动列表没有返回内容", items, 0);
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Code returns -1 when "code" is missing or not an integer, so a body without a code
            // also lands in the failure branch, e.g. with the message "code=-1".
            var code = Code(root);
            if (code != 0)
            {
                var message = Message(root);
                return (false, message.Length > 0 ? message : "code=" + code, items, 0);
            }
            // A success body with no data object counts as success with zero items.
            // ReadDiscountsAsync then stops paging because the page came back empty.
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                return (true, "", items, 0);
            var total = 0;
            if (data.TryGetProperty("respPage", out var respPage) && respPage.ValueKind == JsonValueKind.Object)
            {
                if (respPage.TryGetProperty("page", out var page) && page.ValueKind == JsonValueKind.Object)
                    total = (int)Num(page, "totalCount");
                if (respPage.TryGetProperty("pageContent", out var content) && content.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in content.EnumerateArray())
                    {
                        // Missing or unparseable numbers fall back per field: ActStatus and
                        // DayLimit to -1, OrderLimit to 1, AutoDelayDays to 30, everything else to
                        // 0, and strings to "". ApplyCustomer takes only the first number found in
                        // applyCustomerList.
                        var parsed = new DiscountItem
                        {
                            ItemActId = Text(item, "itemActId"),
                            ActId = Text(item, "actId"),
                            SkuId = (long)Num(item, "skuId"),
                            SkuCode = Text(item, "skuCode"),
                            Upc = Text(item, "upc"),
                            ItemName = Text(item, "itemName"),
                            StartTime = (long)Num(item, "startTime"),
                            EndTime = (long)Num(item, "endTime"),
                            ActStatus = (int)Num(item, "actStatus", -1),
                            OriginalPrice = Dec(item, "originalPrice"),
                            ActPrice = Dec(item, "actPrice"),
                            Discount = Dec(item, "discount"),
                            SettingType = (int)Num(item, "settingType"),
                            DayLimit = (int)Num(item, "dayLimit", -1),
                            OrderLimit = (int)Num(item, "orderLimit", 1),
                            Weeks = Text(item, "weeks"),
                            Period = Text(item, "period"),
                            ApplyCustomer = FirstNumber(item, "applyCustomerList"),
                            AutoDelayDays = (int)Num(item, "autoDelayDays", 30)
                        };
                        // Blank schedules are widened to every weekday and the whole day. These
                        // are the same defaults BuildDiscountCreateJson applies.
                        if (parsed.Weeks.Length == 0) parsed.Weeks = "1,2,3,4,5,6,7";
                        if (parsed.Period.Length == 0) parsed.Period = "00:00-23:59";
                        items.Add(parsed);
                    }
                }
            }
            return (true, "", items, total);
        }
        catch (Exception ex)
        {
            // The returned list may still hold items parsed before the exception.
            // ReadDiscountsAsync discards it whenever Ok is false.
            return (false, "折扣活动列表解析失败：" + ex.Message, items, 0);
        }
    }

    /// <summary>
    /// Besides the items, it returns data.orderLimit, a list-level value that RunAsync later passes
    /// into the save payload. The failure paths report 1 for it.
    /// </summary>
    public static (bool Ok, string Message, List<ExplosiveItem> Items, int TotalCount, int OrderLimit) ParseExplosiveList(string json)
    {
        var items = new List<ExplosiveItem>();
        if (string.IsNullOrWhiteSpace(json)) return (false, "超值单品列表没有返回内容", items, 0, 1);
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var code = Code(root);
            if (code != 0)
            {
                var message = Message(root);
                return (false, message.Length > 0 ? message : "code=" + code, items, 0, 1);
            }
            var total = 0;
            var orderLimit = 1;
            if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            {
                // This list uses data.orderLimit (default 1) and page.count for the total, which
                // are different keys from the discount list's respPage.page.totalCount.
                orderLimit = (int)Num(data, "orderLimit", 1);
                if (data.TryGetProperty("page", out var page) && page.ValueKind == JsonValueKind.Object)
                    total = (int)Num(page, "count");
                if (data.TryGetProperty("pageList", out var list) && list.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in list.EnumerateArray())
                    {
                        // The fallback is -1 so that an absent chargeType can be told apart. Any
                        // negative value becomes null, and BuildExplosiveSaveJson later sends 1 in
                        // place of null.
                        var chargeType = Num(item, "chargeType", -1);
                        var parsed = new ExplosiveItem
                        {
                            Id = (long)Num(item, "id"),
                            SkuId = (long)Num(item, "skuId"),
                            SkuName = Text(item, "skuName"),
                            StartTime = (long)Num(item, "startTime"),
                            EndTime = (long)Num(item, "endTime"),
                            WeeksTime = Text(item, "weeksTime"),
                            Period = Text(item, "period"),
                            DayLimit = (int)Num(item, "dayLimit", -1),
                            OrderLimit = (int)Num(item, "orderLimit", 1),
                            SettingType = (int)Num(item, "settingType", 1),
                            UserType = (int)Num(item, "userType", 2),
                            ActPrice = Dec(item, "actPrice"),
                            Discount = Dec(item, "discount"),
                            Price = Dec(item, "price"),
                            MtCharge = Dec(item, "mtCharge"),
                            PoiCharge = Dec(item, "poiCharge"),
                            ChargeType = chargeType >= 0 ? (int?)chargeType : null,
                            ActStatus = (int)Num(item, "actStatus", -1)
                        };
                        // Blank weeksTime and period get the same all-week, all-day defaults as
                        // discount items.
                        if (parsed.WeeksTime.Length == 0) parsed.WeeksTime = "1,2,3,4,5,6,7";
                        if (parsed.Period.Length == 0) parsed.Period = "00:00-23:59";
                        items.Add(parsed);
                    }
                }
            }
            return (true, "", items, total, orderLimit);
        }
        catch (Exception ex)
        {
            return (false, "超值单品列表解析失败：" + ex.Message, items, 0, 1);
        }
    }

    /// <summary>
    /// The response data is an array of entries, each holding upcCode and skuName plus a nested
    /// skuList. One candidate is produced per sku, and it carries the entry-level UPC and name. Any
    /// error gives an empty or partial list, never an exception, so callers see a bad response as
    /// no matches.
    /// </summary>
    public static List<SkuCandidate> ParseSkuQueryList(string json, string targetPoiId)
    {
        var result = new List<SkuCandidate>();
        if (string.IsNullOrWhiteSpace(json)) return result;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (Code(root) != 0) return result;
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array) return result;
            foreach (var entry in data.EnumerateArray())
            {
                var upc = Text(entry, "upcCode");
                var name = Text(entry, "skuName");
                if (!entry.TryGetProperty("skuList", out var skuList) || skuList.ValueKind != JsonValueKind.Array) continue;
                foreach (var sku in skuList.EnumerateArray())
                {
                    var poiId = Text(sku, "poiId");
                    // The store filter applies only when both ids are non-empty. For a target
                    // "123", a sku with poiId "456" is dropped, while one with an empty poiId is
                    // kept.
                    if (targetPoiId.Length > 0 && poiId.Length > 0 && poiId != targetPoiId) continue;
                    var skuId = (long)Num(sku, "skuId");
                    // Skus without a positive id are dropped because the create and save payloads
                    // need a real skuId.
                    if (skuId <= 0) continue;
                    result.Add(new SkuCandidate(
                        Text(sku, "sourceFoodCode"),
                        upc,
                        name,
                        skuId,
                        Dec(sku, "price")));
                }
            }
        }
        catch (Exception ex)
        {
            // Only logged at debug level. Candidates added before the failing entry are still
            // returned.
            AppLog.WriteDebug("skuQuery 解析失败：" + ex.Message);
        }
        return result;
    }

    /// 同一商品优先按货号匹配，其次 UPC，最后按商品名称（名称匹配只在超值单品兜底）。
    public static SkuCandidate? MatchCandidate(IReadOnlyList<SkuCandidate> candidates, string code, string upc, string name, out string how)
    {
        // The tiers run in a fixed order: code, then UPC, then trimmed name. Within a tier the
        // first candidate in list order wins, and comparisons are ordinal and ignore case. An
        // empty input skips its tier, and how stays "" when nothing matches. For example, code
        // "A1" picks a candidate with SourceFoodCode "a1" even if a later one shares the UPC.
        how = "";
        if (code.Length > 0)
        {
            foreach (var item in candidates)
            {
                if (item.SourceFoodCode.Length > 0 && string.Equals(item.SourceFoodCode, code, StringComparison.OrdinalIgnoreCase))
                {
                    how = "货号";
                    return item;
                }
            }
        }
        if (upc.Length > 0)
        {
            foreach (var item in candidates)
            {
                if (item.Upc.Length > 0 && string.Equals(item.Upc, upc, StringComparison.OrdinalIgnoreCase))
                {
                    how = "UPC";
                    return item;
                }
            }
        }
        // Both sides are trimmed before the name comparison, and candidates whose name is blank
        // after trimming are ignored.
        var trimmed = name.Trim();
        if (trimmed.Length > 0)
        {
            foreach (var item in candidates)
            {
                if (item.SkuName.Trim().Length > 0 && item.SkuName.Trim().Equals(trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    how = "名称";
                    return item;
                }
            }
        }
        return null;
    }

    // ── 构造请求（拆出来便于测试） ──
    public static string BuildDiscountCreateJson(string targetPoiId, string actName, DiscountItem rule, IReadOnlyList<long> targetSkuIds, long startSeconds, long endSeconds)
    {
        // A non-numeric store id parses to 0. That 0 is then sent as operatePoiId and in every
        // skuVoList entry, while singlePoiId keeps the original string.
        var poi = ParseLong(targetPoiId);
        // Times arrive in seconds and are sent in milliseconds, e.g. 60 becomes 60000. The name is
        // cut to its first 25 characters.
        var actInfo = new Dictionary<string, object>
        {
            ["actName"] = Truncate(actName, 25),
            ["startTime"] = startSeconds * 1000,
            ["stopTime"] = endSeconds * 1000,
            ["weeks"] = rule.Weeks.Length > 0 ? rule.Weeks : "1,2,3,4,5,6,7",
            ["time"] = rule.Period.Length > 0 ? rule.Period : "00:00-23:59",
            ["applyCustomer"] = rule.ApplyCustomer,
            ["autoDelayDays"] = rule.AutoDelayDays > 0 ? rule.AutoDelayDays : 30
        };
        var itemLine = new Dictionary<string, object>
        {
            ["orderLimit"] = rule.OrderLimit,
            ["dayLimit"] = rule.DayLimit,
            ["chargeType"] = rule.SettingType == 1 ? 0 : 1
        };
        if (rule.SettingType == 1)
        {
            itemLine["actPrice"] = rule.ActPrice;
        }
        else
        {
            itemLine["actRatio"] = rule.Discount;
        }
        // One skuVoList entry is created per target skuId, all under the same parsed store id,
        // inside a single item line.
        itemLine["skuVoList"] = targetSkuIds.Select(id => (object)new Dictionary<string, object> { ["poiId"] = poi, ["skuId"] = id }).ToList();
        // actInfoStr and itemListStr are JSON text embedded as string values, so they are
        // serialized once on their own and again inside the outer payload. itemListStr always
        // holds exactly one item line.
        var payload = new Dictionary<string, object>
        {
            ["operateAccountType"] = 100,
            ["operatePoiId"] = poi,
            ["actType"] = DiscountActType,
            ["actInfoStr"] = JsonSerializer.Serialize(actInfo),
            ["itemListStr"] = JsonSerializer.Serialize(new List<object> { itemLine }),
            ["singlePoiId"] = targetPoiId
        };
        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// Unlike the discount create body, times here stay in seconds and each sku gets its own list
    /// entry. The store id appears as a one-element string array at the top and as a number inside
    /// each entry.
    /// </summary>
    public static string BuildExplosiveSaveJson(string targetPoiId, int orderLimit, IReadOnlyList<(ExplosiveItem Source, long SkuId, decimal Price)> items, long startSeconds, long endSeconds)
    {
        var poi = ParseLong(targetPoiId);
        var list = new List<object>();
        foreach (var (source, skuId, price) in items)
        {
            // A non-positive UserType falls back to 2, and that value is sent both as userType and
            // as a one-element userTypeCascader array.
            var userType = source.UserType > 0 ? source.UserType : 2;
            list.Add(new Dictionary<string, object?>
            {
                ["startTime"] = startSeconds,
                ["endTime"] = endSeconds,
                ["weeksTime"] = source.WeeksTime.Length > 0 ? source.WeeksTime : "1,2,3,4,5,6,7",
                ["period"] = source.Period.Length > 0 ? source.Period : "00:00-23:59",
                ["isAgree"] = true,
                ["userType"] = userType,
                ["userTypeCascader"] = new[] { userType },
                ["position"] = 0,
                ["settingType"] = source.SettingType,
                ["discount"] = source.SettingType == 0 ? source.Discount : (decimal?)null,
                ["actPrice"] = source.SettingType == 1 ? source.ActPrice : (decimal?)null,
                ["dayLimit"] = source.DayLimit,
                ["orderLimit"] = source.OrderLimit,
                ["chargeType"] = source.ChargeType ?? 1,
                ["mtCharge"] = source.MtCharge,
                ["poiCharge"] = source.PoiCharge,
                ["skuName"] = source.SkuName,
                ["skuId"] = skuId,
                ["poiId"] = poi,
                ["price"] = price
            });
        }
        var payload = new Dictionary<string, object>
        {
            ["type"] = ExplosiveType,
            ["poiId"] = new[] { targetPoiId },
            ["orderLimit"] = orderLimit > 0 ? orderLimit : 1,
            ["syncSaleProductList"] = list
        };
        return JsonSerializer.Serialize(payload);
    }

    // ── 读取源门店 ──
    public static async Task<(bool Ok, string Message, List<DiscountItem> Items)> ReadDiscountsAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core, string poiId, CancellationToken token)
    {
        // Pages through up to 30 pages of 100 rows each. The query sends fixed status and source
        // filters as written. Paging stops on an empty page or once the accumulated count reaches
        // the reported total. With a total of 250, pages 1 to 3 return 100, 100 and 50 rows, and
        // the loop stops at 250. With a missing total (0), it stops after page 1.
        var items = new List<DiscountItem>();
        const int PageSize = 100;
        const int MaxPages = 30;
        var pageNo = 1;
        while (pageNo <= MaxPages)
        {
            token.ThrowIfCancellationRequested();
            var query = new Dictionary<string, object>
            {
                ["actType"] = DiscountActType,
                ["page"] = new Dictionary<string, object> { ["pageNo"] = pageNo, ["pageSize"] = PageSize },
                ["queryReq"] = new Dictionary<string, object> { ["source"] = new[] { -1 }, ["actStatus"] = 101 },
                ["alonePoi"] = true,
                ["loginPoiId"] = poiId
            };
            var body = JsonSerializer.Serialize(query);
            var json = await CallAsync(core, DiscountListPath, body);
            // An empty string means CallAsync used up all its rounds. Rows gathered from earlier
            // pages are returned, but Ok is false, and RunAsync treats that as a failed read.
            if (json.Length == 0)
                return (false, "折扣活动列表没有返回内容（门店登录态可能已失效，请先打开该门店确认能进入商家后台）", items);
            var parsed = ParseDiscountList(json);
            if (!parsed.Ok)
                return (false, parsed.Message, items);
            items.AddRange(parsed.Items);
            if (parsed.Items.Count == 0 || items.Count >= parsed.TotalCount) break;
            pageNo += 1;
        }
        return (true, "", items);
    }

    /// <summary>
    /// Follows the same paging as ReadDiscountsAsync but with a 20-page cap. OrderLimit is taken
    /// from the last page parsed.
    /// </summary>
    public static async Task<(bool Ok, string Message, List<ExplosiveItem> Items, int OrderLimit)> ReadExplosivesAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core, string poiId, CancellationToken token)
    {
        var items = new List<ExplosiveItem>();
        const int PageSize = 100;
        const int MaxPages = 20;
        var orderLimit = 1;
        var pageNo = 1;
        while (pageNo <= MaxPages)
        {
            token.ThrowIfCancellationRequested();
            var query = new Dictionary<string, object>
            {
                ["type"] = ExplosiveType,
                ["poiIds"] = new[] { poiId },
                ["page"] = new Dictionary<string, object> { ["pageNo"] = pageNo, ["pageSize"] = PageSize }
            };
            var json = await CallAsync(core, ExplosiveListPath, JsonSerializer.Serialize(query));
            if (json.Length == 0)
                return (false, "超值单品列表没有返回内容（门店登录态可能已失效，请先打开该门店确认能进入商家后台）", items, orderLimit);
            var parsed = ParseExplosiveList(json);
            if (!parsed.Ok)
                return (false, parsed.Message, items, orderLimit);
            // Each page overwrites orderLimit, so the value from the final page read is the one
            // returned.
            orderLimit = parsed.OrderLimit;
            items.AddRange(parsed.Items);
            if (parsed.Items.Count == 0 || items.Count >= parsed.TotalCount) break;
            pageNo += 1;
        }
        return (true, "", items, orderLimit);
    }

    /// 商品搜索（skuQuery）：按货号 / upc / 名称批量查目标门店的商品信息（skuId、价格）
    public static async Task<List<SkuCandidate>> QuerySkuCandidatesAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core, string targetPoiId, IReadOnlyList<(string Code, string Upc)> wanted, CancellationToken token)
    {
        // Runs two passes over the target store, first by item code and then by UPC. Each pass
        // removes duplicates and sends chunks of 20, so 45 codes become requests of 20, 20 and 5.
        // Every distinct non-empty UPC is queried, whatever the code pass already found.
        var all = new List<SkuCandidate>();
        // 按货号批量查
        var codes = wanted.Where(w => w.Code.Length > 0).Select(w => w.Code).Distinct().ToList();
        for (var offset = 0; offset < codes.Count; offset += 20)
        {
            token.ThrowIfCancellationRequested();
            var chunk = codes.Skip(offset).Take(20).ToList();
            var body = BuildSkuQueryBody(targetPoiId, chunk, Array.Empty<string>());
            var json = await CallAsync(core, SkuQueryPath, body);
            all.AddRange(ParseSkuQueryList(json, targetPoiId));
            // The 250 ms pause applies after every chunk, including the last, but only when there
            // are more than 20 values. A single chunk therefore runs with no delay.
            if (codes.Count > 20) await Task.Delay(250);
        }
        // 再按 upc 批量查（补充没命中货号的）
        var upcs = wanted.Where(w => w.Upc.Length > 0).Select(w => w.Upc).Distinct().ToList();
        for (var offset = 0; offset < upcs.Count; offset += 20)
        {
            token.ThrowIfCancellationRequested();
            var chunk = upcs.Skip(offset).Take(20).ToList();
            var body = BuildSkuQueryBody(targetPoiId, Array.Empty<string>(), chunk);
            var json = await CallAsync(core, SkuQueryPath, body);
            all.AddRange(ParseSkuQueryList(json, targetPoiId));
            if (upcs.Count > 20) await Task.Delay(250);
        }
        // 去重
        var seen = new HashSet<string>();
        var result = new List<SkuCandidate>();
        foreach (var candidate in all)
        {
            // The key combines skuId, code and UPC, and the first occurrence wins, so code-pass
            // results are kept ahead of UPC-pass duplicates. The same skuId with a different code
            // or UPC stays as a separate candidate.
            var key = candidate.SkuId + "|" + candidate.SourceFoodCode + "|" + candidate.Upc;
            if (seen.Add(key)) result.Add(candidate);
        }
        return result;
    }

    /// <summary>
    /// Callers fill either codes or upcs and leave the other empty. skuName is always blank here;
    /// the name search in RunAsync builds the same shape inline with skuName set.
    /// </summary>
    public static string BuildSkuQueryBody(string targetPoiId, IReadOnlyList<string> codes, IReadOnlyList<string> upcs)
    {
        var body = new Dictionary<string, object>
        {
            ["poiIds"] = new[] { targetPoiId },
            ["upcCodes"] = upcs,
            ["skuName"] = "",
            ["policyType"] = ExplosiveType,
            ["sourceFoodCodes"] = codes,
            ["needQueryResult"] = true,
            ["type"] = ExplosiveType
        };
        return JsonSerializer.Serialize(body);
    }

    // ── 跑一遍：折扣活动 + 超值单品 ──
    public static async Task<ItemActivityCopyReport> RunAsync(
        Microsoft.Web.WebView2.Core.CoreWebView2 sourceCore,
        string sourcePoiId,
        Microsoft.Web.WebView2.Core.CoreWebView2 targetCore,
        string targetPoiId,
        bool dryRun,
        int days,
        Action<string>? log,
        CancellationToken token)
    {
        // The discount phase and the 超值单品 phase run independently, so a failed read in the first
        // does not stop the second. Failed counts failed reads, failed groups and rejected skus.
        // Skipped counts groups with nothing to copy. Succeeded counts groups created or dry-run
        // checked. Each report line is status, label and detail separated by tabs.
        var report = new ItemActivityCopyReport();
        log?.Invoke("开始复制商品活动（折扣活动 / 超值单品，按货号匹配到目标门店）…");
        // A page that is not ready after the wait is only logged, and the run carries on with its
        // current state.
        if (!await ActivityCopyService.WaitReadyAsync(sourceCore, 25))
            log?.Invoke("源门店后台页面还没加载完，先按现状读取。");
        if (!await ActivityCopyService.WaitReadyAsync(targetCore, 25))
            log?.Invoke("目标门店后台页面还没加载完，先按现状读取。");

        // One Unix-seconds instant drives every IsLive check in both phases. One window from
        // DefaultWindow(days) is used for every activity this run creates.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var (windowStart, windowEnd) = ActivityCopyService.DefaultWindow(days);

        // ══════════════════ 折扣活动 ══════════════════
        var sourceDiscounts = await ReadDiscountsAsync(sourceCore, sourcePoiId, token);
        if (!sourceDiscounts.Ok)
        {
            report.Failed += 1;
            report.Failures.Add(("折扣活动", sourceDiscounts.Message));
            report.Lines.Add("失败\t折扣活动\t" + sourceDiscounts.Message);
            log?.Invoke("读取源门店折扣活动失败：" + sourceDiscounts.Message);
        }
        else
        {
            // Only source entries that pass IsLive at that instant are copied.
            var liveDiscounts = sourceDiscounts.Items.Where(item => item.IsLive(now)).ToList();
            if (liveDiscounts.Count == 0)
            {
                log?.Invoke("源门店没有进行中的折扣活动商品，折扣活动复制跳过。");
                report.Lines.Add("跳过\t折扣活动\t源门店没有进行中的折扣活动商品");
            }
            else
            {
                // The distinct activity count is used only in the log message.
                var activityCount = liveDiscounts.Select(item => item.ActId).Distinct().Count();
                log?.Invoke($"源门店有 {liveDiscounts.Count} 个进行中的折扣活动商品（分属 {activityCount} 个活动）。");

                // 目标门店已经在做折扣活动（且正在生效）的商品：不再另挂一条，避免同款商品活动叠加
                var occupiedSkus = new HashSet<long>();
                // A failed target read does not stop the phase. occupiedSkus then stays empty, so
                // every matched sku may be created even if the target already has it.
                var targetDiscounts = await ReadDiscountsAsync(targetCore, targetPoiId, token);
                if (targetDiscounts.Ok)
                {
                    foreach (var item in targetDiscounts.Items.Where(item => item.IsLive(now)))
                        if (item.SkuId > 0) occupiedSkus.Add(item.SkuId);
                    if (occupiedSkus.Count > 0)
                        log?.Invoke($"目标门店已有 {occupiedSkus.Count} 个商品在做折扣活动，这些商品会跳过。");
                }
                else
                {
                    log?.Invoke("目标门店折扣活动读取失败：" + targetDiscounts.Message + "，仍会尝试创建。");
                }

                // 货号 → 目标门店 skuId
                var toResolve = liveDiscounts.Select(item => (item.SkuCode, item.Upc)).ToList();
                // Candidates come from code and UPC searches only. MatchCandidate also receives
                // the item name and can still match by name among those candidates.
                var candidates = await QuerySkuCandidatesAsync(targetCore, targetPoiId, toResolve, token);
                // Matches are keyed by position in liveDiscounts, so two source rows for the same
                // sku each resolve on their own.
                var matches = new Dictionary<int, SkuCandidate>();
                for (var index = 0; index < liveDiscounts.Count; index++)
                {
                    var item = liveDiscounts[index];
                    var hit = MatchCandidate(candidates, item.SkuCode, item.Upc, item.ItemName, out _);
                    if (hit != null) matches[index] = hit;
                }
                log?.Invoke($"货号匹配：{matches.Count}/{liveDiscounts.Count} 个折扣活动商品在目标门店找到对应商品" + (matches.Count < liveDiscounts.Count ? $"，{liveDiscounts.Count - matches.Count} 个没找到（跳过）" : "") + "。");

                // 取源活动名称
                var actNames = await ReadActivityNamesAsync(sourceCore, liveDiscounts.Select(item => item.ActId).Distinct().ToList(), token);

                // Seeded with the target's live skus and shared by all groups. Within one run, a
                // target sku is therefore attached to at most one created activity.
                var claimedDiscountSkus = new HashSet<long>(occupiedSkus);
                // Rows from one source activity that share a RuleSignature become one created
                // activity. For example, activity "A" with two distinct signatures produces two
                // groups and two create calls.
                var ruleGroups = liveDiscounts.Select((item, index) => (Item: item, Index: index))
                    .GroupBy(pair => pair.Item.ActId + "#" + pair.Item.RuleSignature());
                foreach (var ruleGroup in ruleGroups)
                {
                    token.ThrowIfCancellationRequested();
                    var members = ruleGroup.ToList();
                    // The first member supplies the activity id, the label and the rule passed to
                    // CreateDiscountAsync, which relies on every member sharing the signature.
                    var actId = members[0].Item.ActId;
                    var ruleLabel = members[0].Item.RuleLabel;
                    var targetSkuIds = new List<long>();
                    // 同款商品在源门店若出现在多条规则记录里，目标门店只挂一次
                    foreach (var member in members)
                    {
                        // Rows without a target match, and rows whose target sku is already
                        // claimed by the target's live list or an earlier group, add nothing.
                        if (!matches.TryGetValue(member.Index, out var hit)) continue;
                        if (claimedDiscountSkus.Contains(hit.SkuId)) continue;
                        if (!claimedDiscountSkus.Add(hit.SkuId)) continue;
                        targetSkuIds.Add(hit.SkuId);
                    }
                    // Nothing to attach means no request is sent; the group counts once as
                    // skipped.
                    if (targetSkuIds.Count == 0)
                    {
                        report.Skipped += 1;
                        report.Lines.Add($"跳过\t折扣活动 {actId}（{ruleLabel}）\t商品都未匹配或目标门店已有同款活动");
                        log?.Invoke($"折扣活动 {actId}（{ruleLabel}）：没有可复制的商品，跳过。");
                        continue;
                    }

                    var label = $"折扣活动 {actId}（{ruleLabel}，{targetSkuIds.Count} 个商品）";
                    // A dry run counts the group as succeeded and moves on without any write or
                    // verification.
                    if (dryRun)
                    {
                        report.Succeeded += 1;
                        report.Lines.Add($"试运行\t{label}\t可按 {days} 天时间窗复制");
                        log?.Invoke($"试运行：{label} 可以复制。");
                        continue;
                    }

                    // Uses the source activity's name when the name lookup found one, otherwise a
                    // label with the local month and day.
                    var actName = actNames.TryGetValue(actId, out var name) && name.Length > 0
                        ? name
                        : $"折扣活动 {DateTime.Now:MM-dd}";
                    var created = await CreateDiscountAsync(targetCore, targetPoiId, actName, members[0].Item, targetSkuIds, windowStart, windowEnd, token);
                    if (!created.Ok)
                    {
                        report.Failed += 1;
                        report.Failures.Add((label, created.Message));
                        report.Lines.Add("失败\t" + label + "\t" + created.Message);
                        log?.Invoke($"{label} 创建失败：{created.Message}");
                        continue;
                    }
                    // Verification only shapes the outcome text. The group already counts as
                    // succeeded because the create returned code 0.
                    var verified = await VerifyDiscountsAsync(targetCore, targetPoiId, targetSkuIds, windowStart, token);
                    report.Succeeded += 1;
                    // If all target skus read back, the outcome is confirmed. Otherwise it reports
                    // a partial count, e.g. "3/5" for five skus of which three were found.
                    var outcome = verified >= targetSkuIds.Count ? $"已在目标门店生效（{verified} 个商品回读确认）" : $"已提交，目标门店列表回读到 {verified}/{targetSkuIds.Count} 个，稍后可在活动页确认";
                    report.Lines.Add("成功\t" + label + "\t" + outcome);
                    log?.Invoke($"{label} {outcome}。");
                    // The 600 ms pause follows only successful creates. Skipped, dry-run and
                    // failed groups continue straight away.
                    await Task.Delay(600);
                }
            }
        }

        // ══════════════════ 超值单品 ══════════════════
        var sourceExplosives = await ReadExplosivesAsync(sourceCore, sourcePoiId, token);
        // A failed source read records one failure for the whole phase.
        if (!sourceExplosives.Ok)
        {
            report.Failed += 1;
            report.Failures.Add(("超值单品", sourceExplosives.Message));
            report.Lines.Add("失败\t超值单品\t" + sourceExplosives.Message);
            log?.Invoke("读取源门店超值单品失败：" + sourceExplosives.Message);
        }
        else
        {
            // Uses the same instant as the discount phase.
            var liveExplosives = sourceExplosives.Items.Where(item => item.IsLive(now)).ToList();
            if (liveExplosives.Count == 0)
            {
                log?.Invoke("源门店没有进行中的超值单品，超值单品复制跳过。");
                report.Lines.Add("跳过\t超值单品\t源门店没有进行中的超值单品");
            }
            else
            {
                log?.Invoke($"源门店有 {liveExplosives.Count} 个进行中的超值单品。");
                // 超值单品列表没有货号/upc，只有商品名称：名称匹配兜底
                var claimedExplosiveSkus = new HashSet<long>();
                // As with discounts, a failed target read leaves the claimed set empty, and
                // creation is still attempted.
                var targetExplosives = await ReadExplosivesAsync(targetCore, targetPoiId, token);
                if (targetExplosives.Ok)
                {
                    foreach (var item in targetExplosives.Items.Where(item => item.IsLive(now)))
                        if (item.SkuId > 0) claimedExplosiveSkus.Add(item.SkuId);
                    if (claimedExplosiveSkus.Count > 0)
                        log?.Invoke($"目标门店已有 {claimedExplosiveSkus.Count} 个超值单品，这些商品会跳过。");
                }
                else
                {
                    log?.Invoke("目标门店超值单品读取失败：" + targetExplosives.Message + "，仍会尝试创建。");
                }

                // This list has no codes or UPCs, so candidates are found by searching the target
                // once per distinct non-blank source name.
                var candidates = new List<SkuCandidate>();
                var distinctNames = liveExplosives.Select(item => item.SkuName).Where(name => name.Trim().Length > 0).Distinct().ToList();
                // One query per name: the search takes a single skuName.
                for (var offset = 0; offset < distinctNames.Count; offset++)
                {
                    token.ThrowIfCancellationRequested();
                    var query = new Dictionary<string, object>
                    {
                        ["poiIds"] = new[] { targetPoiId },
                        ["upcCodes"] = Array.Empty<string>(),
                        ["skuName"] = distinctNames[offset],
                        ["policyType"] = ExplosiveType,
                        ["sourceFoodCodes"] = Array.Empty<string>(),
                        ["needQueryResult"] = true,
                        ["type"] = ExplosiveType
                    };
                    var json = await CallAsync(targetCore, SkuQueryPath, JsonSerializer.Serialize(query));
                    candidates.AddRange(ParseSkuQueryList(json, targetPoiId));
                    // The 250 ms pause is used only when there are more than 10 names.
                    if (distinctNames.Count > 10) await Task.Delay(250);
                }

                // A match needs the trimmed name to be equal ignoring case, and the first such
                // candidate in search order is taken.
                var matches = new Dictionary<int, SkuCandidate>();
                for (var index = 0; index < liveExplosives.Count; index++)
                {
                    var item = liveExplosives[index];
                    var trimmed = item.SkuName.Trim();
                    SkuCandidate? hit = null;
                    if (trimmed.Length > 0)
                    {
                        foreach (var candidate in candidates)
                        {
                            if (candidate.SkuName.Trim().Equals(trimmed, StringComparison.OrdinalIgnoreCase))
                            {
                                hit = candidate;
                                break;
                            }
                        }
                    }
                    hit ??= MatchCandidate(candidates, "", "", trimmed, out _);
                    if (hit != null) matches[index] = hit;
                }
                log?.Invoke($"名称匹配：{matches.Count}/{liveExplosives.Count} 个超值单品在目标门店找到对应商品" + (matches.Count < liveExplosives.Count ? $"，{liveExplosives.Count - matches.Count} 个没找到（跳过）" : "") + "。");

                var copyList = new List<(ExplosiveItem Source, long SkuId, decimal Price)>();
                // Seeded with the target's live skus. When Add returns false, the source item is
                // dropped, so if two source items resolve to the same target sku, only the first
                // in list order is copied.
                var claimed = new HashSet<long>(claimedExplosiveSkus);
                foreach (var (item, index) in liveExplosives.Select((item, index) => (item, index)))
                {
                    if (!matches.TryGetValue(index, out var hit)) continue;
                    if (!claimed.Add(hit.SkuId)) continue;
                    // The target sku's price is used when it is positive, otherwise the source
                    // item's price.
                    copyList.Add((item, hit.SkuId, hit.Price > 0 ? hit.Price : item.Price));
                }
                // This phase writes a single report line for all its skus, unlike the per-group
                // lines of the discount phase.
                if (copyList.Count == 0)
                {
                    report.Skipped += 1;
                    report.Lines.Add("跳过\t超值单品\t商品都未匹配或目标门店已有同款活动");
                    log?.Invoke("超值单品：没有可复制的商品，跳过。");
                }
                else if (dryRun)
                {
                    report.Succeeded += 1;
                    report.Lines.Add($"试运行\t超值单品（{copyList.Count} 个商品）\t可按 {days} 天时间窗复制");
                    log?.Invoke($"试运行：超值单品 {copyList.Count} 个商品可以复制。");
                }
                else
                {
                    // The list-level order limit comes from the source store's list, not from the
                    // target's.
                    var saved = await SaveExplosivesAsync(targetCore, targetPoiId, sourceExplosives.OrderLimit, copyList, windowStart, windowEnd, token);
                    // Only a save in which no sku was accepted counts as a phase failure. With 10
                    // skus and 7 accepted, Succeeded rises by 1 and Failed by 3.
                    if (!saved.Ok && saved.Submitted.Count == 0)
                    {
                        report.Failed += 1;
                        report.Failures.Add(("超值单品", saved.Message));
                        report.Lines.Add($"失败\t超值单品（{copyList.Count} 个商品）\t{saved.Message}");
                        log?.Invoke("超值单品保存失败：" + saved.Message);
                    }
                    else
                    {
                        var rejected = copyList.Count - saved.Submitted.Count;
                        report.Succeeded += 1;
                        if (rejected > 0) report.Failed += rejected;
                        var outcome = rejected > 0 ? $"成功 {saved.Submitted.Count} 个，失败 {rejected} 个（{saved.Message}）" : $"已在目标门店生效（{saved.Submitted.Count} 个商品）";
                        report.Lines.Add($"成功\t超值单品（{copyList.Count} 个商品）\t{outcome}");
                        log?.Invoke("超值单品：" + outcome + "。");
                        if (rejected > 0)
                            report.Failures.Add(("超值单品部分商品", saved.Message));
                    }
                }
            }
        }

        return report;
    }

    // ── 写入 ──
    public static async Task<(bool Ok, string Message)> CreateDiscountAsync(
        Microsoft.Web.WebView2.Core.CoreWebView2 core,
        string targetPoiId,
        string actName,
        DiscountItem rule,
        IReadOnlyList<long> targetSkuIds,
        long startSeconds,
        long endSeconds,
        CancellationToken token)
    {
        // The create call allows 40 seconds per round and up to 3 rounds. Only code 0 counts as
        // success, and the reply's message, or "code=N", is returned otherwise.
        token.ThrowIfCancellationRequested();
        var body = BuildDiscountCreateJson(targetPoiId, actName, rule, targetSkuIds, startSeconds, endSeconds);
        // Unlike the list reads, this call passes its own timeout and round count.
        var json = await CallAsync(core, DiscountCreatePath, body, 40, 3);
        if (json.Length == 0)
            return (false, "创建接口没有返回内容（可能被风控拦下，稍后重试）");
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var code = Code(root);
            if (code == 0)
                return (true, "ok");
            var message = Message(root);
            if (message.Length == 0) message = "code=" + code;
            return (false, message);
        }
        catch (Exception ex)
        {
            return (false, "创建接口返回解析失败：" + ex.Message);
        }
    }

    public static async Task<(bool Ok, string Message, List<long> Submitted)> SaveExplosivesAsync(
        Microsoft.Web.WebView2.Core.CoreWebView2 core,
        string targetPoiId,
        int orderLimit,
        IReadOnlyList<(ExplosiveItem Source, long SkuId, decimal Price)> items,
        long startSeconds,
        long endSeconds,
        CancellationToken token)
    {
        // Sends batches of 30, so 65 items become batches of 30, 30 and 5. A failing batch does
        // not stop later ones, and lastMessage keeps only the most recent failure. Submitted
        // gathers the skus the server marked with succ true. When data is not an array, every sku
        // in an accepted batch is assumed submitted.
        const int BatchSize = 30;
        var succeeded = new List<long>();
        var lastMessage = "";
        var anyOk = false;
        for (var offset = 0; offset < items.Count; offset += BatchSize)
        {
            token.ThrowIfCancellationRequested();
            var chunk = items.Skip(offset).Take(BatchSize).ToList();
            var body = BuildExplosiveSaveJson(targetPoiId, orderLimit, chunk, startSeconds, endSeconds);
            var json = await CallAsync(core, ExplosiveSavePath, body, 40, 3);
            // An empty reply or a non-zero code skips the rest of the loop body through continue,
            // including the pause at the end.
            if (json.Length == 0)
            {
                lastMessage = "保存接口没有返回内容（可能被风控拦下，稍后重试）";
                continue;
            }
            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                var code = Code(root);
                var message = Message(root);
                if (code != 0)
                {
                    lastMessage = message.Length > 0 ? message : "code=" + code;
                    continue;
                }
                // Set for any batch with code 0, even if none of its entries is marked succ.
                anyOk = true;
                if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
                {
                    foreach (var entry in data.EnumerateArray())
                    {
                        var skuId = (long)Num(entry, "skuId");
                        // Only a JSON true in succ counts; false, a missing value or a string
                        // leaves the sku out.
                        if (entry.TryGetProperty("succ", out var succ) && succ.ValueKind == JsonValueKind.True)
                            succeeded.Add(skuId);
                    }
                }
                else
                {
                    foreach (var (_, skuId, _) in chunk) succeeded.Add(skuId);
                }
            }
            catch (Exception ex)
            {
                lastMessage = "保存接口返回解析失败：" + ex.Message;
            }
            // The 400 ms pause follows accepted batches and parse failures, and only when there
            // are more than 30 items in total.
            if (items.Count > BatchSize) await Task.Delay(400);
        }
        // When nothing succeeded and no error was recorded, the message explains that no per-item
        // results came back. "ok" is returned only when no message was set at all.
        if (succeeded.Count == 0 && lastMessage.Length == 0)
            lastMessage = "接口没有返回每个商品的处理结果";
        return (anyOk, lastMessage.Length > 0 ? lastMessage : "ok", succeeded);
    }

    /// 提交后几秒，重新读取目标门店折扣活动，回读确认指定商品真的生效了
    private static async Task<int> VerifyDiscountsAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core, string poiId, IReadOnlyList<long> skuIds, long startSeconds, CancellationToken token)
    {
        // Makes up to three attempts, waiting 1.5 s before the first and 2.5 s before each of the
        // others. Each attempt rereads the whole target list and counts distinct requested skus
        // whose listed startTime is within 120 of startSeconds. The first non-zero count is
        // returned at once: for skus 1, 2 and 3, finding two on the first read returns 2 without
        // polling again.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            token.ThrowIfCancellationRequested();
            await Task.Delay(attempt == 0 ? 1500 : 2500);
            var read = await ReadDiscountsAsync(core, poiId, token);
            if (!read.Ok) continue;
            var found = read.Items.Where(item => skuIds.Contains(item.SkuId) && Math.Abs(item.StartTime - startSeconds) <= 120)
                .Select(item => item.SkuId).Distinct().Count();
            if (found > 0) return found;
        }
        return 0;
    }

    /// 逐个活动 ID 查询活动名称
    private static async Task<Dictionary<string, string>> ReadActivityNamesAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core, IReadOnlyList<string> actIds, CancellationToken token)
    {
        // Looks up at most the first 50 ids, each with one 15-second round and no retry. Any
        // failure just leaves that id out of the map. Names are keyed by the actId in the reply,
        // so other activities returned in the same response are stored too.
        var names = new Dictionary<string, string>();
        foreach (var actId in actIds.Take(50))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var body = JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["actType"] = DiscountActType,
                    ["actQueryVo"] = new Dictionary<string, object> { ["actId"] = actId },
                    ["page"] = new Dictionary<string, object> { ["pageNo"] = 1, ["pageSize"] = 1 }
                });
                var json = await CallAsync(core, "/sg/business/activity/queryActivities", body, 15, 1);
                if (json.Length == 0) continue;
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                if (Code(root) != 0) continue;
                if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) continue;
                if (!data.TryGetProperty("pageContent", out var content) || content.ValueKind != JsonValueKind.Array) continue;
                foreach (var entry in content.EnumerateArray())
                {
                    var foundId = Text(entry, "actId");
                    var name = Text(entry, "actName");
                    if (foundId.Length > 0 && name.Length > 0)
                        names[foundId] = name;
                }
            }
            catch (Exception ex)
            {
                // Logged and ignored, so one bad reply does not stop the remaining lookups.
                AppLog.WriteIgnored(ex);
            }
        }
        return names;
    }

    /// 商品活动接口调用：没有返回内容时等页面就绪后再试。
    private static async Task<string> CallAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core, string path, string body, int timeoutSeconds = 30, int maxRounds = 3)
    {
        // An empty result is the only retry trigger; any non-empty body, including an error reply,
        // is returned at once. Before each retry it waits up to 12 seconds for the page to be
        // ready, then 800 ms more. After the last round it returns "".
        for (var round = 1; round <= maxRounds; round++)
        {
            if (round > 1)
            {
                AppLog.Write($"商品活动接口第 {round} 次重试：{path}");
                await ActivityCopyService.WaitReadyAsync(core, 12);
                await Task.Delay(800);
            }
            var result = await CallOnceAsync(core, path, body, timeoutSeconds);
            if (result.Length > 0) return result;
        }
        return "";
    }

    private static async Task<string> CallOnceAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core, string path, string body, int timeoutSeconds)
    {
        // Serializing path and body produces quoted, escaped string literals that can be embedded
        // safely in the script. The body is already JSON text and is sent as the request body
        // as-is. The script returns right after starting the fetch, which then runs inside the
        // page and records its outcome in the shared global that this call's polling reads.
        var script = "(() => {\n"
            + "  window.__mbItemActFetch = { done: false, error: '', text: '', status: 0 };\n"
            + "  fetch(" + JsonSerializer.Serialize(path) + ", { method: 'POST', credentials: 'include', headers: { 'content-type': 'application/json;charset=UTF-8', 'accept': 'application/json' }, body: " + JsonSerializer.Serialize(body) + " })\n"
            + "    .then(response => response.text().then(text => { const state = window.__mbItemActFetch; state.text = text; state.status = response.status; state.done = true; }))\n"
            + "    .catch(error => { const state = window.__mbItemActFetch; state.error = String((error && error.message) || error); state.done = true; });\n"
            + "  return 'started';\n"
            + "})()";
        try
        {
            await core.ExecuteScriptAsync(script);
        }
        catch
        {
            // If the script cannot be injected, the result is empty, which makes CallAsync try
            // another round.
            return "";
        }
        // Polls every 250 ms, so a 30-second timeout allows 120 status checks.
        var attempts = timeoutSeconds * 4;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            await Task.Delay(250);
            try
            {
                var raw = await core.ExecuteScriptAsync(StatusScript);
                // ExecuteScriptAsync returns the script's result as JSON, so the status object has
                // to be parsed first.
                using var statusDocument = JsonDocument.Parse(raw);
                var status = statusDocument.RootElement;
                if (status.TryGetProperty("done", out var done) && done.ValueKind == JsonValueKind.True)
                {
                    // An error means the fetch itself rejected. The text then stays empty, and
                    // CallAsync retries. The HTTP status is not checked, so bodies from
                    // non-success responses are returned like any other.
                    var error = status.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String ? errEl.GetString() ?? "" : "";
                    var read = await core.ExecuteScriptAsync(ReadScript);
                    // ReadScript's string comes back JSON-encoded and is decoded once here to get
                    // the raw response text.
                    var decoded = JsonSerializer.Deserialize<string>(read) ?? "";
                    if (error.Length > 0) AppLog.Write("商品活动接口请求失败：" + path + "｜" + error);
                    return decoded;
                }
            }
            catch (Exception ex)
            {
                // A failing poll is logged and polling goes on until the attempts run out.
                AppLog.WriteIgnored(ex);
            }
        }
        // On timeout the global is left in place, and the next call's script overwrites it.
        AppLog.Write("商品活动接口超时：" + path);
        return "";
    }

    // ── JSON 小工具 ──
    private static string Text(JsonElement element, string name)
    {
        // Numbers are returned as their raw JSON text, so ids keep their exact digits. Objects,
        // arrays and null all give "".
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)) return "";
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "",
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => ""
        };
    }

    /// <summary>
    /// Numeric strings are parsed with the invariant culture and NumberStyles.Any, e.g. "12.5"
    /// gives 12.5. An unparseable or missing value gives the fallback.
    /// </summary>
    private static double Num(JsonElement element, string name, double fallback = 0)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)) return fallback;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)) return number;
        if (value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed)) return parsed;
        return fallback;
    }

    /// <summary>
    /// Prices and ratios are read as decimal, so values such as 9.9 stay exact. Anything unreadable
    /// gives 0.
    /// </summary>
    private static decimal Dec(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)) return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number)) return number;
        if (value.ValueKind == JsonValueKind.String && decimal.TryParse(value.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed)) return parsed;
        return 0;
    }

    /// <summary>
    /// Returns the first element that parses as an int, skipping the others. For ["x", "3", 5] the
    /// result is 3, and a missing or non-array field gives 0.
    /// </summary>
    private static int FirstNumber(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array) return 0;
        foreach (var entry in value.EnumerateArray())
        {
            if (entry.ValueKind == JsonValueKind.Number && entry.TryGetInt32(out var number)) return number;
            if (entry.ValueKind == JsonValueKind.String && int.TryParse(entry.GetString(), out var parsed)) return parsed;
        }
        return 0;
    }

    /// <summary>
    /// Returns -1 for a missing or non-integer code, e.g. 1.5 or "ok", so such replies are never
    /// taken as success.
    /// </summary>
    private static int Code(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("code", out var value)) return -1;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)) return number;
        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var parsed)) return parsed;
        return -1;
    }

    /// <summary>
    /// Prefers "message" over "msg". A numeric message is returned as its text.
    /// </summary>
    private static string Message(JsonElement root)
    {
        foreach (var name in new[] { "message", "msg" })
        {
            var value = Text(root, name);
            if (value.Length > 0) return value;
        }
        return "";
    }

    private static long ParseLong(string value)
    {
        // A non-numeric or empty id gives 0.
        return long.TryParse(value, out var result) ? result : 0;
    }

    private static string Truncate(string value, int max)
    {
        // Keeps the first max UTF-16 characters; shorter strings are returned unchanged.
        return value.Length > max ? value.Substring(0, max) : value;
    }
}
