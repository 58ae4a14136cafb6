using System.Reflection;
using System.Text.Json;

namespace Norvetra.Tests;

/// <summary>
/// The parsers and builders under product capture, the stock page and the copy jobs, through the
/// classes the program calls (the browser around them cannot run here).
/// </summary>
public class CaptureParseTests
{
    // One searchListPageNew page as the Meituan back office returns it: one product with two
    // SKUs, and one row without an id.
    private const string MeituanPage = """
        {"code":0,"msg":"成功","data":{"totalCount":2,"productList":[
          {"id":9001,"name":"猫砂 10L","categoryName":"猫砂","picture":"https://p0.meituan.net/a.jpg","sellStatus":0,
           "tagList":[{"tagName":"猫用品"}],
           "wmProductSkus":[
             {"id":501,"spec":"10L","price":39.9,"stock":3,"upcCode":{"value":"6900000000011"},"sourceFoodCode":"A12"},
             {"id":502,"spec":"20L","price":69,"stock":0,"shelfNum":"A13"}]},
          {"name":"没有编号的行"}]}}
        """;

    [Fact]
    public void MeituanPage_ParsesProductsAndTheStockScanReadsTheirSkus()
    {
        // The arguments are the raw body, store name, platform and store id.
        var page = ProductCapture.ParsePage(MeituanPage, "一号店", "美团", "123");

        Assert.True(page.Success, page.Message);
        // Total comes from totalCount (2), while the row without an id gives no item.
        Assert.Equal(2, page.Total);
        var product = Assert.Single(page.Items);
        Assert.Equal(("9001", "猫砂 10L", "美团", "一号店", "123"), (product.PlatformId, product.Name, product.Platform, product.StoreName, product.StoreId));
        // Price is the lowest and highest SKU price to two decimals: 39.9 and 69 give
        // "39.90~69.00".
        Assert.Equal(("39.90~69.00", "3", "在售"), (product.Price, product.Stock, product.Status));
        // SKU specs are joined with "、". UPC and shelf code come from the first SKU.
        Assert.Equal(("猫用品", "10L、20L", "6900000000011", "A12"), (product.TagName, product.Spec, product.UpcCode, product.ShelfNo));

        // The stock page reads the same page through ReadMeituanSkus: one row per SKU, with the
        // SKU's own shelf code.
        var rows = StockService.ReadMeituanSkus(product);
        Assert.Equal(2, rows.Count);
        // Each SKU row keeps its own shelf code, and stock is a long.
        Assert.Equal(("A12", "501", 3L, "6900000000011"), (rows[0].ShelfNo, rows[0].SkuId, rows[0].Stock, rows[0].Upc));
        Assert.Equal(("A13", "502", 0L), (rows[1].ShelfNo, rows[1].SkuId, rows[1].Stock));
    }

    [Theory]
    [InlineData("<!DOCTYPE html><html><body>登录</body></html>")]     // login gateway
    [InlineData("{\"code\":1001,\"msg\":\"门店无权限\"}")]              // refused
    [InlineData("{\"code\":0,\"data\":{\"tagList\":[]}}")]              // another route's reply
    [InlineData("[1,2,3]")]
    [InlineData("")]
    public void MeituanPage_OfAnotherShape_IsAFailureNotAnEmptyPage(string raw)
    {
        // Each of these shapes fails with a message instead of giving an empty successful page.
        // That way a login page or a refusal is never read as a store with no products.
        var page = ProductCapture.ParsePage(raw, "一号店", "美团", "123");

        Assert.False(page.Success);
        Assert.Empty(page.Items);
        Assert.NotEqual("", page.Message);
    }

    [Fact]
    public void MeituanPage_OffShelfAndSoldOut_UseTheShelfWords()
    {
        // sellStatus 1 reads as off shelf. sellStatus 0 with zero stock reads as sold out.
        const string raw = """{"code":0,"data":{"totalCount":2,"productList":[{"id":1,"name":"下架","sellStatus":1,"wmProductSkus":[{"id":11,"stock":5,"price":1}]},{"id":2,"name":"售罄","sellStatus":0,"wmProductSkus":[{"id":21,"stock":0,"price":1}]}]}}""";

        var page = ProductCapture.ParsePage(raw, "", "美团", "");

        Assert.Equal(["已下架", "售罄"], page.Items.Select(item => item.Status));
    }

    [Fact]
    public void ElemeItemPage_ParsesItemsAndRejectsAFailedOrShapelessPage()
    {
        const string raw = """
            {"ret":["SUCCESS::调用成功"],"data":{"total":"1","data":[
              {"itemId":7001,"title":"狗粮 2kg","status":0,"quantity":4,"barCode":"690123","shelvesNum":"B1",
               "customCategoryId":"88","itemSkuList":[{"price":"19.9","skuName":"2kg"},{"price":"29.9","skuName":"3kg"}]}]}}
            """;

        // The map turns customCategoryId "88" into the tag name. A string total "1" still parses
        // to 1.
        var page = ElemeProductCapture.ParseItemPage(raw, "二号店", new Dictionary<string, string> { ["88"] = "狗狗主粮" }, "456");

        Assert.True(page.Success, page.Message);
        Assert.Equal(1, page.Total);
        var item = Assert.Single(page.Items);
        Assert.Equal(("7001", "狗粮 2kg", "饿了么", "456"), (item.PlatformId, item.Name, item.Platform, item.StoreId));
        Assert.Equal(("19.90~29.90", "4", "在售", "狗狗主粮", "2kg、3kg"), (item.Price, item.Stock, item.Status, item.TagName, item.Spec));

        // A first "ret" entry that does not report success fails the page, and the message starts
        // with that code.
        var refused = ElemeProductCapture.ParseItemPage("""{"ret":["FAIL_SYS_SESSION_EXPIRED::会话过期"],"data":{}}""", "二号店");
        Assert.False(refused.Success);
        Assert.StartsWith("FAIL_SYS_SESSION_EXPIRED", refused.Message);
        // "ret" reports success, but a "data" that is not an object still fails.
        var shapeless = ElemeProductCapture.ParseItemPage("""{"ret":["SUCCESS"],"data":[1]}""", "二号店");
        Assert.False(shapeless.Success);
        Assert.Empty(shapeless.Items);
    }

    [Fact]
    public void CategoryRecommend_GivesPathAndLeafInTheOrderTheCrossCopyReadsThem()
    {
        // data.data holds candidate paths, top level first; the deepest one wins.
        const string body = """
            {"ret":["SUCCESS"],"data":{"data":[
              [{"categoryId":1,"categoryName":"宠物用品"},{"categoryId":2,"categoryName":"猫用品"}],
              [{"categoryId":1,"categoryName":"宠物用品"},{"categoryId":3,"categoryName":"猫主粮"},{"categoryId":301,"categoryName":"猫干粮"}]]}}
            """;
        // ParseRecommend is private static and reached only by reflection. Renaming it or changing
        // its signature breaks this test at run time, not at compile time.
        var parse = typeof(ElemeCopyService).GetMethod("ParseRecommend", BindingFlags.NonPublic | BindingFlags.Static)!;

        // MeituanToElemeCopyService keeps the result as (Id, Path, Leaf) and tests the leaf for a
        // pet category, so the order of the tuple is what counts.
        (string Id, string Path, string Leaf) category = ((string, string, string))parse.Invoke(null, [body])!;

        Assert.Equal("301", category.Id);
        Assert.Equal("宠物用品/猫主粮/猫干粮", category.Path);
        Assert.Equal("猫干粮", category.Leaf);
    }

    [Fact]
    public void MeituanListBody_IsTheFormOfOnePageOfAllProducts()
    {
        // Splits the form into name/value pairs and unescapes each value.
        var form = ProductCapture.BuildListBody("123", 3, 50).Split('&').Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1]));

        Assert.Equal(("123", "3", "50", "", "0"), (form["wmPoiId"], form["pageNum"], form["pageSize"], form["searchWord"], form["sellState"]));
    }

    [Fact]
    public void WholeStoreSellStatusPayload_CarriesTheIdsAndTheOffSaleState()
    {
        // onSale: false must come out as sellStatus 1, as checked below.
        using var payload = JsonDocument.Parse(StockBulkService.BuildMeituanSellStatusPayload("123", ["1", "2"], ["11", "21"], onSale: false, editSource: 5, opTab: 1));
        var root = payload.RootElement;

        // IDs go into the payload as one comma-joined string, not as an array.
        Assert.Equal("1,2", root.GetProperty("spuIds").GetString());
        Assert.Equal("11,21", root.GetProperty("skuIds").GetString());
        Assert.Equal("123", root.GetProperty("wmPoiId").GetString());
        Assert.Equal(1, root.GetProperty("sellStatus").GetInt32());
        Assert.Equal(5, root.GetProperty("editSource").GetInt32());
    }

    [Fact]
    public void WholeStoreBatches_DropBlankIdsAndCapEachBatch()
    {
        // 120 real ids plus one blank id and one empty id. The blanks are dropped, so 120 splits
        // 50 + 50 + 20.
        var ids = Enumerable.Range(1, 120).Select(i => i.ToString()).Append(" ").Append("");

        var batches = StockBulkService.SplitBatches(ids, 50);

        Assert.Equal([50, 50, 20], batches.Select(batch => batch.Count));
        Assert.DoesNotContain(batches.SelectMany(batch => batch), id => id.Trim().Length == 0);
    }
}
