/*
 * Accumulates data into one incremental hash, then finalizes it once and caches the digest.
 * AddData may be called any number of times until GetHashKey runs; from then on GetHashKey returns
 * the cached digest and AddData throws. A single lock guards appending, finalizing and disposal,
 * so callers on different threads all see one digest.
 */
using System.Security.Cryptography;

namespace belmetro.core.Utils.Crypto
{
    public class HashBuffer : IDisposable
    {
        public enum HashAlgorithms
        {
            MD5,
            SHA1,
            SHA256,
            SHA384,
            SHA512
        }

        private readonly IncrementalHash _hasher;
        private byte[]? _hashKey;
        private bool _keyGenerated;
        private bool _disposed;
        private readonly object _lockObject = new object();

        public HashBuffer(HashAlgorithms hashAlgorithm = HashAlgorithms.MD5)
        {
            _keyGenerated = false;
            _hashKey = null;

            // MD5 is the default, and an enum value outside the named members also falls back to
            // MD5.
            _hasher = hashAlgorithm switch
            {
                HashAlgorithms.MD5 => IncrementalHash.CreateHash(HashAlgorithmName.MD5),
                HashAlgorithms.SHA1 => IncrementalHash.CreateHash(HashAlgorithmName.SHA1),
                HashAlgorithms.SHA256 => IncrementalHash.CreateHash(HashAlgorithmName.SHA256),
                HashAlgorithms.SHA384 => IncrementalHash.CreateHash(HashAlgorithmName.SHA384),
                HashAlgorithms.SHA512 => IncrementalHash.CreateHash(HashAlgorithmName.SHA512),
                _ => IncrementalHash.CreateHash(HashAlgorithmName.MD5)
            };
        }

        public void AddData(byte[] data, int offset, int length)
        {
            lock (_lockObject)
            {
                // Finalizing resets the hasher, so appending now would start an unrelated hash;
                // refusing keeps the cached digest as the only result.
                if (_keyGenerated)
                    throw new Exception("Cannot add data after hashkey is generated");

                _hasher.AppendData(data, offset, length);
            }
        }

        public byte[] GetHashKey()
        {
            lock (_lockObject)
            {
                // Repeat calls hand back the same array instance, so a caller that modifies it
                // changes what later callers get.
                if (_keyGenerated)
                    return _hashKey!;

                _hashKey = _hasher.GetHashAndReset();
                _keyGenerated = true;
                return _hashKey;
            }
        }


        public string GetHashKeyBase64()
        {
            return Convert.ToBase64String(GetHashKey()!);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            lock (_lockObject)
            {
                if (!_disposed)
                {
                    if (disposing)
                        _hasher.Dispose();

                    _disposed = true;
                }
            }
        }
    }
}
