/*
 * Imports stock rows from images for the stock panel. Either button starts one async import that
 * checks the OCR component, may offer to load the store's products, and takes files from a dialog
 * or a clipboard image saved as PNG. It then runs OCR on each file in turn, matches the rows
 * against the loaded products and shows a review dialog. The checked lines are written into the
 * batch box. The stockBusy flag and the disabled buttons block overlapping runs, and the finally
 * block restores both.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using Application = System.Windows.Application;
using ClipboardDataFormats = System.Windows.DataFormats;
using Clipboard = System.Windows.Clipboard;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace Norvetra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tries five tiers in order: exact Note, exact Name, Name contains, Note contains, exact Id,
    /// all case-insensitive. Each tier takes the first store in list order, and null comes back
    /// only when every tier misses; for keyword "A", a store whose Note is "A" wins over an earlier
    /// store named "AB".
    /// </summary>
    private Store? FindStockStore(string keyword) =>
        stores.FirstOrDefault(store => string.Equals(store.Note, keyword, StringComparison.OrdinalIgnoreCase))
        ?? stores.FirstOrDefault(store => string.Equals(store.Name, keyword, StringComparison.OrdinalIgnoreCase))
        ?? stores.FirstOrDefault(store => store.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
        ?? stores.FirstOrDefault(store => store.Note.Contains(keyword, StringComparison.OrdinalIgnoreCase))
        ?? stores.FirstOrDefault(store => string.Equals(store.Id, keyword, StringComparison.OrdinalIgnoreCase));

    private void SelectStockStore(Store store)
    {
        // Without the combo box there is nothing to select, so the call does nothing.
        if (StockStoreBox is null)
        {
            return;
        }

        // 先按门店对象本身匹配下拉项 key。
        foreach (var kvp in stockStoreLabels)
        {
            // The first pass compares by reference, which finds the exact instance that is backing
            // a dropdown item.
            if (kvp.Value == store)
            {
                StockStoreBox.SelectedItem = kvp.Key;
                return;
            }
        }

        // 今日接入等场景 Store 实例可能被刷新；再按标识/平台兜底一次。
        foreach (var kvp in stockStoreLabels)
        {
            // Fallback matches on Id plus Platform; if this also misses, the current selection is
            // left unchanged.
            if (kvp.Value.Id == store.Id && kvp.Value.Platform == store.Platform)
            {
                StockStoreBox.SelectedItem = kvp.Key;
                return;
            }
        }
    }

    // ---------- 图片识别 ----------
    // 从一张（可多选）库存图片里把「货架号 / 商品名称 / 可用数量」行读出来，先弹窗让你核对勾选，再填进批量框。

    private void StockImage_Click(object sender, RoutedEventArgs e)
    {
        // The task is discarded, so the click returns at once while the import continues on the UI
        // thread.
        _ = ImportStockImageAsync(fromClipboard: false);
    }

    private void StockPasteImage_Click(object sender, RoutedEventArgs e)
    {
        _ = ImportStockImageAsync(fromClipboard: true);
    }
    private async Task ImportStockImageAsync(bool fromClipboard)
    {
        // A run already in progress rejects new ones, because both buttons share this flag.
        if (stockBusy)
        {
            StockHint("正在执行，请稍候…");
            return;
        }

        // 先自检识别组件：没装的话一上来就提示怎么装，别等识别半天。
        var availability = StockImageOcr.Check();
        if (!availability.Ok)
        {
            StockImageUnavailable(availability.Message);
            return;
        }

        // 先把商品加载出来再识别 —— 只有拿到本店商品列表才能自动匹配货架号，识别结果核对弹窗里「找得到/找不到」才一目了然。
        if (stockRows.Count == 0 && SelectedStockStore() is { } selected)
        {
            var question = $"识别前建议先加载 {selected.Platform} · {selected.Name} 的商品：这样能自动匹配货架号、把没匹配上的行标出来。\n\n现在就加载吗？（选「否」也可以先只识别，之后再加载）";
            if (MessageBox.Show(this, question, "图片识别", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                await LoadStockProductsAsync();
            }
        }

        var files = new List<string>();
        if (fromClipboard)
        {
            var clip = ClipboardImage();
            if (clip is null)
            {
                StockHint("剪贴板里没有图片：先截图（Win+Shift+S）再点「粘贴截图」。");
                return;
            }

            // An empty path is how SaveClipboardImage signals failure.
            var saved = SaveClipboardImage(clip);
            if (saved.Length == 0)
            {
                StockHint("剪贴板图片保存失败，请改用「图片识别」选文件。");
                return;
            }

            files.Add(saved);
        }
        else
        {
            var dialog = new OpenFileDialog
            {
                Title = "选择要识别的库存图片（可多选）",
                Multiselect = true,
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*"
            };

            // Cancelling here returns before the busy state is set, so there is nothing to
            // restore.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            files.AddRange(dialog.FileNames);
        }

        // The busy state is set only after the files are in hand, and the finally block always
        // clears it.
        stockBusy = true;
        SetStockBusyButtons(false);

        try
        {
            var items = new List<ImageStockItem>();
            var notes = new List<string>();

            foreach (var file in files)
            {
                var name = Path.GetFileName(file);
                StockHint($"正在识别 {name} …（离线识别，不上传图片）");
                StockLog("开始识别图片：" + name);
                // Files are recognised one after another and cannot be cancelled; each progress
                // hint is prefixed with the file name.
                var outcome = await StockImageOcr.RecognizeStockItemsAsync(file, CancellationToken.None, hint =>
                {
                    StockHint($"{name}：{hint}");
                });

                // A failed file is noted and skipped without stopping the others; with three files
                // where one fails, items come from the other two.
                if (!outcome.Read.Ok)
                {
                    notes.Add(name + "：" + outcome.Read.Message);
                    StockLog("识别失败（" + name + "）：" + outcome.Read.Message);
                    continue;
                }

                notes.Add(name + "：" + outcome.Detail);
                StockLog(name + "：" + outcome.Detail);
                items.AddRange(outcome.Items);
            }

            // The message appears only when all files together gave zero rows, and it lists each
            // file's note, or a fallback line if no notes exist.
            if (items.Count == 0)
            {
                StockHint("图片里没有解析出库存行，看看下面的日志说明。");
                MessageBox.Show(this,
                    "没有从图片里解析出可用的库存行：\n\n" + (notes.Count > 0 ? string.Join('\n', notes) : "没有识别到文字") +
                    "\n\n建议：拍照时把整张纸拍全、尽量正对且光线均匀，截图也可以 —— 识别会自己找表格的列、并自动跳过标题 / 表头 / 地址；名称折行也会并成一行。还是不行的话，看看下面的日志说明。",
                    "图片识别", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // stockRows may be empty if the user declined loading, and the review dialog then
            // shows the rows as unmatched.
            var matched = StockImageParser.Match(items, stockRows);
            var window = new StockImageWindow(matched, stockLoadedStore, notes, availability)
            {
                Owner = this
            };

            if (window.ShowDialog() != true)
            {
                StockLog("用户取消了图片识别导入");
                StockHint("已取消图片识别，没有做任何修改。");
                return;
            }

            // BatchLines holds only the rows the user left checked in the dialog.
            var lines = window.BatchLines;
            if (lines.Count == 0)
            {
                StockHint("没有勾选任何要写入的行。");
                return;
            }

            // This replaces the batch box content rather than appending, and nothing is written to
            // the store until the batch is run.
            StockBatchBox.Text = string.Join(Environment.NewLine, lines);
            StockLog($"图片识别导入 {lines.Count} 行到批量框（共识别 {items.Count} 行）");
            // The hint depends on whether products are loaded, because the batch run needs a
            // loaded store.
            StockHint(stockLoadedStore is null
                ? $"已填入 {lines.Count} 行：请先点「加载商品」，再点「批量执行」写入。"
                : $"已填入 {lines.Count} 行：点「批量执行」写入（执行前还会再确认一次）。");
        }
        catch (Exception ex)
        {
            AppLog.Write("图片识别导入失败", ex);
            StockHint("图片识别出错：" + ex.Message);
        }
        finally
        {
            stockBusy = false;
            SetStockBusyButtons(true);
        }
    }

    /// <summary>系统识别组件不可用时的友好提示（可直接打开系统「区域和语言」去下载中文 OCR 语言包）。</summary>
    private void StockImageUnavailable(string message)
    {
        StockHint("这台电脑的系统识别组件不可用，图片识别已降级：CSV 导入 / 手工输入仍然可用。");
        StockLog("图片识别不可用：" + message.Replace('\n', ' '));
        var open = MessageBox.Show(this, "图片识别暂时用不了：\n\n" + message + "\n\n要现在打开「语言设置」吗？打开后找 中文(简体) → 语言选项 → 下载「光学字符识别」，装完重开软件即可。", "图片识别环境自检", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (open != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The ms-settings URI needs shell execution to open the Settings app; any failure is
            // logged and turned into manual instructions.
            Process.Start(new ProcessStartInfo("ms-settings:regionlanguage") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Write("打开语言设置失败", ex);
            StockHint("没能自动打开设置，请手动打开：设置 → 时间和语言 → 语言和区域。");
        }
    }
    /// <summary>
    /// Each control is null-checked, so this is safe to call before every named control exists; it
    /// toggles eight controls together.
    /// </summary>
    private void SetStockBusyButtons(bool enabled)
    {
        if (StockStoreBox is not null) StockStoreBox.IsEnabled = enabled;
        if (StockRunButton is not null) StockRunButton.IsEnabled = enabled;
        if (StockBatchButton is not null) StockBatchButton.IsEnabled = enabled;
        if (StockImportButton is not null) StockImportButton.IsEnabled = enabled;
        if (StockUndoButton is not null) StockUndoButton.IsEnabled = enabled;
        if (StockImageButton is not null) StockImageButton.IsEnabled = enabled;
        if (StockPasteButton is not null) StockPasteButton.IsEnabled = enabled;
        if (StockCrossSyncButton is not null) StockCrossSyncButton.IsEnabled = enabled;
    }
    private static BitmapSource? ClipboardImage()
    {
        try
        {
            // Clipboard exceptions, such as another process holding it, are treated the same as
            // having no image.
            return Clipboard.ContainsImage() ? Clipboard.GetImage() : null;
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("读取剪贴板图片失败：" + ex.Message);
            return null;
        }
    }

    private static string SaveClipboardImage(BitmapSource image)
    {
        try
        {
            // Files go under LocalApplicationData/Norvetra/Data/ocr and are named to the second,
            // so two saves in the same second share a name and File.Create replaces the earlier
            // file.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvetra", "Data", "ocr");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, $"截图-{DateTime.Now:yyyyMMdd-HHmmss}.png");
            var flattened = StockImageOcr.FlattenAlphaIfAllTransparent(image);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(flattened));
            using var stream = File.Create(path);
            encoder.Save(stream);
            // The flatten call returns a different instance only when it changed the image, which
            // is why a reference comparison decides whether to log.
            if (!ReferenceEquals(flattened, image))
            {
                AppLog.Write("粘贴的截图原来是整图透明（alpha 全 0），已在保存时还原文字内容");
            }

            return path;
        }
        catch (Exception ex)
        {
            AppLog.Write("剪贴板图片保存失败", ex);
            // Returning an empty string rather than throwing lets the caller show its own hint.
            return "";
        }
    }
}
