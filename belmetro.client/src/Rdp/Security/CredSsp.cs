/*
 * Runs the client half of CredSSP over an established TLS stream. AuthenticateAsync trades
 * TsRequest messages: each token from NegotiateAuthenticator.Step goes out, and each server reply
 * is framed by ReadDerAsync, decoded by TsRequest.Decode and turned into an RdpException if it
 * carries a nonzero error code. Once the package reports done, the last request also carries a
 * sealed SHA-256 binding of the server's public key under a fresh nonce. The server must answer
 * with its own differently salted binding. Only after that check are the domain, user name and
 * password wrapped into TSCredentials, sealed and sent.
 */
using System.Buffers.Binary;
using System.Formats.Asn1;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;

namespace belmetro.client.Rdp.Security;

/// <summary>
/// CredSSP version 6 (MS-CSSP): the TSRequest messages that carry the tokens the
/// authentication package produces, the hash binding of the server's public key in pubKeyAuth,
/// and then the account's name and password
/// </summary>
internal static class CredSsp
{
    /// <summary>
    /// Sent in every request the client writes; the version in the server's replies is decoded but
    /// never checked.
    /// </summary>
    public const int Version = 6;
    /// <summary>
    /// The explicit \0 is part of the hashed bytes. Because the two magics differ, the client's and
    /// the server's hashes differ for the same nonce and key, so a reply that only echoes the
    /// client's proof fails the check.
    /// </summary>
    private static ReadOnlySpan<byte> ClientServerMagic => "CredSSP Client-To-Server Binding Hash\0"u8;
    private static ReadOnlySpan<byte> ServerClientMagic => "CredSSP Server-To-Client Binding Hash\0"u8;
    /// <summary>
    /// Content-length limit of 65536 bytes; ReadDerAsync refuses a larger declared length before
    /// allocating a buffer for it.
    /// </summary>
    private const int MaxMessage = 1 << 16;

    /// <summary>
    /// SHA-256 over the client magic, the nonce and the key; the caller seals the result before
    /// sending it.
    /// </summary>
    public static byte[] ClientBinding(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> subjectPublicKey)
        => Bind(ClientServerMagic, nonce, subjectPublicKey);

    /// <summary>The server answers the binding with its own magic, checked the same way</summary>
    public static byte[] ServerBinding(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> subjectPublicKey)
        => Bind(ServerClientMagic, nonce, subjectPublicKey);

    /// <summary>
    /// The inputs are hashed in this order as one concatenation, giving 32 bytes; changing the
    /// order changes every binding.
    /// </summary>
    private static byte[] Bind(ReadOnlySpan<byte> magic, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> key)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(magic);
        hash.AppendData(nonce);
        hash.AppendData(key);
        return hash.GetHashAndReset();
    }

    /// <summary>
    /// The exchange (MS-CSSP 3.1.5): the package's tokens until it is done; with the last one the
    /// server's public key bound to a fresh nonce and sealed, which the server has to answer with its
    /// own binding before the sealed password is sent.
    /// </summary>
    public static async Task AuthenticateAsync(SslStream tls, NegotiateAuthenticator auth, RdpCredentials credentials, byte[] subjectPublicKey, CancellationToken cancellationToken)
    {
        // A new 32-byte nonce for each authentication. It is sent as clientNonce so that the
        // server hashes the same value, and it is reused for the expected server binding.
        var nonce = RandomNumberGenerator.GetBytes(32);
        // An empty input starts the package. `done` already says whether this first token is the
        // last one.
        var token = auth.Step(default, out var done);
        while (true)
        {
            // When the final Step returned no bytes, the token is null and Encode leaves
            // negoTokens out of this request.
            var request = new TsRequest { Version = Version, NegoToken = token };
            if (done)
            {
                // Added only once the package reports done, because sealing needs the established
                // security context.
                request.PubKeyAuth = auth.Wrap(ClientBinding(nonce, subjectPublicKey));
                request.ClientNonce = nonce;
            }
            await WriteAsync(tls, request, cancellationToken).ConfigureAwait(false);

            // A reply with a nonzero errorCode has already thrown inside ReadAsync, so only a
            // successful reply reaches this point.
            var answer = await ReadAsync(tls, cancellationToken).ConfigureAwait(false);
            if (done)
            {
                // Unwrap throws if the seal does not verify. A missing pubKeyAuth or a hash that
                // differs stops the exchange here, before any credentials go out. FixedTimeEquals
                // keeps the comparison time independent of where the bytes differ.
                if (answer.PubKeyAuth is null || !CryptographicOperations.FixedTimeEquals(auth.Unwrap(answer.PubKeyAuth), ServerBinding(nonce, subjectPublicKey)))
                {
                    throw new RdpException("The server did not prove it holds the key of the certificate it showed: something between here and the server may be answering for it, so the password was not sent");
                }
                break;
            }
            // While not done, the server must send another token; a reply without one ends the
            // login with an error.
            token = auth.Step(answer.NegoToken ?? throw new RdpException("The server stopped Network Level Authentication before the login was done"), out done);
        }

        // This DER holds the password in UTF-16. It is cleared in the finally block, so the array
        // is zeroed even when the write throws.
        var password = TsRequest.PasswordCredentials(credentials);
        try
        {
            await WriteAsync(tls, new TsRequest { Version = Version, AuthInfo = auth.Wrap(password) }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(password);
        }
    }

    /// <summary>
    /// The flush pushes the message out before the caller waits for the server's reply.
    /// </summary>
    private static async Task WriteAsync(Stream stream, TsRequest request, CancellationToken cancellationToken)
    {
        await stream.WriteAsync(request.Encode(), cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<TsRequest> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        // The whole DER element is read first, so Decode always gets one complete message.
        var request = TsRequest.Decode(await ReadDerAsync(stream, cancellationToken).ConfigureAwait(false));
        // A reply without errorCode counts as success, and so does one with an errorCode of 0.
        if (request.ErrorCode is { } status and not 0)
        {
            throw new RdpException(Explain(status));
        }
        return request;
    }

    private static async Task<byte[]> ReadDerAsync(Stream stream, CancellationToken cancellationToken)
    {
        // Holds the tag byte and the first length byte.
        var head = new byte[2];
        await ReadOrExplainAsync(stream, head, cancellationToken).ConfigureAwait(false);
        // 0x30 is the DER tag of a universal SEQUENCE, which is how every TSRequest starts.
        if (head[0] != 0x30)
        {
            throw new RdpException("The server sent something other than a Network Level Authentication message");
        }
        var lengthBytes = Array.Empty<byte>();
        int length;
        if (head[1] < 0x80)
        {
            // Short form: a byte below 0x80 is the content length itself, e.g. 0x45 gives 69
            // bytes.
            length = head[1];
        }
        else
        {
            // Long form: the low 7 bits give how many length bytes follow. Zero is the indefinite
            // form, which DER does not allow. Anything above 3 bytes is refused as too large.
            var count = head[1] & 0x7F;
            if (count > 3 || count == 0)
            {
                throw new RdpException("The server sent a Network Level Authentication message of an impossible size");
            }
            lengthBytes = new byte[count];
            await ReadOrExplainAsync(stream, lengthBytes, cancellationToken).ConfigureAwait(false);
            length = 0;
            foreach (var b in lengthBytes)
            {
                // Big-endian accumulation, e.g. 0x82 0x01 0x2C gives count 2 and length 0x012C =
                // 300. With at most 3 bytes the value cannot overflow an int.
                length = (length << 8) | b;
            }
        }
        if (length > MaxMessage)
        {
            throw new RdpException($"The server sent a Network Level Authentication message of {length} bytes, more than one is");
        }
        // The buffer keeps the tag and length bytes ahead of the content, because Decode parses
        // the full element.
        var der = new byte[2 + lengthBytes.Length + length];
        head.CopyTo(der, 0);
        lengthBytes.CopyTo(der, 2);
        // Fills only the content part, after the header bytes already copied in.
        await ReadOrExplainAsync(stream, der.AsMemory(2 + lengthBytes.Length), cancellationToken).ConfigureAwait(false);
        return der;
    }

    private static async Task ReadOrExplainAsync(Stream stream, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        try
        {
            // If the stream ends before the buffer is full, ReadExactlyAsync throws
            // EndOfStreamException, which is turned into the login explanation below.
            await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
        }
        catch (EndOfStreamException)
        {
            throw new RdpException("The server ended the connection during Network Level Authentication: the user name or password may be wrong, or the account may not be allowed to log in remotely");
        }
    }

    /// <summary>
    /// NTSTATUS and SSPI values a server reports back when it refuses the login itself
    /// rather than by giving up on the exchange
    /// </summary>
    public static string Explain(uint status) => status switch
    {
        0xC0000064u or 0xC000006A or 0xC000006D => "The user name or password is wrong",
        0xC0000071 => "The password has expired: change it on the server first",
        0xC0000224 => "The password must be changed before the first login: change it on the server first",
        0xC0000234 => "The account is locked out",
        0xC0000072 => "The account is disabled",
        0xC0000193 => "The account has expired",
        0xC000006E => "The account may not log in this way (an account restriction: a blank password, or times it may log in)",
        0xC000006F => "The account may not log in at this time of day",
        0xC0000070 => "The account may not log in from this computer",
        0xC000015B => "The account is not allowed to log in remotely (it is not in Remote Desktop Users)",
        0xC0000413 => "The server refused Network Level Authentication for this account (an authentication firewall)",
        0x80090302 or 0x80090305 => "The server does not support the kind of Network Level Authentication this client offered",
        0x8009030C => "The server did not accept the logon",
        0x80090311 => "The domain's authentication service could not be reached from the server",
        0x80090322 => "The server's name is not the one the domain knows it by (wrong principal)",
        0x80090327 => "The server did not accept the credentials",
        _ => $"The server refused the login (Network Level Authentication error 0x{status:X8})"
    };
}

/// <summary>
/// MS-CSSP TSRequest: the mechanism token (SPNEGO, the same message the Negotiate
/// package produces), its status, the two proofs each side checks the other with, and
/// the nonce they are checked under
/// </summary>
internal sealed class TsRequest
{
    /// <summary>
    /// Each nullable member is an optional context-tagged field. Null means absent, and Encode
    /// writes nothing for it.
    /// </summary>
    public int Version { get; set; }
    public byte[]? NegoToken { get; set; }
    public byte[]? AuthInfo { get; set; }
    public byte[]? PubKeyAuth { get; set; }
    public uint? ErrorCode { get; set; }
    public byte[]? ClientNonce { get; set; }

    /// <summary>
    /// Writes the outer SEQUENCE with explicit tags [0] to [5] in the order TSRequest defines them.
    /// Each tag wraps the real value.
    /// </summary>
    public byte[] Encode()
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            using (writer.PushSequence(Context(0)))
            {
                writer.WriteInteger(Version);
            }
            if (NegoToken != null)
            {
                // There are four levels: the [1] tag, the SEQUENCE OF NegoData, one NegoData
                // SEQUENCE, and its [0] tag around the OCTET STRING. Only one token is ever
                // written.
                using (writer.PushSequence(Context(1)))
                using (writer.PushSequence())
                using (writer.PushSequence())
                using (writer.PushSequence(Context(0)))
                {
                    writer.WriteOctetString(NegoToken);
                }
            }
            Octets(writer, 2, AuthInfo);
            Octets(writer, 3, PubKeyAuth);
            if (ErrorCode is { } status)
            {
                using (writer.PushSequence(Context(4)))
                {
                    // Statuses above int.MaxValue become negative, e.g. 0xC000006D is written as
                    // -1073741715. Its two's-complement bytes are the same four, and Decode masks
                    // them back.
                    writer.WriteInteger((int)status);
                }
            }
            Octets(writer, 5, ClientNonce);
        }
        return writer.Encode();
    }

    private static void Octets(AsnWriter writer, int tag, byte[]? value)
    {
        if (value == null)
        {
            return;
        }
        using (writer.PushSequence(Context(tag)))
        {
            writer.WriteOctetString(value);
        }
    }

    /// <summary>
    /// A constructed context-specific tag, the form an explicit tag takes. PushSequence and
    /// ReadSequence with it write or open just the wrapper.
    /// </summary>
    private static Asn1Tag Context(int tag) => new(TagClass.ContextSpecific, tag, isConstructed: true);

    public static TsRequest Decode(ReadOnlyMemory<byte> der)
    {
        try
        {
            var request = new TsRequest();
            var reader = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
            while (reader.HasData)
            {
                var tag = reader.PeekTag();
                // A universal or application tag among the fields makes the whole message invalid.
                if (tag.TagClass != TagClass.ContextSpecific)
                {
                    throw new RdpException("The server sent a Network Level Authentication message that is not one");
                }
                // Opens the explicit wrapper. Tag values not handled below are read past and
                // ignored, because their field reader is dropped.
                var field = reader.ReadSequence(tag);
                switch (tag.TagValue)
                {
                    case 0:
                        // The cast to long throws OverflowException for a huge INTEGER, which is
                        // caught below. Otherwise the value is clamped, e.g. 5000 becomes 1000 and
                        // -3 becomes 0.
                        request.Version = (int)Math.Clamp((long)field.ReadInteger(), 0, 1000);
                        break;
                    case 1:
                        var tokens = field.ReadSequence();
                        // An empty negoTokens SEQUENCE leaves NegoToken null. When several tokens
                        // are present, only the first is kept.
                        if (tokens.HasData)
                        {
                            var token = tokens.ReadSequence(); // TSRequestToken
                            request.NegoToken = token.ReadSequence(Context(0)).ReadOctetString();
                        }
                        break;
                    case 2:
                        request.AuthInfo = field.ReadOctetString();
                        break;
                    case 3:
                        request.PubKeyAuth = field.ReadOctetString();
                        break;
                    case 4:
                        var status = field.ReadInteger();
                        // Keeps the low 32 bits, so -1073741715 read back becomes 0xC000006D
                        // again.
                        request.ErrorCode = (uint)(status & uint.MaxValue);
                        break;
                    case 5:
                        request.ClientNonce = field.ReadOctetString();
                        break;
                }
            }
            return request;
        }
        catch (Exception ex) when (ex is AsnContentException or OverflowException or ArgumentException)
        {
            // AsnContentException covers malformed DER, and OverflowException covers the version
            // cast. Each is reported as one decode failure, with the cause kept as the inner
            // exception.
            throw new RdpException("The server sent a Network Level Authentication message that does not decode", ex);
        }
    }

    /// <summary>
    /// TSCredentials carrying the password account: the domain it comes under (empty
    /// for a machine's own account), its name and its password
    /// </summary>
    public static byte[] PasswordCredentials(RdpCredentials credentials)
    {
        // Builds TSPasswordCreds: [0] domain, [1] user name and [2] password, each as UTF-16LE
        // bytes in an OCTET STRING.
        var password = new AsnWriter(AsnEncodingRules.DER);
        using (password.PushSequence())
        {
            using (password.PushSequence(Context(0)))
            {
                password.WriteOctetString(Encoding.Unicode.GetBytes(credentials.Domain));
            }
            using (password.PushSequence(Context(1)))
            {
                password.WriteOctetString(Encoding.Unicode.GetBytes(credentials.User));
            }
            using (password.PushSequence(Context(2)))
            {
                password.WriteOctetString(Encoding.Unicode.GetBytes(credentials.Password));
            }
        }
        // TSCredentials wraps it with credType 1, the password kind. The encoded TSPasswordCreds
        // goes in as an OCTET STRING rather than as nested ASN.1.
        var tsCredentials = new AsnWriter(AsnEncodingRules.DER);
        using (tsCredentials.PushSequence())
        {
            using (tsCredentials.PushSequence(Context(0)))
            {
                tsCredentials.WriteInteger(1);
            }
            using (tsCredentials.PushSequence(Context(1)))
            {
                tsCredentials.WriteOctetString(password.Encode());
            }
        }
        return tsCredentials.Encode();
    }
}
