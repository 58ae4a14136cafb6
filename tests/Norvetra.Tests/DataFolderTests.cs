/*
 * Tests crash bundles and storage housekeeping against the program's Logs, Reports and browser
 * folders under the test data root. Both classes join one xUnit collection so they never run in
 * parallel, since one writes logs that the other may delete. Each test makes its own files with
 * chosen sizes and write times, runs the program code, checks the outcome, and then deletes what
 * it made.
 */
using System.IO.Compression;

namespace Norvetra.Tests;

/// <summary>Crash bundles and housekeeping both read and change the program's Logs and Reports folders.</summary>
[CollectionDefinition(Name)]
public sealed class DataFolderCollection
{
    public const string Name = "program data folder";
}

[Collection(DataFolderCollection.Name)]
public class CrashReportTests
{
    [Fact]
    public void BundleHoldsVersionEnvironmentAndTheNewestLogs()
    {
        Directory.CreateDirectory(StorageHousekeeping.LogFolder);
        var now = DateTime.Now;
        // Write times put crash-a ten days back and crash-b to crash-d one to three hours ahead,
        // so b, c and d are the newest logs and a is not.
        var logs = new[] { ("crash-a.log", -10 * 24.0), ("crash-b.log", 1), ("crash-c.log", 2), ("crash-d.log", 3) }
            .Select(pair =>
            {
                var path = Path.Combine(StorageHousekeeping.LogFolder, pair.Item1);
                // crash-d gets 1201 lines, numbered 0 to 1200, one more than the bundle keeps.
                var lines = Enumerable.Range(0, pair.Item1 == "crash-d.log" ? 1201 : 2).Select(i => $"{pair.Item1} line {i}");
                File.WriteAllLines(path, lines);
                // ahead of the program's own log of today, so these three are the newest
                File.SetLastWriteTime(path, now.AddHours(pair.Item2));
                return path;
            }).ToList();
        string? bundle = null;
        try
        {
            var state = new AppState([new Store(1, "城南店", "1", "美团", "", "", "", "", "", "", "", "", null, false)], [], []);
            // The user description passed here must appear in the report, and the state supplies
            // the store count.
            bundle = CrashReporter.CreateBundle("上次异常退出反馈包", null, "上次启动时间 09:30", state);
            Assert.Equal(CrashReporter.Folder, Path.GetDirectoryName(bundle));

            using var zip = ZipFile.OpenRead(bundle);
            string Entry(string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();
            var report = Entry("反馈说明.txt");
            Assert.Contains("版本：" + CrashReporter.VersionText, report);
            Assert.Contains("类型：用户主动反馈", report);
            Assert.Contains("用户描述：上次启动时间 09:30", report);
            var environment = Entry("系统环境.txt");
            Assert.Contains("处理器数：" + Environment.ProcessorCount, environment);
            Assert.Contains("数据目录：" + Path.Combine(TestData.Root, "data", "Norvetra", "Data"), environment);
            Assert.Contains("门店数量：1", environment);
            var log = Entry("运行日志.log");
            Assert.Contains("===== crash-d.log =====", log);
            Assert.Contains("crash-b.log line 1", log);
            Assert.DoesNotContain("crash-a.log", log);
            // only the last 1200 lines of a long log
            Assert.DoesNotContain("crash-d.log line 0" + Environment.NewLine, log);
            Assert.Contains("crash-d.log line 1200", log);
            // The summary counts the one store and the empty second list.
            Assert.Equal("""{"Stores":1,"Products":0}""", Entry("数据概览.json"));
        }
        finally
        {
            logs.ForEach(File.Delete);
            if (bundle is not null) File.Delete(bundle);
        }
    }

    [Fact]
    public void BundleThatCannotBeWrittenThrowsInsteadOfGivingAPath()
    {
        // the names the next few seconds' bundles would take are already taken by folders
        var start = DateTime.Now;
        // Bundle names carry the time to the second, so folders for the next ten seconds cover the
        // name the call picks even if the clock ticks over meanwhile.
        var taken = Enumerable.Range(0, 10)
            .Select(second => Path.Combine(CrashReporter.Folder, $"美宝反馈包-{start.AddSeconds(second):yyyyMMdd-HHmmss}.zip")).ToList();
        taken.ForEach(path => Directory.CreateDirectory(path));
        try
        {
            // Any exception passes; what matters is that no path comes back.
            Assert.ThrowsAny<Exception>(() => CrashReporter.CreateBundle("反馈", new InvalidOperationException("boom"), null));
        }
        finally
        {
            taken.ForEach(path => Directory.Delete(path));
        }
    }
}

[Collection(DataFolderCollection.Name)]
public class HousekeepingTests
{
    private const long MB = 1024 * 1024;

    private static string Make(string folder, string name, long bytes, DateTime written)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        // sizes are set, not written: the files stay sparse and take no disk
        using (var file = File.Create(path)) file.SetLength(bytes);
        File.SetLastWriteTime(path, written);
        return path;
    }

    [Fact]
    public void DryRunOnlyReportsAndCleanRemovesOldLogsCachesAndReportsAndSaysWhatWasFreed()
    {
        var now = DateTime.Now;
        var logs = StorageHousekeeping.LogFolder;
        // Twenty small logs written within the last 20 hours, all of which must survive.
        var recentLogs = Enumerable.Range(1, 20).Select(i => Make(logs, $"hk-{i:00}.log", 100, now.AddHours(-i))).ToList();
        var recentJournal = Make(logs, "api-hk-new.jsonl", 100, now.AddHours(-21));
        // A 3-day-old 1 MB journal and a 30-day-old 201 MB log are the two log-folder files
        // expected to go.
        var oldJournal = Make(logs, "api-hk-old.jsonl", 1 * MB, now.AddDays(-3));
        var oldBigLog = Make(logs, "hk-old.log", 201 * MB, now.AddDays(-30));
        var profile = Path.Combine(StorageHousekeeping.ProfileFolder, "美团-hk", "EBWebView", "Default");
        // The Cache folder under the browser profile is cleared, but the Cookies file beside it
        // must stay.
        var profileCache = Make(Path.Combine(profile, "Cache"), "data_0", 3 * MB, now);
        var cookies = Make(profile, "Cookies", 100, now);
        var snifferCache = Make(Path.Combine(StorageHousekeeping.ApiBrowserFolder, "Default", "Code Cache"), "js", 2 * MB, now);
        // The two reports past ReportKeepFiles are the oldest by minutes and 1 MB each, while the
        // kept ones are 10 bytes.
        var reports = Enumerable.Range(1, StorageHousekeeping.ReportKeepFiles + 2)
            .Select(i => Make(StorageHousekeeping.ReportFolder, $"hk-report-{i:00}.csv", i > StorageHousekeeping.ReportKeepFiles ? MB : 10, now.AddMinutes(-i)))
            .ToList();
        List<string> all = [.. recentLogs, recentJournal, oldJournal, oldBigLog, profileCache, cookies, snifferCache, .. reports];
        var reportFile = Path.Combine(TestData.Root, "tmp", "housekeep-" + Guid.NewGuid().ToString("N") + ".txt");

        // Run returns 0 in both modes; the dry run writes its report but removes nothing and
        // prints no total.
        Assert.Equal(0, HousekeepCommand.Run("dry", reportFile));
        var dry = File.ReadAllText(reportFile);
        Assert.Contains("清理前：", dry);
        Assert.Contains("（试运行：只统计，不清理）", dry);
        Assert.DoesNotContain("合计释放", dry);
        Assert.All(all, path => Assert.True(File.Exists(path), path));

        Assert.Equal(0, HousekeepCommand.Run("clean", reportFile));
        // Expected removals: the old log and journal, both cache files, and the two oldest
        // reports.
        List<string> gone = [oldBigLog, oldJournal, profileCache, snifferCache, .. reports.Skip(StorageHousekeeping.ReportKeepFiles)];
        Assert.All(gone, path => Assert.False(File.Exists(path), path));
        Assert.All(all.Except(gone), path => Assert.True(File.Exists(path), path));

        var text = File.ReadAllText(reportFile);
        Assert.Contains("日志：清理 1 个文件，释放 201.0 MB", text);
        Assert.Contains("浏览器缓存：清理 2 个缓存目录，释放 5.0 MB", text);
        Assert.Contains("接口日志：清理 1 个文件，释放 1.0 MB", text);
        Assert.Contains("报表：清理 2 个文件，释放 2.0 MB", text);
        // Total freed: 201 MB log, 3 + 2 MB cache, 1 MB journal and 2 MB reports make 209 MB.
        Assert.Contains("合计释放 209.0 MB", text);
        Assert.Contains("清理后：", text);

        // The survivors are this test's own files, deleted so later runs start from clean folders.
        all.Except(gone).ToList().ForEach(File.Delete);
    }
}
