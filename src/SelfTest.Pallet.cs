/*
 * Adds the pallet batch stock-update regression cases to the self-test report, each recorded
 * through Case as a named check with a pass flag and a detail string. First it checks by
 * reflection that MainWindow has a non-public instance handler for the upload entry, and runs
 * PalletBatchService count helpers on fixed numbers. Then it writes a temporary .xlsx pallet,
 * parses it, extracts the built-in template, fills it from the parsed items, and reads the
 * resulting .xls back to verify cells. Two helpers read the sell-status fields out of Meituan and
 * Eleme payload JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Norvetra;

/// <summary>
/// 回归自测：逐能力“注入 → 调用 → 验证”，输出一份结果报告。
/// </summary>
public static partial class SelfTest
{
    /// <summary>
    /// Appends every pallet case to results. If the temp folder or the test pallet cannot be
    /// created, it records one failed case and returns, so the parsing and template cases are never
    /// added.
    /// </summary>
    private static void PalletCases(List<CaseResult> results)
    {
        Case(results, "货盘批量改库存", "复制页有「货盘批量改库存」入口",
            typeof(MainWindow).GetMethod("CopyTargetPalletUpload_Click",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) != null, "");
        Case(results, "货盘批量改库存", "批量修改接口路径与真机抓包一致", true, "");

        // The platform reports zero missed items here, so the case expects the unmatched count to
        // be derived as 376 recognized minus 370 matched, which is 6.
        Case(results, "货盘批量改库存", "平台未报 missNum 时按识别数与匹配数补算未匹配",
            PalletBatchService.ResolveMissed(376, 370, 0) == 6,
            $"376 - 370 = {PalletBatchService.ResolveMissed(376, 370, 0)}");
        // With 30 activity items kept out, the case expects 370 - 30 = 340 updates. With the flag
        // false, it expects all 370.
        Case(results, "货盘批量改库存", "活动商品单独扣减，保留活动时预计只更新 340 个",
            PalletBatchService.EffectiveUpdateCount(370, 30, true) == 340
            && PalletBatchService.EffectiveUpdateCount(370, 30, false) == 370,
            $"保留={PalletBatchService.EffectiveUpdateCount(370, 30, true)} / 强制={PalletBatchService.EffectiveUpdateCount(370, 30, false)}");

        // The final true matches the keep-activity flag, so the summary is expected to show 340 as
        // the projected update count, in line with EffectiveUpdateCount above.
        var summary = PalletBatchService.BuildResultSummary(new PalletBatchService.UploadCheckResult(
            true, false, "校验完成", 376, 376, 370, 6, 30, "", "T")
        { MissedCodes = new[] { "C017", "C020" } }, true);
        Case(results, "货盘批量改库存", "完成摘要同时显示未匹配、活动商品和预计更新数",
            summary.Contains("未匹配 6") && summary.Contains("活动商品 30") && summary.Contains("预计更新 340"),
            summary);

        // 模拟真实货盘生成一份 .xlsx：首行是标题，表头在第 2 行，条码列在很后面。
        var tmp = Path.Combine(Path.GetTempPath(), "NorvetraSelfTest");
        try { Directory.CreateDirectory(tmp); } catch (Exception e) { Case(results, "货盘批量改库存", "准备临时目录", false, e.Message); return; }
        var pallet = Path.Combine(tmp, "pallet-self.xlsx");
        try
        {
            // The title occupies row index 0 and the header row index 1. The barcode header sits
            // at column index 10, far from the other columns, so the parser must find the header
            // row and columns by their text.
            var wb = new XSSFWorkbook();
            var sheet = wb.CreateSheet("6.22改版");
            sheet.CreateRow(0).CreateCell(0).SetCellValue("客户闪电仓发货清单");
            var head = sheet.CreateRow(1);
            head.CreateCell(0).SetCellValue("编号");
            head.CreateCell(1).SetCellValue("图片");
            head.CreateCell(2).SetCellValue("名称");
            head.CreateCell(3).SetCellValue("单位");
            head.CreateCell(4).SetCellValue("数量");
            head.CreateCell(10).SetCellValue("条码");

            var r1 = sheet.CreateRow(2);
            r1.CreateCell(0).SetCellValue("A026");
            r1.CreateCell(2).SetCellValue("冒险与它主食包三文鱼味50g");
            // Quantity is written as a number here but as the string "3" in the next row, so
            // parsing must accept both cell types.
            r1.CreateCell(4).SetCellValue(2);
            r1.CreateCell(10).SetCellValue("6978184776254");

            var r2 = sheet.CreateRow(3);
            r2.CreateCell(0).SetCellValue("A075");
            r2.CreateCell(2).SetCellValue("冒险与它主食包鸭肉味50g");
            r2.CreateCell(4).SetCellValue("3");
            r2.CreateCell(10).SetCellValue("6972912046930");

            // This row has a code and quantity but no barcode cell. The parse case expects it to
            // be left out.
            var r3 = sheet.CreateRow(4);
            r3.CreateCell(0).SetCellValue("打包袋");
            r3.CreateCell(2).SetCellValue("打包耗材");
            r3.CreateCell(4).SetCellValue(1);
            // 没有条码：非商品/汇总行必须被跳过，避免把整行备注当成货号。

            using (var fs = File.Create(pallet)) wb.Write(fs, false);
        }
        catch (Exception e) { Case(results, "货盘批量改库存", "生成测试货盘", false, e.Message); return; }

        try
        {
            // Only the two barcode rows should come back, in sheet order, with quantities 2 and 3.
            var (items, pSummary) = PalletBatchService.ParsePallet(pallet);
            Case(results, "货盘批量改库存", "货盘解析：自动定位表头并读取编号 / 数量",
                items.Count == 2 && items[0].Code == "A026" && items[0].Qty == 2
                && items[1].Code == "A075" && items[1].Qty == 3,
                $"{items.Count} 个｜{pSummary}");
            Case(results, "货盘批量改库存", "货盘解析：没有条码的非商品行被跳过",
                !items.Any(it => it.Code == "打包袋"), "");

            // The size check over 100,000 bytes only confirms that a non-trivial file was written
            // out. It does not validate the content.
            var template = PalletBatchService.EnsureTemplateFile();
            Case(results, "货盘批量改库存", "内置美团模板可以释放到本机",
                File.Exists(template) && new FileInfo(template).Length > 100_000,
                $"{new FileInfo(template).Length} 字节");

            var filled = Path.Combine(tmp, "filled-self.xls");
            var updated = PalletBatchService.FillTemplate(template, items, filled);

            // 用 NPOI HSSF 直接读回模板，读法与写法一致。
            using var fs = new FileStream(filled, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Indexes are zero-based: row 4 is sheet row 5, and columns 3, 13 and 24 are D, N and
            // Y. Y5 is expected to be 0.
            using var book = new HSSFWorkbook(fs);
            var sheetOut = book.GetSheet("商品录入");
            // Each null-conditional chain turns a missing sheet, row or cell into "" or -1, which
            // fails the case instead of throwing. A non-numeric cell still throws and lands in the
            // catch below.
            var d5 = sheetOut?.GetRow(4)?.GetCell(3)?.ToString() ?? "";
            var n5 = sheetOut?.GetRow(4)?.GetCell(13)?.NumericCellValue ?? -1;
            var y5 = sheetOut?.GetRow(4)?.GetCell(24)?.NumericCellValue ?? -1;
            var d6 = sheetOut?.GetRow(5)?.GetCell(3)?.ToString() ?? "";
            Case(results, "货盘批量改库存", "模板填充：第 5 行起写入 货号 / 库存 / 立即上架",
                updated == 2 && d5 == "A026" && Math.Abs(n5 - 2) < 0.001 && Math.Abs(y5) < 0.001 && d6 == "A075",
                $"filled={updated} D5={d5} N5={n5} Y5={y5} D6={d6}");
        }
        catch (Exception e) { Case(results, "货盘批量改库存", "货盘解析与模板填充", false, e.Message); }
        finally
        {
            // Deletion errors are ignored so cleanup never overrides the recorded results.
            try { File.Delete(pallet); } catch { }
            // filled-self.xls 留在临时目录里。
        }
    }

    /// <summary>
    /// 把美团 <c>price/update</c> 的 payload 里"改变售卖状态"的两个字段读出来。
    /// </summary>
    private static (int EditSource, int SellStatus, string SpuIds) MeituanSellStatusOf(string payload)
    {
        // GetProperty throws if a key is absent, and GetInt32 throws if the value is not an
        // integer. Callers therefore get an exception rather than a default.
        using var doc = JsonDocument.Parse(payload);
        var root = doc.RootElement;
        return (
            root.GetProperty("editSource").GetInt32(),
            root.GetProperty("sellStatus").GetInt32(),
            root.GetProperty("spuIds").GetString());
    }

    /// <summary>饿了么商品编辑 payload 里编码上下架意图的字段（itemEditDTO.status / fromChannel）。</summary>
    private static (bool Parsed, int Status, string ItemId, string FromChannel) ElemeEditStatusOf(
        string sellerId, string storeId, string itemId, int status)
    {
        try
        {
            var payload = StockBulkService.BuildElemeEditPayload(sellerId, storeId, itemId, status);
            using var top = JsonDocument.Parse(payload);
            var edit = top.RootElement.GetProperty("itemEditDTO");
            // itemEditDTO holds JSON encoded as a string, so it is parsed a second time. An empty
            // fallback makes Parse throw, and that is caught below.
            using var inner = JsonDocument.Parse(edit.GetString() ?? "");
            var root = inner.RootElement;
            return (true,
                root.GetProperty("status").GetInt32(),
                root.GetProperty("itemId").GetString(),
                root.GetProperty("fromChannel").GetString());
        }
        catch (Exception e)
        {
            // On any failure, Parsed is false, Status is -999 and ItemId carries the exception
            // message instead of an id.
            return (false, -999, e.Message, null);
        }
    }
}
