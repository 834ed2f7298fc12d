using System.Security.Cryptography;

namespace belmetro.core.Utils.Crypto
{
    /// <summary>
    /// Decrypts what an <see cref="EncryptionBuffer"/> made, in batches of any size: first the salt,
    /// then whole blocks as they arrive; the padding is removed with the last batch.
    /// </summary>
    public class DecryptionBuffer
    {
        private readonly byte[]? _keyBytes;
        private readonly string? _keyString;
        private readonly int _saltSize;
        private readonly SymmetricCryptoAlgorithm _algorithm;
        private readonly PaddingMode _paddingMode;
        private ICryptoTransform? _decryptor;
        private int _blockSize;
        private readonly ByteBuffer _input = new();
        private readonly ByteBuffer _output = new();
        private bool _gotLastBatch;

        public DecryptionBuffer(string password, AutoSaltSizes saltSize, SymmetricCryptoAlgorithm algorithm, PaddingMode paddingMode)
        {
            _keyString = password;
            _saltSize = (int)saltSize;
            _algorithm = algorithm;
            _paddingMode = paddingMode;
        }

        public DecryptionBuffer(byte[] key, AutoSaltSizes saltSize, SymmetricCryptoAlgorithm algorithm, PaddingMode paddingMode)
        {
            _keyBytes = key;
            _saltSize = (int)saltSize;
            _algorithm = algorithm;
            _paddingMode = paddingMode;
        }

        public void AddData(byte[] data, bool lastData)
        {
            if (_gotLastBatch)
                throw new InvalidOperationException("DecryptionBuffer can't add more data after lastbatch is added");
            _gotLastBatch = lastData;
            _input.AddBytes(data);

            if (_decryptor == null)
            {
                if (_input.Length < _saltSize)
                {
                    if (lastData)
                        throw new CryptographicException("The encrypted data is shorter than its salt.");
                    return;
                }
                byte[] salt = _input.GetBytes(_saltSize);
                using SymmetricAlgorithm alg = CryptoCommon.GetSymmetricAlgorithm(_algorithm);
                _blockSize = alg.BlockSize / 8;
                alg.Padding = CryptoCommon.GetPaddingMode(_paddingMode);
                byte[] material = SaltedKey.Derive(_keyBytes!, _keyString!, salt, alg.KeySize / 8 + _blockSize);
                _decryptor = alg.CreateDecryptor(material[..(alg.KeySize / 8)], material[(alg.KeySize / 8)..]);
                CryptographicOperations.ZeroMemory(material);
            }

            EncryptionBuffer.Transform(_decryptor, _input, _output, _blockSize, lastData);
        }

        /// <summary>Whatever is decrypted so far; possibly empty.</summary>
        public byte[] GetData() => _output.GetAllBytes();
    }
}
