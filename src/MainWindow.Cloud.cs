using System.Windows;

namespace Norvetra;

/// <summary>账号下门店列表的云同步：拉取合并到本机、把本机改动与删除送上云端。</summary>
public partial class MainWindow
{
    private static string CloudStamp() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

    /// <summary>
    /// Pulls the account's stores and merges them into the local list. Automatic pulls give way to
    /// a sync that is running; force waits for it. With showMessage a failed pull is told in a dialog.
    /// </summary>
    private async Task LoadCloudStoresAsync(bool force = false, bool showMessage = false)
    {
        string? token = currentToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            lastCloudPullNote = "还没有登录账号";
            return;
        }
        if (force) await storeSyncLock.WaitAsync();
        else if (!await storeSyncLock.WaitAsync(0)) return;
        var fresh = new List<Store>();
        string error = "";
        try
        {
            var result = await storeCloudService.LoadAsync(token);
            // A logout or another account during the request makes the answer stale.
            if (token != currentToken) return;
            if (!result.Success)
            {
                error = result.Error ?? "未知原因";
                lastCloudPullNote = "云端门店读取失败（" + error + "）";
                cloudSyncText = "读取失败";
                AppLog.WriteDebug(lastCloudPullNote);
                return;
            }
            fresh = MergeCloudStores(result.Stores);
            lastCloudPullNote = result.Stores.Count == 0 ? "这个账号在云端还没有门店" : $"云端共有 {result.Stores.Count} 家门店";
            cloudSyncText = "已同步";
            cloudSyncedAt = DateTime.Now;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            lastCloudPullNote = "云端门店读取失败（" + error + "）";
            cloudSyncText = "读取失败";
            AppLog.Write("拉取云端门店失败", ex);
        }
        finally
        {
            storeSyncLock.Release();
            UpdateStatusBar();
        }
        if (showMessage && error.Length > 0)
        {
            MessageBox.Show(this, $"暂时无法从云端同步门店：{error}\n\n本机已有的门店照常可用，美宝稍后会自动重试。",
                "美宝云同步", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Stores new to this computer get their login state from the account in the background.
        if (fresh.Count > 0) _ = PrefetchStoreSessionsAsync(fresh);
        // Local changes the cloud has not had yet go up on the next sync tick.
        if (!cloudSyncTimer.IsEnabled && CloudSyncPlanner.HasChanges(stores.ToList(), cloudMeta)) cloudSyncTimer.Start();
    }

    /// <summary>
    /// Merges a pulled list into stores and returns the stores new to this computer. A local edit not
    /// yet uploaded wins over the cloud copy; a store uploaded before and now missing from the cloud
    /// was deleted elsewhere; a store never uploaded stays for the next sync. The list is replaced
    /// only when its content changed.
    /// </summary>
    private List<Store> MergeCloudStores(List<Store> cloud)
    {
        var local = stores.ToList();
        string stamp = CloudStamp();
        var pending = CloudSyncPlanner.BuildPlan(local, cloudMeta, stamp).Items
            .Select(store => StoreSessionSync.KeyFor(store.Platform, store.Id))
            .ToHashSet(StringComparer.Ordinal);
        var remoteByKey = new Dictionary<string, Store>(StringComparer.Ordinal);
        foreach (var remote in cloud)
        {
            string key = StoreSessionSync.KeyFor(remote.Platform, remote.Id);
            // A deletion made here and not sent yet keeps the store away.
            if (!cloudMeta.Deleted.ContainsKey(key)) remoteByKey[key] = remote;
        }
        var merged = new List<Store>();
        var accepted = new List<Store>();
        var fresh = new List<Store>();
        int removed = 0;
        foreach (var store in local)
        {
            string key = StoreSessionSync.KeyFor(store.Platform, store.Id);
            if (remoteByKey.Remove(key, out var remote))
            {
                if (pending.Contains(key))
                {
                    merged.Add(store);
                    continue;
                }
                var taken = remote with { Sequence = store.Sequence };
                merged.Add(taken);
                accepted.Add(taken);
            }
            else if (cloudMeta.Ticks.ContainsKey(key) && !pending.Contains(key))
            {
                cloudMeta.Forget(key);
                removed++;
            }
            else
            {
                merged.Add(store);
            }
        }
        foreach (var remote in remoteByKey.Values)
        {
            merged.Add(remote);
            accepted.Add(remote);
            fresh.Add(remote);
        }
        // What came from the cloud is in step with it, so the next sync does not send it back.
        if (accepted.Count > 0) CloudSyncPlanner.AcceptPlan(cloudMeta, CloudSyncPlanner.BuildPlan(accepted, cloudMeta, stamp));
        if (accepted.Count > 0 || removed > 0) cloudMeta.Save();
        if (SyncFingerprint(merged) == SyncFingerprint(local)) return fresh;
        stores.Clear();
        foreach (var store in merged) stores.Add(store);
        SortStoresByRecent();
        Filter_Changed(null, new RoutedEventArgs());
        SaveState("云端同步门店", $"新增 {fresh.Count} 家，移除 {removed} 家，共 {stores.Count} 家");
        AppLog.Write($"云端门店已合并：新增 {fresh.Count} 家，移除 {removed} 家，本机共 {stores.Count} 家");
        return fresh;
    }

    /// <summary>
    /// Body of SaveCloudStoresAsync (under storeSyncLock): sends the stores changed since their last
    /// upload and the deletions; the plan is accepted only after the server took it.
    /// </summary>
    private async Task SyncCloudStoresCoreAsync(string token)
    {
        if (token != currentToken) return;
        var plan = CloudSyncPlanner.BuildPlan(stores.ToList(), cloudMeta, CloudStamp());
        var deleted = new Dictionary<string, string>(cloudMeta.Deleted, StringComparer.Ordinal);
        if (plan.Items.Count == 0 && deleted.Count == 0) return;
        cloudSyncText = "同步中…";
        UpdateStatusBar();
        try
        {
            var result = await storeCloudService.SyncAsync(token, plan.Items, plan.Ticks, deleted);
            if (!result.Success)
            {
                // The plan stays unaccepted, so the next authorization tick sends it again.
                cloudSyncText = "同步失败";
                AppLog.Write("门店云同步失败：" + (result.Error ?? "未知原因"));
                return;
            }
            CloudSyncPlanner.AcceptPlan(cloudMeta, plan);
            CloudSyncPlanner.ClearUploadedDeletions(cloudMeta, deleted.Keys);
            cloudMeta.Save();
            cloudSyncText = "已同步";
            cloudSyncedAt = DateTime.Now;
            AppLog.Write($"门店已同步到云端：更新 {plan.Items.Count} 家，删除 {deleted.Count} 家");
        }
        catch (Exception ex)
        {
            cloudSyncText = "同步失败";
            AppLog.Write("门店云同步失败", ex);
        }
        finally
        {
            UpdateStatusBar();
        }
    }

    /// <summary>True while local store changes or deletions still wait to be uploaded.</summary>
    private bool HasPendingCloudUpload()
        => cloudSyncTimer.IsEnabled || CloudSyncPlanner.HasChanges(stores.ToList(), cloudMeta);
}
