using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Norvetra;

/// <summary>Login, code, register and reset answers; Token is set by a successful login only.</summary>
public sealed record AccountResult(bool Success, string? Token, string? Error);

/// <summary>
/// Valid: the server accepted the token. ShouldLogout: the server refused it (signed out, kicked by
/// another device, password reset, account expired). Neither: the check itself failed, try again later.
/// </summary>
public sealed record SessionValidation(bool Valid, bool ShouldLogout, string? Error);

/// <summary>美宝账号：登录、验证码、注册、重置密码、登录状态、服务期限和设备管理。</summary>
public sealed class AccountService
{
    private readonly OpenSslApiClient client;

    public AccountService(OpenSslApiClient client)
    {
        this.client = client;
    }

    /// <summary>
    /// 64 lowercase hex characters, the same on every call and every start: the SHA-256 of the
    /// machine and Windows user names. Sent with the login so the server counts this computer once.
    /// </summary>
    public static string ThisDeviceId { get; } =
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.UserName}")));

    /// <summary>The name other computers see in the device list.</summary>
    public static string ThisDevice { get; } = $"{Environment.MachineName}（{Environment.UserName}）";

    public Task<AccountResult> LoginAsync(string phone, string password) =>
        SendAsync("/api/auth/login", new { phone, password, deviceId = ThisDeviceId, deviceName = ThisDevice }, "登录失败");

    /// <summary>purpose is "register" or "reset".</summary>
    public Task<AccountResult> SendCodeAsync(string phone, string purpose) =>
        SendAsync("/api/auth/send-code", new { phone, purpose }, "验证码发送失败");

    public Task<AccountResult> RegisterAsync(string phone, string code, string password) =>
        SendAsync("/api/auth/register", new { phone, code, password }, "注册失败");

    public Task<AccountResult> ResetPasswordAsync(string phone, string code, string newPassword) =>
        SendAsync("/api/auth/reset-password", new { phone, code, newPassword }, "重置失败");

    public async Task<SessionValidation> ValidateSessionAsync(string token)
    {
        try
        {
            var reply = CloudReply.Read(await client.GetAuthorizedAsync("/api/auth/session", token));
            if (reply.Success && reply.Flag("valid")) return new SessionValidation(true, false, null);
            return new SessionValidation(false, reply.Flag("shouldLogout"), reply.Error("登录状态检查失败"));
        }
        catch (Exception ex)
        {
            return new SessionValidation(false, false, ex.Message);
        }
    }

    /// <summary>Ends this token's session on the server; the device leaves the account's list.</summary>
    public Task LogoutAsync(string token) => client.PostAuthorizedJsonAsync("/api/auth/logout", token, new { });

    public async Task<AccountInfo> GetAccountInfoAsync(string token)
    {
        try
        {
            var reply = CloudReply.Read(await client.GetAuthorizedAsync("/api/account/info", token));
            if (!reply.Success) return AccountInfo.Failed(reply.Error("读取账号信息失败"));
            // The server sends UTC; callers convert with ToLocalTime.
            DateTime? expiresAt = reply.Text("expiresAt") is { Length: > 0 } text
                ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal)
                : null;
            return new AccountInfo(true, expiresAt, reply.Number("loginLimit"), null);
        }
        catch (Exception ex)
        {
            return AccountInfo.Failed(ex.Message);
        }
    }

    /// <summary>The computers logged in to this account; Current marks this one.</summary>
    public async Task<DeviceListResult> GetDevicesAsync(string token)
    {
        try
        {
            var reply = CloudReply.Read(await client.GetAuthorizedAsync("/api/account/devices", token));
            if (!reply.Success) return DeviceListResult.Failed(reply.Error("读取设备列表失败"));
            var items = reply.Rows("items")
                .Select(row => new DeviceInfo(row.Text("id") ?? "", row.Text("deviceName") ?? "", row.Text("lastSeenAt") ?? "", row.Text("createdAt") ?? "", row.Flag("current")))
                .ToList();
            return new DeviceListResult(true, items, reply.Number("loginLimit"), null);
        }
        catch (Exception ex)
        {
            return DeviceListResult.Failed(ex.Message);
        }
    }

    /// <summary>Signs the device out (its next session check is refused); deviceId is DeviceInfo.Id.</summary>
    public async Task<(bool ok, string? message)> KickDeviceAsync(string token, string deviceId)
    {
        try
        {
            var reply = CloudReply.Read(await client.PostAuthorizedJsonAsync("/api/account/devices/kick", token, new { deviceId }));
            return reply.Success ? (true, null) : (false, reply.Error("下线失败"));
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private async Task<AccountResult> SendAsync(string path, object payload, string failure)
    {
        try
        {
            var reply = CloudReply.Read(await client.PostJsonAsync(path, payload));
            return reply.Success ? new AccountResult(true, reply.Text("token"), null) : new AccountResult(false, null, reply.Error(failure));
        }
        catch (Exception ex)
        {
            return new AccountResult(false, null, ex.Message);
        }
    }
}
