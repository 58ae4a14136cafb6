/*
 * Holds main-window helpers for taking a signed-in device offline, keeping per-topic diagnostic
 * reports in the temp folder, matching stores, counting log lines and recording single mtop calls.
 * Each report helper adds a line to a list the caller owns, then rewrites that topic's file with
 * the whole list. The file therefore always mirrors every line added so far.
 */
using System.IO;
using System.Windows;

namespace Norvetra;

public partial class MainWindow
{
    /// <summary>
    /// The device is removed locally only after the user confirms and the server reports success,
    /// so a refusal or a failed call leaves the list and the view unchanged.
    /// </summary>
    private async void KickDevice(Window window, DeviceInfo captured)
    {
        if (MessageBox.Show(window, "确定让「" + captured.DeviceName + "」下线吗？那台电脑下次需要重新登录。", "美宝", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var (ok, message) = await accountService.KickDeviceAsync(currentToken, captured.Id);
        if (!ok)
        {
            MessageBox.Show(window, message ?? "下线失败。", "美宝", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The with-expression builds a new devices value whose Items is a filtered copy, and
        // RenderDevices then draws from that value.
        devices = devices with { Items = devices.Items.Where(item => item.Id != captured.Id).ToList() };
        RenderDevices();
        AppLog.Write("已让设备「" + captured.DeviceName + "」下线");
    }

    private static void WriteTempReport(List<string> report, string fileName, string text)
    {
        report.Add(text);
        try
        {
            // Write errors are ignored, but the line stays in the list, so the next successful
            // write still includes it.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), fileName), string.Join(Environment.NewLine, report));
        }
        catch { }
    }

    private static void WriteEleAuditReport(List<string> report, string text) => WriteTempReport(report, "norvetra-eleaudit.txt", text);

    private static void WriteEleAuditRead(List<string> report, string message) => WriteEleAuditReport(report, "read: " + message);

    private static void WriteOcrReport(List<string> report, string text) => WriteTempReport(report, "norvetra-ocr.txt", text);

    private static void WriteOcrHint(List<string> report, string hint) => WriteOcrReport(report, "\u3000" + hint);

    private static void WriteEleAct7Report(List<string> report, string text) => WriteTempReport(report, "norvetra-eleact7.txt", text);

    private static void WriteEleAct7Log(List<string> report, string line) => WriteEleAct7Report(report, "  日志> " + line);

    private static void WriteStockScanReport(List<string> scanReport, string text) => WriteTempReport(scanReport, "norvetra-stockscan-probe.txt", text);

    private static EventHandler CopyHeartbeat(List<string> report)
    {
        // Each returned handler captures its own counter, so the first tick reports 1, the second
        // 2, and so on.
        var heartbeatCount = 0;
        return (_, _) =>
        {
            heartbeatCount++;
            WriteEleAct7Report(report, "（心跳 " + heartbeatCount + "）复制流程仍在进行中 " + DateTime.Now.ToString("HH:mm:ss"));
        };
    }

    private static bool StoreMatchesPick(Store item, string pick)
        => item.Id == pick || item.Name.Contains(pick, StringComparison.OrdinalIgnoreCase);

    private static bool StoreMatchesOnly(Store item, string onlyStore)
        => onlyStore.Length == 0 || item.Id == onlyStore || item.Name.Contains(onlyStore, StringComparison.OrdinalIgnoreCase);

    private static int CountLoadedLogLines(string logPath, string marker)
    {
        try
        {
            return File.ReadAllLines(logPath).Count(line => line.Contains(marker, StringComparison.Ordinal) && line.Contains("已加载", StringComparison.Ordinal));
        }
        catch
        {
            // -1 means the log could not be read, unlike 0, which means it was read and no line
            // had both the marker and "已加载".
            return -1;
        }
    }

    private static async Task ProbeMtopAsync(List<string> lines, string tag, MerchantBrowserView view, string api, string payload, int maxLength, bool logRequest)
    {
        var (ok, data, error) = await view.MtopAsync(api, payload, true, 2);
        var res = ok ? data : "ERR:" + error;
        lines.Add($"[{tag}] {api} ok={ok}");
        if (logRequest) lines.Add("  req=" + payload);
        // With maxLength 200, a 500-character response keeps only its first 200 characters, and
        // failures appear as "ERR:" plus the error.
        lines.Add("  res=" + (res.Length > maxLength ? res.Substring(0, maxLength) : res));
    }
}
