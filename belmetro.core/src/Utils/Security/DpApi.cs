using System.Security.Cryptography;
using System.Text;

namespace belmetro.core.Utils.Security;

/// <summary>
/// Seals secrets for storage. On Windows this is DPAPI; elsewhere AES-GCM under a random key kept
/// in the user's data folder, readable by the owner only (the scope makes no difference there).
/// Failures give null (false for <see cref="TryUnprotect"/>), never an exception.
/// </summary>
public static class DpApi
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static string KeyPath => AppPaths.InLocalData("secret.key");

    public static byte[]? Protect(byte[] data, DataProtectionScope scope)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return ProtectedData.Protect(data, null, scope);
            byte[]? key = Key(create: true);
            if (key == null)
                return null;
            byte[] result = new byte[NonceSize + TagSize + data.Length];
            RandomNumberGenerator.Fill(result.AsSpan(0, NonceSize));
            using var gcm = new AesGcm(key, TagSize);
            gcm.Encrypt(result.AsSpan(0, NonceSize), data, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
            return result;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return null;
        }
    }

    public static byte[]? Unprotect(byte[] data, DataProtectionScope scope)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return ProtectedData.Unprotect(data, null, scope);
            byte[]? key = Key(create: false);
            if (key == null || data.Length < NonceSize + TagSize)
                return null;
            byte[] result = new byte[data.Length - NonceSize - TagSize];
            using var gcm = new AesGcm(key, TagSize);
            gcm.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), result);
            return result;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return null;
        }
    }

    /// <summary>The sealed text in base64; null when it cannot be sealed.</summary>
    public static string Protect(string data, DataProtectionScope scope)
    {
        byte[]? sealedBytes = Protect(Encoding.UTF8.GetBytes(data), scope);
        return sealedBytes == null ? null! : Convert.ToBase64String(sealedBytes);
    }

    /// <summary>The text sealed by <see cref="Protect(string, DataProtectionScope)"/>; empty when it cannot be opened.</summary>
    public static string Unprotect(string data, DataProtectionScope scope)
        => TryUnprotect(data, out string? text, scope) ? text! : string.Empty;

    public static bool TryUnprotect(string? data, out string? text, DataProtectionScope scope)
    {
        text = null;
        if (string.IsNullOrEmpty(data))
            return false;
        byte[] sealedBytes;
        try
        {
            sealedBytes = Convert.FromBase64String(data);
        }
        catch (FormatException)
        {
            return false;
        }
        byte[]? plain = Unprotect(sealedBytes, scope);
        if (plain == null)
            return false;
        text = Encoding.UTF8.GetString(plain);
        return true;
    }

    private static byte[]? Key(bool create)
    {
        string path = KeyPath;
        if (File.Exists(path))
            return File.ReadAllBytes(path);
        if (!create)
            return null;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        byte[] key = RandomNumberGenerator.GetBytes(32);
        try
        {
            using var file = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            });
            file.Write(key);
            return key;
        }
        catch (IOException) when (File.Exists(path))
        {
            // Made by another process in the meantime.
            return File.ReadAllBytes(path);
        }
    }
}
