/*
 * Generates RSA key pairs as serialized key strings and encrypts or decrypts byte arrays of any
 * length by cutting them into blocks that fit the key. Encryption slices the input into pieces of
 * GetMaxDataLength bytes and joins the ciphertexts. Decryption slices by the key's byte size, so
 * both sides must use the same key size and padding.
 */
using System.Security.Cryptography;
using belmetro.core.Utils.Crypto;

namespace belmetro.core.Utils.Crypto
{
    /// <summary>
    /// RSA key and whole-message helpers, with keys exchanged as serialized key strings.
    /// </summary>
    public class RsaCrypto
    {
        public static RsaKeys GenerateRsaKeys(int keySize)
        {
            using (RSA rsa = RSA.Create(keySize))
            {
                // Both strings come from RsaParameterSerializer; the public one is exported
                // without private parameters, so only Modulus and Exponent are set in it.
                RsaParameterSerializer fullKey = new RsaParameterSerializer(rsa.ExportParameters(true));
                RsaParameterSerializer onlyPublicKey = new RsaParameterSerializer(rsa.ExportParameters(false));
                return new RsaKeys(fullKey.ExportKeyString(), onlyPublicKey.ExportKeyString());
            }
        }

        public static KeySizes[] LegalKeySizes
        {
            get
            {
                // The sizes are read from a throwaway default instance, which is disposed before
                // the value is returned.
                using (RSA rsa = RSA.Create())
                    return rsa.LegalKeySizes;
            }
        }

        public static byte[] EncryptData(byte[] inputData, int dwKeySize, string publicKey, RSAEncryptionPadding padding)
        {
            ByteBuffer encryptedData = new ByteBuffer();
            ByteBuffer inputBuffer = new ByteBuffer();
            inputBuffer.AddBytes(inputData);
            using (RSA rsa = RSA.Create(dwKeySize))
            {
                RsaParameterSerializer serialization = new RsaParameterSerializer(publicKey);
                rsa.ImportParameters(serialization.RsaParameters);
                int maxDataLength = GetMaxDataLength(dwKeySize, padding);
                // The loop bound runs one extra pass for a trailing partial chunk, and the Length
                // check skips that pass when nothing is left. With 2048 bits and PKCS#1, 500 bytes
                // gives chunks of 245, 245 and 10, which encrypt to 768 bytes. 490 bytes gives two
                // chunks, and empty input gives an empty result.
                int iterations = inputData.Length / maxDataLength;
                for (int i = 0; i <= iterations; i++)
                {
                    if (inputBuffer.Length > 0)
                    {
                        byte[] tempBytes = inputBuffer.GetBytes(maxDataLength);
                        encryptedData.AddBytes(rsa.Encrypt(tempBytes, padding));
                    }
                }
                return encryptedData.GetAllBytes();
            }
        }

        public static byte[] DecryptData(byte[] inputData, int keySize, string privateKey, RSAEncryptionPadding padding)
        {
            ByteBuffer decryptedData = new ByteBuffer();
            ByteBuffer inputBuffer = new ByteBuffer();
            inputBuffer.AddBytes(inputData);
            using (RSA rsa = RSA.Create(keySize))
            {
                RsaParameterSerializer serialization = new RsaParameterSerializer(privateKey);
                rsa.ImportParameters(serialization.RsaParameters);
                // Each ciphertext block is keySize/8 bytes; at 2048 bits that is 256 bytes, so a
                // 768-byte input is decrypted as three blocks.
                int keyByteSize = keySize / 8;
                int iterations = inputData.Length / keyByteSize;
                for (int i = 0; i < iterations; i++)
                {
                    byte[] tempBytes = inputBuffer.GetBytes(keyByteSize);
                    decryptedData.AddBytes(rsa.Decrypt(tempBytes, padding));
                }
            }
            return decryptedData.GetAllBytes();
        }
        /// <summary>
        /// Subtracts each padding's overhead from the key's byte size: 11 for PKCS#1 v1.5, and two
        /// hash lengths plus two for OAEP (42, 66, 98, 130). At 2048 bits, OaepSHA256 leaves 256 -
        /// 66 = 190 bytes. An unlisted padding keeps -1, and a 1024-bit key with OaepSHA512 gives
        /// 128 - 130 = -2; both throw.
        /// </summary>
        public static int GetMaxDataLength(int keySize, RSAEncryptionPadding padding)
        {
            if (padding == null)
            {
                throw new System.Exception("RsaCrypto - Padding cannot be null");
            }
            int maxSizeData = -1;
            if (padding == RSAEncryptionPadding.Pkcs1)
            {
                maxSizeData = (keySize / 8) - 11;
            }
            if (padding == RSAEncryptionPadding.OaepSHA1)
            {
                maxSizeData = (keySize / 8) - 42;
            }
            if (padding == RSAEncryptionPadding.OaepSHA256)
            {
                maxSizeData = (keySize / 8) - 66;
            }
            if (padding == RSAEncryptionPadding.OaepSHA384)
            {
                maxSizeData = (keySize / 8) - 98;
            }
            if (padding == RSAEncryptionPadding.OaepSHA512)
            {
                maxSizeData = (keySize / 8) - 130;
            }
            if (maxSizeData < 0)
            {
                throw new System.Exception($"RsaCrypto - Padding '{padding}' is bigger than keysize '{maxSizeData}'");
            }
            return maxSizeData;
        }

        public class RsaKeys
        {
            public RsaKeys(string privateKey, string publicKey)
            {
                this.PrivateKey = privateKey;
                this.PublicKey = publicKey;
            }
            public string PrivateKey { get; }
            public string PublicKey { get; }
        }
    }
}
