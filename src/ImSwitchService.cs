/*
 * Reads and sets the switch that lets customers start messages by running POST requests inside a
 * WebView2 page, so the page's own login cookies carry the session. Callers first use
 * EnsureWorkbenchAsync to put the WebView on the workbench host, then ReadStatusAsync or
 * SetStatusAsync. Each of those builds a JSON body and hands it to RunApiAsync. RunApiAsync
 * injects the script from BuildApiScript, which stores the response in a randomly named window
 * slot, and then polls that slot until it fills or the time runs out. ParseReadStatus or
 * ParseUpdateResult turns the raw text into a result tuple, and failures come back as messages
 * rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Norvetra;

/// <summary>
/// IM 设置（客户发起消息的开关）。
///
/// 读写都在 IM 工作台页面（shangoue.meituan.com）里，借页面自身的登录态发 POST：
///   POST /gw/api/implatform/im-switch/searchSwitchByPoiId   读取当前状态（imStatus：0 = 关闭，1 = 开启）
///   POST /gw/api/implatform/im-switch/update                设置状态
///
/// 写入是否成功只看写接口返回的业务错误码。
/// </summary>
public static class ImSwitchService
{
    /// <summary>IM 工作台页面。</summary>
    public const string WorkbenchUrl =
        "https://shangoue.meituan.com/imworkbench/home?appId=4&clientType=150006#/im/page/service/switches";

    /// <summary>商家后台首页。</summary>
    public const string MerchantHomeUrl = "https://e.waimai.meituan.com/";

    /// <summary>读 IM 状态：POST，请求体 {"poiIdList":[<poi数字>]}。</summary>
    public const string ReadPath = "/gw/api/implatform/im-switch/searchSwitchByPoiId";

    /// <summary>写 IM 状态：POST，请求体 {"poiId":<poi数字>,"status":0|1}。</summary>
    public const string UpdatePath = "/gw/api/implatform/im-switch/update";

    /// <summary>
    /// BuildUpdateBody sends these values as status, and ParseReadStatus reads them back as
    /// imStatus. SetStatusAsync passes whatever int it is given straight into the body.
    /// </summary>
    public const int StatusOff = 0;
    public const int StatusOn = 1;

    // ========= 报文 =========

    public static string BuildReadBody(string poiId)
    {
        // The id goes into a one-element array, so each read asks about one store; poiId "123"
        // gives {"poiIdList":[123]}.
        var body = new Dictionary<string, object?>
        {
            ["poiIdList"] = new object?[] { NormalizeId(poiId) },
        };
        return JsonSerializer.Serialize(body);
    }

    /// <summary>
    /// For poiId " 123 " and status 1 this produces {"poiId":123,"status":1}, because NormalizeId
    /// trims and parses the id first.
    /// </summary>
    public static string BuildUpdateBody(string poiId, int status)
        => JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["poiId"] = NormalizeId(poiId),
            ["status"] = status,
        });

    /// <summary>poiId 按 JSON 数字发出去（长整型）；万一不是纯数字就原样当字符串。</summary>
    private static object? NormalizeId(string poiId)
        => long.TryParse((poiId ?? "").Trim(), out var n) ? n : (poiId ?? "").Trim();

    // ========= 响应解析 =========

    /// <summary>读状态：{code:0, data:{poiList:[{poiName, imStatus}]}}。imStatus=0 客户消息关闭，1 开启。</summary>
    public static (bool Ok, int Status, string PoiName, string Message) ParseReadStatus(string apiJson)
    {
        // Any exception, such as malformed JSON or a msg that is not a string, lands in the catch
        // and becomes a failed tuple with status -1.
        try
        {
            using var doc = JsonDocument.Parse(apiJson);
            var root = doc.RootElement;
            // msg is read first so that each later failure can prefer the server's own text over
            // the built-in fallback.
            var message = root.TryGetProperty("msg", out var msgNode) ? msgNode.GetString() ?? "" : "";
            // A missing code counts as success, and only a code that IsZero rejects fails here.
            // The fallback message uses the code's raw text, so code 403 gives 接口返回 code=403.
            if (root.TryGetProperty("code", out var code) && !IsZero(code))
                return (false, -1, "", message.Length > 0 ? message : "接口返回 code=" + code.ToString());
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                return (false, -1, "", message.Length > 0 ? message : "响应缺少 data");
            if (!data.TryGetProperty("poiList", out var list)
                || list.ValueKind != JsonValueKind.Array || list.GetArrayLength() == 0)
                return (false, -1, "", message.Length > 0 ? message : "响应里没有门店列表（poiList 为空）");
            // Only the first store in poiList is used, which matches the single id that
            // BuildReadBody sends.
            var first = list[0];
            var poiName = first.TryGetProperty("poiName", out var nm) ? nm.GetString() ?? "" : "";
            // poiName is returned even when imStatus is missing, so the caller can still show
            // which store failed.
            if (!first.TryGetProperty("imStatus", out var status))
                return (false, -1, poiName, "响应缺少 imStatus");
            // ReadInt returns -1 for values it cannot map, and that is reported as an anomaly
            // instead of being passed on as a status; true and false become 1 and 0.
            var value = ReadInt(status);
            return value < 0 ? (false, -1, poiName, "imStatus 取值异常") : (true, value, poiName, "");
        }
        catch (Exception ex) { return (false, -1, "", "解析失败：" + ex.Message); }
    }

    /// <summary>写结果：{code:0, msg:...}。成功与否只看这一层的 code。</summary>
    public static (bool Ok, string Message) ParseUpdateResult(string apiJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(apiJson);
            var root = doc.RootElement;
            var message = root.TryGetProperty("msg", out var msgNode) ? msgNode.GetString() ?? "" : "";
            // Success depends only on the top-level code being absent or zero, either the number 0
            // or the string "0". msg is returned alongside success as well.
            if (root.TryGetProperty("code", out var code) && !IsZero(code))
                return (false, message.Length > 0 ? message : "接口返回 code=" + code.ToString());
            return (true, message);
        }
        catch (Exception ex) { return (false, "解析失败：" + ex.Message); }
    }

    /// <summary>
    /// A numeric 0 and a trimmed string "0" both count as zero, while null and every other kind
    /// count as non-zero. GetInt64 throws for a number such as 0.5, and the callers' catch turns
    /// that into a parse failure.
    /// </summary>
    private static bool IsZero(JsonElement node)
    {
        if (node.ValueKind == JsonValueKind.Number) return node.GetInt64() == 0;
        if (node.ValueKind == JsonValueKind.String) return (node.GetString() ?? "").Trim() == "0";
        return false;
    }

    /// <summary>
    /// Uses -1 as the failure marker. Numbers that fit in an Int32, numeric strings and booleans
    /// (as 1 or 0) are mapped; "1" gives 1 and 2.5 gives -1.
    /// </summary>
    private static int ReadInt(JsonElement node)
    {
        if (node.ValueKind == JsonValueKind.Number && node.TryGetInt32(out var n)) return n;
        if (node.ValueKind == JsonValueKind.String && int.TryParse(node.GetString(), out var m)) return m;
        if (node.ValueKind == JsonValueKind.True) return 1;
        if (node.ValueKind == JsonValueKind.False) return 0;
        return -1;
    }

    // ========= 页面侧 =========

    /// <summary>确保当前站点就是 IM 工作台（shangoue.meituan.com）。已经在那个域下且加载完成就不再导航。</summary>
    public static async Task<bool> EnsureWorkbenchAsync(CoreWebView2 core, int timeoutSeconds = 40)
    {
        // This check runs before any navigation. If the page already reports readyState complete
        // on the workbench host, the current page is kept and nothing is loaded.
        try
        {
            var raw = await core.ExecuteScriptAsync("JSON.stringify({h: location.href, r: document.readyState})") ?? "";
            // ExecuteScriptAsync returns its result as JSON, so the stringified object arrives
            // double-encoded. Deserializing to a string yields the inner JSON text that the
            // Contains checks inspect.
            var inner = JsonSerializer.Deserialize<string>(raw) ?? "";
            // This is a substring match on the whole text, so the host name counts wherever it
            // appears in the href.
            if (inner.Contains("\"r\":\"complete\"") && inner.Contains("shangoue.meituan.com"))
                return true;
        }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }

        // A failed navigation is only logged; the loop below still polls, so a page that is
        // already loading can still pass.
        try { core.Navigate(WorkbenchUrl); } catch (Exception ex) { AppLog.WriteDebug("IM 开关页导航失败：" + ex.Message); }

        // Polling runs every 200 ms, so the 40-second default gives 200 rounds. At least 10
        // rounds, about 2 seconds, are tried even when the timeout is zero.
        var rounds = Math.Max(10, timeoutSeconds * 5);
        for (var attempt = 0; attempt < rounds; attempt++)
        {
            await Task.Delay(200);
            try
            {
                var raw = await core.ExecuteScriptAsync("JSON.stringify({h: location.href, r: document.readyState})") ?? "";
                var inner = JsonSerializer.Deserialize<string>(raw) ?? "";
                if (inner.Contains("\"r\":\"complete\"") && inner.Contains("shangoue.meituan.com"))
                {
                    // The method waits another 300 ms after the page reports complete before it
                    // returns true.
                    await Task.Delay(300);
                    return true;
                }
            }
            catch (Exception ex) { AppLog.WriteIgnored(ex); }
        }
        // false means every round passed without a match, and it covers a failed navigation as
        // well as a slow page.
        return false;
    }

    /// <summary>读当前 IM 状态。</summary>
    public static async Task<(bool Ok, int Status, string PoiName, string Message)> ReadStatusAsync(
        CoreWebView2 core, string poiId, int timeoutSeconds = 30)
    {
        // A transport failure becomes status -1, and an empty diagnostic falls back to 读取超时.
        var (ok, json, msg) = await RunApiAsync(core, ReadPath, BuildReadBody(poiId), timeoutSeconds);
        if (!ok) return (false, -1, "", msg.Length > 0 ? msg : "读取超时");
        return ParseReadStatus(json);
    }

    /// <summary>写 IM 状态：status 用 <see cref="StatusOff"/> / <see cref="StatusOn"/>。</summary>
    public static async Task<(bool Ok, string Message, string Raw)> SetStatusAsync(
        CoreWebView2 core, string poiId, int status, int timeoutSeconds = 45)
    {
        var (ok, json, msg) = await RunApiAsync(core, UpdatePath, BuildUpdateBody(poiId, status), timeoutSeconds);
        // The raw response is returned even on failure. For example, HTTP 500 with a body yields
        // false, that body and 平台返回 HTTP 500.
        if (!ok) return (false, msg, json);
        var (parsedOk, parsedMsg) = ParseUpdateResult(json);
        return (parsedOk, parsedMsg, json);
    }

    // ========= 页面内请求 =========

    /// <summary>
    /// 一次性脚本：在页面里发 POST（Content-Type: application/json，<c>credentials: 'include'</c>，query 里带 appId/clientType/deviceUuid），把响应挂到全局槽位上，再轮询取回。
    /// </summary>
    private static async Task<(bool Ok, string Json, string Diag)> RunApiAsync(
        CoreWebView2 core, string path, string bodyJson, int timeoutSeconds)
    {
        // Each call gets its own slot name from eight hex digits of a new GUID, so overlapping
        // calls on one page do not read each other's results.
        var slot = "__mbImSwitch" + Guid.NewGuid().ToString("N").Substring(0, 8);
        // The injected async function returns as soon as it starts, so ExecuteScriptAsync does not
        // wait for the request; that is why the slot is polled below.
        try { await core.ExecuteScriptAsync(BuildApiScript(slot, path, bodyJson)); }
        catch (Exception ex)
        {
            AppLog.WriteDebug("IM 开关脚本注入失败：" + ex.Message);
            return (false, "", "页面脚本注入失败");
        }

        // Polling runs every 120 ms, so 30 seconds gives 240 rounds, with a floor of 40 rounds.
        var rounds = Math.Max(40, timeoutSeconds * 8);
        for (var attempt = 0; attempt < rounds; attempt++)
        {
            await Task.Delay(120);
            try
            {
                var raw = await core.ExecuteScriptAsync("window[\"" + slot + "\"] || ''") ?? "";
                var inner = JsonSerializer.Deserialize<string>(raw) ?? "";
                // The script clears the slot to an empty string first, and any text of two
                // characters or fewer, including "{}", keeps the loop polling.
                if (inner.Length <= 2) continue;
                try
                {
                    using var d = JsonDocument.Parse(inner);
                    var root = d.RootElement;
                    var http = root.TryGetProperty("http", out var hh) ? hh.GetInt32() : -1;
                    var text = root.TryGetProperty("text", out var tt) ? tt.GetString() ?? "" : "";
                    var error = root.TryGetProperty("error", out var ee) ? ee.GetString() ?? "" : "";
                    // An empty body fails whatever the HTTP status, and the in-page error text is
                    // preferred when there is one.
                    if (text.Length == 0)
                        return (false, "", error.Length > 0 ? "页面请求失败：" + error : "页面没有拿到响应（HTTP " + http + "）");
                    // A status of 400 or higher fails, but the body is still passed back so
                    // callers can log it.
                    if (http >= 400) return (false, text, "平台返回 HTTP " + http);
                    return (true, text, "");
                }
                catch (Exception ex) { return (false, inner, "响应解析失败：" + ex.Message); }
            }
            catch (Exception ex) { AppLog.WriteIgnored(ex); }
        }
        // Only timeouts are written to the main log; the other failures are logged as debug or
        // ignored entries, or returned as diagnostics.
        AppLog.Write("IM 开关接口超时：" + path);
        return (false, "", "接口超时（页面没有在限定时间内返回）");
    }

    /// <summary>
    /// bodyJson is pasted in verbatim as a JavaScript object literal, so it must be valid JSON. The
    /// script then adds a CSRF token (from the top window, or from its own window if that read
    /// throws), the acctId, wmPoiId and token cookies when they are present, and fixed appId and
    /// clientType. The XHR result replaces the fetch result only when it has text and either
    /// returned 200 or fetch returned no text. Outer errors are cut to 300 characters.
    /// </summary>
    internal static string BuildApiScript(string slot, string path, string bodyJson)
    {
        // Serializing the path turns it into a quoted, escaped JavaScript string literal that the
        // script joins to the query string.
        var jsonPath = JsonSerializer.Serialize(path);
        // POST + application/json + credentials include；fetch 失败或无响应时改用 XHR 再发一次。
        // query 里带 appId / clientType / deviceUuid（deviceUuid 取自 device_uuid cookie）。
        return "(async () => {\n"
             + "  window[\"" + slot + "\"] = '';\n"
             + "  const done = (v) => { try { window[\"" + slot + "\"] = JSON.stringify(v); } catch (e) { } };\n"
             + "  try {\n"
             + "    const ck = (n) => { try { const m = document.cookie.match(new RegExp('(?:^|; )' + n + '=([^;]*)')); return m ? decodeURIComponent(m[1]) : ''; } catch (e) { return ''; } };\n"
             + "    const body = Object.assign({}, " + bodyJson + ");\n"
             + "    let csrf = '';\n"
             + "    try { csrf = (window.top && window.top._csrfToken) || window._csrfToken || ''; } catch (e) { csrf = window._csrfToken || ''; }\n"
             + "    if (csrf) body.csrfToken = csrf;\n"
             + "    const acct = ck('acctId'); if (acct) body.acctId = acct;\n"
             + "    const wm = ck('wmPoiId'); if (wm) body.wmPoiId = wm;\n"
             + "    const tk = ck('token'); if (tk) body.token = tk;\n"
             + "    body.appId = '4';\n"
             + "    body.clientType = '150006';\n"
             + "    const qs = new URLSearchParams();\n"
             + "    qs.set('appId', '4');\n"
             + "    qs.set('clientType', '150006');\n"
             + "    qs.set('deviceUuid', ck('device_uuid'));\n"
             + "    qs.set('owlTraceId', '');\n"
             + "    const url = " + jsonPath + " + '?' + qs.toString();\n"
             + "    const payload = JSON.stringify(body);\n"
             + "    const viaFetch = async () => {\n"
             + "      const res = await fetch(url, { method: 'POST', credentials: 'include', headers: { 'Content-Type': 'application/json' }, body: payload });\n"
             + "      const text = await res.text();\n"
             + "      return { http: res.status, text: text, how: 'fetch' };\n"
             + "    };\n"
             + "    const viaXhr = () => new Promise((resolve) => {\n"
             + "      try {\n"
             + "        const x = new XMLHttpRequest();\n"
             + "        x.open('POST', url, true);\n"
             + "        x.withCredentials = true;\n"
             + "        x.setRequestHeader('Content-Type', 'application/json');\n"
             + "        x.onload = () => resolve({ http: x.status, text: x.responseText || '', how: 'xhr' });\n"
             + "        x.onerror = () => resolve({ http: -1, text: '', how: 'xhr' });\n"
             + "        x.send(payload);\n"
             + "      } catch (e) { resolve({ http: -1, text: '', how: 'xhr', error: String((e && e.message) ? e.message : e) }); }\n"
             + "    });\n"
             + "    let result = null;\n"
             + "    try { result = await viaFetch(); } catch (e) { result = { http: -1, text: '', how: 'fetch', error: String((e && e.message) ? e.message : e) }; }\n"
             + "    if (!result.text || result.http >= 400) {\n"
             + "      try { const again = await viaXhr(); if (again.text && (again.http === 200 || !result.text)) result = again; } catch (e) { }\n"
             + "    }\n"
             + "    done(result);\n"
             + "  } catch (err) {\n"
             + "    done({ http: -1, text: '', error: String((err && err.message) ? err.message : err).slice(0, 300) });\n"
             + "  }\n"
             + "})()";
    }
}
