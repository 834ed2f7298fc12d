/*
 * Scans a byte range of a large file through a caller-supplied read callback, one window of at
 * most 1 MiB at a time, in one of three ways: counting newlines or locating the start of the Nth
 * line, finding non-overlapping occurrences of one byte pattern, or keeping lines whose contents
 * satisfy a set of include and exclude patterns. ScanAsync clips the request to the file, aligns
 * it for UTF-16 and hands it to a per-request Scan object that holds the case-folded patterns.
 * ScanAsync itself does not validate patterns; Check holds those rules. Filter results put the
 * state of an unfinished line in Carry, and a later request that passes it back continues that
 * line.
 */
using belmetro.server.FileServer.CommunicationObjects;

namespace belmetro.server.FileServer;

public static class BigFileScanner
{
    /// <summary>
    /// Window size, 1 MiB; it is even, so successive UTF-16 windows keep the alignment of the
    /// first.
    /// </summary>
    public const int BlockBytes = 1 << 20;
    public const int MaxPatternBytes = 1024;
    public const int MaxPatterns = 16;
    /// <summary>
    /// UTF-16 line feed in each byte order; NextNewline accepts a hit only at an even offset.
    /// </summary>
    private static readonly byte[] LittleEndianNewline = { 10, 0 };
    private static readonly byte[] BigEndianNewline = { 0, 10 };

    public static async Task<BigScanResult> ScanAsync(BigScanRequest request, long size,
        Func<long, int, CancellationToken, Task<byte[]>> read, CancellationToken cancellationToken = default)
    {
        BigScanResult result;
        // Bytes per code unit: 2 for either UTF-16 kind, otherwise 1.
        int unit = request.Text is BigTextKind.Utf16Le or BigTextKind.Utf16Be ? 2 : 1;
        // Nothing before TextStart is scanned, and the parity test below is taken relative to it.
        // Example: Offset 5, TextStart 2, UTF-16: start is 5, 5 - 2 is odd, so the scan begins at
        // 6.
        long start = Math.Max(request.Offset, request.TextStart);

        /* A code unit never straddles a window boundary: alignment is a kind
         * property, so every window start is a safe decode point. */
        if (unit == 2 && ((start - request.TextStart) & 1) != 0) start++;
        // A negative Length counts as zero, and the range is cut at the file size.
        long end = Math.Min(size, request.Offset + Math.Max(0, request.Length));
        // ScannedTo defaults to the range end; each scan kind overwrites it, and an unrecognised
        // Kind returns with this default and no matches.
        result = new BigScanResult { RoundtripReference = request.RoundtripReference, ScannedTo = Math.Max(start, end), Size = size };

        // Empty range: nothing is read and the incoming Carry is echoed, so a filter can still
        // continue from it.
        if (start >= end)
        {
            result.ScannedTo = Math.Max(start, Math.Min(end, size));
            result.Carry = request.Carry;
            return result;
        }

        Scan scan = new(request, unit);
        switch (request.Kind)
        {
            case BigScanKind.Lines:
                await scan.LinesAsync(start, end, read, result, cancellationToken).ConfigureAwait(false);
                break;
            case BigScanKind.Search:
                await scan.SearchAsync(start, end, size, read, result, cancellationToken).ConfigureAwait(false);
                break;
            case BigScanKind.Filter:
                await scan.FilterAsync(start, end, read, result, cancellationToken).ConfigureAwait(false);
                break;
        }

        return result;
    }

    /// <summary>Says why a request is malformed, or null. The server asks before
    /// sending anything, so a bad request gets an answer rather than a dropped
    /// transfer.</summary>
    public static string Check(BigScanRequest request)
    {
        // Line scans take no patterns, so nothing else is checked for them.
        if (request.Kind == BigScanKind.Lines) return null;

        if (request.Patterns.Count == 0 || request.Patterns.Count > MaxPatterns)
            return $"A scan takes 1 to {MaxPatterns} patterns";
        if (request.Kind == BigScanKind.Search && request.Patterns.Count != 1)
            return "A search takes one pattern";

        foreach (BigScanPattern pattern in request.Patterns)
        {
            int length = pattern.Bytes?.Length ?? 0;
            if (length == 0 || length > MaxPatternBytes)
                return $"A pattern is 1 to {MaxPatternBytes} bytes";
            // An odd length would leave half a code unit.
            if (request.Text is BigTextKind.Utf16Le or BigTextKind.Utf16Be && (length & 1) != 0)
                return "A UTF-16 pattern is whole code units";
        }

        return null;
    }

    private sealed class Scan
    {
        private readonly BigScanRequest _request;
        private readonly int _unit;
        private readonly bool _bigEndian;
        private readonly bool _ignoreCase;
        private readonly byte[][] _patterns;
        private readonly int _max;

        public Scan(BigScanRequest request, int unit)
        {
            _request = request;
            _unit = unit;
            _bigEndian = request.Text == BigTextKind.Utf16Be;
            _ignoreCase = request.IgnoreCase;
            // Zero or negative MaxResults means no limit.
            _max = request.MaxResults <= 0 ? int.MaxValue : request.MaxResults;
            _patterns = new byte[request.Patterns.Count][];
            for (int i = 0; i < _patterns.Length; i++)
            {
                // Patterns are copied before folding, so the request's arrays are not changed; a
                // null pattern becomes empty, which Find never matches.
                byte[] bytes = (byte[])(request.Patterns[i].Bytes ?? Array.Empty<byte>()).Clone();
                if (_ignoreCase) Fold(bytes);
                _patterns[i] = bytes;
            }
        }

        public async Task LinesAsync(long start, long end,
            Func<long, int, CancellationToken, Task<byte[]>> read, BigScanResult result,
            CancellationToken cancellationToken)
        {
            // Counts only newlines inside this call's range, so FindLine is relative to start, not
            // to the file.
            long newlines = 0;

            for (long at = start; at < end;)
            {
                byte[] window = await ReadAsync(read, at, (int)Math.Min(BlockBytes, end - at), cancellationToken).ConfigureAwait(false);
                // An empty read ends the loop early; ScannedTo is still set to end below.
                if (window.Length == 0) break;

                ReadOnlySpan<byte> span = window;

                // The counting shortcut applies only to single-byte text with no target line;
                // UTF-16 needs aligned matching through NextNewline.
                if (_request.FindLine <= 0 && _unit == 1)
                {
                    /* Plain counting is the common case, and Count vectorises. */
                    newlines += span.Count((byte)10);
                    at += window.Length;
                    continue;
                }

                int next = NextNewline(span, 0);
                while (next >= 0)
                {
                    newlines++;

                    // Example: FindLine 3, unit 1, window at 0 with newlines at 10, 20 and 30: the
                    // third sets FoundLineStart and ScannedTo to 31, the first byte of the line
                    // after it.
                    if (_request.FindLine > 0 && newlines == _request.FindLine)
                    {
                        result.Newlines = newlines;
                        result.LineFound = true;
                        result.ScannedTo = result.FoundLineStart = at + next + _unit;
                        return;
                    }

                    // Resuming one unit past the newline keeps UTF-16 searches aligned.
                    next = NextNewline(span, next + _unit);
                }

                at += window.Length;
            }

            result.Newlines = newlines;
            result.ScannedTo = end;
        }

        public async Task SearchAsync(long start, long end, long size,
            Func<long, int, CancellationToken, Task<byte[]>> read, BigScanResult result,
            CancellationToken cancellationToken)
        {
            byte[] pattern = _patterns[0];
            // next is the first byte after the last match; matches never overlap, so searching
            // "aa" in "aaaa" gives 0 and 2.
            long next = start;

            for (long at = start; at < end;)
            {
                int length = (int)Math.Min(BlockBytes, end - at);

                /* PatternLength-1 bytes past the end, so an occurrence starting
                 * inside the range but ending past `end` is still found. */
                int extra = (int)Math.Min(pattern.Length - 1, size - at - length);
                byte[] window = await ReadAsync(read, at, length + Math.Max(0, extra), cancellationToken).ConfigureAwait(false);
                if (window.Length == 0) break;

                ReadOnlySpan<byte> span = window;
                // Only bytes below ownLength belong to this window; the rest is lookahead for
                // matches that run past it.
                int ownLength = Math.Min(length, window.Length);

                /* An occurrence is reported exactly once, by the window holding
                 * its first byte. */
                int from = (int)Math.Max(0, next - at);
                // from skips bytes already covered by a match that started in the previous window.
                // Example: 3-byte pattern matched at 1 MiB - 1 in the first window: next is 1 MiB
                // + 2, so the second window starts searching at 2.
                while (from < ownLength)
                {
                    int index = Find(span.Slice(0, Math.Min(window.Length, ownLength + pattern.Length - 1)), from, pattern);
                    // A hit starting in the lookahead belongs to the next window and is left for
                    // it.
                    if (index < 0 || index >= ownLength) break;

                    result.Starts.Add(at + index);
                    from = index + pattern.Length;
                    next = at + index + pattern.Length;

                    if (result.Starts.Count >= _max)
                    {
                        // At the limit, ScannedTo is the position after the last match, capped at
                        // end.
                        result.ScannedTo = Math.Min(end, next);
                        return;
                    }
                }

                at += ownLength;
            }

            result.ScannedTo = end;
        }

        public async Task FilterAsync(long start, long end,
            Func<long, int, CancellationToken, Task<byte[]>> read, BigScanResult result,
            CancellationToken cancellationToken)
        {
            // Without Carry this is a fresh start: line number 0, nothing found, no tail.
            BigScanCarry carry = _request.Carry ?? new BigScanCarry { LineStart = start };
            // found has bit i set once pattern i has been seen in the current line.
            uint found = carry.Found;
            long line = carry.Line;
            long lineStart = carry.LineStart;

            /* A pattern can begin before the window and end inside it: carry the
             * last bytes of the line already read. */
            int keep = 0;
            foreach (byte[] pattern in _patterns) keep = Math.Max(keep, pattern.Length - 1);
            // For UTF-16, keep is rounded down to whole units: a 6-byte pattern keeps 4 bytes,
            // enough because a split at a unit boundary leaves at most 4 bytes before it.
            keep &= _unit == 2 ? ~1 : ~0;
            byte[] tail = carry.Tail ?? Array.Empty<byte>();

            // Mask with one bit per pattern; once found equals it, the rest of the line is not
            // searched. Check allows at most 16 patterns.
            uint all = _patterns.Length >= 32 ? uint.MaxValue : (1u << _patterns.Length) - 1;
            long newlines = 0;

            for (long at = start; at < end;)
            {
                byte[] window = await ReadAsync(read, at, (int)Math.Min(BlockBytes, end - at), cancellationToken).ConfigureAwait(false);
                if (window.Length == 0) break;

                ReadOnlySpan<byte> span = window;
                int pos = 0;

                while (pos < span.Length)
                {
                    int newline = NextNewline(span, pos);
                    // Each piece is the part of the current line inside this window, without its
                    // newline.
                    int stop = newline < 0 ? span.Length : newline;
                    ReadOnlySpan<byte> piece = span.Slice(pos, stop - pos);

                    if (found != all)
                    {
                        /* The carried tail joined to the start of this piece
                         * catches a pattern split across windows. */
                        if (tail.Length > 0 && piece.Length > 0)
                        {
                            // Only the first keep bytes of the piece are needed to complete a
                            // pattern that began in the tail.
                            int take = Math.Min(piece.Length, keep);
                            byte[] joined = new byte[tail.Length + take];
                            tail.CopyTo(joined, 0);
                            piece.Slice(0, take).CopyTo(joined.AsSpan(tail.Length));
                            // Passing found skips patterns already seen in this line.
                            found |= Contains(joined, found);
                        }

                        found |= Contains(piece, found);
                    }

                    if (newline < 0)
                    {
                        /* The line runs on into the next window. */
                        tail = Tail(tail, piece, keep);
                        break;
                    }

                    // A line is output only once its newline has been read; a final line without
                    // one stays in the Carry.
                    if (Matches(found))
                    {
                        result.Starts.Add(lineStart);
                        // Ends holds the offset of the newline itself.
                        result.Ends.Add(at + newline);
                        result.Lines.Add(line);
                    }

                    newlines++;
                    line++;
                    lineStart = at + newline + _unit;
                    found = 0;
                    tail = Array.Empty<byte>();
                    pos = newline + _unit;

                    // Stopping right after a whole line means the Carry needs only the next line's
                    // start and number.
                    if (result.Starts.Count >= _max)
                    {
                        result.ScannedTo = lineStart;
                        result.Newlines = newlines;
                        result.Carry = new BigScanCarry { LineStart = lineStart, Line = line };
                        return;
                    }
                }

                at += window.Length;
            }

            result.ScannedTo = end;
            result.Newlines = newlines;
            // Carry holds the partial last line, so a request that passes it back continues that
            // line's matching.
            result.Carry = new BigScanCarry { LineStart = lineStart, Line = line, Found = found, Tail = tail };
        }

        /// <summary>True when the line's trail says it belongs in the output.</summary>
        public bool Matches(uint found)
        {
            for (int i = 0; i < _patterns.Length; i++)
            {
                bool matched = (found >> i & 1) != 0;
                // Include patterns must have matched and exclude patterns must not. Example: A
                // include, B exclude, found 0b01: A matched and B did not, so the line is kept.
                if (matched == _request.Patterns[i].Exclude) return false;
            }
            return true;
        }

        private uint Contains(ReadOnlySpan<byte> span, uint already)
        {
            uint found = 0;
            for (int i = 0; i < _patterns.Length; i++)
            {
                // Returns only newly found bits; callers OR them into their mask.
                if ((already >> i & 1) == 0 && Find(span, 0, _patterns[i]) >= 0) found |= 1u << i;
            }

            return found;
        }

        /// <summary>
        /// Keeps the last keep bytes of the line so far, topping up from the previous tail when
        /// this piece is shorter than keep.
        /// </summary>
        private static byte[] Tail(byte[] before, ReadOnlySpan<byte> piece, int keep)
        {
            if (keep == 0) return Array.Empty<byte>();
            if (piece.Length >= keep) return piece.Slice(piece.Length - keep).ToArray();

            int fromBefore = Math.Min(before.Length, keep - piece.Length);
            byte[] tail = new byte[fromBefore + piece.Length];
            before.AsSpan(before.Length - fromBefore).CopyTo(tail);
            piece.CopyTo(tail.AsSpan(fromBefore));
            return tail;
        }

        private int NextNewline(ReadOnlySpan<byte> span, int from)
        {
            if (_unit == 1)
            {
                int at = span.Slice(from).IndexOf((byte)10);
                return at < 0 ? -1 : from + at;
            }

            ReadOnlySpan<byte> newline = _bigEndian ? BigEndianNewline : LittleEndianNewline;
            // Rounds from up to even, so only whole-unit positions are tried.
            int start = from + (from & 1);

            while (start < span.Length)
            {
                int at = span.Slice(start).IndexOf(newline);
                if (at < 0) return -1;

                int absolute = start + at;
                // An odd hit straddles two units, e.g. little-endian bytes 41 0A 00 42 match at 1;
                // the search resumes one byte later.
                if ((absolute & 1) == 0) return absolute;

                start = absolute + 1;
            }

            return -1;
        }

        private int Find(ReadOnlySpan<byte> span, int from, byte[] pattern)
        {
            if (pattern.Length == 0 || span.Length - from < pattern.Length) return -1;

            /* Search for the first byte; IndexOf vectorises and each candidate
             * is then compared in full. */
            int anchor = _unit == 2 && _bigEndian ? 1 : 0;
            byte first = pattern[anchor];
            // Patterns were folded to lower case, so a lowercase anchor is searched for in both
            // cases.
            byte folded = _ignoreCase && first is >= (byte)'a' and <= (byte)'z'
                ? (byte)(first - 32)
                : first;

            // last is the final index where the whole pattern still fits.
            int last = span.Length - pattern.Length;

            for (int i = from; i <= last;)
            {
                int begin = i + anchor;
                // rest begins anchor bytes after i, so i + at is the candidate's start.
                ReadOnlySpan<byte> rest = span.Slice(begin, last + anchor + 1 - begin);
                int at = folded == first ? rest.IndexOf(first) : rest.IndexOfAny(first, folded);
                if (at < 0) return -1;

                int found = i + at;
                // UTF-16 candidates must start on an even byte.
                if (_unit == 1 || (found & 1) == 0)
                {
                    if (Same(span.Slice(found, pattern.Length), pattern)) return found;
                }

                i = found + 1;
            }

            return -1;
        }

        /// <summary>One byte matches itself or its other case; a code unit either
        /// is equal, or is an ASCII unit whose low byte folds.</summary>
        private bool Same(ReadOnlySpan<byte> text, ReadOnlySpan<byte> pattern)
        {
            // The pattern side is already folded; only the text is folded here.
            if (!_ignoreCase) return text.SequenceEqual(pattern);
            if (_unit == 1)
            {
                for (int i = 0; i < pattern.Length; i++)
                {
                    if (FoldByte(text[i]) != pattern[i]) return false;
                }
                return true;
            }

            for (int i = 0; i < pattern.Length; i += 2)
            {
                byte a, b;
                if (_bigEndian)
                {
                    a = text[i];
                    b = text[i + 1];
                }
                else
                {
                    b = text[i];
                    a = text[i + 1];
                }

                byte pa, pb;
                if (_bigEndian)
                {
                    pa = pattern[i];
                    pb = pattern[i + 1];
                }
                else
                {
                    pb = pattern[i];
                    pa = pattern[i + 1];
                }

                // High bytes must be equal; the low byte is folded only when the high byte is
                // zero, so only ASCII letters match regardless of case.
                if (a != pa || (a == 0 ? FoldByte(b) : b) != pb) return false;
            }

            return true;
        }

        /// <summary>Folds once, at the start, so the comparison is byte for byte.</summary>
        private void Fold(byte[] pattern)
        {
            if (_unit == 1)
            {
                for (int i = 0; i < pattern.Length; i++) pattern[i] = FoldByte(pattern[i]);
                return;
            }

            // Mirrors Same: only the low byte of a unit whose high byte is zero is folded.
            for (int i = 0; i + 1 < pattern.Length; i += 2)
            {
                int a = _bigEndian ? i : i + 1, b = _bigEndian ? i + 1 : i;
                if (pattern[a] == 0) pattern[b] = FoldByte(pattern[b]);
            }
        }

        private static byte FoldByte(byte value)
        {
            // Only ASCII A to Z are lowered.
            return value is >= (byte)'A' and <= (byte)'Z' ? (byte)(value + 32) : value;
        }

        private static async Task<byte[]> ReadAsync(Func<long, int, CancellationToken, Task<byte[]>> read,
            long at, int length, CancellationToken cancellationToken)
        {
            // Cancellation is checked before every window; a zero length returns empty without
            // calling read.
            cancellationToken.ThrowIfCancellationRequested();
            return length <= 0 ? Array.Empty<byte>() : await read(at, length, cancellationToken).ConfigureAwait(false);
        }
    }
}
