/*
 * Keeps the application state in one file under the user's local application data folder,
 * encrypted with Windows DPAPI for the current user, and writes, reads and merges encrypted
 * backups. Save serialises to JSON, encrypts, writes a temporary file and moves it over the data
 * file; Load reverses that, drops any products it finds and sets aside a main file it cannot read.
 * Save never writes products, while WriteEncryptedSnapshot keeps them. Merge combines a local and
 * a backup state by store key and product key, renumbers store sequences and caps the audit log,
 * and ImportEncryptedBackup saves the result after copying the current file aside.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Norvetra;

public sealed class SecureDataStore
{
    /// <summary>
    /// Serialises Save and ImportEncryptedBackup; the lock is re-entrant, so Save called inside the
    /// import's lock does not block.
    /// </summary>
    private readonly object gate = new();
    private readonly string dataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Norvetra", "Data");
    /// <summary>
    /// Makes the pre-clean copy happen at most once per store instance.
    /// </summary>
    private bool productCleanPreserved;
    private string DataFile => Path.Combine(dataFolder, "state.dat");
    public string DataFolder => dataFolder;

    /// <summary>
    /// Extra DPAPI entropy; data protected with it can only be unprotected with the same bytes and
    /// by the same Windows user.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Norvetra.LocalStore.v1");

    public AppState? Load()
    {
        string file = DataFile;
        string temporary = DataFile + ".tmp";
        if (!File.Exists(file) && File.Exists(temporary)) file = temporary; // 上次保存在改名前中断，以临时文件为准
        // Neither file exists, as on a first run, which is reported as null rather than an empty
        // state.
        if (!File.Exists(file)) return null;
        try
        {
            byte[] protectedBytes = File.ReadAllBytes(file);
            byte[] plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            AppState? state = JsonSerializer.Deserialize<AppState>(plain);
            if (state is null) return null;
            // Products found in a loaded file are discarded after the file is copied aside, and
            // the returned state has an empty product list.
            if (state.Products.Count > 0)
            {
                PreserveBeforeProductClean();
                AppLog.Write($"商品资料不再保存到本机：启动时丢弃上次遗留的临时商品 {state.Products.Count} 条（旧数据已备份为 state.dat.before-goods-clean-*）");
                return state with { Products = new List<Product>() };
            }
            return state;
        }
        catch (Exception ex)
        {
            AppLog.Write("数据仓读取失败", ex);
            // 文件在但读不开（解密失败等）时，把它另存为 *.corrupt-时间戳* 留待排查，并让本次按空数据启动。
            if (string.Equals(file, DataFile, StringComparison.OrdinalIgnoreCase))
            {
                // Only the main data file is renamed; when the temporary file was the one that
                // failed to read, it stays where it is.
                try
                {
                    string copy = DataFile + ".corrupt-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    File.Move(DataFile, copy, overwrite: true);
                    AppLog.Write("无法读取的数据已另存为 " + copy);
                }
                catch { }
            }
            return null;
        }
    }

    public void Save(AppState state)
    {
        lock (gate)
        {
            Directory.CreateDirectory(dataFolder);
            // Products are removed before writing, so they are never saved; the same state object
            // is reused when there are none.
            AppState persisted = state.Products.Count == 0 ? state : state with { Products = new List<Product>() };
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(persisted, new JsonSerializerOptions { WriteIndented = false });
            byte[] protectedBytes = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
            string temporary = DataFile + ".tmp";
            // Writing the temporary file first and then moving it over state.dat means an
            // interruption leaves either the old file or a complete temporary one, which Load uses
            // when state.dat is missing.
            File.WriteAllBytes(temporary, protectedBytes);
            File.Move(temporary, DataFile, overwrite: true);
        }
    }

    private void PreserveBeforeProductClean()
    {
        // The flag is set before the copy, so a failed copy is logged and not retried.
        if (productCleanPreserved) return;
        productCleanPreserved = true;
        try
        {
            if (!File.Exists(DataFile)) return;
            string destination = DataFile + ".before-goods-clean-" + DateTime.Now.ToString("yyyyMMddHHmmss");
            File.Copy(DataFile, destination, overwrite: true);
            AppLog.Write("旧数据仓已备份为 " + Path.GetFileName(destination));
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("商品资料清理备份失败：" + ex.Message);
        }
    }

    public void ExportEncryptedBackup(string destination)
    {
        if (!File.Exists(DataFile))
            throw new InvalidOperationException("尚无可备份的数据。");
        // The encrypted file is copied as is, so the backup opens only for the same Windows user.
        File.Copy(DataFile, destination, overwrite: true);
    }

    /// <summary>把当前内存中的完整状态写成受 Windows 用户保护的加密备份。</summary>
    public static void WriteEncryptedSnapshot(AppState state, string destination)
    {
        // Unlike Save, this keeps the product list.
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(state, new JsonSerializerOptions { WriteIndented = false });
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.WriteAllBytes(destination, ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser));
    }

    public static AppState ReadEncryptedBackup(string source)
    {
        byte[] protectedBytes = File.ReadAllBytes(source);
        // Unprotect throws for data from another user or a damaged file, and a JSON null becomes
        // InvalidDataException, so callers get an exception rather than null.
        byte[] plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<AppState>(plain)
            ?? throw new InvalidDataException("备份内容无法识别。");
    }

    public void ImportEncryptedBackup(string source, AppState merged)
    {
        // Only the source's existence is checked here; what gets written is the merged state
        // passed in.
        if (!File.Exists(source)) throw new FileNotFoundException("找不到备份文件。", source);
        lock (gate)
        {
            Directory.CreateDirectory(dataFolder);
            // Stays empty when there is no current file, which the log shows as none.
            string rollback = "";
            if (File.Exists(DataFile))
            {
                rollback = DataFile + ".before-import-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                File.Copy(DataFile, rollback, overwrite: true);
            }
            Save(merged);
            AppLog.Write($"已导入加密备份 {source}（原数据备份为 {(rollback.Length == 0 ? "无" : rollback)}）");
        }
    }

    public static int SequenceAt(int position, int total)
        => total - position;

    public static AppState Merge(AppState local, AppState backup)
    {
        // Stores match on platform and id joined by a colon, ignoring case; a later duplicate
        // within local overwrites an earlier one.
        var storeMap = new Dictionary<string, Store>(StringComparer.OrdinalIgnoreCase);
        foreach (Store store in local.Stores)
            storeMap[store.Platform + ":" + store.Id] = store;
        foreach (Store store in backup.Stores)
        {
            string key = store.Platform + ":" + store.Id;
            if (storeMap.TryGetValue(key, out Store? existing))
            {
                // The local store is kept only when it was refreshed at least as recently and has
                // a name; a missing refresh time counts as the earliest, so an undated local store
                // loses to a dated backup entry, and a nameless local store always loses.
                if ((existing.LastRefreshed ?? DateTime.MinValue) >= (store.LastRefreshed ?? DateTime.MinValue)
                    && existing.Name.Length != 0)
                    continue;
            }
            storeMap[key] = store;
        }
        // Ordered by old sequence, highest first, ties by name, then renumbered so the first gets
        // the store count and the last gets 1.
        List<Store> stores = storeMap.Values
            .OrderByDescending(store => store.Sequence)
            .ThenBy(store => store.Name, StringComparer.CurrentCulture)
            .ToList();
        for (int index = 0; index < stores.Count; index++)
            stores[index] = stores[index] with { Sequence = SequenceAt(index, stores.Count) };

        var products = new List<Product>(local.Products);
        // Each key maps to a queue of local positions so duplicates pair with backup entries one
        // to one in order: two local and three backup entries with one key give two comparisons
        // and one addition.
        var productIndex = new Dictionary<string, Queue<int>>(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < products.Count; index++)
        {
            string key = ProductKeyOf(products[index]);
            if (!productIndex.TryGetValue(key, out Queue<int>? queue))
            {
                queue = new Queue<int>();
                productIndex[key] = queue;
            }
            queue.Enqueue(index);
        }
        int updated = 0, added = 0;
        foreach (Product imported in backup.Products)
        {
            string key = ProductKeyOf(imported);
            if (productIndex.TryGetValue(key, out Queue<int>? queue) && queue.Count > 0)
            {
                int index = queue.Dequeue();
                // UpdatedAt is compared as an ordinal string with null as empty, and the backup
                // entry replaces the local one only when it sorts strictly later; equal values
                // keep the local entry.
                if (string.CompareOrdinal(products[index].UpdatedAt ?? "", imported.UpdatedAt ?? "") < 0)
                {
                    products[index] = imported;
                    updated++;
                }
            }
            else
            {
                products.Add(imported);
                added++;
            }
        }

        // Both logs are merged in time order and trimmed to the latest 3000, and the import entry
        // is appended after that, so the result can hold 3001.
        List<AuditEntry> audits = local.AuditEntries
            .Concat(backup.AuditEntries)
            .OrderBy(entry => entry.At)
            .TakeLast(3000)
            .ToList();
        audits.Add(new AuditEntry(DateTime.Now, "导入备份",
            $"本地门店 {local.Stores.Count} 家 + 备份 {backup.Stores.Count} 家 → 合并后 {stores.Count} 家；"
            + $"商品 {local.Products.Count} 条 + {backup.Products.Count} 条 → 合并后 {products.Count} 条（更新 {updated}，新增 {added}）"));
        return new AppState(stores, products, audits);
    }

    public static string ProductKeyOf(Product product)
        => $"{product.StoreName}|{product.Platform}|{product.PlatformId}|{product.Name}|{product.Spec}";
}

/// <summary>
/// Products travel in memory, but Save and Load both drop them.
/// </summary>
public sealed record AppState(
    List<Store> Stores,
    List<Product> Products,
    List<AuditEntry> AuditEntries);

public sealed record AuditEntry(DateTime At, string Action, string Detail);
