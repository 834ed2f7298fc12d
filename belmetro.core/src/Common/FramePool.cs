using System.Collections.Concurrent;

namespace belmetro.core.Common;

/// <summary>
/// Frames of the sizes the sending loop uses, kept and handed out again, so that sending does not
/// keep allocating fresh large arrays.
/// </summary>
/// <remarks>
/// One list of free frames per length, for at most 16 lengths. Each list keeps up to 12 megabytes
/// worth of frames, at least 8 and at most 64 of them; whatever is kept is handed out.
/// </remarks>
public static class FramePool
{
    /// <summary>
    /// Smallest length that is kept for reuse.
    /// </summary>
    public const int MinLength = 1 << 14;

    private static readonly ConcurrentDictionary<int, Bucket> Buckets = new();
    private const int MaxSizes = 16;
    private const int BytesPerSize = 12 << 20;

    private static long _rented, _reused, _returned;

    /// <summary>
    /// Example: 1 MB frames give 12 kept per length; 16 KB frames give 768, clamped to 64; 4 MB
    /// frames give 3, raised to 8.
    /// </summary>
    private static int MaxPerSize(int length) =>
        Math.Clamp(BytesPerSize / length, 8, 64);

    /// <summary>
    /// Lengths rented, lengths handed out again, frames returned (all since start).
    /// </summary>
    public static (long Rented, long Reused, long Returned) Stats =>
        (Interlocked.Read(ref _rented), Interlocked.Read(ref _reused), Interlocked.Read(ref _returned));

    /// <summary>
    /// An array of <paramref name="length"/> bytes, unspecified contents. Counted as rented regardless of its length.
    /// </summary>
    public static byte[] Rent(int length)
    {
        Interlocked.Increment(ref _rented);

        // Takes only a frame of exactly this length, so every array handed out has the length
        // asked for.
        if (length >= MinLength && Buckets.TryGetValue(length, out var bucket) && bucket.Free.TryDequeue(out var array))
        {
            Interlocked.Decrement(ref bucket.Count);
            Interlocked.Increment(ref _reused);
            return array;
        }

        return new byte[length];
    }

    /// <summary>
    /// Returns an array from <see cref="Rent"/>. Arrays shorter than <see cref="MinLength"/> are not kept.
    /// </summary>
    public static void Return(byte[] array)
    {
        if (array == null || array.Length < MinLength)
            return;

        // A length gets a list of its own only while fewer than MaxSizes lengths are kept; a list holds at most MaxPerSize arrays.
        Bucket? bucket;
        if (Buckets.TryGetValue(array.Length, out bucket))
        { }
        else if (Buckets.Count < MaxSizes)
            bucket = Buckets.GetOrAdd(array.Length, static _ => new Bucket());
        else
            return;

        // The count is reserved before enqueueing and taken back when the list is full, so
        // competing returns never keep more than the limit.
        if (Interlocked.Increment(ref bucket.Count) > MaxPerSize(array.Length))
        {
            Interlocked.Decrement(ref bucket.Count);
            return;
        }
        bucket.Free.Enqueue(array);
        Interlocked.Increment(ref _returned);
    }

    private sealed class Bucket
    {
        public int Count;
        public readonly ConcurrentQueue<byte[]> Free = new();
    }
}
