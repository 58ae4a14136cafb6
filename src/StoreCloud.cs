using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Norvetra;

public sealed record StoreSyncResult(bool Success, string? Error);

public sealed record StoreLoadResult(bool Success, List<Store> Stores, string? Error);

/// <summary>账号下的门店列表云同步：上传改动的门店与删除墓碑，拉回账号的全部门店。</summary>
public sealed class StoreCloudService
{
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };
    private readonly OpenSslApiClient client;

    public StoreCloudService(OpenSslApiClient client)
    {
        this.client = client;
    }

    /// <summary>
    /// Sends the changed stores with their stamps (key → UTC time) and the tombstones. On the server a
    /// store and a tombstone of the same key meet by time: the later one wins.
    /// </summary>
    public async Task<StoreSyncResult> SyncAsync(string token, IReadOnlyList<Store> items, IReadOnlyDictionary<string, string> ticks, IReadOnlyDictionary<string, string> deleted)
    {
        try
        {
            var reply = CloudReply.Read(await client.PostAuthorizedJsonAsync("/api/stores/sync", token, new { items, ticks, deleted }));
            return new StoreSyncResult(reply.Success, reply.Success ? null : reply.Error("门店同步失败"));
        }
        catch (Exception ex)
        {
            return new StoreSyncResult(false, ex.Message);
        }
    }

    /// <summary>All live stores of the token's account.</summary>
    public async Task<StoreLoadResult> LoadAsync(string token)
    {
        try
        {
            var reply = CloudReply.Read(await client.GetAuthorizedAsync("/api/stores", token));
            if (!reply.Success) return new StoreLoadResult(false, new List<Store>(), reply.Error("读取云端门店失败"));
            var stores = reply.Field("stores") is { ValueKind: JsonValueKind.Array } list
                ? list.Deserialize<List<Store>>(ReadOptions) ?? new List<Store>()
                : new List<Store>();
            return new StoreLoadResult(true, stores, null);
        }
        catch (Exception ex)
        {
            return new StoreLoadResult(false, new List<Store>(), ex.Message);
        }
    }
}

/// <summary>
/// 本机的云同步记账（属于 OwnerPhone 这个账号）：每家门店上次上传时的内容指纹（Hashes）与时间（Ticks），
/// 以及还没送到云端的删除墓碑（Deleted）。键都是 StoreSessionSync.KeyFor，时间都是 UTC "yyyy-MM-ddTHH:mm:ssZ"。
/// </summary>
public sealed class StoreCloudMeta
{
    private static string MetaPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Norvetra", "Data", "cloud-sync.json");

    public string? OwnerPhone { get; set; }
    public Dictionary<string, string> Ticks { get; set; } = new();
    public Dictionary<string, string> Hashes { get; set; } = new();
    public Dictionary<string, string> Deleted { get; set; } = new();

    /// <summary>A missing or unreadable file gives an empty meta, so the next sync uploads every store.</summary>
    public static StoreCloudMeta Load()
    {
        try
        {
            if (File.Exists(MetaPath))
                return JsonSerializer.Deserialize<StoreCloudMeta>(File.ReadAllText(MetaPath)) ?? new StoreCloudMeta();
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("云同步记录读取失败：" + ex.Message);
        }
        return new StoreCloudMeta();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MetaPath)!);
            File.WriteAllText(MetaPath, JsonSerializer.Serialize(this));
        }
        catch (Exception ex)
        {
            AppLog.Write("云同步记录保存失败", ex);
        }
    }

    /// <summary>Drops the upload record of a removed store; its tombstone in Deleted stays until sent.</summary>
    public void Forget(string key)
    {
        Ticks.Remove(key);
        Hashes.Remove(key);
    }
}

/// <summary>Ticks holds one stamp per item, keyed like StoreCloudMeta.</summary>
public sealed record CloudSyncPlan(List<Store> Items, Dictionary<string, string> Ticks);

/// <summary>决定哪些门店需要上传：内容指纹与上次上传时不同的门店。</summary>
public static class CloudSyncPlanner
{
    /// <summary>Leaves meta alone: the plan is accepted only after the server took it.</summary>
    public static CloudSyncPlan BuildPlan(List<Store> stores, StoreCloudMeta meta, string stamp)
    {
        var plan = new CloudSyncPlan(new List<Store>(), new Dictionary<string, string>(StringComparer.Ordinal));
        foreach (var store in stores)
        {
            if (Unchanged(store, meta)) continue;
            plan.Items.Add(store);
            plan.Ticks[StoreSessionSync.KeyFor(store.Platform, store.Id)] = stamp;
        }
        return plan;
    }

    public static void AcceptPlan(StoreCloudMeta meta, CloudSyncPlan plan)
    {
        foreach (var store in plan.Items)
        {
            var key = StoreSessionSync.KeyFor(store.Platform, store.Id);
            meta.Hashes[key] = Hash(store);
            meta.Ticks[key] = plan.Ticks[key];
        }
    }

    /// <summary>True while a store differs from its last upload or a tombstone waits to be sent.</summary>
    public static bool HasChanges(List<Store> stores, StoreCloudMeta meta) =>
        meta.Deleted.Count > 0 || stores.Any(store => !Unchanged(store, meta));

    /// <summary>Removes only the tombstones that were sent.</summary>
    public static void ClearUploadedDeletions(StoreCloudMeta meta, IEnumerable<string> keys)
    {
        foreach (var key in keys) meta.Deleted.Remove(key);
    }

    /// <summary>
    /// Content of a store list regardless of order, sequence numbers and refresh times, so a pull
    /// that only renumbers or refreshes counts as no change.
    /// </summary>
    public static string Fingerprint(IEnumerable<Store> stores) =>
        HashText(string.Join("\n", stores.Select(Hash).Order(StringComparer.Ordinal)));

    /// <summary>The store is as it was when last uploaded.</summary>
    private static bool Unchanged(Store store, StoreCloudMeta meta) =>
        meta.Hashes.TryGetValue(StoreSessionSync.KeyFor(store.Platform, store.Id), out var hash) && hash == Hash(store);

    private static string Hash(Store store) => HashText(JsonSerializer.Serialize(store with { Sequence = 0, LastRefreshed = null }));

    private static string HashText(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
