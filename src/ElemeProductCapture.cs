/*
 * Builds the request data for the paged product query and turns one page of its JSON response into
 * Product records. ParseItemPage checks the ret code and the data object, reads total, and hands
 * each entry of data.data to ParseItem. ParseItem collects price, stock, specs, image and category
 * from several fallback fields. The small Text, Raw and Number helpers treat missing or mistyped
 * fields as empty or 0 instead of throwing.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Norvetra;

public static class ElemeProductCapture
{
    /// <summary>商品分页查询接口。</summary>
    public const string ItemQueryApi = "mtop.ele.newretail.item.pagequery";

    /// <summary>商品列表请求 data：门店按中括号包。</summary>
    public static string BuildItemQueryData(string sellerId, string storeId, int page, int pageSize)
    {
        // The bracketed id is serialized as a string, so store 123 becomes "storeIds":"[123]", a
        // JSON string rather than an array. sellerId is inserted as-is, without escaping.
        var storeList = JsonSerializer.Serialize("[" + storeId + "]");
        return $$"""{"sellerId":"{{sellerId}}","storeIds":{{storeList}},"pageNum":{{page}},"pageSize":{{pageSize}}}""";
    }

    /// <summary>解析 PAGEQUERY 单页响应：返回 success / 服务端记录数 / 本页商品。</summary>
    public static ProductPageResult ParseItemPage(string json, string storeName, IReadOnlyDictionary<string, string>? categoryNames = null, string storeId = "")
    {
        // Every failure returns success=false, a total of 0 and an empty list, with a reason in
        // the last field.
        if (string.IsNullOrWhiteSpace(json)) return new ProductPageResult(false, 0, new List<Product>(), "接口没有返回内容");
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.TryGetProperty("ret", out var ret) && ret.ValueKind == JsonValueKind.Array && ret.GetArrayLength() > 0)
            {
                var code = ret[0].GetString() ?? "";
                // Only the first ret entry is checked, and its prefix is matched
                // case-insensitively. A response with no ret array is allowed to go on to the data
                // check.
                if (!code.StartsWith("SUCCESS", StringComparison.OrdinalIgnoreCase))
                    return new ProductPageResult(false, 0, new List<Product>(), code);
            }
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                return new ProductPageResult(false, 0, new List<Product>(), "接口没有返回 data");
            // A missing or non-numeric total becomes 0, and a fractional value is rounded.
            var total = (int)Math.Round(Number(data, "total"));
            var products = new List<Product>();
            if (data.TryGetProperty("data", out var items) && items.ValueKind == JsonValueKind.Array)
                foreach (var item in items.EnumerateArray())
                {
                    var product = ParseItem(item, storeName, categoryNames, storeId);
                    if (product != null) products.Add(product);
                }
            return new ProductPageResult(true, total, products, "");
        }
        catch (Exception ex) { return new ProductPageResult(false, 0, new List<Product>(), "解析失败：" + ex.Message); }
    }

    /// <summary>
    /// Returns null for entries without a title, so those are dropped from the page. The id falls
    /// back from itemId to productId.
    /// </summary>
    private static Product? ParseItem(JsonElement item, string storeName, IReadOnlyDictionary<string, string>? categoryNames, string storeId)
    {
        var name = Text(item, "title");
        if (string.IsNullOrWhiteSpace(name)) return null;
        var id = Raw(item, "itemId"); if (id.Length == 0) id = Raw(item, "productId");
        var price = Number(item, "price");
        var minPrice = Number(item, "skuMinPrice");
        var maxPrice = Number(item, "skuMaxPrice");
        var quantity = Number(item, "quantity");
        var status = (int)Number(item, "status");
        // 规格可能在 SKU 列表或属性表里
        var specs = new List<string>();
        // Both SKU list keys are scanned, and any SKU price above zero widens the range. With
        // skuMinPrice 0, skuMaxPrice 0 and SKU prices 5 and 8, the range becomes 5–8.
        foreach (var key in new[] { "itemSkuList", "productSkuList" })
            if (item.TryGetProperty(key, out var skuList) && skuList.ValueKind == JsonValueKind.Array)
                foreach (var sku in skuList.EnumerateArray())
                {
                    var p = Number(sku, "price");
                    if (p > 0) { if (minPrice <= 0 || p < minPrice) minPrice = p; if (p > maxPrice) maxPrice = p; }
                    var value = Text(sku, "skuName");
                    if (string.IsNullOrWhiteSpace(value)) value = Text(sku, "spec");
                    if (string.IsNullOrWhiteSpace(value)) value = Text(sku, "valueText");
                    if (!string.IsNullOrWhiteSpace(value)) specs.Add(value);
                }
        // The property table is used only when no SKU gave a spec, and only the first matching
        // property is taken.
        if (specs.Count == 0 && item.TryGetProperty("itemPropValues", out var props) && props.ValueKind == JsonValueKind.Array)
            foreach (var prop in props.EnumerateArray())
            {
                var propText = Text(prop, "propText");
                if (propText.Length == 0 || (!propText.Contains("规格") && propText != "净含量")) continue;
                var value = Text(prop, "valueText");
                if (value.Length > 0) { specs.Add(value); break; }
            }
        var imageUrl = Text(item, "picUrl");
        // The image falls back from picUrl to the first non-blank images[].url, then to the first
        // descImageList entry.
        if (string.IsNullOrWhiteSpace(imageUrl) && item.TryGetProperty("images", out var images) && images.ValueKind == JsonValueKind.Array)
            foreach (var image in images.EnumerateArray())
            {
                var url = Text(image, "url");
                if (!string.IsNullOrWhiteSpace(url)) { imageUrl = url; break; }
            }
        if (string.IsNullOrWhiteSpace(imageUrl) && item.TryGetProperty("descImageList", out var descImages) && descImages.ValueKind == JsonValueKind.Array && descImages.GetArrayLength() > 0)
            imageUrl = descImages[0].GetString() ?? "";
        // A negative status is checked first, so an off-shelf item shows as off-shelf even when it
        // has stock.
        var itemStatus = status < 0 ? "已下架" : quantity <= 0 ? "售罄" : "在售";
        string priceText;
        // A positive price wins. Otherwise a range closer than 0.005 shows as one value, so 5 and
        // 8 give "5.00~8.00".
        if (price > 0) priceText = price.ToString("0.00");
        else if (minPrice > 0) priceText = Math.Abs(minPrice - maxPrice) < 0.005 ? minPrice.ToString("0.00") : $"{minPrice:0.00}~{maxPrice:0.00}";
        else priceText = "";
        // 分类：优先 customCategoryList（店内自定义，也是饿了么实际「分类」列的口径），
        // 系统分类用 cateName 链（"食用油/食用油"=系统分类）。
        var cateId = Raw(item, "customCategoryId");
        var cateName = Text(item, "customCategoryName");
        if (string.IsNullOrWhiteSpace(cateName) && item.TryGetProperty("customCategoryList", out var customList) && customList.ValueKind == JsonValueKind.Array && customList.GetArrayLength() > 0)
        {
            cateName = Text(customList[0], "customCategoryName");
            if (string.IsNullOrWhiteSpace(cateId)) cateId = Raw(customList[0], "customCategoryId");
        }
        // The lookup table is consulted only when neither the item nor its first custom category
        // entry carried a name.
        if (string.IsNullOrWhiteSpace(cateName) && cateId.Length > 0 && categoryNames != null && categoryNames.TryGetValue(cateId, out var mapped))
            cateName = mapped; // 自定义分类接口查表
        var sysCateName = Text(item, "cateName");
        // Blank levels are skipped, so a missing middle level gives "level1/leaf" with no empty
        // segment.
        var sysCatePath = string.Join("/", new[] { Text(item, "cateName1"), Text(item, "cateName2"), Text(item, "cateName") }.Where(part => !string.IsNullOrWhiteSpace(part)));
        // Whole quantities print without decimals, so 3.0 gives "3" and 2.5 gives "2.5".
        var stockText = Math.Abs(quantity - Math.Round(quantity)) < 0.0005 ? ((long)Math.Round(quantity)).ToString() : quantity.ToString("0.##");
        // The capture time uses local time. Specs are de-duplicated and joined with 、, and the
        // item's raw JSON is kept in the record.
        return new Product(name, storeName, priceText, stockText, itemStatus, DateTime.Now.ToString("yyyy-MM-dd HH:mm"), "饿了么", id,
            string.Join("、", specs.Distinct()), imageUrl, cateName, sysCateName, sysCatePath, Text(item, "barCode"), item.GetRawText(), Text(item, "shelvesNum"), storeId);
    }

    private static string Text(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    }

    /// <summary>
    /// Returns ids as text whether the field is a string or a number. Other kinds give "".
    /// </summary>
    private static string Raw(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)) return "";
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "",
            JsonValueKind.Number => value.GetRawText(),
            _ => ""
        };
    }

    /// <summary>
    /// A missing field, a non-object element or an unparsable value all give 0. Callers rely on
    /// this when they treat 0 as "no value".
    /// </summary>
    private static double Number(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)) return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)) return number;
        // Numeric strings are parsed in the invariant culture. Anything unparsable, and any
        // missing field, counts as 0.
        return value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }
}
