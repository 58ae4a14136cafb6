/*
 * Runs whole-store bulk operations for two delivery platforms. For Meituan, each operation builds
 * a JSON payload and passes it to PostViaMeituanPageAsync. That method checks the page's stock
 * writer through StockService, then injects a script into the CoreWebView2 page. The script sends
 * the request through the page's own functions or request clients and writes a JSON verdict into a
 * randomly named window global, which the C# side polls and parses with DescribeResult. Eleme
 * status changes go through MerchantBrowserView.MtopAsync instead, with a double-encoded payload.
 * SplitBatches and ConfirmClearInput are pure helpers used while planning.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace Norvetra;

/// <summary>
/// 整店批量操作：全部上架 / 全部下架 / 全部回收 / 批量删除 / 清空回收站。
///
/// 本服务不走 WebView 导航，而是把请求脚本注入到「商品管理页」的页面 JS 里发出去，
/// 由页面自身的请求函数或请求器把请求送到平台；结果以页面写回的 JSON 为准。
/// </summary>
public static class StockBulkService
{
    /// <summary>美团「批量改售卖状态」接口。</summary>
    public const string MeituanSellStatusPath = "/reuse/sc/product/retail/w/batchSetSellStatusWithSpecificErrorInfo";

    /// <summary>美团「批量回收」接口。</summary>
    public const string MeituanRecyclePath = "/reuse/sc/product/retail/w/recycleProductSpus";

    /// <summary>美团「批量删除（彻底删除）」接口。</summary>
    public const string MeituanBatchDeletePath = "/reuse/sc/product/food/w/batchDelete";

    /// <summary>美团「清空回收站」接口。</summary>
    public const string MeituanClearRecyclePath = "/reuse/sc/product/retail/w/clearRecycleBinV2";

    /// <summary>每批最多提交的商品数。</summary>
    public const int SellStatusBatchSize = 50;
    /// <summary>
    /// Cap for recycle-style batches; like SellStatusBatchSize it is only a number, and
    /// SplitBatches raises anything below 1 to 1.
    /// </summary>
    public const int RecycleBatchSize = 50;

    /// <summary>饿了么商品状态码：
    ///   0 = 在卖（「已上架」）；-2 = 下架（「已下架」）；-1 = 已删除（「已删除」）。</summary>
    public const int ElemeOnSale = 0;
    /// <summary>
    /// These Eleme codes are written unchanged into the status field of the itemEditDTO built by
    /// BuildElemeEditPayload.
    /// </summary>
    public const int ElemeOffSale = -2;
    public const int ElemeDeleted = -1;

    /// <summary>上架用 editSource=3，下架用 editSource=5。</summary>
    public const int MeituanEditSourceOnSale = 3;
    /// <summary>
    /// MeituanSetSellStatusAsync uses the on-sale or off-sale editSource only in its third and last
    /// attempt; the first two use MeituanEditSourceGeneric.
    /// </summary>
    public const int MeituanEditSourceOffSale = 5;

    /// <summary>通用 editSource。</summary>
    public const int MeituanEditSourceGeneric = 1;

    /// <summary>库存页的两个批量按钮：
    ///   「下架商品」= Tab1（非售卖商品）；「上架商品」= Tab2（售卖中商品）。</summary>
    public const int MeituanOpTabOffSale = 1;

    /// <summary>
    /// MeituanSetSellStatusAsync also sends the opposite tab value as its second attempt, so both
    /// tab constants can be used for either direction.
    /// </summary>
    public const int MeituanOpTabOnSale = 2;

    /// <summary>把请求脚本注入商品管理页，并轮询页面写回的结果。</summary>
    public static async Task<(bool Ok, string Message, string Raw)> PostViaMeituanPageAsync(CoreWebView2 core, string path, string payloadJson, int timeoutSeconds = 45)
    {
        // A cheap one-second readiness check comes first, so an already-ready page adds little
        // delay; the 60-second ensure step runs only when that check fails.
        var notReady = !await StockService.WaitForMeituanStockWriterAsync(core, 1);
        if(notReady)
        {
            notReady = !await StockService.EnsureMeituanStockWriteReadyAsync(core, 60);
        }
        if(notReady)
        {
            // The Raw part is empty because no request was sent.
            return (false, "商品管理页写入组件没有就绪（已自动重新加载仍未恢复）。请先打开目标门店的商品管理页，等商品列表显示出来后再试。", "");
        }
        // Each call gets its own global name from 8 hex characters of a GUID, so polling never
        // picks up a result left by an earlier or overlapping call.
        var slot = "__mbBulk" + Guid.NewGuid().ToString("N")[..8];
        // The injected script is an async function, so this call does not wait for its promise;
        // the result is read back by polling below.
        try { await core.ExecuteScriptAsync(BuildMeituanPostScript(path, payloadJson, slot)); }
        catch(Exception error) { AppLog.WriteDebug("整店批量脚本注入失败：" + error.Message); return (false, "页面脚本注入失败", ""); }

        // 结果落在页面全局变量上；轮询直到页面脚本写出结果或超时（~2 步/秒，所以要把轮询次数乘以 2 才是真实秒数）。
        var rounds = Math.Max(6, timeoutSeconds * 2);
        for(var attempt = 0 ; attempt < rounds ; attempt++)
        {
            await Task.Delay(500);
            try
            {
                // ExecuteScriptAsync returns the value JSON-encoded, so an unset slot comes back
                // as the two-character text "" and must be deserialized before it is tested.
                var raw = await core.ExecuteScriptAsync($@"window[""{slot}""] || ''");
                var text = JsonSerializer.Deserialize<string>(raw) ?? "";
                // The script first sets the slot to an empty string and writes JSON.stringify(out)
                // only when it finishes; that text always has more than two characters, so this
                // test separates a finished result from an unset slot.
                if(text.Length > 2)
                {
                    return DescribeResult(text);
                }
            }
            catch(Exception error) { AppLog.WriteIgnored(error); }
        }

        AppLog.Write("整店批量操作超时：" + path);
        // A timeout does not mean the request failed, because the script may still have reached
        // the platform; the message therefore asks the user to reload and check.
        return (false, "写入超时（页面没有在限定时间内返回，请稍后重新加载商品确认结果）", "");
    }

    /// <summary>生成注入页面的请求脚本：先从页面（含 iframe）的 webpack 模块表里取到模块加载器
    /// （A 式：注册宿主模块让运行时执行；B 式：把第三个数组元素当回调），
    /// 再依次尝试源码里引用目标接口的页面函数，最后逐个试页面自带的请求器（对象直传）。
    /// 结果以 JSON 写到 <paramref name="slot"/> 指定的页面全局变量上。</summary>
    internal static string BuildMeituanPostScript(string path, string payloadJson, string slot)
    {
        // The path becomes a quoted JS literal, but payloadJson is spliced in raw as an object
        // literal, so it must be valid JSON. The script checks every iframe window and then the
        // top window for a webpack chunk array, then pushes a fake chunk to capture the module
        // require function, caching it on the window. It first calls exported functions whose
        // source mentions the target path. After that it tries deduplicated client-shaped objects
        // (post, get, defaults, interceptors), putting first those from modules that mention the
        // header name. It stops at the first success.
        var pathJs = JsonSerializer.Serialize(path);
        return $@"(async () => {{
  window[""{slot}""] = '';
  const out = {{ ok: false, notes: [], message: '', raw: '' }};
  // 2026-10-14 真机定位：商家后台统一的请求客户端会把「对象」自动序列化成表单（客户端会把对象序列化），
  // 把已序列化的表单字符串或 FormData 交给它反而会被再次序列化导致参数丢失（平台回「缺少必填参数」）。
  // 所以这里与页面调用完全同构：payload 是对象字面量，先直调页面自身请求函数，再逐个试页面请求器。
  const payload = {payloadJson};
  const target = {pathJs};
  const finish = function () {{ window[""{slot}""] = JSON.stringify(out); }};
  const judge = function (res) {{
    // 真机定位（2026-10-14）：页面请求器在业务失败时会直接 throw（例如「缺少必填参数」），
    // 因此 promise 能 resolve 出来就说明平台已受理：响应可能是空串，也可能是不带 code 的 data 对象。
    // 只有响应自身带着明确的非 0 业务 code 时才判定失败。
    out.raw = '';
    try {{ out.raw = JSON.stringify(res === undefined ? null : res).slice(0, 400); }} catch (e) {{ }}
    if (res && typeof res === 'object' && res.code !== undefined) {{
      out.ok = (res.code === 0 || res.code === '0');
      out.message = String(res.msg || res.message || '');
      return out.ok;
    }}
    out.ok = true;
    out.message = '';
    return true;
  }};
  const tryCall = async function (name, fn) {{
    try {{
      const ok = judge(await fn());
      out.notes.push(name + '：' + (ok ? '成功' : (out.message || '失败')));
      return ok;
    }} catch (err) {{
      const text = String((err && err.message) ? err.message : err).slice(0, 160);
      out.notes.push(name + '：' + text);
      try {{ out.raw = JSON.stringify(err && err.response ? err.response.data : err).slice(0, 400); }} catch (e) {{ }}
      return false;
    }}
  }};
  try {{
    const wins = [];
    for (const fr of Array.from(document.querySelectorAll('iframe'))) {{ try {{ if (fr.contentWindow) wins.push(fr.contentWindow); }} catch (e) {{ }} }}
    wins.push(window);
    const reqs = [];
    for (let i = 0; i < wins.length; i++) {{
      try {{
        const win = wins[i];
        if (!win.__mbPostReq) {{
          let bucketName = null;
          for (const key of Object.keys(win)) {{ try {{ if ((/^webpackChunk/.test(key) || /^webpackJsonp/.test(key)) && Array.isArray(win[key]) && win[key].push) {{ bucketName = key; break; }} }} catch (e) {{ }} }}
          if (!bucketName) continue;
          const bucket = win[bucketName];
          let pushSrc = ''; try {{ pushSrc = String(bucket.push); }} catch (e) {{ }}
          // A 式（webpack4 延迟模块）：注册一个宿主模块让它执行，从中拿到请求器；无副作用，优先使用。
          const hostId = '__mbhost' + i;
          try {{
            const more = {{}}; more[hostId] = function (m, e, req) {{ win.__mbPostReq = req; try {{ req.s = 0; }} catch (e2) {{ }} }};
            bucket.push([['__mbPost' + i], more, [[hostId]]]);
          }} catch (e) {{ }}
          if (!win.__mbPostReq && pushSrc.indexOf('.push.apply(') < 0) {{
            // B 式（部分微应用运行时把第三个数组元素当回调执行）
            try {{ bucket.push([['__mbPost' + i + 'b'], {{}}, function (req) {{ win.__mbPostReq = req; }}]); }} catch (e) {{ }}
          }}
        }}
        if (win.__mbPostReq) reqs.push(win.__mbPostReq);
      }} catch (e) {{ }}
    }}
    if (!reqs.length) {{ out.notes.push('没有找到商品列表页面的模块加载器，请先在库存页点一次「加载商品」'); finish(); return; }}
    for (const req of reqs) {{
      let ids = [];
      try {{ ids = Object.keys(req.m || {{}}); }} catch (e) {{ ids = []; }}
      for (const id of ids) {{
        let src = ''; try {{ src = String(req.m[id]); }} catch (e) {{ continue; }}
        if (src.indexOf(target) < 0) continue;
        let api = null; try {{ api = req(id); }} catch (e) {{ continue; }}
        if (!api || (typeof api !== 'object' && typeof api !== 'function')) continue;
        for (const key of Object.keys(api)) {{
          let fn = null; try {{ fn = api[key]; }} catch (e) {{ continue; }}
          if (typeof fn !== 'function') continue;
          let fnSource = ''; try {{ fnSource = String(fn); }} catch (e) {{ continue; }}
          if (fnSource.indexOf(target) < 0) continue;
          const ok = await tryCall('页面函数#' + id + '.' + key, function () {{ return fn.call(api, payload); }});
          if (ok) {{ finish(); return; }}
        }}
      }}
    }}
    const clients = [];
    const seen = [];
    for (const req of reqs) {{
      let ids = [];
      try {{ ids = Object.keys(req.m || {{}}); }} catch (e) {{ ids = []; }}
      for (const id of ids) {{
        let src = ''; try {{ src = String(req.m[id]); }} catch (e) {{ src = ''; }}
        const prefer = src.indexOf('sg-skip-api-encrypt') >= 0;
        let mod = null; try {{ mod = req(id); }} catch (e) {{ continue; }}
        if (!mod || typeof mod !== 'object') continue;
        for (const key of Object.keys(mod)) {{
          let value = null; try {{ value = mod[key]; }} catch (e) {{ continue; }}
          if (!value || typeof value !== 'object') continue;
          if (typeof value.post !== 'function' || typeof value.get !== 'function') continue;
          if (!value.defaults || !value.interceptors) continue;
          if (seen.indexOf(value) >= 0) continue;
          seen.push(value);
          if (prefer) clients.unshift(value); else clients.push(value);
        }}
      }}
    }}
    for (let i = 0; i < clients.length; i++) {{
      const client = clients[i];
      const ok = await tryCall('页面请求器' + (i + 1) + '（对象直传）', function () {{ return client.post(target, payload, {{ headers: {{ 'sg-skip-api-encrypt': 'true' }} }}); }});
      if (ok) {{ finish(); return; }}
    }}
  }} catch (err) {{
    out.notes.push(String((err && err.message) ? err.message : err).slice(0, 200));
    try {{ out.raw = JSON.stringify(err && err.response ? err.response.data : err).slice(0, 400); }} catch (e) {{ }}
  }}
  if (!out.message && out.notes.length) out.message = out.notes.join('｜');
  finish();
}})()";
    }

    /// <summary>批量改售卖状态：依次尝试「目标 Tab + 通用来源」「另一 Tab + 通用来源」「目标 Tab + 上/下架专用来源」，
    /// 任一成功即返回；全部失败时汇总每次尝试的失败原因。</summary>
    public static async Task<(bool Ok, string Message, string Raw)> MeituanSetSellStatusAsync(CoreWebView2 core, string poiId, IReadOnlyList<string> spuIds, IReadOnlyList<string> skuIds, bool onSale)
    {
        // Inside the script, a resolved call with no code field counts as success, and only a
        // non-zero code counts as failure; the fallbacks below exist because one combination can
        // be rejected while another is accepted.
        var editSource = onSale ? MeituanEditSourceOnSale : MeituanEditSourceOffSale;
        var targetedTab = onSale ? MeituanOpTabOnSale : MeituanOpTabOffSale;
        var wrongTab = onSale ? MeituanOpTabOffSale : MeituanOpTabOnSale;
        // Example: onSale = true tries (2,1), then (1,1), then (2,3); onSale = false tries (1,1),
        // then (2,1), then (1,5).
        var attempts = new (int opTab, int source)[]
        {
            (targetedTab, MeituanEditSourceGeneric),   // 目标 Tab：通用来源
            (wrongTab, MeituanEditSourceGeneric),      // 另一 Tab：通用来源
            (targetedTab, editSource) // 目标 Tab + 上/下架专用来源
        };
        var failures = new List<string>();
        // Keeps the Raw of the latest failure so the final result can show the platform's last
        // response next to the combined reasons.
        var last = (Ok: false, Message: "", Raw: "");
        // Attempts run one after another, and each does its own readiness check and polling, so
        // with the 45-second default the worst case is about three full timeouts.
        foreach(var (opTab, source) in attempts)
        {
            var result = await PostViaMeituanPageAsync(core, MeituanSellStatusPath, BuildMeituanSellStatusPayload(poiId, spuIds, skuIds, onSale, source, opTab));
            if(result.Ok) { return result; }
            last = result;
            // Each reason is clipped to 80 characters so the joined message stays readable with
            // three entries.
            failures.Add($"opTab={opTab}/来源{source}：{StockService.Clip(result.Message, 80)}");
            AppLog.WriteDebug($"整店{(onSale ? "上架" : "下架")}未成功（opTab={opTab}，来源 {source}）：" + result.Message);
        }
        // Example: the message looks like
        // "opTab=2/来源1：reason｜opTab=1/来源1：reason｜opTab=2/来源3：reason".
        return (false, string.Join("｜", failures), last.Raw);
    }

    /// <summary>整店批量回收：请求体见 <see cref="BuildMeituanRecyclePayload"/>。</summary>
    public static Task<(bool Ok, string Message, string Raw)> MeituanRecycleAsync(CoreWebView2 core, string poiId, IReadOnlyList<string> spuIds, bool arrayStyle = true)
    {
        // With arrayStyle true, spuIds are sent as a JSON array; with false, as one comma-joined
        // string.
        return PostViaMeituanPageAsync(core, MeituanRecyclePath, BuildMeituanRecyclePayload(poiId, spuIds, arrayStyle));
    }

    /// <summary>整店批量删除（彻底删除）：与回收用同一份请求体，差别只在接口地址
    /// （MeituanBatchDeletePath = food/w/batchDelete）。</summary>
    public static Task<(bool Ok, string Message, string Raw)> MeituanBatchDeleteAsync(CoreWebView2 core, string poiId, IReadOnlyList<string> spuIds, bool arrayStyle = true)
    {
        // Only the endpoint differs from MeituanRecycleAsync; the payload, including tagId = -1,
        // is the same.
        return PostViaMeituanPageAsync(core, MeituanBatchDeletePath, BuildMeituanRecyclePayload(poiId, spuIds, arrayStyle));
    }

    /// <summary>整店清空回收站：请求体见 <see cref="BuildMeituanClearRecyclePayload"/>，
    /// 接口地址为 /reuse/sc/product/retail/w/clearRecycleBinV2。</summary>
    public static Task<(bool Ok, string Message, string Raw)> MeituanClearRecycleAsync(CoreWebView2 core, string poiId, IReadOnlyList<string> spuIds, bool arrayStyle = true)
    {
        // Uses its own payload builder, which leaves out tagId.
        return PostViaMeituanPageAsync(core, MeituanClearRecyclePath, BuildMeituanClearRecyclePayload(poiId, spuIds, arrayStyle));
    }

    /// <summary>改饿了么商品状态，status 取 <see cref="ElemeOnSale"/> / <see cref="ElemeOffSale"/> / <see cref="ElemeDeleted"/>。
    /// 经 mtop.ele.newretail.channel.item.update 提交；成功与否按 <see cref="StockService.IsElemeWriteAccepted"/> 判断。</summary>
    public static async Task<(bool Ok, string Message, string Raw)> ElemeSetStatusViaViewAsync(MerchantBrowserView view, string sellerId, string storeId, string itemId, int status)
    {
        // The payload is already a complete JSON string whose itemEditDTO value is itself a JSON
        // string.
        var editDto = BuildElemeEditPayload(sellerId, storeId, itemId, status);
        var (callOk, response, callError) = await view.MtopAsync("mtop.ele.newretail.channel.item.update", editDto, true, 2);
        // A failure of the call itself is reported separately from a business rejection, with the
        // raw response kept.
        if(!callOk)
        {
            return (false, "接口调用失败：" + callError, response);
        }
        // A completed call can still be a rejection; when IsElemeWriteAccepted says no, the
        // message is the response clipped to 300 characters.
        var accepted = StockService.IsElemeWriteAccepted(response);
        return (accepted, accepted ? "ok" : StockService.Clip(response, 300), response);
    }

    /// <summary>
    /// sellStatus is 0 for on-sale and 1 for off-sale. Both id lists are comma-joined, e.g.
    /// ["11","12"] becomes "11,12", and an empty list becomes "".
    /// </summary>
    public static string BuildMeituanSellStatusPayload(string poiId, IReadOnlyList<string> spuIds, IReadOnlyList<string> skuIds, bool onSale, int editSource, int opTab)
    {
        var payload = new Dictionary<string, object?>
        {
            ["editSource"] = editSource,
            ["tagCat"] = 0,
            ["spuIds"] = string.Join(',', spuIds),
            ["skuIds"] = string.Join(',', skuIds),
            // opTab 决定平台把商品归入哪个商家后台列表（OnSale=2「上架商品」 / OffSale=1「下架商品」）；
            // 上架/下架在 editSource（3/5）与 sellStatus（0/1）上的差异独立于 opTab，保留两者。
            ["opTab"] = opTab,
            ["wmPoiId"] = poiId,
            ["sellStatus"] = onSale ? 0 : 1,
            ["packageConfirmFlag"] = true,
            ["v2"] = 1,
            ["viewStyle"] = 0
        };
        return JsonSerializer.Serialize(payload);
    }

    /// <summary>回收 / 批量删除请求体：wmPoiId + spuIds（数组或逗号分隔字符串）+ tagId=-1 + reason/name/startDate/endDate 为空 + isAll=false。</summary>
    public static string BuildMeituanRecyclePayload(string poiId, IReadOnlyList<string> spuIds, bool arrayStyle = true)
    {
        // Unlike the clear-recycle payload, this one includes tagId = -1; isAll = false limits the
        // request to the listed spuIds.
        return JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["wmPoiId"] = poiId,
            ["spuIds"] = arrayStyle ? spuIds : string.Join(',', spuIds),
            ["tagId"] = -1,
            ["reason"] = "",
            ["name"] = "",
            ["startDate"] = "",
            ["endDate"] = "",
            ["isAll"] = false
        });
    }

    /// <summary>清空回收站请求体：wmPoiId + spuIds（数组或逗号分隔字符串）+ reason/name/startDate/endDate 为空 + isAll=false。</summary>
    public static string BuildMeituanClearRecyclePayload(string poiId, IReadOnlyList<string> spuIds, bool arrayStyle = true)
    {
        // Same shape as the recycle payload except that tagId is left out.
        return JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["wmPoiId"] = poiId,
            ["spuIds"] = arrayStyle ? spuIds : string.Join(',', spuIds),
            ["reason"] = "",
            ["name"] = "",
            ["startDate"] = "",
            ["endDate"] = "",
            ["isAll"] = false
        });
    }

    /// <summary>饿了么 item/update 载荷：<c>{"itemEditDTO":"..."}</c>，其中 itemEditDTO 是序列化后的字符串，
    /// 含 itemId / sellerId / storeId / fromChannel=ITEM_EDIT / status。</summary>
    public static string BuildElemeEditPayload(string sellerId, string storeId, string itemId, int status)
    {
        // The inner DTO is serialized on its own first, because the outer field has to carry it as
        // a string and not as a nested object.
        var inner = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["itemId"] = itemId,
            ["sellerId"] = sellerId,
            ["storeId"] = storeId,
            ["fromChannel"] = "ITEM_EDIT",
            ["status"] = status
        });
        // Serializing the inner text again turns it into an escaped JSON string, giving e.g.
        // {"itemEditDTO":"{\"itemId\":\"7\",...}"}.
        return "{\"itemEditDTO\":" + JsonSerializer.Serialize(inner) + "}";
    }

    /// <summary>解析页面脚本写回的 {"ok","message","notes","raw"}；message 为空时取第一条 note，再为空则给出通用结论。</summary>
    private static (bool Ok, string Message, string Raw) DescribeResult(string json)
    {
        // Any malformed JSON or unexpected element type ends in the catch below, which returns
        // failure with the input clipped to 200 characters as Raw.
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Only a literal JSON true counts as success; a missing field or a string "true" gives
            // false.
            var ok = root.TryGetProperty("ok", out var okProperty) && okProperty.ValueKind == JsonValueKind.True;
            var message = "";
            if(root.TryGetProperty("message", out var messageProperty) && messageProperty.ValueKind == JsonValueKind.String)
            {
                message = messageProperty.GetString() ?? "";
            }
            // On success the script leaves message empty and skips its notes-joining step, so this
            // branch picks up the winning note, e.g. "页面函数#123.post：成功".
            if(message.Length == 0 && root.TryGetProperty("notes", out var notesProperty) && notesProperty.ValueKind == JsonValueKind.Array && notesProperty.GetArrayLength() > 0)
            {
                message = notesProperty[0].GetString() ?? "";
            }
            var raw = "";
            if(root.TryGetProperty("raw", out var rawProperty) && rawProperty.ValueKind == JsonValueKind.String)
            {
                raw = rawProperty.GetString() ?? "";
            }
            // The generic wording is used only when neither message nor notes gave any text.
            if(message.Length == 0)
            {
                message = ok ? "操作成功" : "操作失败";
            }
            // The script already cut raw to 400 characters; here it is cut again to 300 for
            // display.
            return (ok, message, StockService.Clip(raw, 300));
        }
        catch(Exception error) { AppLog.Write("解析整店批量结果失败", error); return (false, "返回解析失败", StockService.Clip(json, 200)); }
    }

    /// <summary>售卖状态的显示文字。</summary>
    public static string SellStatusText(bool onSale)
    {
        return onSale ? "已上架" : "已下架";
    }

    // ------------------------------------------------------------------
    // 计划制定阶段的纯函数。
    // ------------------------------------------------------------------

    /// <summary>把 id 按批拆分（去掉空白项），确保每批不超过 <paramref name="batchSize"/>。</summary>
    public static List<List<string>> SplitBatches(IEnumerable<string> ids, int batchSize)
    {
        // A batchSize of 0 or below is treated as 1, so the loop always makes progress.
        var size = Math.Max(1, batchSize);
        var batches = new List<List<string>>();
        var current = new List<string>();
        foreach(var id in ids)
        {
            // Null ids count as empty; ids are trimmed, and blank ones are dropped before
            // counting. Example: ["a", " ", "b", "c"] with size 2 gives [["a","b"],["c"]].
            var value = (id ?? "").Trim();
            if(value.Length == 0) { continue; }
            current.Add(value);
            if(current.Count >= size)
            {
                batches.Add(current);
                // A new list is started so the batch just added is not changed by later additions.
                current = [];
            }
        }
        // Adds the trailing partial batch; empty or all-blank input gives an empty list, not a
        // list that holds one empty batch.
        if(current.Count > 0) { batches.Add(current); }
        return batches;
    }

    /// <summary>把任意条目按批拆分，确保每批不超过 <paramref name="batchSize"/>。</summary>
    public static List<List<T>> SplitBatches<T>(IEnumerable<T> items, int batchSize)
    {
        // Unlike the string overload, every item is kept as given, including nulls and duplicates;
        // only the batch size is enforced.
        var size = Math.Max(1, batchSize);
        var batches = new List<List<T>>();
        var current = new List<T>();
        foreach(var entry in items)
        {
            current.Add(entry);
            if(current.Count >= size)
            {
                batches.Add(current);
                current = [];
            }
        }
        if(current.Count > 0) { batches.Add(current); }
        return batches;
    }

    /// <summary>「输入 门店名 / 门店号」二次确认：忽略首尾空格与大小写，命中门店名或门店号其一即通过。</summary>
    public static bool ConfirmClearInput(string storeName, string storeId, string input)
    {
        // Blank input is rejected first; otherwise an empty storeName or storeId would match an
        // empty entry and confirm a destructive clear.
        var value = (input ?? "").Trim();
        if(value.Length == 0) { return false; }
        // Example: input " Shop A " matches storeName "shop a", since both are trimmed and
        // compared ignoring case.
        if(value.Equals((storeName ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) { return true; }
        // The store id is compared the same way, so either value on its own is enough.
        return value.Equals((storeId ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
