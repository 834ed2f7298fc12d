namespace belmetro.core.Common;

/// <summary>
/// The data partitions were framed from, kept open so they can be read again for a resend.
/// Reference counted so the stream outlives every partition cut from it.
/// </summary>
internal sealed class ResendSource
{
    private readonly Stream _stream;
    /// <summary>
    /// The creator holds the first reference, so a source with no partitions still closes when its
    /// creator calls Release.
    /// </summary>
    private int _references = 1;
    public readonly object Gate = new();

    public ResendSource(Stream stream) => _stream = stream;

    /// <summary>The opened stream; only read while holding <see cref="Gate"/>.</summary>
    public Stream Stream => _stream;

    /// <summary>A partition cut from this source now holds it open.</summary>
    public void AddReference() => Interlocked.Increment(ref _references);

    /// <summary>A partition cut from this source has let go; the last one closes the stream.</summary>
    public void Release()
    {
        // Only the caller that brings the count to zero disposes; a Release after that would push
        // the count below zero and is not guarded.
        if (Interlocked.Decrement(ref _references) != 0) return;
        // The stream is disposed under Gate so that no Read is part way through when it closes.
        lock (Gate) _stream.Dispose();
    }

    /// <summary>
    /// Re-reads one partition's bytes, leaving the stream where it was for other partitions.
    /// </summary>
    public byte[] Read(long offset, int length)
    {
        var bytes = new byte[length];
        lock (Gate)
        {
            // Other partitions are framed from this same stream, so its position is put back even
            // when the read throws.
            var back = _stream.Position;
            try
            {
                _stream.Position = offset;
                // ReadExactly throws if the stream ends before length bytes, so a partition is
                // never resent short.
                _stream.ReadExactly(bytes, 0, length);
            }
            finally { _stream.Position = back; }
        }
        return bytes;
    }
}
