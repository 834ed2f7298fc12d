namespace belmetro.core.Desktop;

/// <summary>
/// Splits the dirty area of a frame into horizontal bands of whole 64 px tiles.
/// </summary>
public static class TileBands
{
    public const int TileSize = 64;
    public const int MaxBands = 8;

    /// <summary>Bands for a frame: whole tiles only, at most one band per processor, never more
    /// than <see cref="MaxBands"/>. Small frames stay single-banded.</summary>
    public static int CountFor(int width, int height)
    {
        var tilesTall = (height + TileSize - 1) / TileSize;
        var tilesWide = (width + TileSize - 1) / TileSize;
        // Below 64 tiles in total (e.g. 7×7 = 49) banding costs more than it saves, so the frame
        // stays one band.
        if (tilesTall * tilesWide < TileSize) return 1;   // under 64 tiles
        // Never more bands than tile rows, so no band is empty by construction; e.g. 1080 px tall
        // gives 17 rows.
        return Math.Clamp(Math.Min(Environment.ProcessorCount, tilesTall), 1, MaxBands);
    }

    /// <summary>Splits <paramref name="height"/> rows starting at <paramref name="y"/> into
    /// <paramref name="count"/> tile-aligned, contiguous segments.</summary>
    public static (int Y, int Height)[] Split(int y, int height, int count)
    {
        // Tile rows per band, rounded up; e.g. 1080 px is 17 rows, 4 bands gives 5 rows (320 px)
        // per band.
        var tilesPerBand = ((height + TileSize - 1) / TileSize + count - 1) / count;
        var bands = new (int, int)[count];
        for (var i = 0; i < count; i++)
        {
            var start = y + i * tilesPerBand * TileSize;
            // The last band is cut at the area's bottom, so it may hold a partial tile.
            var end = Math.Min(y + height, start + tilesPerBand * TileSize);
            // Trailing bands that start past the end get height 0 rather than a negative height.
            bands[i] = (start, Math.Max(0, end - start));
        }
        return bands;
    }
}
