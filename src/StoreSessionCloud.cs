using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace Norvetra;

/// <summary>One store's login state kept in the account: UpdatedAt is UTC, Size the sealed text's length.</summary>
public sealed record CloudSessionInfo(string Key, string Platform, string Id, string Name, string UpdatedAt, int Size);

/// <summary>
/// 门店登录态云备份：账号里只存 StoreSessionSync.Encrypt 封好的密文，密钥由手机号和密码派生，
/// 服务端解不开。
/// </summary>
public sealed class StoreSessionCloud
{
    private readonly OpenSslApiClient client;

    public StoreSessionCloud(OpenSslApiClient client)
    {
        this.client = client;
    }

    /// <summary>The stores whose login state the account holds; ok is false when the list could not be read.</summary>
    public async Task<(bool ok, List<CloudSessionInfo> items)> TryListAsync(string token)
    {
        try
        {
            var reply = CloudReply.Read(await client.GetAuthorizedAsync("/api/store-sessions", token));
            if (!reply.Success) return (false, new List<CloudSessionInfo>());
            return (true, reply.Rows("items")
                .Select(row => new CloudSessionInfo(row.Text("key") ?? "", row.Text("platform") ?? "", row.Text("id") ?? "", row.Text("name") ?? "", row.Text("updatedAt") ?? "", row.Number("size")))
                .ToList());
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("读取云端登录态列表失败：" + ex.Message);
            return (false, new List<CloudSessionInfo>());
        }
    }

    /// <summary>Stores (or replaces) the store's sealed login state in the account.</summary>
    public async Task<bool> UploadAsync(string token, Store store, string sealedPayload)
    {
        try
        {
            var key = StoreSessionSync.KeyFor(store.Platform, store.Id);
            var reply = CloudReply.Read(await client.PostAuthorizedJsonAsync("/api/store-sessions", token,
                new { key, platform = store.Platform, id = store.Id, name = store.Name, data = sealedPayload }));
            if (!reply.Success) AppLog.WriteDebug("登录态上传失败：" + reply.Error("上传失败"));
            return reply.Success;
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("登录态上传失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>The sealed login state kept for key, or null when the account has none or it could not be read.</summary>
    public async Task<string?> DownloadAsync(string token, string key)
    {
        try
        {
            var reply = CloudReply.Read(await client.GetAuthorizedAsync("/api/store-sessions/item?key=" + Uri.EscapeDataString(key), token));
            return reply.Success ? reply.Text("data") : null;
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("登录态下载失败：" + ex.Message);
            return null;
        }
    }
}

/// <summary>
/// A login state as sealed into the cloud: the store back office's cookies, with the names
/// CoreWebView2Cookie uses. Expires is null for a session cookie.
/// </summary>
public sealed record StoreSessionPayload(List<StoreSessionCookie> Cookies);

public sealed record StoreSessionCookie(string Name, string Value, string Domain, string Path, DateTime? Expires, bool IsHttpOnly, bool IsSecure, string SameSite);

/// <summary>登录态加解密与注入。</summary>
public static class StoreSessionSync
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static string KeyFor(string platform, string id) => platform + ":" + id;

    /// <summary>
    /// The same phone and password give the same key on every computer (PBKDF2-SHA256, salted with
    /// the phone), so a state sealed on one computer opens on another; the server never holds it.
    /// </summary>
    public static byte[] DeriveKey(string phone, string password) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes("norvetra-store-session:" + phone), 100_000, HashAlgorithmName.SHA256, 32);

    /// <summary>AES-256-GCM; Base64 of nonce, ciphertext and tag.</summary>
    public static string Encrypt(byte[] key, string json)
    {
        var plain = Encoding.UTF8.GetBytes(json);
        var sealedBytes = new byte[NonceSize + plain.Length + TagSize];
        var nonce = sealedBytes.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, sealedBytes.AsSpan(NonceSize, plain.Length), sealedBytes.AsSpan(NonceSize + plain.Length));
        return Convert.ToBase64String(sealedBytes);
    }

    /// <summary>Null for a wrong key, altered text or text that is not Base64: the tag does not match.</summary>
    public static string? Decrypt(byte[] key, string sealedText)
    {
        try
        {
            var sealedBytes = Convert.FromBase64String(sealedText);
            if (sealedBytes.Length < NonceSize + TagSize) return null;
            var plain = new byte[sealedBytes.Length - NonceSize - TagSize];
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(sealedBytes.AsSpan(0, NonceSize), sealedBytes.AsSpan(NonceSize, plain.Length), sealedBytes.AsSpan(NonceSize + plain.Length), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the cookies of a decrypted <see cref="StoreSessionPayload"/> into the view's profile;
    /// returns (written, failed). A payload that does not parse writes nothing and gives (0, 0).
    /// </summary>
    public static Task<(int restored, int failed)> RestoreAsync(CoreWebView2 core, string payload)
    {
        StoreSessionPayload? session = null;
        try { session = JsonSerializer.Deserialize<StoreSessionPayload>(payload); }
        catch (JsonException ex) { AppLog.WriteDebug("登录态内容无法识别：" + ex.Message); }
        int restored = 0, failed = 0;
        foreach (var item in session?.Cookies ?? new List<StoreSessionCookie>())
        {
            try
            {
                var cookie = core.CookieManager.CreateCookie(item.Name, item.Value, item.Domain, item.Path);
                cookie.IsHttpOnly = item.IsHttpOnly;
                cookie.IsSecure = item.IsSecure;
                if (Enum.TryParse<CoreWebView2CookieSameSiteKind>(item.SameSite, true, out var sameSite)) cookie.SameSite = sameSite;
                if (item.Expires is { } expires) cookie.Expires = expires;
                core.CookieManager.AddOrUpdateCookie(cookie);
                restored++;
            }
            catch (Exception ex)
            {
                failed++;
                AppLog.WriteDebug($"登录态写入失败：{item.Name}@{item.Domain}：{ex.Message}");
            }
        }
        return Task.FromResult((restored, failed));
    }
}
