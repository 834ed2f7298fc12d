using System.Threading;

namespace belmetro.core.Partitioning;

/// <summary>
/// How many bytes a message merger may hold at once, over everything it has open.
///
/// Without a limit, a peer that starts messages and never finishes them could hold the machine's
/// memory for as long as it stays connected.
/// </summary>
sealed class MergeBudget
{
    long _used;

    public MergeBudget(long max) => Max = max;

    public long Max { get; }

    public long Used => Interlocked.Read(ref _used);

    /// <summary>
    /// Take this many bytes if they fit. On failure nothing is taken, so the caller still holds
    /// what it held before.
    /// </summary>
    public bool TryTake(long bytes)
    {
        if (bytes <= 0) return true;
        // The add is made first and undone if it overshoots. For a moment another caller can see
        // the total above Max and be refused even though it would have fit. The total is never
        // left above Max.
        if (Interlocked.Add(ref _used, bytes) <= Max) return true;
        Interlocked.Add(ref _used, -bytes);
        return false;
    }

    public void Give(long bytes)
    {
        // Give must return exactly what a successful TryTake took, or Used drifts. Values of 0 or
        // less are ignored, as in TryTake.
        if (bytes > 0) Interlocked.Add(ref _used, -bytes);
    }
}
