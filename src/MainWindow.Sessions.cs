using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace Norvetra;

/// <summary>
/// 门店商家登录态随账号同步：本机浏览器配置里的登录 Cookie 用账号密码派生的密钥加密后存到账号，
/// 其它电脑打开同一家门店时取回注入，不用再登录。
/// </summary>
public partial class MainWindow
{
    private static string SessionBookPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvetra", "Data", "store-sessions.json");

    private static string SessionKeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvetra", "Account", "session-key.dat");

    /// <summary>A session verified or uploaded this recently needs no restore from the account.</summary>
    private static readonly TimeSpan SessionFreshFor = TimeSpan.FromHours(12);

    /// <summary>The same login state is not sent again within this time.</summary>
    private static readonly TimeSpan SessionUploadRepeatAfter = TimeSpan.FromMinutes(30);

    /// <summary>At most this many stores are restored or backed up by one sync round.</summary>
    private const int SessionSyncBatch = 10;

    /// <summary>The per-store bookkeeping as it is kept on disk between runs.</summary>
    private sealed record StoreSessionBook(
        Dictionary<string, DateTime> VerifiedAt,
        Dictionary<string, DateTime> UploadedAt,
        Dictionary<string, string> UploadedHashes,
        Dictionary<string, DateTime> SkipUntil);

    /// <summary>Start-up: reads back when each store's session was last verified, uploaded or put on skip.</summary>
    private void LoadSessionState()
    {
        try
        {
            if (!File.Exists(SessionBookPath)) return;
            var book = JsonSerializer.Deserialize<StoreSessionBook>(File.ReadAllText(SessionBookPath));
            if (book is null) return;
            lock (sessionStateGate)
            {
                foreach (var pair in book.VerifiedAt ?? new()) sessionVerifiedAt[pair.Key] = pair.Value;
                foreach (var pair in book.UploadedAt ?? new()) sessionUploadedAt[pair.Key] = pair.Value;
                foreach (var pair in book.UploadedHashes ?? new()) sessionUploadedHashes[pair.Key] = pair.Value;
                // Skips that ran out while the program was closed are dropped.
                foreach (var pair in book.SkipUntil ?? new())
                {
                    if (pair.Value > DateTime.Now) sessionSkipUntil[pair.Key] = pair.Value;
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("登录态记录读取失败：" + ex.Message);
        }
    }

    private void SaveSessionState()
    {
        StoreSessionBook book;
        lock (sessionStateGate)
        {
            book = new StoreSessionBook(new(sessionVerifiedAt), new(sessionUploadedAt), new(sessionUploadedHashes), new(sessionSkipUntil));
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SessionBookPath)!);
            File.WriteAllText(SessionBookPath, JsonSerializer.Serialize(book));
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("登录态记录保存失败：" + ex.Message);
        }
    }

    private void MarkSessionVerified(string storeKey)
    {
        lock (sessionStateGate) sessionVerifiedAt[storeKey] = DateTime.Now;
        SaveSessionState();
    }

    /// <summary>True when this computer holds the store's login and it was verified or uploaded lately.</summary>
    private bool SessionLooksFresh(Store store)
    {
        if (!File.Exists(CookieFileOf(store))) return false;
        string storeKey = StoreSessionSync.KeyFor(store.Platform, store.Id);
        DateTime last;
        lock (sessionStateGate)
        {
            last = sessionVerifiedAt.TryGetValue(storeKey, out var verified) ? verified : DateTime.MinValue;
            if (sessionUploadedAt.TryGetValue(storeKey, out var uploaded) && uploaded > last) last = uploaded;
        }
        return DateTime.Now - last < SessionFreshFor;
    }

    private bool SessionSkipActive(string storeKey)
    {
        lock (sessionStateGate)
        {
            return sessionSkipUntil.TryGetValue(storeKey, out var until) && until > DateTime.Now;
        }
    }

    private void SessionSkipFor(string storeKey, TimeSpan duration)
    {
        lock (sessionStateGate) sessionSkipUntil[storeKey] = DateTime.Now + duration;
        SaveSessionState();
    }

    private void SessionSkipClear(string storeKey)
    {
        bool removed;
        lock (sessionStateGate) removed = sessionSkipUntil.Remove(storeKey);
        if (removed) SaveSessionState();
    }

    /// <summary>Keeps the sync key for this Windows user only (DPAPI), like the saved account.</summary>
    private void SaveSessionKey(byte[] key)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SessionKeyPath)!);
            File.WriteAllBytes(SessionKeyPath, ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("登录态同步密钥保存失败：" + ex.Message);
        }
    }

    /// <summary>Null when no key was saved or it cannot be read.</summary>
    private byte[]? LoadSessionKey()
    {
        try
        {
            return File.Exists(SessionKeyPath)
                ? ProtectedData.Unprotect(File.ReadAllBytes(SessionKeyPath), null, DataProtectionScope.CurrentUser)
                : null;
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("登录态同步密钥读取失败：" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Makes sure the view holds a usable merchant login for the store. With restoreIfNeeded a
    /// missing login is restored from the account; with openPreview a store still not logged in is
    /// opened in a window so the user can log in. Returns whether the login is usable.
    /// </summary>
    private async Task<bool> EnsureStoreSessionAsync(Store store, MerchantBrowserView view, bool restoreIfNeeded, bool openPreview = false)
    {
        string storeKey = StoreSessionSync.KeyFor(store.Platform, store.Id);
        try
        {
            if (await view.HasMerchantSessionAsync(20))
            {
                MarkSessionVerified(storeKey);
                return true;
            }
            if (restoreIfNeeded && await DownloadSessionPayloadAsync(store) is { } payload)
            {
                var (restored, failed) = await view.ApplySessionAsync(payload);
                AppLog.Write($"从账号恢复「{store.Name}」的登录态：写入 {restored} 项，失败 {failed} 项");
                if (restored > 0 && await view.HasMerchantSessionAsync(25))
                {
                    MarkSessionVerified(storeKey);
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("确认门店登录态失败：" + store.Name, ex);
        }
        AppLog.Write($"「{store.Name}」（{store.Platform}）没有可用的商家登录态");
        // The store's own window is where the user logs in; one already open is left as it is.
        if (openPreview && ViewFor(store) is null) OpenStore(store);
        return false;
    }

    /// <summary>Restores a store's login from the account in a hidden session; true when it then works.</summary>
    private async Task<bool> RestoreStoreSessionInBackgroundAsync(Store store)
    {
        // The account copy is fetched first, so no browser starts for a store the account has none of.
        if (await DownloadSessionPayloadAsync(store) is not { } payload) return false;
        var view = EnsureBackgroundSession(store);
        try
        {
            if (!await WarmUpBackgroundAsync(view, store.Name, 20, 2)) return false;
            var (restored, failed) = await view.ApplySessionAsync(payload);
            AppLog.Write($"后台补齐「{store.Name}」的登录态：写入 {restored} 项，失败 {failed} 项");
            if (restored == 0 || !await view.HasMerchantSessionAsync(25)) return false;
            MarkSessionVerified(StoreSessionSync.KeyFor(store.Platform, store.Id));
            return true;
        }
        finally
        {
            ReleaseBackgroundSession(store, store.Platform + ":" + store.Id, view);
        }
    }

    /// <summary>
    /// Backs up the store's current login to the account, from the given view or else as
    /// UploadStoreSessionInBackgroundAsync does. Unless quiet, the status bar tells the outcome.
    /// </summary>
    private async Task<bool> UploadStoreSessionAsync(Store store, MerchantBrowserView? view = null, bool quiet = false)
    {
        bool ok = view is null
            ? await UploadStoreSessionInBackgroundAsync(store)
            : await UploadSessionFromViewAsync(store, view);
        if (!quiet)
        {
            sessionSyncText = ok ? $"登录态：「{store.Name}」已同步到账号" : $"登录态：「{store.Name}」这次没有同步到账号";
            UpdateStatusBar();
        }
        return ok;
    }

    /// <summary>Backs up the login this computer holds for the store, checked in a hidden session first.</summary>
    private async Task<bool> UploadStoreSessionInBackgroundAsync(Store store)
    {
        // An open window already holds the live session; a second browser on the profile is avoided.
        if (ViewFor(store) is { } open) return await UploadSessionFromViewAsync(store, open);
        var view = EnsureBackgroundSession(store);
        try
        {
            if (!await WarmUpBackgroundAsync(view, store.Name, 20, 2)) return false;
            // A logged-out profile is never uploaded over a good copy in the account.
            if (!await view.HasMerchantSessionAsync(25)) return false;
            MarkSessionVerified(StoreSessionSync.KeyFor(store.Platform, store.Id));
            return await UploadSessionFromViewAsync(store, view);
        }
        finally
        {
            ReleaseBackgroundSession(store, store.Platform + ":" + store.Id, view);
        }
    }

    /// <summary>
    /// Right after login: stores whose login the account holds but this computer lacks are restored,
    /// and with bidirectional the logins only this computer holds are backed up.
    /// </summary>
    private async Task SyncStoreSessionsAsync(bool bidirectional)
    {
        string? token = currentToken;
        if (sessionSyncBusy || string.IsNullOrWhiteSpace(token) || (sessionSyncKey ??= LoadSessionKey()) is null) return;
        sessionSyncBusy = true;
        int restored = 0, uploaded = 0;
        try
        {
            sessionSyncText = "登录态：正在与账号同步…";
            UpdateStatusBar();
            var (listOk, cloudItems) = await sessionCloud.TryListAsync(token);
            if (!listOk)
            {
                sessionSyncText = "登录态：暂时读不到账号里的登录态";
                return;
            }
            sessionBackupCloud = cloudItems;
            sessionBackupCloudAt = DateTime.Now;
            var cloudKeys = cloudItems.Select(item => item.Key).ToHashSet(StringComparer.Ordinal);
            var missing = stores.Where(store => cloudKeys.Contains(StoreSessionSync.KeyFor(store.Platform, store.Id))
                    && !File.Exists(CookieFileOf(store)) && !HasOpenStoreTab(store))
                .Take(SessionSyncBatch).ToList();
            foreach (var store in missing)
            {
                // A copy needs the session pool, and a new login means another account.
                if (copyRunning || token != currentToken) break;
                sessionSyncText = $"登录态：正在从账号补齐「{store.Name}」…";
                UpdateStatusBar();
                if (await RestoreStoreSessionInBackgroundAsync(store)) restored++;
            }
            if (bidirectional)
            {
                var candidates = PickSessionBackupCandidates(stores, cloudKeys, store => File.Exists(CookieFileOf(store)),
                    HasOpenStoreTab, SessionSkipActive, SessionSyncBatch);
                foreach (var store in candidates)
                {
                    if (copyRunning || token != currentToken) break;
                    string storeKey = StoreSessionSync.KeyFor(store.Platform, store.Id);
                    sessionSyncText = $"登录态：正在备份「{store.Name}」到账号…";
                    UpdateStatusBar();
                    if (await UploadStoreSessionInBackgroundAsync(store))
                    {
                        uploaded++;
                        sessionBackupCloud.Add(new CloudSessionInfo(storeKey, store.Platform, store.Id, store.Name, CloudStamp(), 0));
                    }
                    else
                    {
                        SessionSkipFor(storeKey, TimeSpan.FromMinutes(30));
                    }
                }
            }
            sessionSyncText = restored + uploaded > 0
                ? $"登录态：已从账号补齐 {restored} 家，已备份 {uploaded} 家"
                : "登录态：随账号同步";
            AppLog.Write($"登录态同步：补齐 {restored} 家，备份 {uploaded} 家");
        }
        catch (Exception ex)
        {
            AppLog.Write("登录态同步失败", ex);
            sessionSyncText = "登录态：同步没有完成，稍后会自动重试";
        }
        finally
        {
            sessionSyncBusy = false;
            UpdateStatusBar();
        }
    }

    /// <summary>The account's copy of the store's login, decrypted; null when there is none or it cannot be opened.</summary>
    private async Task<string?> DownloadSessionPayloadAsync(Store store)
    {
        string? token = currentToken;
        byte[]? key = sessionSyncKey ??= LoadSessionKey();
        if (string.IsNullOrWhiteSpace(token) || key is null) return null;
        string? sealedText = await sessionCloud.DownloadAsync(token, StoreSessionSync.KeyFor(store.Platform, store.Id));
        if (string.IsNullOrEmpty(sealedText)) return null;
        string? payload = StoreSessionSync.Decrypt(key, sealedText);
        // A different password seals with a different key.
        if (payload is null) AppLog.Write($"「{store.Name}」账号里的登录态解不开：可能是用其它密码登录时备份的");
        return payload;
    }

    /// <summary>Seals the view's cookies with the sync key and stores them in the account.</summary>
    private async Task<bool> UploadSessionFromViewAsync(Store store, MerchantBrowserView view)
    {
        string? token = currentToken;
        byte[]? key = sessionSyncKey ??= LoadSessionKey();
        if (string.IsNullOrWhiteSpace(token) || key is null || view.Core is not { } core) return false;
        string payload = await CaptureSessionPayloadAsync(core);
        if (payload.Length == 0) return false;
        string storeKey = StoreSessionSync.KeyFor(store.Platform, store.Id);
        string hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
        lock (sessionStateGate)
        {
            if (sessionUploadedHashes.TryGetValue(storeKey, out var last) && last == hash
                && sessionUploadedAt.TryGetValue(storeKey, out var at) && DateTime.Now - at < SessionUploadRepeatAfter)
            {
                return true;
            }
        }
        if (!await sessionCloud.UploadAsync(token, store, StoreSessionSync.Encrypt(key, payload))) return false;
        lock (sessionStateGate)
        {
            sessionUploadedAt[storeKey] = DateTime.Now;
            sessionUploadedHashes[storeKey] = hash;
            sessionSkipUntil.Remove(storeKey);
        }
        SaveSessionState();
        AppLog.Write("登录态已备份到账号：" + store.Name);
        return true;
    }

    /// <summary>
    /// Every cookie of the view's profile (one profile per store) as the payload StoreSessionSync.RestoreAsync
    /// writes back; "" when the profile has none.
    /// </summary>
    private static async Task<string> CaptureSessionPayloadAsync(CoreWebView2 core)
    {
        var cookies = await core.CookieManager.GetCookiesAsync("");
        var items = cookies
            .OrderBy(cookie => cookie.Domain, StringComparer.Ordinal)
            .ThenBy(cookie => cookie.Name, StringComparer.Ordinal)
            .Select(cookie => new StoreSessionCookie(cookie.Name, cookie.Value, cookie.Domain, cookie.Path,
                cookie.IsSession ? null : cookie.Expires, cookie.IsHttpOnly, cookie.IsSecure, cookie.SameSite.ToString()))
            .ToList();
        return items.Count == 0 ? "" : JsonSerializer.Serialize(new StoreSessionPayload(items));
    }
}
