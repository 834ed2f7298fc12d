using System.Security.Cryptography;
using System.Text;

namespace belmetro.core.Utils.Crypto;

/// <summary>
/// Derives the per-message session key from the shared key and a per-message salt with HKDF.
/// </summary>
internal static class SaltedKey
{
    /// <summary>Fixed label both ends bind the derived key to, so it cannot collide with another use of the same shared key.</summary>
    private static readonly byte[] Info = Encoding.ASCII.GetBytes("belmetro message layer key v2");

    /// <summary>
    /// Derives <paramref name="length"/> bytes of session key from the shared key and the per-message salt.
    /// </summary>
    public static byte[] Derive(byte[] keyBytes, string keyString, byte[] salt, int length)
    {
        // Raw key bytes win over the string; with neither, HKDF runs over an empty input.
        byte[] input = keyBytes ?? Encoding.UTF8.GetBytes(keyString ?? string.Empty);
        // Both ends must pass the same salt, length and Info label to derive the same key.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, input, length, salt: salt, info: Info);
    }
}
