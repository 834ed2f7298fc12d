using belmetro.client.Rdp.Wire;

namespace belmetro.client.Rdp.Session;

/// <summary>What the server said it can do, and where its screen is.</summary>
internal sealed class ServerCapabilities
{
    public uint ShareId { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

/// <summary>What this client says it can do.  Every word here is a promise
/// the server will then keep: a flag claimed and not honoured is updates the
/// wrong shape.</summary>
internal static class Capabilities
{
    // TS_GENERAL_CAPABLITYSET.extraFlags (MS-RDPBCGR 2.2.7.1.1)
    private const ushort FastPathOutputSupported = 0x0001;
    private const ushort LongCredentialsSupported = 0x0004;
    private const ushort EncSaltedChecksum = 0x0010; // the 8-byte MAC blob of 2.2.8.1.1.3.1.1.2
    private const ushort NoBitmapCompressionHdr = 0x0400;

    // TS_INPUT_CAPABILITYSET.inputFlags (MS-RDPBCGR 2.2.7.1.6)
    private const ushort InputScancodes = 0x0001;
    private const ushort InputMouseX = 0x0004;
    private const ushort InputFastPath = 0x0008;
    private const ushort InputUnicode = 0x0010;
    private const ushort InputFastPath2 = 0x0020;
    private const ushort InputMouseHWheel = 0x0100;

    /// <summary>The largest reassembled update this client accepts.</summary>
    public const uint MaxRequestSize = 8 * 1024 * 1024;

    /// <summary>The virtual channel chunk size this client announces
    /// (2.2.7.1.10).</summary>
    public const int ChannelChunkLength = 1600;

    public const int PointerCacheSize = 25;

    // Keyboard: an IBM PC/AT 101-key layout, everyone's "US".
    public const int KeyboardType = 4;
    public const int KeyboardSubtype = 0;
    public const int KeyboardFunctionKeys = 12;

    private const ushort ServerChannelId = 0x03EA; // the server's channel ids are above 1001

    // TS_CAPSETTYPE (MS-RDPBCGR 2.2.1.13.1.1.1)
    private const ushort General = 0x0001;
    private const ushort Bitmap = 0x0002;
    private const ushort Order = 0x0003;
    private const ushort BitmapCache = 0x0004;
    private const ushort Control = 0x0005;
    private const ushort Activation = 0x0007;
    private const ushort Pointer = 0x0008;
    private const ushort Share = 0x0009;
    private const ushort ColorCache = 0x000A;
    private const ushort Sound = 0x000C;
    private const ushort Input = 0x000D;
    private const ushort Font = 0x000E;
    private const ushort Brush = 0x000F;
    private const ushort GlyphCache = 0x0010;
    private const ushort OffscreenCache = 0x0011;
    private const ushort VirtualChannel = 0x0014;
    private const ushort MultifragmentUpdate = 0x001A;
    private const ushort LargePointer = 0x001B;

    public static ServerCapabilities ReadDemandActive(ReadOnlySpan<byte> body)
    {
        var reader = new PduReader(body, "the server's capabilities");
        var result = new ServerCapabilities { ShareId = reader.U32() };
        int sourceLength = reader.U16();
        int combinedLength = reader.U16();
        reader.Skip(sourceLength); // sourceDescriptor
        // Clamped to what remains, so an overstated combined length reads what is there instead of
        // failing.
        var sets = reader.Sub(Math.Min(combinedLength, reader.Remaining), "the server's capabilities");
        int count = sets.U16();
        sets.U16(); // pad

        // Also stops when fewer than four bytes are left, so a count larger than the sets present
        // is tolerated.
        for (int i = 0; i < count && sets.Remaining >= 4; i++)
        {
            ushort type = sets.U16();
            ushort length = sets.U16();
            // The set length includes its own four-byte header; anything less would give a
            // negative body size.
            if (length < 4)
            {
                throw new RdpException("The server sent a capability set shorter than its header");
            }
            var set = sets.Sub(length - 4, "a server capability set");
            // Only the bitmap set is read: it is the one carrying the desktop size; the others are
            // skipped whole.
            if (type == Bitmap && set.Remaining >= 12)
            {
                set.Skip(8); // preferredBitsPerPixel, receive1, receive4, receive8
                result.Width = set.U16();
                result.Height = set.U16();
            }
        }

        // Zero also results when no bitmap set came at all, since the properties start at zero.
        if (result.Width <= 0 || result.Height <= 0)
        {
            throw new RdpException("The server did not say how big its screen is");
        }
        return result;
    }

    public static byte[] ConfirmActive(uint shareId, int width, int height, uint keyboardLayout)
    {
        // MS-RDPBCGR 2.2.1.13.2: the client advertises capabilities back,
        // echoing the server's share id.
        PduWriter sets = new(512);
        int count = 0;
        // Writes a zero length first and patches it after the body, so each set's length covers
        // its header and body.
        void Set(ushort type, Action<PduWriter> body)
        {
            int start = sets.Length;
            sets.U16(type).U16(0);
            body(sets);
            sets.PatchU16(start + 2, sets.Length - start);
            count++;
        }

        Set(General, w => w
            .U16(OperatingSystem.IsWindows() ? (ushort)0x0001 // the major platform type
                : OperatingSystem.IsMacOS() ? (ushort)0x0006
                : (ushort)0x0004)
            .U16(0) // the minor platform type
            .U16(0x0200) // the protocol version
            .U16(0)
            .U16(0) // compression types: none
            // MS-RDPBCGR 2.2.7.1.1: extraFlags.
            .U16((ushort)(FastPathOutputSupported | LongCredentialsSupported
                | EncSaltedChecksum | NoBitmapCompressionHdr))
            .U16(0) // updateCapabilityFlag
            .U16(0) // remoteUnshareFlag
            .U16(0) // generalCompressionLevel
            .U8(1) // refreshRectSupport
            .U8(1)); // suppressOutputSupport

        Set(Bitmap, w => w
            .U16(32) // preferredBitsPerPixel
            .U16(1) // receive 1
            .U16(1) // receive 4
            .U16(1) // receive 8
            .U16((ushort)width)
            .U16((ushort)height)
            .U16(0) // pad2octets
            .U16(1) // desktopResizeFlag
            .U16(1) // bitmapCompressionFlag
            .U8(0) // highColorFlags
            .U8(0x0E) // drawingFlags: dynamic color fidelity, color subsampling, skip alpha
            .U16(1) // multipleRectangleSupport
            .U16(0)); // pad2octetsB

        Set(Order, w => w
            .Zeros(16) // terminalDescriptor
            .U32(0) // padding4
            .U16(1) // desktopSaveXGranularity, tag only
            .U16(20) // desktopSaveYGranularity, tag only
            .U16(0) // pad2octetsA
            .U16(1) // maximumOrderLevel
            .U16(0) // numberFonts, tag only
            .U16(0x002A) // orderFlags: NEGOTIATEORDERSUPPORT, ZEROBOUNDSDELTASUPPORT,
                         // COLORINDEXSUPPORT
            .Zeros(32) // orderSupport: no drawing orders
            .U16(0) // textFlags
            .U16(0) // orderSupportExFlags: no cache characteristics (2.2.7.1.3.1)
            .U32(0) // pad4octetsB
            .U32(0) // desktopSaveSize, tag only
            .U16(0) // pad2octetsC
            .U16(0) // pad2octetsD
            .U16(0) // textANSICodePage
            .U16(0)); // pad2octetsE

        Set(BitmapCache, w => w.Zeros(36));

        Set(Pointer, w => w
            // Claiming color pointer support obliges this client to execute
            // the pointer PDUs it then receives (MS-RDPBCGR 2.2.9.1.1.4).
            .U16(1)
            .U16(PointerCacheSize)
            .U16(PointerCacheSize));

        Set(Input, w => w
            .U16((ushort)(
                InputScancodes
                | InputMouseX
                | InputFastPath
                | InputUnicode
                | InputFastPath2
                | InputMouseHWheel))
            .U16(0) // padding2octetsA
            // MS-RDPBCGR 2.2.7.1.6: keyboardLayout, the client's input locale.
            .U32(keyboardLayout)
            .U32(KeyboardType)
            .U32(KeyboardSubtype)
            .U32(KeyboardFunctionKeys)
            .Zeros(64)); // imeFileName

        Set(Brush, w => w.U32(0)); // supportLevel: default
        Set(GlyphCache, w => w.Zeros(40).U32(0).U16(0).U16(0));
        Set(OffscreenCache, w => w.U32(0).U16(0).U16(0));
        // MS-RDPBCGR 2.2.7.1.10: no channel compression, and the chunk size
        // this client takes.
        Set(VirtualChannel, w => w.U32(0).U32(ChannelChunkLength));

        // soundFlags: none.
        Set(Sound, w => w.U16(0).U16(0));

        // MS-RDPBCGR 2.2.7.2.2: controlFlags, remoteDetachFlag, and
        // controlInterest and detachInterest both CONTROLPRIORITY_NEVER.
        Set(Control, w => w.U16(0).U16(0).U16(2).U16(2));
        // helpKeyFlag, helpKeyIndexFlag, helpExtendedKeyFlag, windowManagerKeyFlag.
        Set(Activation, w => w.U16(0).U16(0).U16(0).U16(0));
        Set(Share, w => w.U16(0).U16(0));
        Set(Font, w => w.U16(1).U16(0)); // connectFlags: FONTSUPPORT_FONTLIST
        // colorTableCacheSize: 6.
        Set(ColorCache, w => w.U16(6).U16(0));

        // MS-RDPBCGR 2.2.7.2.6: the largest reassembled update this client
        // accepts.
        Set(MultifragmentUpdate, w => w.U32(MaxRequestSize));
        // MS-RDPBCGR 2.2.7.2.7: the large pointer flags this client may receive:
        // LARGE_POINTER_SUPPORT_FLAGS_384x384 | 96x96.
        Set(LargePointer, w => w.U16(0x0003));

        // Its length goes into the header below, terminator included, so the text and that count
        // must change together.
        ReadOnlySpan<byte> sourceDescriptor = "MSTSC\0"u8;
        var payload = new PduWriter(sets.Length + 32);
        payload.U32(shareId).U16(ServerChannelId).U16(sourceDescriptor.Length);
        // The combined length covers the set count and pad (four bytes) as well as the sets.
        payload.U16((ushort)(sets.Length + 4));
        payload.Bytes(sourceDescriptor);
        // The count must match the sets actually written, which the local helper keeps by
        // incrementing per set.
        payload.U16(count).U16(0);
        payload.Bytes(sets.Written);
        return payload.ToArray();
    }
}
