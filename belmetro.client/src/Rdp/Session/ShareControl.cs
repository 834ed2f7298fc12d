using System.Buffers.Binary;
using belmetro.client.Rdp.Wire;

namespace belmetro.client.Rdp.Session;

/// <summary>One decoded share control PDU: its type, who sent it, and the
/// body that follows its six-byte header.</summary>
internal readonly ref struct ShareControlPdu(PduType type, ushort source, ReadOnlySpan<byte> body)
{
    public PduType Type { get; } = type;
    public ushort Source { get; } = source;
    public ReadOnlySpan<byte> Body { get; } = body;
}

/// <summary>The share control layer (MS-RDPBCGR §2.2.8.1.1): the six-byte
/// headers that sit above the channel PDU headers, and the activation's
/// control PDUs.</summary>
internal static class ShareControl
{
    // protocolVersion (MS-RDPBCGR 2.2.8.1.1.1.1): always this value.
    private const ushort ProtocolVersion = 0x0010;

    /// <summary>One share control PDU: its header fields and the rest of the
    /// packet.  A flow PDU returns false.</summary>
    public static bool TryRead(ReadOnlySpan<byte> data, out ShareControlPdu pdu)
    {
        var reader = new PduReader(data, "a share control PDU");
        ushort totalLength = reader.U16();
        // A flow PDU has 0x8000 where the length would be, and no such length can be real.
        if (totalLength == 0x8000)
        {
            // The flow marker that takes the place of a length in flow PDUs.
            pdu = default;
            return false;
        }
        // The length counts the six-byte header, so under six leaves no room; over the data means
        // the packet was cut.
        if (totalLength < 6 || totalLength > data.Length)
        {
            throw new RdpException($"The server sent a share control PDU claiming {totalLength} bytes of {data.Length}");
        }
        // pduType is the low four bits; the rest is the protocol version.
        ushort typeAndVersion = reader.U16();
        ushort source = reader.U16();
        // The body is sliced to the claimed length, so trailing bytes in the packet are dropped.
        pdu = new ShareControlPdu((PduType)(typeAndVersion & 0x0F), source, data.Slice(6, totalLength - 6));
        return true;
    }

    /// <summary>The body of a share data PDU (2.2.8.1.1.1.2), after its
    /// header.  Compressed bodies are refused: a server that obeys the
    /// capabilities never sends one.</summary>
    public static DataPduType ReadData(ReadOnlySpan<byte> body, out ReadOnlySpan<byte> rest)
    {
        var reader = new PduReader(body, "a share data PDU");
        reader.U32(); // shareId
        reader.U8(); // pad1
        reader.U8(); // streamId
        reader.U16(); // uncompressedLength
        byte type = reader.U8();
        byte flags = reader.U8();
        reader.U16(); // compressedLength
        // 0x20 is the compressed flag of compressedType.
        if ((flags & 0x20) != 0)
        {
            throw new RdpException("The server compressed a PDU, though this client never offered compression");
        }
        rest = reader.Rest;
        return (DataPduType)type;
    }

    /// <summary>A share control PDU around the given body.</summary>
    public static byte[] Control(PduType type, ushort source, ReadOnlySpan<byte> body)
    {
        var writer = new PduWriter(body.Length + 6);
        WriteHeader(writer, type, source, body.Length);
        writer.Bytes(body);
        return writer.ToArray();
    }

    /// <summary>A share data PDU (2.2.8.1.1.1.2).</summary>
    public static byte[] Data(uint shareId, ushort source, DataPduType type, ReadOnlySpan<byte> body)
    {
        var writer = new PduWriter(body.Length + 18);
        // Twelve is the share data header written just below.
        WriteHeader(writer, PduType.Data, source, body.Length + 12);
        writer
            .U32(shareId)
            .U8(0) // pad1
            .U8(0x01) // streamId: LOW
            .U16((ushort)(body.Length + 4)) // uncompressedLength
            .U8((byte)type)
            .U8(0) // compressedType: none
            .U16(0); // compressedLength
        writer.Bytes(body);
        return writer.ToArray();
    }

    /// <summary>The six-byte share control header (2.2.8.1.1.1.1):
    /// totalLength counts the whole PDU, itself included.</summary>
    private static void WriteHeader(PduWriter writer, PduType type, ushort source, int bodyLength)
    {
        writer
            .U16((ushort)(bodyLength + 6))
            .U16((ushort)((ushort)type | ProtocolVersion))
            .U16(source);
    }
}
