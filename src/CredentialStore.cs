/*
 * Keeps a single phone-and-password pair in a file under the user's local app data, serialized as
 * JSON and encrypted with Windows DPAPI in current-user scope, so only that user account can
 * decrypt it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Norvetra;

public sealed record SavedCredential(string Phone, string Password);

public sealed class CredentialStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvetra", "Account", "credentials.dat");

    public void Save(string phone, string password)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var payload = JsonSerializer.Serialize(new SavedCredential(phone, password));
        var bytes = Encoding.UTF8.GetBytes(payload);
        // Each Save overwrites the earlier pair; no extra entropy is used, which matches the null
        // passed to Unprotect.
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath, protectedBytes);
    }

    public SavedCredential? Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }
            var protectedBytes = File.ReadAllBytes(FilePath);
            var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<SavedCredential>(bytes);
        }
        catch
        {
            return null;
        }
    }

    public void Clear()
    {
        if (File.Exists(FilePath))
        {
            File.Delete(FilePath);
        }
    }
}
