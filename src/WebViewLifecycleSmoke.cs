/*
 * Runs a WebView2 lifecycle self-test against a throwaway profile and counts failed checks. Each
 * step opens or closes a view, then counts msedgewebview2.exe processes through a PowerShell query
 * whose command line contains the profile key. Check turns each result into a PASS or FAIL line.
 * The finally block removes the profile folder and temp page. It then writes the report to the
 * console, the app log and the output file.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Web.WebView2.Wpf;

namespace Norvetra;

/// <summary>
/// WebView2 生命周期实测自检。不会进入登录/抓取流程。
/// </summary>
public static class WebViewLifecycleSmoke
{
    /// <summary>
    /// Bounds the wait after a close for every process carrying the profile key to exit.
    /// </summary>
    private static readonly TimeSpan ProcessExitTimeout = TimeSpan.FromSeconds(25);

    /// <summary>返回失败数。报告写入 <paramref name="outputPath"/>，同时输出到控制台与普通日志。</summary>
    public static async Task<int> RunAsync(string outputPath)
    {
        var report = new StringBuilder();
        var failed = 0;

        // The key is the prefix plus 12 hex digits of a new GUID. It names the profile folder, the
        // temp page and the process filter, so processes from other profiles or runs never match.
        var profileKey = "smoke-webview-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        var profileRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Norvetra", "StoreProfiles", profileKey);
        var pagePath = Path.Combine(Path.GetTempPath(), profileKey + ".html");
        var started = DateTime.Now;

        try
        {
            // Writes a local HTML page without a BOM, so the test loads a file URL instead of any
            // remote site.
            File.WriteAllText(pagePath,
                "<!doctype html><meta charset=\"utf-8\"><title>evbedor WebView 生命周期自检</title>" +
                "<body style=\"font-family:sans-serif\"><h1>生命周期自检</h1><p>" +
                new string('x', 240) + "</p></body>", new UTF8Encoding(false));
            var pageUrl = new Uri(pagePath).AbsoluteUri;

            report.AppendLine($"profile={profileKey}");
            report.AppendLine($"profileRoot={profileRoot}");
            // Three open/close cycles reuse the same profile key. Each must open a core and show
            // at least one matching process. After closing, it must reach zero matching processes
            // within ProcessExitTimeout.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                var view = CreateView(profileKey, pageUrl);
                var window = CreateWindow(view, "生命周期自检 " + attempt);
                var opened = DateTime.Now;
                window.Show();
                var core = await view.WaitForCoreAsync(35);
                // Passes only if the wait reports success and Core is non-null.
                Check($"第 {attempt} 次打开内核", core && view.Core != null,
                    $"elapsed={(int)(DateTime.Now - opened).TotalSeconds}s", ref failed, report);

                // Waits 700 ms before listing processes; an empty list fails this check.
                await Task.Delay(700);
                var ids = await ProfileProcessIdsAsync(profileKey);
                Check($"第 {attempt} 次打开产生独立进程", ids.Count > 0,
                    "pid=" + string.Join(',', ids), ref failed, report);

                // Shutdown is called twice in a row. The checks below still require the view to
                // end with IsShutdown true and Core null.
                view.Shutdown();
                view.Shutdown();
                BrowserEnvironment.Forget(view.ProfileRoot);
                window.Close();
                var gone = await WaitForProfileProcessesAsync(profileKey, 0, ProcessExitTimeout);
                ids = await ProfileProcessIdsAsync(profileKey);
                Check($"第 {attempt} 次关闭后进程退出", gone,
                    "pid=" + string.Join(',', ids), ref failed, report);
                Check($"第 {attempt} 次关闭后内核不可用", view.Core == null && view.IsShutdown,
                    $"shutdown={view.IsShutdown};core={(view.Core == null ? "null" : "alive")}", ref failed, report);
            }

            // Shuts down a fresh view 120 ms after Show without waiting for its core. The same
            // zero-process and no-core checks then apply.
            var early = CreateView(profileKey, pageUrl);
            var earlyWindow = CreateWindow(early, "启动中关闭自检");
            earlyWindow.Show();
            await Task.Delay(120);
            early.Shutdown();
            BrowserEnvironment.Forget(early.ProfileRoot);
            earlyWindow.Close();
            var earlyGone = await WaitForProfileProcessesAsync(profileKey, 0, ProcessExitTimeout);
            var earlyIds = await ProfileProcessIdsAsync(profileKey);
            Check("初始化过程中关闭不遗留进程", earlyGone, "pid=" + string.Join(',', earlyIds), ref failed, report);
            Check("初始化过程中关闭后内核不可用", early.Core == null && early.IsShutdown,
                $"shutdown={early.IsShutdown};core={(early.Core == null ? "null" : "alive")}", ref failed, report);
        }
        catch (Exception ex)
        {
            // Any exception counts as one failure and skips the remaining checks; the full
            // exception text is appended.
            failed++; report.AppendLine("FAIL  生命周期冒烟异常  —— " + ex.GetType().Name + ": " + ex.Message);
            report.AppendLine(ex.ToString());
        }
        finally
        {
            try
            {
                // The folder is deleted only when no matching process is listed. A failed or
                // timed-out query also returns an empty list, so deletion is attempted then too.
                if (Directory.Exists(profileRoot) && (await ProfileProcessIdsAsync(profileKey)).Count == 0)
                    Directory.Delete(profileRoot, true);
            }
            catch { }
            try { File.Delete(pagePath); } catch { }
            report.AppendLine($"elapsed={(int)(DateTime.Now - started).TotalSeconds}s");
            // Runs in finally, so a report is produced even after an exception.
            Write(outputPath, report);
        }
        // Zero means every check passed.
        return failed;
    }

    /// <summary>
    /// Builds a view for a Store record carrying the run's profile key, with its initial URL
    /// pointing at the temp page.
    /// </summary>
    private static MerchantBrowserView CreateView(string profileKey, string pageUrl) =>
        new(new Store(1, "WebView 生命周期自检", "smoke-webview", "美团", "测试", "", "", "营业中", "", "", "",
                DateTime.Now.ToString("s"), null, false, profileKey, "", ""),
            null, null)
        {
            Quiet = true,
            ProbeMode = true,
            InitialUrlOverride = pageUrl
        };

    private static System.Windows.Window CreateWindow(MerchantBrowserView view, string title) =>
        new()
        {
            Title = "evbedor " + title,
            Width = 720, Height = 480,
            ShowInTaskbar = false, WindowStyle = System.Windows.WindowStyle.ToolWindow,
            Content = view
        };

    /// <summary>
    /// Polls every 500 ms until the count equals expected. After the deadline it makes one last
    /// query, so a change at the very end still passes.
    /// </summary>
    private static async Task<bool> WaitForProfileProcessesAsync(string profileKey, int expected, TimeSpan timeout)
    {
        var deadline = DateTime.Now + timeout;
        while (DateTime.Now < deadline)
        {
            if ((await ProfileProcessIdsAsync(profileKey)).Count == expected) return true;
            await Task.Delay(500);
        }
        return (await ProfileProcessIdsAsync(profileKey)).Count == expected;
    }

    private static async Task<List<int>> ProfileProcessIdsAsync(string profileKey)
    {
        // Single quotes in the key are doubled for the PowerShell single-quoted literal. A null
        // key becomes empty, and the pattern then matches every msedgewebview2.exe process.
        var script =
            "$p=Get-CimInstance Win32_Process -Filter \"Name='msedgewebview2.exe'\" -ErrorAction SilentlyContinue | " +
            "Where-Object { $_.CommandLine -like '*" + (profileKey ?? "").Replace("'", "''") + "*' } | ForEach-Object { $_.ProcessId }; if($p){$p -join ','}";
        var psi = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
        };
        // ArgumentList passes the script as one argument, so no hand-built command-line quoting is
        // involved.
        psi.ArgumentList.Add("-NoProfile");
        psi.ArgumentList.Add("-NonInteractive");
        psi.ArgumentList.Add("-Command");
        psi.ArgumentList.Add(script);
        using var process = Process.Start(psi);
        // A process that fails to start yields an empty list, the same as zero matches.
        if (process == null) return new List<int>();
        // Standard output is read before waiting so a full pipe cannot stall the script.
        var output = process.StandardOutput.ReadToEndAsync();
        // After 20 seconds the PowerShell process tree is killed and an empty list is returned.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException) { try { process.Kill(true); } catch { } return new List<int>(); }
        // For example, output "1204,988\r\n" parses to [988, 1204]. Non-numeric and non-positive
        // entries are dropped, and duplicates are removed.
        return (await output).Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(value => int.TryParse(value.Trim(), out var id) ? id : 0)
            .Where(id => id > 0)
            .Distinct()
            .OrderBy(id => id)
            .ToList();
    }

    /// <summary>
    /// Increments the caller's failure count by reference and appends one line per check.
    /// </summary>
    private static void Check(string name, bool passed, string detail, ref int failed, StringBuilder report)
    {
        if (!passed) failed++;
        report.AppendLine($"{(passed ? "PASS" : "FAIL")}  {name}  —— {detail}");
    }

    private static void Write(string outputPath, StringBuilder report)
    {
        // Prefixes the report with the version and a local timestamp.
        var text = $"evbedor WebView 生命周期实测  v{CrashReporter.VersionText}  {DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}{report}";
        Console.WriteLine(text);
        // Newlines become " | " so the log entry stays on one line.
        AppLog.Write("WebView 生命周期实测完成：" + text.Replace(Environment.NewLine, " | "));
        try
        {
            // A bare file name has no directory part and is written to the current directory.
            var outputDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(outputDir)) Directory.CreateDirectory(outputDir);
            // Overwrites any existing file. A write failure is only logged; the console and log
            // copies are already written.
            File.WriteAllText(outputPath, text, new UTF8Encoding(false));
        }
        catch (Exception ex) { AppLog.Write("WebView 生命周期报告写入失败", ex); }
    }
}
