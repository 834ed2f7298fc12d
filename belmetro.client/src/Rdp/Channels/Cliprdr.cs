using System.Text;
using belmetro.client.Rdp.Wire;

namespace belmetro.client.Rdp.Channels;

/// <summary>
/// The clipboard channel (MS-RDPECLIP), text only: the PDUs this client sends, and what it
/// reads out of those the server sends.
///
/// The client does not ask for long format names, so both sides use the short form: a format
/// id and a 32-byte name. Text goes as CF_UNICODETEXT, UTF-16LE with a terminating zero.
/// </summary>
internal static class Cliprdr
{
    private const ushort FormatList = 2;
    private const ushort FormatListResponse = 3;
    private const ushort FormatDataRequest = 4;
    private const ushort FormatDataResponse = 5;
    private const ushort ClipCaps = 7;
    private const ushort ResponseOk = 0x0001;
    private const ushort ResponseFail = 0x0002;
    private const uint UnicodeText = 13;
    private const int ShortFormatName = 32;

    /// <summary>
    /// Splits a PDU into its type, flags and data. A data length past the end of the PDU makes it unreadable.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> pdu, out ushort type, out ushort flags, out ReadOnlySpan<byte> data)
    {
        type = flags = 0;
        data = default;
        if (pdu.Length < 8)
        {
            return false;
        }

        var r = new PduReader(pdu, "a clipboard PDU");
        type = r.U16();
        flags = r.U16();
        var length = r.U32();
        if (length > r.Remaining)
        {
            return false;
        }

        data = r.Bytes((int)length);
        return true;
    }

    /// <summary>
    /// The client's capabilities: one general set, version 2, with no flags (short format names, no file copy).
    /// </summary>
    public static byte[] Capabilities()
    {
        var w = new PduWriter(12);
        w.U16(1).U16(0); // one capability set, pad
        w.U16(1).U16(12).U32(2).U32(0); // CB_CAPSTYPE_GENERAL, its length, CB_CAPS_VERSION_2, generalFlags
        return Pdu(ClipCaps, 0, w.Written);
    }

    /// <summary>The local clipboard holds text.</summary>
    public static byte[] TextFormatList()
    {
        var w = new PduWriter(4 + ShortFormatName);
        w.U32(UnicodeText).Zeros(ShortFormatName);
        return Pdu(FormatList, 0, w.Written);
    }

    /// <summary>The local clipboard holds nothing the server is offered.</summary>
    public static byte[] EmptyFormatList() => Pdu(FormatList, 0, default);

    public static byte[] FormatListOk() => Pdu(FormatListResponse, ResponseOk, default);

    /// <summary>Whether a format list (short names) offers Unicode text.</summary>
    public static bool OffersText(ReadOnlySpan<byte> formatList)
    {
        var r = new PduReader(formatList, "a clipboard format list");
        while (r.Remaining >= 4 + ShortFormatName)
        {
            var id = r.U32();
            r.Skip(ShortFormatName);
            if (id == UnicodeText)
            {
                return true;
            }
        }

        return false;
    }

    public static byte[] RequestText()
    {
        var w = new PduWriter(4);
        w.U32(UnicodeText);
        return Pdu(FormatDataRequest, 0, w.Written);
    }

    public static byte[] TextResponse(string text)
        => Pdu(FormatDataResponse, ResponseOk, Encoding.Unicode.GetBytes(text + "\0"));

    /// <summary>The answer to a request for a clipboard this client has nothing in.</summary>
    public static byte[] TextResponseFail() => Pdu(FormatDataResponse, ResponseFail, default);

    public static bool IsOk(ushort flags) => (flags & ResponseOk) != 0;

    /// <summary>The text of a format data response, up to its terminating zero.</summary>
    public static string TextFromResponse(ReadOnlySpan<byte> data)
    {
        var text = Encoding.Unicode.GetString(data[..(data.Length & ~1)]);
        var end = text.IndexOf('\0');
        return end < 0 ? text : text[..end];
    }

    private static byte[] Pdu(ushort type, ushort flags, ReadOnlySpan<byte> data)
    {
        var w = new PduWriter(8 + data.Length);
        w.U16(type).U16(flags).U32((uint)data.Length).Bytes(data);
        return w.ToArray();
    }
}
