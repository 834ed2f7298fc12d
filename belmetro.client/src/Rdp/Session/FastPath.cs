using System.Buffers.Binary;
using belmetro.client.Rdp.Wire;

namespace belmetro.client.Rdp.Session;

/// <summary>One update from the server, with its code already split out and
/// its fragments already joined: what the display and the keyboard consume,
/// so that neither counts fragment headers (MS-RDPBCGR 2.2.9.1.2.1 and
/// 2.2.8.1.2).</summary>
internal readonly ref struct FastPathUpdate(int code, ReadOnlySpan<byte> body)
{
    public int Code { get; } = code;
    public ReadOnlySpan<byte> Body { get; } = body;
}

/// <summary>The fast-path channel (MS-RDPBCGR §2.2.8 and §2.2.9): the
/// compact transport for screen output and for input, far cheaper per event
/// than the slow-path X.224 ones.</summary>
internal static class FastPath
{
    // updateCode (MS-RDPBCGR 2.2.9.1.2.1)
    public const int UpdateOrders = 0x0;
    public const int UpdateBitmap = 0x1;
    public const int UpdatePalette = 0x2;
    public const int UpdateSynchronize = 0x3;
    public const int UpdateSurfaceCommands = 0x4;
    public const int UpdatePointerHidden = 0x5;
    public const int UpdatePointerDefault = 0x6;
    public const int UpdatePointerPosition = 0x8;
    public const int UpdatePointerColor = 0x9;
    public const int UpdatePointerCached = 0xA;
    public const int UpdatePointerNew = 0xB;
    public const int UpdateLargePointer = 0xC;

    // fragment (MS-RDPBCGR 2.2.9.1.2)
    private const int FragSingle = 0x0;
    private const int FragLast = 0x1;
    private const int FragFirst = 0x2;
    private const int FragNext = 0x3;

    // eventCode (MS-RDPBCGR 2.2.8.1.2.2), in the top three bits of eventHeader
    private const int InputScancode = 0x0;
    private const int InputMouse = 0x1;
    private const int InputSync = 0x3;
    private const int InputUnicode = 0x4;

    // pointerFlags (MS-RDPBCGR 2.2.8.1.2.2.3)
    public const int PointerMove = 0x0800;
    public const int PointerWheel = 0x0200;
    public const int PointerDown = 0x8000;
    public const int PointerLeft = 0x1000;
    public const int PointerRight = 0x2000;
    public const int PointerMiddle = 0x4000;

    /// <summary>
    /// Updates are handed over as spans valid only during the call, since fragment buffers are
    /// reused.
    /// </summary>
    public delegate void UpdateHandler(FastPathUpdate update);

    /// <summary>The updates in one fast-path output PDU, reassembling the
    /// fragmented ones.  Compressed updates are refused at the negotiation
    /// (the server is never told compression is on), so a set bit there is the
    /// server breaking ITS promise, and is refused rather than guessed at.</summary>
    public static void ForEachUpdate(
        ReadOnlySpan<byte> body,
        Reassembler reassembly,
        UpdateHandler handle)
    {
        var reader = new PduReader(body, "a fast-path update");
        while (reader.Remaining > 0)
        {
            byte header = reader.U8();
            // The low four bits are the update code, the next two the fragmentation, the top two
            // compression.
            int code = header & 0x0F;
            int fragmentation = (header >> 4) & 0x03;
            if (((header >> 6) & 0x03) != 0)
            {
                throw new RdpException("The server compressed a fast-path update, though this client never offered it");
            }
            int length = reader.U16();
            // Checked here so a bad length gives this message rather than the reader's generic
            // short-data error.
            if (length > reader.Remaining)
            {
                throw new RdpException("The server's fast-path update claims more data than the PDU holds");
            }
            var data = reader.Bytes(length);

            if (fragmentation == FragSingle)
            {
                handle(new FastPathUpdate(code, data));
                continue;
            }
            reassembly.Add(code, fragmentation, data);
            if (fragmentation == FragLast)
            {
                // The span points into the reassembler's buffer and is overwritten by the next
                // first fragment.
                handle(new FastPathUpdate(code, reassembly.Take()));
            }
        }
    }

    /// <summary>The reassembly of fragmented updates.  "The order in which
    /// fragmented update PDUs are sent MUST follow the order in which the
    /// updates were generated" (2.2.9.1.2), so a fragment while one is
    /// already accumulating is that update's continuation.</summary>
    public sealed class Reassembler
    {
        private byte[] _buffer = [];
        private int _length;
        /// <summary>
        /// -1 means no update is in progress; update codes are never negative.
        /// </summary>
        private int _code = -1;

        public void Add(int code, int fragmentation, ReadOnlySpan<byte> data)
        {
            if (fragmentation == FragFirst)
            {
                // A new first fragment discards any unfinished update instead of failing.
                _length = 0;
                _code = code;
            }
            else if (_code < 0)
            {
                throw new RdpException("The server sent part of a fast-path update whose first fragment never came");
            }
            else if (code != _code)
            {
                throw new RdpException("The server mixed fragments of different fast-path updates");
            }

            // The limit is the size announced in the multifragment capability, so exceeding it
            // breaks that promise.
            if (_length + data.Length > Capabilities.MaxRequestSize)
            {
                throw new RdpException("The server sent a fast-path update larger than this client accepts");
            }
            // Doubling keeps the number of copies small; the first growth is to 64 KiB, or more if
            // this fragment needs it.
            if (_length + data.Length > _buffer.Length)
            {
                // Grow to at least what this fragment needs.
                Array.Resize(ref _buffer, Math.Max(_length + data.Length,
                    _buffer.Length == 0 ? 65536 : _buffer.Length * 2));
            }
            data.CopyTo(_buffer.AsSpan(_length));
            _length += data.Length;
        }

        public ReadOnlySpan<byte> Take()
        {
            int length = _length;
            _length = 0;
            _code = -1;
            return _buffer.AsSpan(0, length);
        }
    }

    /// <summary>An input PDU bearing the given events (MS-RDPBCGR
    /// 2.2.8.1.2).</summary>
    public static byte[] InputPdu(ReadOnlySpan<byte> events, int eventCount)
    {
        // The event count is only carried in this byte for up to 15 events;
        // beyond that it is a byte in the body.
        int headerCount = eventCount < 16 ? eventCount << 2 : 0;
        var writer = new PduWriter(events.Length + 8);
        writer.U8(headerCount);
        int lengthAt = writer.Reserve(2);
        if (eventCount >= 16)
        {
            writer.U8(eventCount);
        }
        writer.Bytes(events);
        int length = writer.Length;
        // The top bit selects the two-byte length; lengths of 0x8000 or more would not fit.
        writer.PatchU16BE(lengthAt, (ushort)(0x8000 | length)); // the two-byte length form
        return writer.ToArray();
    }

    /// <summary>An event at the scancode level, which is what the server's
    /// layout translation expects (MS-RDPBCGR 2.2.8.1.2.2.1).</summary>
    public static void Scancode(PduWriter writer, ushort scancode, bool down, bool extended)
    {
        // Bit 0 is release, bit 1 marks the extended prefix.
        int flags = (down ? 0 : 0x01) | (extended ? 0x02 : 0);
        writer.U8((InputScancode << 5) | flags).U8((byte)scancode);
    }

    /// <summary>The first kind of extended scancode: 0xE1, pause and
    /// break's prefix and nothing else in the protocol (2.2.8.1.2.2.1).</summary>
    public static void ScancodeExtended1(PduWriter writer, ushort scancode, bool down)
    {
        // 0x04 is the extended1 flag.
        int flags = (down ? 0 : 0x01) | 0x04;
        writer.U8((InputScancode << 5) | flags).U8((byte)scancode);
    }

    /// <summary>A key that has no scancode on the server's layout: the
    /// character's UTF-16 code unit instead (2.2.8.1.2.2.2).</summary>
    public static void Unicode(PduWriter writer, ushort code, bool down)
    {
        int flags = down ? 0 : 0x01;
        writer.U8((InputUnicode << 5) | flags).U16(code);
    }

    /// <summary>A mouse event (2.2.8.1.2.2.3), coordinates clamped to 16
    /// bits.</summary>
    public static void Mouse(PduWriter writer, int flags, int x, int y)
    {
        writer.U8(InputMouse << 5).U16(flags).U16(Clamp(x)).U16(Clamp(y));
    }

    /// <summary>A synchronize event (2.2.8.1.2.2.5): the toggle bits.</summary>
    public static void Sync(PduWriter writer, int toggleFlags)
    {
        writer.U8((InputSync << 5) | (toggleFlags & 0x1F));
    }

    /// <summary>
    /// Negative coordinates become 0 and ones past 65535 become 65535, as the fields are unsigned
    /// 16-bit.
    /// </summary>
    private static int Clamp(int v) => v < 0 ? 0 : v > 0xFFFF ? 0xFFFF : v;
}
