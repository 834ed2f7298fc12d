using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using belmetro.server.FileServer;
using belmetro.server.FileServer.CommunicationObjects;

namespace belmetro.avalonia.client.Controls;

/// <summary>
/// A file too large to be in the editor: bytes are read on demand and drawn as they arrive, the
/// file's text is recognized, its lines numbered, searches and filters run as the peer scans. It
/// never holds more than the blocks on screen and the worker's few buffers, not the file.
///
/// Everything mutable is touched from the UI thread.
/// </summary>
public sealed class BigFileDocument
{
    /// How much of the file the worker reads to measure and match in one turn, and the stride of
    /// the line index: later lines are numbered from the nearest entry plus at most this much.
    public const long ScanBytes = 64L << 20;

    /// A search keeps at most this many matches; past it the count stops and says it has.
    public const int MaxMatches = 1_000_000;

    /// A filter keeps at most this many rows, and says so past it.
    public const int MaxFilterRows = 1_000_000;

    /// The most Copy takes at once, whatever is selected.
    public const int MaxCopyBytes = 16 << 20;

    readonly IEditFileSource _source;
    readonly IBigFileScanner _scanner;
    readonly SynchronizationContext? _context;
    int _generation;
    long _indexStep;
    TaskCompletionSource _grown = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly List<long> _indexOffsets = new();
    readonly List<long> _indexLines = new();

    BigFileDocument(IEditFileSource source, IBigFileScanner scanner, BigFileText text, EditFileStat stat, int maxRowChars)
    {
        _source = source;
        _scanner = scanner;
        // Where the starter was: every event below calls back into the window, which belongs
        // to its UI thread.
        _context = SynchronizationContext.Current;
        Text = text;
        Rows = new BigFileRows(text, maxRowChars);
        Blocks = new BigFileBlocks(source, stat.Size, stat.Modified, 128);
        Blocks.Arrived += () => Post(() => Updated?.Invoke());
        Blocks.Changed += (size, modified) => Post(() => OnChange(size, modified));
        Blocks.Failed += reason => Post(() => Notice?.Invoke("Could not read the file: " + reason));
        StartIndex();
    }

    /// <summary>
    /// The file, or null and why: its first 64 KB are read, and for a larger file its middle and
    /// end too; the file is refused when any of them looks binary.
    /// </summary>
    public static async Task<(BigFileDocument? Document, string? Why)> OpenAsync(
        IEditFileSource source, IBigFileScanner scanner, EditFileStat stat, int maxRowChars = EditorLimits.BigFileRowChars, CancellationToken cancellationToken = default)
    {
        var head = await source.ReadAsync(0, (int)Math.Min(64 << 10, stat.Size), cancellationToken).ConfigureAwait(true);
        var text = BigFileText.Detect(head.Content);
        var samples = new List<byte[]> { head.Content[(int)Math.Min(text.TextStart, head.Content.Length)..] };
        // Below three samples' worth the head already covers most of the file, so the middle and
        // end are sampled only for a larger file.
        if (stat.Size > 3 * (64L << 10))
        {
            foreach (var place in new[] { stat.Size / 2, stat.Size - (64L << 10) })
            {
                // Samples are taken on a whole code unit counted from TextStart, so a multi-byte
                // encoding is not read from its middle. For example, with Unit 2 and TextStart 2,
                // place 101 moves back to 100.
                var at = place - (place - text.TextStart) % text.Unit;
                samples.Add((await source.ReadAsync(at, 64 << 10, cancellationToken).ConfigureAwait(true)).Content);
            }
        }
        foreach (var sample in samples)
        {
            if (text.LooksBinary(sample))
                return (null, "it holds zero bytes or many control characters, as binary files do");
        }
        // The size and time are taken from the read, not from the earlier stat, so the blocks
        // start from the file as it was when read.
        return (new BigFileDocument(source, scanner, text, stat with { Size = head.Size, Modified = head.Modified }, maxRowChars), null);
    }

    public BigFileText Text { get; }
    public BigFileRows Rows { get; }
    public BigFileBlocks Blocks { get; }

    public long Size => Blocks.Size;
    public long TextStart => Text.TextStart;

    /// <summary>Something changed to draw: size grew, a search found more, matching unknown grew.</summary>
    public event Action? Updated;

    /// <summary>One line saying what went wrong: reading failed, scanning failed, the file moved.</summary>
    public event Action<string>? Notice;

    /// <summary>The file was truncated or rewritten; caches of positions are stale.</summary>
    public event Action? Restarted;

    /// <summary>Blocks were added rather than replaced; scroll positions in bytes still mean the same place.</summary>
    public event Action? Grown;

    void Post(Action action)
    {
        // When no context was captured, or when already on it, the action runs at once. Otherwise
        // it is queued, so handlers always run on the starter's thread.
        if (_context == null || SynchronizationContext.Current == _context) action();
        else _context.Post(_ => action(), null);
    }

    /// <summary>The arrived row at start, or false when its bytes have not.</summary>
    public bool TryRow(long start, out BigFileRow row) => Rows.TryRowAt(start, Size, Blocks.TryRead, out row);

    /// <summary>Where the row before the one at start begins, or false when its bytes have not.</summary>
    public bool TryRowBefore(long start, out long before) => Rows.TryRowBefore(start, Size, Blocks.TryRead, out before);

    /// <summary>Where the row holding offset begins, or false when its bytes have not arrived.</summary>
    public bool TryRowHolding(long offset, out long start) => Rows.TryRowHolding(offset, Size, Blocks.TryRead, out start);

    /// <summary>The row drawn: what is on screen, undecodable text already turned to markers.</summary>
    public BigFileRowText? TryRowText(BigFileRow row) =>
        Blocks.TryRead(row.Start, (int)(row.ContentEnd - row.Start)) is { } bytes ? Text.DecodeRow(bytes) : null;

    /// <summary>The row at start, waiting for the window onto it. A file that stays unreadable there ends.</summary>
    public async Task<BigFileRow> RowAsync(long start, CancellationToken cancellationToken = default)
    {
        for (var attempt = 0; ; attempt++)
        {
            if (TryRow(start, out var row)) return row;
            // More than one block can fail to be one row: a row wider than the window.
            await Blocks.ReadAsync(start - Rows.Step, 3 * Rows.Step + 32, cancellationToken);
            // The check comes after the read, so the sixth failed read throws. Cancellation comes
            // through ReadAsync's own token.
            if (attempt > 4) throw new EditSourceException("The file could not be read there");
        }
    }

    public async Task<long> RowBeforeAsync(long start, CancellationToken cancellationToken = default)
    {
        for (var attempt = 0; ; attempt++)
        {
            if (TryRowBefore(start, out var before)) return before;
            await Blocks.ReadAsync(start - (3 * Rows.Step + 32), 3 * Rows.Step + 64, cancellationToken);
            if (attempt > 4) throw new EditSourceException("The file could not be read there");
        }
    }

    public async Task<long> RowHoldingAsync(long offset, CancellationToken cancellationToken = default)
    {
        for (var attempt = 0; ; attempt++)
        {
            if (TryRowHolding(offset, out var start)) return start;
            // The offset is clamped into the text, so a read that begins before the file is not
            // asked for an offset past its end.
            var at = Math.Clamp(offset, TextStart, Math.Max(TextStart, Size - 1));
            await Blocks.ReadAsync(at - (3 * Rows.Step + 32), 3 * Rows.Step + 64, cancellationToken);
            if (attempt > 4) throw new EditSourceException("The file could not be read there");
        }
    }

    /// <summary>The text between two offsets to copy: read fully, because any of it may be gone.</summary>
    public async Task<string> TextAsync(long from, long to, CancellationToken cancellationToken = default)
    {
        from = Math.Max(from, TextStart);
        to = Math.Min(to, Size);
        if (to <= from) return string.Empty;
        if (to - from > MaxCopyBytes)
            throw new EditSourceException($"Too much to copy: {EditorLimits.Size(to - from)} is selected, and up to {EditorLimits.Size(MaxCopyBytes)} is copied");
        var bytes = new byte[to - from];
        var got = 0;
        while (got < bytes.Length)
        {
            var chunk = await _source.ReadAsync(from + got, Math.Min(EditFileSources.RangeBytes, bytes.Length - got), cancellationToken);
            // A read that returns nothing means the file ended early, for example when it was
            // truncated. The text copied is then only what was read.
            if (chunk.Content.Length == 0) break;
            chunk.Content.CopyTo(bytes, got);
            got += chunk.Content.Length;
        }
        // The full array is used when complete, so a second copy is avoided.
        return Text.Decode(got == bytes.Length ? bytes : bytes[..got]);
    }

    #region Lines

    /// <summary>Bytes measured for the line index, one stride of the index per worker turn.</summary>
    public long IndexedTo { get; private set; }
    public bool IndexComplete => IndexedTo >= Size;

    /// <summary>Lines counted so far. Not the file's: a line is numbered only past its newline.</summary>
    public long IndexedLines => _indexLines.Count == 0 ? 0 : _indexLines[^1];

    /// <summary>The file's final count once whole, the width its numbers are drawn at.</summary>
    public long? LineCount => !IndexComplete ? null
        : Size <= TextStart ? 0
        : IndexedLines + (Blocks.TryRead(Size - Text.Unit, Text.Unit) is { } end && Text.IsNewline(end, 0) ? 0 : 1);

    void StartIndex()
    {
        _indexOffsets.Clear();
        _indexLines.Clear();
        _indexOffsets.Add(TextStart);
        _indexLines.Add(0);
        IndexedTo = TextStart;
        // At most some 32768 entries: a larger file takes longer strides.
        _indexStep = Math.Max(BigFileDocument.ScanBytes, Size / 32768);
        _ = IndexAsync(_generation);
    }

    /// <summary>Counts the file's newlines stride by stride, following it as it grows.</summary>
    async Task IndexAsync(int generation)
    {
        try
        {
            while (generation == _generation)
            {
                var sizeWas = Size;
                if (IndexedTo >= sizeWas)
                {
                    // Without a cancellation token the count never stops on its own; only a
                    // changed generation from Close or Restart ends the wait, because both bump
                    // the generation and complete the pending grown task.
                    await WaitToGrowAsync(sizeWas, generation, CancellationToken.None);
                    continue;
                }
                var result = await _scanner.ScanAsync(Request(BigScanKind.Lines, IndexedTo, Math.Min(_indexStep, sizeWas - IndexedTo)), CancellationToken.None);
                // Close or Restart may have run during the scan; its result is about bytes that
                // may no longer be there and must not enter the new index.
                if (generation != _generation) return;
                // A turn that did not move on ends the count.
                if (result.ScannedTo <= IndexedTo) return;
                IndexedTo = result.ScannedTo;
                // Entries stay in step: offsets and line counts grow together, both sorted
                // ascending, which the binary searches in LineOfAsync and LineStartAsync rely on.
                _indexOffsets.Add(IndexedTo);
                _indexLines.Add(_indexLines[^1] + result.Newlines);
                Updated?.Invoke();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            if (generation == _generation) Notice?.Invoke("Line numbers stopped: " + ex.Message);
        }
    }

    /// <summary>The number of newlines before offset, or null when the index has not measured that
    /// far or the measuring stopped before reaching it.</summary>
    public async Task<long?> LineOfAsync(long offset, CancellationToken cancellationToken = default)
    {
        if (offset <= TextStart) return 0;
        var generation = _generation;
        var index = _indexOffsets.BinarySearch(offset);
        // With no exact hit, the complement of the result minus one is the last entry before
        // offset. The first entry is TextStart and offset is past it here, so the index is never
        // negative.
        index = index >= 0 ? index : ~index - 1;
        var from = _indexOffsets[index];
        // More than two strides past the nearest entry is too far to count for one number.
        if (offset - from > 2 * _indexStep) return null;
        var count = _indexLines[index];
        while (from < offset)
        {
            var result = await _scanner.ScanAsync(Request(BigScanKind.Lines, from, offset - from), cancellationToken);
            // A turn that did not advance would loop forever, so it gives null like a count that
            // was cut short.
            if (generation != _generation || result.ScannedTo <= from) return null;
            count += result.Newlines;
            from = result.ScannedTo;
        }
        return count;
    }

    /// <summary>The offset where line number line begins, or null when neither the index nor a
    /// stretch of at most twice its stride holds it.</summary>
    public async Task<long?> LineStartAsync(long line, CancellationToken cancellationToken = default)
    {
        if (line <= 0) return TextStart;
        var generation = _generation;
        // The index entry whose line count reaches this line, nearest first.
        var low = 0;
        var high = _indexLines.Count;
        while (low < high)
        {
            var middle = (low + high) / 2;
            if (_indexLines[middle] < line) low = middle + 1;
            else high = middle;
        }
        var index = Math.Max(0, low - 1);
        var from = _indexOffsets[index];
        // Past the last entry, the scan goes at most two strides beyond it, and never past the end
        // of the file.
        var limit = index + 1 < _indexOffsets.Count ? _indexOffsets[index + 1] : Math.Min(Size, from + 2 * _indexStep);
        var remaining = line - _indexLines[index];
        while (from < limit)
        {
            var request = Request(BigScanKind.Lines, from, limit - from);
            // The remaining count is relative to from. It is lowered after each turn, so the
            // worker looks for the nth newline within its own stretch.
            request.FindLine = remaining;
            var result = await _scanner.ScanAsync(request, cancellationToken);
            if (generation != _generation) return null;
            if (result.LineFound) return result.FoundLineStart;
            if (result.ScannedTo <= from) break;
            remaining -= result.Newlines;
            from = result.ScannedTo;
        }
        return null;
    }

    #endregion

    #region Search

    public BigFileSearch? Search { get; private set; }

    /// <summary>
    /// Starts a search for pattern: the whole file is read in chunks - one round trip each -,
    /// matched by the worker, and the matches arrive as they are found. A search drawn is the one
    /// running; starting another replaces it.
    /// </summary>
    public string? StartSearch(string pattern, bool matchCase)
    {
        CancelSearch();
        // The field is cleared before the old search's task runs on, so that task sees it is
        // replaced and stops.
        Search = null;
        var bytes = Text.Encode(pattern);
        if (bytes == null)
            return pattern.Length == 0 ? "Nothing to search for" : $"\"{pattern}\" cannot be in a {Text.Name} file";
        if (bytes.Length > BigFileScanner.MaxPatternBytes)
            return "Too long to search for: up to 1024 bytes";
        var search = new BigFileSearch(pattern, matchCase, bytes) { Running = true, ScannedTo = TextStart };
        Search = search;
        _ = SearchAsync(search, _generation);
        Updated?.Invoke();
        return null;
    }

    public void CancelSearch()
    {
        if (Search == null) return;
        Search.Cancel.Cancel();
        Search.Running = false;
        Search.Signal();
        Updated?.Invoke();
    }

    public void ClearSearch()
    {
        CancelSearch();
        Search = null;
        Updated?.Invoke();
    }

    async Task SearchAsync(BigFileSearch search, int generation)
    {
        var token = search.Cancel.Token;
        var at = TextStart;
        try
        {
            // The loop runs on while the search is still this one: StartSearch or ClearSearch
            // replacing it ends the loop as well as the token.
            while (!token.IsCancellationRequested && generation == _generation && Search == search)
            {
                var sizeWas = Size;
                if (at >= sizeWas)
                {
                    search.Running = false;
                    search.Signal();
                    Updated?.Invoke();
                    // Running is false while waiting, so NextMatchAsync and PreviousMatch wrap
                    // around instead of waiting for matches that may never come.
                    await WaitToGrowAsync(sizeWas, generation, token);
                    search.Running = true;
                    continue;
                }
                var request = Request(BigScanKind.Search, at, Math.Min(ScanBytes, sizeWas - at));
                request.Patterns.Add(new BigScanPattern { Bytes = search.Bytes });
                request.IgnoreCase = !search.MatchCase;
                request.MaxResults = FileCommandManager.MaxBigScanResults;
                var result = await _scanner.ScanAsync(request, token);
                if (token.IsCancellationRequested || generation != _generation || Search != search) return;
                var next = result.ScannedTo;
                foreach (var found in result.Starts)
                {
                    // The next scan begins after the last match, so an overlapping match that
                    // starts inside it is not found twice.
                    next = Math.Max(next, found + search.Length);
                    // With a filter, only a match in a kept row counts: wait until the filter has
                    // passed it.
                    var filter = Filter;
                    if (filter != null)
                    {
                        while (filter.Running && filter.ScannedTo <= found && Filter == filter) await filter.Progress.Task.WaitAsync(token);
                        if (!filter.Holds(found)) continue;
                    }
                    if (search.Matches.Count >= MaxMatches)
                    {
                        search.Capped = true;
                        return;
                    }
                    search.Matches.Add(found);
                }
                // A scan that did not advance would loop forever. It is reported through the same
                // catch as a failed read, which sets Error.
                if (next <= at) throw new EditSourceException("The search did not move on");
                at = next;
                // The scan can go past Size when a match reaches the end, so ScannedTo is clamped.
                search.ScannedTo = Math.Min(at, Size);
                search.Signal();
                Updated?.Invoke();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            search.Error = ex.Message;
        }
        finally
        {
            // A search that simply ends its loop leaves Running as it was. Only a cap, an error or
            // a cancellation marks it stopped here, and only while it is still the current search.
            if (Search == search && (search.Capped || search.Error != null || token.IsCancellationRequested))
            {
                search.Running = false;
                search.Signal();
                Updated?.Invoke();
            }
        }
    }

    /// <summary>The first found offset past offset, waiting for the scan when there is none yet.</summary>
    public async Task<long?> NextMatchAsync(long offset, CancellationToken cancellationToken = default)
    {
        while (Search is { } search)
        {
            var index = search.IndexAtOrAfter(offset + 1);
            if (index < search.Matches.Count) return search.Matches[index];
            // When the scan is done and nothing lies after offset, the search wraps to the first
            // match; with no matches it gives null.
            if (!search.Running) return search.Matches.Count > 0 ? search.Matches[0] : null;
            await search.Progress.Task.WaitAsync(cancellationToken);
        }
        return null;
    }

    public long? PreviousMatch(long offset)
    {
        var search = Search;
        if (search == null) return null;
        var index = search.IndexAtOrAfter(offset) - 1;
        return index >= 0 ? search.Matches[index]
            : search.Running || search.Matches.Count <= 0 ? null
            : search.Matches[^1];
    }

    #endregion

    #region Filter

    public BigFileFilter? Filter { get; private set; }

    /// <summary>
    /// Keeps only the rows that take the conditions, the file's own rows with nothing cut off.
    /// Replaces whatever the filter was, and restarts the search over the rows kept.
    /// </summary>
    public string? ApplyFilter(IReadOnlyList<BigFileCondition> conditions)
    {
        var patterns = new List<BigScanPattern>();
        foreach (var condition in conditions)
        {
            if (condition.Text.Length == 0) continue;
            var bytes = Text.Encode(condition.Text);
            if (bytes == null) return $"\"{condition.Text}\" cannot be in a {Text.Name} file";
            if (bytes.Length > BigFileScanner.MaxPatternBytes)
                return "Too long to filter by: up to 1024 bytes";
            patterns.Add(new BigScanPattern { Bytes = bytes, Exclude = condition.Exclude });
        }
        if (patterns.Count == 0)
        {
            // Only empty conditions: nothing asked, nothing removed.
            ClearFilter();
            return null;
        }
        // Found patterns come back as bits of a uint. The cap of 16 sits inside that width, and
        // Matches shifts by the pattern's position in this list.
        if (patterns.Count > BigFileScanner.MaxPatterns)
            return "Up to 16 conditions";
        // The old filter is stopped before the new one is set, so its task sees it was replaced
        // and stops.
        StopFilter();
        var filter = new BigFileFilter(conditions, patterns) { Running = true, ScannedTo = TextStart };
        Filter = filter;
        _ = FilterAsync(filter, _generation);
        // Matches were counted against the old filter's rows, so the search runs again from the
        // start.
        RestartSearch();
        Updated?.Invoke();
        return null;
    }

    public void ClearFilter()
    {
        StopFilter();
        Filter = null;
        RestartSearch();
        Updated?.Invoke();
    }

    void StopFilter()
    {
        if (Filter is not { } filter) return;
        filter.Cancel.Cancel();
        filter.Running = false;
        filter.Signal();
    }

    void RestartSearch()
    {
        if (Search is { } search) StartSearch(search.Pattern, search.MatchCase);
    }

    async Task FilterAsync(BigFileFilter filter, int generation)
    {
        var token = filter.Cancel.Token;
        var at = TextStart;
        // The carry passes a line that crosses a scan's end to the next scan, so a line split
        // across two chunks is judged once, as a whole.
        BigScanCarry? carry = null;
        try
        {
            while (!token.IsCancellationRequested && generation == _generation && Filter == filter)
            {
                var sizeWas = Size;
                if (at >= sizeWas)
                {
                    // The last line drawn has no terminator yet: drawn as matching, since a
                    // further download can still end it as a line that matches.
                    filter.Tentative = carry is { LineStart: var start } && start < sizeWas && Matches(filter, carry.Found)
                        ? (start, sizeWas, carry.Line)
                        : null;
                    filter.Running = false;
                    filter.Signal();
                    Updated?.Invoke();
                    await WaitToGrowAsync(sizeWas, generation, token);
                    // Once the file grows, the unfinished line is scanned again through the carry,
                    // so the tentative row is dropped.
                    filter.Tentative = null;
                    filter.Running = true;
                    continue;
                }
                var request = Request(BigScanKind.Filter, at, Math.Min(ScanBytes, sizeWas - at));
                request.Patterns.AddRange(filter.Patterns);
                // Filter conditions always ignore case, unlike a search.
                request.IgnoreCase = true;
                request.MaxResults = FileCommandManager.MaxBigScanResults;
                request.Carry = carry;
                var result = await _scanner.ScanAsync(request, token);
                if (token.IsCancellationRequested || generation != _generation || Filter != filter) return;
                for (var i = 0; i < result.Starts.Count; i++)
                {
                    if (filter.Starts.Count >= MaxFilterRows)
                    {
                        filter.Capped = true;
                        filter.Running = false;
                        filter.Signal();
                        Updated?.Invoke();
                        return;
                    }
                    filter.Starts.Add(result.Starts[i]);
                    filter.Ends.Add(result.Ends[i]);
                    filter.Lines.Add(result.Lines[i]);
                }
                if (result.ScannedTo <= at) throw new EditSourceException("The filter did not move on");
                carry = result.Carry;
                at = result.ScannedTo;
                // A line still carried is not yet judged, so the filter has passed only up to its start.
                filter.ScannedTo = carry is { } carried ? Math.Min(at, carried.LineStart) : at;
                filter.Signal();
                Updated?.Invoke();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            filter.Error = ex.Message;
            filter.Running = false;
            filter.Signal();
            Updated?.Invoke();
        }
    }

    /// <summary>
    /// Whether a line whose found patterns are the bits of found is kept: every included pattern
    /// is in it and no excluded one is.
    /// </summary>
    static bool Matches(BigFileFilter filter, uint found)
    {
        for (var pattern = 0; pattern < filter.Patterns.Count; pattern++)
            if (((found >> pattern & 1) != 0) == filter.Patterns[pattern].Exclude) return false;
        return true;
    }

    #endregion

    #region Growing

    /// <summary>Stops what ran for the file: its offsets and matches mean nothing now.</summary>
    public void Close()
    {
        ClearSearch();
        StopFilter();
        Filter = null;
        // Bumping the generation ends the line count, whose only wait has no token. Completing the
        // grown task wakes it so it can see the change.
        _generation++;
        var grown = _grown;
        _grown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        grown.TrySetResult();
        Closed = true;
    }

    public bool Closed { get; private set; }

    /// <summary>Stats the file once and takes in any change.</summary>
    public async Task CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var stat = await _source.StatAsync(cancellationToken);
            OnChange(stat.Size, stat.Modified);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Notice?.Invoke("Could not look at the file: " + ex.Message);
        }
    }

    void OnChange(long size, long modified)
    {
        // A change is ignored once closed, or when both size and time are the same.
        if (Closed || size == Size && modified == Blocks.Modified) return;
        if (size < Size)
        {
            Restart(size, modified, "The file got shorter - truncated or replaced - and is shown again from its start.");
            return;
        }
        if (size > Size)
        {
            // Growth keeps the blocks and the index; only waiters are woken, each on a fresh task
            // so later waits block again.
            Blocks.Grew(size, modified);
            var grown = _grown;
            _grown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            grown.TrySetResult();
            Grown?.Invoke();
            Updated?.Invoke();
            return;
        }
        // A rewrite in place: old bytes may be new ones, lines and matches are about the old.
        Restart(size, modified, "The file was rewritten since it was opened: it is shown as it is now.");
    }

    void Restart(long size, long modified, string why)
    {
        // The generation is bumped first, so every scan still running drops its result and cannot
        // write into the new index, filter or search.
        _generation++;
        Blocks.Reset(size, modified);
        var grown = _grown;
        _grown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        grown.TrySetResult();
        StartIndex();
        // Reapplying the filter also restarts the search, so the search is started only here when
        // there is no filter.
        if (Filter is { } filter) ApplyFilter(filter.Conditions);
        else RestartSearch();
        Restarted?.Invoke();
        Notice?.Invoke(why);
        Updated?.Invoke();
    }

    /// <summary>Returns once the file has grown past size (or the document is closed).</summary>
    async Task WaitToGrowAsync(long size, int generation, CancellationToken cancellationToken)
    {
        while (Size <= size && generation == _generation) await _grown.Task.WaitAsync(cancellationToken);
    }

    #endregion

    BigScanRequest Request(BigScanKind kind, long offset, long length) => new()
    {
        Kind = kind,
        Offset = offset,
        Length = length,
        Text = Text.Kind,
        TextStart = TextStart
    };
}
