/*
 * Runs a one-shot check of the encrypted backup path against the local data store and produces a
 * PASS/FAIL report. Run loads the current state as a baseline, exports a backup to a temp file,
 * reads it back, and compares store counts, product counts and store identifiers. It then merges
 * the baseline with its own backup, and with an in-memory state holding one extra store and
 * product. It imports the backup for real only when the self-merge left counts and contents
 * unchanged. Every check records into one Checklist, whose failure count is returned, and Write
 * sends the report to the console, the app log and the output file.
 */
using System.IO;
using System.Text;

namespace Norvetra;

/// <summary>
/// 一次性实测 · 备份链路（导出→备份文件→读回→合并→可选的导入）。
/// 安全：导入只有在合并结果与本机数量一致时才真的执行。
/// </summary>
public static class SmokeExtras
{
    /// <summary>
    /// Holds the report text and the failure count; before must be set before IsChanged is used,
    /// since IsChanged dereferences it with the null-forgiving operator.
    /// </summary>
    private sealed class Checklist
    {
        public StringBuilder report = new();
        public int failed;
        public AppState? before;

        public void Check(string name, bool passed, string detail = "")
        {
            if (!passed)
            {
                failed++;
            }

            // For example, a passing check "X" with detail "3 / 3" yields "PASS  X  —— 3 / 3", and
            // an empty detail drops the separator.
            report.AppendLine($"{(passed ? "PASS" : "FAIL")}  {name}{(detail.Length > 0 ? "  —— " + detail : "")}");
        }

        /// <summary>
        /// A merged product counts as changed when the baseline holds no Product equal to it.
        /// </summary>
        public bool IsChanged(Product item) => !before!.Products.Contains(item);
    }

    public static int Run(string outputPath)
    {
        Checklist checks = new();
        checks.report = new StringBuilder();
        checks.failed = 0;

        var store = new SecureDataStore();
        var exportPath = Path.Combine(Path.GetTempPath(), "norvetra-backup-smoke.mbak");
        checks.before = store.Load();
        // Without a baseline there is nothing to compare against, so the run stops before touching
        // any file and returns 1 as the failure count.
        if (checks.before is null)
        {
            checks.report.AppendLine("FAIL  读不到本机数据仓（state.dat）");
            Write(outputPath, checks.report);
            return 1;
        }
        var storeCount = checks.before.Stores.Count;
        var productCount = checks.before.Products.Count;
        checks.report.AppendLine($"本机基线：门店 {storeCount} 家，商品资料 {productCount} 条");

        try
        {
            try
            {
                // Any leftover export is removed first so that the existence and size check below
                // reflects this run only; a failed delete is ignored.
                File.Delete(exportPath);
            }
            catch
            {
            }

            // —— 1) 导出加密备份 ——
            store.ExportEncryptedBackup(exportPath);
            var exportedSize = File.Exists(exportPath) ? new FileInfo(exportPath).Length : 0L;
            // Integer division gives whole kilobytes: 1500 bytes shows "1 KB", and a file under
            // 1024 bytes shows "0 KB" yet still passes.
            var exportedLabel = exportedSize <= 0L
                    ? "文件不存在"
                    : $"{exportedSize / 1024} KB";
            checks.Check("导出加密备份生成文件", exportedSize > 0L, exportedLabel);

            // The bytes are decoded as UTF-8 and searched for the quoted text "Stores"; the &&
            // short-circuits, so a missing file is never read.
            checks.Check("备份文件不是明文", exportedSize > 0L && !Encoding.UTF8.GetString(File.ReadAllBytes(exportPath)).Contains("\"Stores\""));

            // —— 2) 读回备份 ——
            var backup = SecureDataStore.ReadEncryptedBackup(exportPath);
            var backupStores = backup.Stores.Count;
            var backupProducts = backup.Products.Count;
            checks.Check("备份能解回门店数一致", backupStores == storeCount, $"{backupStores} / {storeCount}");
            checks.Check("备份能解回商品数一致", backupProducts == productCount, $"{backupProducts} / {productCount}");

            // Ids are built as Platform:Id and sorted ordinally so list order does not matter,
            // while the comparison below ignores case.
            var idsBefore = checks.before.Stores.Select(item => item.Platform + ":" + item.Id).OrderBy(item => item, StringComparer.Ordinal).ToList();
            var idsBackup = backup.Stores.Select(item => item.Platform + ":" + item.Id).OrderBy(item => item, StringComparer.Ordinal).ToList();
            checks.Check("备份里的门店标识完全一致", idsBefore.SequenceEqual(idsBackup, StringComparer.OrdinalIgnoreCase));

            // —— 3) 备份 vs 本机 的合并（只读）：同名同规格的商品不能因为键碰撞被吞掉 ——
            var selfMerged = SecureDataStore.Merge(checks.before, backup);
            var storesAfter = selfMerged.Stores.Count;
            var productsAfter = selfMerged.Products.Count;
            checks.Check("与自己合并后门店数不变", storesAfter == storeCount, $"{storesAfter} / {storeCount}");
            checks.Check("与自己合并后商品数不变（同名同规格不互相顶掉）", productsAfter == productCount, $"{productsAfter} / {productCount}");
            var changed = selfMerged.Products.Count(checks.IsChanged);
            checks.Check("与自己合并后内容也没有被覆盖", changed == 0, $"变动 {changed} 条");

            // —— 4) 用一个“假备份”验证：外来的门店/商品能加进来，序号重排为连续 ——
            //    合并只在内存里进行，不影响本机数据库。
            var fakeStore = new Store(
                storeCount + 1, "美宝实测门店", "smoke-999", "美团", "", "", "", "营业中", "", "", "", DateTime.Now.ToString("s"), DateTime.Now, false, "", "", "");
            // The fake product copies the first baseline product with a new name, a new store name
            // and an UpdatedAt one day ahead; if the baseline has no products, a fresh one is
            // built instead.
            var fakeProduct = checks.before.Products.FirstOrDefault() is { } first
                ? first with { Name = "美宝实测商品", StoreName = "美宝实测门店", UpdatedAt = DateTime.Now.AddDays(1).ToString("s") }
                : new Product("美宝实测商品", "美宝实测门店", "1", "1", "上架", DateTime.Now.AddDays(1).ToString("s"), "", "", "", "", "", "", "", "", "", "", "");
            var fakeState = new AppState(
                [.. checks.before.Stores, fakeStore],
                [.. checks.before.Products, fakeProduct],
                new List<AuditEntry>());
            var grown = SecureDataStore.Merge(checks.before, fakeState);
            checks.Check("合并外来门店会加进来", grown.Stores.Count == storeCount + 1, $"{grown.Stores.Count} / {storeCount + 1}");
            checks.Check("合并外来商品会加进来", grown.Products.Count == productCount + 1, $"{grown.Products.Count} / {productCount + 1}");
            // This requires Sequence to run down to 1 in list order: with 4 stores, indexes 0 to 3
            // must hold 4, 3, 2 and 1.
            var orderedDescending = grown.Stores.Select((item, index) => item.Sequence == grown.Stores.Count - index).All(ok => ok);
            checks.Check("合并后门店序号重排为连续(反向编号)", orderedDescending);

            // —— 5) 按 StoreName|Name|Spec 分组：同名同规格的不同商品不能在合并中被顶掉 ——
            var mergedSharedGroups = CountSharedNames(grown.Products);
            var originalSharedGroups = CountSharedNames(checks.before.Products);
            checks.Check("同名同规格的多个商品都能保住", mergedSharedGroups == originalSharedGroups, $"{originalSharedGroups} 组");

            // —— 6) 真导入（只有合并结果与本机完全一致时才执行，以免动真实数据） ——
            if (!selfMerged.Stores.Count.Equals(storeCount) || !selfMerged.Products.Count.Equals(productCount) || changed != 0)
            {
                checks.report.AppendLine("SKIP  合并结果与本机不一致，已跳过写入测试以免影响本机数据");
            }
            else
            {
                // The import receives the merged state together with the backup path.
                store.ImportEncryptedBackup(exportPath, selfMerged);
                var after = store.Load();
                checks.Check("导入后本机仍能读数", after is not null);
                checks.Check("导入后门店数不变", after?.Stores.Count == storeCount, $"{after?.Stores.Count} / {storeCount}");
                checks.Check("导入后商品数不变", after?.Products.Count == productCount, $"{after?.Products.Count} / {productCount}");

                // 注意：导入本身也会在旁边放一份“导入前备份”，这是设计行为，顺手清掉，避免越积越多
                var copies = Directory.GetFiles(store.DataFolder, "state.dat.before-import-*");
                checks.Check("导入前自动留了副本", copies.Length > 0, $"副本 {copies.Length} 个");
                foreach (var item in copies)
                {
                    try
                    {
                        File.Delete(item);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // Any exception counts as one failure, reported with its type name, and the remaining
            // checks are skipped.
            checks.failed++;
            checks.report.AppendLine($"FAIL  备份链路抛异常  —— {exception.GetType().Name}: {exception.Message}");
        }
        finally
        {
            try
            {
                // The temp export is removed on every path, including after an exception.
                File.Delete(exportPath);
            }
            catch
            {
            }
        }

        Write(outputPath, checks.report);
        // Returns the number of failed checks, so 0 means every check passed.
        return checks.failed;
    }

    /// <summary>按门店+名称+规格统计，有几组是“同名同规格但并非同一条记录”。</summary>
    private static int CountSharedNames(IEnumerable<Product> products) => products.GroupBy(item => item.StoreName + "|" + item.Name + "|" + item.Spec, StringComparer.OrdinalIgnoreCase).Count(group => group.Count() > 1);

    private static void Write(string outputPath, StringBuilder report)
    {
        var text = $"美宝备份链路实测  v{CrashReporter.VersionText}  {DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}{report}";
        Console.WriteLine(text);
        // Newlines become " | " so the whole report lands in a single log entry.
        AppLog.Write("备份链路实测完成：" + text.Replace(Environment.NewLine, " | "));
        try
        {
            var folder = Path.GetDirectoryName(outputPath);
            // A bare file name has no directory part, so no folder is created for it.
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            // Writes UTF-8 without a byte order mark.
            File.WriteAllText(outputPath, text, new UTF8Encoding(false));
        }
        catch (Exception exception)
        {
            // A failed file write is only logged; the report has already gone to the console and
            // the log, and Run's return value is unaffected.
            AppLog.Write("实测报告写入失败", exception);
        }
    }
}
