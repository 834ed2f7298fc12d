namespace belmetro.avalonia.client.Controls;

/// <summary>One condition of a filter: lines with the text are kept, or with Exclude left out.</summary>
public sealed record BigFileCondition(string Text, bool Exclude);

/// <summary>
/// A filter over a big file: the conditions it was started with and the rows found so far.
/// </summary>
public sealed class BigFileFilter
{
    /// <summary>
    /// Row starts, in ascending order.
    /// </summary>
    internal List<long> Starts { get; } = [];
    /// <summary>
    /// Parallel to Starts and Lines: the same index in all three lists describes one confirmed row.
    /// </summary>
    internal List<long> Ends { get; } = [];
    /// <summary>The line number of each row.</summary>
    internal List<long> Lines { get; } = [];
    internal CancellationTokenSource Cancel { get; } = new();
    /// <summary>
    /// Replaced on each Signal; awaiting the captured instance wakes once per progress step.
    /// </summary>
    internal TaskCompletionSource Progress { get; set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal BigFileFilter(IReadOnlyList<BigFileCondition> conditions,
                           List<belmetro.server.FileServer.CommunicationObjects.BigScanPattern> patterns)
    {
        Conditions = conditions;
        Patterns = patterns;
    }

    public IReadOnlyList<BigFileCondition> Conditions { get; }

    internal List<belmetro.server.FileServer.CommunicationObjects.BigScanPattern> Patterns { get; }

    /// <summary>The row the host has cut so far but not yet confirmed.</summary>
    internal (long Start, long End, long Line)? Tentative { get; set; }

    /// <summary>The confirmed rows plus the tentative one, if any.</summary>
    public int Count => Starts.Count + (Tentative is null ? 0 : 1);

    /// <summary>One row by index; the tentative row comes after the confirmed ones.</summary>
    public (long Start, long End, long Line) Row(int index)
    {
        if (index < Starts.Count) return (Starts[index], Ends[index], Lines[index]);
        // The tentative row answers only to index Starts.Count; any larger index throws because
        // Tentative is its only source.
        return Tentative ?? throw new ArgumentOutOfRangeException(nameof(index));
    }

    /// <summary>First row that ends at or after <paramref name="offset"/>, or <see cref="Count"/> when none does.</summary>
    public int IndexAtOrAfter(long offset)
    {
        // Search on End so that a row covering this offset is found.
        var index = Ends.BinarySearch(offset);
        // Ends are ascending like Starts, so the insertion point is the first row ending at or
        // after the offset.
        index = index >= 0 ? index : ~index;
        // No confirmed row reaches the offset, but the open row does, so it is reported at its
        // index after the confirmed rows.
        if (index >= Starts.Count) return Tentative is { } open && open.End >= offset ? Starts.Count : Count;
        return index;
    }

    /// <summary>
    /// Whether <paramref name="offset"/> lies within a row.
    /// </summary>
    public bool Holds(long offset)
    {
        var index = IndexAtOrAfter(offset);
        // The found row ends at or after the offset; the offset lies inside it only if the row
        // also starts at or before it, otherwise the offset falls in a gap between rows.
        return index < Count && Row(index).Start <= offset;
    }
    public long ScannedTo { get; internal set; }
    public bool Running { get; internal set; }
    public bool Capped { get; internal set; }

    /// <summary>
    /// Why the filter did not finish.
    /// </summary>
    public string? Error { get; internal set; }

    internal void Signal()
    {
        var old = Progress;
        Progress = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        old.TrySetResult();
    }
}
