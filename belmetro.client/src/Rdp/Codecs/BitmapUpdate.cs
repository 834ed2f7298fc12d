using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using belmetro.client.Rdp.Wire;

namespace belmetro.client.Rdp.Codecs;

/// <summary>
/// A decoded rectangle: BGRA at the size of the rectangle on the wire, with the picture in the
/// top-left DestWidth x DestHeight of it. The decoded size may be larger than the area the
/// server wants drawn; clipping is the caller's job, since it is the framebuffer that knows how
/// far right and down it goes.
/// </summary>
internal readonly struct DecodedRect(int x, int y, int width, int height, int destWidth, int destHeight, byte[] bgra)
{
    public int X { get; } = x;

    public int Y { get; } = y;

    public int Width { get; } = width;

    public int Height { get; } = height;

    /// <summary>
    /// The part of the rectangle the server wants drawn, never larger than the decoded size.
    /// </summary>
    public int DestWidth { get; } = Math.Min(destWidth, width);

    public int DestHeight { get; } = Math.Min(destHeight, height);

    public byte[] Bgra { get; } = bgra;
}

/// <summary>
/// MS-RDPBCGR Bitmap Update: the host's paints. Decodes uncompressed, interleaved RLE and
/// planar rectangles into BGRA for the remote canvas.
/// </summary>
internal static class BitmapUpdate
{
    /// <summary>
    /// 8192 bounds each side, so width * height * 4 is at most 268,435,456 and fits in an int.
    /// </summary>
    private const int MaxSide = 8192;
    private const int MaxRectangles = 4096;

    public const int BitmapCompression = 0x0001;

    /// <summary>
    /// Set when a compressed rectangle carries no compression header.
    /// </summary>
    public const int NoBitmapCompressionHdr = 0x0400;

    /// <summary>
    /// How far over the screen a bitmap rectangle may overhang before refusing it.
    /// </summary>
    private const int MaxOverhang = 64;

    /// <summary>
    /// Decodes every rectangle of an update. An update whose rectangles together go over the
    /// allowance for the screen is refused.
    /// </summary>
    public static DecodedRect[] Decode(ReadOnlySpan<byte> body)
        => Decode(body, MaxSide, MaxSide);

    /// <summary>
    /// The budget covers all rectangles in the update, not each one separately.
    /// </summary>
    public static DecodedRect[] Decode(ReadOnlySpan<byte> body, int screenWidth, int screenHeight)
    {
        var reader = new PduReader(body, "a bitmap update");
        var count = ReadCount(ref reader);
        var budget = Budget(screenWidth, screenHeight);

        var rects = new DecodedRect[count];
        for (var i = 0; i < count; i++)
        {
            rects[i] = DecodeRectangle(ref reader, ref budget, screenWidth, screenHeight, pooled: false);
        }
        return rects;
    }

    /// <summary>
    /// The drawing path. Each rectangle's pixels are handed to <paramref name="each"/> and go back
    /// to the pool afterwards, so a frame does not allocate one buffer per rectangle.
    /// </summary>
    public static void ForEach(ReadOnlySpan<byte> body, int screenWidth, int screenHeight, Action<DecodedRect> each)
    {
        var reader = new PduReader(body, "a bitmap update");
        var count = ReadCount(ref reader);
        var budget = Budget(screenWidth, screenHeight);

        for (var i = 0; i < count; i++)
        {
            var rect = DecodeRectangle(ref reader, ref budget, screenWidth, screenHeight, pooled: true);
            // The buffer goes back to the pool even when the callback throws, so the callback must
            // not keep Bgra after it returns.
            try { each(rect); }
            finally { PixelBuffers.Return(rect.Bgra); }
        }
    }

    private static int ReadCount(ref PduReader reader)
    {
        var count = reader.U16();
        if (count > MaxRectangles)
        {
            throw new RdpException($"The server sent a bitmap update of {count} rectangles, more than one holds");
        }
        return count;
    }

    /// <summary>
    /// Four times the screen's pixel count, and never less than 4 MB.
    /// </summary>
    private static long Budget(int screenWidth, int screenHeight)
        => Math.Max(4L * screenWidth * screenHeight, 4L << 20);

    private static DecodedRect DecodeRectangle(ref PduReader reader, ref long budget, int screenWidth, int screenHeight, bool pooled)
    {
        var left = reader.U16();
        var top = reader.U16();
        var right = reader.U16();
        var bottom = reader.U16();
        var width = reader.U16();
        var height = reader.U16();
        var bpp = reader.U16();
        var flags = reader.U16();
        var dataLength = reader.U16();

        if (right < left || bottom < top)
        {
            throw new RdpException("The server sent a bitmap rectangle whose corners are the wrong way round");
        }
        // The corners bound the inclusive span to draw; the decoded bitmap is always exactly
        // width x height.
        if (width <= 0 || height <= 0 || width > MaxSide || height > MaxSide)
        {
            throw new RdpException($"The server sent a bitmap rectangle of {width}x{height}, more than can be shown");
        }
        // 15, 16 and 24 bits are uncompressed or interleaved RLE, 32 bits uncompressed or
        // planar; any other depth cannot be turned into pixels.
        if (!(bpp is 15 or 16 or 24 or 32))
        {
            throw new RdpException($"The server sent a bitmap at {bpp} bits a pixel, which this client does not decode");
        }
        // Every rectangle of the update counts against the allowance that was set for it.
        budget -= (long)width * height;
        if (budget < 0)
        {
            throw new RdpException("The server sent a bitmap update larger than several screens");
        }
        // A rectangle may overhang the screen by at most MaxOverhang pixels each way.
        if (width > screenWidth + MaxOverhang || height > screenHeight + MaxOverhang)
        {
            throw new RdpException($"The server sent a bitmap rectangle of {width}x{height}, larger than its {screenWidth}x{screenHeight} screen");
        }

        var compressed = (flags & BitmapCompression) != 0;
        var data = reader.Bytes(dataLength);
        var payload = data;
        if (compressed && (flags & NoBitmapCompressionHdr) == 0)
        {
            if (data.Length < 8)
            {
                throw new RdpException("The server's compressed bitmap is smaller than its header");
            }
            // The compression header is 8 bytes, and bytes 2 and 3 hold the little-endian body
            // size. A stated size longer than the data is clipped to what arrived.
            var mainBodySize = data[2] | (data[3] << 8);
            payload = data.Slice(8, Math.Min(mainBodySize, data.Length - 8));
        }

        var size = width * height * 4;
        // A pooled buffer may be longer than size, so only its first width*height*4 bytes are
        // written.
        var output = pooled ? PixelBuffers.Rent(size) : new byte[size];
        try
        {
            var bgra = output.AsSpan(0, size);
            if (!compressed)
            {
                Uncompressed(payload, bpp, width, height, bgra);
            }
            else if (bpp == 32)
            {
                Planar.Decode(payload, width, height, bgra);
            }
            else
            {
                InterleavedRle.Decode(payload, bpp, width, height, bgra);
            }
        }
        catch
        {
            // A rented buffer is returned here when decoding fails, because the caller never gets
            // to see it.
            if (pooled)
            {
                PixelBuffers.Return(output);
            }
            throw;
        }
        // Destination sizes come from the inclusive corners, so left 0 and right 9 give 10 pixels,
        // capped at width by DecodedRect.
        return new DecodedRect(left, top, width, height, right - left + 1, bottom - top + 1, output);
    }

    /// <summary>
    /// Uncompressed rectangles are bottom-up rows, and high colour is little-endian with the
    /// red field high (565 or 555).
    /// </summary>
    private static void Uncompressed(ReadOnlySpan<byte> data, int bpp, int width, int height, Span<byte> bgra)
    {
        var bytesPerPixel = bpp == 32 ? 4 : bpp == 24 ? 3 : 2;
        // Each row on the wire is padded to a multiple of four bytes.
        var rowLength = (width * bytesPerPixel + 3) & ~3;
        var table = bytesPerPixel == 2 ? HighColor.Table(bpp) : null;
        if (data.Length < rowLength * height)
        {
            throw new RdpException("The server's uncompressed bitmap is smaller than its rectangle");
        }

        for (var row = 0; row < height; row++)
        {
            // The last source row lands on destination row 0, which flips the picture top-down.
            var source = data.Slice((height - 1 - row) * rowLength, width * bytesPerPixel);
            var destination = bgra.Slice(row * width * 4, width * 4);
            if (bpp == 24)
            {
                for (int x = 0, s = 0, d = 0; x < width; x++, s += 3, d += 4)
                {
                    destination[d] = source[s];
                    destination[d + 1] = source[s + 1];
                    destination[d + 2] = source[s + 2];
                    destination[d + 3] = 0xFF;
                }
            }
            else if (bpp == 32)
            {
                source.CopyTo(destination);
                // The fourth byte is documented as undefined, so force it opaque; otherwise a
                // premultiplied composite on the consumer side sees stray alpha.
                var pixels = MemoryMarshal.Cast<byte, uint>(destination);
                for (var i = 0; i < pixels.Length; i++)
                {
                    pixels[i] |= 0xFF000000;
                }
            }
            else
            {
                var sourcePixels = MemoryMarshal.Cast<byte, ushort>(source);
                var destinationPixels = MemoryMarshal.Cast<byte, uint>(destination);
                for (var x = 0; x < width; x++)
                {
                    // The Cast to ushort and uint reads and writes in the machine's byte order,
                    // which here has to be little-endian for the pixel values and the BGRA output
                    // to come out right.
                    destinationPixels[x] = table[sourcePixels[x]];
                }
            }
        }
    }
}

internal static class HighColor
{
    private static uint[] _rgb555;
    private static uint[] _rgb565;

    /// <summary>
    /// Both tables are 256 KB and built on first use. A race between threads builds the same values
    /// twice, which is harmless.
    /// </summary>
    public static uint[] Table(int bpp)
        => bpp == 15 ? _rgb555 ??= Build(15) : _rgb565 ??= Build(16);

    /// <summary>
    /// Widen a 5-bit channel to 8. The top bits are repeated into the bottom ones rather than
    /// shifted away, so full intensity maps to 255 and the small bits survive.
    /// </summary>
    public static int Expand5(int v) { v &= 31; return (v << 3) | (v >> 2); }

    /// <summary>
    /// Widen a 6-bit channel to 8, the same way.
    /// </summary>
    public static int Expand6(int v) { v &= 63; return (v << 2) | (v >> 4); }

    /// <summary>
    /// The red, green and blue channels of a 555 or 565 value, widened to 8 bits. Blue is the
    /// low field in both layouts.
    /// </summary>
    public static (int Red, int Green, int Blue) Channels(int value, int bpp)
        => bpp == 15
            ? (Expand5(value >> 10), Expand5(value >> 5), Expand5(value))
            : (Expand5(value >> 11), Expand6(value >> 5), Expand5(value));

    private static uint[] Build(int bpp)
    {
        var table = new uint[65536];
        for (var i = 0; i < table.Length; i++)
        {
            var (r, g, b) = Channels(i, bpp);
            // The bytes in memory on little-endian come out as B, G, R, 0xFF, which matches the
            // BGRA buffer.
            table[i] = (uint)(unchecked((int)0xFF000000) | (r << 16) | (g << 8) | b);
        }
        return table;
    }
}
