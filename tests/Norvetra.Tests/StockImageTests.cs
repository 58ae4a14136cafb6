using System.Globalization;

namespace Norvetra.Tests;

public class StockImageTests
{
    // One stock sheet as OCR words, in the program's own fixture format (SelfTest.Helpers: "text|x|y|width|height").
    // The shelf number of the second row is misread ("8-12" for B-12); the third row has no readable quantity.
    private const string Sheet = """
        货架号|90|12|40|20
        商品名称|220|12|60|20
        库存|620|12|40|20
        A-01|90|62|40|20
        猫粮5斤装|220|62|80|20
        12|620|62|20|20
        8-12|90|108|40|20
        狗零食牛肉味|220|108|90|20
        3|620|108|12|20
        C-07|90|154|40|20
        鸡肉干|220|154|50|20
        """;

    private static List<OcrWord> Words(string fixture) =>
        fixture.Split('\n').Select(line => line.Trim().Split('|')).Where(parts => parts.Length == 5)
            .Select(parts => new OcrWord(parts[0], D(parts[1]), D(parts[2]), D(parts[3]), D(parts[4]))).ToList();

    private static double D(string text) => double.Parse(text, CultureInfo.InvariantCulture);

    [Fact]
    public void PhotoWordsBecomeBatchLinesForTheStoresShelvesAndAnUnreadQuantityIsReportedBad()
    {
        var items = StockImageParser.Parse(Words(Sheet), out var report);
        Assert.Equal(3, items.Count);
        Assert.Contains("1 行数量没识别到", report);

        List<StockRow> store =
        [
            new("A-01", "P1", "猫粮 5斤装", "S1", "5斤", 4, "上架"),
            new("B-12", "P2", "狗零食 牛肉味", "S2", "100g", 0, "上架"),
            new("C-07", "P3", "鸡肉干", "S3", "", 9, "上架"),
        ];
        var matches = StockImageParser.Match(items, store);
        Assert.Equal(["S1", "S2", "S3"], matches.Select(match => match.Row?.SkuId));
        Assert.Equal("货架号(疑似)", matches[1].How);

        // The preview writes the store's own shelf number; an unread quantity (-1) goes in as empty text.
        var lines = StockImageParser.BuildBatchLines(
            matches.Select(match => ((string?)(match.Row?.ShelfNo ?? match.Item.ShelfNo),
                (string?)(match.Item.Quantity < 0 ? "" : match.Item.Quantity.ToString()), "设为")),
            out var bad);
        Assert.Equal(["A-01 12 设", "B-12 3 设"], lines);
        Assert.Equal(["C-07"], bad);

        // Products not loaded yet: nothing matches, and each row says to load them first.
        Assert.All(StockImageParser.Match(items, []), match => Assert.Equal("未加载商品", match.How));
    }

    [Fact]
    public void ARowWithNoShelfWhoseNameIsOneCharacterChangesNoProduct()
    {
        List<StockRow> store =
        [
            new("", "P1", "鸡肉干 100g", "S1", "", 4, "上架"),
            new("", "P2", "鸡腿肉 200g", "S2", "", 2, "上架"),
        ];
        var match = Assert.Single(StockImageParser.Match([new ImageStockItem("", "鸡", "", 5, "增加", "鸡 5")], store));
        Assert.Null(match.Row);
        Assert.Equal("未匹配", match.How);
    }
}
