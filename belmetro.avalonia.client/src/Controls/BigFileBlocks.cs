using System.Buffers;
using belmetro.client;

namespace belmetro.avalonia.client.Controls;

/// <summary>
/// Loads a remote file into memory progressively. There is no network request
/// per line: ranges that are not yet here are pulled from the host in the background.
/// </summary>
public sealed class BigFileBlocks
{
    /// <summary>
    /// Blocks are aligned to this size, so block index times BlockBytes is the file offset of a
    /// block's first byte; 64 KiB makes block 3 start at 196608.
    /// </summary>
    public const int BlockBytes = 64 * 1024;
    private static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(2);

    private readonly object _lock = new();
    private readonly Dictionary<long, LinkedListNode<KeyValuePair<long, byte[]>>> _blocks = new();
    private readonly LinkedList<KeyValuePair<long, byte[]>> _used = new();
    /// <summary>
    /// Doubles as the de-duplication set: a block index with a task here is never fetched twice at
    /// once.
    /// </summary>
    private readonly Dictionary<long, Task> _loading = new();
    /// <summary>
    /// Holds when a block's fetch failed; Load refuses to start that block again until RetryAfter
    /// has passed since then.
    /// </summary>
    private readonly Dictionary<long, DateTime> _failed = new();
    private readonly IEditFileSource _source;
    private readonly int _capacity;

    /// <summary>
    /// Bumped by Reset so that fetches started before it drop their result instead of filling the
    /// new cache.
    /// </summary>
    private int _generation;
    private long _bytesRead;
    private string? _failure;

    public BigFileBlocks(IEditFileSource source, long size, long modified, int capacity = 128)
    {
        _source = source;
        Size = size;
        Modified = modified;
        // At least eight blocks are kept whatever the caller asks for, so the default holds 128 ×
        // 64 KiB = 8 MiB.
        _capacity = Math.Max(8, capacity);
    }

    public long Size { get; private set; }
    public long Modified { get; private set; }

    /// <summary>A background load finished. The host converts this into a redraw.</summary>
    public event Action? Arrived;

    /// <summary>The host's file changed behind our back.</summary>
    public event Action<long, long>? Changed;

    /// <summary>A background load failed. The host can turn this into visible text.</summary>
    public event Action<string>? Failed;

    public long HeldBytes
    {
        get
        {
            lock (_lock)
            {
                var total = 0L;
                foreach (var value in _used) total += value.Value.Length;
                return total;
            }
        }
    }

    public long BytesRead => Interlocked.Read(ref _bytesRead);

    /// <summary>
    /// What is here now. Whatever is missing is not fetched by this call but
    /// started in the background — read again once <see cref="Arrived"/> has
    /// fired. Null while the requested part is still incomplete.
    /// </summary>
    public byte[]? TryRead(long offset, int length)
    {
        var size = Size;
        offset = Math.Max(0, offset);
        var end = Math.Min(size, offset + Math.Max(0, length));
        if (offset >= end) return [];
        var result = new byte[end - offset];
        var complete = true;

        lock (_lock)
        {
            // Once one block is missing, the loop still walks the rest of the range so that every
            // missing block starts loading in this one call.
            for (var index = offset / BlockBytes; index * BlockBytes < end; index++)
            {
                if (!_blocks.TryGetValue(index, out var node))
                {
                    complete = false;
                    Load(index);
                    continue;
                }

                // The result will be null anyway, so a held block is neither copied nor moved up
                // the recency list.
                if (!complete) continue;
                _used.Remove(node);
                _used.AddFirst(node);
                var block = node.Value.Value;
                var begin = index * BlockBytes;
                var from = Math.Max(offset, begin);
                var to = Math.Min(end, begin + block.Length);
                if (to < Math.Min(end, begin + BlockBytes))
                {
                    // The cache holds the block of an earlier, shorter version of
                    // the file. The size we have learned refers to a range not here
                    // yet, so the cached part is incomplete rather than short.
                    complete = false;
                    _blocks.Remove(index);
                    _used.Remove(node);
                    Load(index);
                }
                else Array.Copy(block, from - begin, result, from - offset, to - from);
            }
        }

        return complete ? result : null;
    }

    /// <summary>
    /// Like <see cref="TryRead"/>, but waits for whatever is still loading rather
    /// than handing back an incomplete range. A failed block ends the wait with
    /// an exception.
    /// </summary>
    public async Task<byte[]> ReadAsync(long offset, int length, CancellationToken cancellationToken = default)
    {
        var attempt = 0;
        while (true)
        {
            var result = TryRead(offset, length);
            if (result != null) return result;

            Task[] pending;
            // Waits for every load in flight, not only those of this range, because the task map
            // is not keyed by request.
            lock (_lock) pending = [.. _loading.Values];
            if (pending.Length > 0)
                await Task.WhenAll(pending).WaitAsync(cancellationToken).ConfigureAwait(false);

            lock (_lock)
            {
                // A block of the requested range whose fetch failed is in the
                // failed set; asking again would not turn that into success.
                for (var index = Math.Max(0, offset) / BlockBytes;
                     index * BlockBytes < Math.Min(Size, offset + length);
                     index++)
                {
                    if (_failed.ContainsKey(index))
                        throw new EditSourceException(_failure ?? "The file could not be read");
                }
            }

            // Bounds the loop for blocks that stay short or keep reloading without failing; after
            // seven rounds it gives up.
            if (attempt++ > 5) throw new EditSourceException("The file could not be read");
        }
    }

    /// <summary>Start loading ahead of what is being shown.</summary>
    public void Prefetch(long offset, int length) => TryRead(offset, length);

    /// <summary>
    /// The target grew on the host's side. Bytes already here cannot have
    /// changed, so this only widens.
    /// </summary>
    public void Grew(long size, long modified)
    {
        lock (_lock)
        {
            Size = size;
            Modified = modified;
        }
    }

    /// <summary>
    /// The file itself got different. Every held byte is suspect and every read
    /// still in flight refers to bytes that no longer exist.
    /// </summary>
    public void Reset(long size, long modified)
    {
        lock (_lock)
        {
            _generation++;
            _blocks.Clear();
            _used.Clear();
            _loading.Clear();
            _failed.Clear();
            Size = size;
            Modified = modified;
        }
    }

    private void Load(long index)
    {
        if (_loading.ContainsKey(index)) return;
        // A block that failed less than two seconds ago is skipped, which keeps redraws from
        // flooding the source with retries.
        if (_failed.TryGetValue(index, out var failed) && DateTime.UtcNow - failed < RetryAfter) return;
        _failed.Remove(index);
        var generation = _generation;
        _loading[index] = Task.Run(async () =>
        {
            try
            {
                var buffer = new byte[BlockBytes];
                var count = 0;
                // The source may return less than asked, so reads repeat until the block is full
                // or a zero-length chunk marks end of file.
                while (count < BlockBytes)
                {
                    var chunk = await _source.ReadAsync(index * BlockBytes + count, BlockBytes - count).ConfigureAwait(false);
                    if (chunk.Content.Length == 0) break;
                    chunk.Content.CopyTo(buffer, count);
                    count += chunk.Content.Length;
                    Interlocked.Add(ref _bytesRead, chunk.Content.Length);
                }

                lock (_lock)
                {
                    // A Reset happened while this fetch ran; its bytes belong to the old file and
                    // its entry already left the maps.
                    if (generation != _generation) return;
                    _loading.Remove(index);
                    // A short last block is trimmed to its real length, which TryRead later
                    // compares against the known size.
                    if (count > 0) Keep(index, count == BlockBytes ? buffer : buffer[..count]);
                    else _failed[index] = DateTime.UtcNow;
                }

                // Raised outside the lock so that handlers can call TryRead without deadlocking.
                Arrived?.Invoke();
            }
            catch (Exception error)
            {
                lock (_lock)
                {
                    if (generation != _generation) return;
                    _loading.Remove(index);
                    _failure = error.Message;
                    _failed[index] = DateTime.UtcNow;
                }

                Failed?.Invoke(error.Message);
                Arrived?.Invoke();
            }
        });
    }

    private void Keep(long index, byte[] content)
    {
        if (_blocks.TryGetValue(index, out var old))
        {
            _used.Remove(old);
            _blocks.Remove(index);
        }

        _blocks[index] = _used.AddFirst(new KeyValuePair<long, byte[]>(index, content));
        // Evicts from the least recently used end until the block count is back within capacity.
        while (_blocks.Count > _capacity && _used.Last is { } last)
        {
            _blocks.Remove(last.Value.Key);
            _used.RemoveLast();
        }
    }
}
