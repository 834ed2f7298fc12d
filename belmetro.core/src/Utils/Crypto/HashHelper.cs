/*
 * Computes a digest of a seekable stream or of a byte array with a chosen algorithm, returned raw
 * or as Base64. The stream overload always hashes from position 0, whatever the stream's current
 * position, and reads in fixed-size chunks. By default it disposes the stream once reading ends.
 * MD5 is the default, and unknown algorithm values also fall back to MD5.
 */
using System.Security.Cryptography;

namespace belmetro.core.Utils.Crypto
{
    public static class HashHelper
    {
        public enum HashAlgorithms
        {
            MD5,
            SHA1,
            SHA256,
            SHA384,
            SHA512
        }

        public static byte[] GetHashKey(Stream stream, HashAlgorithms hashAlgorithm = HashAlgorithms.MD5, bool closeStreamWhenDone = true)
        {
            // Both checks run before anything else, because the method rewinds the stream and then
            // reads it to its end.
            if (!stream.CanRead)
                throw new Exception("GetMd5Hash - Datastream has to support Read");
            if (!stream.CanSeek)
                throw new Exception("GetMd5Hash - Datastream has to support Seek");

            stream.Seek(0, SeekOrigin.Begin);

            // The chunk size only bounds memory per read; the digest is the same for any chunk
            // size.
            byte[] buffer = new byte[100000];

            using var hasher = hashAlgorithm switch
            {
                HashAlgorithms.MD5 => IncrementalHash.CreateHash(HashAlgorithmName.MD5),
                HashAlgorithms.SHA1 => IncrementalHash.CreateHash(HashAlgorithmName.SHA1),
                HashAlgorithms.SHA256 => IncrementalHash.CreateHash(HashAlgorithmName.SHA256),
                HashAlgorithms.SHA384 => IncrementalHash.CreateHash(HashAlgorithmName.SHA384),
                HashAlgorithms.SHA512 => IncrementalHash.CreateHash(HashAlgorithmName.SHA512),
                _ => IncrementalHash.CreateHash(HashAlgorithmName.MD5)
            };

            int bytesRead;
            // Read returns 0 only at the end of the stream, so a short read partway through just
            // feeds fewer bytes into the hash.
            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                hasher.AppendData(buffer, 0, bytesRead);
            }

            // With closeStreamWhenDone false, the stream is left open and positioned at its end.
            if (closeStreamWhenDone)
                stream.Dispose();

            return hasher.GetHashAndReset();
        }

        public static string GetHashString(Stream stream, HashAlgorithms hashAlgorithm = HashAlgorithms.MD5, bool closeStreamWhenDone = true)
        {
            return Convert.ToBase64String(GetHashKey(stream, hashAlgorithm, closeStreamWhenDone));
        }

        public static byte[] GetHashKey(byte[] data, HashAlgorithms hashAlgorithm = HashAlgorithms.MD5)
        {
            using var hasher = hashAlgorithm switch
            {
                HashAlgorithms.MD5 => IncrementalHash.CreateHash(HashAlgorithmName.MD5),
                HashAlgorithms.SHA1 => IncrementalHash.CreateHash(HashAlgorithmName.SHA1),
                HashAlgorithms.SHA256 => IncrementalHash.CreateHash(HashAlgorithmName.SHA256),
                HashAlgorithms.SHA384 => IncrementalHash.CreateHash(HashAlgorithmName.SHA384),
                HashAlgorithms.SHA512 => IncrementalHash.CreateHash(HashAlgorithmName.SHA512),
                _ => IncrementalHash.CreateHash(HashAlgorithmName.MD5)
            };

            hasher.AppendData(data);
            return hasher.GetHashAndReset();
        }

        public static string GetHashString(byte[] data, HashAlgorithms hashAlgorithm = HashAlgorithms.MD5)
        {
            return Convert.ToBase64String(GetHashKey(data, hashAlgorithm));
        }
    }
}
