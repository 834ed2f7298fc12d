namespace belmetro.client.Rdp.Wire;

/// <summary>The lengths PER writes, which are the ones the link uses everywhere</summary>
static class Per
{
    /// <summary>The length of what follows, in the form the protocol's messages use everywhere</summary>
    public static void WriteLength(PduWriter writer, int length)
    {
        // Lengths over 0x3FFF would spill into the two-byte form's flag bit, so they are refused.
        if (length < 0 || length > 0x3FFF)
        {
            throw new RdpException($"A PDU of {length} bytes is too large to send in one piece");
        }

        if (length < 0x80)
        {
            writer.U8(length);
        }
        else
        {
            // 200 bytes becomes 0x80C8: the top bit marks the two-byte form.
            writer.U16BE(0x8000 | length);
        }
    }

    public static int ReadLength(ref PduReader reader)
    {
        var first = reader.U8();

        // 0x81 0x2C reads as 300; a first byte below 0x80 is the length itself.
        return (first & 0x80) == 0 ? first : ((first & 0x7F) << 8) | reader.U8();
    }
}
