/*
 * Copies running promotions from one store to another through platform calls made inside a
 * logged-in merchant browser view. RunAsync first reads the target store's list to see which
 * activity types already run there. For each running source activity of a supported type, it reads
 * the source detail, rebuilds a create command with a new time window, and creates the activity on
 * the target. It then reads how many shops the new activity is bound to and calls finish with the
 * target shop id only when that count is below one. ReadResult judges every reply by its inner
 * data.code, and a dry run stops after the command is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Norvetra;

/// <summary>
/// 平台报活动：把"一家店里进行中的活动"整体复制到另一家店。
/// ① 读当前门店列表里 activityStatus==1 的活动；
/// ② 读每个活动详情（queryWholeActivityDetailInfo / getActivityDetail）；
/// ③ 拼建活动报文、调 createXxx；
/// ④ 读 totalShopSize —— 平台自报的"实际门店数"；
/// ⑤ 已有门店的活动不再调 finish 绑门店。
/// 全程在页面内调官方接口（MtopAsync）。
/// </summary>
public static class ElemeActivityCopyService
{
    /// <summary>
    /// ListApi is read by ReadActivitiesAsync. ShopInfoApi is shared by ReadShopIdAsync and
    /// ReadShopDetailAsync, which parse the same reply differently.
    /// </summary>
    public const string ListApi = "mtop.me.ele.merchant.Common.queryPageActivityCreateList";
    public const string ShopInfoApi = "mtop.me.ele.merchant.Common.getUserSupplierShopInfo";

    /// <summary>
    /// 104 and 107 are the only types that BuildCommand and ReadActivityShopCountAsync handle.
    /// Types 105 and 106 have detail, create and finish endpoints mapped below, but RunAsync never
    /// reaches those endpoints because IsSupported filters both types out.
    /// </summary>
    private const int TypeWhole = 104;
    public const int ShippingType = 107;

    /// <summary>报活动支持复制的类型。</summary>
    public static readonly int[] SupportedTypes = { TypeWhole, ShippingType };

    public static bool IsSupported(int type) => Array.IndexOf(SupportedTypes, type) >= 0;

    /// <summary>
    /// Unmapped codes fall back to the prefix plus the number, so 999 becomes "活动999". RunAsync's
    /// note deduplication matches on these names.
    /// </summary>
    public static string TypeName(int type) => type switch
    {
        101 => "特价商品",
        TypeWhole => "整店满减",
        105 => "部分商品满减",
        106 => "店铺券",
        ShippingType => "配送费满减",
        108 => "特价",
        125 => "心意红包",
        _ => "活动" + type
    };

    /// <summary>
    /// DetailApi, CreateApi and FinishApi return an empty string for unmapped types. Their callers
    /// test Length == 0 and reject the type before making any call.
    /// </summary>
    public static string DetailApi(int type) => type switch
    {
        TypeWhole => "mtop.me.ele.merchant.whole.pc.queryWholeActivityDetailInfo",
        105 => "mtop.me.ele.merchant.partreduce.pc.getActivityDetail",
        106 => "mtop.me.ele.merchant.shopcoupon.pc.getActivityDetail",
        ShippingType => "mtop.me.ele.merchant.shipping.pc.getActivityDetailV2",
        _ => ""
    };

    public static string CreateApi(int type) => type switch
    {
        TypeWhole => "mtop.me.ele.merchant.whole.pc.createWholeFullRedActivity",
        105 => "mtop.me.ele.merchant.partreduce.pc.createActivity",
        106 => "mtop.me.ele.merchant.shopcoupon.pc.createActivity",
        ShippingType => "mtop.me.ele.merchant.shipping.pc.createActivityV2",
        _ => ""
    };

    public static string FinishApi(int type) => type switch
    {
        TypeWhole => "mtop.me.ele.merchant.whole.pc.saveWholeFullMarket",
        105 => "mtop.me.ele.merchant.partreduce.pc.finishCreateActivity",
        106 => "mtop.me.ele.merchant.shopcoupon.pc.finishCreateActivity",
        ShippingType => "mtop.me.ele.merchant.shipping.finishCreateActivity",
        _ => ""
    };

    /// <summary>生效窗口默认整点：今天 00:00 → 第 N 天 23:59:59。</summary>
    public static (long Start, long End) DefaultWindow(int days, DateTime? now = null)
    {
        // The window is built from the local calendar date. The DateTimeOffset constructor applies
        // the local offset, so start is local midnight as Unix seconds.
        var d0 = (now ?? DateTime.Now).Date;
        var start = new DateTimeOffset(d0).ToUnixTimeSeconds();
        // Today counts as day one. With days = 3 and midnight T, end is T + 3 days − 1 s, which is
        // 23:59:59 on the third day. A days value of zero or less is raised to 1, so the window
        // ends tonight at 23:59:59.
        var end = new DateTimeOffset(d0.AddDays(Math.Max(1, days))).ToUnixTimeSeconds() - 1;
        return (start, end);
    }

    public static List<ElemeStoreActivity> ParseActivityList(string body)
    {
        var list = new List<ElemeStoreActivity>();
        // The expected shape is data.data.list. A blank body or any missing level yields an empty
        // list rather than an error.
        if (string.IsNullOrWhiteSpace(body)) return list;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("data", out var env)) return list;
            if (!env.TryGetProperty("data", out var inner)) return list;
            if (!inner.TryGetProperty("list", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
            foreach (var it in arr.EnumerateArray())
            {
                var id = ElemeMtop.TextAny(it, "activityId");
                // An entry without an activityId is dropped, since nothing can be copied or
                // deleted without one.
                if (id.Length == 0) continue;
                var ty = ElemeMtop.TextAny(it, "activityType");
                var st = ElemeMtop.TextAny(it, "activityStatus");
                var s0 = ElemeMtop.TextAny(it, "startTime");
                var e0 = ElemeMtop.TextAny(it, "endTime");
                // Non-numeric type, status or times become 0. An entry with status 0 is never
                // treated as running by RunAsync.
                list.Add(new ElemeStoreActivity
                {
                    ActivityId = id,
                    ActivityType = int.TryParse(ty, out var t) ? t : 0,
                    Name = ElemeMtop.Text(it, "activityName"),
                    Status = int.TryParse(st, out var s) ? s : 0,
                    StartTime = long.TryParse(s0, out var ss) ? ss : 0,
                    EndTime = long.TryParse(e0, out var ee) ? ee : 0
                });
            }
        }
        catch { /* 解析失败就拿到什么算什么 */ }
        // If parsing throws partway through the array, the entries added before the failure are
        // still returned.
        return list;
    }

    /// <summary>读当前门店正在进行的活动列表。</summary>
    public static async Task<(bool Ok, string Message, List<ElemeStoreActivity> Items)> ReadActivitiesAsync(MerchantBrowserView view, CancellationToken token)
    {
        // Only the first page, with up to 50 entries, is requested. The query keeps activityType
        // -1 as sent.
        const string query = "{\"activityType\":[-1],\"pageIndex\":1,\"pageSize\":50}";
        // Serializing the query text turns it into a quoted JSON string. The outer param is
        // therefore {"query":"{\"activityType\":[-1],...}"}.
        var param = "{\"query\":" + JsonSerializer.Serialize(query) + "}";
        // The json and retry named arguments bind to the private extension below, which forwards
        // them as post and retries.
        var r = await view.MtopAsync(ListApi, param, json: true, retry: 2).ConfigureAwait(false);
        if (!r.Ok) return (false, r.Message, new List<ElemeStoreActivity>());
        return (true, "", ParseActivityList(r.Body));
    }

    /// <summary>读当前门店自己的数值门店号（ele_id / wid），绑门店报文要它。</summary>
    public static async Task<(bool Ok, string ShopIdString, string Message)> ReadShopIdAsync(MerchantBrowserView view, CancellationToken token)
    {
        // The id is taken from customerInfo.eleId first and from shopDetailResponse.wid only when
        // eleId is empty.
        var r = await view.MtopAsync(ShopInfoApi, "{}", json: true, retry: 2).ConfigureAwait(false);
        if (!r.Ok) return (false, "", r.Message);
        try
        {
            using var doc = JsonDocument.Parse(r.Body);
            if (doc.RootElement.TryGetProperty("data", out var env)
                && env.TryGetProperty("data", out var data))
            {
                if (data.TryGetProperty("customerInfo", out var ci))
                {
                    var eleId = ElemeMtop.TextAny(ci, "eleId");
                    if (eleId.Length > 0) return (true, eleId, "");
                }
                if (data.TryGetProperty("shopDetailResponse", out var sd))
                {
                    var wid = ElemeMtop.TextAny(sd, "wid");
                    if (wid.Length > 0) return (true, wid, "");
                }
            }
        }
        catch (Exception ex) { return (false, "", ex.Message); }
        // This is reached when the envelope lacks data.data or when neither id field has text.
        return (false, "", "没有读取到门店号");
    }

    /// <summary>门店号 + 当前登录身份。</summary>
    public static async Task<(bool Ok, string Why, string ShopIdString, string WidString, string SellerId, string Identity)> ReadShopDetailAsync(MerchantBrowserView view, CancellationToken token)
    {
        // This parses the same reply as ReadShopIdAsync but collects four values. Each
        // shopDetailResponse value fills its slot only if the customerInfo value was empty.
        var r = await view.MtopAsync(ShopInfoApi, "{}", json: true, retry: 2).ConfigureAwait(false);
        if (!r.Ok) return (false, r.Message, "", "", "", "");
        try
        {
            using var doc = JsonDocument.Parse(r.Body);
            if (!doc.RootElement.TryGetProperty("data", out var env)
                || !env.TryGetProperty("data", out var data))
                return (false, "结构不对", "", "", "", "");
            var eleId = ""; var wid = ""; var seller = ""; var role = "";
            if (data.TryGetProperty("customerInfo", out var ci))
            {
                eleId = ElemeMtop.TextAny(ci, "eleId");
                wid = ElemeMtop.TextAny(ci, "storeId");
                seller = ElemeMtop.TextAny(ci, "sellerId");
                role = ElemeMtop.TextAny(ci, "loginRole") + "/" + ElemeMtop.TextAny(ci, "role");
            }
            if (data.TryGetProperty("shopDetailResponse", out var sd))
            {
                // ShopIdString falls back to shopDetailResponse.wid, while WidString is read from
                // storeId in both objects.
                if (eleId.Length == 0) eleId = ElemeMtop.TextAny(sd, "wid");
                if (wid.Length == 0) wid = ElemeMtop.TextAny(sd, "storeId");
                if (seller.Length == 0) seller = ElemeMtop.TextAny(sd, "sellerId");
            }
            // Success needs only one of the two ids, so seller and role may come back empty.
            if (eleId.Length == 0 && wid.Length == 0)
                return (false, "没有读取到门店号", "", "", "", "");
            return (true, "", eleId, wid, seller, role);
        }
        catch (Exception ex) { return (false, ex.Message, "", "", "", ""); }
    }

    /// <summary>读活动详情，原样返回（报文要把详情原样带过去，只换时间）。</summary>
    public static async Task<(bool Ok, string Body, string Message)> ReadDetailAsync(MerchantBrowserView view, int type, string activityId, CancellationToken token)
    {
        var api = DetailApi(type);
        if (api.Length == 0) return (false, "", "不支持的活动类型：" + TypeName(type));
        // IdJson sends numeric ids bare and quotes all others. "123" becomes 123, and "a1" becomes
        // "a1" in quotes.
        var param = "{\"activityId\":" + IdJson(activityId) + "}";
        var r = await view.MtopAsync(api, param, json: true, retry: 2).ConfigureAwait(false);
        if (!r.Ok) return (false, "", r.Message);
        // A transport success can still be a platform rejection. The body is returned either way,
        // so callers can inspect it.
        var (ok, msg, _) = ReadResult(r.Body);
        return ok ? (true, r.Body, "") : (false, r.Body, msg);
    }

    // ---- 报文拼装 ----

    /// <summary>拼 createActivityV2（配送费满减）的 command 报文，必填字段缺失就抛错。</summary>
    public static string BuildShippingCommand(string detailBody, long start, long end)
    {
        // Parse throws on invalid JSON. RunAsync wraps BuildCommand in try/catch and counts such
        // an exception as a build failure.
        using var doc = JsonDocument.Parse(detailBody);
        if (!doc.RootElement.TryGetProperty("data", out var env)
            || !env.TryGetProperty("data", out var d0))
            throw new InvalidOperationException("活动详情结构不对");
        // customerType and userDayOrderLimit default to 1 when they are absent or not numbers.
        // GetProperty throws if periodAndRuleList is missing, and that throw is the required-field
        // check. The rule list is re-parsed from raw text so the new JsonObject owns its own node.
        return new JsonObject
        {
            ["customerType"] = d0.TryGetProperty("customerType", out var ct) && ct.ValueKind == JsonValueKind.Number ? ct.GetInt32() : 1,
            ["activityName"] = ElemeMtop.Text(d0, "activityName"),
            ["autopost"] = false,
            ["startTime"] = start,
            ["endTime"] = end,
            ["userDayOrderLimit"] = d0.TryGetProperty("userDayOrderLimit", out var ul) && ul.ValueKind == JsonValueKind.Number ? ul.GetInt32() : 1,
            ["periodAndRuleList"] = JsonNode.Parse(d0.GetProperty("periodAndRuleList").GetRawText())
        }.ToJsonString();
    }

    /// <summary>拼 createWholeFullRedActivity（整店满减）的 command 报文。</summary>
    public static string BuildWholeCommand(string detailBody, long start, long end)
    {
        using var doc = JsonDocument.Parse(detailBody);
        if (!doc.RootElement.TryGetProperty("data", out var env)
            || !env.TryGetProperty("data", out var d0))
            throw new InvalidOperationException("活动详情结构不对");
        // Name, window and autopost are always written. The detail's own start and end times are
        // replaced by the window.
        var obj = new JsonObject
        {
            ["activityName"] = ElemeMtop.Text(d0, "activityName"),
            ["startTime"] = start,
            ["endTime"] = end,
            ["autopost"] = false
        };
        // 业务字段：详情里有就原样带上，缺了就不写
        string[] copyFields = { "wholeWeek", "selectedWeekDay", "saleTimeType", "saleTimePeriodList", "fullReduceRuleList", "channel" };
        // A field whose value is JSON null is treated like a missing one. Each kept value is
        // re-parsed from raw text because JsonObject takes JsonNode values, not JsonElement
        // values.
        foreach (var f in copyFields)
        {
            if (d0.TryGetProperty(f, out var v) && v.ValueKind != JsonValueKind.Null)
                obj[f] = JsonNode.Parse(v.GetRawText());
        }
        // A detail whose fullReduceRuleList is absent or null throws here, so no command without
        // reduce rules is sent.
        if (!obj.ContainsKey("fullReduceRuleList"))
            throw new InvalidOperationException("活动详情里没有满减规则");
        return obj.ToJsonString();
    }

    /// <summary>按类型拼 command 报文。</summary>
    public static string BuildCommand(int type, string detailBody, long start, long end) => type switch
    {
        TypeWhole => BuildWholeCommand(detailBody, start, end),
        ShippingType => BuildShippingCommand(detailBody, start, end),
        _ => throw new InvalidOperationException("不支持的活动类型：" + TypeName(type))
    };

    // ---- 建活动 ----

    /// <summary>在目标门店建活动，返回新活动号。</summary>
    public static async Task<(bool Ok, string Message, string NewActivityId)> CreateAsync(MerchantBrowserView view, int type, string command, CancellationToken token)
    {
        var api = CreateApi(type);
        if (api.Length == 0) return (false, "不支持的活动类型：" + TypeName(type), "");
        // The command is sent as a quoted string inside the param, not as a nested object.
        var param = "{\"command\":" + JsonSerializer.Serialize(command) + "}";
        var r = await view.MtopAsync(api, param, json: true, retry: 2).ConfigureAwait(false);
        if (!r.Ok) return (false, "建活动失败：" + r.Message, "");
        // ReadResult takes the new id from data.data.activityId. On rejection the id is still
        // passed back, but RunAsync ignores it.
        var (ok, msg, id) = ReadResult(r.Body);
        return ok ? (true, "", id) : (false, msg, id);
    }

    /// <summary>生效报文走驼峰：shopIdString，不是下划线 shop_id_string。</summary>
    public static string BuildFinishPayload(int type, string activityId, string shopIdString)
    {
        // shopIdString is always serialized as a JSON string, even when it holds digits. The
        // activity id uses the IdJson rule.
        var idJson = IdJson(activityId);
        var shopJson = JsonSerializer.Serialize(shopIdString);
        // The shipping finish is sent flat: {"activityId":123,"shopIdString":"456"}.
        if (type == ShippingType)
            return "{\"activityId\":" + idJson + ",\"shopIdString\":" + shopJson + "}";
        if (type == TypeWhole)
        {
            // saveWholeFullMarket 的报文外层还有一层 command（内层才是带 shopIdString 的活动字段）
            var inner = "{\"activityId\":" + idJson + ",\"shopIdString\":" + shopJson + "}";
            // The inner object is serialized again, so the command value is a string:
            // {"command":"{\"activityId\":123,...}"}.
            return "{\"command\":" + JsonSerializer.Serialize(inner) + "}";
        }
        // 其余类型：装进 command 字段的字符串里
        var mid = "{\"activityId\":" + idJson + ",\"shopIdString\":" + shopJson + (type == 105 ? ",\"upcUrl\":\"\"" : "") + "}";
        // Type 105 also sends an empty upcUrl inside the command string.
        return "{\"command\":" + JsonSerializer.Serialize(mid) + "}";
    }

    public static async Task<(bool Ok, string Message)> FinishAsync(MerchantBrowserView view, int type, string activityId, string shopIdString, CancellationToken token)
    {
        var api = FinishApi(type);
        if (api.Length == 0) return (false, "不支持的活动类型：" + TypeName(type));
        var param = BuildFinishPayload(type, activityId, shopIdString);
        var r = await view.MtopAsync(api, param, json: true, retry: 2).ConfigureAwait(false);
        // A transport failure is prefixed here. A platform rejection instead passes through
        // ReadResult's message unchanged.
        if (!r.Ok) return (false, "生效失败：" + r.Message);
        var (ok, msg, _) = ReadResult(r.Body);
        return (ok, msg);
    }

    /// <summary>删活动接口：整店满减走 whole 命名空间，其余走 CommonPc 批量删。</summary>
    public static string DeleteApiOf(int type) =>
        type == TypeWhole ? "mtop.me.ele.merchant.whole.pc.deleteWholeFullRedActivity" : DeleteApi;
    /// <summary>
    /// DeleteApi serves every type except 104, including types this class cannot create.
    /// </summary>
    public const string DeleteApi = "mtop.me.ele.merchant.CommonPc.batchDeleteActivity";

    /// <summary>删错门店的活动。整店接口是 whole 命名空间，其余是 CommonPc 批量删（data.data.failList）。</summary>
    public static async Task<(bool Ok, string Message)> DeleteAsync(MerchantBrowserView view, int type, string activityId, CancellationToken token)
    {
        var api = DeleteApiOf(type);
        // The whole-store delete takes one activityId, and its result is judged by ReadResult
        // alone.
        if (type == TypeWhole)
        {
            var wholeParam = "{\"activityId\":" + IdJson(activityId) + "}";
            var wholeReply = await view.MtopAsync(api, wholeParam, json: true, retry: 2).ConfigureAwait(false);
            if (!wholeReply.Ok) return (false, "删除失败：" + wholeReply.Message);
            var wholeResult = ReadResult(wholeReply.Body);
            return wholeResult.Ok ? (true, "") : (false, wholeResult.Message);
        }
        var item = "{\"activityId\":" + IdJson(activityId) + ",\"activityType\":" + type + "}";
        // The list is sent as a string, for example
        // {"command_list":"[{\"activityId\":123,\"activityType\":107}]"}.
        var param = "{\"command_list\":" + JsonSerializer.Serialize("[" + item + "]") + "}";
        var r = await view.MtopAsync(DeleteApi, param, json: true, retry: 2).ConfigureAwait(false);
        if (!r.Ok) return (false, "删除失败：" + r.Message);
        var envOk = ReadResult(r.Body);
        if (!envOk.Ok) return (false, envOk.Message);
        // failList 非空就是平台拒了
        using var doc = JsonDocument.Parse(r.Body);
        // GetProperty cannot throw here, because ReadResult only returns Ok when the root has a
        // data property.
        var data = doc.RootElement.GetProperty("data");
        // A reply with code 0 can still list rejected items. A non-empty failList is reported as a
        // failure, with its raw JSON as the message.
        if (data.TryGetProperty("data", out var inner) && inner.ValueKind == JsonValueKind.Object
            && inner.TryGetProperty("failList", out var fl) && fl.ValueKind == JsonValueKind.Array && fl.GetArrayLength() > 0)
            return (false, "删除被平台拒绝：" + fl.GetRawText());
        return (true, "");
    }

    /// <summary>mtop 外层 ret 的 SUCCESS 只代表"调用成功"，真拒绝在 body.data.code。</summary>
    public static (bool Ok, string Message, string ActivityId) ReadResult(string body)
    {
        // The outer ret only says the call went through, so acceptance is judged from data.code.
        if (string.IsNullOrWhiteSpace(body)) return (false, "空响应", "");
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A body without data becomes a failure, and its first 200 characters serve as the
            // message.
            if (!root.TryGetProperty("data", out var data)) return (false, Shorten(body), "");
            string id = "";
            if (data.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object)
                id = ElemeMtop.TextAny(d, "activityId");
            // A missing or non-numeric code counts as 0, which means success.
            // {"data":{"code":0,"data":{"activityId":9}}} gives (true, "", "9"), and
            // {"data":{"code":1,"message":"x"}} gives (false, "x", "").
            var code = data.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0;
            if (code == 0) return (true, "", id);
            var msg = ElemeMtop.Text(data, "message");
            // The message is tried from "message", then "msg", then the shortened body.
            if (msg.Length == 0) msg = ElemeMtop.Text(data, "msg");
            return (false, msg.Length > 0 ? msg : Shorten(body), id);
        }
        catch (Exception ex) { return (false, ex.Message + "｜" + Shorten(body), ""); }
    }

    /// <summary>
    /// Any text that long.TryParse accepts is emitted raw as a JSON number. Everything else is
    /// emitted as a JSON string.
    /// </summary>
    private static string IdJson(string raw) =>
        long.TryParse(raw, out _) ? raw : JsonSerializer.Serialize(raw);

    /// <summary>
    /// Replies are cut to 200 characters so failure messages stay short in logs and reports.
    /// </summary>
    private static string Shorten(string text) => text.Length > 200 ? text.Substring(0, 200) : text;

    /// <summary>本类的接口调用形式：json=true 即以 JSON data POST（MtopAsync 的 post），结果读作 Ok/Body/Message。</summary>
    private static Task<(bool Ok, string Body, string Message)> MtopAsync(this MerchantBrowserView view, string api, string dataJson, bool json, int retry)
        => view.MtopAsync(api, dataJson, post: json, retries: retry);

    /// <summary>
    /// 活动实际绑了多少家门店（verify 接口 totalShopSize）；读不到返回 -1。
    /// </summary>
    public static async Task<int> ReadActivityShopCountAsync(MerchantBrowserView view, int type, string activityId, CancellationToken token)
    {
        // Only the whole-store and shipping types have a verify endpoint mapped. Every other type
        // returns -1 without making a call.
        var api = type switch
        {
            TypeWhole => "mtop.me.ele.merchant.whole.pc.queryShopAnalyzResult",
            ShippingType => "mtop.me.ele.merchant.shipping.shopVerifyResult",
            _ => ""
        };
        if (api.Length == 0) return -1;
        var r = await view.MtopAsync(api, "{\"activityId\":" + IdJson(activityId) + "}", json: true, retry: 2).ConfigureAwait(false);
        // Every failure path returns -1. RunAsync treats that the same as zero shops, so an
        // unreadable count leads to a finish call.
        if (!r.Ok) return -1;
        try
        {
            using var doc = JsonDocument.Parse(r.Body);
            if (!doc.RootElement.TryGetProperty("data", out var env)) return -1;
            if (!env.TryGetProperty("data", out var d) || d.ValueKind != JsonValueKind.Object) return -1;
            return d.TryGetProperty("totalShopSize", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetInt32() : -1;
        }
        catch { return -1; }
    }

    public static async Task<ElemeActivityCopyReport> RunAsync(
        MerchantBrowserView sourceView, IReadOnlyList<ElemeStoreActivity> sourceActivities,
        MerchantBrowserView targetView, string targetShopId,
        bool dryRun, int days, Action<string> log, CancellationToken token,
        long startOverride = 0)
    {
        var report = new ElemeActivityCopyReport();
        // The default window starts at local midnight today.
        var (start, end) = DefaultWindow(days);
        // An override is not snapped to midnight. Start 1,700,000,000 with days 2 gives end
        // 1,700,172,799, which is exactly 48 h − 1 s later.
        if (startOverride > 0) { start = startOverride; end = startOverride + Math.Max(1, days) * 86400L - 1; }

        // 目标门店：已有进行中的同类活动就跳过
        var (hitOk, hitMsg, targetActivities) = await ReadActivitiesAsync(targetView, token).ConfigureAwait(false);
        // If the target list cannot be read, the whole run stops with one failure and Total left
        // at 0.
        if (!hitOk)
        {
            log("读取目标门店活动失败：" + hitMsg);
            report.Failures.Add("目标门店活动读取失败：" + hitMsg);
            report.Failed++;
            return report;
        }
        // Blocking is by type, not by activity. One running type-107 activity on the target skips
        // every source type-107 activity.
        var targetRunning = new HashSet<int>();
        foreach (var a in targetActivities) if (a.Status == 1) targetRunning.Add(a.ActivityType);
        // The second count is the number of distinct running types, not the number of running
        // activities.
        log($"目标门店现有活动 {targetActivities.Count} 个，其中进行中 {targetRunning.Count} 类。");

        foreach (var activity in sourceActivities)
        {
            // Inactive and unsupported activities are filtered before Total is incremented, so
            // Total counts only eligible copies.
            if (activity.Status != 1) continue;
            if (!IsSupported(activity.ActivityType)) continue;
            // Cancellation throws out of RunAsync, and the partial report is not returned.
            token.ThrowIfCancellationRequested();
            report.Total++;

            var typeName = TypeName(activity.ActivityType);
            // A skipped activity still counts in Total, alongside Skipped.
            if (targetRunning.Contains(activity.ActivityType))
            {
                report.Skipped++;
                log($"跳过{typeName}：目标门店已有同类进行中的活动（{activity.Name}）。");
                continue;
            }

            log($"正在复制{typeName}「{activity.Name}」：读取源活动详情…");
            // 1) 读源活动详情
            var (dOk, sourceDetail, dMsg) = await ReadDetailAsync(sourceView, activity.ActivityType, activity.ActivityId, token).ConfigureAwait(false);
            // Each failure is recorded and the loop moves on. One bad activity does not stop the
            // others.
            if (!dOk)
            {
                report.Failed++;
                report.Failures.Add($"{typeName}｜读详情失败：{dMsg}");
                log($"复制{typeName}失败：读详情失败（{dMsg}）。");
                continue;
            }

            // 2) 拼报文，时间换成生效窗口
            string command;
            // An invalid detail, a missing rule list or an unsupported type all land in this
            // catch.
            try { command = BuildCommand(activity.ActivityType, sourceDetail, start, end); }
            catch (Exception ex) { report.Failed++; report.Failures.Add($"{typeName}｜拼报文失败：{ex.Message}"); log($"复制{typeName}失败：拼报文异常（{ex.Message}）。"); continue; }

            // A dry run counts success without writing to the target and without adding to
            // targetRunning. Two running source 107 activities therefore both show as succeeding,
            // while a real run would skip the second one.
            if (dryRun)
            {
                report.Succeeded++;
                log($"试运行：会按「{activity.Name}」在目标门店创建{typeName}（{DateTimeOffset.FromUnixTimeSeconds(start).LocalDateTime:yyyy-MM-dd HH:mm} 起）。");
                continue;
            }

            // 3) 建活动
            log($"正在复制{typeName}「{activity.Name}」：在目标门店建活动…");
            var (created, cMsg, newId) = await CreateAsync(targetView, activity.ActivityType, command, token).ConfigureAwait(false);
            // A create reply accepted without an activity id is still a failure, because binding
            // and counting need the id.
            if (!created || newId.Length == 0)
            {
                report.Failed++;
                report.Failures.Add($"{typeName}｜建活动失败：{cMsg}");
                log($"复制{typeName}失败：{cMsg}。");
                continue;
            }

            // 4) 绑门店：活动还没有门店时调 finish 绑目标门店，绑完再读一次门店数；
            //    finish 失败但活动已有门店时按已生效处理。
            var shopCount = await ReadActivityShopCountAsync(targetView, activity.ActivityType, newId, token).ConfigureAwait(false);
            var finishMessage = "";
            // finished starts true, so an activity that already has a shop skips finish and
            // succeeds.
            var finished = true;
            // A count below one covers both zero shops and the -1 unknown result.
            if (shopCount < 1)
            {
                (finished, finishMessage) = await FinishAsync(targetView, activity.ActivityType, newId, targetShopId, token).ConfigureAwait(false);
                if (finished)
                {
                    // The count is read again only after a successful finish. A failed finish
                    // leaves the count unchanged.
                    shopCount = await ReadActivityShopCountAsync(targetView, activity.ActivityType, newId, token).ConfigureAwait(false);
                }
            }
            // When the bind fails, the newly created activity is left on the target store, and
            // only its id is logged.
            if (shopCount < 1 && !finished)
            {
                report.Failed++;
                report.Failures.Add($"{typeName}｜生效失败：{finishMessage}");
                log($"复制{typeName}失败：活动 {newId} 已建立但绑定门店失败（{finishMessage}）。");
                continue;
            }
            if (shopCount >= 1 && !finished)
            {
                log($"提示：{typeName}活动 {newId} 已由门店创建并自带门店，平台不再允许额外绑定门店（{finishMessage}），按已生效处理。");
            }

            report.Succeeded++;
            // Recording the type makes later source activities of the same type skip, so at most
            // one copy per type is created in a run.
            targetRunning.Add(activity.ActivityType);
            log($"复制{typeName}成功：{activity.Name}（新活动号 {newId}）。");
        }

        // 其余类型暂不支持自动复制，每类记一条提示
        foreach (var a in sourceActivities)
        {
            // Running activities of unsupported types get one note per type. The check looks for
            // any note containing the type name, so two running 106 activities yield a single 店铺券
            // note.
            if (a.Status != 1 || IsSupported(a.ActivityType)) continue;
            if (report.Notes.Any(n => n.Contains(TypeName(a.ActivityType), StringComparison.Ordinal)))
                continue;
            report.Notes.Add($"源门店还有进行中的{TypeName(a.ActivityType)}，暂不支持自动复制（只复制整店满减与配送费满减）。");
        }

        // Total is zero only when no source activity was both running and supported. Skipped ones
        // still count toward Total.
        if (report.Total == 0)
            log("源门店没有进行中的整店满减或配送费满减活动，无需复制。");

        return report;
    }
}
