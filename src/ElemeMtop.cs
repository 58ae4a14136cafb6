/*
 * Signs and sends requests to the merchant backend's H5 interface from inside the logged-in
 * WebView2 page. CallAsync drives the flow: it reads the login cookie and the signing token from
 * the WebView's cookie store, signs the URL with BuildUrl, and sends it through FetchInPageAsync.
 * FetchInPageAsync starts a fetch in the page's own JavaScript and then polls a per-call result
 * slot on window. Every cookie read and script call goes through WithTimeoutAsync, which turns a
 * timeout or a fault into a default value. The shared fetchSlot counter is the only static state.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace Norvetra;

/// <summary>
/// 饿了么商家后台的签名登录态。
///
/// H5 桥用 m_h5_tk token 给每个请求签名，这个 token 由商家后台自己的 JS 种进 WebView2 的 Cookie 里。
/// 所以读 Cookie 里的 m_h5_tk，然后在页面自己的 JS 里 fetch，
/// 同进程、同 Cookie，与页面自己发出的请求一致。
/// </summary>
public static class ElemeMtop
{
    /// <summary>
    /// Used both as the signing key in the signed string and as the appKey query parameter, so the
    /// two always match.
    /// </summary>
    private const string AppKey = "12574478";
    private const string DefaultHost = "https://nrshop.ele.me";
    // 每次页面内 fetch 用一个唯一的结果槽名字，避免并发请求读到对方的回应。
    private static int fetchSlot;

    /// <summary>
    /// Returns the MD5 of the UTF-8 bytes as 32 lowercase hex characters, which is the form the
    /// signature takes.
    /// </summary>
    public static string Md5Hex(string value)
    {
        var bytes = System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(value));
        var builder = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes) builder.Append(b.ToString("x2"));
        return builder.ToString();
    }

    /// <summary>
    /// 环境变量 NORVETRA_TOKEN_TRACE=1 时，把 token 读取轨迹追加到临时目录的文件里。
    /// </summary>
    private static void TokenTrace(string text)
    {
        // Any value other than exactly "1" turns tracing off. Write errors are swallowed so that
        // tracing can never break a token read.
        if (Environment.GetEnvironmentVariable("NORVETRA_TOKEN_TRACE") != "1") return;
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "norvetra-token-trace.txt"), DateTime.Now.ToString("HH:mm:ss.fff") + " " + text + Environment.NewLine); } catch { }
    }

    /// <summary>
    /// Returns the token part of the _m_h5_tk cookie, or an empty string when no origin has it.
    /// CallAsync treats the empty string as "no-token" and retries.
    /// </summary>
    public static async Task<string> ReadTokenAsync(CoreWebView2 core)
    {
        // m_h5_tk 可能种在不同域名下：nrshop.ele.me、mtop.ele.me 或 nr.ele.me，三个都找一遍。
        string[] origins = { "https://nrshop.ele.me/", "https://mtop.ele.me/", "https://nr.ele.me/" };
        // The first origin with a non-blank _m_h5_tk wins, so the order of the array decides which
        // one is used when several hosts hold the cookie.
        foreach (var origin in origins)
        {
            try
            {
                // A cookie read that times out after 20 s, or that faults, yields null here, and
                // the loop moves on to the next origin.
                var cookies = await WithTimeoutAsync(core.CookieManager.GetCookiesAsync(origin), 20000);
                if (cookies == null) continue;
                foreach (var cookie in cookies)
                {
                    if (cookie.Name == "_m_h5_tk" && !string.IsNullOrWhiteSpace(cookie.Value))
                    {
                        TokenTrace($"[{origin}] 命中 _m_h5_tk 值长={cookie.Value.Length} 取到的 token 长={cookie.Value.Split('_')[0].Length}");
                        // The token is the text before the first underscore, so a value of
                        // "abc_1700000000000" gives "abc".
                        return cookie.Value.Split('_')[0];
                    }
                }
            }
            catch (Exception ex) { TokenTrace($"[{origin}] 异常：{ex.GetType().Name}｜{ex.Message}"); }
        }
        TokenTrace("三个来源都没有找到 _m_h5_tk，返回空");
        return "";
    }

    /// <summary>按名字读一个 Cookie 值。</summary>
    public static async Task<string> ReadCookieAsync(CoreWebView2 core, string name)
    {
        // The origins are searched in a different order from ReadTokenAsync, and the first
        // non-blank match is returned. Any exception on an origin is ignored.
        string[] origins = { "https://nrshop.ele.me/", "https://nr.ele.me/", "https://mtop.ele.me/" };
        foreach (var origin in origins)
        {
            try
            {
                var cookies = await WithTimeoutAsync(core.CookieManager.GetCookiesAsync(origin), 20000);
                if (cookies == null) continue;
                foreach (var cookie in cookies) if (cookie.Name == name && !string.IsNullOrWhiteSpace(cookie.Value)) return cookie.Value;
            }
            catch { }
        }
        return "";
    }

    /// <summary>
    /// Builds the full H5 URL. With post set, the data stays out of the URL and must be sent in the
    /// body. The jsonp flag only changes the dataType parameter.
    /// </summary>
    public static string BuildUrl(string api, string dataJson, string token, bool post, bool jsonp)
    {
        var now = DateTimeOffset.UtcNow;
        var timestamp = now.ToUnixTimeMilliseconds().ToString();
        // The signature is the lowercase MD5 of token&timestamp&AppKey&data. For example, token
        // "abc", t "1700000000000" and data {} sign the string "abc&1700000000000&<AppKey>&{}".
        // The t in the URL must be the same timestamp that was signed.
        var plain = string.Concat(token, "&", timestamp, "&", AppKey, "&", dataJson);
        var sign = Md5Hex(plain);
        var url = string.Concat(DefaultHost, "/h5/", api, "/1.0/?jsv=2.7.2&appKey=", AppKey, "&t=", timestamp, "&sign=", sign, "&api=", api, "&v=1.0&type=originaljson&dataType=", jsonp ? "jsonp" : "json");
        // For GET the data travels in the query string. It is escaped here, but it was signed in
        // its raw, unescaped form.
        return post ? url : url + "&data=" + Uri.EscapeDataString(dataJson);
    }

    /// <summary>
    /// Returns default(T) if the task is still running after timeoutMs or if it faults. The task is
    /// not cancelled and may still finish later.
    /// </summary>
    private static async Task<T?> WithTimeoutAsync<T>(Task<T> task, int timeoutMs)
    {
        if (await Task.WhenAny(task, Task.Delay(timeoutMs)) != task) return default;
        try { return await task; } catch { return default; }
    }

    /// <summary>
    /// 在目标域页面的 JS 上下文里发请求（网页自己的 fetch，不是驱动进程的 HTTP）。
    /// ① 在页面里发起 fetch（异步，立即返回）② 短轮询结果槽 ——
    /// 避免 ExecuteScriptAsync 等一个长 Promise 时被超时拆掉。
    /// </summary>
    public static async Task<string> FetchInPageAsync(CoreWebView2 core, string url, int timeoutMs = 20000, string referrer = "", string method = "GET", string body = "", Dictionary<string, string>? headers = null)
    {
        // The slot name is turned into a JSON string literal so it can be pasted straight into the
        // script. Interlocked keeps the names unique across concurrent calls.
        var slot = JsonSerializer.Serialize("__mbFetch" + Interlocked.Increment(ref fetchSlot));
        var referrerPart = string.IsNullOrWhiteSpace(referrer) ? "" : "opts.referrer=" + JsonSerializer.Serialize(referrer) + ";";
        var bodyPart = string.IsNullOrWhiteSpace(body) ? "" : "opts.body=" + JsonSerializer.Serialize(body) + ";";
        var headersPart = headers == null || headers.Count == 0 ? "" : "opts.headers=" + JsonSerializer.Serialize(headers) + ";";
        // The script only starts the fetch and returns at once. On completion, the promise writes
        // status, text and error into window[slot]. credentials:'include' sends the page's cookies
        // along with the request.
        var script = "(function(){var s=" + slot + ";var u=" + JsonSerializer.Serialize(url) + ";"
            + "var opts={credentials:'include',method:" + JsonSerializer.Serialize(method) + "};" + referrerPart + bodyPart + headersPart
            + "window[s]={done:false,error:'',text:''};"
            + "window.fetch(u,opts).then(function(r){return r.text().then(function(t){window[s]={done:true,status:r.status,text:t,error:''};});})"
            + ".catch(function(e){window[s]={done:true,status:0,text:'',error:String((e&&e.message)||e)};});"
            + "return 'started';})()";
        // A null result means the script could not be injected within 10 s. In that case no
        // polling is done.
        if (await WithTimeoutAsync(core.ExecuteScriptAsync(script), 10000) == null) return "FETCH-FAILED::inject-timeout";
        // The deadline covers only polling, which starts after injection. The total time can
        // therefore reach about 10 s plus timeoutMs.
        var deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            await Task.Delay(60);
            try
            {
                // ExecuteScriptAsync returns its result JSON-encoded. The slot object is
                // stringified in the page, so it comes back as a JSON string containing JSON, and
                // it is decoded twice below.
                var r = await WithTimeoutAsync(core.ExecuteScriptAsync("window[" + slot + "] && window[" + slot + "].done ? JSON.stringify(window[" + slot + "]) : ''"), 6000);
                if (r == null) continue;
                var json = JsonSerializer.Deserialize<string>(r);
                // While the fetch is still running the page returns '', which decodes to an empty
                // string, so polling continues.
                if (string.IsNullOrWhiteSpace(json) || json.Length <= 2) continue;
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var text = root.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
                // A non-empty body is returned whatever the HTTP status was, so error pages reach
                // the caller as normal text.
                if (text.Length > 0) return text;
                var error = root.TryGetProperty("error", out var e) ? e.GetString() ?? "" : "";
                // A failed fetch comes back as "FETCH-FAILED::" plus the message. A finished fetch
                // with an empty body and no error returns "", just as a timeout does.
                return error.Length > 0 ? "FETCH-FAILED::" + error : "";
            }
            catch { }
        }
        return "";
    }

    /// <summary>
    /// 调 H5 接口：读 token → 取登录用户 → 页面内 fetch（网页自己的会话）。
    /// success=false 时 error 解释是哪一步断的。
    /// token 可能已过期 —— 整体重来一次：重抓 token、重构 URL、整次再调。
    /// </summary>
    public static async Task<(bool ok, string body, string error)> CallAsync(CoreWebView2 core, string api, string dataJson, bool post = false, bool jsonp = false, int attempts = 4)
    {
        string lastError = "";
        // 登录用户：OUTER_AUTH_LOGIN Cookie，作为 x-ele-eb-token 头带上。
        var ebToken = await ReadCookieAsync(core, "OUTER_AUTH_LOGIN");
        // Each attempt re-reads the token and rebuilds a freshly signed URL. With the default of 4
        // attempts and every try failing, the call waits 600–800 ms after each one. If attempts is
        // 0, the call returns failure with an empty error.
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            var token = await ReadTokenAsync(core);
            if (token.Length == 0) { lastError = "no-token"; await Task.Delay(600); continue; }
            // The login cookie is read again only while it is still empty. Once found, the value
            // is kept for the remaining attempts.
            if (ebToken.Length == 0) ebToken = await ReadCookieAsync(core, "OUTER_AUTH_LOGIN");
            // 登录用户头 + x-ele-platform:eb；POST 时 data 按 application/x-www-form-urlencoded 表单发送。
            var headers = new Dictionary<string, string> { ["accept"] = "application/json", ["x-ele-platform"] = "eb" };
            if (ebToken.Length > 0) headers["x-ele-eb-token"] = ebToken;
            string form = "";
            // For POST the same dataJson that BuildUrl signed is sent as the form field data,
            // URL-escaped.
            if (post) { headers["content-type"] = "application/x-www-form-urlencoded"; form = "data=" + Uri.EscapeDataString(dataJson); }
            var response = await FetchInPageAsync(core, BuildUrl(api, dataJson, token, post, jsonp), 25000, "", post ? "POST" : "GET", form, headers);
            if (response.Length == 0) { lastError = "empty-response"; await Task.Delay(600); continue; }
            // token 过期、为空或会话过期：稍等后重抓 token 再试。
            var tokenExpired = response.Contains("TOKEN_EXPIRED", StringComparison.Ordinal)
                || response.Contains("TOKEN_EMPTY", StringComparison.Ordinal)
                || response.Contains("SESSION_EXPIRED", StringComparison.Ordinal);
            if (tokenExpired)
            { lastError = response.Length > 200 ? response.Substring(0, 200) : response; await Task.Delay(800); continue; }
            // 页面内 fetch 失败：记下错误，稍等再试。
            if (response.StartsWith("FETCH-FAILED::", StringComparison.Ordinal)) { lastError = response; await Task.Delay(600); continue; }
            return (true, response, "");
        }
        // lastError holds the cause from the final failed attempt only.
        return (false, "", lastError);
    }

    /// <summary>
    /// Returns "" unless the element is an object whose property is a JSON string. Numbers and
    /// other kinds also give "".
    /// </summary>
    public static string Text(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    }

    /// <summary>字符串或数字皆可（serverTime/serverDate 与各类数字字段）。</summary>
    public static string TextAny(JsonElement element, string name)
    {
        // Numbers keep their raw JSON text, so 12.50 stays "12.50" rather than being reformatted.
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
}
