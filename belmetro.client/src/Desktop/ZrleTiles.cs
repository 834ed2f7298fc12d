using System;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace belmetro.client.Desktop;

/// <summary>Draws ZRLE's tiles into the framebuffer</summary>
public sealed class ZrleTiles
{
    /// <summary>
    /// Tiles are 64 by 64 pixels; those on the right and bottom edges of a rectangle may be
    /// smaller.
    /// </summary>
    private const int Tile = 64;

    private readonly byte[] _data;
    private readonly int _length;
    private readonly byte[] _screen;
    private readonly int _stride;

    private int _at;

    /// <summary>
    /// 128 entries is enough for the largest palette, subencoding 255 less 128, which is 127
    /// colours.
    /// </summary>
    private readonly uint[] _palette = new uint[128];

    /// <param name="screen">The framebuffer to draw into, its top row at offset 0</param>
    /// <param name="stride">Bytes per row of the framebuffer</param>
    public ZrleTiles(byte[] data, int length, byte[] screen, int stride)
    {
        _data = data;
        _length = length;
        _screen = screen;
        _stride = stride;
    }

    /// <param name="x">Column</param>
    /// <param name="y">Row</param>
    /// <param name="w">Width in pixels</param>
    /// <param name="h">Height in pixels</param>
    public void Decode(int x, int y, int w, int h)
    {
        for (int Top = y; Top < y + h; Top += Tile)
        {
            // The last band may be shorter: h = 100 gives bands of 64 and 36 rows.
            int Height = Math.Min(Tile, y + h - Top);

            for (int Left = x; Left < x + w; Left += Tile)
                DecodeTile(Left, Top, Math.Min(Tile, x + w - Left), Height);
        }
    }

    /// <param name="tx">Column of the tile's left edge</param>
    /// <param name="ty">Row of the tile's top edge</param>
    /// <param name="tw">Width in pixels</param>
    /// <param name="th">Height in pixels</param>
    private void DecodeTile(int tx, int ty, int tw, int th)
    {
        int Subencoding = Byte();
        int Count = tw * th;
        // Views the byte framebuffer as 32 bit pixels, so PixelStride is the stride in pixels rather
        // than bytes.
        Span<uint> Screen = MemoryMarshal.Cast<byte, uint>(_screen.AsSpan());
        int PixelStride = _stride / 4;

        if (Subencoding == 0)
        {
            // Checked once for the whole tile, so the loop below reads without further checks.
            Need(Count * 3);

            for (int Row = 0; Row < th; Row++)
            {
                Span<uint> RowPixels = Screen.Slice((ty + Row) * PixelStride + tx, tw);
                int Column = 0;

                while (Column < tw)
                {
                    RowPixels[Column] = Pixel(_at);
                    Column++;
                    _at += 3;
                }
            }
        }
        else if (Subencoding == 1)
        {
            Need(3);
            uint Colour = Pixel(_at);
            _at += 3;

            for (int Row = 0; Row < th; Row++)
                Screen.Slice((ty + Row) * PixelStride + tx, tw).Fill(Colour);
        }
        else if (Subencoding <= 16)
        {
            ReadPalette(Subencoding);
            // 2 colours take 1 bit, 3 or 4 take 2 bits, and 5 to 16 take 4 bits.
            int BitsPerIndex = Subencoding == 2 ? 1 : Subencoding <= 4 ? 2 : 4;
            int Mask = (1 << BitsPerIndex) - 1;
            // Each row is padded to a whole byte: tw = 10 at 2 bits is 20 bits, so 3 bytes.
            int RowLength = (tw * BitsPerIndex + 7) / 8;
            Need(RowLength * th);

            for (int Row = 0; Row < th; Row++)
            {
                int At = _at + Row * RowLength;
                Span<uint> RowPixels = Screen.Slice((ty + Row) * PixelStride + tx, tw);

                for (int Column = 0; Column < tw; Column++)
                {
                    int Bit = Column * BitsPerIndex;
                    // Indices are packed from the high bit down: with 2 bits and Bit % 8 = 2,
                    // the shift is 4.
                    int Index = (_data[At + Bit / 8] >> (8 - BitsPerIndex - (Bit % 8))) & Mask;

                    // A 3 colour palette still allows index 3 in its 2 bits, and an index past the
                    // palette would otherwise paint a colour left from an earlier tile.
                    if (Index >= Subencoding)
                        throw new DesktopProtocolException("The server's desktop sent a colour its palette does not have");

                    RowPixels[Column] = _palette[Index];
                }
            }

            // Advanced only once every row is read, because At is worked out from _at.
            _at += RowLength * th;
        }
        else if (Subencoding == 128)
        {
            // At counts pixels into the tile, across and then down.
            int At = 0;

            while (At < Count)
            {
                Need(3);
                uint Colour = Pixel(_at);
                _at += 3;
                int Length = Run(Count - At);

                Fill(Screen, PixelStride, tx, ty, tw, At, Length, Colour);
                At += Length;
            }
        }
        else if (Subencoding >= 130)
        {
            // Size runs from 2 to 127, because 129 falls through to the error below.
            int Size = Subencoding - 128;
            ReadPalette(Size);
            int At = 0;

            while (At < Count)
            {
                int Index = Byte();
                int Length = 1;

                // A set high bit marks a run; without it the index paints a single pixel.
                if ((Index & 0x80) != 0)
                {
                    Index &= 0x7F;
                    Length = Run(Count - At);
                }

                if (Index >= Size)
                    throw new DesktopProtocolException("The server's desktop sent a colour its palette does not have");

                Fill(Screen, PixelStride, tx, ty, tw, At, Length, _palette[Index]);
                At += Length;
            }
        }
        else
        {
            throw new DesktopProtocolException($"The server's desktop sent a ZRLE tile of a kind there is none of ({Subencoding})");
        }
    }

    /// <param name="at">Where its three bytes begin</param>
    private uint Pixel(int at)
    {
        // The first byte goes into the low 8 bits, and the top byte is always 0xFF, so every pixel
        // is opaque.
        return (uint)_data[at] | (uint)_data[at + 1] << 8 | (uint)_data[at + 2] << 16 | 0xFF00_0000;
    }

    /// <param name="size">How many colours</param>
    private void ReadPalette(int size)
    {
        Need(size * 3);

        for (int Index = 0; Index < size; Index++)
            _palette[Index] = Pixel(_at + Index * 3);

        _at += size * 3;
    }

    /// <param name="left">Pixels the tile has left</param>
    /// <returns>Pixels covered by the run</returns>
    /// <remarks>Each length byte adds to the run, and a byte of 255 means another follows</remarks>
    private int Run(int left)
    {
        // Lengths are stored less one: bytes 255 then 4 make 1 + 255 + 4 = 260.
        int Run = 1;
        int LengthByte;

        do
        {
            LengthByte = Byte();
            Run += LengthByte;

            // Checked inside the loop, so a long chain of 255s stops once it passes the tile.
            if (Run > left)
                throw new DesktopProtocolException("The server's desktop sent a run longer than its tile");
        }
        while (LengthByte == 255);

        return Run;
    }

    /// <param name="screen">The whole framebuffer</param>
    /// <param name="stride">Pixels per row</param>
    /// <param name="tx">Column of the tile's left edge</param>
    /// <param name="ty">Row of the tile's top edge</param>
    /// <param name="tw">Tile width in pixels</param>
    /// <param name="from">Where in the tile this run begins, counting across then down its rows</param>
    /// <param name="count">How many</param>
    /// <param name="colour">What to paint them</param>
    private static void Fill(Span<uint> screen, int stride, int tx, int ty, int tw, int from, int count, uint colour)
    {
        // With tw = 64, from = 70 starts at row 1, column 6.
        int Row = from / tw;
        int Column = from % tw;

        while (count > 0)
        {
            int Here = Math.Min(count, tw - Column);
            screen.Slice((ty + Row) * stride + tx + Column, Here).Fill(colour);

            count -= Here;
            // After its first row, a run carries on from column 0 of the next row.
            Column = 0;
            Row++;
        }
    }

    private int Byte()
    {
        Need(1);
        return _data[_at++];
    }

    private void Need(int count)
    {
        // Written as a difference, so a large count cannot overflow _at + count.
        if (_length - _at < count)
            throw new DesktopProtocolException("The server's desktop sent tiles that end early");
    }
}
