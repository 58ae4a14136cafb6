/*
 * Builds a zip bundle of diagnostic text, and can later send a bundle's contents as one JSON post.
 * CreateBundle gathers three text sections: the report header with optional exception details,
 * machine and storage facts, and the tails of the newest log files. It writes them, plus a small
 * JSON count summary, as zip entries in the reports folder and returns the zip path. UploadAsync
 * reads each entry of such a zip back as UTF-8 text into one capped string and posts it with a
 * bearer token, reporting the result as a bool rather than throwing.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Norvetra;

public static class CrashReporter
{
    /// <summary>
    /// The cap counts chars (UTF-16 units), not bytes; entries past it are cut or dropped.
    /// </summary>
    private const int MaxUploadChars = 300_000;

    public static string Folder
    {
        // Each read rebuilds the path under the per-user local app data folder and creates the
        // directory if it is absent, so callers can write into it straight away.
        get
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvetra", "Reports");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static string VersionText
    {
        get
        {
            var version = typeof(CrashReporter).Assembly.GetName().Version ?? new Version(1, 0, 0);
            return $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    public static string CreateBundle(string title, Exception? error, string? note, AppState? state = null)
    {
        // The stamp has one-second resolution, so two bundles made in the same second get the same
        // path, and the second ZipFile.Open in Create mode throws because the file already exists.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var bundle = Path.Combine(Folder, $"美宝反馈包-{stamp}.zip");
        var reportText = new StringBuilder();
        reportText.AppendLine("美宝反馈包");
        reportText.AppendLine("生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        reportText.AppendLine("版本：" + VersionText);
        // A null error marks the bundle as user-initiated feedback; otherwise the exception type,
        // message and stack trace follow after a blank line.
        reportText.AppendLine("类型：" + (error == null ? "用户主动反馈" : "异常反馈"));
        reportText.AppendLine("标题：" + title);
        if (!string.IsNullOrWhiteSpace(note))
        {
            reportText.AppendLine("用户描述：" + note);
        }
        if (error != null)
        {
            reportText.AppendLine();
            reportText.AppendLine("异常：" + error.GetType().FullName + ": " + error.Message);
            reportText.AppendLine(error.StackTrace ?? "");
        }

        var environmentText = new StringBuilder();
        environmentText.AppendLine("操作系统：" + Environment.OSVersion);
        environmentText.AppendLine("64 位系统：" + Environment.Is64BitOperatingSystem);
        environmentText.AppendLine("处理器数：" + Environment.ProcessorCount);
        environmentText.AppendLine("运行库：" + Environment.Version);
        environmentText.AppendLine("程序目录：" + AppContext.BaseDirectory);
        // Integer division to whole megabytes, so 157,286,400 bytes prints as 150.
        environmentText.AppendLine("进程内存：" + (Environment.WorkingSet / (1024 * 1024)) + " MB");
        environmentText.AppendLine("数据目录：" + new SecureDataStore().DataFolder);
        // A disk-report failure is written into the text rather than stopping the bundle.
        try
        {
            var disk = StorageHousekeeping.Report();
            environmentText.AppendLine("磁盘占用：" + StorageHousekeeping.Describe(disk));
        }
        catch (Exception ex)
        {
            environmentText.AppendLine("磁盘占用：读取失败 " + ex.Message);
        }
        if (state != null)
        {
            environmentText.AppendLine("门店数量：" + state.Stores.Count);
            environmentText.AppendLine("商品资料数量：" + state.Products.Count);
            environmentText.AppendLine("操作日志条数：" + state.AuditEntries.Count);
        }

        var logText = new StringBuilder();
        try
        {
            var logDir = new DirectoryInfo(StorageHousekeeping.LogFolder);
            if (logDir.Exists)
            {
                // Takes at most the three most recently written .log files, newest first, each cut
                // to its last 1200 lines by ReadTail.
                foreach (var file in logDir.EnumerateFiles("*.log").OrderByDescending(file => file.LastWriteTime).Take(3).ToList())
                {
                    logText.AppendLine("===== " + file.Name + " =====");
                    foreach (var line in ReadTail(file.FullName, 1200))
                    {
                        logText.AppendLine(line);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logText.AppendLine("日志读取失败：" + ex.Message);
        }

        try
        {
            // The using scope closes and flushes the archive before the path is logged and
            // returned; any write failure is logged and rethrown to the caller.
            using var archive = ZipFile.Open(bundle, ZipArchiveMode.Create);
            WriteEntry(archive, "反馈说明.txt", reportText.ToString());
            WriteEntry(archive, "系统环境.txt", environmentText.ToString());
            WriteEntry(archive, "运行日志.log", logText.ToString());
            // Without state the summary entry is an empty JSON object.
            var metaJson = state == null
                ? "{}"
                : JsonSerializer.Serialize(new { Stores = state.Stores.Count, Products = state.Products.Count });
            WriteEntry(archive, "数据概览.json", metaJson);
        }
        catch (Exception ex)
        {
            AppLog.Write("生成反馈包失败", ex);
            throw;
        }

        AppLog.Write("已生成反馈包 " + bundle);
        return bundle;
    }

    /// <summary>
    /// A missing or corrupt zip and any network error are logged at debug level and return false; a
    /// non-success HTTP status also returns false.
    /// </summary>
    public static async Task<bool> UploadAsync(string token, string bundlePath, string note)
    {
        try
        {
            var text = new StringBuilder();
            text.AppendLine("note=" + note);
            using (var archive = ZipFile.OpenRead(bundlePath))
            {
                foreach (var entry in archive.Entries)
                {
                    // An empty Name marks a directory entry, which has no content to read.
                    if (entry.Name.Length == 0)
                    {
                        continue;
                    }
                    text.AppendLine().AppendLine("===== " + entry.FullName + " =====");
                    using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
                    var contentText = await reader.ReadToEndAsync();
                    // Trims the entry so that the total just reaches the cap, and Math.Max keeps
                    // the length from going negative once the header alone has passed it; with
                    // 299,000 chars so far, a 5,000-char entry is cut to 1,000.
                    if (text.Length + contentText.Length > MaxUploadChars)
                    {
                        contentText = contentText[..Math.Max(0, MaxUploadChars - text.Length)];
                    }
                    text.AppendLine(contentText);
                    // Once the cap is reached the remaining entries are skipped; the newline from
                    // AppendLine can leave the text slightly over the cap.
                    if (text.Length >= MaxUploadChars)
                    {
                        break;
                    }
                }
            }

            var json = JsonSerializer.Serialize(new { title = Environment.MachineName, version = VersionText, content_text = text.ToString() });
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.feedback-service.example/api/v2/feedback");
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            using var response = await http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            AppLog.WriteDebug("反馈包上传响应：" + body);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("反馈包上传失败：" + ex.Message);
            return false;
        }
    }

    private static IEnumerable<string> ReadTail(string path, int lines)
    {
        try
        {
            // Reads the whole file and keeps only the end: 5,000 lines with a limit of 1200 skips
            // the first 3,800. A file at or under the limit is returned whole, and a read error
            // yields nothing, so one bad log doesn't stop the others.
            var all = File.ReadAllLines(path);
            return all.Length > lines ? all.Skip(all.Length - lines) : all;
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static void WriteEntry(ZipArchive archive, string name, string content)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Fastest);
        using var stream = entry.Open();
        // Writes UTF-8 without a byte-order mark; disposing the writer flushes the text into the
        // entry.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(content);
    }
}
