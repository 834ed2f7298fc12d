using System;
using System.Threading.Tasks;

namespace belmetro.server.Desktop;

/// <summary>Fans one pass over an image's rows out across cores when the image is big enough that splitting pays.</summary>
internal static class Bands
{
    private const long Threshold = 2048L * 1024; // below this the fork-join costs more than it saves

    private const int MinRows = 64;

    public static void For(int rows, long bytes, Action<int, int> work)
    {
        // Example: 4 MB over 1080 rows on 16 cores gives min(8, 1080/64=16) = 8 bands; anything
        // under 2 MB runs as a single band.
        var bands = bytes < Threshold ? 1 : Math.Max(1, Math.Min(Math.Min(Environment.ProcessorCount, 8), rows / MinRows));
        if (bands == 1)
        {
            work(0, rows);
            return;
        }

        // Rounds up so the bands cover every row. Example: 1080 rows in 8 bands is 135 rows each;
        // the last band is clamped to rows.
        int per = (rows + bands - 1) / bands;
        Parallel.For(0, bands, band => work(band * per, Math.Min(rows, (band + 1) * per)));
    }

    /// <summary>Copies <paramref name="length"/> bytes from one array to the other, in parallel above the threshold.</summary>
    public static void Copy(byte[] from, byte[] to, int length)
    {
        const int block = 1 << 20;
        // Here a "row" is a 1 MB block, so bands split on block boundaries. Example: a length of
        // 2.5 MB gives 3 blocks.
        For((length + block - 1) / block, length, (first, last) =>
        {
            var start = first * block;
            // The last block is clamped to length, so a partial final block copies only the bytes
            // that exist.
            var end = Math.Min(length, last * block);
            if (end > start)
                Buffer.BlockCopy(from, start, to, start, end - start);
        });
    }
}
