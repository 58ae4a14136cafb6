/*
 * Keeps one login token in a per-user encrypted file: Save encrypts and writes it, Load reads and
 * decrypts it, and Clear deletes the file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Norvetra;

// 一键登录令牌的本地保存。token 是长期可用的登录凭证，按当前 Windows 用户使用 DPAPI
// 加密后存放到 LocalApplicationData，绑机器与用户，文件被拷走也无法解密。
public sealed class SessionStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvetra", "Account", "session.dat");

    public string? Load()
    {
        try
        {
            // A missing, corrupt or undecryptable file yields null, so any failure looks the same
            // as having no saved session.
            if (!File.Exists(FilePath)) return null;
            var cipher = File.ReadAllBytes(FilePath);
            var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null;
        }
    }

    public void Save(string token)
    {
        // The folder may not exist on first save, and WriteAllBytes replaces any earlier token.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var plain = Encoding.UTF8.GetBytes(token);
        var cipher = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath, cipher);
    }

    public void Clear()
    {
        // Unlike Load, this does not catch errors, so a failed delete reaches the caller.
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
