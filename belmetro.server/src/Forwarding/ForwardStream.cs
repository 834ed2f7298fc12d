using System.Threading.Channels;
using belmetro.server.Forwarding.CommunicationObjects;
using belmetro.server.Terminals;

namespace belmetro.server.Forwarding;

/// <summary>
/// One connection's two directions as a stream: writing it sends what it is asked to send,
/// reading it gives what was sent back. Kept apart from the wire and from any socket, so
/// the flow and the ordering can be tested against themselves.
/// </summary>
public sealed class ForwardStream : System.IO.Stream
{
    /// <summary>Most bytes one ForwardData message carries.</summary>
    public const int Piece = 32 * 1024;

    /// <summary>Most data sent and not yet acknowledged; a writer waits at this much.</summary>
    public const int Window = 256 * 1024;

    private const int AckEvery = Piece;

    private readonly Action<ForwardData> _sendData;
    private readonly Action<ForwardAck> _sendAck;
    private readonly Action<ForwardClose> _sendClose;
    private readonly SemaphoreSlim _writing = new(1, 1);
    private readonly SemaphoreSlim _acknowledgement = new(0);
    private readonly object _arrivals = new();
    /// <summary>
    /// Pieces may arrive out of order and wait here until the gap is filled; at most 256 of them
    /// and twice the window in bytes are held.
    /// </summary>
    private readonly InOrder<byte[]> _order = new(256, Window * 2, b => b.Length);
    private readonly Channel<byte[]> _incoming = Channel.CreateUnbounded<byte[]>(
        new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// _sent and _acknowledged are counts of bytes, _sequence a count of pieces; pieces start at
    /// zero.
    /// </summary>
    private long _sequence, _sent, _acknowledged;
    private byte[]? _current;
    private int _currentOffset;
    private long _read, _lastAck;

    /// <summary>The arrival after which the other side has nothing more to say.</summary>
    private long? _endsAfter;

    private int _closed, _closedHere, _endedRaised;

    /// <param name="firstSequence">The first piece this side sends: one on the side that opened, whose open carried piece zero.</param>
    public ForwardStream(uint id, Action<ForwardData> sendData, Action<ForwardAck> sendAck, Action<ForwardClose> sendClose, long firstSequence = 0)
    {
        Id = id;
        _sequence = firstSequence;
        _sendData = sendData;
        _sendAck = sendAck;
        _sendClose = sendClose;
    }

    public uint Id { get; }
    public long BytesSent => Interlocked.Read(ref _sent);
    public long BytesReceived => Interlocked.Read(ref _read);
    public string? CloseReason { get; private set; }

    /// <summary>Raised once, after the connection through the tunnel is closed from either side.</summary>
    public event Action<ForwardStream>? Ended;

    public bool IsClosed => Volatile.Read(ref _closed) != 0;

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, System.IO.SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Flush() { }

    public override void Write(byte[] buffer, int offset, int count)
        => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <summary>Sends the buffer's bytes in asking order, waiting while too much is unanswered.</summary>
    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        await _writing.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                // A writer waits once 256 KiB are unanswered; the one-second wait rechecks even if
                // a release is missed.
                while (!IsClosed && Interlocked.Read(ref _sent) - Interlocked.Read(ref _acknowledged) >= Window)
                    await _acknowledgement.WaitAsync(1000, cancellationToken).ConfigureAwait(false);
                if (IsClosed)
                    throw new System.IO.IOException("The connection through the tunnel is closed");
                var size = Math.Min(Piece, buffer.Length - offset);
                _sendData(new ForwardData
                {
                    Stream = Id, Sequence = _sequence++, Data = buffer.Slice(offset, size).ToArray()
                });
                Interlocked.Add(ref _sent, size);
                offset += size;
            }
        }
        finally { _writing.Release(); }
    }

    /// <summary>Records the service has used a number of bytes, and frees any waiting writer.</summary>
    public void Acknowledged(long bytes)
    {
        for (; ; )
        {
            var was = Interlocked.Read(ref _acknowledged);
            // Acknowledgements only go forward; an older or repeated count is ignored without
            // waking a writer.
            if (bytes <= was)
                return;
            if (Interlocked.CompareExchange(ref _acknowledged, bytes, was) == was)
                break;
        }
        _acknowledgement.Release();
    }

    /// <summary>
    /// Takes a piece the service sent, ignoring one already seen; a piece too big for the
    /// allowance or a sequence that can never arrive ends the connection, and a piece
    /// after the connection is closed is neither kept nor reported.
    /// </summary>
    public bool Received(long sequence, byte[] data)
    {
        if (Volatile.Read(ref _closedHere) != 0)
            return false;
        var endNow = false;
        lock (_arrivals)
        {
            try
            {
                if (data.Length > Piece)
                    throw new InvalidOperationException($"{data.Length:N0} bytes in one message");
                foreach (var bytes in _order.Accept(sequence, data))
                    _incoming.Writer.TryWrite(bytes);
            }
            catch (InvalidOperationException ex)
            {
                Fail("the other side sent " + ex.Message);
                return false;
            }
            // Once everything up to the other side's last piece is delivered, reading ends.
            if (_endsAfter is { } end && _order.Delivered >= end)
                endNow = _incoming.Writer.TryComplete();
        }
        if (endNow)
            RaiseEnded();
        return true;
    }

    public override int Read(byte[] buffer, int offset, int count)
        => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <summary>Reads what was sent back, in the order it was sent; zero is the end.</summary>
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (buffer.Length == 0)
            return 0;
        // An empty piece (an open without a preamble) is passed over rather than read as the end.
        while (_current == null || _currentOffset >= _current.Length)
        {
            _current = null;
            try { _current = await _incoming.Reader.ReadAsync(cancellationToken).ConfigureAwait(false); }
            catch (ChannelClosedException) { return 0; }
            _currentOffset = 0;
        }
        var size = Math.Min(buffer.Length, _current.Length - _currentOffset);
        _current.AsMemory(_currentOffset, size).CopyTo(buffer);
        _currentOffset += size;
        var doneNow = Interlocked.Add(ref _read, size);
        // An acknowledgement is sent each time another 32 KiB have been read; for example after
        // reads totalling 70,000 bytes the last one sent counts 65,536.
        if (doneNow - _lastAck >= AckEvery && !IsClosed)
        {
            _lastAck = doneNow;
            _sendAck(new ForwardAck { Stream = Id, Bytes = doneNow });
        }
        return size;
    }

    /// <summary>The other side closed after the noted arrival, whose bytes may arrive late.</summary>
    public void ClosedByOtherSide(long sequences, string reason)
    {
        CloseReason = reason;
        bool ended;
        lock (_arrivals)
        {
            _endsAfter = sequences;
            // long.MaxValue means the other side gives no last piece, so reading ends at once.
            ended = (sequences == long.MaxValue || _order.Delivered >= sequences) && _incoming.Writer.TryComplete();
        }
        // The writer is at most waiting for an acknowledgement, and is woken rather than
        // left waiting for a connection that no longer exists.
        if (Interlocked.Exchange(ref _closed, 1) == 0)
            _acknowledgement.Release();
        if (ended)
            RaiseEnded();
    }

    private void RaiseEnded()
    {
        if (Interlocked.Exchange(ref _endedRaised, 1) == 0)
            Ended?.Invoke(this);
    }

    /// <summary>Closes the connection from this side, once; the other side is told the noted arrival was the last.</summary>
    public void Close(string? reason)
    {
        // Pieces arriving after this are neither kept nor reported.
        Volatile.Write(ref _closedHere, 1);
        if (Interlocked.Exchange(ref _closed, 1) != 0)
        {
            // The other side may have closed first with pieces still due; reading ends here.
            _incoming.Writer.TryComplete();
            RaiseEnded();
            return;
        }
        CloseReason ??= reason;
        // Sequences is the number of pieces sent so far, so the other side knows the last one to
        // wait for.
        try { _sendClose(new ForwardClose { Stream = Id, Sequences = _sequence, Reason = reason }); }
        catch (Exception) { }
        _incoming.Writer.TryComplete();
        _acknowledgement.Release();
        RaiseEnded();
    }

    private void Fail(string why)
    {
        Close(why);
        // The failure overrides any reason set before, so the log names what went wrong.
        CloseReason = why;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            Close(null);
        base.Dispose(disposing);
    }
}
