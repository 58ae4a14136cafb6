using System.Windows;
using System.Windows.Controls;

namespace Norvetra;

/// <summary>采集到的商品资料与导出。</summary>
public partial class MainWindow
{
    /// <summary>
    /// ProductsCaptured callback of the store browsers: a capture replaces what was held for that
    /// store. While the copy page is loading its source the copy rows are rebuilt from it too.
    /// </summary>
    private void MergeCapturedProducts(IReadOnlyList<Product> captured, Store store)
    {
        for (int index = products.Count - 1; index >= 0; index--)
        {
            if (ProductStoreMatch.BelongsTo(products[index], store)) products.RemoveAt(index);
        }
        foreach (var product in captured) products.Add(product);
        AppLog.Write($"已载入采集结果：{store.Platform} · {store.Name}｜{captured.Count} 个商品（只在本次使用期间保留）");
        if (captureIntoCopyRows) LoadCopyRows();
    }

    /// <summary>ProductSearchBox.TextChanged: the product filter runs once typing pauses for 300 ms.</summary>
    private void ProductSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        productSearchTimer.Stop();
        productSearchTimer.Start();
    }

    /// <summary>One CSV line; a cell with a comma, quote or line break is quoted, quotes doubled.</summary>
    private static string Csv(params string[] cells)
        => string.Join(",", cells.Select(cell =>
        {
            string text = cell ?? "";
            return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }));

    /// <summary>Asks where to save and writes the lines as UTF-8 with a BOM, so spreadsheets read the Chinese text.</summary>
    private void ExportCsv(string title, IEnumerable<string> lines)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "导出" + title,
            FileName = $"{title}_{DateTime.Now:yyyyMMdd_HHmm}.csv",
            Filter = "CSV 文件|*.csv"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var list = lines.ToList();
            File.WriteAllLines(dialog.FileName, list, new System.Text.UTF8Encoding(true));
            AppLog.Write($"已导出 {title}：{Math.Max(0, list.Count - 1)} 行到 {dialog.FileName}");
            MessageBox.Show(this, "导出完成。", title);
        }
        catch (Exception ex)
        {
            AppLog.Write("导出失败：" + title, ex);
            MessageBox.Show(this, "导出失败：" + ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
