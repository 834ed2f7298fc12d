/*
 * Builds AES instances in CBC mode at a chosen key size, and translates the project's padding enum
 * into the framework's. Any value without a mapping throws ArgumentOutOfRangeException.
 */
using System.Security.Cryptography;

namespace belmetro.core.Utils.Crypto
{
    public static class CryptoCommon
    {
        public static SymmetricAlgorithm GetSymmetricAlgorithm(SymmetricCryptoAlgorithm cryptoAlg)
        {
            // The caller owns the returned instance and must dispose it; only the mode and key
            // size are set here.
            var alg = Aes.Create();
            alg.Mode = CipherMode.CBC;

            // The key size in bits comes from the enum, e.g. AES_192_CBC gives 192; any other
            // member throws.
            alg.KeySize = cryptoAlg switch
            {
                SymmetricCryptoAlgorithm.AES_128_CBC => 128,
                SymmetricCryptoAlgorithm.AES_192_CBC => 192,
                SymmetricCryptoAlgorithm.AES_256_CBC => 256,
                _ => throw new ArgumentOutOfRangeException(nameof(cryptoAlg), cryptoAlg, "Only AES-CBC is supported.")
            };

            return alg;
        }

        public static System.Security.Cryptography.PaddingMode GetPaddingMode(PaddingMode paddingMode)
        {
            // The parameter type is the project's own PaddingMode, so the framework enum is fully
            // qualified; each member maps to its namesake.
            return paddingMode switch
            {
                PaddingMode.PKCS7 => System.Security.Cryptography.PaddingMode.PKCS7,
                PaddingMode.None => System.Security.Cryptography.PaddingMode.None,
                PaddingMode.Zeros => System.Security.Cryptography.PaddingMode.Zeros,
                PaddingMode.ISO10126 => System.Security.Cryptography.PaddingMode.ISO10126,
                PaddingMode.ANSIX923 => System.Security.Cryptography.PaddingMode.ANSIX923,
                _ => throw new ArgumentOutOfRangeException(nameof(paddingMode), paddingMode, "Not a padding mode.")
            };
        }
    }
}
