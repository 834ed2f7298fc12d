using System.Security.Cryptography;

namespace belmetro.core.Utils.Crypto
{
    /// <summary>
    /// Encrypts data that arrives in batches. The output starts with a random salt of the chosen size;
    /// key and IV are derived from the shared key and that salt (<see cref="SaltedKey"/>), so every
    /// message has its own key. Whole blocks are encrypted as they arrive; the last batch is padded.
    /// </summary>
    public class EncryptionBuffer
    {
        private readonly ICryptoTransform _encryptor;
        private readonly int _blockSize;
        private readonly ByteBuffer _input = new();
        private readonly ByteBuffer _output = new();
        private bool _gotLastBatch;

        public EncryptionBuffer(string password, AutoSaltSizes saltSize, SymmetricCryptoAlgorithm algorithm, PaddingMode paddingMode)
            : this(null, password, saltSize, algorithm, paddingMode)
        {
        }

        public EncryptionBuffer(byte[] key, AutoSaltSizes saltSize, SymmetricCryptoAlgorithm algorithm, PaddingMode paddingMode)
            : this(key, null, saltSize, algorithm, paddingMode)
        {
        }

        private EncryptionBuffer(byte[]? keyBytes, string? keyString, AutoSaltSizes saltSize, SymmetricCryptoAlgorithm algorithm, PaddingMode paddingMode)
        {
            byte[] salt = RandomNumberGenerator.GetBytes((int)saltSize);
            using SymmetricAlgorithm alg = CryptoCommon.GetSymmetricAlgorithm(algorithm);
            _blockSize = alg.BlockSize / 8;
            alg.Padding = CryptoCommon.GetPaddingMode(paddingMode);
            byte[] material = SaltedKey.Derive(keyBytes!, keyString!, salt, alg.KeySize / 8 + _blockSize);
            _encryptor = alg.CreateEncryptor(material[..(alg.KeySize / 8)], material[(alg.KeySize / 8)..]);
            CryptographicOperations.ZeroMemory(material);
            // The receiver needs the salt before anything else.
            _output.AddBytes(salt);
        }

        public void AddData(byte[] data, bool lastData)
        {
            if (_gotLastBatch)
                throw new InvalidOperationException("EncryptionBuffer can't add more data after lastbatch is added");
            _gotLastBatch = lastData;
            _input.AddBytes(data);
            Transform(_encryptor, _input, _output, _blockSize, lastData);
        }

        /// <summary>
        /// Runs the whole blocks held in <paramref name="input"/> through the transform into
        /// <paramref name="output"/>; with the last batch, the rest too, and the transform is done.
        /// Shared with <see cref="DecryptionBuffer"/>.
        /// </summary>
        internal static void Transform(ICryptoTransform transform, ByteBuffer input, ByteBuffer output, int blockSize, bool lastData)
        {
            int whole = input.Length / blockSize * blockSize;
            if (whole > 0)
            {
                // With padding a decryptor itself holds back the last block until the final call.
                byte[] blocks = input.GetBytes(whole);
                byte[] transformed = new byte[whole];
                int written = transform.TransformBlock(blocks, 0, whole, transformed, 0);
                output.AddBytes(transformed, 0, written);
            }
            if (lastData)
            {
                byte[] rest = input.GetAllBytes();
                output.AddBytes(transform.TransformFinalBlock(rest, 0, rest.Length));
                transform.Dispose();
            }
        }

        /// <summary>Whatever is encrypted so far; possibly empty.</summary>
        public byte[] GetData() => _output.GetAllBytes();
    }
}
