/*
 * Runs an end-to-end smoke test of cloud store sync against the live service and returns the
 * number of failed checks. It uploads two fresh stores, simulates a store added from another
 * computer, edits one store, and deletes the simulated store with a tombstone, reloading from the
 * cloud after each step. Every step is recorded as a PASS or FAIL line, and the local sync
 * metadata is updated only after the service reports success. Any exception counts as one more
 * failure. The report is always written to the output path.
 */
using System.IO;

namespace Norvetra;

public static class CloudSyncRoundTripSmoke
{
    public static async Task<int> RunAsync(string outputPath)
    {
        var report = new List<string>();
        var failed = 0;
        try
        {
            // A missing or blank token throws here, so the catch block records a single failure
            // and no service call is made.
            var token = Environment.GetEnvironmentVariable("NORVETRA_SMOKE_TOKEN") ?? "";
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException("没有注入测试令牌");

            var service = new StoreCloudService(new OpenSslApiClient());
            var meta = new StoreCloudMeta();
            // The suffix joins the UTC time with six hex characters of a new Guid, for example
            // "143005-3f9a1c", so each run uses store names and ids that no earlier run used.
            var suffix = DateTime.UtcNow.ToString("HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6];
            var storeA = new Store(1, "云端自检A-" + suffix, "cloud-a-" + suffix, "美团", "测试", "0", "0", "营业中", "", "", "首轮自检", DateTime.Now.ToString("s"), DateTime.Now, false,
                "cloud-smoke-a-" + suffix);
            var storeB = new Store(2, "云端自检B-" + suffix, "cloud-b-" + suffix, "饿了么", "测试", "0", "0", "营业中", "", "", "首轮自检", DateTime.Now.ToString("s"), DateTime.Now, false,
                "cloud-smoke-b-" + suffix);

            var stores = new List<Store> { storeA, storeB };
            var first = CloudSyncPlanner.BuildPlan(stores, meta, Stamp());
            Check("首轮只生成两家门店的上传载荷",
                first.Items.Count == 2 && first.Ticks.Count == 2,
                $"items={first.Items.Count};ticks={first.Ticks.Count}", ref failed, report);

            // A copy of the tombstones is passed, so the service never holds the same dictionary
            // as the metadata.
            var firstResult = await service.SyncAsync(token, first.Items, first.Ticks, new Dictionary<string, string>(meta.Deleted, StringComparer.Ordinal));
            Check("首轮云端同步成功", firstResult.Success, firstResult.Error ?? "ok", ref failed, report);
            // The plan is accepted only after a successful sync, so a failed upload leaves the
            // stores counted as changed.
            if (firstResult.Success) CloudSyncPlanner.AcceptPlan(meta, first);
            Check("首轮同步后判断为无变化", !CloudSyncPlanner.HasChanges(stores, meta), $"changed={CloudSyncPlanner.HasChanges(stores, meta)}", ref failed, report);
            var idle = CloudSyncPlanner.BuildPlan(stores, meta, Stamp());
            Check("无变化时上传载荷为空", idle.Items.Count == 0, $"items={idle.Items.Count};deleted={meta.Deleted.Count}", ref failed, report);

            var loaded = await service.LoadAsync(token);
            // The cloud may also hold stores from earlier runs, so the check needs at least two
            // stores, not exactly two.
            Check("云端拉回首轮两家门店", loaded.Success && loaded.Stores.Count >= 2, $"success={loaded.Success};stores={loaded.Stores.Count}", ref failed, report);

            var otherComputer = new Store(3, "其他电脑新增-" + suffix, "cloud-c-" + suffix, "美团", "测试", "0", "0", "营业中", "", "", "其他电脑", DateTime.Now.ToString("s"), DateTime.Now, false,
                "cloud-smoke-c-" + suffix);
            var keyC = StoreSessionSync.KeyFor(otherComputer.Platform, otherComputer.Id);
            // The other computer is simulated by calling the service directly with its own ticks
            // and no tombstones, so the local metadata never learns of store C except by loading
            // it.
            var otherResult = await service.SyncAsync(
                token,
                new[] { otherComputer },
                new Dictionary<string, string>(StringComparer.Ordinal) { [keyC] = Stamp() },
                new Dictionary<string, string>(StringComparer.Ordinal));
            Check("模拟其他电脑上传新门店", otherResult.Success, otherResult.Error ?? "ok", ref failed, report);
            loaded = await service.LoadAsync(token);
            Check("本机可拉取其他电脑新增门店",
                loaded.Success && loaded.Stores.Any(item => StoreSessionSync.KeyFor(item.Platform, item.Id) == keyC),
                $"success={loaded.Success};stores={loaded.Stores.Count}", ref failed, report);

            // The `with` copy replaces the list entry, while `storeA` keeps the old record with
            // the same Id for the check below.
            stores[0] = stores[0] with { Note = "单店修改-" + suffix };
            var changed = CloudSyncPlanner.BuildPlan(stores, meta, Stamp());
            Check("单店修改只上传一家", changed.Items.Count == 1 && changed.Items[0].Id == storeA.Id, $"items={changed.Items.Count}", ref failed, report);
            var changedResult = await service.SyncAsync(token, changed.Items, changed.Ticks, new Dictionary<string, string>(meta.Deleted, StringComparer.Ordinal));
            Check("单店增量同步成功", changedResult.Success, changedResult.Error ?? "ok", ref failed, report);
            if (changedResult.Success) CloudSyncPlanner.AcceptPlan(meta, changed);
            Check("单店同步后判断为无变化", !CloudSyncPlanner.HasChanges(stores, meta), $"changed={CloudSyncPlanner.HasChanges(stores, meta)}", ref failed, report);

            // The tombstone time is set two seconds ahead of now, so at this format's one-second
            // resolution it is later than the stamp given to store C's upload.
            meta.Deleted[keyC] = DateTime.UtcNow.AddSeconds(2).ToString("yyyy-MM-ddTHH:mm:ssZ");
            var deletePlan = CloudSyncPlanner.BuildPlan(stores, meta, Stamp());
            // This snapshot records exactly which tombstones were sent, so only those are cleared
            // after the service accepts them.
            Dictionary<string, string> sentDeletes = new(meta.Deleted, StringComparer.Ordinal);
            Check("删除时载荷只带墓碑", deletePlan.Items.Count == 0 && sentDeletes.ContainsKey(keyC), $"items={deletePlan.Items.Count};deleted={sentDeletes.Count}", ref failed, report);
            var deleteResult = await service.SyncAsync(token, deletePlan.Items, deletePlan.Ticks, sentDeletes);
            Check("删除同步成功", deleteResult.Success, deleteResult.Error ?? "ok", ref failed, report);
            if (deleteResult.Success) CloudSyncPlanner.ClearUploadedDeletions(meta, sentDeletes.Keys);
            Check("服务端接收后本机不再保留墓碑", meta.Deleted.Count == 0, $"deleted={meta.Deleted.Count}", ref failed, report);
            Check("删除同步后判断为无变化", !CloudSyncPlanner.HasChanges(stores, meta), $"changed={CloudSyncPlanner.HasChanges(stores, meta)}", ref failed, report);

            loaded = await service.LoadAsync(token);
            Check("删除后云端不再返回门店",
                loaded.Success && loaded.Stores.All(item => StoreSessionSync.KeyFor(item.Platform, item.Id) != keyC),
                $"success={loaded.Success};stores={loaded.Stores.Count}", ref failed, report);
        }
        catch (Exception ex)
        {
            failed++;
            report.Add($"FAIL  云端往返异常  —— {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // The header is inserted in the finally block, so it comes first in the report whether
            // or not an exception occurred.
            report.Insert(0, $"美宝云端往返实测  v{CrashReporter.VersionText}  {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            try
            {
                // A bare file name has no directory part, so the directory is created only when
                // there is one.
                var outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outputDir)) Directory.CreateDirectory(outputDir);
                // UTF8Encoding(false) writes the file without a byte order mark.
                File.WriteAllText(outputPath, string.Join(Environment.NewLine, report), new System.Text.UTF8Encoding(false));
            }
            catch
            {
                // 报告写入失败不能掩盖同步结果。
            }
        }
        // A return of zero means that every check passed and no exception was thrown.
        return failed;
    }

    /// <summary>
    /// UTC time to the whole second with a literal Z suffix, the same format used for the tombstone
    /// time.
    /// </summary>
    static string Stamp() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

    /// <summary>
    /// Adds one report line per check and increases the shared failure count through the ref
    /// parameter only when the check fails.
    /// </summary>
    static void Check(string name, bool passed, string detail, ref int failed, List<string> report)
    {
        if (!passed) failed++;
        report.Add($"{(passed ? "PASS" : "FAIL")}  {name}  —— {detail}");
    }
}
