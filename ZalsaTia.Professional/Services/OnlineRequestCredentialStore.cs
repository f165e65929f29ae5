/*
 * Keeps one host token in the app data folder, encrypted with Windows DPAPI under the current
 * user's scope so that only the same Windows user can decrypt it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalsaTia.Professional.Services;

public sealed class OnlineRequestCredentialStore
{
    private const string TokenFileName = "online-request-token.dat";

    private static string TokenPath => Path.Combine(AppPaths.AppDataFolderPath, TokenFileName);

    public void Save(string hostToken)
    {
        Directory.CreateDirectory(AppPaths.AppDataFolderPath);
        var bytes = Encoding.UTF8.GetBytes(hostToken);
        // No extra entropy is used, and each save replaces the previous file.
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(TokenPath, protectedBytes);
    }

    /// <summary>
    /// Returns an empty string when the file is missing or cannot be read or decrypted.
    /// </summary>
    public string Load()
    {
        try
        {
            if (!File.Exists(TokenPath))
            {
                return string.Empty;
            }

            var protectedBytes = File.ReadAllBytes(TokenPath);
            var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return string.Empty;
        }
    }

    public void Delete()
    {
        if (File.Exists(TokenPath))
        {
            File.Delete(TokenPath);
        }
    }
}
