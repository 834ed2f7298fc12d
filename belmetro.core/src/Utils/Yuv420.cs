namespace belmetro.core.Utils;

/// <summary>
/// Pictures between 32-bit BGRX/BGRA and 4:2:0 YCbCr, as the video codecs take them (and as SvtAv1Encoder tags them): BT.709 at
/// full range (0..255 on every plane), one chroma sample for each 2x2 block of pixels.
/// </summary>
public static class Yuv420
{
    // Fixed point with 16 fraction bits; e.g. 0.2126 is 13933 / 65536.
    private const int Shift = 16;
    private const int Half = 1 << (Shift - 1);

    /// <summary>
    /// BGRX rows (width * 4 bytes each) into a luma plane and two chroma planes at half the size
    /// each way, rounded up. Each chroma sample is the mean of its 2x2 block.
    /// </summary>
    public static void FromBgrx(byte[] bgrx, int width, int height, byte[] y, int yStride, byte[] u, byte[] v, int uvStride)
    {
        var chromaWidth = (width + 1) / 2;
        var chromaHeight = (height + 1) / 2;
        // One chroma row (two picture rows) at a time; large pictures are split across cores.
        Rows(chromaHeight, (long)width * height, row =>
        {
            var top = row * 2;
            var bottom = Math.Min(top + 1, height - 1);
            for (var column = 0; column < chromaWidth; column++)
            {
                var left = column * 2;
                var right = Math.Min(left + 1, width - 1);
                int a = (top * width + left) * 4, c = (top * width + right) * 4,
                    d = (bottom * width + left) * 4, e = (bottom * width + right) * 4;
                int b = bgrx[a] + bgrx[c] + bgrx[d] + bgrx[e];
                int g = bgrx[a + 1] + bgrx[c + 1] + bgrx[d + 1] + bgrx[e + 1];
                int r = bgrx[a + 2] + bgrx[c + 2] + bgrx[d + 2] + bgrx[e + 2];
                // The block's mean colour, then its chroma.
                b = (b + 2) >> 2;
                g = (g + 2) >> 2;
                r = (r + 2) >> 2;
                u[row * uvStride + column] = Clamp(((-7509 * r - 25259 * g + 32768 * b + Half) >> Shift) + 128);
                v[row * uvStride + column] = Clamp(((32768 * r - 29763 * g - 3005 * b + Half) >> Shift) + 128);
            }

            // Luma for both picture rows of this chroma row.
            for (var py = top; py <= bottom; py++)
                for (var px = 0; px < width; px++)
                {
                    var at = (py * width + px) * 4;
                    y[py * yStride + px] = Clamp((13933 * bgrx[at + 2] + 46871 * bgrx[at + 1] + 4732 * bgrx[at] + Half) >> Shift);
                }
        });
    }

    /// <summary>Three planes (I420) into opaque BGRA, width * 4 bytes a row.</summary>
    public static void ToBgra(byte[] y, int yStride, byte[] u, byte[] v, int uvStride, int width, int height, byte[] bgra)
        => Rows(height, (long)width * height, row =>
        {
            for (var column = 0; column < width; column++)
            {
                var chroma = (row / 2) * uvStride + column / 2;
                Pixel(y[row * yStride + column], u[chroma], v[chroma], bgra, (row * width + column) * 4);
            }
        });

    /// <summary>NV12 (luma, then U and V interleaved in one plane) into opaque BGRA.</summary>
    public static void Nv12ToBgra(byte[] y, int yStride, byte[] uv, int uvStride, int width, int height, byte[] bgra)
        => Rows(height, (long)width * height, row =>
        {
            for (var column = 0; column < width; column++)
            {
                var chroma = (row / 2) * uvStride + (column / 2) * 2;
                Pixel(y[row * yStride + column], uv[chroma], uv[chroma + 1], bgra, (row * width + column) * 4);
            }
        });

    private static void Pixel(int luma, int cb, int cr, byte[] bgra, int at)
    {
        cb -= 128;
        cr -= 128;
        var scaled = luma << Shift;
        bgra[at] = Clamp((scaled + 121609 * cb + Half) >> Shift);                 // B = Y + 1.8556 Cb
        bgra[at + 1] = Clamp((scaled - 12277 * cb - 30679 * cr + Half) >> Shift); // G = Y - 0.1873 Cb - 0.4681 Cr
        bgra[at + 2] = Clamp((scaled + 103206 * cr + Half) >> Shift);             // R = Y + 1.5748 Cr
        bgra[at + 3] = 255;
    }

    private static byte Clamp(int value) => (byte)(value < 0 ? 0 : value > 255 ? 255 : value);

    /// <summary>Runs <paramref name="row"/> for every row, across cores once a picture is large
    /// enough (about a quarter of a megapixel) that splitting pays.</summary>
    private static void Rows(int rows, long pixels, Action<int> row)
    {
        if (pixels < 1 << 18)
        {
            for (var i = 0; i < rows; i++) row(i);
            return;
        }
        Parallel.For(0, rows, row);
    }
}
