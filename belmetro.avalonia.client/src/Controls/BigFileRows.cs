using System;

namespace belmetro.avalonia.client.Controls;

/// <summary>The bytes of a range when they are all at hand, else null.</summary>
public delegate byte[]? BigFileBytes(long offset, int length);

/// <summary>
/// Row layout of a large file read in byte ranges. A row ends at a line end
/// or at a wrap point on a grid of Step bytes, and is found from its start
/// byte alone, so no index of the whole file is needed.
/// </summary>
public sealed class BigFileRows
{
    private readonly BigFileText _text;

    public BigFileRows(BigFileText text, int maxRowChars)
    {
        _text = text;
        // wrap width in bytes, at least 16, a whole number of code units
        int unit = text.Unit;
        // E.g. maxRowChars 200 in UTF-16 gives (192*2/2)=192, already a multiple of 2; at least 16
        // keeps tiny widths usable.
        Step = Math.Max(16, (maxRowChars - 8) * unit / 2) / unit * unit;
    }

    public BigFileText Text => _text;

    /// <summary>Bytes per wrap window.</summary>
    public int Step { get; }

    /// <summary>Upper bound on the bytes of one row.</summary>
    public int MaxRowBytes => 2 * Step + 4 * Unit;

    private int Unit => _text.Unit;
    private long TextStart => _text.TextStart;

    /// <summary>Rows never split a character either, or a UTF-16 file reads as
    /// garbage.</summary>
    public bool TryRowAt(long start, long size, BigFileBytes read, out BigFileRow row)
    {
        row = default;
        if (start >= size)
        {
            // At or past the end of file the row is empty, marked first only when the file has no
            // text after any BOM.
            row = new BigFileRow(size, size, size, start <= TextStart);
            return true;
        }
        // One Step is read before start so the grid window ending inside this row can be checked
        // for a line end.
        long readStart = Math.Max(TextStart, start - Step);
        long readEnd = Math.Min(size, start + MaxRowBytes + 4L * Unit);
        var bytes = read(readStart, (int)(readEnd - readStart));
        if (bytes == null)
            return false;
        var span = (ReadOnlySpan<byte>)bytes;
        int at = (int)(start - readStart);
        int limit = Math.Min(span.Length, at + MaxRowBytes);
        int nl = NextNewline(span, at, limit);
        // Without a line end inside MaxRowBytes the row ends at that bound, clamped to the file
        // size.
        long end = nl >= 0 ? readStart + nl + Unit : Math.Min(size, start + MaxRowBytes);
        // the row ends at the first grid point after its start whose preceding
        // Step bytes hold no line end
        bool snapped = false;
        // Wrap points sit on a fixed grid from TextStart, so any row start can be recomputed from
        // the start byte alone with no whole-file index.
        for (long point = TextStart + (start - TextStart) / Step * Step + Step; point < end; point += Step)
        {
            int i = (int)(point - readStart);
            // A window holding a line end is not wrapped, so a short line is never cut at a grid
            // point.
            if (i <= span.Length && !HasNewline(span, i - Step, i))
            {
                // The grid point may land inside a character; it is moved to the next character
                // start so rows never split one.
                long b = readStart + _text.CharStart(span, i);
                if (b > start && b < end && b < size)
                {
                    end = b;
                    snapped = true;
                    break;
                }
            }
        }
        long shown = end;
        if (!snapped && nl >= 0)
        {
            shown = readStart + nl;
            // a CRLF line end shows without its carriage return
            if (nl - Unit >= at && _text.IsReturn(span, nl - Unit))
                shown -= Unit;
        }
        // A row shows as first of its line only when it starts the text or follows a line end, not
        // a wrap.
        bool shownFirst = start <= TextStart || _text.IsNewline(span, at - Unit);
        row = new BigFileRow(start, shown, end, shownFirst);
        return true;
    }

    /// <summary>The start of the row that ends at `start`: the later of the
    /// previous line start and the last wrap point before `start`.</summary>
    public bool TryRowBefore(long start, long size, BigFileBytes read, out long before)
    {
        before = TextStart;
        if (start <= TextStart)
            return true;
        // Reading back about three Steps plus a margin covers a whole previous row, whose length
        // is bounded by MaxRowBytes.
        long readStart = Math.Max(TextStart, start - 3L * Step - 8L * Unit);
        // Aligns the read to the code-unit grid so UTF-16 units are not read off by one byte.
        readStart -= (readStart - TextStart) % Unit;
        long readEnd = Math.Min(size, start + 4L * Unit);
        var bytes = read(readStart, (int)(readEnd - readStart));
        if (bytes == null)
            return false;
        var span = (ReadOnlySpan<byte>)bytes;
        int at = (int)(start - readStart);
        long best = TextStart;
        int floor = Math.Max(0, at - MaxRowBytes - Unit);
        // Starts two units back so the line end closing the previous row, just before start, is
        // skipped.
        for (int i = at - 2 * Unit; i >= floor; i -= Unit)
        {
            if (_text.IsNewline(span, i))
            {
                best = Math.Max(best, readStart + i + Unit);
                break;
            }
        }
        long first = Math.Max(TextStart + Step, readStart + Step);
        // First grid point at or after `first`, rounded up; points before the read window have no
        // bytes to check.
        for (long point = TextStart + (first - TextStart + Step - 1) / Step * Step; point < start; point += Step)
        {
            int i = (int)(point - readStart);
            if (i <= span.Length && !HasNewline(span, i - Step, i))
            {
                long b = readStart + _text.CharStart(span, i);
                if (b < start && b < size)
                    best = Math.Max(best, b);
            }
        }
        before = best;
        return true;
    }

    /// <summary>The start of the row holding the byte at `offset`.</summary>
    public bool TryRowHolding(long offset, long size, BigFileBytes read, out long start)
    {
        // Clamped into the text and onto the last code unit, so offsets beyond the file resolve to
        // the final row.
        long top = Math.Clamp(offset, TextStart, Math.Max(TextStart, size - Unit));
        top -= (top - TextStart) % Unit;
        if (top <= TextStart)
        {
            start = TextStart;
            return true;
        }
        // Searching back from one unit past `top` makes a row that starts exactly at `top` the
        // answer.
        return TryRowBefore(top + Unit, size, read, out start);
    }

    /// <summary>First line end at or after `from`, scanning code unit by code
    /// unit.</summary>
    private int NextNewline(ReadOnlySpan<byte> span, int from, int limit)
    {
        if (Unit == 1)
        {
            int rel = span.Slice(from, limit - from).IndexOf((byte)0x0A);
            return rel >= 0 ? from + rel : -1;
        }
        for (int i = from; i < limit; i += 2)
        {
            if (_text.IsNewline(span, i))
                return i;
        }
        return -1;
    }

    private bool HasNewline(ReadOnlySpan<byte> span, int from, int to)
    {
        from = Math.Max(0, from);
        to = Math.Min(span.Length, to);
        if (from >= to)
            return false;
        if (Unit == 1)
        {
            return span.Slice(from, to - from).IndexOf((byte)0x0A) >= 0;
        }
        for (int i = from; i < to; i += 2)
        {
            if (_text.IsNewline(span, i))
                return true;
        }
        return false;
    }
}

/// <summary>
/// The decoded text of a row, and for every char the byte it starts at.
/// </summary>
public sealed class BigFileRowText
{
    public BigFileRowText(string text, int[] byteOf)
    {
        Text = text;
        ByteOf = byteOf;
    }

    /// <summary>Glyphs of the row.</summary>
    public string Text { get; }

    /// <summary>Byte each char begins at; one extra entry closes the row.</summary>
    public int[] ByteOf { get; }

    /// <summary>The char covering a byte offset, snapped up at a glyph wider
    /// than its own bytes.</summary>
    public int CharAt(int offset)
    {
        int i = Array.BinarySearch(ByteOf, offset);
        // An offset inside a multi-byte char maps to the next char start, capped at the row
        // length.
        return i >= 0 ? i : Math.Min(~i, Text.Length);
    }
}
