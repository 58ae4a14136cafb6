/*
 * Copies a store's default discount activities (the three types in StoreTypes) from a source store
 * to a target store, doing every request as a same-origin fetch inside each store's CoreWebView2
 * page. RunAsync drives the flow: it waits for both pages, reads the source activities and keeps
 * the live ones, and reads the target to find types it already runs or does not support. It then
 * creates each remaining activity through CreateAsync, which looks up the target's template id,
 * builds a form body and posts it, and reads the result back to verify it. All requests go through
 * CallAsync and CallOnceAsync, which keep fetch state in the single page global
 * window.__mbActFetch. The code awaits every request before starting the next, so two calls on one
 * page never share that slot at the same time. Text, Raw and Number read loosely typed JSON
 * fields, and NormalizePolicy strips source-specific ids from rule JSON before it is sent again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Norvetra;

// V0.34.0 店铺活动复制：默认优惠活动（店铺满减 type=2 / 新客立减 type=22 / 立减运费 type=25）
// 从源门店复制到目标门店。
//
// 链路（都是门店 CoreWebView2 内的同源 fetch）：
//   1) GET  toAdd{Category}Activity                       页面里有当前门店的活动模板号 wmActPolicyId
//   2) POST /reuse/activity/setting/r/listPoiActs         读取已有活动（列表里每项的 detail 就是 poiPolicy 规则 JSON）；新客立减走 getPoiAct
//   3) POST /reuse/activity/setting/w/save                创建活动
//   4) 创建后回读校验
//
// 时间区间：统一重设为「今天起 N 天」。
// 业务名称对照（与门店后台一致）：type=2 店铺满减；type=22 新客立减；type=25 立减运费。
public static class ActivityCopyService
{
    /// <summary>
    /// List endpoint, called once per type by ReadActivitiesAsync and VerifyCreatedAsync; type 22
    /// is never sent here and goes to GetPoiActPath instead.
    /// </summary>
    public const string ListPath = "/reuse/activity/setting/r/listPoiActs";
    public const string SavePath = "/reuse/activity/setting/w/save";
    /// <summary>
    /// Detail endpoint for the new-customer discount; it is posted wmActPolicyId and wmPoiId, and
    /// the rule is read from data.wmActPoi.poiPolicy.
    /// </summary>
    public const string GetPoiActPath = "/reuse/activity/setting/r/getPoiAct";

    // 三类店铺默认优惠活动。
    public static readonly (int Type, string Name)[] StoreTypes = new[]
    {
        (2, "店铺满减"),
        (22, "新客立减"),
        (25, "立减运费"),
    };

    // 复制出的规则本体里会带着源门店自己的 id（活动 id、模板号、uuid 等），
    // 提交前只剥掉这些明确属于「某一次活动」的字段，
    // 业务规则参数一律原样带过去。
    private static readonly string[] PolicyNoiseKeys =
    {
        "globalActId", "activityUuid", "wm_act_policy_detail_id", "wmActPolicyId", "id",
        "global_act_id", "activity_uuid", "ctime", "utime",
    };

    // 未指定星期时默认全周。
    private static readonly string[] DefaultDaysOfWeek = { "1", "2", "3", "4", "5", "6", "7" };

    // 页面内 fetch 的状态轮询、结果读取，以及页面就绪探测脚本。
    private const string StatusScript = "(() => { const state = window.__mbActFetch; return state ? { done: !!state.done, error: state.error || '', status: state.status || 0 } : { done: false, error: '', status: 0 }; })()";
    /// <summary>
    /// Returns the fetched text and resets the global to null, so a later StatusScript poll reports
    /// done:false until a new starter script runs.
    /// </summary>
    private const string ReadScript = "(() => { const state = window.__mbActFetch; const text = (state && state.text) || ''; window.__mbActFetch = null; return text; })()";
    /// <summary>
    /// Probe used by WaitReadyAsync; it reports whether document.readyState is complete and the
    /// current host.
    /// </summary>
    private const string ReadyScript = "(() => ({ complete: document.readyState === 'complete', host: String(location.host || ''), href: String(location.href || '').slice(0, 120) }))()";

    // 默认时间区间：今天起 N 天（N 天就是 [今日0点, 今日0点+N 天 -1 秒]）。
    public static (long StartTime, long EndTime) DefaultWindow(int days)
    {
        // Out-of-range input is clamped rather than rejected: 0 or a negative value gives 1 day,
        // and 365 gives 180.
        var span = Math.Clamp(days, 1, 180);
        var today = DateTime.Today;
        var offset = TimeZoneInfo.Local.GetUtcOffset(today);
        // Start is local midnight today in Unix seconds, converted with the offset that applies
        // today.
        var start = new DateTimeOffset(today, offset).ToUnixTimeSeconds();
        var lastDay = today.AddDays(span - 1);
        // End is the midnight after the last day minus one second, converted with the last day's
        // own offset so a daylight-saving change inside the window stays correct; for days=7
        // starting Monday, the window ends Sunday at 23:59:59 local time.
        var end = new DateTimeOffset(lastDay.AddDays(1), TimeZoneInfo.Local.GetUtcOffset(lastDay)).ToUnixTimeSeconds() - 1;
        return (start, end);
    }

    /// <summary>
    /// Types not in StoreTypes get a generated label, for example 99 gives "活动99", so callers never
    /// receive null.
    /// </summary>
    public static string TypeName(int type)
    {
        foreach (var (code, name) in StoreTypes)
        {
            if (code == type)
            {
                return name;
            }
        }
        return "活动" + type;
    }
    // 读取一个门店的三类店铺默认优惠活动（按类别查；接口不支持的类别返回空并记入 unsupportedTypes）。
    public static async Task<ActivityReadResult> ReadActivitiesAsync(CoreWebView2 core, string poiId, CancellationToken token)
    {
        var items = new List<StoreActivity>();
        var unsupported = new List<int>();
        var warnings = new List<string>();
        // Types are read one by one in StoreTypes order, and cancellation is checked before each
        // request.
        foreach (var (type, name) in StoreTypes)
        {
            token.ThrowIfCancellationRequested();
            // 新客立减走详情接口（getPoiAct），列表接口不支持这一类。
            if (type == 22)
            {
                // A failed or unsupported new-customer read never aborts the whole read. An error
                // becomes a warning and the type is also marked unsupported, which makes RunAsync
                // skip type 22 on that store.
                var newCustomer = await ReadNewCustomerDiscountAsync(core, poiId, token);
                if (newCustomer.Unsupported)
                {
                    unsupported.Add(type);
                }
                else if (!newCustomer.Ok)
                {
                    warnings.Add(newCustomer.Error);
                    unsupported.Add(type);
                }
                else
                {
                    items.AddRange(newCustomer.Items);
                }
                continue;
            }

            // CallAsync has already retried by this point, so empty text means all attempts
            // failed. The read then fails as a whole and carries the items collected so far.
            var text = await CallAsync(core, ListPath, $"wmPoiId={poiId}&type={type}&statusStr=-1&priority=");
            if (text.Length == 0)
            {
                return new ActivityReadResult(false, $"{name}列表没有返回内容（门店登录态可能已失效，请先打开该门店确认能进入商家后台）", items, unsupported)
                {
                    Warnings = warnings,
                };
            }
            // ParseActivityList separates three outcomes: unsupported, which skips the type;
            // error, which aborts; and success, which may hold an empty list.
            var parsed = ParseActivityList(text, type, name);
            if (parsed.Unsupported)
            {
                // 门店可能没有这一类默认优惠活动，按「本门店不支持这类活动」处理，
                // 而不是当成读取失败让整批复制中止。
                unsupported.Add(type);
                continue;
            }
            if (!parsed.Ok)
            {
                return new ActivityReadResult(false, parsed.Error, items, unsupported)
                {
                    Warnings = warnings,
                };
            }
            items.AddRange(parsed.Items);
        }
        return new ActivityReadResult(true, "", items, unsupported)
        {
            Warnings = warnings,
        };
    }

    // V0.34.4：新客立减走独立详情接口。
    //   1) 列表接口 /r/listPoiActs 不认 type=22；
    //   2) 它的详情接口是 /reuse/activity/setting/r/getPoiAct，带 wmActPolicyId 和 wmPoiId；
    //   3) 返回 data.wmActPoi.poiPolicy 是立减规则。
    public static async Task<(bool Ok, bool Unsupported, string Error, List<StoreActivity> Items)> ReadNewCustomerDiscountAsync(
        CoreWebView2 core, string poiId, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // FromPage is dropped here, so reading the new-customer discount does not report whether
        // the id came from the page or from the fallback.
        var policyId = (await ReadPolicyIdAsync(core, poiId, 22)).PolicyId;
        if (policyId.Length == 0)
        {
            return (false, false, "没能取到「新客立减」的模板号，商家后台的新建活动页可能改版了", new List<StoreActivity>());
        }
        var text = await CallAsync(core, GetPoiActPath, $"wmActPolicyId={policyId}&wmPoiId={poiId}");
        if (text.Length == 0)
        {
            return (false, false, "「新客立减」没有返回内容（门店登录态可能已经失效）", new List<StoreActivity>());
        }
        return ParseNewCustomerAct(text);
    }

    public static (bool Ok, bool Unsupported, string Error, List<StoreActivity> Items) ParseNewCustomerAct(string json)
    {
        var items = new List<StoreActivity>();
        if (string.IsNullOrWhiteSpace(json))
        {
            return (false, false, "「新客立减」没有返回内容", items);
        }
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing or non-numeric code is treated as -1, so it goes through the error path
            // below.
            var code = root.TryGetProperty("code", out var codeEl) && codeEl.ValueKind == JsonValueKind.Number ? codeEl.GetInt32() : -1;
            if (code != 0)
            {
                var message = Text(root, "msg");
                // An unsupported-looking message gives Ok and Unsupported together, and the caller
                // checks Unsupported first.
                if (LooksUnsupported(message))
                {
                    return (true, true, "", items);
                }
                return (false, false, $"「新客立减」读取接口返回 {message}(code={code})", items);
            }
            // Success without a data object means the store has no activity of this type, so the
            // result is Ok with no items.
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
            {
                return (true, false, "", items);
            }
            if (!data.TryGetProperty("wmActPoi", out var act) || act.ValueKind != JsonValueKind.Object)
            {
                // 没有本类活动的规则对象：按「本门店没有这类活动」处理。
                return (true, false, "", items);
            }
            // poiPolicy arrives as a JSON string; it is normalized so source ids are removed
            // before it can be resent.
            var policyJson = NormalizePolicy(Text(act, "poiPolicy"));
            var item = new StoreActivity
            {
                ActivityId = Raw(act, "actId"),
                Type = 22,
                TypeName = "新客立减",
                ActName = "门店新用户立减",
                StartTime = (long)Number(act, "startTime"),
                EndTime = (long)Number(act, "endTime"),
                PolicyText = NewCustomerPolicyLabel(policyJson),
                PolicyJson = policyJson,
            };
            // A missing or non-positive isSettle falls back to 1, the same default BuildSaveBody
            // uses.
            var isSettle = (long)Number(act, "isSettle");
            item.IsSettle = isSettle > 0 ? isSettle : 1;
            // Number returns 0 when valid is missing, so an activity without the field is also
            // marked offline.
            if ((long)Number(act, "valid") <= 0)
            {
                item.StatusText = "已下线";
            }
            else if (item.EndTime > 0 && item.EndTime < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                item.StatusText = "已结束";
            }
            items.Add(item);
            return (true, false, "", items);
        }
        catch (Exception exception)
        {
            return (false, false, "「新客立减」读取接口解析失败：" + exception.Message, items);
        }
    }

    /// <summary>
    /// Builds the display label from the rule's discount field; {"discount":5} gives "每单立减5元".
    /// Empty, non-object or unparsable JSON gives an empty label.
    /// </summary>
    private static string NewCustomerPolicyLabel(string policyJson)
    {
        if (policyJson.Length == 0)
        {
            return "";
        }
        try
        {
            using var doc = JsonDocument.Parse(policyJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return "";
            }
            var discount = Raw(doc.RootElement, "discount");
            if (discount.Length == 0)
            {
                return "";
            }
            return "每单立减" + discount + "元";
        }
        catch
        {
            return "";
        }
    }

    // 解析 listPoiActs 返回：data 是活动数组，每项的 detail 字符串即 poiPolicy 规则 JSON。
    public static (bool Ok, bool Unsupported, string Error, List<StoreActivity> Items) ParseActivityList(string json, int type, string name)
    {
        var items = new List<StoreActivity>();
        if (string.IsNullOrWhiteSpace(json))
        {
            return (false, false, $"{name}列表没有返回内容", items);
        }
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var code = root.TryGetProperty("code", out var codeEl) && codeEl.ValueKind == JsonValueKind.Number ? codeEl.GetInt32() : -1;
            if (code != 0)
            {
                var message = Text(root, "msg");
                if (LooksUnsupported(message))
                {
                    return (true, true, "", items);
                }
                return (false, false, $"{name}列表返回 {message}(code={code})", items);
            }
            // If data is missing or is not an array, the call still succeeds with no items, the
            // same as a store without such activities.
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            {
                return (true, false, "", items);
            }
            foreach (var entry in data.EnumerateArray())
            {
                // 规则优先取 detail，没有再取 poiPolicyV2。
                var policyJson = NormalizePolicy(Text(entry, "detail"));
                // detail is tried first; if it is empty or blank, poiPolicyV2 is used. Both pass
                // through NormalizePolicy.
                if (policyJson.Length == 0)
                {
                    policyJson = NormalizePolicy(Text(entry, "poiPolicyV2"));
                }
                // PolicyText keeps the server's poiPolicy text for display, while PolicyJson holds
                // the cleaned rule that is resent. ActivityId goes through Raw, so a numeric id is
                // kept as its digit text.
                items.Add(new StoreActivity
                {
                    ActivityId = Raw(entry, "id"),
                    Type = type,
                    TypeName = name,
                    StatusText = Text(entry, "statusStr"),
                    ActName = Text(entry, "actName"),
                    StartTime = (long)Number(entry, "startTime"),
                    EndTime = (long)Number(entry, "endTime"),
                    WeeksTime = Text(entry, "weeksTime"),
                    Period = Text(entry, "period"),
                    PolicyText = Text(entry, "poiPolicy"),
                    PolicyJson = policyJson,
                });
            }
            return (true, false, "", items);
        }
        catch (Exception exception)
        {
            return (false, false, name + "列表解析失败：" + exception.Message, items);
        }
    }

    // 接口不支持该类活动时常见的返回（不同业务版本文案不完全一致，只做关键词判断）。
    public static bool LooksUnsupported(string message)
    {
        // Plain ordinal substring checks on the msg text; an empty message never matches, so it is
        // reported as an ordinary error.
        return message.Contains("不支持", StringComparison.Ordinal)
            || message.Contains("不存在", StringComparison.Ordinal)
            || message.Contains("没有该", StringComparison.Ordinal);
    }

    // 从 toAdd{Category}Activity 页面里取当前门店的活动模板号（隐藏域 wmActPolicyId）；取不到返回空串。
    public static string ExtractPolicyIdFromHtml(string html)
    {
        // The key is passed in lowercase because ExtractHiddenValue matches against a lowercased
        // copy of the HTML.
        return ExtractHiddenValue(html, "wmactpolicyid");
    }

    // 只返回「当前有效」的活动。
    public static async Task<List<StoreActivity>> ReadLiveAsync(CoreWebView2 core, string poiId, CancellationToken token)
    {
        // A failed read gives an empty list, which callers cannot tell apart from a store with no
        // live activities.
        var result = await ReadActivitiesAsync(core, poiId, token);
        if (!result.Ok)
        {
            return new List<StoreActivity>();
        }
        return result.Items.Where(item => item.IsLive).ToList();
    }

    // 在目标门店创建一个活动（规则体沿用源活动的 detail）。
    public static async Task<(bool Ok, string Message)> CreateAsync(CoreWebView2 core, string poiId, StoreActivity activity, long startTime, long endTime, CancellationToken token)
    {
        // An empty rule is rejected before any request is sent, so nothing is written to the
        // target store.
        if (activity.PolicyJson.Length == 0)
        {
            return (false, "源活动规则为空，无法复制");
        }
        token.ThrowIfCancellationRequested();
        // FromPage only changes the success message; a fallback template id is still posted.
        var (policyId, fromPage) = await ReadPolicyIdAsync(core, poiId, activity.Type);
        if (policyId.Length == 0)
        {
            return (false, "没能取到该门店的活动模板号，商家后台的新建活动页可能改版了");
        }
        var body = BuildSaveBody(poiId, policyId, activity, startTime, endTime);
        // Saves get 40 seconds per attempt instead of the default 30, and CallAsync may still make
        // up to three attempts.
        var text = await CallAsync(core, SavePath, body, 40);
        if (text.Length == 0)
        {
            return (false, "保存接口没有返回内容（可能被风控拦下，稍后重试）");
        }
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var code = root.TryGetProperty("code", out var codeEl) && codeEl.ValueKind == JsonValueKind.Number ? codeEl.GetInt32() : -1;
            // Code 0 and code 2 both count as created; every other code, including the -1 used for
            // a missing code, is a failure.
            if (code == 0 || code == 2)
            {
                return (true, fromPage ? "ok" : "ok(模板号取默认值)");
            }
            var message = Text(root, "msg");
            if (message.Length == 0)
            {
                message = "code=" + code;
            }
            // Messages saying the activity already exists or is duplicated get a hint about taking
            // down the target's activity first; the match is on substrings only.
            if (message.Contains("已存在", StringComparison.Ordinal) || message.Contains("重复", StringComparison.Ordinal) || message.Contains("已经", StringComparison.Ordinal))
            {
                return (false, message + "（目标门店已有同类活动，请先在目标门店下线后再复制）");
            }
            return (false, message);
        }
        catch (Exception exception)
        {
            return (false, "保存接口返回解析失败：" + exception.Message);
        }
    }

    // 组装保存接口的表单 body。立减运费带 type=25；店铺满减与立减运费带 period/weeksTime，
    // 新客立减不带。
    public static string BuildSaveBody(string poiId, string policyId, StoreActivity activity, long startTime, long endTime)
    {
        // Every value is percent-encoded with Uri.EscapeDataString, so ':' and ',' in period or
        // weeksTime are sent as %3A and %2C.
        var parts = new List<string>
        {
            "wmPoiId=" + Uri.EscapeDataString(poiId),
            "wmActPolicyId=" + Uri.EscapeDataString(policyId),
        };
        if (activity.Type == 25)
        {
            parts.Add("type=25");
        }
        parts.Add("startTime=" + startTime);
        parts.Add("endTime=" + endTime);
        // With no weeksTime on the source, all seven days are sent, as "1,2,3,4,5,6,7".
        var weeksTime = activity.WeeksTime.Length > 0 ? activity.WeeksTime : string.Join(',', DefaultDaysOfWeek);
        // With no period on the source, types 2 and 25 default to the whole day "00:00-23:59";
        // type 22 gets an empty period and is sent neither field.
        var period = activity.Period.Length > 0 ? activity.Period : activity.Type == 22 ? "" : "00:00-23:59";
        if (activity.Type == 25 && period.Length > 0)
        {
            parts.Add("period=" + Uri.EscapeDataString(period));
        }
        if (activity.Type == 25)
        {
            parts.Add("weeksTime=" + Uri.EscapeDataString(weeksTime));
        }
        if (activity.Type == 2 && period.Length > 0)
        {
            parts.Add("period=" + Uri.EscapeDataString(period));
        }
        if (activity.Type == 2)
        {
            parts.Add("weeksTime=" + Uri.EscapeDataString(weeksTime));
        }
        // For type 2 with empty WeeksTime and Period, the body comes out as wmPoiId,
        // wmActPolicyId, startTime, endTime, period=00%3A00-23%3A59, weeksTime, poiPolicy,
        // valid=1, isSettle=1, isAgree=1, autoDelayDays=0.
        parts.Add("poiPolicy=" + Uri.EscapeDataString(BuildPolicy(activity)));
        parts.Add("valid=1");
        // List-parsed activities never set IsSettle, so they rely on this fallback to 1.
        parts.Add("isSettle=" + (activity.IsSettle > 0 ? activity.IsSettle : 1));
        parts.Add("isAgree=1");
        if (activity.Type != 22)
        {
            // 店铺满减/立减运费提交 autoDelayDays=0。
            parts.Add("autoDelayDays=0");
        }
        return string.Join('&', parts);
    }

    // V0.34.4：新客立减提交前把「读取返回的规则」整理成固定字段：
    // discount、poi_charge，外加 online_pay:1；读取返回里的其它键不带过去。
    // 缺字段或解析失败时原样提交。
    public static string BuildPolicy(StoreActivity activity)
    {
        // An empty rule stays empty; CreateAsync rejects that case before building the body.
        if (activity.PolicyJson.Length == 0)
        {
            return "";
        }
        // Types other than 22 are sent exactly as stored, which for list items is the output of
        // NormalizePolicy.
        if (activity.Type != 22)
        {
            return activity.PolicyJson;
        }
        try
        {
            using var doc = JsonDocument.Parse(activity.PolicyJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return activity.PolicyJson;
            }
            var discount = Raw(doc.RootElement, "discount");
            var charge = Raw(doc.RootElement, "poi_charge");
            if (discount.Length == 0 || charge.Length == 0)
            {
                return activity.PolicyJson;
            }
            // The values are copied in as their raw JSON text. For example,
            // {"discount":5,"poi_charge":3,"extra":1} becomes
            // {"discount":5,"poi_charge":3,"online_pay":1}.
            return "{\"discount\":" + discount + ",\"poi_charge\":" + charge + ",\"online_pay\":1}";
        }
        catch
        {
            return activity.PolicyJson;
        }
    }

    // 读取门店的活动模板号。GET 各类别的新建页抓隐藏域 wmActPolicyId；
    // 取不到时退回各类别的默认模板号。
    public static async Task<(string PolicyId, bool FromPage)> ReadPolicyIdAsync(CoreWebView2 core, string poiId, int type)
    {
        // Each known type has its own new-activity page; an unknown type gets no page, and its
        // fallback below is empty.
        var pageUrl = type switch
        {
            2 => "/reuse/activity/setting/r/toAddOrUpdateFullDiscount?poiBizType=2&wmPoiId=" + poiId,
            22 => "/reuse/activity/setting/r/toAddOrUpdatePoiNewCustomersDiscount?poiBizType=2&wmPoiId=" + poiId,
            25 => "/reuse/activity/setting/r/toAddOrUpdateShippingDiscount?wmPoiId=" + poiId + "&poiBizType=2",
            _ => "",
        };
        if (pageUrl.Length > 0)
        {
            // The empty body makes CallOnceAsync send no content-type header and no body, as a GET
            // needs.
            var html = await CallAsync(core, pageUrl, "", method: "GET");
            var id = ExtractHiddenValue(html, "wmactpolicyid");
            if (id.Length > 0)
            {
                return (id, true);
            }
        }
        // Fixed per-type fallback ids, used when the page cannot be fetched or has no hidden
        // field. Only an unknown type gets an empty id, which callers treat as failure.
        return (type switch
        {
            2 => "2",
            22 => "1179",
            25 => "1186",
            _ => "",
        }, false);
    }

    // ========== 复制入口 ==========
    public static async Task<ActivityCopyReport> RunAsync(CoreWebView2 sourceCore, string sourcePoiId, CoreWebView2 targetCore, string targetPoiId, bool dryRun, int days, Action<string>? log, CancellationToken token)
    {
        // The report counts Succeeded, Skipped and Failed, and keeps tab-separated Lines for
        // display.
        var report = new ActivityCopyReport();
        log?.Invoke("正在读取源门店的店铺活动（店铺满减 / 新客立减 / 立减运费）…");

        // 先等源门店和目标门店的后台页面加载完成。
        if (!await WaitReadyAsync(sourceCore) || !await WaitReadyAsync(targetCore))
        {
            // Not being ready is only logged. Because of the || short-circuit, the target page is
            // not probed at all once the source probe times out.
            log?.Invoke("门店后台页面还没加载完，先按现状读取。");
        }

        // A failed source read counts as one failure and stops the run before anything is written
        // to the target.
        var sourceResult = await ReadActivitiesAsync(sourceCore, sourcePoiId, token);
        if (!sourceResult.Ok)
        {
            report.Failed++;
            report.Lines.Add("读取源门店活动失败：" + sourceResult.Error);
            log?.Invoke("读取源门店活动失败：" + sourceResult.Error);
            return report;
        }
        foreach (var warning in sourceResult.Warnings)
        {
            log?.Invoke("提示：" + warning);
        }
        var sourceActivities = sourceResult.Items;
        // Only live source activities are copied; ended or offline ones are ignored.
        var liveSource = sourceActivities.Where(item => item.IsLive).ToList();
        if (liveSource.Count == 0)
        {
            log?.Invoke("源门店当前没有进行中的店铺活动，活动复制跳过。");
            report.Lines.Add("源门店没有进行中的店铺活动。");
            return report;
        }
        log?.Invoke($"源门店有 {liveSource.Count} 个进行中的店铺活动：{string.Join('、', liveSource.Select(item => item.TypeName + "（" + item.ActName + "）"))}");
        // V0.34.4：逐个列出源规则要点，让复制前就能核对有没有读错。
        foreach (var item in liveSource)
        {
            log?.Invoke($"{item.TypeName}规则：{item.PolicyLabel}");
        }

        log?.Invoke("正在读取目标门店现有活动（同类活动目标门店已有就跳过，不动目标门店已有规则）…");
        // A failed target read is not fatal: occupied types are taken from whatever items were
        // read, and creation is still attempted.
        var targetResult = await ReadActivitiesAsync(targetCore, targetPoiId, token);
        if (!targetResult.Ok)
        {
            log?.Invoke("目标门店活动读取失败：" + targetResult.Error + "，仍会逐条尝试创建。");
        }
        foreach (var warning in targetResult.Warnings)
        {
            log?.Invoke("提示：" + warning);
        }
        // Types the target already runs live are not overwritten; the check is per type, not per
        // rule.
        var occupiedTypes = new HashSet<int>();
        foreach (var item in targetResult.Items.Where(entry => entry.IsLive))
        {
            occupiedTypes.Add(item.Type);
        }
        // This includes type 22 whenever the target's new-customer read failed, because that path
        // also adds the type to the unsupported list.
        var unsupportedTypes = targetResult.Unsupported;
        if (occupiedTypes.Count > 0)
        {
            log?.Invoke($"目标门店已有 {occupiedTypes.Count} 类进行中的门店活动：{string.Join('、', occupiedTypes.Select(TypeName))}，这类会跳过。");
        }

        // The window is computed once, so every copied activity gets the same start, and
        // verification matches on that exact start time.
        var (start, end) = DefaultWindow(days);
        var startText = DateTimeOffset.FromUnixTimeSeconds(start).ToLocalTime().ToString("yyyy-MM-dd");
        var endText = DateTimeOffset.FromUnixTimeSeconds(end).ToLocalTime().ToString("yyyy-MM-dd");
        log?.Invoke($"活动时间统一重设为 {startText} 至 {endText}（复制当天起 {days} 天）。");

        foreach (var activity in liveSource)
        {
            token.ThrowIfCancellationRequested();
            // The unsupported check comes before the occupied check, so a type in both lists is
            // reported as unsupported.
            if (unsupportedTypes.Contains(activity.Type))
            {
                report.Skipped++;
                report.Lines.Add($"跳过\t{activity.TypeName}\t目标门店平台层面不支持这类活动");
                log?.Invoke($"目标门店不支持「{activity.TypeName}」（平台限制），跳过。");
                continue;
            }
            if (occupiedTypes.Contains(activity.Type))
            {
                report.Skipped++;
                report.Lines.Add($"跳过\t{activity.TypeName}\t目标门店已有同类活动，保留目标门店现有规则");
                log?.Invoke($"目标门店已有「{activity.TypeName}」，跳过（不覆盖目标门店现有规则）。");
                continue;
            }
            // A dry run still reads both stores but writes nothing; each activity it could copy
            // counts as succeeded.
            if (dryRun)
            {
                report.Succeeded++;
                report.Lines.Add($"试运行\t{activity.TypeName}\t{activity.PolicyLabel}");
                log?.Invoke($"试运行：「{activity.TypeName}」可以复制，规则 {activity.PolicyLabel}。");
                continue;
            }
            var create = await CreateAsync(targetCore, targetPoiId, activity, start, end, token);
            if (!create.Ok)
            {
                report.Failed++;
                report.Failures.Add((activity.TypeName, create.Message));
                report.Lines.Add($"失败\t{activity.TypeName}\t{create.Message}");
                log?.Invoke("「" + activity.TypeName + "」创建失败：" + create.Message);
                continue;
            }
            // Type 22 cannot be read back through the list endpoint, so it is verified through the
            // detail endpoint.
            var verified = activity.Type == 22
                ? await VerifyNewCustomerDiscountAsync(targetCore, targetPoiId, start, token)
                : await VerifyCreatedAsync(targetCore, targetPoiId, activity, start, token);
            // A submitted activity counts as succeeded even if the read-back did not find it; only
            // the report line differs.
            report.Succeeded++;
            if (verified)
            {
                report.Lines.Add($"成功\t{activity.TypeName}\t{activity.PolicyLabel}");
                log?.Invoke("「" + activity.TypeName + "」已创建并在目标门店生效。");
            }
            else
            {
                report.Lines.Add($"成功\t{activity.TypeName}\t已提交（目标门店列表暂时没回读到，稍后可在活动页确认）");
                log?.Invoke("「" + activity.TypeName + "」已提交，目标门店列表暂时没回读到，稍后可在活动页确认。");
            }
            // 间隔避免目标门店后台限流。
            await Task.Delay(600, CancellationToken.None);
        }
        return report;
    }

    // 创建后回读目标门店列表，确认该活动确实生效。
    private static async Task<bool> VerifyCreatedAsync(CoreWebView2 core, string poiId, StoreActivity activity, long startTime, CancellationToken token)
    {
        // Up to three read-backs, each after a 1.2 second wait, so an unconfirmed create costs at
        // least about 3.6 seconds.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            token.ThrowIfCancellationRequested();
            // The wait ignores the token, so cancellation takes effect only at the check before
            // each attempt.
            await Task.Delay(1200, CancellationToken.None);
            var text = await CallAsync(core, ListPath, $"wmPoiId={poiId}&type={activity.Type}&statusStr=-1&priority=");
            if (text.Length == 0)
            {
                continue;
            }
            try
            {
                using var doc = JsonDocument.Parse(text);
                if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                {
                    // The response code is not checked here; a response without a data array just
                    // moves on to the next attempt.
                    continue;
                }
                foreach (var entry in data.EnumerateArray())
                {
                    var status = Text(entry, "statusStr");
                    // Ended entries are skipped so that an older, finished activity cannot confirm
                    // the new one.
                    if (status.Contains("结束", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    var entryStart = (long)Number(entry, "startTime");
                    // The list is already filtered by type, so an entry of this type whose start
                    // equals the shared window start counts as the new activity.
                    if (entryStart == startTime)
                    {
                        return true;
                    }
                }
            }
            catch (Exception exception)
            {
                // Parse errors are logged at debug level, and the next attempt is tried.
                AppLog.WriteDebug("校验活动创建结果失败: " + exception.Message);
            }
        }
        return false;
    }

    // V0.34.4：新客立减创建后的回读——走新客立减的详情接口（listPoiActs 不支持 type=22）。
    private static async Task<bool> VerifyNewCustomerDiscountAsync(CoreWebView2 core, string poiId, long startTime, CancellationToken token)
    {
        // Same retry pattern as VerifyCreatedAsync; each attempt also fetches the template page
        // again through ReadNewCustomerDiscountAsync.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            token.ThrowIfCancellationRequested();
            await Task.Delay(1200, CancellationToken.None);
            var result = await ReadNewCustomerDiscountAsync(core, poiId, token);
            if (!result.Ok)
            {
                continue;
            }
            foreach (var item in result.Items)
            {
                // Ended and offline entries are skipped, matching the StatusText values set by
                // ParseNewCustomerAct.
                if (item.StatusText.Contains("结束", StringComparison.Ordinal) || item.StatusText.Contains("下线", StringComparison.Ordinal))
                {
                    continue;
                }
                if (item.StartTime == startTime)
                {
                    return true;
                }
            }
        }
        return false;
    }

    // 等门店后台页面可执行（活动页所在的 cookie 域才有效）。
    public static async Task<bool> WaitReadyAsync(CoreWebView2 core, int timeoutSeconds = 25)
    {
        // Polls every 400 ms until the deadline; with the default of 25 seconds that is about 60
        // probes.
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                var raw = await core.ExecuteScriptAsync(ReadyScript);
                var probe = JsonSerializer.Deserialize<JsonElement>(raw);
                var complete = probe.TryGetProperty("complete", out var completeEl) && completeEl.ValueKind == JsonValueKind.True;
                var host = probe.TryGetProperty("host", out var hostEl) && hostEl.ValueKind == JsonValueKind.String ? hostEl.GetString() ?? "" : "";
                // The page must have finished loading and be on the fixed back-office host,
                // because the fetch calls use that origin's cookies.
                if (complete && host.Contains("shangoue.meituan.com", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                // Script errors while the page is navigating are expected here; they are logged as
                // ignored and polling continues.
                AppLog.WriteIgnored(exception);
            }
            await Task.Delay(400);
        }
        return false;
    }

    // 在门店 CoreWebView2 内同源 fetch。
    // POST 用 x-www-form-urlencoded（按抓到的实际请求）；
    // GET 页面读取（toAdd{Category}Activity 里的 wmActPolicyId）不带 headers/body。
    private static async Task<string> CallAsync(CoreWebView2 core, string path, string body, int timeoutSeconds = 30, string method = "POST", string contentType = "application/x-www-form-urlencoded;charset=UTF-8")
    {
        // 返回空时最多共请求 3 次，重试前先等页面就绪。
        const int maxAttempts = 3;
        // Only an empty response causes a retry. A non-empty body, even an HTTP error page, is
        // returned on the first attempt.
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            if (attempt > 1)
            {
                AppLog.Write($"店铺活动接口第 {attempt} 次重试：{path}");
                // Readiness is awaited for at most 12 seconds and its result is ignored; the retry
                // goes ahead either way.
                await WaitReadyAsync(core, 12);
                await Task.Delay(800, CancellationToken.None);
            }
            var text = await CallOnceAsync(core, path, body, timeoutSeconds, method, contentType);
            if (text.Length > 0)
            {
                return text;
            }
        }
        return "";
    }

    // 只发一次请求；返回空串并让 CallAsync 负责重试。
    private static async Task<string> CallOnceAsync(CoreWebView2 core, string path, string body, int timeoutSeconds, string method, string contentType)
    {
        // Method, path, content type and body are embedded with JsonSerializer.Serialize, so each
        // becomes a valid quoted JavaScript string literal.
        var headers = body.Length == 0 ? "" : "options.headers = { 'content-type': " + JsonSerializer.Serialize(contentType) + " };\n      options.body = " + JsonSerializer.Serialize(body) + ";";
        // The starter resets the global, sends the fetch with the page's cookies and returns at
        // once. The promise then fills in text and status, or error, and sets done; it never waits
        // for the result.
        var starter = "(() => {\n  window.__mbActFetch = { done: false, error: '', text: '', status: 0 };\n  const options = { method: " + JsonSerializer.Serialize(method) + ", credentials: 'include' };\n      " + headers + "\n  fetch(" + JsonSerializer.Serialize(path) + ", options)\n    .then(response => response.text().then(text => { window.__mbActFetch.text = text; window.__mbActFetch.status = response.status; window.__mbActFetch.done = true; }))\n    .catch(error => { window.__mbActFetch.error = String((error && error.message) || error); window.__mbActFetch.done = true; });\n  return 'started';\n})()";
        try
        {
            await core.ExecuteScriptAsync(starter);
        }
        catch
        {
            return "";
        }
        // Polls every 250 ms, timeoutSeconds × 4 times; 30 seconds gives 120 polls, plus the time
        // each script call takes.
        for (var attempt = 0; attempt < timeoutSeconds * 4; attempt++)
        {
            await Task.Delay(250);
            try
            {
                // ExecuteScriptAsync returns the script value as JSON text, so it is parsed into a
                // JsonElement before reading done.
                var status = JsonSerializer.Deserialize<JsonElement>(await core.ExecuteScriptAsync(StatusScript));
                if (!(status.TryGetProperty("done", out var doneEl) && doneEl.ValueKind == JsonValueKind.True))
                {
                    continue;
                }
                var error = status.TryGetProperty("error", out var errorEl) && errorEl.ValueKind == JsonValueKind.String ? errorEl.GetString() ?? "" : "";
                // ReadScript returns a string that ExecuteScriptAsync JSON-encodes, so it is
                // decoded with Deserialize<string>. After a fetch error, the text is the empty
                // string set by the starter.
                var text = JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync(ReadScript)) ?? "";
                if (error.Length > 0)
                {
                    AppLog.Write("店铺活动接口请求失败：" + path + "｜" + error);
                }
                // The HTTP status is stored by the page but not checked; the body is returned for
                // every status.
                return text;
            }
            catch (Exception exception)
            {
                AppLog.WriteIgnored(exception);
            }
        }
        // On timeout the page state is left as it is; the next starter script overwrites it.
        AppLog.Write("店铺活动接口超时：" + path);
        return "";
    }

    // 规则 JSON 标准化：去掉源门店的运行态字段（活动 uuid、各类 id 等），
    // 其余部分原样带走；保留原始键序与数组项。
    private static string NormalizePolicy(string raw)
    {
        // Null, empty and whitespace input all give an empty string, which callers treat as "no
        // rule".
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }
        try
        {
            using var doc = JsonDocument.Parse(raw);
            using var stream = new MemoryStream();
            // The inner using disposes the writer, which flushes it, before stream.ToArray runs;
            // without that the output could be cut short. The output is compact JSON.
            using (var writer = new Utf8JsonWriter(stream))
            {
                WriteClean(doc.RootElement, writer);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }
        catch
        {
            // Text that is not valid JSON is passed through unchanged instead of being dropped.
            return raw;
        }
    }

    private static void WriteClean(JsonElement element, Utf8JsonWriter writer)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject())
                {
                    // Keys are removed case-insensitively at any depth, for example
                    // {"id":1,"rules":[{"ID":2,"full":30}]} becomes {"rules":[{"full":30}]}.
                    if (PolicyNoiseKeys.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    writer.WritePropertyName(property.Name);
                    WriteClean(property.Value, writer);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    WriteClean(item, writer);
                }
                writer.WriteEndArray();
                break;
            default:
                // Strings, numbers, booleans and null are copied as they are.
                element.WriteTo(writer);
                break;
        }
    }

    // 在 toAdd{Category}Activity 的 HTML 里抓 <input type="hidden" name="xxx" value="..."> 的值。
    // 匹配顺序：找到字段名（忽略大小写）且前 8 个字符内有 name，再在其后 220 字符内找 value；无则返回空。
    private static string ExtractHiddenValue(string html, string name)
    {
        if (string.IsNullOrEmpty(html))
        {
            return "";
        }
        // Matching runs on a lowercased copy, while values are cut from the original HTML so their
        // case is kept. ToLowerInvariant maps one char to one char, so the indexes line up.
        var lower = html.ToLowerInvariant();
        var lowerName = name.ToLowerInvariant();
        var searchStart = 0;
        while (searchStart < lower.Length)
        {
            var index = lower.IndexOf(lowerName, searchStart, StringComparison.Ordinal);
            if (index < 0)
            {
                return "";
            }
            searchStart = index + lowerName.Length;
            // Looks at up to 8 characters before the match; in `hidden" name="wmActPolicyId"`
            // these are `" name="`, which contain "name". A match inside an id attribute is
            // skipped.
            var prefix = lower.Substring(Math.Max(index - 8, 0), Math.Min(8, index));
            if (!prefix.Contains("name", StringComparison.Ordinal))
            {
                continue;
            }
            // value must begin within 220 characters after the end of the name; a farther or
            // missing value makes the search move on to the next occurrence.
            var valueIndex = lower.IndexOf("value", searchStart, StringComparison.Ordinal);
            if (valueIndex < 0 || valueIndex - searchStart > 220)
            {
                continue;
            }
            var pos = valueIndex + 5;
            // Skips spaces and '=' between value and its content, so value = "x" and value="x"
            // both work.
            while (pos < html.Length && (html[pos] == ' ' || html[pos] == '='))
            {
                pos++;
            }
            if (pos >= html.Length)
            {
                continue;
            }
            var quote = html[pos];
            if (quote == '"' || quote == '\'')
            {
                var end = html.IndexOf(quote, pos + 1);
                if (end >= 0)
                {
                    var value = html.Substring(pos + 1, end - pos - 1).Trim();
                    if (value.Length > 0)
                    {
                        return value;
                    }
                }
                // An empty or unterminated quoted value does not end the search; the next
                // occurrence of the name is tried.
                continue;
            }
            var tail = pos;
            // An unquoted value is taken as a run of letters, digits, '_' and '-'.
            while (tail < html.Length && (char.IsLetterOrDigit(html[tail]) || html[tail] == '_' || html[tail] == '-'))
            {
                tail++;
            }
            var bare = html.Substring(pos, tail - pos).Trim();
            if (bare.Length > 0)
            {
                return bare;
            }
        }
        return "";
    }

    // 取字符串字段；不是字符串时返回空串。
    private static string Text(JsonElement element, string name)
    {
        // Non-string values, such as a numeric msg, give an empty string, not their number text.
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return "";
        }
        return value.GetString() ?? "";
    }

    // 取字符串或数字字段的原始文本表示。
    private static string Raw(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
        {
            return "";
        }
        // Numbers keep their exact JSON text, for example 5.50 stays "5.50", which BuildPolicy and
        // the labels depend on.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "",
            JsonValueKind.Number => value.GetRawText(),
            _ => "",
        };
    }

    // 安全取数字字段（含数字字符串），用于时间戳等。
    private static double Number(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
        {
            return 0;
        }
        // The caller casts to long, so a fractional value is truncated.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number))
        {
            return number;
        }
        // Numeric strings are parsed with the current culture, because no format provider is
        // given; anything unparsable gives 0.
        if (value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), out var number2))
        {
            return number2;
        }
        return 0;
    }
}
