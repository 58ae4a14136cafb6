/*
 * Reads and changes product stock for two store backends by running JavaScript inside a WebView2
 * page, so each request leaves from the page with its logged-in session. Meituan reads go page by
 * page through a scripted request, falling back to the page's own webpack request client when that
 * returns nothing. Eleme reads and writes go through ElemeMtop.CallAsync. Parsed products are
 * split into per-SKU StockRow records. Injected scripts report back through window globals
 * (__mbFetch, __mbRead, __mbSave) that C# polls on fixed intervals, and each start script resets
 * its global, so overlapping calls of one kind on one WebView overwrite each other's result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Norvetra;

// 库存功能的服务层：读商品库存、改库存。抓取先走页面请求（ProductCapture 的脚本），
// 拿不到内容时退到页面自带的请求器；写入调用页面里的库存写入函数。
public static class StockService
{
    /// <summary>
    /// Save endpoint, with the same query string as MeituanQuery; SaveMeituanStockAsync posts here
    /// only when the page's own stock-save function cannot be located.
    /// </summary>
    public const string MeituanSavePath = "/reuse/sc/product/retail/w/modify/stock/save?yodaReady=h5&csecplatform=4&csecversion=4.3.0";
    /// <summary>
    /// Mtop API names handed to ElemeMtop.CallAsync: the query name is used for paged reads in
    /// ScanElemeAsync, the update name for writes in SaveElemeStockAsync.
    /// </summary>
    public const string ElemeItemQueryApi = "mtop.ele.newretail.item.pagequery";
    public const string ElemeItemUpdateApi = "mtop.ele.newretail.channel.item.update";

    // 探针：在顶层窗口和各 iframe 里找 webpack 模块表。模块表的全局名可以被 webpack 配置改掉，
    // 所以除了 webpackChunkpackage_list 之外还按 webpackChunk / webpackJsonp 前缀扫一遍。
    private const string MeituanPageBucketsScript = @"(() => {
  const wins = [];
  const seen = [];
  const add = (w) => { try { if (!w || seen.indexOf(w) >= 0) return; seen.push(w); wins.push(w); } catch (e) { } };
  add(window);
  const frames = Array.from(document.querySelectorAll('iframe'));
  for (const fr of frames) { try { add(fr.contentWindow); } catch (e) { } }
  for (const w of wins) {
    try {
      const exact = w.webpackChunkpackage_list;
      if (Array.isArray(exact) && typeof exact.push === 'function') return { found: true, href: location.href.slice(0, 160), windows: wins.length };
    } catch (e) { }
    try {
      for (const key of Object.keys(w)) {
        if (!/^(webpackChunk|webpackJsonp)/.test(key)) continue;
        const bucket = w[key];
        if (Array.isArray(bucket) && typeof bucket.push === 'function') return { found: true, href: location.href.slice(0, 160), windows: wins.length };
      }
    } catch (e) { }
  }
  return { found: false, href: location.href.slice(0, 160), windows: wins.length };
})()";

    /// <summary>
    /// The two path constants below repeat the MeituanQuery string verbatim, so a change to that
    /// query has to be made in each of them.
    /// </summary>
    public const string MeituanSkuId = "sku2stock";
    public const string MeituanListId = "batch-stock";
    public const string MeituanQuery = "?yodaReady=h5&csecplatform=4&csecversion=4.3.0";
    public const string MeituanSkuPath = "/reuse/sc/product/retail/w/batchUpdateSkuStockBySku?yodaReady=h5&csecplatform=4&csecversion=4.3.0";
    public const string MeituanListPath = "/reuse/sc/product/retail/w/batchUpdateSkuStock?yodaReady=h5&csecplatform=4&csecversion=4.3.0";

    // 接口诊断：把页面脚本发出的 XHR / fetch 请求和响应记下来用于查错。
    public const string XhrHookScript = @"(function () {
  const w = window;
  if (w.__mbHook) return 'already';
  w.__mbHook = true;
  w.__mbHookLog = [];
  const skip = (u) => /catfront|dianping|logan|meituan\.com\/v1\/i\/osake/i.test(u || '');
  const cut = (s, n) => { try { return String(s == null ? '' : s).slice(0, n); } catch (e) { return ''; } };
  const push = (o) => { try { if (skip(o.u)) return; w.__mbHookLog.push(o); if (w.__mbHookLog.length > 300) w.__mbHookLog.shift(); } catch (e) { } };
  try {
    const X = w.XMLHttpRequest;
    const op = X.prototype.open, sd = X.prototype.send, sh = X.prototype.setRequestHeader;
    X.prototype.open = function (m, u) { try { this.__mbh = { m: String(m || 'GET').toUpperCase(), u: String(u), z: '', t: Date.now() }; } catch (e) { } return op.apply(this, arguments); };
    X.prototype.setRequestHeader = function (k, v) { try { if (this.__mbh) this.__mbh.z = (this.__mbh.z ? this.__mbh.z + '|' : '') + k + ':' + v; } catch (e) { } return sh.apply(this, arguments); };
    X.prototype.send = function (b) {
      try {
        const i = this.__mbh || { m: 'GET', u: '', z: '', t: Date.now() };
        i.q = typeof b === 'string' ? cut(b, 4000) : (b ? cut(String(b), 4000) : '');
        const self = this;
        this.addEventListener('loadend', function () { try { i.s = self.status; let t = ''; try { t = self.responseText || ''; } catch (e) { } i.r = cut(t, 1200); push(i); } catch (e) { } });
      } catch (e) { }
      return sd.apply(this, arguments);
    };
  } catch (e) { }
  try {
    const of = w.fetch;
    if (of) w.fetch = function (input, init) {
      try {
        const u = String(typeof input === 'string' ? input : (input && input.url) || '');
        const method = String((init && init.method) || 'GET').toUpperCase();
        const body = init && init.body ? cut(String(init.body), 4000) : '';
        const p = of.apply(this, arguments);
        try { p.then(function (res) { const o = { m: method, u: u, s: res.status, q: body, t: Date.now(), z: '', r: '' }; try { res.clone().text().then(function (t) { o.r = cut(t, 1200); push(o); }).catch(function () { push(o); }); } catch (e) { push(o); } }).catch(function () { }); } catch (e) { }
        return p;
      } catch (e) { return of.apply(this, arguments); }
    };
  } catch (e) { }
  return 'ok';
})()";

    /// <summary>
    /// Moves every entry out of __mbHookLog in the top window and in each direct iframe by splicing
    /// the array empty. Each entry is therefore returned by exactly one drain. The result is a JSON
    /// array string, and windows without the hook are skipped.
    /// </summary>
    public const string OwnHookDrainScript = @"(() => {
  const out = [];
  const take = (w) => { try { if (!w || !w.__mbHookLog) return; const arr = w.__mbHookLog.splice(0, w.__mbHookLog.length); for (const e of arr) out.push(e); } catch (e) { } };
  take(window);
  try { for (const fr of Array.from(document.querySelectorAll('iframe'))) take(fr.contentWindow); } catch (e) { }
  return JSON.stringify(out);
})()";

    // 门店后台被登录网关拦住时返回的是网页，不是这些接口的数据
    public static string Clip(string? text, int max = 200) => string.IsNullOrEmpty(text) ? "" : (text.Length > max ? text.Substring(0, max) : text);

    /// <summary>
    /// Only leading whitespace is skipped before the '&lt;' test, so "  &lt;html&gt;" counts as
    /// HTML. An empty or whitespace-only body does not, and neither does a JSON body starting with
    /// '{' or '['.
    /// </summary>
    public static bool LooksLikeHtml(string text) =>
        !string.IsNullOrWhiteSpace(text) && text.TrimStart().StartsWith("<", StringComparison.Ordinal);

    /// <summary>
    /// An Eleme item write is accepted only when the ret envelope starts with SUCCESS, as
    /// ElemeCopyService reads it, and data does not carry success=false.
    /// </summary>
    public static bool IsElemeWriteAccepted(string body)
    {
        // The envelope check runs first, so a body it rejects is never parsed here.
        if (!ElemeCopyService.IsSuccess(body)) return false;
        try
        {
            // A body the envelope check accepted but which is not valid JSON ends in the catch and
            // counts as rejected.
            using var doc = JsonDocument.Parse(body);
            // Only a JSON boolean false rejects. {"data":{"success":false}} fails. A missing data,
            // a non-object data, or "success":"false" as a string all pass.
            return !(doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
                && data.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.False);
        }
        catch { return false; }
    }

    /// <summary>
    /// Starts one request through ProductCapture's start script, then polls its status script every
    /// 250 ms. When the status reports done, it returns the text from the read script. It returns
    /// "" when the start script throws or no done arrives in time. When done carries an error, the
    /// error is logged but the text is still returned. Callers therefore cannot tell an empty reply
    /// from a failure and treat both as "no content".
    /// </summary>
    public static async Task<string> PageFetchAsync(CoreWebView2 core, string path, string body, int timeoutSeconds = 30)
    {
        // A start failure returns immediately without a log line.
        try { await core.ExecuteScriptAsync(ProductCapture.BuildStartScript(path, body)); }
        catch { return ""; }

        // Each iteration waits 250 ms, so timeoutSeconds 30 gives 120 polls, about 30 s plus
        // script time.
        for (int i = 0; i < timeoutSeconds * 4; i++)
        {
            await Task.Delay(250);
            try
            {
                var raw = await core.ExecuteScriptAsync(ProductCapture.FetchStatusScript);
                // ExecuteScriptAsync returns JSON text. If the status is not an object,
                // TryGetProperty throws and the catch just moves on to the next poll.
                var document = JsonSerializer.Deserialize<JsonElement>(raw);
                if (document.TryGetProperty("done", out var done) && done.ValueKind == JsonValueKind.True)
                {
                    var error = document.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? (e.GetString() ?? "") : "";
                    // The read script's result arrives as a JSON string literal, hence the string
                    // deserialisation.
                    string text = JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync(ProductCapture.FetchReadScript)) ?? "";
                    if (error.Length > 0)
                    {
                        AppLog.Write($"页面接口请求失败：{path}｜{error}");
                    }
                    return text;
                }
            }
            catch (Exception ex) { AppLog.WriteIgnored(ex); }
        }
        AppLog.Write($"页面接口请求超时：{path}");
        return "";
    }

    // 页面自带的请求器：从商品列表页已加载的 webpack 模块里找出带 post/get/defaults/interceptors 的请求实例，
    // 用它发请求，登录态随请求一起带上。请求器还没就绪时每秒重试，直到超时。
    public static async Task<(bool ok, string raw, string message)> ReadViaPageClientAsync(CoreWebView2 core, string path, string body, int timeoutSeconds = 30)
    {
        // ExecuteScriptAsync hands back this async function's promise, not its value, so the
        // outcome goes to window.__mbRead, which is cleared first. Path and body are embedded as
        // quoted JS literals via JsonSerializer; doubled braces are interpolation escapes. Pushing
        // a chunk whose third element is a callback makes webpack run it with its require, which
        // is cached as __wreq. Every module export is then scanned for an object with post, get,
        // defaults and interceptors, and the first match is cached as __mbStockClient. A reply
        // with no code and no msg but an object data is unwrapped to that data.
        string script =
$@"(async () => {{
  window.__mbRead = '';
  const out = {{ ok: false, message: '', raw: '', pending: false }};
  try {{
    const hasBucket = (w) => {{ try {{ return !!w && Object.keys(w).some(k => k === 'webpackChunkpackage_list'); }} catch (e) {{ return false; }} }};
    const candidates = [];
    if (hasBucket(window)) candidates.push(window);
    for (const fr of Array.from(document.querySelectorAll('iframe'))) {{ try {{ if (hasBucket(fr.contentWindow)) candidates.push(fr.contentWindow); }} catch (e) {{ }} }}
    if (candidates.length === 0) {{ out.pending = true; out.message = '没有找到商品列表页面'; }}
    else {{
      let client = null;
      const notes = [];
      for (const win of candidates) {{
        const bucket = win.webpackChunkpackage_list;
        if (bucket && bucket.push && !win.__wreq) {{ try {{ bucket.push([['__mbread'], {{}}, function (req) {{ win.__wreq = req; }}]); }} catch (e) {{ }} }}
        const req = win.__wreq;
        client = win.__mbStockClient;
        if (!client && req) {{
          for (const id of Object.keys(req.m || {{}})) {{
            let mod = null; try {{ mod = req(id); }} catch (e) {{ continue; }}
            if (!mod || typeof mod !== 'object') continue;
            for (const key of Object.keys(mod)) {{
              let value = null; try {{ value = mod[key]; }} catch (e) {{ continue; }}
              if (!value || (typeof value !== 'object' && typeof value !== 'function')) continue;
              if (typeof value.post !== 'function' || typeof value.get !== 'function') continue;
              if (!value.defaults || !value.interceptors) continue;
              client = value; break;
            }}
            if (client) break;
          }}
          if (client) win.__mbStockClient = client;
        }}
        if (client) {{ out.win = true; break; }}
        notes.push(req ? 'no-client' : 'no-req');
      }}
      if (!client) {{ out.pending = true; out.message = '页面请求器没有就绪（' + notes.join(',') + '）'; }}
      else {{
        const res = await client.post({JsonSerializer.Serialize(path)}, {JsonSerializer.Serialize(body)}, {{ headers: {{ 'Content-Type': 'application/x-www-form-urlencoded' }} }});
        let data = res;
        if (data && typeof data === 'object' && data.code === undefined && data.msg === undefined && data.data !== undefined && typeof data.data === 'object') data = data.data;
        out.raw = (typeof data === 'string') ? data : JSON.stringify(data);
        out.ok = (data !== undefined && data !== null);
      }}
    }}
  }} catch (err) {{
    out.message = String((err && err.message) ? err.message : err).slice(0, 200);
    try {{ out.raw = JSON.stringify(err && err.response ? err.response.data : err).slice(0, 400); }} catch (e) {{ }}
  }}
  window.__mbRead = JSON.stringify(out);
  return 'ok';
}})()";

        // The deadline is checked only after an attempt, so at least one attempt always runs. Each
        // attempt can itself poll for about 10 s. With timeoutSeconds 20, an attempt started just
        // before the deadline can push the total near 30 s.
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        string lastMessage = "";
        while (true)
        {
            var once = await ReadViaPageClientOnceAsync(core, script);
            if (once.ok)
            {
                // Success returns the raw text even when it is empty; ScanMeituanAsync
                // additionally requires a non-empty raw.
                return (true, once.raw, once.message);
            }
            lastMessage = once.message;
            // Only the "not ready yet" outcomes are retried. A thrown request error, or a failed
            // script start, ends the loop at once with its message.
            if (!once.pending)
            {
                return (false, once.raw, once.message);
            }
            if (DateTime.UtcNow >= deadline)
            {
                // If no attempt produced a message, a fixed "not ready" text is returned, which
                // IsMeituanPageUnavailable recognises.
                return (false, "", lastMessage.Length > 0 ? lastMessage : "页面请求器没有就绪");
            }
            await Task.Delay(1000);
        }
    }

    /// <summary>
    /// Runs the read script once, then polls window.__mbRead every 250 ms, up to 40 times (about 10
    /// s). Running out of polls is reported as pending, so the outer loop keeps retrying until its
    /// deadline. A script that fails to start is not pending, so the outer loop stops.
    /// </summary>
    private static async Task<(bool ok, bool pending, string raw, string message)> ReadViaPageClientOnceAsync(CoreWebView2 core, string script)
    {
        try { await core.ExecuteScriptAsync(script); }
        catch (Exception ex) { AppLog.WriteDebug($"读取脚本执行失败：{ex.Message}"); return (false, false, "", "脚本执行失败"); }
        for (int i = 0; i < 40; i++)
        {
            await Task.Delay(250);
            try
            {
                var raw = await core.ExecuteScriptAsync("window.__mbRead || ''");
                // An empty JS string comes back as "" in quotes (two characters), so length above
                // 2 means the script has written its result.
                if (raw != null && raw.Length > 2)
                {
                    var text = JsonSerializer.Deserialize<string>(raw) ?? "";
                    if (text.Length > 2)
                    {
                        // A result that is not valid JSON throws into the catch and polling
                        // continues until the 40 polls are used up.
                        using var document = JsonDocument.Parse(text);
                        var root = document.RootElement;
                        bool ok = root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
                        bool pending = root.TryGetProperty("pending", out var p) && p.ValueKind == JsonValueKind.True;
                        string message = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? (m.GetString() ?? "") : "";
                        string raw2 = root.TryGetProperty("raw", out var r) && r.ValueKind == JsonValueKind.String ? (r.GetString() ?? "") : "";
                        return (ok, pending, raw2, message);
                    }
                }
            }
            catch (Exception ex) { AppLog.WriteIgnored(ex); }
        }
        return (false, true, "", "读取超时");
    }

    // 写入的脚本：跟 ProductCapture.BuildStartScript 同一套，另带 m-appkey 和 m-traceid 两个请求头。
    public static string BuildWriteStartScript(string path, string body, string contentType = "application/x-www-form-urlencoded")
    {
        // Same request shape as ProductCapture's start script, but with extra headers and a
        // caller-chosen content type. WriteFetchAsync reads the outcome through ProductCapture's
        // status and read scripts, so the __mbFetch object's shape has to stay what those expect.
        // onload marks done for any HTTP status, so a 500 reply is done with an empty error. Only
        // network errors and timeouts set error. The trace id is the millisecond clock followed by
        // a random 0 to 99999.
        return
$@"(() => {{
  window.__mbFetch = {{ done: false, error: '', text: '', status: 0 }};
  const url = {JsonSerializer.Serialize(path)};
  const payload = {JsonSerializer.Serialize(body)};
  const xhr = new XMLHttpRequest();
  xhr.open('POST', url, true);
  xhr.withCredentials = true;
  xhr.setRequestHeader('accept', 'application/json, text/plain, */*');
  xhr.setRequestHeader('content-type', {JsonSerializer.Serialize(contentType)});
  xhr.setRequestHeader('m-appkey', 'fe_com.sankuai.sgeproductpc.core.pages');
  xhr.setRequestHeader('m-traceid', String(Date.now()) + String(Math.floor(Math.random() * 100000)));
  xhr.onload = () => {{ window.__mbFetch.text = xhr.responseText || ''; window.__mbFetch.status = xhr.status; window.__mbFetch.done = true; }};
  xhr.onerror = () => {{ window.__mbFetch.error = 'xhr error'; window.__mbFetch.done = true; }};
  xhr.ontimeout = () => {{ window.__mbFetch.error = 'xhr timeout'; window.__mbFetch.done = true; }};
  xhr.send(payload);
  return 'started';
}})()";
    }

    /// <summary>
    /// Same polling as PageFetchAsync (250 ms steps, timeoutSeconds × 4 polls, "" on start failure
    /// or timeout), but starts the request with BuildWriteStartScript and uses write-specific log
    /// lines.
    /// </summary>
    public static async Task<string> WriteFetchAsync(CoreWebView2 core, string path, string body, int timeoutSeconds = 30, string contentType = "application/x-www-form-urlencoded")
    {
        try { await core.ExecuteScriptAsync(BuildWriteStartScript(path, body, contentType)); }
        catch { return ""; }

        for (int i = 0; i < timeoutSeconds * 4; i++)
        {
            await Task.Delay(250);
            try
            {
                var raw = await core.ExecuteScriptAsync(ProductCapture.FetchStatusScript);
                var document = JsonSerializer.Deserialize<JsonElement>(raw);
                if (document.TryGetProperty("done", out var done) && done.ValueKind == JsonValueKind.True)
                {
                    var error = document.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? (e.GetString() ?? "") : "";
                    // The text is returned even when error is set, so an errored write usually
                    // comes back as "".
                    string text = JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync(ProductCapture.FetchReadScript)) ?? "";
                    if (error.Length > 0)
                    {
                        AppLog.Write($"页面接口写入失败：{path}｜{error}");
                    }
                    return text;
                }
            }
            catch (Exception ex) { AppLog.WriteIgnored(ex); }
        }
        AppLog.Write($"页面接口写入超时：{path}");
        return "";
    }

    // 打开商品列表页，等页面就绪；跳到登录 / 验证页时记一条日志。
    public static async Task<bool> EnsureMeituanReadyAsync(CoreWebView2 core, int timeoutSeconds = 60)
    {
        // Navigating always reloads the product list page, even if it is already open; a throwing
        // Navigate counts as not ready.
        try { core.Navigate("https://shangoue.meituan.com/#/reuse/sc/product/page/list/product/list"); }
        catch { return false; }

        // The probe runs once a second until the deadline. Reaching a login page does not end the
        // wait early, so an expired session returns false only after the full timeout.
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(1000);
            try
            {
                var raw = await core.ExecuteScriptAsync(ProductCapture.ReadinessScript);
                var document = JsonSerializer.Deserialize<JsonElement>(raw);
                bool ready = document.TryGetProperty("ready", out var r) && r.ValueKind == JsonValueKind.True;
                bool onProductPage = document.TryGetProperty("onProductPage", out var op) && op.ValueKind == JsonValueKind.True;
                string href = document.TryGetProperty("href", out var h) && h.ValueKind == JsonValueKind.String ? (h.GetString() ?? "") : "";
                // Any href containing login, passport or verify, in any letter case, counts as a
                // gateway page. For example, a passport URL keeps ready false even if the
                // readiness script said ready.
                bool onGateway = href.Contains("login", StringComparison.OrdinalIgnoreCase) || href.Contains("passport", StringComparison.OrdinalIgnoreCase) || href.Contains("verify", StringComparison.OrdinalIgnoreCase);
                if (ready && onProductPage && !onGateway)
                {
                    // After the checks pass, an extra 2.5 s lets the page finish loading its
                    // modules before callers use them.
                    await Task.Delay(2500);
                    return true;
                }
                if (onGateway)
                {
                    AppLog.WriteDebug($"库存读取：门店后台跳到了登录 / 验证页（{href}），先按登录态失效处理");
                }
            }
            catch (Exception ex) { AppLog.WriteIgnored(ex); }
        }
        return false;
    }

    // 等页面里出现 webpack 模块表，库存写入要靠它找到页面的写入函数。
    public static async Task<bool> WaitForMeituanStockWriterAsync(CoreWebView2 core, int timeoutSeconds = 20)
    {
        // Math.Max keeps at least a 1 s window, so 0 or negative still probes. Probing comes
        // before the 500 ms delay, so a page that is already loaded returns true without waiting.
        // A 1 s window allows about two probes.
        var deadline = DateTime.UtcNow.AddSeconds(Math.Max(1, timeoutSeconds));
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                var raw = await core.ExecuteScriptAsync(MeituanPageBucketsScript);
                var ev = JsonSerializer.Deserialize<JsonElement>(raw);
                if (ev.ValueKind == JsonValueKind.Object && ev.TryGetProperty("found", out var found) && found.ValueKind == JsonValueKind.True)
                {
                    return true;
                }
            }
            catch (Exception ex) { AppLog.WriteIgnored(ex); }
            await Task.Delay(500);
        }
        return false;
    }

    /// <summary>
    /// A quick ~1 s probe first avoids reloading a page that already has its module table.
    /// Otherwise the list page is reopened and waited for up to timeoutSeconds, then up to 20 s
    /// more for the table. The worst case is about 1 + 60 + 20 s.
    /// </summary>
    public static async Task<bool> EnsureMeituanStockWriteReadyAsync(CoreWebView2 core, int timeoutSeconds = 60)
    {
        if (await WaitForMeituanStockWriterAsync(core, 1))
        {
            return true;
        }
        AppLog.WriteDebug("库存写入：商品列表模块未就绪，正在重新打开商品列表页");
        if (!await EnsureMeituanReadyAsync(core, timeoutSeconds))
        {
            return false;
        }
        return await WaitForMeituanStockWriterAsync(core, 20);
    }

    // 这些提示说明页面本身没就绪，重开一次商品列表页再试。
    public static bool IsMeituanPageUnavailable(string? message)
    {
        // Matching is by ordinal substring, so if the scripts' message wording changes, these
        // phrases must change with it. Null, empty or whitespace gives false.
        return !string.IsNullOrWhiteSpace(message) && (
            message.Contains("没有找到商品列表页面", StringComparison.Ordinal) ||
            message.Contains("页面请求器没有就绪", StringComparison.Ordinal) ||
            message.Contains("商品管理页写入组件没有就绪", StringComparison.Ordinal) ||
            message.Contains("没有找到页面库存写入函数", StringComparison.Ordinal));
    }

    /// <summary>
    /// Reads product pages of 50, up to maxPages, so the default of 30 covers at most 1500
    /// products. Each page gets up to three attempts. Stopping comes from an empty page or from
    /// fetched reaching the reported total. For example, a total of 120 gives pages of 50, 50 and
    /// 20, and stops after page 3. A failure returns the rows gathered so far plus the last body
    /// read.
    /// </summary>
    public static async Task<StockScan> ScanMeituanAsync(CoreWebView2 core, string poiId, int maxPages = 30)
    {
        var rows = new List<StockRow>();
        int total = 0, fetched = 0;
        // A one-way latch: the first failed fallback through the page client disables that route
        // for every later attempt and page in this scan.
        bool clientRouteReady = true;

        for (int current = 1; current <= maxPages; current++)
        {
            ProductPageResult? parsed = null;
            string? failure = null;
            string lastBody = "";
            // 每页最多试 3 次，仍拿不到时才走失败结论。
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (attempt > 0)
                {
                    // Only retries wait, 900 ms each, so a page that succeeds first time adds no
                    // delay.
                    await Task.Delay(900);
                }
                var text = await PageFetchAsync(core, "/reuse/sc/product/retail/r/searchListPageNew?yodaReady=h5&csecplatform=4&csecversion=4.3.0", ProductCapture.BuildListBody(poiId, current, 50), 30);
                bool fromClient = false;
                // The page-client route is tried only when the scripted request returned nothing.
                if (text.Length == 0 && clientRouteReady)
                {
                    var client = await ReadViaPageClientAsync(core, "/reuse/sc/product/retail/r/searchListPageNew?yodaReady=h5&csecplatform=4&csecversion=4.3.0", ProductCapture.BuildListBody(poiId, current, 50), 20);
                    if (client.ok && client.raw.Length > 0)
                    {
                        text = client.raw;
                        fromClient = true;
                    }
                    else
                    {
                        if (client.message.Length > 0)
                        {
                            AppLog.WriteDebug($"库存读取：页面请求器不可用（{client.message}）");
                        }
                        // From here on, empty scripted replies go straight to the "no content"
                        // failure without trying the client again.
                        clientRouteReady = false;
                    }
                }
                if (text.Length == 0)
                {
                    // failure is overwritten on every attempt, so the reported reason is the last
                    // attempt's.
                    failure = $"第 {current} 页没有返回内容";
                    continue;
                }
                lastBody = text;
                var page = ProductCapture.ParsePage(text, "", "美团", "");
                // The distrust applies only to the client route. An empty but successful page from
                // the scripted request is accepted and ends the scan, because its item count is
                // zero.
                if (page.Success && fromClient && page.Items.Count == 0 && page.Total == 0)
                {
                    // 页面请求器返回的空数据不能当成“这一页真的没商品”，按失败处理再试。
                    failure = $"第 {current} 页读取结果为空（页面请求器通道不可信）";
                    AppLog.WriteDebug("库存读取：页面请求器返回空数据，按失败处理");
                    continue;
                }
                if (page.Success)
                {
                    parsed = page;
                    break;
                }
                // DescribeFailure may dump the body and rewrites an HTML reply into a login or
                // page-not-ready message.
                failure = DescribeFailure(page.Message, text);
            }
            if (parsed == null)
            {
                return new StockScan(false, failure ?? $"第 {current} 页读取失败", rows, total, lastBody);
            }
            // total is taken from the latest page, so a total that changes between pages moves the
            // stopping point.
            total = parsed.Total;
            foreach (var product in parsed.Items)
            {
                rows.AddRange(ReadMeituanSkus(product));
            }
            // fetched counts products, not SKU rows, so it stays in the same unit as the page's
            // Total.
            fetched += parsed.Items.Count;
            if (parsed.Items.Count == 0 || fetched >= total)
            {
                break;
            }
        }
        return new StockScan(true, "", rows, total, "");
    }

    /// <summary>
    /// Turns one product's SkuJson, which must be a JSON array, into one row per element that has
    /// an id. Non-array or blank JSON gives an empty list. A parse error is logged, and the rows
    /// built before it are still returned.
    /// </summary>
    public static List<StockRow> ReadMeituanSkus(Product product)
    {
        var result = new List<StockRow>();
        if (string.IsNullOrWhiteSpace(product.SkuJson))
        {
            return result;
        }
        try
        {
            using var document = JsonDocument.Parse(product.SkuJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Array)
            {
                return result;
            }
            foreach (var sku in root.EnumerateArray())
            {
                // Code accepts string or numeric ids, so 123 and "123" both give "123", and an
                // element without an id is dropped.
                var internalId = Code(sku, "id");
                if (internalId.Length == 0)
                {
                    continue;
                }
                // 规格级的货架号优先取 sourceFoodCode，再退到 shelfNum，最后用商品级货架号。
                var shelfNo = Code(sku, "sourceFoodCode");
                if (shelfNo.Length == 0)
                {
                    shelfNo = Code(sku, "shelfNum");
                }
                if (shelfNo.Length == 0)
                {
                    shelfNo = product.ShelfNo;
                }
                // Stock goes through Number and is cast to long, so 12.9 becomes 12, "7" becomes
                // 7, and a missing or non-numeric stock becomes 0.
                result.Add(new StockRow(
                    shelfNo,
                    product.PlatformId,
                    product.Name,
                    internalId,
                    Text(sku, "spec"),
                    (long)Number(sku, "stock"),
                    product.Status,
                    UpcValue(sku)));
            }
        }
        catch (Exception ex) { AppLog.Write("解析美团规格失败", ex); }
        return result;
    }

    /// <summary>
    /// The poi and sku ids are embedded as JSON strings, and stock as a bare number literal, into
    /// the payload. The script's judge treats a reply as successful when its code, or data.code,
    /// equals 0. A reply with no code at all also counts as success. For example, {code:1,msg:'x'}
    /// fails, {data:{code:0}} passes, and a plain string passes. Failure messages fall back from
    /// msg to message to a fixed text.
    /// </summary>
    public static async Task<(bool ok, string message, string raw)> SaveMeituanStockAsync(CoreWebView2 core, string poiId, string skuId, long stock)
    {
        // 用页面自带的库存写入函数发请求：在顶层和各层 iframe 里找 webpack 模块表，
        // 压栈取出 require，按源码里的 batchUpdateSkuStock 找到写入函数；
        // 找不到时退到页面里的请求实例直接提交到保存接口。
        var script =
$@"(async () => {{
  window.__mbSave = '';
  const out = {{ ok: false, notes: [], message: '', raw: '' }};
  try {{
    const payload = {{ wmPoiId: {JsonSerializer.Serialize(poiId)}, skuIds: {JsonSerializer.Serialize(skuId)}, stock: {stock}, editSource: 1, packageConfirmFlag: false }};
    const trace = {{ trace: {{ biz: 'mb', traceId: 'mb' + Date.now(), ext: '' }} }};
    const target = {JsonSerializer.Serialize(MeituanSavePath)};
    const judge = (res) => {{
      if (res && typeof res === 'object') {{
        let code = res.code;
        if (code === undefined && res.data && typeof res.data === 'object') code = res.data.code;
        if (code !== undefined && code !== null) return Number(code) === 0;
      }}
      return true;
    }};
    const wins = [];
    const seenWins = [];
    const addWin = (w) => {{ try {{ if (!w || seenWins.indexOf(w) >= 0) return; seenWins.push(w); wins.push(w); }} catch (e) {{ }} }};
    const scanFrames = (doc, depth) => {{
      if (!doc || depth > 3) return;
      let frames = [];
      try {{ frames = Array.from(doc.querySelectorAll('iframe')); }} catch (e) {{ }}
      for (const fr of frames) {{
        try {{
          const w = fr.contentWindow;
          if (!w) continue;
          addWin(w);
          try {{ scanFrames(w.document, depth + 1); }} catch (e) {{ }}
        }} catch (e) {{ }}
      }}
    }};
    addWin(window);
    scanFrames(document, 0);
    const bucketsOf = (w) => {{
      const preferred = [];
      const extra = [];
      try {{
        const exact = w.webpackChunkpackage_list;
        if (Array.isArray(exact) && typeof exact.push === 'function') preferred.push({{ key: 'webpackChunkpackage_list', bucket: exact }});
      }} catch (e) {{ }}
      let keys = [];
      try {{ keys = Object.keys(w); }} catch (e) {{ }}
      for (const key of keys) {{
        if (key === 'webpackChunkpackage_list') continue;
        if (!/^(webpackChunk|webpackJsonp)/.test(key)) continue;
        let bucket = null;
        try {{ bucket = w[key]; }} catch (e) {{ continue; }}
        if (!bucket || !Array.isArray(bucket) || typeof bucket.push !== 'function') continue;
        extra.push({{ key: key, bucket: bucket }});
      }}
      return preferred.concat(extra);
    }};
    let win = null;
    let req = null;
    let hostNo = 0;
    const allBuckets = [];
    for (const candidate of wins) {{
      for (const item of bucketsOf(candidate)) allBuckets.push({{ win: candidate, item: item }});
    }}
    allBuckets.sort((a, b) => (a.item.key === 'webpackChunkpackage_list' ? 0 : 1) - (b.item.key === 'webpackChunkpackage_list' ? 0 : 1));
    for (const foundBucket of allBuckets) {{
      const candidate = foundBucket.win;
      const item = foundBucket.item;
      if (!candidate.__mbStockReq) {{
        const hostId = '__mbstockhost' + (hostNo++);
        try {{
          const more = {{}};
          more[hostId] = function (m, e, r) {{ try {{ r.s = 0; }} catch (e2) {{ }} candidate.__mbStockReq = r; }};
          item.bucket.push([['__mbstockreq' + hostId], more, [[hostId]]]);
        }} catch (e) {{ }}
      }}
      if (!candidate.__mbStockReq) {{
        try {{ item.bucket.push([['__mbstockcb' + (hostNo++)], {{}}, function (r) {{ candidate.__mbStockReq = r; }}]); }} catch (e) {{ }}
      }}
      if (candidate.__mbStockReq) {{ win = candidate; req = candidate.__mbStockReq; break; }}
    }}
    if (!win || !req) {{ out.notes.push('没有找到商品列表页面，请先打开一次门店后台'); window.__mbSave = JSON.stringify(out); return; }}
    let api = win.__mbStockApi;
    let apiId = win.__mbStockApiId;
    if (!api) {{
      for (const id of Object.keys(req.m || {{}})) {{
        let src = ''; try {{ src = String(req.m[id]); }} catch (e) {{ continue; }}
        if (src.indexOf('batchUpdateSkuStock') < 0) continue;
        apiId = id; api = req(id); break;
      }}
      if (api) {{ win.__mbStockApi = api; win.__mbStockApiId = apiId; }}
    }}
    let exportName = win.__mbStockSaveExport;
    if (api && !exportName) {{
      let src = ''; try {{ src = String(req.m[apiId]); }} catch (e) {{ }}
      if (src) {{
        const kw = 'batchUpdateSkuStock';
        let i = -1;
        while ((i = src.indexOf(kw, i + 1)) >= 0) {{
          const after = src.slice(i + kw.length, i + kw.length + 8);
          if (after.charAt(0) !== '""' && after.charAt(0) !== ""'"") continue;
          if (after.indexOf('WithSpu') >= 0 || after.indexOf('BySku') >= 0) continue;
          const back = src.slice(Math.max(0, i - 2500), i);
          const re = /([A-Za-z0-9_$]+)=function\(\)\{{/g;
          let mm; let last = null;
          while ((mm = re.exec(back))) last = mm[1];
          if (!last) continue;
          const em = src.match(new RegExp('([A-Za-z0-9_$]+):\\(\\)=>' + last + '(?![A-Za-z0-9_$])'));
          if (em && typeof api[em[1]] === 'function') {{ exportName = em[1]; break; }}
        }}
      }}
      if (exportName) win.__mbStockSaveExport = exportName;
    }}
    if (!api || !exportName || typeof api[exportName] !== 'function') {{
      const clients = [];
      const seenClients = [];
      for (const id of Object.keys(req.m || {{}})) {{
        let mod = null;
        try {{ mod = req(id); }} catch (e) {{ continue; }}
        if (!mod || typeof mod !== 'object') continue;
        for (const key of Object.keys(mod)) {{
          let value = null;
          try {{ value = mod[key]; }} catch (e) {{ continue; }}
          if (!value || typeof value !== 'object') continue;
          if (typeof value.post !== 'function' || typeof value.get !== 'function') continue;
          if (!value.defaults || !value.interceptors) continue;
          if (seenClients.indexOf(value) >= 0) continue;
          seenClients.push(value);
          clients.push(value);
        }}
      }}
      for (let i = 0; i < clients.length; i++) {{
        try {{
          const res = await clients[i].post(target, payload, {{ headers: {{ 'sg-skip-api-encrypt': 'true' }} }});
          const ok = judge(res);
          out.ok = ok;
          out.message = ok ? '修改成功' : ((res && (res.msg || res.message)) || '页面请求器返回失败');
          try {{ out.raw = JSON.stringify(res).slice(0, 300); }} catch (e) {{ }}
          if (ok) {{ window.__mbSave = JSON.stringify(out); return; }}
          out.notes.push('页面请求器' + (i + 1) + '：' + out.message);
        }} catch (err) {{
          const text = String(err && err.message ? err.message : err).slice(0, 160);
          out.notes.push('页面请求器' + (i + 1) + '：' + text);
          try {{ out.raw = JSON.stringify(err && err.response ? err.response.data : err).slice(0, 400); }} catch (e) {{ }}
        }}
      }}
      out.notes.push('没有找到页面库存写入函数（' + (api ? 'api ok' : 'no api') + ',' + String(exportName) + '）');
      window.__mbSave = JSON.stringify(out); return;
    }}
    try {{
      const res = await api[exportName](payload, trace);
      out.ok = judge(res);
      out.message = out.ok ? '修改成功' : ((res && (res.msg || res.message)) || '页面返回失败');
      try {{ out.raw = JSON.stringify(res).slice(0, 300); }} catch (e) {{ }}
      if (!out.ok) out.notes.push(out.message);
    }} catch (err) {{
      out.notes.push(String(err && err.message ? err.message : err).slice(0, 200));
      try {{ out.raw = JSON.stringify(err && err.response ? err.response.data : err).slice(0, 400); }} catch (e) {{ }}
    }}
  }} catch (err) {{
    out.notes.push(String(err && err.message ? err.message : err).slice(0, 200));
  }}
  window.__mbSave = JSON.stringify(out);
}})()";
        // The script scans the top window and iframes nested up to four levels deep, and puts the
        // webpackChunkpackage_list table ahead of other webpackChunk/webpackJsonp tables. It
        // captures require through an entry module, or else a runtime callback. It then finds the
        // module whose source mentions batchUpdateSkuStock followed directly by a quote, which
        // skips the WithSpu and BySku names. From there it takes the last "name=function(){"
        // within the 2500 characters before, and finds the export key whose getter returns that
        // name. require, module, id and export name are cached on the window, so later saves skip
        // the search.
        await EvalAsync(core, script);
        // The result is polled every 500 ms, up to 40 times (about 20 s). If no result arrives, a
        // timeout is reported without knowing whether the write happened.
        for (int i = 0; i < 40; i++)
        {
            await Task.Delay(500);
            var raw = await EvalAsync(core, "window.__mbSave || ''");
            // If the poll itself throws, EvalAsync's quoted "ERR …" text passes this check, and
            // DescribeSave reports it as a parse failure.
            var text = raw is { Length: > 2 } ? (JsonSerializer.Deserialize<string>(raw) ?? "") : "";
            if (text.Length > 2)
            {
                return DescribeSave(text);
            }
        }
        return (false, "写入超时", "");
    }

    /// <summary>
    /// Builds the message in this order of precedence: the message field, then the first note, then
    /// an HTML override when not ok, then a default. For example,
    /// {ok:false,message:"",notes:["没有找到页面库存写入函数（no api,undefined）"]} yields that note, which
    /// IsMeituanPageUnavailable recognises. raw is cut to 300 characters.
    /// </summary>
    private static (bool ok, string message, string raw) DescribeSave(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var ok = root.TryGetProperty("ok", out var okElement) && okElement.ValueKind == JsonValueKind.True;
            var message = Text(root, "message");
            if (message.Length == 0 && root.TryGetProperty("notes", out var notes) && notes.ValueKind == JsonValueKind.Array && notes.GetArrayLength() > 0)
            {
                // A note that is not a JSON string makes GetString throw, which lands in the catch
                // as a parse failure.
                message = notes[0].GetString() ?? "";
            }
            var raw = Text(root, "raw");
            if (!ok && LooksLikeHtml(raw))
            {
                // 返回的是网页而不是写入结果，说明登录态失效或被拦截。
                message = "门店后台登录态失效或被风控拦截（返回的是网页而不是接口数据）";
            }
            if (message.Length == 0)
            {
                message = ok ? "修改成功" : "写入失败";
            }
            return (ok, message, Clip(raw, 300));
        }
        catch (Exception ex)
        {
            AppLog.Write("解析库存写入结果失败", ex);
            return (false, "返回解析失败", Clip(json, 200));
        }
    }

    // ========== 饿了么 ==========

    public static async Task<StockScan> ScanElemeAsync(CoreWebView2 core, string sellerId, string storeId, int maxPages = 30)
    {
        // Deduplicates by PlatformId across pages. Items with an empty PlatformId are never
        // deduplicated and do not count toward the total.
        var rows = new List<StockRow>();
        int total = 0;
        var seenItems = new HashSet<string>();

        for (int current = 1; current <= maxPages; current++)
        {
            (bool ok, string raw, string message) response = await ElemeMtop.CallAsync(core, ElemeItemQueryApi, ElemeProductCapture.BuildItemQueryData(sellerId, storeId, current, 50), true, false, 4);
            // Any failure returns the rows from earlier pages along with the error.
            if (!response.ok)
            {
                return new StockScan(false, "接口调用失败：" + response.message, rows, total, "");
            }
            var page = ElemeProductCapture.ParseItemPage(response.raw, "", null, "");
            if (!page.Success)
            {
                return new StockScan(false, page.Message, rows, total, "");
            }
            total = page.Total;
            if (page.Items.Count == 0)
            {
                break;
            }
            foreach (var product in page.Items)
            {
                // HashSet.Add returns false for an id already seen on an earlier page, so a
                // repeated item yields no second set of rows.
                if (product.PlatformId.Length > 0 && !seenItems.Add(product.PlatformId))
                {
                    continue;
                }
                rows.AddRange(ReadElemeSkus(product));
            }
            // Stops once unique ids reach the total. For example, a total of 75 with pages of 50
            // and 25 stops after page 2. Pages that repeat items do not raise the count, so the
            // scan then runs until an empty page or maxPages.
            if (seenItems.Count >= total)
            {
                break;
            }
        }
        return new StockScan(true, "", rows, total, "");
    }

    // 接口带出 SKU 列表时按 SKU 取，没有时用商品级的 shelvesNum + quantity 整段带过
    public static List<StockRow> ReadElemeSkus(Product product)
    {
        // SkuJson must be an object. An array root makes TryGetProperty throw, which is logged and
        // gives an empty list.
        var result = new List<StockRow>();
        if (string.IsNullOrWhiteSpace(product.SkuJson))
        {
            return result;
        }
        try
        {
            using var document = JsonDocument.Parse(product.SkuJson);
            var root = document.RootElement;
            string itemShelf = Text(root, "shelvesNum");
            // Both list names are read, so a SKU listed under both produces two rows. Text reads
            // only strings, so a numeric skuId is skipped.
            foreach (var propertyName in new[] { "itemSkuList", "productSkuList" })
            {
                if (root.TryGetProperty(propertyName, out var list) && list.ValueKind == JsonValueKind.Array)
                {
                    foreach (var sku in list.EnumerateArray())
                    {
                        var skuId = Text(sku, "skuId");
                        if (skuId.Length == 0)
                        {
                            continue;
                        }
                        var shelf = Text(sku, "shelvesNum");
                        result.Add(new StockRow(
                            shelf.Length > 0 ? shelf : itemShelf,
                            product.PlatformId,
                            product.Name,
                            skuId,
                            Text(sku, "skuName"),
                            (long)Number(sku, "quantity"),
                            product.Status,
                            ""));
                    }
                }
            }
            if (result.Count == 0)
            {
                // The fallback row has an empty SKU id and the item-level quantity.
                // SaveElemeStockAsync treats an empty skuId as an item-level write.
                result.Add(new StockRow(itemShelf, product.PlatformId, product.Name, "", "", (long)Number(root, "quantity"), product.Status, ""));
            }
        }
        catch (Exception ex) { AppLog.Write("解析饿了么规格失败", ex); }
        return result;
    }

    public static async Task<(bool ok, string message, string raw)> SaveElemeStockAsync(CoreWebView2 core, string sellerId, string storeId, string itemId, string skuId, long stock)
    {
        // The item-level quantity is always sent; the SKU list is added only when a SKU id is
        // given.
        var editDto = new Dictionary<string, object>
        {
            ["itemId"] = itemId,
            ["sellerId"] = sellerId,
            ["storeId"] = storeId,
            ["fromChannel"] = "ITEM_EDIT",
            ["quantity"] = stock
        };
        if (skuId.Length > 0)
        {
            editDto["itemSkuList"] = new[] { new Dictionary<string, object> { ["skuId"] = skuId, ["quantity"] = stock } };
        }
        var dtoJson = JsonSerializer.Serialize(editDto);
        // The DTO is serialised twice, so itemEditDTO carries JSON inside a JSON string. For
        // example: {"itemEditDTO":"{\"itemId\":\"1\",…,\"quantity\":5}"}.
        var data = "{\"itemEditDTO\":" + JsonSerializer.Serialize(dtoJson) + "}";
        (bool ok, string raw, string message) response = await ElemeMtop.CallAsync(core, ElemeItemUpdateApi, data, true, false, 2);
        if (!response.ok)
        {
            // A transport failure keeps the raw reply for the caller, alongside the call's own
            // message.
            return (false, "接口调用失败：" + response.message, response.raw);
        }
        // Success is judged by IsElemeWriteAccepted. Any other reply is returned as failure, with
        // up to 300 characters of the reply as its message.
        bool accepted = IsElemeWriteAccepted(response.raw);
        return (accepted, accepted ? "ok" : Clip(response.raw, 300), response.raw);
    }

    public static Task<string> PostJsonAsync(CoreWebView2 core, string path, string jsonBody, int timeoutSeconds = 30)
    {
        // Same request and polling as WriteFetchAsync, so it also sends the extra headers, but
        // with a JSON content type.
        return WriteFetchAsync(core, path, jsonBody, timeoutSeconds, "application/json");
    }

    // ========== 公共 ==========

    public static async Task<string> EvalAsync(CoreWebView2 core, string script)
    {
        // Never throws. The result is always JSON text, which callers may deserialise.
        try
        {
            return await core.ExecuteScriptAsync(script);
        }
        catch (Exception ex)
        {
            // Double quotes in the exception message become single quotes so the result stays a
            // JSON string literal. For example, a message of bad "x" gives "ERR bad 'x'" in
            // quotes.
            return "\"ERR " + ex.Message.Replace("\"", "'") + "\"";
        }
    }

    /// <summary>
    /// Installs the hook in the top window, then evals the same script text inside each direct
    /// iframe. The hook wraps XHR open, setRequestHeader and send, plus fetch. It logs method, URL,
    /// headers joined by '|', up to 4000 characters of body, status and up to 1200 characters of
    /// reply. URLs matching its skip pattern are left out, and only the newest 300 entries are
    /// kept. A __mbHook flag makes repeat installs return 'already'. Fetches that reject are not
    /// logged.
    /// </summary>
    public static async Task<string> InstallXhrHookAsync(CoreWebView2 core)
    {
        var top = await EvalAsync(core, XhrHookScript);
        // n counts iframes whose eval did not throw, so inaccessible frames are simply left out of
        // the count.
        var frames = await EvalAsync(core,
            "(() => { const code = " + JsonSerializer.Serialize(XhrHookScript) + "; let n = 0; try { for (const fr of Array.from(document.querySelectorAll('iframe'))) { try { fr.contentWindow.eval(code); n++; } catch (e) { } } } catch (e) { } return String(n); })()");
        // Both values are ExecuteScriptAsync JSON, quotes included. For example, a first install
        // with two reachable frames gives top="ok" frames="2".
        return "top=" + Clip(top, 24) + " frames=" + Clip(frames, 12);
    }

    /// <summary>
    /// upcCode may be an object carrying a string value, or a plain string. Numbers and other kinds
    /// give "".
    /// </summary>
    private static string UpcValue(JsonElement sku)
    {
        if (!sku.TryGetProperty("upcCode", out var upc))
        {
            return "";
        }
        if (upc.ValueKind == JsonValueKind.Object)
        {
            return Text(upc, "value");
        }
        return upc.ValueKind == JsonValueKind.String ? (upc.GetString() ?? "") : "";
    }

    /// <summary>
    /// Setting NORVETRA_STOCK_DUMP to exactly "1" appends each failing body to a temp file, with a
    /// time, the message and a separator line. The file is written as UTF-8 without BOM, and a
    /// write error is only logged. A non-HTML body is logged with line breaks flattened to spaces,
    /// cut to 400 characters, and the parser's message is returned unchanged. An HTML body is
    /// logged cut to 200 characters, and the returned message gains a login/page-not-ready prefix.
    /// </summary>
    private static string DescribeFailure(string message, string body)
    {
        // 设了环境变量时把原始返回正文追加到临时目录，便于排查返回格式的变化。
        if (Environment.GetEnvironmentVariable("NORVETRA_STOCK_DUMP") == "1")
        {
            try
            {
                var dumpPath = Path.Combine(Path.GetTempPath(), "norvetra-stock-raw.txt");
                File.AppendAllText(dumpPath, $"{DateTime.Now:HH:mm:ss.fff}｜{message}{Environment.NewLine}{body}{Environment.NewLine}-----{Environment.NewLine}", new UTF8Encoding(false));
            }
            catch (Exception ex) { AppLog.WriteIgnored(ex); }
        }
        if (!LooksLikeHtml(body))
        {
            AppLog.WriteDebug($"库存读取失败原始返回：{Clip(body.Replace('\r', ' ').Replace('\n', ' ').Trim(), 400)}");
            return message;
        }
        string text = Clip(body.Replace('\r', ' ').Replace('\n', ' ').Trim(), 200);
        AppLog.Write($"库存读取失败：门店后台返回的是网页（登录态失效或被风控拦截）｜{text}");
        return "门店后台页面没有就绪或登录态失效（返回的是网页而不是接口数据）：" + message;
    }

    /// <summary>
    /// Numbers keep their raw JSON text instead of passing through double, so a long id such as
    /// 12345678901234567890 is kept digit for digit. Strings are trimmed. Booleans, null, objects,
    /// missing names and non-object elements all give "".
    /// </summary>
    private static string Code(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
        {
            return "";
        }
        return value.ValueKind switch
        {
            JsonValueKind.String => (value.GetString() ?? "").Trim(),
            JsonValueKind.Number => value.GetRawText().Trim(),
            _ => ""
        };
    }

    /// <summary>
    /// Only string values count, so a numeric field read this way gives "".
    /// </summary>
    private static string Text(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? (value.GetString() ?? "")
            : "";
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string: 12 and "12" both give 12. A missing name,
    /// non-object element, boolean or unparsable string gives 0.
    /// </summary>
    private static double Number(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
        {
            return 0;
        }
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number))
        {
            return number;
        }
        return value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), out var parsed) ? parsed : 0;
    }
}
