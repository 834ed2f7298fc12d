namespace belmetro.avalonia.client.Controls;

/// <summary>
/// The current search over a big-file window.
/// </summary>
public sealed class BigFileSearch
{
    internal BigFileSearch(string pattern, bool matchCase, byte[] bytes)
    {
        Pattern = pattern;
        MatchCase = matchCase;
        Bytes = bytes;
    }

    public string Pattern { get; }
    public bool MatchCase { get; }
    internal byte[] Bytes { get; }
    public int Length => Bytes.Length;

    /// <summary>Byte offsets at which a match begins, ascending.</summary>
    public List<long> Matches { get; } = [];

    /// <summary>Bytes the search has covered.</summary>
    public long ScannedTo { get; internal set; }

    public bool Running { get; internal set; }
    public bool Capped { get; internal set; }

    /// <summary>
    /// Why the search did not finish.
    /// </summary>
    public string? Error { get; internal set; }

    internal CancellationTokenSource Cancel { get; } = new();
    /// <summary>
    /// Replaced on each Signal; a waiter must re-read this property after each wake to see the next
    /// step.
    /// </summary>
    internal TaskCompletionSource Progress { get; set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal void Signal()
    {
        var old = Progress;
        Progress = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The new source is set before the old one completes, so a continuation that re-reads
        // Progress waits for the next signal, not the finished one.
        old.TrySetResult();
    }

    /// <summary>
    /// Index of the first match at or after <paramref name="offset"/>, or the
    /// count when there is none.
    /// </summary>
    public int IndexAtOrAfter(long offset)
    {
        // List.BinarySearch yields the complement of the insertion point when absent; ~ turns that
        // back into the index of the next larger match.
        var index = Matches.BinarySearch(offset);
        return index < 0 ? ~index : index;
    }
}
