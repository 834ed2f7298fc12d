using System.Collections.Concurrent;

namespace belmetro.core.Utils;

/// <summary>
/// Keeps byte counts for the current and previous wall-clock second in two slots chosen by the
/// second's parity, so a rate covers at most the last two seconds.
/// Also keeps named calculators of its own kind, shared between a server and its sessions.
/// </summary>
public sealed class BandwidthCounter
{
    private readonly long[] _seconds = new long[2];
    private readonly object _syncLock = new();
    private DateTime _lastAddedTime;
    private readonly ConcurrentDictionary<string, BandwidthCounter> _calculators = new();

    public void AddByteCount(long byteCount)
    {
        var nowTime = DateTime.UtcNow;
        lock (_syncLock)
        {
            var elapsedTime = nowTime - _lastAddedTime;
            _lastAddedTime = nowTime;
            // Even seconds use slot 0, odd ones slot 1.
            var index = nowTime.Second % 2;
            // A gap longer than the time already gone in this second (to the tick: whole
            // milliseconds would call an add in the same millisecond older) means the last add
            // was in an earlier second, so this slot holds stale bytes and is overwritten rather
            // than added to.
            if (elapsedTime.Ticks > nowTime.Ticks % TimeSpan.TicksPerSecond)
                _seconds[index] = byteCount;
            else
                _seconds[index] += byteCount;
        }
    }

    /// <summary>
    /// Bytes per second over the current second plus the one before it; zero once nothing has been
    /// added for more than that span.
    /// </summary>
    public double GetBandwith()
    {
        var nowTime = DateTime.UtcNow;
        lock (_syncLock)
        {
            var elapsedTime = nowTime - _lastAddedTime;
            var currentSlot = nowTime.Second % 2;
            var previousSlot = currentSlot == 0 ? 1 : 0;
            // No add so far this second: the slot for this second still holds bytes from two
            // seconds back.
            if (elapsedTime.Ticks > nowTime.Ticks % TimeSpan.TicksPerSecond)
                _seconds[currentSlot] = 0;
            // Nothing added during the previous second either, so both slots are stale.
            if (elapsedTime.Ticks > TimeSpan.TicksPerSecond + nowTime.Ticks % TimeSpan.TicksPerSecond)
            {
                _seconds[previousSlot] = 0;
                return 0;
            }

            // The window is one full second plus the part of this one gone so far; at 250 ms, 1500
            // bytes give 1500 / 1.25 = 1200 bytes per second.
            return (_seconds[currentSlot] + _seconds[previousSlot]) / ((1000.0 + nowTime.Millisecond) / 1000.0);
        }
    }

    /// <summary>Adds a calculator under <paramref name="name"/>; an existing one is kept.</summary>
    public void CreateCalculator(string name) => _calculators.TryAdd(name, new BandwidthCounter());

    public void RemoveCalculator(string name) => _calculators.TryRemove(name, out _);

    /// <summary>Counts bytes on the named calculator; a name not (or no longer) created is ignored.</summary>
    public void AddCount(string name, long count)
    {
        if (_calculators.TryGetValue(name, out var calculator))
            calculator.AddByteCount(count);
    }

    /// <summary>Bytes per second of the named calculator; zero for an unknown name.</summary>
    public double GetAverageSpeed(string name) =>
        _calculators.TryGetValue(name, out var calculator) ? calculator.GetBandwith() : 0;
}
