using System.Globalization;
using System.Text.Json;

namespace Norvetra;

/// <summary>
/// 美团商品列表采集：页面内脚本（就绪判断、发起请求、轮询状态、取回正文）、列表请求体与单页解析。
/// 请求在商品列表页自己的 JS 里发出，带着页面的登录态；结果放在 window.__mbFetch，由调用方每 250 ms 轮询。
/// </summary>
public static class ProductCapture
{
    /// <summary>
    /// Returns an object, not a JSON string: ready (the document is complete and a webpack module
    /// table is on the page or in one of its iframes), onProductPage (the address is the product
    /// list route) and href (callers treat login / passport / verify addresses as the gateway).
    /// </summary>
    public const string ReadinessScript = """
        (() => {
          const hasBucket = (w) => { try { return !!w && Object.keys(w).some(k => /^(webpackChunk|webpackJsonp)/.test(k)); } catch (e) { return false; } };
          let bucket = hasBucket(window);
          for (const fr of Array.from(document.querySelectorAll('iframe'))) { if (bucket) break; try { bucket = hasBucket(fr.contentWindow); } catch (e) { } }
          const href = location.href || '';
          return { ready: document.readyState === 'complete' && bucket, onProductPage: href.indexOf('/product/list') >= 0, href: href.slice(0, 300) };
        })()
        """;

    /// <summary>
    /// Returns an object: done and error. A missing slot means the page was reloaded after the
    /// request started, so it reports done with an error instead of leaving the caller polling
    /// until its timeout.
    /// </summary>
    public const string FetchStatusScript = """
        (() => {
          const f = window.__mbFetch;
          if (!f) return { done: true, error: 'request lost (page reloaded)', status: 0 };
          return { done: !!f.done, error: String(f.error || ''), status: f.status || 0 };
        })()
        """;

    /// <summary>Returns the response text as a JS string ('' while nothing has arrived).</summary>
    public const string FetchReadScript = "(() => { const f = window.__mbFetch; return f ? String(f.text || '') : ''; })()";

    /// <summary>
    /// Starts a POST inside the page and returns 'started' at once. The same script as
    /// StockService.BuildWriteStartScript without its m-appkey and m-traceid headers.
    /// </summary>
    public static string BuildStartScript(string path, string body)
    {
        return
$@"(() => {{
  window.__mbFetch = {{ done: false, error: '', text: '', status: 0 }};
  const url = {JsonSerializer.Serialize(path)};
  const payload = {JsonSerializer.Serialize(body)};
  const xhr = new XMLHttpRequest();
  xhr.open('POST', url, true);
  xhr.withCredentials = true;
  xhr.setRequestHeader('accept', 'application/json, text/plain, */*');
  xhr.setRequestHeader('content-type', 'application/x-www-form-urlencoded');
  xhr.onload = () => {{ window.__mbFetch.text = xhr.responseText || ''; window.__mbFetch.status = xhr.status; window.__mbFetch.done = true; }};
  xhr.onerror = () => {{ window.__mbFetch.error = 'xhr error'; window.__mbFetch.done = true; }};
  xhr.ontimeout = () => {{ window.__mbFetch.error = 'xhr timeout'; window.__mbFetch.done = true; }};
  xhr.send(payload);
  return 'started';
}})()";
    }

    /// <summary>
    /// Form body of searchListPageNew for one page of all products of a store: the same filter
    /// set the copy scripts post (no search word, every state), form-encoded.
    /// </summary>
    public static string BuildListBody(string storeId, int page, int pageSize)
    {
        var fields = new (string Key, string Value)[]
        {
            ("wmPoiId", storeId), ("needTag", "1"), ("needCount", "1"), ("needCombinationSpu", "2"),
            ("brandId", "0"), ("tagId", "0"), ("searchWord", ""), ("state", "0"), ("saleStatus", "0"),
            ("limitSale", "0"), ("noStockAutoClear", "-1"), ("stockState", "0"), ("minMonthSale", "-1"),
            ("maxMonthSale", "-1"), ("sellState", "0"), ("minPrice", "-1"), ("maxPrice", "-1"),
            ("productProblem", "0"), ("tabStatus", "0"), ("sortType", "0"), ("productProblems", ""),
            ("pageSize", pageSize.ToString(CultureInfo.InvariantCulture)), ("pageNum", page.ToString(CultureInfo.InvariantCulture)),
        };
        return string.Join("&", fields.Select(field => field.Key + "=" + Uri.EscapeDataString(field.Value)));
    }

    /// <summary>
    /// Parses one searchListPageNew page. It never throws: a login page, a refusal (code ≠ 0) or a
    /// body of another shape comes back as Success=false with the reason. The envelope may be
    /// {code,msg,data:{…}} or, from the page's own request client, the data object itself.
    /// </summary>
    public static ProductPageResult ParsePage(string raw, string storeName, string platform, string storeId)
    {
        if (string.IsNullOrWhiteSpace(raw)) return new ProductPageResult(false, 0, new List<Product>(), "接口没有返回内容");
        if (StockService.LooksLikeHtml(raw)) return new ProductPageResult(false, 0, new List<Product>(), "接口返回的是网页而不是数据");
        try
        {
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return new ProductPageResult(false, 0, new List<Product>(), "接口返回格式不对");
            // A non-zero code is the platform refusing the request; its msg says why.
            var code = CrossCopyHelpers.RawText(root, "code");
            if (code.Length > 0 && code != "0")
            {
                var reason = CrossCopyHelpers.Text(root, "msg", "message");
                return new ProductPageResult(false, 0, new List<Product>(), $"接口返回错误（code={code}）{reason}");
            }
            var data = root.TryGetProperty("data", out var inner) && inner.ValueKind == JsonValueKind.Object ? inner : root;
            var hasTotal = data.TryGetProperty("totalCount", out _) || data.TryGetProperty("total", out _);
            var list = FirstPresentArray(data, "productList", "spuList", "list");
            // Neither a list nor a total: this is not a product page (for example another route's
            // reply), and reading it as an empty page would end a scan early.
            if (list is null && !hasTotal) return new ProductPageResult(false, 0, new List<Product>(), "接口返回里没有商品列表");
            var total = (int)Math.Round(CrossCopyHelpers.Number(data, "totalCount", "total"));
            var products = new List<Product>();
            if (list is { } items)
                foreach (var item in items.EnumerateArray())
                {
                    var product = ParseItem(item, storeName, platform, storeId);
                    // Rows without an SPU id are dropped: nothing can be copied or written back.
                    if (product != null) products.Add(product);
                }
            return new ProductPageResult(true, total, products, "");
        }
        catch (Exception ex) { return new ProductPageResult(false, 0, new List<Product>(), "解析失败：" + ex.Message); }
    }

    /// <summary>Unlike CrossCopyHelpers.FirstArray an empty array counts: an empty list is still a product page.</summary>
    private static JsonElement? FirstPresentArray(JsonElement element, params string[] names)
    {
        foreach (var name in names)
            if (element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array) return value;
        return null;
    }

    private static Product? ParseItem(JsonElement item, string storeName, string platform, string storeId)
    {
        if (item.ValueKind != JsonValueKind.Object) return null;
        var id = CrossCopyHelpers.RawText(item, "id", "spuId");
        if (id.Length == 0 || id == "0") return null;
        var name = CrossCopyHelpers.Text(item, "name").Trim();
        var skus = CrossCopyHelpers.FirstArray(item, "wmProductSkus", "skuList", "skuInfos");
        double minPrice = 0, maxPrice = 0, stock = 0;
        var specs = new List<string>();
        string upc = "", shelfNo = "";
        if (skus is { } list)
        {
            foreach (var sku in list.EnumerateArray())
            {
                var price = CrossCopyHelpers.Number(sku, "price");
                if (price > 0) { if (minPrice <= 0 || price < minPrice) minPrice = price; if (price > maxPrice) maxPrice = price; }
                stock += CrossCopyHelpers.Number(sku, "stock");
                var spec = CrossCopyHelpers.Text(sku, "spec").Trim();
                if (spec.Length > 0 && !specs.Contains(spec)) specs.Add(spec);
                if (upc.Length == 0) upc = UpcOf(sku);
                if (shelfNo.Length == 0) shelfNo = CrossCopyHelpers.RawText(sku, "sourceFoodCode", "shelfNum").Trim();
            }
        }
        else
        {
            minPrice = maxPrice = CrossCopyHelpers.Number(item, "price");
            stock = CrossCopyHelpers.Number(item, "stock");
        }
        // Off the shelf wins over the stock; stock of 0 or less on a listed item is sold out, as
        // in the Eleme parser.
        var offShelf = CrossCopyHelpers.Number(item, "sellStatus") > 0 || CrossCopyHelpers.Number(item, "isStopSell") > 0;
        var status = offShelf ? "已下架" : stock <= 0 ? "售罄" : "在售";
        var priceText = minPrice <= 0 ? ""
            : Math.Abs(minPrice - maxPrice) < 0.005 ? CrossCopyHelpers.Money2(minPrice)
            : $"{CrossCopyHelpers.Money2(minPrice)}~{CrossCopyHelpers.Money2(maxPrice)}";
        var stockText = Math.Abs(stock - Math.Round(stock)) < 0.0005 ? ((long)Math.Round(stock)).ToString(CultureInfo.InvariantCulture) : stock.ToString("0.##", CultureInfo.InvariantCulture);
        // The store category (店内分类) is the first tag; the platform category is categoryName.
        var tagName = "";
        if (CrossCopyHelpers.FirstArray(item, "tagList") is { } tags)
            foreach (var tag in tags.EnumerateArray())
            {
                tagName = CrossCopyHelpers.Text(tag, "tagName", "name").Trim();
                if (tagName.Length > 0) break;
            }
        if (tagName.Length == 0) tagName = CrossCopyHelpers.Text(item, "tagName").Trim();
        var categoryName = CrossCopyHelpers.Text(item, "categoryName");
        var image = CrossCopyHelpers.Images(item, "picture", "pictures", "pictureList").FirstOrDefault() ?? "";
        return new Product(name, storeName, priceText, stockText, status, DateTime.Now.ToString("yyyy-MM-dd HH:mm"), platform, id,
            string.Join("、", specs), image, tagName, categoryName, categoryName, upc,
            skus is { } skuArray ? skuArray.GetRawText() : "", shelfNo, storeId);
    }

    /// <summary>upcCode is either {"value": "…"} or a plain string.</summary>
    private static string UpcOf(JsonElement sku)
    {
        if (!sku.TryGetProperty("upcCode", out var upc)) return "";
        if (upc.ValueKind == JsonValueKind.Object) return CrossCopyHelpers.RawText(upc, "value").Trim();
        return upc.ValueKind == JsonValueKind.String ? (upc.GetString() ?? "").Trim() : "";
    }
}
