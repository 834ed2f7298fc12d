using System.Buffers.Binary;

namespace belmetro.client.Rdp.Wire;

/// <summary>
/// The header every PDU on the session's own channel opens with: two 16-bit flag fields,
/// of which only the first is used here.
/// </summary>
static class SecurityHeader
{
    public const int Length = 4;

    /// <summary>SEC_INFO_PKT: the PDU carries the client's logon information</summary>
    public const ushort InfoPkt = 0x0040;

    /// <summary>Licensing rides in the same channel, behind the same header</summary>
    public const ushort LicensePkt = 0x0080;

    public static void Write(PduWriter writer, ushort flags)
    {
        // The second field is always written as zero.
        writer.U16(flags).U16(0);
    }

    public static ushort Read(ReadOnlySpan<byte> pdu, out ReadOnlySpan<byte> rest)
    {
        var reader = new PduReader(pdu, "a server PDU");
        var flags = reader.U16();

        // The second flag field is read only to get past it.
        reader.U16();

        // The rest is a view of the same data, starting after the four header bytes.
        rest = reader.Rest;

        return flags;
    }
}
