/*
 * Smoke probes for the main window, each writing its findings to a file in the temp folder.
 * RunOcrSmokeAsync runs OCR and parsing on each image in a semicolon-separated path list. It can
 * optionally load store rows from a JSON-lines file into the shared stockRows, then matches the
 * parsed items against those rows. It then opens the preview window, captures it to PNG and closes
 * it. Environment variables switch on the word dump, debug output, scale retries and row loading.
 * LoginGateProbe waits, snapshots login and update UI state, then shuts the application down.
 * SmokeUpdateProbe records update state before and after a LoginAsync call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Norvetra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Empty segments are dropped, so "a.png;;b.png" processes two images. Any exception not caught
    /// further in ends the whole run in the outer catch, which logs it.
    /// </summary>
    private async Task RunOcrSmokeAsync(string paths)
    {
        // Each line goes through WriteOcrReport, which rewrites norvetra-ocr.txt in the temp folder
        // with the report so far, besides the optional word dump and screenshot.
        var report = new List<string>();
        void Log(string line) => WriteOcrReport(report, line);

        try
        {
            OcrAvailability availability = StockImageOcr.Check();
            Log("环境自检：ok=" + availability.Ok + "\u3000语言=" + availability.Language + "\u3000说明=" + availability.Message.Replace('\n', ' '));
            var items = new List<ImageStockItem>();
            foreach (string path in paths.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                Log("=== " + Path.GetFileName(path) + " ===");
                // The progress callback routes the recognizer's own lines into the same report.
                StockOcrOutcome outcome = await StockImageOcr.RecognizeStockItemsAsync(path, CancellationToken.None, line => Log(line));
                OcrReadResult read = outcome.Read;
                Log($"识别：ok={read.Ok}\u3000词数={read.Words.Count}\u3000原图={read.Width}x{read.Height}\u3000{read.Message}");
                // The dump path is fixed, so each image overwrites it and only the last image's
                // words survive. It is written even when the read failed.
                string? wordDumpPath = Environment.GetEnvironmentVariable("NORVETRA_SMOKE_OCR_DUMP");
                if (!string.IsNullOrEmpty(wordDumpPath))
                {
                    File.WriteAllLines(
                        wordDumpPath,
                        read.Words.Select(word => $"{word.Text}\t{word.X:0.#}\t{word.Y:0.#}\t{word.Width:0.#}\t{word.Height:0.#}"),
                        new UTF8Encoding(false));
                }
                // A failed read skips parsing and scale retries for this image only; the loop
                // moves on to the next path.
                if (!read.Ok)
                    continue;

                if (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_OCR_DEBUG") == "1")
                {
                    foreach (string line in StockImageParser.Describe(read.Words))
                        Log("\u3000" + line);
                }
                Log("解析：" + outcome.Detail);
                foreach (ImageStockItem item in outcome.Items)
                {
                    // A negative Quantity marks an unrecognised count. The alternate shelf appears
                    // in parentheses only when it is non-empty.
                    Log($"  · 货架号={item.ShelfNo}{(item.ShelfAlt.Length > 0 ? "（备选 " + item.ShelfAlt + "）" : "")}\u3000商品ID={item.ProductId}\u3000数量={(item.Quantity < 0L ? "未识别到" : item.Quantity.ToString())}\u3000名称={item.Name}");
                }
                items.AddRange(outcome.Items);

                string? scales = Environment.GetEnvironmentVariable("NORVETRA_SMOKE_OCR_SCALES");
                if (string.IsNullOrEmpty(scales))
                    continue;
                foreach (string scaleText in scales.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Values are parsed with the current culture, and anything not above 1 is
                    // ignored, so "1.5;2;abc;0.8" runs only 1.5 and 2. Results at these scales are
                    // only logged and never join items.
                    if (!double.TryParse(scaleText, out double scale) || scale <= 1d)
                        continue;
                    OcrReadResult scaled = await StockImageOcr.RecognizeAsync(path, CancellationToken.None, scale);
                    Log($"—— 放大 {scale}x：ok={scaled.Ok} 词数={scaled.Words.Count}");
                    if (!scaled.Ok)
                        continue;
                    // Lists words starting left of X=220, top to bottom then left to right, as
                    // text@start-end, for example "A12@14-60".
                    Log("\u3000左区词：" + string.Join(" ", scaled.Words
                        .Where(word => word.X < 220d)
                        .OrderBy(word => word.Y)
                        .ThenBy(word => word.X)
                        .Select(word => $"{word.Text}@{word.X:0}-{word.X + word.Width:0}")));
                    List<ImageStockItem> parsed = StockImageParser.Parse(scaled.Words, out string parseDetail);
                    Log("\u3000" + parseDetail);
                    foreach (ImageStockItem item in parsed)
                    {
                        Log($"\u3000\u3000· 货架号={item.ShelfNo}\u3000数量={(item.Quantity < 0L ? "未识别到" : item.Quantity.ToString())}\u3000名称={item.Name}");
                    }
                }
            }

            // With no parsed items there is nothing to match or preview, so the window and
            // screenshot steps are skipped.
            if (items.Count == 0)
            {
                Log("没有解析出条目，结束");
                return;
            }

            string rowsPath = Environment.GetEnvironmentVariable("NORVETRA_SMOKE_OCR_ROWS") ?? "";
            if (rowsPath.Length > 0 && File.Exists(rowsPath))
            {
                var loadedRows = new List<StockRow>();
                foreach (string line in File.ReadAllLines(rowsPath))
                {
                    // Each line must hold one JSON object. Blank lines are skipped, and malformed
                    // lines fall into the empty catch and are dropped.
                    if (line.Length == 0)
                        continue;
                    try
                    {
                        using JsonDocument document = JsonDocument.Parse(line);
                        JsonElement root = document.RootElement;
                        // Any JSON kind is accepted through ToString, so a numeric property yields
                        // its text; a missing property yields "".
                        string Text(string name) => root.TryGetProperty(name, out JsonElement value) ? value.ToString() : "";

                        string shelfNo = Text("shelvesNum");
                        string title = Text("title");
                        // A row needs at least a shelf number or a title to be kept.
                        if (shelfNo.Length == 0 && title.Length == 0)
                            continue;
                        string skuId = Text("eleSkuId");
                        // itemId is kept only when it is an integral JSON number; a quoted string
                        // or a fraction gives "".
                        string itemId = root.TryGetProperty("itemId", out JsonElement itemIdValue) && itemIdValue.TryGetInt64(out long itemIdNumber)
                            ? itemIdNumber.ToString()
                            : "";
                        // Quantity is truncated toward zero, so 3.9 becomes 3; a missing or
                        // non-numeric value gives 0.
                        long quantity = root.TryGetProperty("quantity", out JsonElement quantityValue) && quantityValue.TryGetDouble(out double quantityNumber)
                            ? (long)quantityNumber
                            : 0L;
                        loadedRows.Add(new StockRow(shelfNo, itemId, title, skuId, "", quantity, "上架", ""));
                    }
                    catch
                    {
                    }
                }
                // Rows are added only after the whole file is read, and they are appended to the
                // rows already present, so Match below sees both.
                stockRows.AddRange(loadedRows);
                Log($"已载入门店商品清单 {loadedRows.Count} 行（{Path.GetFileName(rowsPath)}）");
            }

            // An unrecognised quantity is passed as an empty string, and every item carries the
            // "增加" action.
            List<string> batchLines = StockImageParser.BuildBatchLines(
                items.Select(item => (item.ShelfNo, item.Quantity < 0L ? "" : item.Quantity.ToString(), "增加")),
                out List<string> pendingLines);
            Log($"批量框会填入 {batchLines.Count} 行：{string.Join(" | ", batchLines)}");
            Log($"数量待补/异常 {pendingLines.Count} 行：{string.Join("、", pendingLines)}");
            List<ImageStockMatch> matches = StockImageParser.Match(items, stockRows);
            // When no row matched, only the How text is shown for that shelf.
            Log("匹配：" + string.Join("；", matches.Select(match =>
                match.Item.ShelfNo + "→" + (match.Row is null ? match.How : match.Row.ProductName + "(" + match.How + ")"))));

            // The caption counts every path segment, including images that failed or yielded
            // nothing.
            var window = new StockImageWindow(
                matches,
                stockLoadedStore,
                new { Caption = $"共 {paths.Split(';', StringSplitOptions.RemoveEmptyEntries).Length} 张图" },
                availability)
            {
                Owner = this
            };
            window.Show();
            // The wait gives the window time to load and lay out before the capture.
            await Task.Delay(4200);
            try
            {
                var content = (FrameworkElement)window.Content;
                content.UpdateLayout();
                // Sizes are clamped to at least one pixel so a collapsed layout still gives a
                // valid bitmap; 96 DPI maps one pixel to each layout unit.
                var bitmap = new RenderTargetBitmap(
                    Math.Max(1, (int)content.ActualWidth),
                    Math.Max(1, (int)content.ActualHeight),
                    96d,
                    96d,
                    PixelFormats.Pbgra32);
                bitmap.Render(content);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                string screenshotPath = Path.Combine(Path.GetTempPath(), "norvetra-ocr-window.png");
                using (FileStream stream = File.Create(screenshotPath))
                {
                    encoder.Save(stream);
                }
                Log("预览窗截图=" + screenshotPath);
            }
            catch (Exception screenshotError)
            {
                // A capture failure is logged and the window is still closed.
                Log("截图失败：" + screenshotError.Message);
            }
            await Task.Delay(300);
            window.Close();
            Log("done");
        }
        catch (Exception error)
        {
            Log("异常：" + error);
        }
    }

    private void LoginGateProbe()
    {
        // The task is discarded; LoginGateProbeAsync catches its own failures and always shuts
        // down.
        _ = LoginGateProbeAsync();
    }

    private async Task LoginGateProbeAsync()
    {
        try
        {
            await Task.Delay(12000);
            var lines = new List<string>
            {
                "version=" + currentVersionText,
                "loginPanel=" + LoginPanel.Visibility,
                "dashboard=" + DashboardPanel.Visibility,
                "latest=" + LoginLatestVersionText.Text,
                "hint=" + LoginHint.Text,
                "loginEnabled=" + LoginButton.IsEnabled,
                "loginContent=" + LoginButton.Content?.ToString(),
                "updatePanel=" + UpdatePanel.Visibility,
                "updatePercent=" + UpdatePercentText.Text,
                "updateMessage=" + UpdateMessageText.Text,
                "updateFlowActive=" + updateFlowActive
            };
            // One key=value pair per line, read after the 12-second wait so startup and update
            // checks have had time to settle.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "norvetra-login-gate.txt"), string.Join(Environment.NewLine, lines));
        }
        catch (Exception failure)
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "norvetra-login-gate.fail"), failure.ToString());
        }
        finally
        {
            // The shutdown runs on both success and failure, so this probe always ends the
            // application.
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// As an async void handler, an exception thrown by the final file write is not caught here.
    /// </summary>
    private async void SmokeUpdateProbe(object sender, RoutedEventArgs e)
    {
        var lines = new List<string>();
        try
        {
            await Task.Delay(9000);
            lines.Add("updateRequired=" + (updateRequired?.Version ?? "(null)"));
            lines.Add("loginHint1=" + LoginHint.Text);
            lines.Add("loginButton=" + LoginButton.Content?.ToString() + "|enabled=" + LoginButton.IsEnabled);
            lines.Add("retryTimer=" + updateRetryTimer.IsEnabled);
            lines.Add("updatePanel=" + UpdatePanel.Visibility);
            // Calling LoginAsync directly lets the report compare the hint and retry timer before
            // and after a login attempt made while an update may be required.
            await LoginAsync();
            lines.Add("loginHint2=" + LoginHint.Text);
            // Login success is judged only by currentToken being non-blank.
            lines.Add("loggedInAfterClick=" + !string.IsNullOrWhiteSpace(currentToken));
            await Task.Delay(2500);
            lines.Add("loginHint3=" + LoginHint.Text);
            lines.Add("retryTimer2=" + updateRetryTimer.IsEnabled);
        }
        catch (Exception error)
        {
            lines.Add("error=" + error.GetType().Name + ": " + error.Message);
        }
        // Written after the catch, so partial results plus the error line are kept even when a
        // step threw.
        File.WriteAllText(Path.Combine(Path.GetTempPath(), "norvetra-updateforce.txt"), string.Join('\n', lines));
    }
}
