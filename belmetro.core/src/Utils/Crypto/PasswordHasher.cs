using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace belmetro.core.Utils.Crypto
{
    /// <summary>
    /// PBKDF2 password hashing with a random salt per password.
    /// </summary>
    public class PasswordHasher
    {
        /// <summary>The iteration count every new hash is created with.</summary>
        public const int CurrentIterations = 600000;

        /// <summary>Salted, iterated password hash.</summary>
        public class PwHash
        {
            /// <summary>PBKDF2 iteration count the hash was made with.</summary>
            public int Iterations { get; }
            /// <summary>Length, in bytes, of the per-password random salt.</summary>
            public int SaltSize { get; }
            /// <summary>The salt itself; <see cref="SaltSize"/> is always its length.</summary>
            public byte[] Salt { get; }
            /// <summary>The derived password hash.</summary>
            public byte[] Hash { get; }
            /// <summary>
            /// The PBKDF2 hash algorithm, by name: "PBKDF2-SHA256" for every new hash, and null on anything
            /// made before the scheme was versioned (those verify as SHA-1, with the iteration count stored with them).
            /// </summary>
            public string Algorithm { get; }

            /// <summary>
            /// Throws when the salt is missing or its length disagrees with saltSize, so SaltSize
            /// always equals Salt.Length on any instance that exists.
            /// </summary>
            public PwHash(int iterations, int saltSize, byte[] salt, byte[] hash, string algorithm = null)
            {
                if (salt == null || saltSize != salt.Length)
                    throw new ArgumentOutOfRangeException(nameof(salt));
                Iterations = iterations;
                SaltSize = saltSize;
                Salt = salt;
                Hash = hash;
                // An empty algorithm string is stored as null, so it is handled as the unversioned
                // SHA-1 scheme rather than as an unknown version.
                Algorithm = string.IsNullOrEmpty(algorithm) ? null : algorithm;
            }

            public override string ToString()
            {
                // A null Algorithm is shown as PBKDF2-SHA1, matching the algorithm
                // VerifyHashedPassword falls back to for it.
                return $"{Algorithm ?? "PBKDF2-SHA1"}, Iterations: {Iterations}, SaltSize: {SaltSize}";
            }
        }

        /// <summary>The version tag written with every hash, so a future parameter change can be verified against the old one.</summary>
        public const string Sha256 = "PBKDF2-SHA256";

        /// <summary>Size of the salt and the derived hash the hasher works in.</summary>
        private const int HashLength = 32;

        /// <summary>
        /// Hashes <paramref name="password"/> with PBKDF2-SHA256 over a fresh random
        /// <paramref name="saltSize"/>-byte salt.
        /// </summary>
        public static PwHash HashPassword(string password, int iterations = CurrentIterations, int saltSize = HashLength)
        {
            if (password == null)
                throw new ArgumentNullException(nameof(password));
            if (iterations < 1)
                throw new ArgumentOutOfRangeException(nameof(iterations));
            // Salts shorter than 16 bytes or longer than 4095 bytes are refused; the default is
            // 32.
            if (saltSize < 16 || saltSize > 4095)
                throw new ArgumentOutOfRangeException(nameof(saltSize));

            byte[] salt = RandomNumberGenerator.GetBytes(saltSize);
            // The derived hash is always 32 bytes, whatever saltSize is.
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(
                password, salt, iterations, HashAlgorithmName.SHA256, HashLength);
            return new PwHash(iterations, saltSize, salt, hash, Sha256);
        }

        /// <summary>
        /// Recomputes the hash from <paramref name="password"/> with the parameters <paramref name="pwHash"/>
        /// was made with (read from the hash itself, not from this build) and compares them in constant time.
        /// </summary>
        public static bool VerifyHashedPassword(PwHash pwHash, string password)
        {
            // A hash with no bytes, no salt or a non-positive iteration count is treated as a
            // failed match, not an error; only a null password throws.
            if (pwHash?.Hash == null || pwHash.Salt == null || pwHash.Iterations < 1)
                return false;
            if (password == null)
                throw new ArgumentNullException(nameof(password));

            // Null selects SHA-1 for unversioned hashes; any other tag is refused on the next
            // check before it can reach PBKDF2.
            HashAlgorithmName algorithm = pwHash.Algorithm == Sha256
                ? HashAlgorithmName.SHA256
                : HashAlgorithmName.SHA1;
            if (pwHash.Algorithm != null && pwHash.Algorithm != Sha256)
                return false;                                   // a version this build doesn't know
            byte[] computedHash = Rfc2898DeriveBytes.Pbkdf2(
                password, pwHash.Salt, pwHash.Iterations, algorithm, pwHash.Hash.Length);
            // The constant-time compare keeps the timing from revealing how many leading bytes
            // matched.
            return CryptographicOperations.FixedTimeEquals(computedHash, pwHash.Hash);
        }

        /// <summary>
        /// True when an existing hash is on an old scheme - an older algorithm or fewer iterations than
        /// <see cref="CurrentIterations"/> - and should be redone the next time its password is verified.
        /// </summary>
        public static bool NeedsRehash(PwHash pwHash)
        {
            // True for every unversioned hash, whatever its iteration count, and for any hash
            // below 600000 iterations.
            return pwHash == null
                || pwHash.Algorithm != Sha256
                || pwHash.Iterations < CurrentIterations;
        }

        /// <summary>
        /// Does the work of one verification at the current cost and throws the answer away, so a refusal
        /// without a stored hash to verify takes as long as one with it.
        /// </summary>
        public static void SpendVerificationTime(string password)
        {
            // Uses the same algorithm, iteration count and output length as HashPassword's
            // defaults, so the cost matches a default-parameter verification.
            Rfc2898DeriveBytes.Pbkdf2(password ?? string.Empty, DummySalt, CurrentIterations,
                HashAlgorithmName.SHA256, HashLength);
        }

        /// <summary>A salt no account shares, so the work matches a real verification.</summary>
        private static readonly byte[] DummySalt = RandomNumberGenerator.GetBytes(HashLength);
    }
}
