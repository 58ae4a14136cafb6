/*
 * Activates and verifies a license key against a remote service, and keeps the key on disk
 * encrypted for the current Windows user. LicenseService posts the key with a hashed device
 * identifier, then maps the JSON reply, or any failure, to a LicenseResult. LicenseStore saves and
 * reloads the key.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

namespace Norvetra;

public sealed record LicenseResult(bool Valid, string? Error, string? ExpiresAt);

public sealed class LicenseService
{
    public const string Endpoint = "https://api.license-service.example";
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static string DeviceId
    {
        get
        {
            // The device id changes whenever the machine name, user name or OS version changes, so
            // an OS update produces a new id.
            var source = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion.Version}";
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
        }
    }

    public async Task<LicenseResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default) =>
        await SendAsync("/api/v1/activate", licenseKey, cancellationToken);

    public async Task<LicenseResult> VerifyAsync(string licenseKey, CancellationToken cancellationToken = default) =>
        await SendAsync("/api/v1/verify", licenseKey, cancellationToken);

    private static async Task<LicenseResult> SendAsync(string path, string licenseKey, CancellationToken cancellationToken)
    {
        try
        {
            // DeviceId is recomputed on every call, and the reply body is parsed whatever the HTTP
            // status code.
            using var response = await Client.PostAsJsonAsync(Endpoint + path, new { licenseKey, deviceId = DeviceId }, cancellationToken);
            return await response.Content.ReadFromJsonAsync<LicenseResult>(cancellationToken) ?? new LicenseResult(false, "授权服务返回无效数据", null);
        }
        catch (Exception)
        {
            // Any exception, such as the 10-second timeout, cancellation or malformed JSON,
            // becomes an invalid result carrying a fixed message.
            return new LicenseResult(false, "暂时无法连接授权服务，请检查网络后重试。", null);
        }
    }
}

public sealed class LicenseStore
{
    private static readonly string DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvetra", "License");
    private static readonly string FilePath = Path.Combine(DirectoryPath, "license.dat");

    public string? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            // Decryption works only for the same Windows user, so a corrupt file or one from
            // another user makes this method return null.
            var data = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch
        {
            return null;
        }
    }

    public void Save(string licenseKey)
    {
        // Creating the folder first lets the first save succeed, and the save replaces any earlier
        // file.
        Directory.CreateDirectory(DirectoryPath);
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(licenseKey), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath, data);
    }
}
