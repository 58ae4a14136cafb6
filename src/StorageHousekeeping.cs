/*
 * Measures and trims the application's local data folder under the user's local application data,
 * which holds logs, per-store browser profiles, reports and an API browser folder. Size and count
 * helpers feed a StorageReport, which Describe turns into one summary line. Clean runs the chosen
 * trim passes and collects their freed bytes and counts into a StorageCleanResult. AutoHousekeep
 * and PeriodicHousekeep each check a timestamp file under Data so they run at most once per 20
 * hours. HousekeepCommand.Run does a one-off report or full clean and sends the summary to a file,
 * the log and the console. Each trim pass swallows a failed delete and keeps going.
 */
using System.IO;

namespace Norvetra;

public static class StorageHousekeeping
{
    /// <summary>
    /// Limits checked by the trim passes. The total log limit only applies once the 20 newest logs
    /// are kept, and the profile limit decides whether the automatic and periodic runs touch
    /// profiles at all.
    /// </summary>
    public const long LogTotalLimitBytes = 200 * 1024 * 1024;
    public const long LogFileLimitBytes = 20 * 1024 * 1024;
    public const long ProfileTotalLimitBytes = 1500L * 1024 * 1024;
    public const int ReportKeepFiles = 40;

    /// <summary>
    /// Recomputed on every access. Every other folder, including the Data folder that holds the
    /// stamp files, sits below this root.
    /// </summary>
    static string LocalFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvetra");
    public static string LogFolder => Path.Combine(LocalFolder, "Logs");
    public static string ProfileFolder => Path.Combine(LocalFolder, "StoreProfiles");
    public static string ReportFolder => Path.Combine(LocalFolder, "Reports");
    public static string ApiBrowserFolder => Path.Combine(LocalFolder, "ApiBrowser");
    static string AutoCleanStampFile => Path.Combine(LocalFolder, "Data", "last-auto-clean.txt");
    static string OrphanCleanStampFile => Path.Combine(LocalFolder, "Data", "last-orphan-clean.txt");

    /// <summary>
    /// Sums the file lengths under the whole tree. A missing folder gives 0, and a file whose
    /// length can't be read is left out of the sum. A failure while enumerating also returns 0, not
    /// the partial sum reached so far.
    /// </summary>
    public static long FolderBytes(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return 0;
            long size = 0;
            foreach (var file in new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                try { size += file.Length; } catch { }
            }
            return size;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Counts files in all subfolders and returns 0 when the folder is missing or enumeration
    /// throws.
    /// </summary>
    public static long FileCount(string path)
    {
        try { return Directory.Exists(path) ? new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).LongCount() : 0; }
        catch { return 0; }
    }

    /// <summary>
    /// TotalBytes covers the whole root, including Data and anything outside the named folders, so
    /// it can be larger than the sum of the other fields.
    /// </summary>
    public static StorageReport Report()
    {
        return new StorageReport(
            TotalBytes: FolderBytes(LocalFolder),
            LogBytes: FolderBytes(LogFolder),
            LogFiles: FileCount(LogFolder),
            ProfileBytes: FolderBytes(ProfileFolder),
            ProfileFiles: FileCount(ProfileFolder),
            ReportBytes: FolderBytes(ReportFolder),
            ApiBrowserBytes: FolderBytes(ApiBrowserFolder));
    }

    public static string Describe(StorageReport report)
        => $"合计 {Mb(report.TotalBytes)}｜日志 {Mb(report.LogBytes)}（{report.LogFiles} 个文件）｜" +
           $"店铺档案 {Mb(report.ProfileBytes)}（{report.ProfileFiles} 个文件）｜报表 {Mb(report.ReportBytes)}｜嗅探缓存 {Mb(report.ApiBrowserBytes)}";

    /// <summary>
    /// Values below 1 GiB are shown in MB with one decimal and larger values in GB with two. For
    /// example, 524288 bytes gives "0.5 MB" and 1610612736 bytes gives "1.50 GB".
    /// </summary>
    public static string Mb(long bytes)
        => bytes < 1024L * 1024L * 1024L ? $"{bytes / 1048576.0:0.0} MB" : $"{bytes / 1073741824.0:0.00} GB";

    /// <summary>
    /// Freed bytes add up the sizes each pass measured just before deleting. Before and after are
    /// separate scans of the whole root, so their difference need not match freed.
    /// </summary>
    public static StorageCleanResult Clean(bool logs, bool caches, bool reports, bool orphanProfiles, IReadOnlyCollection<string>? liveProfileKeys = null)
    {
        var details = new List<string>();
        long before = FolderBytes(LocalFolder);
        long freed = 0;
        if (logs)
        {
            var (bytes, count) = TrimLogs(LogFileLimitBytes, LogTotalLimitBytes);
            freed += bytes;
            details.Add($"日志：清理 {count} 个文件，释放 {Mb(bytes)}");
        }
        if (caches)
        {
            var (bytes, count) = ClearBrowserCaches();
            freed += bytes;
            details.Add($"浏览器缓存：清理 {count} 个缓存目录，释放 {Mb(bytes)}");
            var (apiBytes, apiCount) = TrimApiJournals(keepDays: 2);
            freed += apiBytes;
            details.Add($"接口日志：清理 {apiCount} 个文件，释放 {Mb(apiBytes)}");
        }
        if (reports)
        {
            var (bytes, count) = TrimReports();
            freed += bytes;
            details.Add($"报表：清理 {count} 个文件，释放 {Mb(bytes)}");
        }
        // With no live keys, every profile directory would look orphaned, so the pass is skipped
        // and adds no detail line.
        if (orphanProfiles && liveProfileKeys is { Count: > 0 })
        {
            var (bytes, count) = ClearOrphanProfiles(liveProfileKeys);
            freed += bytes;
            details.Add($"无效店铺档案：清理 {count} 个目录，释放 {Mb(bytes)}");
        }
        long after = FolderBytes(LocalFolder);
        // This fallback line appears only when no pass ran, for example when all flags are false,
        // or when only orphanProfiles is set with an empty key set.
        if (details.Count == 0) details.Add("没有需要清理的内容");
        return new StorageCleanResult(freed, before, after, details);
    }

    /// <summary>保留最近 20 个日志；总量超过上限时从最早的文件删起。</summary>
    public static (long bytes, int count) TrimLogs(long fileLimit = LogFileLimitBytes, long totalLimit = LogTotalLimitBytes)
    {
        long freed = 0;
        int removed = 0;
        try
        {
            if (!Directory.Exists(LogFolder)) return (0, 0);
            // Only the top level is scanned, newest first, so the first 20 entries are always
            // kept. After that, a file is deleted if adding it would push the kept total past the
            // limit. For example, with 25 files of 15 MB and a 200 MB limit, the first 20 already
            // keep 300 MB, so the other 5 are deleted.
            var files = new DirectoryInfo(LogFolder).EnumerateFiles("*", SearchOption.TopDirectoryOnly)
                .OrderByDescending(file => file.LastWriteTime)
                .ToList();
            long kept = 0;
            for (int i = 0; i < files.Count; i++)
            {
                long size;
                // A file whose length can't be read is skipped. It is neither deleted nor counted
                // toward the kept total.
                try { size = files[i].Length; } catch { continue; }
                if (i >= 20 && kept + size > totalLimit)
                {
                    try
                    {
                        files[i].Delete();
                        freed += size;
                        removed++;
                    }
                    catch { }
                    // A deleted file adds nothing to the kept total, so a smaller, older file
                    // later in the list can still fit under the limit.
                    continue;
                }
                kept += size;
            }
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("日志清理失败：" + ex.Message);
        }
        return (freed, removed);
    }

    public static (long bytes, int count) TrimApiJournals(int keepDays)
    {
        long freed = 0;
        int removed = 0;
        try
        {
            if (!Directory.Exists(LogFolder)) return (0, 0);
            // Without a search option, only the top level of the log folder is scanned. These
            // files also count toward the TrimLogs limit and can be deleted by that pass.
            foreach (var file in new DirectoryInfo(LogFolder).EnumerateFiles("api-*.jsonl"))
            {
                // Only files last written before now minus keepDays are deleted. With keepDays 2,
                // a file written three days ago is removed and one written yesterday stays.
                if (file.LastWriteTime >= DateTime.Now.AddDays(-keepDays)) continue;
                long size = file.Length;
                try { file.Delete(); freed += size; removed++; } catch { }
            }
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("接口日志清理失败：" + ex.Message);
        }
        return (freed, removed);
    }

    /// <summary>删除浏览器运行缓存目录，保留 Cookies / Local Storage 等登录态。</summary>
    public static (long bytes, int count) ClearBrowserCaches()
    {
        long freed = 0;
        int removed = 0;
        var roots = new[] { ProfileFolder, ApiBrowserFolder };
        foreach (string root in roots)
        {
            if (!Directory.Exists(root)) continue;
            try
            {
                // The list is built before any deletion, so removing directories doesn't disturb
                // the enumeration. A matching folder nested inside one that was already deleted
                // fails to delete, and that failure is swallowed without being counted.
                foreach (var dir in new DirectoryInfo(root).EnumerateDirectories("*", SearchOption.AllDirectories).ToList())
                {
                    // The name is matched case-insensitively at any depth below either root.
                    if (!CacheFolderNames.Contains(dir.Name)) continue;
                    long size = FolderBytes(dir.FullName);
                    try { dir.Delete(recursive: true); freed += size; removed++; } catch { }
                }
            }
            catch (Exception ex)
            {
                AppLog.WriteDebug("浏览器缓存清理失败：" + ex.Message);
            }
        }
        return (freed, removed);
    }

    /// <summary>删除不属于任何当前门店、且 3 天内未改动的档案目录。</summary>
    public static (long bytes, int count) ClearOrphanProfiles(IReadOnlyCollection<string> liveProfileKeys)
    {
        long freed = 0;
        int removed = 0;
        if (!Directory.Exists(ProfileFolder)) return (0, 0);
        try
        {
            foreach (var dir in new DirectoryInfo(ProfileFolder).EnumerateDirectories())
            {
                // Enumerable.Contains uses the collection's own Contains when it has one, so a
                // HashSet passed in keeps its comparer. The set built in HousekeepCommand is
                // case-insensitive.
                if (liveProfileKeys.Contains(dir.Name)) continue;
                // Only the directory's own timestamp is checked, not the newest file inside it.
                if (dir.LastWriteTime > System.DateTime.Now.AddDays(-3)) continue;
                long size = FolderBytes(dir.FullName);
                try { dir.Delete(recursive: true); freed += size; removed++; } catch { }
            }
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("无效档案清理失败：" + ex.Message);
        }
        return (freed, removed);
    }

    /// <summary>报表文件和目录只留最近的。</summary>
    public static (long bytes, int count) TrimReports(int keep = ReportKeepFiles)
    {
        long freed = 0;
        int removed = 0;
        try
        {
            var folder = new DirectoryInfo(ReportFolder);
            if (!folder.Exists) return (0, 0);
            // Files and directories are ranked separately, so up to keep files and keep
            // directories stay at the top level.
            foreach (var file in folder.EnumerateFiles().OrderByDescending(file => file.LastWriteTime).Skip(keep).ToList())
            {
                long size = file.Length;
                try { file.Delete(); freed += size; removed++; } catch { }
            }
            foreach (var dir in folder.EnumerateDirectories().OrderByDescending(item => item.LastWriteTime).Skip(keep).ToList())
            {
                long size = FolderBytes(dir.FullName);
                try { dir.Delete(recursive: true); freed += size; removed++; } catch { }
            }
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("报表清理失败：" + ex.Message);
        }
        return (freed, removed);
    }

    /// <summary>静默做一轮瘦身，每 20 小时最多执行一次。</summary>
    public static void AutoHousekeep()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AutoCleanStampFile)!);
            if (File.Exists(AutoCleanStampFile))
            {
                // An unreadable stamp lets the run go ahead. A stamp in the future gives negative
                // hours, which counts as under 20, so the run is skipped.
                if (DateTime.TryParse(File.ReadAllText(AutoCleanStampFile), out var last) && (DateTime.Now - last).TotalHours < 20)
                    return;
            }
            // The stamp is written before any cleanup, so a run that throws part way is not
            // retried for another 20 hours.
            File.WriteAllText(AutoCleanStampFile, DateTime.Now.ToString("s"));

            // 1. 日志
            long logBytes = FolderBytes(LogFolder);
            // This check only decides whether to log. TrimLogs below runs either way.
            if (logBytes > LogTotalLimitBytes)
                AppLog.Write("自动体检：日志占用 " + Mb(logBytes) + " 超过上限，开始清理");
            TrimLogs();

            // 2. 报表
            TrimReports();

            // 3. 浏览器缓存（只在超过上限时才删，登录态保留）
            long profileBytes = FolderBytes(ProfileFolder);
            long profileFiles = FileCount(ProfileFolder);
            // Browser caches are cleared only when the profile folder passes 1500 MB or 40000
            // files.
            if (profileBytes > ProfileTotalLimitBytes || profileFiles > 40000)
            {
                var (freed, count) = ClearBrowserCaches();
                if (freed > 0)
                    AppLog.Write($"自动体检：浏览器缓存释放 {Mb(freed)}（{count} 个缓存目录，登录态保留）");
            }

            var report = Report();
            AppLog.Write("自动体检完成：" + Describe(report));
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("自动体检失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Makes concurrent PeriodicHousekeep calls take turns, so only one can pass the stamp check
    /// and write the stamp. AutoHousekeep does not take this lock.
    /// </summary>
    static readonly object HousekeepingGate = new();

    /// <summary>定时体检（约 20 小时一次）。</summary>
    public static void PeriodicHousekeep(IReadOnlyCollection<string> liveProfileKeys)
    {
        // Without live keys, orphan cleanup would treat every profile as unused. The method
        // returns before the stamp is read or written, so a later call with keys can still run.
        if (liveProfileKeys.Count == 0) return;
        lock (HousekeepingGate)
        {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(OrphanCleanStampFile)!);
            if (File.Exists(OrphanCleanStampFile) &&
                DateTime.TryParse(File.ReadAllText(OrphanCleanStampFile), out var last) &&
                (DateTime.Now - last).TotalHours < 20)
                return;
            File.WriteAllText(OrphanCleanStampFile, DateTime.Now.ToString("s"));
            TrimLogs();
            TrimReports();
            // Orphaned profiles are removed only when the profile folder is over its size limit.
            // Logs and reports are trimmed on every run that passes the stamp check.
            if (FolderBytes(ProfileFolder) > ProfileTotalLimitBytes)
            {
                var (freed, count) = ClearOrphanProfiles(liveProfileKeys);
                if (count > 0)
                    AppLog.Write($"周期维护：清理无效店铺档案 {count} 个，释放 {Mb(freed)}");
            }
            AppLog.Write("周期维护完成：" + Describe(Report()));
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("周期维护失败：" + ex.Message);
        }
        }
    }

    static readonly HashSet<string> CacheFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        // 浏览器运行缓存：磁盘缓存 / 着色器 / 服务工作线程脚本
        // 只删这些，不碰 Cookies / Local Storage / IndexedDB（登录态都在这些里）
        "Cache", "Code Cache", "GPUCache", "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache",
        "GrShaderCache", "ShaderCache", "GraphiteDawnCache",
        "BrowserMetrics", "Crashpad", "component_crx_cache", "extensions_crx_cache",
        "Subresource Filter", "Speech Recognition", "SmartScreen", "Segmentation Platform",
        "optimization_guide_model_store",
        "CacheStorage", "ScriptCache", "Safe Browsing Network", "File System", "blob_storage", "shared_proto_db",
    };
}

/// <summary>
/// A snapshot from Report. Each field comes from its own folder scan.
/// </summary>
public sealed record StorageReport(long TotalBytes, long LogBytes, long LogFiles, long ProfileBytes, long ProfileFiles, long ReportBytes, long ApiBrowserBytes);

/// <summary>
/// Details holds one line per pass that ran, or a single fallback line when none ran.
/// </summary>
public sealed record StorageCleanResult(long FreedBytes, long BeforeBytes, long AfterBytes, List<string> Details);

/// <summary>磁盘体检入口。</summary>
public static class HousekeepCommand
{
    /// <summary>统计本机数据占用，非试运行时清理，并把结果写入文件。</summary>
    public static int Run(string mode, string outputPath)
    {
        // Only "dry" or "report", in any letter case, skip the cleanup. Any other mode, including
        // null, runs a full clean.
        bool dryRun = string.Equals(mode, "dry", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(mode, "report", StringComparison.OrdinalIgnoreCase);
        var lines = new List<string> { $"美宝磁盘体检  v{CrashReporter.VersionText}  {DateTime.Now:yyyy-MM-dd HH:mm:ss}" };
        var before = StorageHousekeeping.Report();
        lines.Add("清理前：" + StorageHousekeeping.Describe(before));
        if (dryRun)
        {
            lines.Add("（试运行：只统计，不清理）");
        }
        else
        {
            // The comparer makes the orphan check ignore letter case, because ClearOrphanProfiles
            // calls this set's own Contains.
            var liveProfileKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var appState = new SecureDataStore().Load();
                if (appState != null)
                {
                    foreach (var storeInfo in appState.Stores)
                        liveProfileKeys.Add(string.IsNullOrWhiteSpace(storeInfo.ProfileKey) ? storeInfo.Platform + "-" + storeInfo.Id : storeInfo.ProfileKey);
                }
                lines.Add($"当前门店 {appState?.Stores.Count ?? 0} 家，商品资料 {appState?.Products.Count ?? 0} 条");
            }
            catch (Exception ex)
            {
                // When loading fails, the key set stays empty. Clean then skips the orphan profile
                // pass but still trims logs, caches and reports.
                lines.Add("读取本机数据失败：" + ex.Message);
            }
            lines.Add($"需要保留的店铺档案 {liveProfileKeys.Count} 个");
            var result = StorageHousekeeping.Clean(logs: true, caches: true, reports: true, orphanProfiles: true, liveProfileKeys: liveProfileKeys);
            lines.AddRange(result.Details);
            var after = StorageHousekeeping.Report();
            lines.Add("清理后：" + StorageHousekeeping.Describe(after));
            lines.Add($"合计释放 {StorageHousekeeping.Mb(result.FreedBytes)}（{StorageHousekeeping.Mb(result.BeforeBytes)} → {StorageHousekeeping.Mb(result.AfterBytes)}）");
        }
        try
        {
            // A bare file name has no directory part and is written to the current directory. A
            // failed write is swallowed, and the summary still goes to the log and console.
            var outputDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(outputDir)) Directory.CreateDirectory(outputDir);
            File.WriteAllText(outputPath, string.Join(Environment.NewLine, lines));
        }
        catch { }
        AppLog.Write("磁盘体检：" + string.Join("｜", lines));
        Console.WriteLine(string.Join(Environment.NewLine, lines));
        // Returns 0 whether or not loading, cleaning or writing the file failed.
        return 0;
    }
}
