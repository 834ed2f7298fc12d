using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using belmetro.client.Rdp.Wire;

namespace belmetro.client.Rdp.Security;

/// <summary>
/// The cryptography the licensing exchange is built from: the salted hashes that expand the
/// pre-master secret (SHA-1 of the input, the salt, and both randoms under a leading 'A', 'BB',
/// 'CCC', fed into MD5 under the salt again), the derivation of the MAC salt key and the licence
/// key, the MAC, RC4, and unpadded RSA encryption of the pre-master under the server's key.
/// </summary>
internal static class LicenseCrypto
{
    /// <summary>
    /// Both randoms are 32 bytes and the pre-master is 48; the derivation and the encrypted blob
    /// are sized from these, so the server and client must agree on them.
    /// </summary>
    public const int RandomLength = 32;
    public const int PremasterLength = 48;

    /// <summary>
    /// The server must prove it holds the key its certificate names by encrypting the
    /// pre-master under it, and a key small enough to break is one nobody should be typing
    /// into anything. 512 bits is the floor.
    /// </summary>
    private const int MinModulusBytes = 64;

    /// <summary>
    /// 512 bytes is a 4096-bit modulus; anything longer is refused before ModPow is run on it.
    /// </summary>
    private const int MaxModulusBytes = 512;

    /// <summary>
    /// Pad1 is 40 bytes of 0x36 and Pad2 48 bytes of 0x5C; the MAC only matches the server's if
    /// these lengths and values stay as they are.
    /// </summary>
    private static readonly byte[] Pad1 = Filled(0x36, 40);
    private static readonly byte[] Pad2 = Filled(0x5C, 48);

    /// <summary>
    /// The SHA-1 input order is input, salt, client random, server random, and MD5 then takes the
    /// salt ahead of the SHA-1 digest. Swapping any of them gives a different key on each side.
    /// </summary>
    private static void SaltedHash(ReadOnlySpan<byte> salt, ReadOnlySpan<byte> input, ReadOnlySpan<byte> client, ReadOnlySpan<byte> server, Span<byte> output)
    {
        Span<byte> sha = stackalloc byte[20];
        using (var first = IncrementalHash.CreateHash(HashAlgorithmName.SHA1))
        {
            first.AppendData(input);
            first.AppendData(salt);
            first.AppendData(client);
            first.AppendData(server);
            first.GetHashAndReset(sha);
        }
        using var second = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        second.AppendData(salt);
        second.AppendData(sha);
        // MD5 writes 16 bytes, so the output span has to be exactly 16 long.
        second.GetHashAndReset(output);
    }

    /// <summary>
    /// Three salted hashes of sixteen bytes each; keep the three expansion steps and their
    /// letters or the two sides stop agreeing on a key.
    /// </summary>
    private static byte[] ExpandTo48(ReadOnlySpan<byte> salt, ReadOnlySpan<byte> client, ReadOnlySpan<byte> server)
    {
        var output = new byte[PremasterLength];
        SaltedHash(salt, "A"u8, client, server, output.AsSpan(0, 16));
        SaltedHash(salt, "BB"u8, client, server, output.AsSpan(16, 16));
        SaltedHash(salt, "CCC"u8, client, server, output.AsSpan(32, 16));
        return output;
    }

    /// <summary>
    /// The MAC salt key and licence key, from the pre-master. The MAC salt key is the first 16
    /// bytes of the expanded secret; the licence key is the MD5 of the next 16 bytes and both
    /// randoms.
    /// </summary>
    public static (byte[] MacSaltKey, byte[] LicenseKey) DeriveKeys(ReadOnlySpan<byte> premaster, ReadOnlySpan<byte> clientRandom, ReadOnlySpan<byte> serverRandom)
    {
        // Expanded twice: the first pass turns the pre-master into a 48-byte master secret, and
        // the second turns that into the session key blob that both keys are cut from.
        var master = ExpandTo48(ExpandTo48(premaster, clientRandom, serverRandom), serverRandom, clientRandom);
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        md5.AppendData(master.AsSpan(16, 16));
        md5.AppendData(clientRandom);
        md5.AppendData(serverRandom);
        // The MAC salt key is bytes 0 to 15 of the blob and the licence key is the 16-byte MD5 of
        // bytes 16 to 31. Bytes 32 to 47 are not used.
        return (master[..16], md5.GetHashAndReset());
    }

    private static byte[] Filled(byte value, int count)
    {
        var padding = new byte[count];
        Array.Fill(padding, value);
        return padding;
    }

    /// <summary>
    /// The result is a 16-byte MD5. The data length goes into the SHA-1 stage as four little-endian
    /// bytes, placed ahead of the data itself.
    /// </summary>
    public static byte[] MacData(byte[] macSaltKey, ReadOnlySpan<byte> data)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(length, (uint)data.Length);
        Span<byte> sha = stackalloc byte[20];
        using (var first = IncrementalHash.CreateHash(HashAlgorithmName.SHA1))
        {
            first.AppendData(macSaltKey);
            first.AppendData(Pad1);
            first.AppendData(length);
            first.AppendData(data);
            first.GetHashAndReset(sha);
        }
        using var second = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        second.AppendData(macSaltKey);
        second.AppendData(Pad2);
        second.AppendData(sha);
        return second.GetHashAndReset();
    }

    /// <summary>
    /// RC4, the cipher the licensing blobs are encrypted with under the licence key. TLS is what
    /// protects the rest of the session.
    /// </summary>
    public static byte[] Rc4(byte[] key, ReadOnlySpan<byte> data)
    {
        Span<byte> box = stackalloc byte[256];
        for (var i = 0; i < 256; i++)
        {
            box[i] = (byte)i;
        }
        // Key scheduling. An empty key would divide by zero here, but every caller passes a
        // 16-byte licence key.
        var j = 0;
        for (var i = 0; i < 256; i++)
        {
            j = (j + box[i] + key[i % key.Length]) & 0xFF;
            (box[i], box[j]) = (box[j], box[i]);
        }
        var output = new byte[data.Length];
        // Each call starts from a fresh state, so each blob is enciphered independently, starting
        // at the first byte of the keystream.
        int a = 0, b = 0;
        for (var n = 0; n < data.Length; n++)
        {
            a = (a + 1) & 0xFF;
            b = (b + box[a]) & 0xFF;
            (box[a], box[b]) = (box[b], box[a]);
            output[n] = (byte)(data[n] ^ box[(box[a] + box[b]) & 0xFF]);
        }
        return output;
    }

    /// <summary>
    /// Unpadded RSA with little-endian numbers; the output is as long as the modulus.
    /// </summary>
    public static byte[] RsaPublicEncrypt(ReadOnlySpan<byte> message, BigInteger modulus, BigInteger exponent)
    {
        // The message is read as an unsigned little-endian number, so a 48-byte pre-master with no
        // padding is always smaller than any modulus of 64 bytes or more.
        var encrypted = BigInteger.ModPow(new BigInteger(message, isUnsigned: true, isBigEndian: false), exponent, modulus);
        // The output is padded to the modulus length; TryWriteBytes leaves the high bytes zero
        // when the result is shorter.
        var output = new byte[modulus.GetByteCount(isUnsigned: true)];
        encrypted.TryWriteBytes(output, out _, isUnsigned: true, isBigEndian: false);
        return output;
    }

    /// <summary>
    /// The key a licence request carries: the modulus and exponent out of whichever of the two
    /// formats the server chose, the proprietary RSA key or an X.509 chain.
    ///
    /// The key is checked before anything is done with it.
    /// </summary>
    public static (BigInteger Modulus, BigInteger Exponent) ReadServerPublicKey(ReadOnlySpan<byte> certificate)
    {
        var reader = new PduReader(certificate, "a server certificate");
        // The top bit flags a temporary certificate and is masked off before the version is
        // compared.
        var version = reader.U32() & 0x7FFFFFFFu;
        var key = version switch
        {
            1 => ReadProprietary(ref reader),
            2 => ReadX509Chain(ref reader),
            _ => throw new RdpException($"The server sent a certificate version this client does not read ({version})"),
        };
        // Both key formats go through the same size and exponent check.
        CheckKey(key.Modulus, key.Exponent);
        return key;
    }

    private static void CheckKey(BigInteger modulus, BigInteger exponent)
    {
        var bytes = modulus.GetByteCount(true);
        // Allowed moduli are odd and between 64 and 512 bytes, which is 512 to 4096 bits.
        if (bytes is < MinModulusBytes or > MaxModulusBytes || modulus.IsEven)
        {
            throw new RdpException($"The server's licensing key is not an RSA key this client uses ({bytes * 8L} bits)");
        }
        // The exponent has to be odd, at least 3, and fit in 32 bits, which also keeps ModPow's
        // cost bounded.
        if (exponent < 3 || exponent.IsEven || exponent.GetBitLength() > 32)
        {
            throw new RdpException("The server's licensing key has an exponent this client does not use");
        }
    }

    private static (BigInteger Modulus, BigInteger Exponent) ReadProprietary(ref PduReader reader)
    {
        reader.U32();                  // dwSigAlgId
        reader.U32();                  // dwKeyAlgId
        reader.U16();                  // wPublicKeyBlobType
        var blobLength = reader.U16();
        // The key is read through a sub-reader limited to the blob length, so a short blob throws
        // instead of reading past it.
        var key = reader.Sub(blobLength, "an RSA public key");
        if (key.U32() != 0x31415352)   // 'RSA1'
        {
            throw new RdpException("The server's proprietary certificate is not an RSA key");
        }
        var keyLength = key.U32();
        key.U32();                     // bitlen
        key.U32();                     // datalen
        var exponent = new BigInteger(key.Bytes(4), isUnsigned: true, isBigEndian: false);
        // keyLength counts 8 bytes of zero padding after the modulus. A keyLength under 8 gives a
        // negative count, which the reader is relied on to reject.
        var modulusLength = (int)keyLength - 8;
        var modulus = new BigInteger(key.Bytes(modulusLength), isUnsigned: true, isBigEndian: false);
        return (modulus, exponent);
    }

    private static (BigInteger Modulus, BigInteger Exponent) ReadX509Chain(ref PduReader reader)
    {
        // A count above int.MaxValue becomes negative after the cast, and the same check rejects
        // it.
        var chainLength = (int)reader.U32();
        if (chainLength <= 0)
        {
            throw new RdpException("The server sent an empty X.509 certificate chain");
        }
        // Every certificate is read, as the wire has to be walked, but only the last one's key
        // is used; the issuers are not checked against a root.
        var leaf = ReadOnlySpan<byte>.Empty;
        for (var i = 0; i < chainLength; i++)
        {
            leaf = reader.Bytes((int)reader.U32());
        }
        // The certificate is parsed only to get its key. Its dates and signature are not looked
        // at.
        using var certificate = X509CertificateLoader.LoadCertificate(leaf);
        using var rsa = certificate.GetRSAPublicKey()
            ?? throw new RdpException("The server's X.509 certificate has no RSA public key");
        var parameters = rsa.ExportParameters(false);
        return (new BigInteger(parameters.Modulus!, isUnsigned: true, isBigEndian: true),
                new BigInteger(parameters.Exponent!, isUnsigned: true, isBigEndian: true));
    }
}
