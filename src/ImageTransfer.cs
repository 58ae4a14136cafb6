using System.Net.Http;
using System.Text.Json;

namespace Norvetra;

/// <summary>
/// 跨平台复制的商品图转存：源平台的图片地址在目标平台不能直接用，要在目标平台的后台里重新上传一次。
/// 图片先由本程序下载，再交给目标门店页面里的图片上传控件（input[type=file]）上传，
/// 上传后出现在目标平台图床上的新地址即转存结果。饿了么一侧走 ConverterView（跨平台复制的饿了么门店页面）。
/// 同一时间只传一张：上传控件是页面上共用的。
/// </summary>
public static class ImageTransfer
{
    private static readonly HttpClient Download = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly SemaphoreSlim UploadGate = new(1, 1);
    private const int MaxImageBytes = 10 * 1024 * 1024;
    private const string MeituanHosts = "meituan\\.net";
    private const string ElemeHosts = "alicdn\\.com|elemecdn\\.com|ele\\.me";

    /// <summary>饿了么一侧用来上传图片的门店页面；跨平台复制开始时设置，其浏览器档案按在用保留。</summary>
    public static MerchantBrowserView? ConverterView { get; set; }

    /// <summary>已经在美团图床上的图片（p0/p1.meituan.net 等）不必转存。</summary>
    public static bool IsMeituanReady(string url) => IsOnHost(url, MeituanHosts);

    /// <summary>把至多 max 张图传到美团目标门店；返回转存成功的新地址（全部失败为空表）。</summary>
    public static Task<List<string>> UploadAllToMeituanAsync(MerchantBrowserView target, IReadOnlyList<string> urls, int max)
        => UploadAllAsync(target, urls, max, MeituanHosts);

    /// <summary>通过 ConverterView 把至多 max 张图传到饿了么；失败的图不在结果里，结果可能比输入短。</summary>
    public static Task<List<string>> UploadAllAsync(IReadOnlyList<string> urls, int max)
        => ConverterView is { } view ? UploadAllAsync(view, urls, max, ElemeHosts) : Task.FromResult(new List<string>());

    /// <summary>
    /// 上传同一张图的第 variant 个版本（改动一个角上的像素再编码），得到一个内容不同、地址也不同的图片；失败返回 ""。
    /// </summary>
    public static async Task<string> UploadVariantAsync(string imageUrl, int variant)
        => ConverterView is { } view ? await UploadOneAsync(view, imageUrl, variant, ElemeHosts) : "";

    private static async Task<List<string>> UploadAllAsync(MerchantBrowserView view, IReadOnlyList<string> urls, int max, string hosts)
    {
        var result = new List<string>();
        foreach (var url in urls.Take(max))
        {
            // An image already on the target's image host is kept as it is.
            var uploaded = IsOnHost(url, hosts) ? url : await UploadOneAsync(view, url, 0, hosts);
            if (uploaded.Length > 0 && !result.Contains(uploaded)) result.Add(uploaded);
        }
        return result;
    }

    private static bool IsOnHost(string url, string hosts)
        => Uri.TryCreate(WithScheme(url), UriKind.Absolute, out var uri)
           && System.Text.RegularExpressions.Regex.IsMatch(uri.Host, "(^|\\.)(" + hosts + ")$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>A protocol-relative address (//host/…) as https.</summary>
    private static string WithScheme(string url) => url.StartsWith("//", StringComparison.Ordinal) ? "https:" + url : url;

    private static async Task<string> UploadOneAsync(MerchantBrowserView view, string url, int variant, string hosts)
    {
        if (view.IsShutdown || string.IsNullOrWhiteSpace(url)) return "";
        byte[] bytes;
        string mime;
        try
        {
            using var response = await Download.GetAsync(WithScheme(url));
            if (!response.IsSuccessStatusCode) { AppLog.WriteDebug($"图片转存：下载失败 {(int)response.StatusCode}｜{url}"); return ""; }
            bytes = await response.Content.ReadAsByteArrayAsync();
            mime = response.Content.Headers.ContentType?.MediaType ?? "image/jpeg";
        }
        catch (Exception ex) { AppLog.WriteDebug($"图片转存：下载失败 {ex.Message}｜{url}"); return ""; }
        if (bytes.Length == 0 || bytes.Length > MaxImageBytes) return "";
        if (!mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) mime = "image/jpeg";

        var args = JsonSerializer.Serialize(new { data = Convert.ToBase64String(bytes), mime, variant, hosts, name = "mb" + Environment.TickCount64 + (mime.Contains("png") ? ".png" : ".jpg") });
        await UploadGate.WaitAsync();
        try
        {
            var text = await view.RunTaskScriptAsync("window.__mbImageArgs = " + args + ";\n" + UploadScript, 60_000);
            if (string.IsNullOrWhiteSpace(text)) return "";
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var found = CrossCopyHelpers.Text(root, "url");
            if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True && found.Length > 0)
                return WithScheme(found);
            AppLog.WriteDebug($"图片转存失败：{CrossCopyHelpers.Text(root, "error")}｜{url}");
            return "";
        }
        catch (Exception ex) { AppLog.Write("图片转存异常", ex); return ""; }
        finally { UploadGate.Release(); }
    }

    // 页面内：由 base64 还原图片（variant>0 时经 canvas 改一个像素再编码），放进页面（含同源 iframe）里第一个
    // 收图片的文件选择框并触发 change，让页面自己的上传控件上传；在上传请求的响应和新出现的 <img> 里找
    // 目标图床上的新地址。取到后点掉该缩略图的删除按钮，免得上传控件被占满。
    private const string UploadScript = """
        (async () => {
          const a = window.__mbImageArgs || {};
          const hostRe = new RegExp('(?:https?:)?//[a-z0-9.-]*(?:' + a.hosts + ')/[^"\'\\s<>]+', 'i');
          const docs = [document];
          for (const fr of Array.from(document.querySelectorAll('iframe'))) { try { if (fr.contentDocument && fr.contentDocument.body) docs.push(fr.contentDocument); } catch (e) { } }
          const images = () => docs.flatMap(d => Array.from(d.querySelectorAll('img')).map(i => i.getAttribute('src') || ''));
          const XHR = XMLHttpRequest.prototype, send = XHR.send, replies = [];
          try {
            const bin = atob(a.data || ''); const bytes = new Uint8Array(bin.length);
            for (let i = 0; i < bin.length; i++) bytes[i] = bin.charCodeAt(i);
            let blob = new Blob([bytes], { type: a.mime || 'image/jpeg' });
            if (a.variant > 0) {
              const bmp = await createImageBitmap(blob);
              const canvas = document.createElement('canvas'); canvas.width = bmp.width; canvas.height = bmp.height;
              const ctx = canvas.getContext('2d'); ctx.drawImage(bmp, 0, 0);
              ctx.fillStyle = 'rgb(255,255,255)';
              ctx.fillRect(a.variant % 2 ? 0 : canvas.width - 1, a.variant > 2 ? canvas.height - 1 : 0, 1, 1);
              blob = await new Promise(r => canvas.toBlob(r, 'image/jpeg', 0.92));
              if (!blob) { window.__mbResult = { done: true, ok: false, error: 'variant-encode' }; return; }
            }
            let input = null;
            for (const d of docs) { input = Array.from(d.querySelectorAll('input[type=file]')).find(i => !i.accept || /image|jpe?g|png/i.test(i.accept)); if (input) break; }
            if (!input) { window.__mbResult = { done: true, ok: false, error: 'no-uploader' }; return; }
            const before = new Set(images());
            XHR.send = function () { this.addEventListener('load', () => { try { replies.push(String(this.responseText || '')); } catch (e) { } }); return send.apply(this, arguments); };
            const dt = new DataTransfer();
            dt.items.add(new File([blob], a.name || 'image.jpg', { type: blob.type || 'image/jpeg' }));
            input.files = dt.files;
            input.dispatchEvent(new Event('change', { bubbles: true }));
            for (let i = 0; i < 150; i++) {
              await new Promise(r => setTimeout(r, 300));
              let url = '';
              for (const text of replies) { const m = text.replace(/\\\//g, '/').match(hostRe); if (m) { url = m[0]; break; } }
              const shown = images().find(src => !before.has(src) && hostRe.test(src));
              if (!url && shown) url = shown;
              if (!url) continue;
              if (shown) {
                const img = docs.flatMap(d => Array.from(d.querySelectorAll('img'))).find(i => i.getAttribute('src') === shown);
                let box = img;
                for (let up = 0; up < 4 && box; up++, box = box.parentElement) {
                  const del = box.querySelector('[class*=delete],[class*=remove],[class*=close],[title=删除],[aria-label=删除]');
                  if (del) { try { del.click(); } catch (e) { } break; }
                }
              }
              window.__mbResult = { done: true, ok: true, url: url };
              return;
            }
            window.__mbResult = { done: true, ok: false, error: 'no-url' };
          } catch (e) {
            window.__mbResult = { done: true, ok: false, error: String((e && e.message) || e).slice(0, 200) };
          } finally { XHR.send = send; }
        })();
        'started'
        """;
}
