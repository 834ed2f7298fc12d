using System.Threading.Channels;

namespace belmetro.server.Desktop;

/// <summary>
/// Two streams joined back to back inside the process: what is written to one is read from the
/// other. A built-in desktop hands one end to its viewer and serves the other. Disposing either end
/// ends the other's reads, and its writes fail.
/// </summary>
public static class DuplexPipe
{
    /// <summary>Writes queue up to this many chunks before a writer waits for the reader.</summary>
    private const int Chunks = 64;

    public static (Stream ServerEnd, Stream Local) Create()
    {
        var toLocal = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(Chunks) { SingleReader = true });
        var toServer = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(Chunks) { SingleReader = true });
        return (new End(toServer, toLocal), new End(toLocal, toServer));
    }

    private sealed class End(Channel<byte[]> incoming, Channel<byte[]> outgoing) : Stream
    {
        private byte[] _current = [];
        private int _offset;
        private int _disposed;

        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (buffer.Length == 0) return 0;
            while (_offset >= _current.Length)
            {
                // A completed channel is the other end gone: the end of the stream.
                if (!await incoming.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false)) return 0;
                if (incoming.Reader.TryRead(out var next)) { _current = next; _offset = 0; }
            }
            var count = Math.Min(buffer.Length, _current.Length - _offset);
            _current.AsMemory(_offset, count).CopyTo(buffer);
            _offset += count;
            return count;
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (buffer.Length == 0) return;
            // The bytes are copied, so the caller may reuse its buffer at once.
            try { await outgoing.Writer.WriteAsync(buffer.ToArray(), cancellationToken).ConfigureAwait(false); }
            catch (ChannelClosedException) { throw new IOException("the other end of the desktop's pipe is closed"); }
        }

        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override void Flush() { }
        public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                // The other end reads to the end of what was written, then sees the end; its
                // writes to this end fail from now on.
                outgoing.Writer.TryComplete();
                incoming.Writer.TryComplete();
            }
            base.Dispose(disposing);
        }
    }
}
