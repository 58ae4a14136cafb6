/*
 * Runs self-check cases for turning recognized text pieces from a photographed stock sheet into
 * stock rows, and for matching those rows to store stock. Each outcome goes into the shared
 * results list through Case, with a group name, a case name, a pass flag and a detail string that
 * carries the actual value. The recognition engine's availability is recorded first. Hand-built
 * word lists and item arrays then go through StockImageParser's normalizers, Parse,
 * BuildBatchLines, Match, MergeScales and NeedsSecondPass, and each result is compared with
 * literal expected values. MergeScales results are fed back into MergeScales to cover several
 * recognition rounds in a row.
 */
using System.Collections.Generic;
using System.Linq;

namespace Norvetra;

public static partial class SelfTest
{
    /// <summary>图片识别相关用例：纯函数、不起窗口、不联网，可以直接跑。</summary>
    private static void ImageStockCases(List<CaseResult> results)
    {
        // 识别引擎可用才有意义；不可用时如实记一条，后面的解析用例照旧跑。
        OcrAvailability avail = StockImageOcr.Check();
        // The availability result is only recorded as pass or fail and does not gate the cases
        // that follow; newlines in the message become spaces so the detail stays on one line.
        Case(results, "图片识别", "本机具备系统识别组件", avail.Ok, avail.Message.Replace('\n', ' '));

        // —— 纯函数 ——
        Case(results, "图片识别", "全角与分隔线被规范化",
            StockImageParser.NormalizeKey("Ａ 一 ０１") == "A-01", StockImageParser.NormalizeKey("Ａ 一 ０１"));
        // Expected: the spaces between Chinese characters, and between digits and Chinese, are all
        // removed, so "猫 粮 5 斤 装" becomes one run; the actual output is passed as the detail so a
        // mismatch shows what came back.
        Case(results, "图片识别", "中文之间的空格被去掉",
            StockImageParser.NormalizeCell("猫 粮 5 斤 装") == "猫粮5斤装",
            StockImageParser.NormalizeCell("猫 粮 5 斤 装"));

        // 数量列里「1 08」是「108」被识别时裂开的样子。
        Case(results, "图片识别", "数量容忍数字中间的空格", StockImageParser.ParseQuantity("1 08") == 108, "");
        // A unit word after the number is expected to be dropped, so "12 个" must give 12.
        Case(results, "图片识别", "数量带单位也能解析", StockImageParser.ParseQuantity("12 个") == 12, "");
        // Full-width digits must parse the same as ASCII digits, giving 12 here.
        Case(results, "图片识别", "全角数量能解析", StockImageParser.ParseQuantity("１２") == 12, "");
        // Non-numeric text must give null rather than a number, so an unread quantity is not
        // confused with a real zero count.
        Case(results, "图片识别", "不是数字时返回空", StockImageParser.ParseQuantity("猫粮") == null, "");

        // 一张清楚的纸：表头在第一行，依次为：序号、货架号、商品名称、库存。
        // 货架号被识别成「A」「一」「01」几段，这里直接按那样的串来测。
        List<ImageStockItem> rows = StockImageParser.Parse(new[]
        {
            Word("序号", 16, 12, 40, 20), Word("货架号", 90, 12, 40, 20), Word("商品名称", 220, 12, 40, 20), Word("库存", 620, 12, 40, 20),
            Word("1", 16, 62, 40, 20), Word("A", 90, 62, 40, 20), Word("一", 106, 70, 40, 20), Word("01", 120, 62, 40, 20),
            Word("猫粮", 220, 62, 40, 20), Word("5斤装", 290, 62, 40, 20), Word("12", 620, 62, 40, 20),
            Word("2", 16, 108, 40, 20), Word("B", 90, 108, 40, 20), Word("一", 106, 116, 40, 20), Word("12", 120, 108, 40, 20),
            Word("狗零食", 220, 108, 40, 20), Word("牛肉味", 300, 108, 40, 20), Word("3", 620, 108, 40, 20),
        }, out string headers);
        // The header words share y 12, and the data rows sit at y 62 and y 108; exactly two items
        // are expected, so the header row must not become data. The detail also shows the header
        // text returned through the out parameter.
        Case(results, "图片识别", "带表头时按列解析", rows.Count == 2, $"{rows.Count} 行 / {headers}");
        // The shelf code arrives as three pieces "A", "一", "01" at x 90, 106 and 120, and the
        // middle piece sits lower (y 70 against 62); they must still join into one code with the
        // dash restored. Each row check tests rows.Count first, so a short result fails the case
        // instead of throwing.
        Case(results, "图片识别", "货架号里的分隔线被还原", rows.Count > 0 && rows[0].ShelfNo == "A-01",
            rows.Count > 0 ? rows[0].ShelfNo : "");
        // The quantity must come from the piece at x 620, which is under the 库存 header, not from
        // the index "1" at x 16.
        Case(results, "图片识别", "数量列取到数字", rows.Count > 0 && rows[0].Quantity == 12,
            rows.Count > 0 ? rows[0].Quantity.ToString() : "");
        // The two name pieces at x 220 and x 290 both fall in the 商品名称 column and must be
        // concatenated with no space between them.
        Case(results, "图片识别", "商品名整列合并取出", rows.Count > 0 && rows[0].Name == "猫粮5斤装",
            rows.Count > 0 ? rows[0].Name : "");
        // The second row is checked on its own, so a result that only handles the first data row
        // still fails.
        Case(results, "图片识别", "第二行同样解析正确", rows.Count > 1 && rows[1].ShelfNo == "B-12" && rows[1].Quantity == 3,
            rows.Count > 1 ? $"{rows[1].ShelfNo}/{rows[1].Quantity}" : "");

        // 没有表头：要能识别「货架号在前、数量在后」的两列结构。
        List<ImageStockItem> noHead = StockImageParser.Parse(new[]
        {
            Word("127", 10, 10, 40, 20), Word("5", 80, 10, 40, 20),  // 货架号 + 数量
        }, out _);
        // With no header and only two numeric pieces, the left one ("127" at x 10) must become the
        // shelf number and the right one ("5" at x 80) the quantity.
        Case(results, "图片识别", "没有表头时按货架号 + 数量解析",
            noHead.Count == 1 && noHead[0].ShelfNo == "127" && noHead[0].Quantity == 5,
            noHead.Count > 0 ? $"{noHead[0].ShelfNo}/{noHead[0].Quantity}" : "0 行");

        // 三列带序号（序号、货架号、数量）：序号要被丢掉，不能当货架号。
        List<ImageStockItem> threeCol = StockImageParser.Parse(new[]
        {
            Word("1", 10, 10, 22, 20), Word("A-01", 120, 10, 40, 20), Word("10", 600, 10, 40, 20),
            Word("2", 10, 40, 22, 20), Word("A-02", 120, 40, 40, 20), Word("20", 600, 40, 40, 20),
            Word("3", 10, 70, 22, 20), Word("A-03", 120, 70, 40, 20), Word("30", 600, 70, 40, 20),
        }, out _);
        // The first column reads 1, 2, 3 down the rows; three items are expected whose shelf codes
        // come from the second column, so that running index column must be discarded rather than
        // read as the shelf code.
        Case(results, "图片识别", "没有表头时自动丢掉序号列",
            threeCol.Count == 3 && threeCol[0].ShelfNo == "A-01" && threeCol[0].Quantity == 10,
            threeCol.Count > 0 ? $"{threeCol.Count} 行 首行 {threeCol[0].ShelfNo}/{threeCol[0].Quantity}" : "0 行");

        // 数量漏识别：标 -1 留给人工补，绝不回落成序号。
        List<ImageStockItem> noQty = StockImageParser.Parse(new[]
        {
            Word("A-01", 10, 10, 40, 20), Word("猫粮 5斤装", 160, 10, 40, 20),
        }, out _);
        // There is no separate quantity piece, and the name "猫粮 5斤装" contains a 5 that must not be
        // taken; quantity must be the -1 marker that leaves the value for manual entry.
        Case(results, "图片识别", "缺数量时标成 -1 待人工补",
            noQty.Count == 1 && noQty[0].Quantity == -1, noQty.Count > 0 ? $"{noQty.Count} 行 数量={noQty[0].Quantity}" : "0 行");

        // 数量列和序号列都在：没读到数量时不能把序号当数量（两列结构）。
        List<ImageStockItem> noQty2 = StockImageParser.Parse(new[]
        {
            Word("序号", 10, 10, 40, 20), Word("货架号", 120, 10, 40, 20), Word("商品名称", 300, 10, 40, 20), Word("库存", 900, 10, 40, 20),
            Word("1", 10, 60, 22, 20), Word("A-01", 120, 60, 40, 20), Word("猫粮5斤装", 300, 60, 40, 20),
        }, out _);
        // The header defines a 库存 column at x 900, but the data row has nothing there; the index
        // "1" at x 10 must not fill the gap, so quantity stays -1.
        Case(results, "图片识别", "数量没识别到时不拿序号当数量",
            noQty2.Count == 1 && noQty2[0].ShelfNo == "A-01" && noQty2[0].Quantity == -1,
            noQty2.Count > 0 ? $"{noQty2[0].ShelfNo}/数量={noQty2[0].Quantity}" : "0 行");

        // 数量被识别引擎拆成两个字：「1 2」就是 12。
        List<ImageStockItem> splitQty = StockImageParser.Parse(new[]
        {
            Word("序号", 10, 10, 40, 20), Word("货架号", 120, 10, 40, 20), Word("商品名称", 300, 10, 40, 20), Word("库存", 900, 10, 40, 20),
            Word("1", 10, 60, 22, 20), Word("A-01", 120, 60, 40, 20), Word("猫粮5斤装", 300, 60, 40, 20),
            Word("1", 900, 60, 9, 20), Word("2", 910, 60, 9, 20),  // 数量被拆成「1 2」
        }, out _);
        // Two narrow pieces, "1" at x 900 and "2" at x 910 (each 9 wide), sit side by side in the
        // quantity column and must be read as the single value 12.
        Case(results, "图片识别", "数量被拆成两个字也能拼回两位数",
            splitQty.Count == 1 && splitQty[0].Quantity == 12, splitQty.Count > 0 ? $"{splitQty[0].Quantity}" : "0 行");

        // 批量框的拼接：数量为空的行被挑出来，不产生坏命令。
        List<string> lines = StockImageParser.BuildBatchLines(new[]
        {
            ("A-01", "5", "增加"),
            ("B-12", "3", "减少"),
            ("C-07", "20", "设为"),
            ("D-103", "", "增加"),     // 数量没识别到，挑出
            ("E-2001", "abc", "增加"),  // 数量不是数字，挑出
        }, out List<string> skipped);
        // Each tuple is shelf code, quantity text and action. The expected output shows 增加 adding
        // a "+" prefix, 减少 a "-" prefix, and 设为 keeping the bare number with a trailing " 设". For
        // example ("B-12", "3", "减少") gives "B-12 -3".
        Case(results, "图片识别", "勾选行拼成批量框格式",
            lines.Count == 3 && lines[0] == "A-01 +5" && lines[1] == "B-12 -3" && lines[2] == "C-07 20 设",
            string.Join(" | ", lines));
        // Rows whose quantity is empty or not a number are left out of the lines, and their shelf
        // codes come back through the skipped list; two are expected here.
        Case(results, "图片识别", "数量空或非数字的行被挑出来",
            skipped.Count == 2 && skipped.Contains("D-103") && skipped.Contains("E-2001"),
            string.Join("、", skipped));

        // 表头被认错时按列位置取货架号，而不是白费劲连表头都不要。
        List<ImageStockItem> badHead = StockImageParser.Parse(new[]
        {
            Word("序号", 10, 10, 40, 20), Word("贝木", 120, 10, 40, 20), Word("商品名称", 300, 10, 40, 20), Word("库存", 900, 10, 40, 20),
            Word("1", 10, 60, 22, 20), Word("A一01", 120, 60, 40, 20), Word("猫粮5斤装", 300, 60, 40, 20),
        }, out _);
        // The shelf header is misread as "贝木", so no header names that column. The item must still
        // take its shelf code from the piece at x 120, which lines up with that header's position,
        // and "A一01" must be normalized to A-01.
        Case(results, "图片识别", "表头被认错时按位置兜底出货架号",
            badHead.Count == 1 && badHead[0].ShelfNo == "A-01",
            badHead.Count > 0 ? badHead[0].ShelfNo : "0 行");

        // —— 列表样式（每行带标签）——
        // 同一行同时带着货架号、数量与商品名，只能按「标签 + 数值」的配对抠出对应的值：
        //   「货架号：」 A670
        //   「数量：」 1
        //   「商品名称：」 顽皮幼年期全价猫粮500g
        // 货架号后面跟着的图标被识别成「0」，不该并进货架号。
        List<ImageStockItem> listStyle = StockImageParser.Parse(new[]
        {
            Word("货架号：", 25, 22, 47, 14), Word("A670", 93, 22, 36, 13), Word("0", 139, 22, 13, 11),
            Word("数量：", 232, 22, 33, 14), Word("1", 287, 22, 5, 11),
            Word("商品名称：", 349, 22, 61, 14), Word("艾尔Aier", 431, 22, 54, 13), Word("牛肉鲑鱼全价猫粮500g", 487, 22, 130, 13),
            Word("货架号：", 25, 71, 47, 14), Word("A686", 93, 72, 36, 13), Word("0", 139, 72, 13, 11),
            Word("数量：", 232, 71, 33, 14), Word("1", 287, 72, 5, 11),
            Word("商品名称：", 349, 71, 61, 14), Word("顽皮幼年期全价猫粮500g", 431, 71, 150, 13),
        }, out string labelHeaders);
        // In this label-value layout, each row holds 货架号：, 数量： and 商品名称： labels followed by their
        // values on one line, at y about 22 and 71; two items are expected.
        Case(results, "图片识别", "列表样式（每行带标签）解析出全部行", listStyle.Count == 2,
            $"{listStyle.Count} 行 / {labelHeaders}");
        // The "0" at x 139, just right of each shelf code, is an icon read as text; the expected
        // codes A670,A686 show that it must not be appended.
        Case(results, "图片识别", "列表样式货架号两行全对（图标「0」不并进来）",
            string.Join(",", listStyle.Select(line => line.ShelfNo)) == "A670,A686",
            string.Join(",", listStyle.Select(line => line.ShelfNo)));
        // The name must be the text after the 商品名称： label, without the label itself; in the first
        // row two pieces follow the label.
        Case(results, "图片识别", "列表样式商品名去掉「商品名称：」标签",
            listStyle.Count == 2 && listStyle[1].Name == "顽皮幼年期全价猫粮500g",
            listStyle.Count > 1 ? listStyle[1].Name : "0 行");
        // Each quantity must be the value right after 数量：, the narrow "1" at x 287.
        Case(results, "图片识别", "列表样式数量两行都取到 1",
            string.Join(",", listStyle.Select(line => line.Quantity)) == "1,1",
            string.Join(",", listStyle.Select(line => line.Quantity)));

        // —— 匹配器 ——
        List<StockRow> rows2 = new()
        {
            new StockRow("A-01", "P1001", "猫粮 5斤装 全阶段", "S1", "5斤", 12, "上架", ""),
            new StockRow("B-12", "P1002", "狗零食 牛肉味 100g", "S2", "100g", 3, "上架", ""),
        };
        // Each ImageStockItem in these matcher cases fills only one identifying field, so the How
        // string shows which field produced the match against the two store rows.
        List<ImageStockMatch> m1 = StockImageParser.Match(
            new[] { new ImageStockItem("A-01", "", "", 5, "", "", "", "", "") }, rows2);
        // Shelf code A-01 equals the first store row's code exactly, so How must be 货架号 and the
        // SKU S1.
        Case(results, "图片识别", "按货架号匹配", m1.Count == 1 && m1[0].How == "货架号" && m1[0].Row?.SkuId == "S1",
            m1[0].How);

        List<ImageStockMatch> m2 = StockImageParser.Match(
            new[] { new ImageStockItem("", "", "P1002", 5, "", "", "", "", "") }, rows2);
        // Only the product ID P1002 is set, and it must select the second row, S2.
        Case(results, "图片识别", "按商品ID匹配", m2.Count == 1 && m2[0].How == "商品ID" && m2[0].Row?.SkuId == "S2",
            m2[0].How);

        List<ImageStockMatch> m3 = StockImageParser.Match(
            new[] { new ImageStockItem("", "狗零食牛肉味100g", "", 5, "", "", "", "", "") }, rows2);
        // The spaceless name must match the store name "狗零食 牛肉味 100g", so spaces are ignored in
        // this comparison.
        Case(results, "图片识别", "按商品名匹配（忽略空格）", m3.Count == 1 && m3[0].How == "商品名",
            m3[0].How);

        List<ImageStockMatch> m4 = StockImageParser.Match(
            new[] { new ImageStockItem("Z-99", "", "", 5, "", "", "", "", "") }, rows2);
        // An unknown code still yields one match entry, with a null Row and How 未匹配, rather than
        // an empty list.
        Case(results, "图片识别", "匹配不到时标未匹配", m4.Count == 1 && m4[0].Row == null && m4[0].How == "未匹配",
            m4[0].How);

        // 商品还没加载时不要多报「没有这个货架号」——应先提示去加载。
        List<ImageStockMatch> m5 = StockImageParser.Match(
            new[] { new ImageStockItem("Z-99", "", "", 5, "", "", "", "", "") }, System.Array.Empty<StockRow>());
        // With an empty store list, How must be 未加载商品 instead of 未匹配, which tells the user to load
        // products rather than reporting the code as absent.
        Case(results, "图片识别", "没加载商品时提示先加载", m5[0].How == "未加载商品", m5[0].How);

        // —— 真实照片：从这张清单出来的

        List<ImageStockItem> items = StockImageParser.Parse(RealSheetWords(), out string layout);
        // RealSheetWords supplies the word pieces of a full photographed sheet; the layout
        // description from the out parameter goes into the detail.
        Case(results, "图片识别", "真实照片解析出 12 行", items.Count == 12, $"{items.Count} 行 / {layout}");

        // Joining the codes into one string lets a single comparison check every code and the row
        // order at once.
        string codes = string.Join(",", items.Select(line => line.ShelfNo));
        // The two empty entries between commas are the rows read without a shelf code; their
        // positions must follow the sheet order.
        Case(results, "图片识别", "真实照片货架号全对",
            codes == "A564,A681,A682,,A712,A726,A741,,A744,C045,C138,C153", codes);

        // Quantities are joined through ToString, so an unread value appears as "-1" in the
        // string.
        string counts = string.Join(",", items.Select(line => line.Quantity));
        // Only the eleventh item (index 10) may carry -1; all others must read 1.
        Case(results, "图片识别", "真实照片数量全对（1 行待补）", counts == "1,1,1,1,1,1,1,1,1,1,-1,1", counts);

        // 两行的名称各自折行了，折下来的半截得并回同一行。
        Case(results, "图片识别", "名称折行并回同一行",
            items.Count == 12 && items[1].Name.Contains("鲜封包金枪鱼小银鱼配方"), items.Count > 1 ? items[1].Name : "0 行");

        // 标题与表头都在上面，一行也不能混进数据里。
        Case(results, "图片识别", "标题与表头没被当成数据行",
            items.All(line => !line.Name.Contains("补货清单") && !line.Name.Contains("规格") && !line.Name.Contains("单位")),
            items.Count > 0 ? items[0].Name : "0 行");

        // 门店地址与电话在底部，不能把电话号码认成货架号。
        Case(results, "图片识别", "地址行与电话行被过滤",
            items.All(line => !line.Name.Contains("广西") && !line.Name.Contains("陈大伟") && !line.ShelfNo.Contains("13900001111")), "");

        // The spec column value of the first item must land in Spec.
        Case(results, "图片识别", "规格列取到数值", items.Count > 0 && items[0].Spec == "85g",
            items.Count > 0 ? items[0].Spec : "");
        // The barcode column of the first item must land in Barcode, which the barcode matching
        // case further down relies on.
        Case(results, "图片识别", "条码列取到条码", items.Count > 0 && items[0].Barcode == "6975723900453",
            items.Count > 0 ? items[0].Barcode : "");
        // The ninth item (index 8) must read A744 after trailing noise is stripped; the Count
        // guard keeps a short result from throwing.
        Case(results, "图片识别", "编号尾部噪声被去掉", items.Count > 8 && items[8].ShelfNo == "A744",
            items.Count > 8 ? items[8].ShelfNo : "行数不够");
        // Rows without a shelf code must be kept rather than dropped, so Match can still try other
        // fields for them; exactly two are expected.
        Case(results, "图片识别", "没有编号的行也保留下来等匹配", items.Count(line => line.ShelfNo.Length == 0) == 2,
            string.Join("/", items.Where(line => line.ShelfNo.Length == 0).Select(line => line.Name)));

        // 端到端：抠出来的行能按编号对回门店的商品。
        List<StockRow> storeRows = new()
        {
            new StockRow("A564", "P9001", "冒险与它 冻干蛋黄丁 85g", "S9001", "85g", 4, "上架", "6975723900453"),
            new StockRow("A681", "P9002", "顽皮 鲜封包 金枪鱼小银鱼配方 80g", "S9002", "80g", 9, "上架", "6927749802761"),
        };
        // Only the first match's How is checked. The second case checks just the SKU, so either
        // field may produce that match.
        List<ImageStockMatch> matched = StockImageParser.Match(items, storeRows);
        Case(results, "图片识别", "真实照片按货架号匹配",
            matched.Count > 0 && matched[0].Row?.SkuId == "S9001" && matched[0].How == "货架号",
            matched.Count > 0 ? matched[0].How : "0 行");
        Case(results, "图片识别", "真实照片按商品名兜底匹配",
            matched.Count > 1 && matched[1].Row?.SkuId == "S9002", matched.Count > 1 ? matched[1].How : "0 行");

        // 商品名带着识别出来的噪声也能对上。
        List<ImageStockMatch> noisy = StockImageParser.Match(
            new[] { items[0] },
            new[] { new StockRow("", "P9101", "冒险与它 冻干蛋黄丁 85g", "S9101", "85g", 4, "上架", "") });
        // The store row's shelf code and barcode are empty, so the noisy name recognized for item
        // 0 must be what reaches S9101.
        Case(results, "图片识别", "商品名带识别噪声也能匹配", noisy[0].Row?.SkuId == "S9101",
            noisy[0].How + " " + noisy[0].Row?.ProductName);

        List<ImageStockMatch> byCode = StockImageParser.Match(
            new[] { new ImageStockItem("", "", "", 2, "", "", "", "", "6975723900453") }, storeRows);
        // Only the barcode is set; How must be 条码 and the match the first store row.
        Case(results, "图片识别", "按条码匹配", byCode[0].How == "条码" && byCode[0].Row?.SkuId == "S9001", byCode[0].How);

        // 商品名能同时对上两件时，碰巧多靠一个字的归属不算认出来，交还给确认。
        List<ImageStockMatch> ambiguous = StockImageParser.Match(
            new[] { new ImageStockItem("", "猫粮5斤装", "", 2, "", "", "", "", "") },
            new[] { new StockRow("A1", "P1", "猫粮5斤装大包", "S1", "5斤", 1, "上架", ""),
                    new StockRow("A2", "P2", "猫粮5斤装礼盒", "S2", "5斤", 1, "上架", "") });
        // The query name is contained in both store names, so neither may win; Row must be null
        // and How 未匹配, and the Note goes into the detail.
        Case(results, "图片识别", "相似商品分不出高下时不硬猜", ambiguous[0].Row == null && ambiguous[0].How == "未匹配",
            ambiguous[0].Note);

        // 真实样本：货架号「A686」读成了「A6860」（尾部多一个噪声字）。
        List<StockRow> nearMissRows = new()
        {
            new StockRow("A670", "P2001", "艾尔Aier 牛肉鲑鱼全价猫粮500g", "S2001", "500g", 1, "上架", ""),
            new StockRow("A686", "P2002", "顽皮 幼年期全价猫粮500g", "S2002", "500g", 1, "上架", ""),
            new StockRow("A680", "P2003", "顽皮 全价猫粮500g", "S2003", "500g", 1, "上架", ""),
        };
        List<ImageStockMatch> nm1 = StockImageParser.Match(
            new[] { new ImageStockItem("A6860", "顽皮幼年期全价猫粮500g", "", 1, "", "", "", "", "") }, nearMissRows);
        // A6860 is one extra character away from A686, but also from A680 (drop the middle 6); the
        // item's name 顽皮幼年期全价猫粮500g is what must single out S2002 with How 货架号(疑似).
        Case(results, "图片识别", "货架号尾部多一字时按疑似对上",
            nm1[0].How == "货架号(疑似)" && nm1[0].Row?.SkuId == "S2002", nm1[0].How + " " + nm1[0].Row?.SkuId);

        // 真实样本：货架号「A670」读成了「670」。
        List<ImageStockMatch> nm2 = StockImageParser.Match(
            new[] { new ImageStockItem("670", "艾尔Aier牛肉鲑鱼全价猫粮500g", "", 1, "", "", "", "", "") }, nearMissRows);
        // "670" lacks its leading letter and fits only A670 among the three rows, so S2001 is
        // expected as 疑似.
        Case(results, "图片识别", "货架号开头少一字时按疑似对上",
            nm2[0].How == "货架号(疑似)" && nm2[0].Row?.SkuId == "S2001", nm2[0].How + " " + nm2[0].Row?.SkuId);

        List<ImageStockMatch> nm3 = StockImageParser.Match(
            new[] { new ImageStockItem("A68O", "", "", 1, "", "", "", "", "") }, nearMissRows);
        // A68O ends in the letter O; reading it as zero gives A680, S2003, without any name to
        // help.
        Case(results, "图片识别", "形近字符（O/0）按疑似对上",
            nm3[0].How == "货架号(疑似)" && nm3[0].Row?.SkuId == "S2003", nm3[0].How);

        // 疑似命中多于一个时不猜，留给人工改货架号框。
        List<ImageStockMatch> nm4 = StockImageParser.Match(
            new[] { new ImageStockItem("670", "", "", 1, "", "", "", "", "") },
            new[] { new StockRow("A670", "P3001", "甲商品", "S3001", "", 1, "上架", ""),
                    new StockRow("B670", "P3002", "乙商品", "S3002", "", 1, "上架", "") });
        // "670" fits A670 and B670 equally well, so Row must stay null with How 未匹配.
        Case(results, "图片识别", "疑似对不上唯一时宁可不猜", nm4[0].Row == null && nm4[0].How == "未匹配", nm4[0].How);

        // 真实样本：货架号「A741」读成了「A747」。同长度只差一个字、商品名相符，按疑似对上。
        List<StockRow> similar = new()
        {
            new StockRow("A741", "P4001", "网易严选宠物零食肉满多猫条鸡肉味", "S4001", "60g", 1, "上架", ""),
            new StockRow("A766", "P4002", "麦斯蒂鲜肉包90g猫咪湿粮 鸡肉-90g", "S4002", "90g", 1, "上架", ""),
        };
        List<ImageStockMatch> co1 = StockImageParser.Match(
            new[] { new ImageStockItem("A747", "网易严选宠物零食肉满多猫条鸡肉味", "", 1, "", "", "", "", "") }, similar);
        // A747 and A741 have the same length and differ only in the last character, while A766
        // differs in two; the item's name equals S4001's name, which is expected to settle it.
        Case(results, "图片识别", "货架号同长度只差一个字时按疑似对上",
            co1[0].How == "货架号(疑似)" && co1[0].Row?.SkuId == "S4001", co1[0].How + " " + co1[0].Row?.SkuId);

        // 备选编号与门店一致时直接按备选对上，不再降为疑似提醒。
        List<ImageStockMatch> co3 = StockImageParser.Match(
            new[] { new ImageStockItem("ABC", "", "", 1, "", "", "", "", "") { ShelfAlt = "A741" } }, similar);
        // ShelfAlt is set through an object initializer. The primary code "ABC" fits nothing, and
        // the alternate A741 matches exactly, so How must be 货架号(备选).
        Case(results, "图片识别", "备选编号与门店一致时直接按备选对上",
            co3[0].How == "货架号(备选)" && co3[0].Row?.SkuId == "S4001", co3[0].How + " " + co3[0].Note);

        // 备选编号也差一字、且商品名相符：按备选疑似对上，而不是当成识别混乱丢掉。
        List<ImageStockMatch> dup = StockImageParser.Match(
            new[] { new ImageStockItem("A5", "皮宠物零食犬用斯含鸡肉牛肝罐", "", 1, "", "", "", "", "") { ShelfAlt = "685" } },
            new[] { new StockRow("A685", "P5001", "wanpy顽皮 宠物零食犬用慕斯含鸡肉牛肝配方95g（", "S5001", "95g", 1, "上架", "") });
        // Neither code matches exactly: "685" is A685 without its leading letter, and the name
        // shares fragments with the store name; 疑似 with S5001 is expected.
        Case(results, "图片识别", "备选编号差一点时按疑似对上",
            dup[0].How == "货架号(疑似)" && dup[0].Row?.SkuId == "S5001", dup[0].How + " " + dup[0].Row?.SkuId);

        // 保守边界：门店编号正相符时不看备选，照旧按货架号对上。
        List<ImageStockMatch> co5 = StockImageParser.Match(
            new[] { new ImageStockItem("A741", "", "", 1, "", "", "", "", "") { ShelfAlt = "ABC" } }, similar);
        // Primary A741 matches exactly, so ShelfAlt "ABC" must be ignored and How stays plain 货架号.
        Case(results, "图片识别", "主编号直接对上时不看备选", co5[0].How == "货架号" && co5[0].Row?.SkuId == "S4001",
            co5[0].How);

        // 编号对上了，但出货端商品名与门店完全不像：降为疑似，提醒核对货架号。
        List<StockRow> nameMismatchRows = new()
        {
            new StockRow("A747", "P6001", "WANPY全价犬粮牛肉味1.5kg/袋", "S6001", "1.5kg", 2, "上架", ""),
            new StockRow("A741", "P6002", "网易严选宠物零食肉满多猫条鸡肉味60g/袋", "S6002", "60g", 2, "上架", ""),
        };
        List<ImageStockMatch> co6 = StockImageParser.Match(
            new[] { new ImageStockItem("A747", "网易严选宠物零食肉满多猫条鸡肉味", "", 1, "", "", "", "", "") }, nameMismatchRows);
        // A747 matches S6001 exactly, but the item's name is S6002's product. The expected result
        // keeps S6001 rather than switching by name, and downgrades How to 疑似, with the Note
        // shown.
        Case(results, "图片识别", "货架号对上但商品名完全不像时降为疑似提醒",
            co6[0].How == "货架号(疑似)" && co6[0].Row?.SkuId == "S6001", co6[0].How + " " + co6[0].Note);

        // 反向：出货端商品名与门店对得上时不报警。
        List<ImageStockMatch> co7 = StockImageParser.Match(
            new[] { new ImageStockItem("A747", "WANPY 全价犬粮 牛肉味 1.5kg", "", 1, "", "", "", "", "") }, nameMismatchRows);
        // Same code, and a name equal to S6001's apart from spaces and the "/袋" suffix; How must
        // stay 货架号.
        Case(results, "图片识别", "货架号与商品名都对上时不报警", co7[0].How == "货架号", co7[0].How);

        // 门店标题很啰嗦（「喵三餐 主食餐包营养湿粮猫主食肉肉餐包猫饭成猫幼猫软罐头猫粮 40g/袋」）、
        // 出货端是同款的简洁写法（「喵三餐全价主食餐包鸡肉配方」），编号对上了就是同款，不该降为疑似提醒。
        List<StockRow> dupStock = new()
        {
            new StockRow("A790", "P7001", "喵三餐 主食餐包营养湿粮猫主食肉肉餐包猫饭成猫幼猫软罐头猫粮 40g/袋", "S7001", "40g", 1, "上架", "")
        };
        List<ImageStockMatch> dup1 = StockImageParser.Match(
            new[] { new ImageStockItem("A790", "喵三餐全价主食餐包鸡肉配方", "", 1, "", "", "", "", "") }, dupStock);
        // Shared fragments such as 喵三餐 and 主食餐包 must be enough to keep How at 货架号, even though the
        // store title is much longer.
        Case(results, "图片识别", "门店标题更啰嗦但同款商品不报警", dup1[0].How == "货架号", dup1[0].How);

        // 反向边界：门店与出货端只共有「全价」「500g」这类通用片段、其实不是同款。
        // 这时仍应提醒核对，不会被上一条的收紧「错放过」。
        List<StockRow> diffStock = new()
        {
            new StockRow("A673", "P7002", "澳丽得 -狗粮全价全期粮犬粮-500g/袋", "S7002", "500g", 1, "上架", "")
        };
        List<ImageStockMatch> dup2 = StockImageParser.Match(
            new[] { new ImageStockItem("A673", "雷米高潤胃全价大海洋鱼50", "", 1, "", "", "", "", "") }, diffStock);
        // Only generic fragments such as 全价 are shared, so How must still be 疑似. Together with the
        // previous case, this bounds how loose the name comparison may be.
        Case(results, "图片识别", "只对上「全价 / 500g」这类通用片段时仍提醒核对", dup2[0].How == "货架号(疑似)", dup2[0].How);

        // 上一行残留的字「1」落在下一行数量的位置附近，不能和本行的数量并成 11。
        List<ImageStockItem> noqty = StockImageParser.Parse(new[]
        {
            // 上一行残留的「1」，位置略高于本行
            Word("1", 300, 60, 6, 11),
            // 本行：货架号、商品名与数量「1」
            Word("C043", 100, 68, 34, 14), Word("纸尿裤", 160, 68, 60, 14), Word("1", 300, 68, 6, 13),
            // 另一笔整行识别正常
            Word("A673", 100, 140, 34, 14), Word("猫粮", 160, 140, 40, 14), Word("1", 300, 140, 6, 13),
        }, out _);
        // A stray "1" at y 60 sits just above the row at y 68 and at the same x 300; the first
        // item's quantity must be 1, not 11.
        Case(results, "图片识别", "数量只认本行（上一行残字不会并成 11）",
            noqty.Count >= 2 && noqty[0].Quantity == 1, $"行数={noqty.Count} 第一行数量={noqty[0].Quantity}");

        // —— 多轮识别的坐标合并 ——
        // 后一轮按纵坐标对齐到首轮的行上，补齐缺失的编号与数量；首轮没有的行只在带编号时才补录，
        // 已有的编号不被覆盖。
        List<ImageStockItem> first = new()
        {
            new ImageStockItem("", "纽粹臣一鲜食包牛肉南瓜一90g", "", 1, "", "", "", "", "") { CenterY = 100 },
            new ImageStockItem("A709", "", "", 1, "", "", "", "", "") { CenterY = 150 },
            new ImageStockItem("", "顽皮幼年期全价猫粮500g", "", -1, "", "", "", "", "") { CenterY = 200 },
        };
        // The second-round items are deliberately out of CenterY order, and one of them (CenterY
        // 300) has no shelf code.
        List<ImageStockItem> second = new()
        {
            new ImageStockItem("", "噪声行", "", 1, "", "", "", "", "") { CenterY = 300 },
            new ImageStockItem("A706", "纽粹臣-鲜食包牛肉南瓜-90g", "", 1, "", "", "", "", "") { CenterY = 102 },
            new ImageStockItem("A863", "忄位", "", 1, "", "", "", "", "") { CenterY = 60 },
            new ImageStockItem("", "", "", 7, "", "", "", "", "") { CenterY = 205 },
            new ImageStockItem("A5", "噪声", "", 1, "", "", "", "", "") { CenterY = 152 },
        };
        // MergeScales takes the earlier rounds' items and the new round's items, and returns the
        // merged list plus a note through the out parameter.
        List<ImageStockItem> merged = StockImageParser.MergeScales(first, second, out string mergeNote);
        // A863 at CenterY 60 has no first-round row nearby and carries a shelf code, so it is
        // added. Four items are expected, with A863 first, which means the merged list comes out
        // in CenterY order.
        Case(results, "图片识别", "二次识别补回首轮没有的行（带编号才补）",
            merged.Count == 4 && merged[0].ShelfNo == "A863",
            $"{merged.Count} 行 / {string.Join(",", merged.Select(line => line.ShelfNo))}");
        // A706 at 102 aligns with the first-round row at 100, which had no code, and fills it in.
        Case(results, "图片识别", "二次识别补齐缺失编号（坐标对齐）", merged[1].ShelfNo == "A706", merged[1].ShelfNo);
        // A5 at 152 aligns with A709 at 150; A709 already had a code, so it stays.
        Case(results, "图片识别", "二次识别不覆盖已有的编号", merged[2].ShelfNo == "A709", merged[2].ShelfNo);
        // The quantity 7 at 205 fills the -1 of the row at 200.
        Case(results, "图片识别", "二次识别补齐缺失数量", merged[3].Quantity == 7, merged[3].Quantity.ToString());
        // The item at 300 has no shelf code and no first-round neighbour, so it must not be added;
        // the merge note is shown as the detail.
        Case(results, "图片识别", "无编号的噪声行不会被补录", merged.All(line => !line.Name.Contains("噪声行")), mergeNote);

        // 多轮识别的同一笔常读成两个写法：首轮的编号保留，后一轮的另一个写法留作备选。
        List<ImageStockItem> second2 = StockImageParser.MergeScales(
            new System.Collections.Generic.List<ImageStockItem>
            {
                new ImageStockItem("A747", "网易严选宠物零食肉满多猫条鸡肉味", "", 1, "", "", "", "", "") { CenterY = 100 },
            },
            new[]
            {
                new ImageStockItem("A741", "网易严选宠物零食肉满多猫条鸡肉味", "", 1, "", "", "", "", "") { CenterY = 101 },
            },
            out string altNote);
        // Rows at CenterY 100 and 101 align but carry different codes; the first round's A747 is
        // kept, and A741 moves to ShelfAlt.
        Case(results, "图片识别", "多轮识别读到另一个编号写法时留作备选",
            second2[0].ShelfNo == "A747" && second2[0].ShelfAlt == "A741",
            second2[0].ShelfNo + "/" + second2[0].ShelfAlt + " " + altNote);

        // The merged result is passed back in as the earlier rounds, which is how several rounds
        // chain.
        List<ImageStockItem> third2 = StockImageParser.MergeScales(
            second2, new[]
            {
                new ImageStockItem("A999", "", "", 2, "", "", "", "", "") { CenterY = 99 },
            },
            out _);
        // A999 at 99 aligns with the same row, but ShelfAlt must stay A741 and the quantity stay 1
        // rather than become 2.
        Case(results, "图片识别", "备选只留第一个、数量不被后续轮覆盖",
            third2[0].ShelfAlt == "A741" && third2[0].Quantity == 1, third2[0].ShelfAlt + " " + third2[0].Quantity);

        // 多轮兜底：编号与数量分别由不同轮次补上，逐轮合并后两样都齐。
        List<ImageStockItem> sparse = new()
        {
            new ImageStockItem("", "喵三餐全价主食餐包鸡肉配方", "", -1, "", "", "", "", "") { CenterY = 100 },
        };
        // The retry round supplies the code but still has no quantity (-1).
        List<ImageStockItem> retry = new()
        {
            new ImageStockItem("A790", "喵三餐全价主食餐包鸡肉配方", "", -1, "", "", "", "", "") { CenterY = 102 },
        };
        // After this round the row has A790 and quantity -1.
        List<ImageStockItem> afterSecond = StockImageParser.MergeScales(sparse, retry, out _);
        // The third round carries only the quantity 5, at CenterY 101, aligning with the row at
        // 100.
        List<ImageStockItem> afterThird = StockImageParser.MergeScales(
            afterSecond, new[]
            {
                new ImageStockItem("", "", "", 5, "", "", "", "", "") { CenterY = 101 },
            },
            out _);
        // Code and quantity come from different rounds, and both must be present at the end.
        Case(results, "图片识别", "多轮兜底逐轮补齐编号与数量",
            afterThird[0].ShelfNo == "A790" && afterThird[0].Quantity == 5,
            afterThird[0].ShelfNo + " " + afterThird[0].Quantity);

        // 触发条件：首轮齐了就不跑后续轮次；首轮一个货架号都没有就得跑。
        List<ImageStockItem> complete = new()
        {
            new ImageStockItem("A1", "甲", "", 1, "", "", "", "", ""),
            new ImageStockItem("A2", "乙", "", 1, "", "", "", "", ""),
        };
        // False is expected when every item has a code and a quantity, and true when none has a
        // code and all quantities are -1; mixed cases are not exercised here.
        Case(results, "图片识别", "首轮齐全时不需要兜底识别",
            !StockImageParser.NeedsSecondPass(complete)
            && StockImageParser.NeedsSecondPass(new[]
                {
                    new ImageStockItem("", "甲", "", -1, "", "", "", "", ""),
                    new ImageStockItem("", "乙", "", -1, "", "", "", "", ""),
                }),
            "触发条件");
    }
}
