using System.Buffers.Binary;
using System.Text;
using belmetro.core.Desktop;

namespace belmetro.server.Desktop;

/// <summary>
/// The desktop channel between <see cref="DesktopServer"/> and a viewer (belmetro.client DesktopClient).
/// <para>Every message is one type byte, a 32-bit little-endian payload length and the payload.
/// Numbers are little-endian; a string is a 32-bit byte count and UTF-8; a colour is B, G, R.</para>
/// <para>The viewer opens with <see cref="Hello"/> (version, the features it wants, the video codecs
/// it decodes); the server answers <see cref="Welcome"/> (version, the features both have, size,
/// name, what its desktop can do, its encoders) and then sends pictures, as lossless ZRLE tiles or
/// as video once both ends have a codec.</para>
/// </summary>
public static class DesktopProtocol
{
    public const ushort Version = 1;

    /// <summary>No message is larger: a bigger length is a broken peer, not a picture.</summary>
    public const int MaxMessage = 64 << 20;

    // Viewer to server.
    public const byte Hello = 1;
    public const byte Key = 2;             // u32 keysym, u8 down
    public const byte KeyScancode = 3;     // u16 scancode (0xE0xx extended), u32 keysym, u8 down
    public const byte Pointer = 4;         // i32 x, i32 y, i32 buttons
    public const byte PointerRelative = 5; // i32 dx, i32 dy, i32 buttons
    public const byte Scroll = 6;          // i32 dx, i32 dy (120 a notch)
    public const byte Locks = 7;           // u8 caps, u8 num, u8 scroll
    public const byte Clipboard = 8;       // both ways: u32 sequence, text, html, png, file names
    public const byte FrameRate = 9;       // u16 frames a second
    public const byte Resize = 10;         // i32 width, i32 height
    public const byte ShowMonitor = 11;    // u8 kind (0 primary, 1 all, 2 one), u32 id
    public const byte Sound = 12;          // u8 on
    public const byte FileStart = 13;      // u32 id, string name, i64 size
    public const byte FileData = 14;       // u32 id, bytes
    public const byte FileEnd = 15;        // u32 id
    public const byte VideoFailed = 16;    // string why: the viewer gives video up, tiles from now on

    // Server to viewer.
    public const byte Welcome = 64;
    public const byte Size = 65;           // i32 width, i32 height
    public const byte Tiles = 66;          // u32 taken, u32 code µs, u32 age ms, u16 bands: (u16 rects: (i32 x, y, w, h), u32 length, zlib ZRLE)
    public const byte Video = 67;          // u32 taken, u32 code µs, u32 age ms, u8 keyframe, the unit
    public const byte Codec = 68;          // string codec, string encoder, string why
    public const byte Cursor = 69;         // i32 x, i32 y, u8 visible, i64 serial, u8 shape: (i32 w, h, hot x, hot y, BGRA)
    public const byte Monitors = 70;       // u16 count: (u32 id, i32 w, h, i32 scale %, u8 primary, string name)
    public const byte ResizeAnswer = 71;   // u8 status: 0 done, 1 the desktop keeps its size
    public const byte Audio = 72;          // u32 at, u8 channels, u32 rate, S16LE samples
    public const byte FileSaved = 73;      // u32 id, u8 saved, string path or reason

    /// <summary>Tiles rather than video: the name both ends show.</summary>
    public const string LosslessTiles = "Lossless tiles";

    /// <summary>The millisecond clock the server stamps pictures and sound with, so a viewer can
    /// put the two side by side. It wraps after 49 days; differences stay right across the wrap.</summary>
    public static uint Now() => (uint)Environment.TickCount64;

    /// <summary>One message from <paramref name="stream"/>: its type and payload, or null where the
    /// stream ends between messages.</summary>
    public static async Task<(byte Type, byte[] Payload)?> ReadMessageAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[5];
        var got = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
        if (got == 0) return null;
        if (got < header.Length) throw new EndOfStreamException("the desktop channel ended in a message");
        var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(1));
        if (length < 0 || length > MaxMessage) throw new IOException($"a desktop channel message of {length} bytes");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        return (header[0], payload);
    }

    /// <summary>Text, HTML, picture and file names, each a presence byte and its value.</summary>
    public static void WriteClipboard(Writer message, ClipboardContent content)
    {
        message.OptionalString(content.Text);
        message.OptionalString(content.Html);
        message.U8((byte)(content.Png is null ? 0 : 1));
        if (content.Png is not null) message.Blob(content.Png);
        message.U16((ushort)(content.Files?.Count ?? 0));
        foreach (var file in content.Files ?? [])
        {
            message.String(file.Name);
            message.I64(file.Size);
        }
    }

    public static ClipboardContent ReadClipboard(Reader reader)
    {
        var text = reader.OptionalString();
        var html = reader.OptionalString();
        var png = reader.U8() != 0 ? reader.Blob() : null;
        var files = new List<ClipboardFile>();
        for (int i = 0, count = reader.U16(); i < count; i++) files.Add(new ClipboardFile(reader.String(), reader.I64()));
        return new ClipboardContent(text, html, png, files.Count > 0 ? files : null);
    }

    /// <summary>Builds a payload.</summary>
    public sealed class Writer
    {
        private readonly MemoryStream _bytes = new();
        private readonly byte[] _scratch = new byte[8];

        public void U8(byte value) => _bytes.WriteByte(value);
        public void U16(ushort value) { BinaryPrimitives.WriteUInt16LittleEndian(_scratch, value); _bytes.Write(_scratch, 0, 2); }
        public void U32(uint value) { BinaryPrimitives.WriteUInt32LittleEndian(_scratch, value); _bytes.Write(_scratch, 0, 4); }
        public void I32(int value) { BinaryPrimitives.WriteInt32LittleEndian(_scratch, value); _bytes.Write(_scratch, 0, 4); }
        public void I64(long value) { BinaryPrimitives.WriteInt64LittleEndian(_scratch, value); _bytes.Write(_scratch, 0, 8); }
        public void Bytes(byte[] value) => _bytes.Write(value);
        public void Blob(byte[] value) { I32(value.Length); Bytes(value); }
        public void String(string value) => Blob(Encoding.UTF8.GetBytes(value));
        public void OptionalString(string? value) { U8((byte)(value is null ? 0 : 1)); if (value is not null) String(value); }
        public byte[] ToArray() => _bytes.ToArray();
    }

    /// <summary>Reads a payload; reading past its end is a broken peer.</summary>
    public sealed class Reader(byte[] payload)
    {
        private int _at;

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || payload.Length - _at < count) throw new IOException("a desktop channel message ends early");
            var span = payload.AsSpan(_at, count);
            _at += count;
            return span;
        }

        public byte U8() => Take(1)[0];
        public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public long I64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        public byte[] Blob() => Take(I32()).ToArray();
        public string String() => Encoding.UTF8.GetString(Take(I32()));
        public string? OptionalString() => U8() != 0 ? String() : null;
        public byte[] Bytes(int count) => Take(count).ToArray();
        public ReadOnlyMemory<byte> Rest() { var rest = payload.AsMemory(_at); _at = payload.Length; return rest; }
    }
}
