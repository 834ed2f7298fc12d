using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using belmetro.client.Rdp.Wire;

namespace belmetro.client.Rdp.Security;

/// <summary>
/// The client half of MS-RDPELE licensing.
///
/// The exchange is two round trips: a licence request answered with a new licence request, and
/// a platform challenge answered with its response. The licence that comes back is not read or
/// kept; none of this is stored.
/// </summary>
internal sealed class Licensing
{
    /// <summary>
    /// Message types for the first byte of the preamble; 0x13 and 0x15 are the ones the client
    /// sends.
    /// </summary>
    private const int LicenseRequest = 0x01;
    private const int PlatformChallenge = 0x02;
    private const int NewLicense = 0x03;
    private const int UpgradeLicense = 0x04;
    private const int NewLicenseRequest = 0x13;
    private const int PlatformChallengeResponse = 0x15;
    private const int ErrorAlert = 0xFF;

    private const int BbRandomBlob = 0x0002;
    private const int BbClientUserNameBlob = 0x000F;
    private const int BbClientMachineNameBlob = 0x0010;
    private const int BbEncryptedDataBlob = 0x0009;

    // dwPlatformID: the client's operating system and image ids.
    private const uint PlatformId = 0x04010000;
    private const uint KeyExchangeAlgRsa = 0x00000001;

    private readonly string _user;
    private readonly string _machine;

    // Kept between the two messages: the client random and the keys derived from it are what
    // the challenge and the MAC are keyed with.
    private byte[] _clientRandom;
    private byte[] _macSaltKey;
    private byte[] _licenseKey;
    private byte[] _hardwareId;

    /// <summary>
    /// The user and machine names go to the server as ASCII, and the machine name also seeds the
    /// hardware id.
    /// </summary>
    public Licensing(string user, string machine)
    {
        _user = user;
        _machine = machine;
    }

    /// <summary>
    /// Returns true when the exchange is over; otherwise <paramref name="reply"/> holds the
    /// answer to send back.
    /// </summary>
    public bool Handle(ReadOnlySpan<byte> body, out byte[] reply)
    {
        reply = null;
        var reader = new PduReader(body, "a licensing PDU");
        var type = reader.U8();
        // The flags byte and the 16-bit message size are skipped. Parsing relies on each field's
        // own length instead.
        reader.U8(); reader.U16();
        switch (type)
        {
            case LicenseRequest:
                // A second request would replace the client random and keys while the server is
                // still holding the first set.
                if (_clientRandom != null)
                {
                    throw new RdpException("The server sent a second licence request in the same exchange");
                }
                reply = Guarded(ref reader, OnLicenseRequest);
                return false;
            case PlatformChallenge:
                // A challenge that arrives too early is rejected inside OnPlatformChallenge, not
                // here.
                reply = Guarded(ref reader, OnPlatformChallenge);
                return false;
            case NewLicense:
            case UpgradeLicense:
                return true;
            case ErrorAlert:
                // STATUS_VALID_CLIENT when the client is already licensed, or an error after
                // which the server is done with the connection; either way there is nothing to
                // send back.
                return true;
            default:
                throw new RdpException($"The server sent a licensing message this client does not know ({type})");
        }
    }

    /// <summary>
    /// The callbacks read straight off a buffer the server sent, and the crypto behind them
    /// throws on values no sound server would send. Those errors are reported as the server's.
    /// </summary>
    private static byte[] Guarded(ref PduReader reader, Step step)
    {
        try
        {
            return step(ref reader);
        }
        catch (Exception error) when (error is CryptographicException or ArithmeticException)
        {
            throw new RdpException("The server's licensing message could not be used: " + error.Message, error);
        }
    }

    /// <summary>
    /// Reads the server random and key, derives the keys and answers with a new licence request
    /// carrying the encrypted pre-master.
    /// </summary>
    private byte[] OnLicenseRequest(ref PduReader reader)
    {
        var serverRandom = reader.Bytes(LicenseCrypto.RandomLength).ToArray();
        reader.U32();                                 // the crypto mechanism
        reader.Skip((int)reader.U32());               // the vendor
        reader.Skip((int)reader.U32());               // the issuer
        SkipBlob(ref reader);                         // the license dates
        // The certificate blob is copied into a separate reader, so the key is parsed within its
        // stated length.
        var (modulus, exponent) = LicenseCrypto.ReadServerPublicKey(ReadBlob(ref reader));

        _clientRandom = RandomNumberGenerator.GetBytes(LicenseCrypto.RandomLength);
        var premaster = RandomNumberGenerator.GetBytes(LicenseCrypto.PremasterLength);
        (_macSaltKey, _licenseKey) = LicenseCrypto.DeriveKeys(premaster, _clientRandom, serverRandom);
        var encrypted = LicenseCrypto.RsaPublicEncrypt(premaster, modulus, exponent);

        var writer = new PduWriter(256);
        var length = Preamble(writer, NewLicenseRequest);
        writer.U32(KeyExchangeAlgRsa);
        writer.U32(PlatformId);
        writer.Bytes(_clientRandom);
        // Eight zero bytes follow the RSA output and are counted in the blob length. For a 64-byte
        // modulus the blob length is 72.
        WriteBlob(writer, BbRandomBlob, encrypted, padding: 8);
        WriteBlob(writer, BbClientUserNameBlob, NulTerminatedAscii(_user));
        WriteBlob(writer, BbClientMachineNameBlob, NulTerminatedAscii(_machine));
        // The 16-bit size counts the whole message, including the preamble, so it is patched last.
        writer.PatchU16(length, writer.Length);
        return writer.ToArray();
    }

    private byte[] OnPlatformChallenge(ref PduReader reader)
    {
        // All three values are set together by OnLicenseRequest, so a null here means no request
        // came first.
        if (_licenseKey == null || _macSaltKey == null || _clientRandom == null)
        {
            // A challenge with no request before it would key the RC4 and the MAC with
            // key material that was never set up.
            throw new RdpException("The server sent a platform challenge before a licence request");
        }
        reader.U32();                                 // the connect flags
        var challenge = ReadBlob(ref reader).ToArray();
        var decrypted = LicenseCrypto.Rc4(_licenseKey, challenge);

        // The answer wraps the decrypted challenge, and the MAC covers it together with the
        // hardware id.
        var answer = new PduWriter(decrypted.Length + 8);
        // Version fields and a 0x0003 client type come before the decrypted challenge. The length
        // is 16-bit, so a challenge over 65535 bytes cannot be framed.
        answer.U16(0x0100); answer.U16(0x0100);
        answer.U16(0x0003);
        answer.U16(decrypted.Length);
        answer.Bytes(decrypted);
        var responseData = answer.ToArray();

        // Built once and reused, so every response in a session sends the same 20-byte id.
        _hardwareId ??= HardwareId(_machine);
        var toSign = new byte[responseData.Length + _hardwareId.Length];
        responseData.CopyTo(toSign, 0);
        _hardwareId.CopyTo(toSign, responseData.Length);
        // The MAC is taken over the plaintext, challenge wrapper followed by hardware id, before
        // either part is RC4-encrypted.
        var mac = LicenseCrypto.MacData(_macSaltKey, toSign);

        // Each blob gets its own fresh RC4 stream under the same licence key, because Rc4 starts
        // over on every call.
        var response = LicenseCrypto.Rc4(_licenseKey, responseData);
        var hardwareReply = LicenseCrypto.Rc4(_licenseKey, _hardwareId);

        var writer = new PduWriter(256);
        var length = Preamble(writer, PlatformChallengeResponse);
        WriteBlob(writer, BbEncryptedDataBlob, response);
        WriteBlob(writer, BbEncryptedDataBlob, hardwareReply);
        writer.Bytes(mac);
        writer.PatchU16(length, writer.Length);
        return writer.ToArray();
    }

    private static int Preamble(PduWriter w, int type)
    {
        w.U8(type);
        // 0x03 is the preamble version byte. The two reserved bytes hold the size that PatchU16
        // fills in later.
        w.U8(0x03);
        return w.Reserve(2);
    }

    /// <summary>
    /// The hardware id: the platform id, little-endian, followed by the MD5 of the machine name.
    /// Arbitrary but stable, and distinct per machine.
    /// </summary>
    private static byte[] HardwareId(string machine)
    {
        var id = new byte[20];
        BinaryPrimitives.WriteUInt32LittleEndian(id, PlatformId);
        MD5.HashData(Encoding.UTF8.GetBytes(machine), id.AsSpan(4));
        return id;
    }

    private static byte[] NulTerminatedAscii(string text)
    {
        // Characters outside ASCII come out as '?', and the NUL terminator is counted in the blob
        // length.
        var ascii = Encoding.ASCII.GetBytes(text);
        var output = new byte[ascii.Length + 1];
        ascii.CopyTo(output, 0);
        return output;
    }

    private static void WriteBlob(PduWriter w, int type, ReadOnlySpan<byte> data, int padding = 0)
    {
        w.U16(type);
        w.U16(data.Length + padding);
        w.Bytes(data);
        if (padding > 0)
        {
            w.Zeros(padding);
        }
    }

    private static ReadOnlySpan<byte> ReadBlob(ref PduReader reader)
    {
        reader.U16();
        var length = reader.U16();
        return reader.Bytes(length);
    }

    private static void SkipBlob(ref PduReader reader) { reader.U16(); reader.Skip(reader.U16()); }

    private delegate byte[] Step(ref PduReader reader);
}
