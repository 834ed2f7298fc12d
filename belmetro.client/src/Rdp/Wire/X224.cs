using System.Buffers.Binary;

namespace belmetro.client.Rdp.Wire;

/// <summary>The framing under the secure layer: TPKT (RFC 1006) and X.224
/// data (ISO 8073), and the connection request and confirm that ride in them.</summary>
internal static class X224
{
    public const uint ProtocolRdp = 0x0;
    public const uint ProtocolSsl = 0x1;
    public const uint ProtocolHybrid = 0x2;
    public const uint ProtocolHybridEx = 0x8;

    /// <summary>A TPKT around an X.224 data TPDU.</summary>
    public static byte[] Data(ReadOnlySpan<byte> payload)
    {
        // TPKT header of 4 plus the 3-byte X.224 data header; a 100-byte payload gives 107.
        int length = 4 + 3 + payload.Length;
        byte[] tpkt = new byte[length];
        tpkt[0] = 0x03;
        BinaryPrimitives.WriteUInt16BigEndian(tpkt.AsSpan(2), (ushort)length);
        tpkt[4] = 0x02; // LI: the rest of this TPDU
        tpkt[5] = 0xF0; // DT
        tpkt[6] = 0x80; // EOT
        payload.CopyTo(tpkt.AsSpan(7));
        return tpkt;
    }

    /// <summary>The payload of an X.224 data TPDU.  Anything else is the
    /// server turning us away or talking off-protocol.</summary>
    public static ReadOnlySpan<byte> DataPayload(ReadOnlySpan<byte> tpkt)
    {
        if (tpkt.Length < 3 || tpkt[0] != 0x02 || tpkt[1] != 0xF0)
        {
            // The second byte 0x80 is the TPDU code of a disconnect request.
            if (tpkt.Length >= 2 && tpkt[1] == 0x80)
            {
                throw new RdpException("The server ended the connection (X.224 disconnect request)");
            }
            throw new RdpException("The server sent an X.224 TPDU that is not data where data was due");
        }
        return tpkt.Slice(3);
    }

    /// <summary>An X.224 connection request (TPKT-wrapped) with an RDP
    /// negotiation request appended, per MS-RDPBCGR 2.2.1.1.</summary>
    /// <param name="user">The Windows user name for the routing cookie, or
    /// empty for none.</param>
    public static byte[] ConnectionRequest(string user, uint protocols)
    {
        PduWriter body = new(256);
        body.U8(0x03).U8(0x00).U16BE(0); // TPKT
        // The length indicator counts everything after itself, so it is patched once the request
        // is complete.
        int lengthIndicator = body.Reserve(1); // LI: the bytes after it
        body.U8(0xE0).U16BE(0).U16BE(0).U8(0); // X.224 connection request

        // MS-RDPBCGR 2.2.1.1.1: the routing cookie, with the login name as
        // its token.
        if (!string.IsNullOrEmpty(user))
        {
            // Take only the login name out of whatever identifies the user:
            // "DOMAIN\User" and "user@host" give the same token, at most nine
            // printable characters.
            var login = user[(user.LastIndexOf('\\') + 1)..].Split('@')[0];
            // Control characters, spaces and non-ASCII are dropped so the cookie line stays one
            // printable token.
            var token = new string(login.Where(c => c > ' ' && c < 127).Take(9).ToArray());
            // A name with no printable characters sends no cookie at all, rather than an empty
            // one.
            if (token.Length > 0)
            {
                body.Bytes(System.Text.Encoding.ASCII.GetBytes($"Cookie: mstshash={token}\r\n"));
            }
        }

        body.U8(0x01).U8(0x00).U16(8).U32(protocols); // RDP_NEG_REQ
        // Patched last, because the TPKT length covers the whole request, cookie included.
        body.PatchU16BE(2, body.Length);
        // Five is the four TPKT bytes and the length indicator byte itself.
        body.PatchU8(lengthIndicator, body.Length - 5);
        return body.ToArray();
    }

    /// <summary>The protocol the server chose.  A negotiation failure
    /// carries its reason.</summary>
    public static uint ConnectionConfirm(ReadOnlySpan<byte> tpkt)
    {
        var reader = new PduReader(tpkt, "a connection confirm");
        int lengthIndicator = reader.U8();
        // The high nibble 0xD is the connection confirm code; the low nibble carries credit bits
        // and is ignored.
        if ((reader.U8() & 0xF0) != 0xD0)
        {
            throw new RdpException("The server did not answer the connection request as an RDP server does");
        }

        // The length indicator must cover the fixed part of the TPDU.
        if (lengthIndicator + 1 > tpkt.Length || lengthIndicator < 6)
        {
            throw reader.Short();
        }
        reader.Skip(5); // dst-ref, src-ref, the class

        // Eight bytes is exactly one negotiation response; a confirm without it is the legacy
        // security answer.
        if (reader.Remaining < 8)
        {
            throw new RdpException("The server only speaks the old standard RDP security, without TLS. This client connects with TLS or Network Level Authentication only: turn on \"SSL (TLS 1.0)\" or NLA on the server.");
        }
        byte type = reader.U8();
        reader.U8(); // flags
        ushort length = reader.U16();
        uint value = reader.U32();
        if (length != 8)
        {
            throw new RdpException("The server sent a negotiation response of the wrong size");
        }
        // Type 2 is a negotiation response carrying the chosen protocol, type 3 a failure carrying
        // a code.
        if (type == 0x02)
        {
            return value;
        }
        if (type == 0x03)
        {
            throw new RdpException(NegotiationFailure(value));
        }
        throw new RdpException($"The server sent a negotiation reply this client does not know ({type})");
    }

    public static string NegotiationFailure(uint code) => code switch
    {
        0x00000001 => "The server requires TLS, and could not use it (SSL_REQUIRED_BY_SERVER)",
        0x00000002 => "The server allows only the old standard RDP security, which this client does not speak: turn on TLS or NLA on the server",
        0x00000003 => "The server has no certificate for TLS (SSL_CERT_NOT_ON_SERVER)",
        0x00000004 => "The server's settings are inconsistent (INCONSISTENT_FLAGS)",
        0x00000005 => "The server requires Network Level Authentication (HYBRID_REQUIRED_BY_SERVER)",
        0x00000006 => "The server requires TLS with a user certificate (SSL_WITH_USER_AUTH_REQUIRED_BY_SERVER), which this client does not have",
        _ => $"The server refused the connection (negotiation failure {code})",
    };
}
