using belmetro.client.Rdp.Codecs;
using belmetro.client.Rdp.Wire;

namespace belmetro.client.tests;

/// <summary>The RDP bitmap and pointer decoders on small hand-built inputs whose pixels are worked out by hand.</summary>
public sealed class CodecTests
{
    /// <summary>BGRA of a row of 0xRRGGBB colours, opaque.</summary>
    private static byte[] Row(params uint[] colours)
        => colours.SelectMany(c => new[] { (byte)c, (byte)(c >> 8), (byte)(c >> 16), (byte)0xFF }).ToArray();

    [Fact]
    public void Planar_DecodesRlePlanesAndLossyChroma()
    {
        // RLE, no alpha, red/green/blue; 4 x 2, the first row in the stream the bottom one. Red: 10 20 30 40 raw,
        // then +1 repeated; green: 100 repeated, then -1 repeated; blue: a run of the starting 0 on both rows.
        byte[] rle = [0x30, 0x40, 10, 20, 30, 40, 0x13, 0x02, 0x13, 100, 0x13, 0x01, 0x04, 0x04];
        var bgra = new byte[4 * 2 * 4];
        Planar.Decode(rle, 4, 2, bgra);
        Assert.Equal(Row(0x0B6300, 0x156300, 0x1F6300, 0x296300).Concat(Row(0x0A6400, 0x146400, 0x1E6400, 0x286400)), bgra);

        // Raw, no alpha, colour loss 1, chroma subsampled: 2 x 2 of (200, 100, 50) as Y 112, Co 75, Cg -13, then a pad
        // byte. Shifting Cg back loses its low bit, so green comes back 99.
        byte[] lossy = [0x29, 112, 112, 112, 112, 75, 0xF3, 0];
        bgra = new byte[2 * 2 * 4];
        Planar.Decode(lossy, 2, 2, bgra);
        Assert.Equal(Row(0xC86332, 0xC86332, 0xC86332, 0xC86332), bgra);
    }

    [Fact]
    public void InterleavedRle_DecodesOrdersBottomUp()
    {
        // 24 bpp, 4 x 2. Bottom row: a colour run of 2, a colour image of 2. Top row: a background run (the pixel
        // below), a second background run that starts with a foreground pixel (below XOR white), white, black.
        byte[] orders = [0x62, 0x01, 0x02, 0x03, 0x82, 0x10, 0x20, 0x30, 0x40, 0x50, 0x60, 0x01, 0x01, 0xFD, 0xFE];
        var bgra = new byte[4 * 2 * 4];
        InterleavedRle.Decode(orders, 24, 4, 2, bgra);
        Assert.Equal(Row(0x030201, 0xFCFDFE, 0xFFFFFF, 0x000000).Concat(Row(0x030201, 0x030201, 0x302010, 0x605040)), bgra);

        // 16 bpp, 8 x 1: a foreground/background image of 8 that sets the foreground to 565 red, mask 0b101.
        byte[] image = [0xD1, 0x00, 0xF8, 0x05];
        bgra = new byte[8 * 4];
        InterleavedRle.Decode(image, 16, 8, 1, bgra);
        Assert.Equal(Row(0xFF0000, 0, 0xFF0000, 0, 0, 0, 0, 0), bgra);
    }

    [Fact]
    public void Uncompressed24_SkipsEachRowsPadding()
    {
        // One rectangle, 3 x 2 at 24 bpp, uncompressed: 9 bytes of pixels a row, padded to 12 on the wire, the
        // bottom row first.
        byte[] header = [1, 0, 0, 0, 0, 0, 2, 0, 1, 0, 3, 0, 2, 0, 24, 0, 0, 0, 24, 0];
        byte[] rows =
        [
            0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0xEE, 0xEE, 0xEE,
            0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x19, 0xEE, 0xEE, 0xEE,
        ];
        var rectangle = Assert.Single(BitmapUpdate.Decode([.. header, .. rows], 64, 64));
        Assert.Equal(Row(0x131211, 0x161514, 0x191817).Concat(Row(0x030201, 0x060504, 0x090807)), rectangle.Bgra);
    }

    [Fact]
    public void PointerCache_DecodesMasksAndKeepsSlots()
    {
        var cache = new PointerCache(25);
        // A colour pointer in slot 3, 2 x 2, hot spot (1, 0). XOR rows (bottom first): red, black; white, blue.
        // AND rows: the bottom right and top left set, so black there is clear and white is inverted (black).
        byte[] color =
        [
            3, 0, 1, 0, 0, 0, 2, 0, 2, 0, 4, 0, 12, 0,
            0x00, 0x00, 0xFF, 0x00, 0x00, 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0x00, 0x00,
            0x40, 0x00, 0x80, 0x00,
        ];
        var reader = new PduReader(color, "a colour pointer");
        var cursor = cache.Color(ref reader)!;
        Assert.Equal((2, 2, 1, 0), (cursor.Width, cursor.Height, cursor.HotX, cursor.HotY));
        Assert.Equal([0, 0, 0, 0xFF, 0xFF, 0, 0, 0xFF, 0, 0, 0xFF, 0xFF, 0, 0, 0, 0], cursor.Pixels);
        Assert.Same(cursor, cache.Cached(3));
        Assert.Null(cache.Cached(4));

        // A new pointer at 32 bpp with alpha and no AND mask: the colour comes out premultiplied.
        byte[] alpha = [32, 0, 0, 0, 0, 0, 0, 0, 1, 0, 1, 0, 0, 0, 4, 0, 100, 50, 0, 128];
        reader = new PduReader(alpha, "a pointer");
        Assert.Equal([50, 25, 0, 128], cache.New(ref reader)!.Pixels);
    }
}
