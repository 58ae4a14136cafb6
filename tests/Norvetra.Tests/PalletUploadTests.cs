/*
 * Checks that PalletBatchService reads a shipping-list workbook into items, clamping or skipping
 * bad rows, and copies those items into the template the program ships. Each test writes its own
 * .xlsx into a fresh folder under TestData.Root.
 */
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Norvetra.Tests;

public class PalletUploadTests
{
    private static string Folder()
    {
        // The Guid in the name keeps each test's files apart from the others.
        var folder = Path.Combine(TestData.Root, "pallet-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static void WriteXlsx(string path, params string?[][] rows)
    {
        using var workbook = new XSSFWorkbook();
        var sheet = workbook.CreateSheet("发货清单");
        for (var r = 0; r < rows.Length; r++)
        {
            var row = sheet.CreateRow(r);
            for (var c = 0; c < rows[r].Length; c++)
            {
                // A null entry creates no cell at all, so the row without a code has a missing
                // cell rather than an empty one.
                if (rows[r][c] is { } text) row.CreateCell(c).SetCellValue(text);
            }
        }
        using var file = File.Create(path);
        workbook.Write(file, false);
    }

    [Fact]
    public void ShippingListFillsThePlatformTemplateAndSkipsRowsWithoutCodeOrQuantity()
    {
        var folder = Folder();
        var pallet = Path.Combine(folder, "货盘.xlsx");
        // The header row is second, below a title row, so the parser has to find it by its 编号 and
        // 数量 columns.
        WriteXlsx(pallet,
            ["客户发货清单"],
            ["序号", "编号", "名称", "数量"],
            ["1", "0012345", "猫粮", "12"],
            ["2", "A-77", "狗粮", "12000"],
            ["3", null, "猫砂", "5"],
            ["4", "B-9", "冻干", "几箱"]);

        var (items, summary) = PalletBatchService.ParsePallet(pallet);
        // "0012345" keeps its leading zeros, and 12000 is clamped to MaxStock. The row with no
        // code and the row with the quantity "几箱" are dropped, which leaves 2 of the 4 data rows.
        Assert.Equal([new("0012345", "猫粮", 12), new("A-77", "狗粮", PalletBatchService.MaxStock)], items);
        Assert.Equal("识别数据 4 行，有效商品 2 个；跳过 1 个没有编号的行；跳过 1 个数量无效的行", summary);

        // the template the program ships and releases to the data folder
        var template = PalletBatchService.EnsureTemplateFile();
        var output = Path.Combine(folder, "美团批量修改.xls");
        // FillTemplate returns the number of items it wrote.
        Assert.Equal(2, PalletBatchService.FillTemplate(template, items, output));

        using var stream = File.OpenRead(output);
        var sheet = new HSSFWorkbook(stream).GetSheet("商品录入");
        Assert.Equal("编号", sheet.GetRow(3).GetCell(3).StringCellValue);
        // The code goes in as a string cell, which is why the leading zeros survive.
        Assert.Equal(CellType.String, sheet.GetRow(4).GetCell(3).CellType);
        Assert.Equal("0012345", sheet.GetRow(4).GetCell(3).StringCellValue);
        Assert.Equal(12, sheet.GetRow(4).GetCell(13).NumericCellValue);
        Assert.Equal(0, sheet.GetRow(4).GetCell(24).NumericCellValue);
        Assert.Equal("A-77", sheet.GetRow(5).GetCell(3).StringCellValue);
        // MaxStock is written as 9999.
        Assert.Equal(9999, sheet.GetRow(5).GetCell(13).NumericCellValue);
        // Nothing is written below the last item.
        Assert.Null(sheet.GetRow(6));
    }

    [Fact]
    public void ListWithoutCodeAndQuantityHeaderIsRefused()
    {
        var pallet = Path.Combine(Folder(), "别的表.xlsx");
        WriteXlsx(pallet, ["商品", "价格"], ["猫粮", "39"]);
        var error = Assert.Throws<InvalidOperationException>(() => PalletBatchService.ParsePallet(pallet));
        Assert.Contains("没有找到表头行", error.Message);
    }
}
