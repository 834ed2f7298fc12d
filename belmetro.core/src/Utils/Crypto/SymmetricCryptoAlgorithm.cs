/*
 * Values are explicit: 128-bit is 0, 192-bit is 3, 256-bit is 6.
 */
namespace belmetro.core.Utils.Crypto;

public enum SymmetricCryptoAlgorithm
{
    AES_128_CBC,
    AES_192_CBC = 3,
    AES_256_CBC = 6,
}
