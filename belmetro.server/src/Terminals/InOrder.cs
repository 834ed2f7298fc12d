namespace belmetro.server.Terminals;

/// <summary>
/// Puts numbered pieces back in the order they were sent: a piece that arrives early waits until
/// every one before it has come. Sequences start at zero. Not thread-safe; the caller locks.
/// </summary>
public sealed class InOrder<T>
{
    private readonly int _maxItems;
    private readonly long _maxBytes;
    private readonly Func<T, int> _sizeOf;
    private readonly SortedDictionary<long, T> _waiting = new();
    private long _waitingBytes;

    /// <summary>
    /// At most <paramref name="maxItems"/> pieces and <paramref name="maxBytes"/> bytes, measured by
    /// <paramref name="sizeOf"/>, wait for a gap to be filled.
    /// </summary>
    public InOrder(int maxItems, long maxBytes, Func<T, int> sizeOf)
    {
        _maxItems = maxItems;
        _maxBytes = maxBytes;
        _sizeOf = sizeOf;
    }

    /// <summary>How many pieces have been handed on: the sequence the next one must have.</summary>
    public long Delivered { get; private set; }

    /// <summary>
    /// Takes one piece and gives back every piece that is now in order, none when it has to wait. A
    /// piece already seen is ignored.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Waiting pieces would pass the limits, or the piece is so far ahead that the gap before it
    /// could never be filled within them; the message completes "the other side sent ...".
    /// </exception>
    public IReadOnlyList<T> Accept(long sequence, T item)
    {
        if (sequence < Delivered || _waiting.ContainsKey(sequence))
            return [];
        if (sequence > Delivered)
        {
            // Before the gap is filled, everything from Delivered + 1 up to this piece waits, so a
            // piece further ahead than the item limit can never be delivered.
            if (sequence - Delivered > _maxItems)
                throw new InvalidOperationException($"piece {sequence:N0} while waiting for piece {Delivered:N0}");
            var size = _sizeOf(item);
            if (_waiting.Count + 1 > _maxItems)
                throw new InvalidOperationException($"more than {_maxItems:N0} pieces out of order");
            if (_waitingBytes + size > _maxBytes)
                throw new InvalidOperationException($"more than {_maxBytes:N0} bytes out of order");
            _waiting.Add(sequence, item);
            _waitingBytes += size;
            return [];
        }
        var ready = new List<T> { item };
        Delivered++;
        // Pieces that waited for this one follow it at once, as far as they run without a gap.
        while (_waiting.Remove(Delivered, out var next))
        {
            _waitingBytes -= _sizeOf(next);
            ready.Add(next);
            Delivered++;
        }
        return ready;
    }
}
