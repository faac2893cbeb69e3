/*
 * Keeps a single StoredTokens record on disk, serialized as JSON and encrypted with Windows DPAPI
 * for the current user, under the local application data folder. Each save overwrites the file and
 * each read decrypts it afresh, with no copy held in memory.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using X3FTester.Properties;

namespace X3FTester.Services;

public class TokenStorage
{
    private readonly string _tokenFilePath;

    /// <summary>
    /// Creates the folder up front so SaveTokens can write without checking.
    /// </summary>
    public TokenStorage()
    {
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appFolder = Path.Combine(appDataPath, "X3FTester");
        Directory.CreateDirectory(appFolder);
        _tokenFilePath = Path.Combine(appFolder, "tokens.dat");
    }

    public void SaveTokens(StoredTokens tokens)
    {
        var json = JsonSerializer.Serialize(tokens);
        var encryptedData = ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(json),
            null,
            DataProtectionScope.CurrentUser
        );
        File.WriteAllBytes(_tokenFilePath, encryptedData);
    }

    public StoredTokens? LoadTokens()
    {
        if (!File.Exists(_tokenFilePath))
            return null;

        // Any read, decrypt or parse failure, such as a file written by another user, yields null,
        // just like a missing file.
        try
        {
            var encryptedData = File.ReadAllBytes(_tokenFilePath);
            var decryptedData = ProtectedData.Unprotect(
                encryptedData,
                null,
                DataProtectionScope.CurrentUser
            );
            var json = System.Text.Encoding.UTF8.GetString(decryptedData);
            return JsonSerializer.Deserialize<StoredTokens>(json);
        }
        catch
        {
            return null;
        }
    }

    public void ClearTokens()
    {
        if (File.Exists(_tokenFilePath))
        {
            File.Delete(_tokenFilePath);
        }
    }

    /// <summary>
    /// Uses a five-minute margin: a token expiring in four minutes already counts as invalid.
    /// </summary>
    public bool HasValidTokens()
    {
        var tokens = LoadTokens();
        if (tokens == null) return false;
        if (string.IsNullOrEmpty(tokens.AccessToken)) return false;

        // Check if token is expired (with 5 minute buffer)
        return tokens.ExpiresAt > DateTime.UtcNow.AddMinutes(5);
    }
}
