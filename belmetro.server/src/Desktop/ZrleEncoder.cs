using System.IO.Compression;
using belmetro.core.Desktop;

namespace belmetro.server.Desktop;

/// <summary>
/// Lossless pictures for the desktop channel: the tiles of a frame that changed since the last one,
/// ZRLE-coded (the subencodings belmetro.client ZrleTiles draws) and deflated, in bands (core TileBands) that
/// are coded here and drawn there on several cores at once.
/// </summary>
internal static class ZrleEncoder
{
    private const int Tile = TileBands.TileSize;

    /// <summary>One band: its rectangles, and their tiles deflated together.</summary>
    public readonly record struct Band(IReadOnlyList<DesktopRect> Rects, byte[] Deflated);

    /// <summary>
    /// The bands for what differs between <paramref name="frame"/> and <paramref name="previous"/>,
    /// or for the whole frame when <paramref name="previous"/> is null or another size. Empty when
    /// nothing changed.
    /// </summary>
    public static Band[] Encode(DesktopFrame frame, DesktopFrame? previous)
    {
        int width = frame.Width, height = frame.Height;
        int tilesWide = (width + Tile - 1) / Tile, tilesTall = (height + Tile - 1) / Tile;
        var whole = previous is null || previous.Width != width || previous.Height != height;
        var dirty = new bool[tilesWide * tilesTall];
        int top = int.MaxValue, bottom = -1;
        for (var ty = 0; ty < tilesTall; ty++)
            for (var tx = 0; tx < tilesWide; tx++)
                if (whole || Changed(frame, previous!, tx * Tile, ty * Tile))
                {
                    dirty[ty * tilesWide + tx] = true;
                    top = Math.Min(top, ty);
                    bottom = ty;
                }
        if (bottom < 0) return [];

        // The changed rows of tiles, split into bands of whole tiles.
        var areaY = top * Tile;
        var areaHeight = Math.Min(height, (bottom + 1) * Tile) - areaY;
        var split = TileBands.Split(areaY, areaHeight, TileBands.CountFor(width, areaHeight));
        var bands = new Band[split.Length];
        Parallel.For(0, split.Length, i =>
        {
            var (y, h) = split[i];
            var rects = new List<DesktopRect>();
            // Each row of tiles gives one rectangle a run of changed tiles.
            for (var rowY = y; rowY < y + h; rowY += Tile)
            {
                var ty = rowY / Tile;
                var rowHeight = Math.Min(Tile, y + h - rowY);
                for (var tx = 0; tx < tilesWide; tx++)
                {
                    if (!dirty[ty * tilesWide + tx]) continue;
                    var first = tx;
                    while (tx + 1 < tilesWide && dirty[ty * tilesWide + tx + 1]) tx++;
                    var x = first * Tile;
                    rects.Add(new DesktopRect(x, rowY, Math.Min(width, (tx + 1) * Tile) - x, rowHeight));
                }
            }
            using var deflated = new MemoryStream();
            using (var zlib = new ZLibStream(deflated, CompressionLevel.Fastest, leaveOpen: true))
            {
                var tile = new TileWriter(zlib);
                foreach (var rect in rects)
                    for (var ty = rect.Y; ty < rect.Bottom; ty += Tile)
                        for (var tx = rect.X; tx < rect.Right; tx += Tile)
                            tile.Write(frame.Pixels, width, tx, ty, Math.Min(Tile, rect.Right - tx), Math.Min(Tile, rect.Bottom - ty));
                tile.Flush();
            }
            bands[i] = new Band(rects, deflated.ToArray());
        });
        return Array.FindAll(bands, band => band.Rects.Count > 0);
    }

    /// <summary>Whether the tile at (x, y) differs; the fourth byte of a pixel is not part of it.</summary>
    private static bool Changed(DesktopFrame frame, DesktopFrame previous, int x, int y)
    {
        var w = Math.Min(Tile, frame.Width - x);
        var h = Math.Min(Tile, frame.Height - y);
        var now = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(frame.Pixels.AsSpan());
        var then = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(previous.Pixels.AsSpan());
        for (var row = y; row < y + h; row++)
        {
            var at = row * frame.Width + x;
            var a = now.Slice(at, w);
            var b = then.Slice(at, w);
            // Whole rows compare at memory speed; only a row that differs is looked at closely.
            if (a.SequenceEqual(b)) continue;
            for (var i = 0; i < w; i++)
                if (((a[i] ^ b[i]) & 0xFFFFFF) != 0) return true;
        }
        return false;
    }

    /// <summary>Writes tiles one after another, each in the subencoding that makes it smallest.</summary>
    private sealed class TileWriter(Stream output)
    {
        private readonly MemoryStream _buffer = new();
        private readonly uint[] _pixels = new uint[Tile * Tile];
        private readonly Dictionary<uint, int> _palette = [];
        private readonly List<uint> _colours = [];

        public void Write(byte[] frame, int frameWidth, int x, int y, int w, int h)
        {
            var count = w * h;
            for (var row = 0; row < h; row++)
                for (var column = 0; column < w; column++)
                {
                    var at = ((y + row) * frameWidth + x + column) * 4;
                    _pixels[row * w + column] = (uint)(frame[at] | frame[at + 1] << 8 | frame[at + 2] << 16);
                }

            // The colours (up to 128: more cannot be a palette) and the runs.
            _palette.Clear();
            _colours.Clear();
            int runs = 0, runBytes = 0, paletteRunBytes = 0;
            for (var i = 0; i < count;)
            {
                var colour = _pixels[i];
                var length = 1;
                while (i + length < count && _pixels[i + length] == colour) length++;
                runs++;
                runBytes += 3 + LengthBytes(length);
                paletteRunBytes += length == 1 ? 1 : 1 + LengthBytes(length);
                if (_colours.Count <= 127 && !_palette.ContainsKey(colour))
                {
                    _palette[colour] = _colours.Count;
                    _colours.Add(colour);
                }
                i += length;
            }

            if (_colours.Count == 1)
            {
                Byte(1);
                Pixel(_colours[0]);
                return;
            }

            var raw = 3 * count;
            var plainRle = runBytes;
            var colours = _colours.Count;
            var bits = colours == 2 ? 1 : colours <= 4 ? 2 : 4;
            var packed = colours <= 16 ? 3 * colours + (w * bits + 7) / 8 * h : int.MaxValue;
            var paletteRle = colours <= 127 ? 3 * colours + paletteRunBytes : int.MaxValue;
            var best = Math.Min(Math.Min(raw, plainRle), Math.Min(packed, paletteRle));

            if (best == packed)
            {
                Byte(colours);
                foreach (var colour in _colours) Pixel(colour);
                for (var row = 0; row < h; row++)
                {
                    int value = 0, used = 0;
                    for (var column = 0; column < w; column++)
                    {
                        value = value << bits | _palette[_pixels[row * w + column]];
                        used += bits;
                        if (used == 8) { Byte(value); value = 0; used = 0; }
                    }
                    // Rows end on a whole byte, the indices from the high bit down.
                    if (used > 0) Byte(value << (8 - used));
                }
            }
            else if (best == paletteRle)
            {
                Byte(128 + colours);
                foreach (var colour in _colours) Pixel(colour);
                for (var i = 0; i < count;)
                {
                    var colour = _pixels[i];
                    var length = 1;
                    while (i + length < count && _pixels[i + length] == colour) length++;
                    if (length == 1) Byte(_palette[colour]);
                    else { Byte(0x80 | _palette[colour]); Length(length); }
                    i += length;
                }
            }
            else if (best == plainRle)
            {
                Byte(128);
                for (var i = 0; i < count;)
                {
                    var colour = _pixels[i];
                    var length = 1;
                    while (i + length < count && _pixels[i + length] == colour) length++;
                    Pixel(colour);
                    Length(length);
                    i += length;
                }
            }
            else
            {
                Byte(0);
                for (var i = 0; i < count; i++) Pixel(_pixels[i]);
            }

            if (_buffer.Length > 1 << 16) Flush();
        }

        public void Flush()
        {
            output.Write(_buffer.GetBuffer(), 0, (int)_buffer.Length);
            _buffer.SetLength(0);
        }

        /// <summary>A run is stored less one, in bytes of 255 and a last one under 255.</summary>
        private static int LengthBytes(int length) => (length - 1) / 255 + 1;

        private void Length(int length)
        {
            length--;
            while (length >= 255) { Byte(255); length -= 255; }
            Byte(length);
        }

        private void Byte(int value) => _buffer.WriteByte((byte)value);

        private void Pixel(uint colour)
        {
            _buffer.WriteByte((byte)colour);
            _buffer.WriteByte((byte)(colour >> 8));
            _buffer.WriteByte((byte)(colour >> 16));
        }
    }
}
