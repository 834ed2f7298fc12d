using System.Buffers;

namespace belmetro.client.Rdp.Codecs;

/// <summary>
/// RDP 6.0 planar bitmaps (MS-RDPEGDI 2.2.2.5.1, 3.1.9): a format header, then an alpha plane
/// (unless NA is set) and three colour planes, raw or run-length encoded. With a colour loss
/// level of 0 the planes are red, green and blue; otherwise they are luma, orange and green
/// chroma (YCoCg), the chroma shifted down by the loss level and, with CS, taken at half the
/// width and height. The screen is opaque, so the alpha plane is read past and not used.
/// </summary>
internal static class Planar
{
    private const int ChromaSubsampling = 0x08;
    private const int Rle = 0x10;
    private const int NoAlpha = 0x20;

    public static void Decode(ReadOnlySpan<byte> payload, int width, int height, Span<byte> bgra)
    {
        if (payload.IsEmpty)
        {
            throw new RdpException("The server sent a planar bitmap with no header");
        }

        int header = payload[0];
        var lossLevel = header & 0x07;
        var subsampled = (header & ChromaSubsampling) != 0;
        var rle = (header & Rle) != 0;
        if (subsampled && lossLevel == 0)
        {
            throw new RdpException("The server sent a planar bitmap with subsampled red, green and blue");
        }

        int chromaWidth = subsampled ? (width + 1) / 2 : width, chromaHeight = subsampled ? (height + 1) / 2 : height;
        int lumaSize = width * height, chromaSize = chromaWidth * chromaHeight;
        var buffer = ArrayPool<byte>.Shared.Rent(lumaSize * 2 + chromaSize * 2);
        try
        {
            var alpha = buffer.AsSpan(0, lumaSize);
            var luma = buffer.AsSpan(lumaSize, lumaSize);
            var co = buffer.AsSpan(lumaSize * 2, chromaSize);
            var cg = buffer.AsSpan(lumaSize * 2 + chromaSize, chromaSize);

            var source = payload[1..];
            if ((header & NoAlpha) == 0)
            {
                source = source[Plane(source, alpha, width, height, rle)..];
            }

            source = source[Plane(source, luma, width, height, rle)..];
            source = source[Plane(source, co, chromaWidth, chromaHeight, rle)..];
            Plane(source, cg, chromaWidth, chromaHeight, rle); // a raw stream may end with a pad byte

            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var at = y * width + x;
                    var c = subsampled ? (y >> 1) * chromaWidth + (x >> 1) : at;
                    var o = ((height - 1 - y) * width + x) * 4; // bottom-up, as every bitmap update is
                    if (lossLevel == 0)
                    {
                        bgra[o] = cg[c];
                        bgra[o + 1] = co[c];
                        bgra[o + 2] = luma[at];
                    }
                    else
                    {
                        int orange = (sbyte)co[c] << lossLevel, green = (sbyte)cg[c] << lossLevel;
                        var t = luma[at] - (green >> 1);
                        var b = t - (orange >> 1);
                        bgra[o] = (byte)Math.Clamp(b, 0, 255);
                        bgra[o + 1] = (byte)Math.Clamp(green + t, 0, 255);
                        bgra[o + 2] = (byte)Math.Clamp(b + orange, 0, 255);
                    }

                    bgra[o + 3] = 0xFF;
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Reads one plane and returns how many bytes it took. RLE segments (2.2.2.5.1.2) are a control
    /// byte (raw count high, run length low; a run length of 1 or 2 makes the high nibble plus 16 or
    /// 32 the run, with no raw bytes), the raw bytes, then the last value repeated. The first row
    /// holds values; every later one holds deltas from the row above, the low bit their sign.
    /// </summary>
    private static int Plane(ReadOnlySpan<byte> source, Span<byte> plane, int width, int height, bool rle)
    {
        if (!rle)
        {
            if (source.Length < plane.Length)
            {
                throw new RdpException("The server's planar bitmap is smaller than its rectangle");
            }

            source[..plane.Length].CopyTo(plane);
            return plane.Length;
        }

        var at = 0;
        for (var y = 0; y < height; y++)
        {
            var row = plane.Slice(y * width, width);
            var above = y == 0 ? default : plane.Slice((y - 1) * width, width);
            var value = 0;
            for (var x = 0; x < width;)
            {
                if (at >= source.Length)
                {
                    throw new RdpException("The server's planar bitmap ends before its rectangle does");
                }

                int control = source[at++];
                int run = control & 0x0F, raw = control >> 4;
                if (run is 1 or 2)
                {
                    run = run * 16 + raw;
                    raw = 0;
                }

                if (x + raw + run > width || at + raw > source.Length)
                {
                    throw new RdpException("The server's planar bitmap runs past its rectangle");
                }

                for (; raw > 0; raw--, x++)
                {
                    int b = source[at++];
                    value = y == 0 ? b : (b & 1) != 0 ? -((b >> 1) + 1) : b >> 1;
                    row[x] = (byte)(y == 0 ? value : above[x] + value);
                }

                for (; run > 0; run--, x++)
                {
                    row[x] = (byte)(y == 0 ? value : above[x] + value);
                }
            }
        }

        return at;
    }
}
