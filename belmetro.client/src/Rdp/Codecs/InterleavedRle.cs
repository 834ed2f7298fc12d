using System.Buffers;
using System.Runtime.InteropServices;

namespace belmetro.client.Rdp.Codecs;

/// <summary>
/// Interleaved RLE (MS-RDPBCGR 2.2.9.1.1.3.1.2.4, the RDP 4.0/5.0 bitmap codec) for 15, 16 and
/// 24 bits a pixel. Orders of runs and images write pixels bottom row first; a background
/// pixel is the one a row above (black on the first row), a foreground one that XORed with the
/// foreground colour (white until an order sets it), and a background run straight after
/// another starts with one foreground pixel.
/// </summary>
internal static class InterleavedRle
{
    private const int RegularBgRun = 0x0;
    private const int RegularFgRun = 0x1;
    private const int RegularFgBgImage = 0x2;
    private const int RegularColorRun = 0x3;
    private const int RegularColorImage = 0x4;
    private const int LiteSetFgFgRun = 0xC;
    private const int LiteSetFgFgBgImage = 0xD;
    private const int LiteDitheredRun = 0xE;
    private const int MegaMegaBgRun = 0xF0;
    private const int MegaMegaFgRun = 0xF1;
    private const int MegaMegaFgBgImage = 0xF2;
    private const int MegaMegaColorRun = 0xF3;
    private const int MegaMegaColorImage = 0xF4;
    private const int MegaMegaSetFgRun = 0xF6;
    private const int MegaMegaSetFgBgImage = 0xF7;
    private const int MegaMegaDitheredRun = 0xF8;
    private const int SpecialFgBg1 = 0xF9;
    private const int SpecialFgBg2 = 0xFA;
    private const int White = 0xFD;
    private const int Black = 0xFE;

    public static void Decode(ReadOnlySpan<byte> payload, int bpp, int width, int height, Span<byte> bgra)
    {
        var count = width * height;
        var buffer = ArrayPool<uint>.Shared.Rent(count);
        try
        {
            var pixels = buffer.AsSpan(0, count);
            pixels.Clear();
            new Decoder(payload, pixels, bpp == 24 ? 3 : 2, width).Run();

            var table = bpp == 24 ? null : HighColor.Table(bpp);
            var output = MemoryMarshal.Cast<byte, uint>(bgra);
            for (var y = 0; y < height; y++)
            {
                var row = pixels.Slice((height - 1 - y) * width, width);
                for (var x = 0; x < width; x++)
                {
                    output[y * width + x] = table is null ? row[x] | 0xFF000000 : table[row[x] & 0xFFFF];
                }
            }
        }
        finally
        {
            ArrayPool<uint>.Shared.Return(buffer);
        }
    }

    private ref struct Decoder(ReadOnlySpan<byte> source, Span<uint> pixels, int size, int width)
    {
        private readonly ReadOnlySpan<byte> _source = source;
        private readonly Span<uint> _pixels = pixels;
        private readonly uint _white = size == 3 ? 0xFFFFFFu : 0xFFFFu;
        private int _at;
        private int _written;
        private uint _foreground = size == 3 ? 0xFFFFFFu : 0xFFFFu;
        private bool _firstLine = true;

        public void Run()
        {
            var insertForeground = false;
            while (_at < _source.Length)
            {
                if (_firstLine && _written >= width)
                {
                    _firstLine = false;
                    insertForeground = false;
                }

                int header = _source[_at++];
                var code = (header & 0xC0) != 0xC0 ? header >> 5 : (header & 0xF0) == 0xF0 ? header : header >> 4;
                var run = RunLength(code, header);
                if (code is RegularBgRun or MegaMegaBgRun)
                {
                    if (insertForeground && run > 0)
                    {
                        Put(Foreground());
                        run--;
                    }

                    for (; run > 0; run--)
                    {
                        Put(Background());
                    }

                    insertForeground = true;
                    continue;
                }

                insertForeground = false;
                switch (code)
                {
                    case LiteSetFgFgRun or MegaMegaSetFgRun or RegularFgRun or MegaMegaFgRun:
                        if (code is LiteSetFgFgRun or MegaMegaSetFgRun)
                        {
                            _foreground = Pixel();
                        }

                        for (; run > 0; run--)
                        {
                            Put(Foreground());
                        }

                        break;
                    case LiteDitheredRun or MegaMegaDitheredRun:
                        {
                            uint first = Pixel(), second = Pixel();
                            for (; run > 0; run--)
                            {
                                Put(first);
                                Put(second);
                            }
                        }

                        break;
                    case RegularColorRun or MegaMegaColorRun:
                        {
                            var color = Pixel();
                            for (; run > 0; run--)
                            {
                                Put(color);
                            }
                        }

                        break;
                    case LiteSetFgFgBgImage or MegaMegaSetFgBgImage or RegularFgBgImage or MegaMegaFgBgImage:
                        if (code is LiteSetFgFgBgImage or MegaMegaSetFgBgImage)
                        {
                            _foreground = Pixel();
                        }

                        for (; run > 0; run -= 8)
                        {
                            Mask(Byte(), Math.Min(run, 8));
                        }

                        break;
                    case RegularColorImage or MegaMegaColorImage:
                        for (; run > 0; run--)
                        {
                            Put(Pixel());
                        }

                        break;
                    case SpecialFgBg1:
                        Mask(0x03, 8);
                        break;
                    case SpecialFgBg2:
                        Mask(0x05, 8);
                        break;
                    case White:
                        Put(_white);
                        break;
                    case Black:
                        Put(0);
                        break;
                    default:
                        throw new RdpException($"The server sent an RLE bitmap with an order this client does not know (0x{header:X2})");
                }
            }
        }

        /// <summary>The run length after an order's header: in the header's low bits, or in the byte or two after it.</summary>
        private int RunLength(int code, int header)
        {
            switch (code)
            {
                case RegularFgBgImage:
                case LiteSetFgFgBgImage:
                    {
                        var n = header & (code == RegularFgBgImage ? 0x1F : 0x0F);
                        return n == 0 ? Byte() + 1 : n * 8;
                    }
                case RegularBgRun or RegularFgRun or RegularColorRun or RegularColorImage:
                    return (header & 0x1F) is var regular and not 0 ? regular : Byte() + 32;
                case LiteSetFgFgRun or LiteDitheredRun:
                    return (header & 0x0F) is var lite and not 0 ? lite : Byte() + 16;
                case MegaMegaBgRun or MegaMegaFgRun or MegaMegaFgBgImage or MegaMegaColorRun or MegaMegaColorImage
                    or MegaMegaSetFgRun or MegaMegaSetFgBgImage or MegaMegaDitheredRun:
                    return Byte() | (Byte() << 8);
                default:
                    return 0;
            }
        }

        private readonly uint Background() => _firstLine ? 0 : _pixels[_written - width];

        private readonly uint Foreground() => _firstLine ? _foreground : _pixels[_written - width] ^ _foreground;

        /// <summary>Up to eight pixels, a set bit (lowest first) foreground and a clear one background.</summary>
        private void Mask(int bits, int count)
        {
            for (var i = 0; i < count; i++)
            {
                Put((bits & (1 << i)) != 0 ? Foreground() : Background());
            }
        }

        private void Put(uint pixel)
        {
            if (_written >= _pixels.Length)
            {
                throw new RdpException("The server's RLE bitmap runs past its rectangle");
            }

            _pixels[_written++] = pixel;
        }

        private int Byte()
        {
            if (_at >= _source.Length)
            {
                throw new RdpException("The server's RLE bitmap ends in the middle of an order");
            }

            return _source[_at++];
        }

        private uint Pixel()
        {
            var pixel = (uint)(Byte() | (Byte() << 8));
            return size == 3 ? pixel | (uint)Byte() << 16 : pixel;
        }
    }
}
