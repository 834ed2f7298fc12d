using System.Buffers.Binary;
using System.Formats.Asn1;

namespace belmetro.client.Rdp.Wire;

/// <summary>
/// The session layer's conversation: the messages that connect a client to a domain,
/// name it, and let it join channels.
/// </summary>
/// <remarks>
/// <para>
/// Connecting is one of the few ASN.1 exchanges left: the connect-initial carries the
/// client's data down to the server and the connect-response brings the server's back,
/// with three sets of eight domain parameters in the request and nothing in them that
/// varies. After that every PDU is a small fixed layout in PER, written by hand.
/// </para>
/// </remarks>
static class Mcs
{
    /// <summary>The channel the base session speaks on, until the server names another</summary>
    public const ushort DefaultIoChannel = 1003;

    /// <summary>What the user identifier on the wire is counted from</summary>
    private const int UserIdBase = 1001;

    /// <summary>mcs-ErectDomainRequest: the domain's parameters, with nothing in them worth saying a second time</summary>
    public const int ErectDomainRequestType = 1;

    /// <summary>mcs-DisconnectProviderUltimatum: the server ending the domain, with whatever it said about why</summary>
    public const int DisconnectProviderUltimatumType = 8;

    /// <summary>mcs-AttachUserRequest</summary>
    public const int AttachUserRequestType = 10;

    /// <summary>mcs-AttachUserConfirm</summary>
    public const int AttachUserConfirmType = 11;

    /// <summary>mcs-ChannelJoinRequest</summary>
    public const int ChannelJoinRequestType = 14;

    /// <summary>mcs-ChannelJoinConfirm</summary>
    public const int ChannelJoinConfirmType = 15;

    /// <summary>mcs-SendDataRequest</summary>
    public const int SendDataRequestType = 25;

    /// <summary>mcs-SendDataIndication</summary>
    public const int SendDataIndicationType = 26;

    /// <summary>The outcome the far end reports for a request</summary>
    public enum ConnectResult
    {
        /// <summary>The request succeeded</summary>
        RtSuccessful,

        /// <summary>The domains would merge</summary>
        RtDomainMerging,

        /// <summary>The domain parameters left the tree</summary>
        RtDomainNotHierarchical,

        /// <summary>No such channel</summary>
        RtNoSuchChannel,

        /// <summary>No such domain</summary>
        RtNoSuchDomain,

        /// <summary>No such user</summary>
        RtNoSuchUser,

        /// <summary>Not admitted</summary>
        RtNotAdmitted,

        /// <summary>Already attached under another identifier</summary>
        RtOtherUserId,

        /// <summary>Unacceptable parameters</summary>
        RtParametersUnacceptable,

        /// <summary>No token available</summary>
        RtTokenNotAvailable,

        /// <summary>Not possessing the token</summary>
        RtTokenNotPossessed,

        /// <summary>Too many channels</summary>
        RtTooManyChannels,

        /// <summary>Too many tokens</summary>
        RtTooManyTokens,

        /// <summary>Too many users</summary>
        RtTooManyUsers,

        /// <summary>A failure with nothing recorded against it</summary>
        RtUnspecifiedFailure,

        /// <summary>The far end will not join the domain</summary>
        RtUserRejected,
    }

    /// <summary>
    /// The connect-initial PDU, ASN.1 BER rather than the per-fields binary the rest of
    /// the session speaks: an application-tagged SEQUENCE holding the two domain
    /// selectors, a boolean and the three parameter SEQUENCEs the protocol has always
    /// offered, followed by what the client has to say.
    /// </summary>
    public static byte[] ConnectInitial(ReadOnlySpan<byte> userData)
    {
        // Only this PDU uses ASN.1 BER; everything after connecting is hand-written PER.
        var writer = new AsnWriter(AsnEncodingRules.BER);

        using (writer.PushSequence(new Asn1Tag(TagClass.Application, 101)))
        {
            writer.WriteOctetString([0x01]);    // calling domain selector
            writer.WriteOctetString([0x01]);    // called domain selector
            writer.WriteBoolean(true);          // upward propagation

            // The target, minimum and maximum parameters, long agreed.
            DomainParameters(writer, 34, 2, 0, 1, 0, 1, 65535, 2);
            DomainParameters(writer, 1, 1, 1, 1, 0, 1, 1056, 2);
            DomainParameters(writer, 65535, 64535, 65535, 1, 0, 1, 65535, 2);

            writer.WriteOctetString(userData);
        }

        return writer.Encode();
    }

    /// <summary>One parameter SEQUENCE: eight integers, no tags between them</summary>
    private static void DomainParameters(AsnWriter writer, params int[] values)
    {
        using var _ = writer.PushSequence();

        foreach (var value in values)
        {
            writer.WriteInteger(value);
        }
    }

    /// <summary>
    /// The connect-response, with the conference request from the server inside it, or
    /// the reason the far end refused to be connected to at all.
    /// </summary>
    public static byte[] ConnectResponse(ReadOnlySpan<byte> payload)
    {
        try
        {
            var reader = new AsnReader(payload.ToArray(), AsnEncodingRules.BER);
            // Anything other than the application 102 tag throws and is reported as not decoding.
            var response = reader.ReadSequence(new Asn1Tag(TagClass.Application, 102));

            // A result that is not exactly one byte is treated as 0xFF, which fails the zero check
            // below.
            var result = response.ReadEnumeratedBytes().Span is [var number] ? number : (byte)0xFF;

            if (result != 0)
            {
                throw new RdpException("The server refused the MCS connection (" + ResultName(result) + ")");
            }

            response.ReadInteger();                       // the connect id
            response.ReadSequence();                      // the parameters the domain works to
            // The calls must stay in this order: the connect id and the domain parameters are read
            // only to get past them to the octet string.
            return response.ReadOctetString();            // what followed the domain: the GCC
        }
        catch (Exception ex) when (ex is AsnContentException or ArgumentException)
        {
            throw new RdpException("The server's MCS connect response does not decode", ex);
        }
    }

    /// <summary>erect-domain-request with both values at zero: this client has no sub-domains</summary>
    public static byte[] ErectDomainRequest() =>
    [
        ErectDomainRequestType << 2,

        0x01, 0x00,         // sub-height: zero
        0x01, 0x00          // sub-interval: zero
    ];

    /// <summary>attach-user-request</summary>
    public static byte[] AttachUserRequest() => [AttachUserRequestType << 2];

    /// <summary>The identifier the server has given the client; what a channel join is then made out for</summary>
    public static ushort AttachUserConfirm(ReadOnlySpan<byte> pdu)
    {
        var reader = new PduReader(pdu, "an MCS attach user confirm");
        var type = reader.U8() >> 2;

        if (type != AttachUserConfirmType)
        {
            throw Unexpected(type, pdu, "an attach user confirm");
        }

        var result = reader.U8();

        if (result != 0)
        {
            throw new RdpException("The server would not attach this client to the session (" + ResultName(result) + ")");
        }

        // The wire carries the identifier less 1001; a wire value of 6 gives user 1007.
        return (ushort)(UserIdBase + reader.U16BE());
    }

    /// <summary>channel-join-request for one channel on behalf of the attached user</summary>
    public static byte[] ChannelJoinRequest(ushort user, ushort channel)
    {
        var writer = new PduWriter(5);

        writer.U8(ChannelJoinRequestType << 2);
        // The offset taken off on reading is put back here, so the user id passed in must be at
        // least 1001.
        writer.U16BE(user - UserIdBase);
        writer.U16BE(channel);

        return writer.ToArray();
    }

    /// <summary>The server's answer about one channel: whether it came, and to make sure nobody is talking about another one</summary>
    public static void ChannelJoinConfirm(ReadOnlySpan<byte> pdu, ushort channel)
    {
        var reader = new PduReader(pdu, "an MCS channel join confirm");
        var type = reader.U8() >> 2;

        if (type != ChannelJoinConfirmType)
        {
            throw Unexpected(type, pdu, "a channel join confirm");
        }

        var result = reader.U8();

        // The initiator is read to get past it, so that the next value read is the confirmed
        // channel.
        reader.U16BE();                 // the member who asked

        var confirmed = reader.U16BE();

        // The result is checked before the channel, so a refusal reports its reason rather than a
        // mismatch.
        if (result != 0)
        {
            throw new RdpException($"The server would not let this client join channel {channel} ({ResultName(result)})");
        }

        if (confirmed != channel)
        {
            throw new RdpException($"The server confirmed channel {confirmed} when {channel} was asked for");
        }
    }

    /// <summary>A send-data going up: the sender, the channel and how much data rides in it</summary>
    public static byte[] SendDataRequest(ushort user, ushort channel, ReadOnlySpan<byte> data)
    {
        var writer = new PduWriter(data.Length + 8);

        writer.U8(SendDataRequestType << 2);
        writer.U16BE(user - UserIdBase);
        writer.U16BE(channel);
        // 0x70 is the fixed flags byte sent before the PER length.
        writer.U8(0x70);                    // from the top, one segment: a PDU is never split in two

        // The data is capped at 0x3FFF bytes by the PER length, so larger payloads throw here.
        Per.WriteLength(writer, data.Length);
        writer.Bytes(data);

        return writer.ToArray();
    }

    /// <summary>
    /// Takes the channel and the data out of a send-data indication.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The data is returned as a slice of <paramref name="pdu"/> rather than a copy.
    /// </para>
    /// </remarks>
    public static (ushort channel, ReadOnlyMemory<byte> data) SendDataIndication(
        ReadOnlyMemory<byte> pdu, int offset)
    {
        var reader = new PduReader(pdu.Span[offset..], "an MCS data PDU");
        var type = reader.U8() >> 2;

        if (type != SendDataIndicationType)
        {
            throw Unexpected(type, pdu.Span[offset..], "data");
        }

        reader.U16BE();                     // the initiator
        var channel = reader.U16BE();

        reader.U8();                        // the segmentation flags
        var length = Per.ReadLength(ref reader);

        // A length beyond what arrived throws rather than returning a short slice.
        if (length > reader.Remaining)
        {
            throw reader.Short();
        }

        // The slice offset adds the start offset, since the reader's position counts from the
        // offset, not from the start of the PDU.
        return (channel, pdu.Slice(offset + reader.Position, length));
    }

    /// <summary>The reason the server gave for ending a domain it was in</summary>
    private static string Ultimatum(ReadOnlySpan<byte> pdu)
    {
        // The reason spans the low two bits of the first byte and the top bit of the second; bytes
        // 0x01, 0x80 give 3.
        var reason = pdu.Length >= 2 ? ((pdu[0] & 0x3) << 1) | (pdu[1] >> 7) : -1;

        return reason switch
        {
            0 => "The server ended the session (domain disconnected)",
            1 => "The server ended the session (provider initiated)",
            2 => "The server ended the session (token purged)",
            3 => "The server ended the session at the user's request",
            _ => "The server ended the session"
        };
    }

    /// <summary>What a PDU that was not the one expected is worth saying</summary>
    private static RdpException Unexpected(int type, ReadOnlySpan<byte> pdu, string expected) => type switch
    {
        DisconnectProviderUltimatumType => new(Ultimatum(pdu)),
        _ => new($"The server sent an MCS PDU of type {type} where {expected} was due")
    };

    /// <summary>A result's name for a message, or its number when it does not name one</summary>
    private static string ResultName(int result) => result <= (int)ConnectResult.RtUserRejected
        ? ((ConnectResult)result).ToString()
        : result.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
