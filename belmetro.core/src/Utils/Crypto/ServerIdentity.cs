using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using belmetro.core.Utils.Security;

namespace belmetro.core.Utils.Crypto;

/// <summary>
/// The server's long-lived identity key, against substitution of the public key in the key exchange.
///
/// The server signs its ephemeral exchange key with this one, which a client pins on first use and
/// every later connection has to match.
///
/// On disk the private key is sealed with DPAPI on Windows and kept owner-only elsewhere.
/// </summary>
public sealed class ServerIdentity
{
    /// <summary>Subject Public Key Info, the portable encoding a client imports the key from to verify a signature.</summary>
    public byte[] PublicKey { get; }

    /// <summary>SHA-256 of <see cref="PublicKey"/>, as colon-separated bytes, for showing to a user.</summary>
    public string Fingerprint { get; }

    private readonly ECDsa _key;

    private ServerIdentity(ECDsa key)
    {
        _key = key;
        PublicKey = key.ExportSubjectPublicKeyInfo();
        Fingerprint = FingerprintOf(PublicKey);
    }

    /// <summary>Where the identity is kept when none is named.</summary>
    public static string DefaultPath => Path.Combine(ApplicationInfo.LocalApplicationData, "server-identity.key");

    /// <summary>
    /// The process-wide identity at <paramref name="path"/>, created on first use. Every server in this process
    /// resolving the same file shares one identity.
    /// </summary>
    public static ServerIdentity LoadOrCreate(string? path = null)
    {
        // The full path is the cache key, case-insensitive, so relative and absolute spellings of
        // one file share one identity.
        lock (Loaded)
            return Loaded.GetOrAdd(Path.GetFullPath(path ?? DefaultPath), Create);
    }

    private static readonly ConcurrentDictionary<string, ServerIdentity> Loaded
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The identity at <paramref name="path"/>, created on first use.
    /// </summary>
    /// <exception cref="CryptographicException">An existing key file could not be read. Clients pin the key, so a new one is not made over a bad read; a server that cannot read its key does not start.</exception>
    private static ServerIdentity Create(string path)
    {
        if (File.Exists(path))
        {
            // A file that unwraps to nothing stops the load with an exception rather than being
            // replaced, since a new key would break every client's pin.
            byte[]? onDisk = Unwrap(File.ReadAllBytes(path));
            if (onDisk == null)
                throw new CryptographicException(
                    $"The server identity at '{path}' could not be read. Restore it, or delete it to make a new one - clients that have connected before will then refuse this server until they are told to trust the new key.");

            var stored = ECDsa.Create();
            stored.ImportPkcs8PrivateKey(onDisk, out _);
            // The decoded private key is wiped from memory once it has been imported.
            CryptographicOperations.ZeroMemory(onDisk);
            return new ServerIdentity(stored);
        }

        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] pkcs8 = key.ExportPkcs8PrivateKey();
        // Makes the directory first so that writing the file cannot fail on a missing folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (OperatingSystem.IsWindows())
        {
            // Sealed to this machine: a copy of the file cannot be loaded on another one.
            byte[]? sealedForMachine = DpApi.Protect(pkcs8, System.Security.Cryptography.DataProtectionScope.LocalMachine);
            CryptographicOperations.ZeroMemory(pkcs8);
            if (sealedForMachine == null)
                throw new CryptographicException("The new server identity could not be protected for storage.");
            File.WriteAllBytes(path, sealedForMachine);
        }
        else
        {
            // CreateNew throws if a file appeared at this path in the meantime, so an existing key
            // is never overwritten.
            using (var file = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                // Owner-only from the first byte, not chmod'd afterwards.
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            }))
                file.Write(pkcs8);
            CryptographicOperations.ZeroMemory(pkcs8);
        }
        return new ServerIdentity(key);
    }

    /// <summary>The PKCS#8 bytes behind the file, whatever wraps them on this platform; null if they are neither.</summary>
    private static byte[]? Unwrap(byte[] onDisk)
    {
        if (OperatingSystem.IsWindows())
            return DpApi.Unprotect(onDisk, System.Security.Cryptography.DataProtectionScope.LocalMachine);

        // Off Windows the file is normally plain PKCS#8; the probe checks that it parses before it
        // is returned.
        try
        {
            using var probe = ECDsa.Create();
            probe.ImportPkcs8PrivateKey(onDisk, out _);
            return onDisk;
        }
        catch (CryptographicException)
        {
            // Not plain PKCS#8; try it as a sealed key.
            return DpApi.Unprotect(onDisk, System.Security.Cryptography.DataProtectionScope.LocalMachine);
        }
    }

    /// <summary>An identity that is never stored.</summary>
    public static ServerIdentity Ephemeral() =>
        new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    /// <summary>Signs <paramref name="data"/> with this identity. P-256 with SHA-256.</summary>
    public byte[] Sign(byte[] data) => _key.SignData(data, HashAlgorithmName.SHA256);

    /// <summary>
    /// True when <paramref name="signature"/> over <paramref name="data"/> verifies under the public key encoded in
    /// <paramref name="publicKey"/> (Subject Public Key Info). False on any malformed input or signature mismatch.
    /// </summary>
    public static bool Verify([NotNullWhen(true)] byte[]? publicKey, byte[]? data, [NotNullWhen(true)] byte[]? signature)
    {
        if (publicKey == null || data == null || signature == null)
            return false;
        try
        {
            // Any curve the encoded key names is accepted here; the signature is checked with
            // SHA-256.
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            return key.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>SHA-256 of <paramref name="publicKey"/> as colon-separated bytes - the same form shown for pinned fingerprints.</summary>
    public static string FingerprintOf(byte[] publicKey) =>
        BitConverter.ToString(SHA256.HashData(publicKey)).Replace('-', ':');
}
