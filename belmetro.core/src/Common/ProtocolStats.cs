namespace belmetro.core.Common;

/// <summary>
/// Counts protocol-level work: how much had to be asked for again, confirmed, or sent again.
/// A running performance test reads these counters.
/// </summary>
public static class ProtocolStats
{
    /// <summary>
    /// Each counter is only touched through Interlocked, so the 64-bit values stay whole on 32-bit
    /// runtimes and increments from many threads are never lost.
    /// </summary>
    private static long _confirmRequests, _confirmResponses, _resentFrames, _trackedFrames;
    private static long _partitions, _pollRounds;

    /// <summary>Confirm requests sent.</summary>
    public static long ConfirmRequests => Interlocked.Read(in _confirmRequests);
    /// <summary>Confirm-if-not-whole responses sent.</summary>
    public static long ConfirmResponses => Interlocked.Read(in _confirmResponses);
    /// <summary>Frames sent a second or later time.</summary>
    public static long ResentFrames => Interlocked.Read(in _resentFrames);
    /// <summary>Partitions held for possible resend.</summary>
    public static long TrackedFrames => Interlocked.Read(in _trackedFrames);
    /// <summary>Partitions assigned ids and offered.</summary>
    public static long Partitions => Interlocked.Read(in _partitions);
    /// <summary>Poll rounds run.</summary>
    public static long PollRounds => Interlocked.Read(in _pollRounds);

    /// <summary>A confirm request was sent.</summary>
    internal static void ConfirmRequest() => Interlocked.Increment(ref _confirmRequests);

    /// <summary>A confirm response was sent.</summary>
    internal static void ConfirmResponse() => Interlocked.Increment(ref _confirmResponses);

    /// <summary>A frame was transmitted again.</summary>
    internal static void ResentFrame() => Interlocked.Increment(ref _resentFrames);

    /// <summary>A partition was held for possible second transmission.</summary>
    internal static void TrackedFrame() => Interlocked.Increment(ref _trackedFrames);

    /// <summary>A partition was assigned an id and offered.</summary>
    internal static void Partition() => Interlocked.Increment(ref _partitions);

    /// <summary>One poll round was run.</summary>
    internal static void PollRound() => Interlocked.Increment(ref _pollRounds);

    /// <summary>Zeroes every counter, so a measured interval starts from nothing.</summary>
    public static void Reset()
    {
        // Each counter is zeroed on its own, so a reader running alongside may see some counters
        // reset and others not yet.
        Interlocked.Exchange(ref _confirmRequests, 0);
        Interlocked.Exchange(ref _confirmResponses, 0);
        Interlocked.Exchange(ref _resentFrames, 0);
        Interlocked.Exchange(ref _trackedFrames, 0);
        Interlocked.Exchange(ref _partitions, 0);
        Interlocked.Exchange(ref _pollRounds, 0);
    }

    /// <summary>One line for a test's log.</summary>
    public static string Summary() => $"partitions {Partitions:N0}, tracked frames {TrackedFrames:N0}," +
        $" confirm requests {ConfirmRequests:N0}, responses {ConfirmResponses:N0}," +
        $" resends {ResentFrames:N0}, poll rounds {PollRounds:N0}";
}
