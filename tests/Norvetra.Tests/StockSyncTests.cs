/*
 * Checks that StockCrossPlatformSync.BuildPreview pairs source and target rows by shelf number,
 * breaking ties on spec. It plans stock and status changes from the source side and lists the rows
 * it could not pair as issues.
 */
namespace Norvetra.Tests;

public class StockSyncTests
{
    /// <summary>
    /// Only the name and platform vary, so the two stores differ by platform alone.
    /// </summary>
    private static Store Shop(string name, string platform) =>
        new(1, name, name + "-id", platform, "", "", "", "", "", "", "", "", null, false);

    [Fact]
    public void PreviewPairsByShelfAndPlansChangesFromTheChosenSourceAndReportsWhatCannotPair()
    {
        var meituan = Shop("城南店", "美团");
        var eleme = Shop("城南店", "饿了么");
        var rowsOf = new Dictionary<Store, List<StockRow>>
        {
            [meituan] =
            [
                new("A-01", "m1", "猫粮", "ms1", "5斤", 3, "已下架"),
                new("B-02", "m2", "狗粮 小袋", "ms2", "500g", 7, "在售"),
                new("B-02", "m3", "狗粮 大袋", "ms3", "2kg", 1, "在售"),
                new("D-04", "m4", "美团独有", "ms4", "", 2, "在售"),
            ],
            [eleme] =
            [
                new("ａ－０１ ", "e1", "猫粮", "es1", "5斤", 10, "售卖中"),
                new("B-02", "e2", "狗粮", "es2", "2KG", 4, "在售"),
                new("B-02", "e3", "狗粮", "es3", "500G", 7, "已下架"),
                new("", "e5", "没有货架号", "es5", "", 6, "在售"),
                new("E-05", "e6", "饿了么独有", "es6", "", 0, "在售"),
            ],
        };

        // 饿了么 → 美团: the 饿了么 store is read and the 美团 store is written
        var selection = new StockSyncSelection(meituan, eleme, StockSyncDirection.ElemeToMeituan, SyncStock: true, SyncStatus: true);
        // With ElemeToMeituan, the source rows are the 饿了么 store's and the target rows are the 美团
        // store's.
        var preview = StockCrossPlatformSync.BuildPreview(rowsOf[selection.SourceStore], rowsOf[selection.TargetStore], selection.SyncStock, selection.SyncStatus);

        // The count of 3 matched leaves out es5, which has no shelf number, and es6, whose shelf
        // E-05 does not exist on the target.
        Assert.Equal((5, 4, 3), (preview.SourceRows, preview.TargetRows, preview.Matched));
        // "ａ－０１ " is full-width with a trailing space, yet it pairs with "A-01", so shelf numbers
        // are normalised before comparing. Stock goes from 3 to 10, and 售卖中 versus 已下架 gives a
        // status change to on sale.
        var cat = Assert.Single(preview.Pairs, pair => pair.Source.SkuId == "es1");
        Assert.Equal(("ms1", 10L, true, true, true), (cat.Target.SkuId, cat.PlannedStock, cat.StockChange, cat.StatusChange, cat.PlannedOnSale));
        // Both sides have two B-02 rows, so spec decides: 2KG pairs with 2kg regardless of case.
        // Stock goes from 1 to 4, and both rows are on sale, so no status changes.
        var big = Assert.Single(preview.Pairs, pair => pair.Source.SkuId == "es2");
        Assert.Equal(("ms3", "货架号+规格", 4L, false), (big.Target.SkuId, big.MatchNote, big.PlannedStock, big.StatusChange));
        // 500G pairs with 500g. Stock is already 7 on both sides, so only the status changes, to
        // off sale.
        var small = Assert.Single(preview.Pairs, pair => pair.Source.SkuId == "es3");
        Assert.Equal(("ms2", false, true, false), (small.Target.SkuId, small.StockChange, small.StatusChange, small.PlannedOnSale));
        // Stock changes come from es1 (3→10) and es2 (1→4); status changes come from es1 and es3.
        Assert.Equal((2, 2), (preview.StockChanges, preview.StatusChanges));

        // Issues come in this order: source rows without a shelf, source rows whose shelf is
        // missing on the target, then target-only rows.
        Assert.Equal(
            [(StockSyncIssueKind.SourceMissingShelf, "没有货架号"), (StockSyncIssueKind.TargetMissing, "饿了么独有"), (StockSyncIssueKind.TargetOnly, "美团独有")],
            preview.Issues.Select(issue => (issue.Kind, issue.ProductName)));

        // stock only: the same pairs, no status change planned
        var stockOnly = StockCrossPlatformSync.BuildPreview(rowsOf[eleme], rowsOf[meituan], syncStock: true, syncStatus: false);
        // Turning status off keeps the same three pairs and stock changes but plans no status
        // changes.
        Assert.Equal((3, 2, 0), (stockOnly.Matched, stockOnly.StockChanges, stockOnly.StatusChanges));
    }

    [Fact]
    public void SharedShelfThatSpecCannotSettleAndUnreadableStatusAreReported()
    {
        List<StockRow> source =
        [
            new("C-03", "s1", "鱼干", "x1", "", 5, "在售"),
            new("F-06", "s2", "罐头", "x2", "", 8, "待审核"),
        ];
        List<StockRow> target =
        [
            new("C-03", "t1", "鱼干", "y1", "100g", 1, "在售"),
            new("C-03", "t2", "鱼干", "y2", "200g", 1, "在售"),
            new("F-06", "t3", "罐头", "y3", "", 2, "在售"),
        ];
        var preview = StockCrossPlatformSync.BuildPreview(source, target, syncStock: true, syncStatus: true);

        // The source C-03 row has no spec, so it cannot choose between 100g and 200g. It stays
        // unpaired and is reported as Ambiguous instead.
        var pair = Assert.Single(preview.Pairs);
        // 待审核 is not a readable status, so F-06 plans stock 2→8 but no status change, and adds a
        // SourceStatusUnknown issue.
        Assert.Equal(("y3", 8L, true, false), (pair.Target.SkuId, pair.PlannedStock, pair.StockChange, pair.StatusChange));
        Assert.Equal([StockSyncIssueKind.Ambiguous, StockSyncIssueKind.SourceStatusUnknown], preview.Issues.Select(issue => issue.Kind));
        Assert.Equal(1, preview.Ambiguous);
    }
}
