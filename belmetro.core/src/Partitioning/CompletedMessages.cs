using System;
using System.Collections.Generic;

namespace belmetro.core.Partitioning;

/// <summary>
/// Which messages have already been handed over, kept for a while afterwards.
///
/// When a question arrives for a message that is not open, this tells a message that was
/// already delivered - answer "everything arrived" - from one that never was.
///
/// The list is bounded by time and by count: an entry is forgotten after
/// <see cref="Remembered"/>, and the oldest go first once there are more than
/// <see cref="Capacity"/>.
/// </summary>
sealed class CompletedMessages
{
    /// <summary>How long an ID is remembered.</summary>
    static readonly TimeSpan Remembered = TimeSpan.FromMinutes(2);

    /// <summary>Upper bound on entries.</summary>
    const int Capacity = 100_000;

    readonly HashSet<uint> _ids = new();
    readonly Queue<Entry> _order = new();
    readonly object _lock = new();

    readonly struct Entry(uint id, DateTime at)
    {
        public uint Id { get; } = id;
        public DateTime At { get; } = at;
    }

    /// <summary>
    /// Record a message as delivered. Recording one a second time keeps the first entry and its
    /// timestamp.
    /// </summary>
    public void Add(uint messageId)
    {
        lock (_lock)
        {
            // A duplicate keeps the original timestamp, so being recorded again does not extend
            // how long an id is remembered.
            if (!_ids.Add(messageId))
            {
                // Already recorded: the first entry stays as it is.
                Trim();
                return;
            }
            _order.Enqueue(new Entry(messageId, DateTime.UtcNow));
            Trim();
        }
    }

    public bool Contains(uint messageId)
    {
        lock (_lock)
        {
            Trim();
            return _ids.Contains(messageId);
        }
    }

    void Trim()
    {
        var cutoff = DateTime.UtcNow - Remembered;
        // The queue is in insertion order, and timestamps come from the same clock, so the oldest
        // is always at the front. Stopping at the first fresh entry under capacity is enough. Both
        // the time limit and the count limit are enforced here.
        while (_order.Count > 0 && (_order.Peek().At < cutoff || _order.Count > Capacity))
        {
            // Removing from the set as each entry leaves the queue keeps the two holding the same
            // ids.
            _ids.Remove(_order.Dequeue().Id);
        }
    }
}
