/*
 * Supports a product copy queue by choosing how many copies run at once, deciding which failure
 * messages are worth retrying and how long to wait between tries, and keeping the failed products
 * in a JSON file under local application data so they can be retried later. It also shows progress
 * in a window that does nothing by itself. The caller drives the window through Begin or
 * BeginTask, then Report or ReportTask for each item, then Complete or CompleteTask, and learns
 * about stop requests through StopRequested.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Norvetra;

/// <summary>
/// 复制队列支持库：并发设置、重试判断、失败清单和汇总文案。
/// </summary>
public static class CopyCommon
{
    /// <summary>默认并发度。</summary>
    public const int DefaultWorkers = 4;
    /// <summary>并发下限。</summary>
    public const int MinWorkers = 1;
    /// <summary>并发硬上限：再大就容易触发商家中心风控（返回「系统繁忙」）。</summary>
    public const int MaxWorkers = 12;
    /// <summary>同一商品出现「系统繁忙」等暂时性失败时的总尝试次数（含首次）。</summary>
    public const int MaxItemAttempts = 3;

    /// <summary>失败清单存放目录。</summary>
    private static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvetra", "Data");

    /// <summary>
    /// There is a single file, so each save replaces the previous list rather than adding to it.
    /// </summary>
    private static string FailureFile => Path.Combine(DataFolder, "copy-failures.json");

    /// <summary>解析并发度：设置页优先，其次环境变量，范围 1-12，且不超过本次队列数量。</summary>
    public static int ResolveWorkers(int itemCount)
    {
        // Starts from the default so that a settings read that throws still leaves a usable value,
        // since the empty catch swallows any load error.
        int configured = DefaultWorkers;
        try { configured = UiPrefs.Load().CopyWorkers; } catch { }

        int fromEnv;
        // A positive environment value replaces whatever the settings gave, while a missing,
        // non-numeric, zero or negative value leaves it alone.
        if (int.TryParse(Environment.GetEnvironmentVariable("NORVETRA_COPY_WORKERS"), out fromEnv) && fromEnv > 0)
        {
            configured = fromEnv;
        }

        // Values below the floor fall back to the default of 4, not to 1, and values above 12 are
        // cut to 12; a setting of 20 with 5 queued items becomes 12, then 5.
        if (configured < MinWorkers) { configured = DefaultWorkers; }
        if (configured > MaxWorkers) { configured = MaxWorkers; }
        // An item count of zero or less skips this cap, so an empty queue still gets the clamped
        // value.
        if (itemCount > 0 && configured > itemCount) { configured = Math.Max(1, itemCount); }
        return configured;
    }

    /// <summary>是否属于可以重试的暂时性失败（繁忙、网络异常、登录态失效等）。</summary>
    public static bool LooksTransientBusy(string message)
    {
        // These are plain ordinal substring checks, so case and exact wording matter, and a
        // message containing any one fragment counts as retryable.
        return message.Contains("系统繁忙", StringComparison.Ordinal)
            || message.Contains("系统异常", StringComparison.Ordinal)
            || message.Contains("稍后重试", StringComparison.Ordinal)
            || message.Contains("网络异常", StringComparison.Ordinal)
            || message.Contains("网络繁忙", StringComparison.Ordinal)
            || message.Contains("请求过于频繁", StringComparison.Ordinal)
            || message.Contains("FETCH-FAILED", StringComparison.Ordinal)
            || message.Contains("TOKEN_EXPIRED", StringComparison.Ordinal)
            || message.Contains("SESSION_EXPIRED", StringComparison.Ordinal)
            || message.Contains("没有返回明确原因", StringComparison.Ordinal);
    }

    /// <summary>重试前的退避：随尝试次数增加等待，避免触发频率限制。</summary>
    public static Task BackoffAsync(int attempt, System.Threading.CancellationToken token)
    {
        // Doubles from 300 ms per attempt: attempt 1 waits 300, 2 waits 600 and 3 waits 1200,
        // while 4 would be 2400 but is capped at 2000. Attempt 0 or below is treated like attempt
        // 1.
        var delay = Math.Min(2000, 300 * (1 << Math.Min(4, Math.Max(0, attempt - 1))));
        // Adds a random 0 to 199 ms on top so that workers retrying at the same time are spread
        // apart.
        var jitter = System.Random.Shared.Next(0, 200);
        // Cancelling the token ends the wait early with a cancelled task instead of a normal
        // completion.
        return Task.Delay(delay + jitter, token);
    }

    /// <summary>在队列页展示当前并发度。</summary>
    public static string WorkersHint => $"当前并发 {UiPrefs.Load().CopyWorkers} 路（可在「设置」页调整，范围 {MinWorkers}-{MaxWorkers}）";

    // ----------------------------------------------------------- 失败清单

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>保存失败清单，供「重试失败项」使用。空清单会清除旧文件。</summary>
    public static void SaveFailures(string channel, IEnumerable<CopyJobItem> items)
    {
        try
        {
            // Copies only the SPU id and name of each item and keeps the first 2000, so the file
            // stays bounded.
            var firstItems = items.Select(item => new CopyJobItem(item.SpuId, item.Name)).Take(2000).ToList();
            // An empty list deletes any earlier file, so a later LoadFailures returns null instead
            // of offering stale items.
            if (firstItems.Count == 0) { ClearFailures(); return; }

            // Creates the folder on the first save and does nothing if it already exists.
            Directory.CreateDirectory(DataFolder);
            var snapshot = new CopyFailureSnapshot(DateTime.Now, channel, firstItems);
            File.WriteAllText(FailureFile, JsonSerializer.Serialize(snapshot, JsonOptions));
        }
        catch (Exception ex)
        {
            // Saving is best effort: any failure is only logged and the caller carries on.
            AppLog.WriteDebug("失败清单保存失败：" + ex.Message);
        }
    }

    /// <summary>读取失败清单；没有或已过期时返回 null。</summary>
    public static CopyFailureSnapshot? LoadFailures()
    {
        try
        {
            // Every path that cannot produce a usable list ends in null, including a missing file,
            // an empty list, an old snapshot and any read or parse error, so callers only need to
            // test for null.
            if (!File.Exists(FailureFile)) { return null; }
            var snapshot = JsonSerializer.Deserialize<CopyFailureSnapshot>(File.ReadAllText(FailureFile), JsonOptions);
            if (snapshot == null || snapshot.Items.Count == 0) { return null; }
            if (DateTime.Now - snapshot.SavedAt > TimeSpan.FromDays(7)) { return null; } // 太久之前的清单不再提示重试
            return snapshot;
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("失败清单读取失败：" + ex.Message);
            return null;
        }
    }

    /// <summary>清除失败清单（全部重试成功 / 用户确认取消）。</summary>
    public static void ClearFailures()
    {
        try
        {
            // A missing file is not an error here, and any delete error is only logged.
            if (File.Exists(FailureFile)) { File.Delete(FailureFile); }
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("失败清单清理失败：" + ex.Message);
        }
    }

    // ----------------------------------------------------------- 汇总文字

    /// <summary>统一的结束汇总文案，附带并发度与耗时，便于对比优化前后的效果。</summary>
    public static string Summarize(string channel, int ok, int skipped, int failed, TimeSpan elapsed)
        => $"{channel}：成功 {ok} 个，跳过（目标已有）{skipped} 个，失败 {failed} 个，用时 {elapsed.TotalMinutes:0.0} 分钟（并发 {UiPrefs.Load().CopyWorkers} 路）";
}

/// <summary>失败清单（持久化到本机 Data 目录；只保存 SPU 与名称，不含任何密钥信息）。</summary>
public sealed record CopyFailureSnapshot(DateTime SavedAt, string Channel, List<CopyJobItem> Items);

/// <summary>复制任务的实时进度窗口。</summary>
public sealed class CopyProgressWindow : Window
{
    private readonly ProgressBar bar;
    private readonly TextBlock headline;
    private readonly TextBlock counter;
    private readonly TextBlock hint;
    private readonly ListBox log;
    private readonly Button stop;
    /// <summary>
    /// Set when the job ends; it turns the stop button from a stop request into a close and keeps
    /// closing from raising StopRequested.
    /// </summary>
    private bool finished;
    /// <summary>
    /// Counts appends since the log last scrolled to the bottom.
    /// </summary>
    private int appendSinceScroll;

    public CopyProgressWindow()
    {
        bar = new ProgressBar { Height = 16, Minimum = 0, Value = 0, Foreground = new SolidColorBrush(Color.FromRgb(255, 111, 174)), Background = new SolidColorBrush(Color.FromRgb(255, 233, 244)) };
        headline = new TextBlock { FontSize = 14, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(74, 50, 66)), TextWrapping = TextWrapping.Wrap };
        counter = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), Margin = new Thickness(0, 8, 0, 0) };
        hint = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), Margin = new Thickness(0, 4, 0, 0), FontSize = 12, TextWrapping = TextWrapping.Wrap, Text = "复制期间请保持美宝窗口打开。可以点“停止复制”随时中断，已复制的商品不会回退。" };
        log = new ListBox { Height = 250, FontSize = 12, Margin = new Thickness(0, 12, 0, 0) };
        stop = new Button { Content = "停止复制", Padding = new Thickness(18, 6, 18, 6), Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };

        Title = "美宝 · 全自动店铺复制";
        Width = 660;
        Height = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(headline);
        panel.Children.Add(bar);
        panel.Children.Add(counter);
        panel.Children.Add(hint);
        panel.Children.Add(log);
        panel.Children.Add(stop);
        Content = panel;

        // Disabling the button after the first click keeps it from raising StopRequested twice.
        stop.Click += (_, _) =>
        {
            if (finished) { Close(); return; }
            StopRequested?.Invoke();
            stop.IsEnabled = false;
            stop.Content = "正在停止…";
            Append("已请求停止，正在收尾当前商品…");
        };
        // Closing the window before the job ends still asks the caller to stop, which can raise
        // StopRequested a second time if the button was already used.
        Closing += (_, _) => { if (!finished) { StopRequested?.Invoke(); } };
    }

    /// <summary>用户请求停止（点停止或关闭窗口）时调用，由调用方提供。</summary>
    public Action? StopRequested { get; set; }

    /// <summary>开始前配置进度条范围与任务摘要。</summary>
    public void Begin(int total, string source, string target)
    {
        // Unlike BeginTask, this keeps the finished flag and does not clamp the maximum, so a
        // total of zero gives the bar an empty range.
        bar.Maximum = total;
        bar.Value = 0;
        headline.Text = "正在复制：" + source + " → " + target;
        counter.Text = $"0 / {total}";
    }

    /// <summary>可在复制开始后更新下方提示。</summary>
    public void SetHint(string text)
        => hint.Text = text;

    public void SetStopLabel(string text)
        => stop.Content = text;

    public void BeginTask(string taskHeadline, int total)
    {
        // Resetting finished makes the button request a stop again when several tasks run in the
        // same window.
        finished = false;
        // The maximum is at least 1 so the bar has a range even for an empty task, while the
        // counter still shows the real total.
        bar.Maximum = Math.Max(1, total);
        bar.Value = 0;
        headline.Text = taskHeadline;
        counter.Text = $"0 / {total}";
    }

    public void ReportTask(int index, int total, int succeeded, int failed, string message)
    {
        bar.Maximum = Math.Max(1, total);
        // The bar is full when index equals total.
        bar.Value = index;
        counter.Text = $"{index} / {total}　成功 {succeeded}　失败 {failed}";
        Append(message);
    }

    public void CompleteTask(string summary, string hintText)
    {
        finished = true;
        headline.Text = "整店操作结束";
        counter.Text = summary;
        hint.Text = hintText;
        stop.Content = "关闭";
        stop.IsEnabled = true;
    }

    /// <summary>追加一行带时间的日志，最多保留 1500 行。</summary>
    public void Append(string message)
    {
        log.Items.Add($"{DateTime.Now:HH:mm:ss}  {message}");
        // Once the list passes 1500 lines, the oldest lines are removed first.
        while (log.Items.Count > 1500) { log.Items.RemoveAt(0); }
        // 滚动较贵：每追加 5 行才滚到底一次。
        if (++appendSinceScroll < 5) { return; }
        // Appends 1 to 4 only count up, and the 5th scrolls to the newest line and resets the
        // count, so up to four newest lines can sit below the visible area until the next scroll.
        appendSinceScroll = 0;
        // A failed scroll is ignored so that it cannot stop the logging call.
        try { log.ScrollIntoView(log.Items[log.Items.Count - 1]); } catch { }
    }

    public void Report(int index, int total, int succeeded, int failed, string name, string status, string message)
    {
        // Unlike ReportTask, the maximum is not clamped here.
        bar.Maximum = total;
        bar.Value = index;
        counter.Text = $"{index} / {total}　成功 {succeeded}　失败 {failed}";
        // The message part is dropped when it is empty or whitespace, giving lines like "[3/10]
        // status｜name".
        Append($"[{index}/{total}] {status}｜{name}" + (string.IsNullOrWhiteSpace(message) ? "" : "｜" + message));
    }

    public void Complete(string summary)
    {
        // From here the stop button closes the window, and closing no longer raises StopRequested.
        finished = true;
        headline.Text = "复制任务结束";
        counter.Text = summary;
        hint.Text = "可以关闭本窗口回到“店铺商品复制”页面查看完整日志与失败明细。";
        stop.Content = "关闭";
        stop.IsEnabled = true;
    }
}
