using System;
using System.Collections.Generic;

namespace belmetro.client.RemoteDesktop;

/// <summary>Rates over the last ~2s. Each call passes the current counters, so rates advance
/// exactly when samples arrive and freeze in between.</summary>
public sealed class DesktopMeter
{
    /// <summary>
    /// Oldest sample is dropped once it is more than 2000 ms older than the newest, keeping at
    /// least two.
    /// </summary>
    private const long WindowMs = 2000;

    private readonly long _startedAt;
    private readonly long _startBytes;
    private readonly Queue<(long T, long Bytes, long Frames)> _samples = [];

    /// <summary>
    /// now and bytes must use the same clock and counter as later Sample calls; frames start at 0.
    /// </summary>
    public DesktopMeter(long now, long bytes)
    {
        _startedAt = now;
        _startBytes = bytes;
        _samples.Enqueue((now, bytes, 0));
    }

    public double FramesPerSecond { get; private set; }
    public double MegabitsPerSecond { get; private set; }
    public double PeakMegabitsPerSecond { get; private set; }
    public double KilobytesPerFrame { get; private set; }
    public double TotalMegabytes { get; private set; }
    public TimeSpan Connected { get; private set; }

    /// <summary>The window only slides when a second sample exists inside it, so no calls
    /// freeze the rates instead of decaying them to 0.</summary>
    public void Sample(long now, long bytes, long frames)
    {
        _samples.Enqueue((now, bytes, frames));
        // Keeping two samples means a gap longer than the window still measures across that gap
        // rather than losing the baseline.
        while (_samples.Count > 2 && now - _samples.Peek().T > WindowMs)
            _samples.Dequeue();

        var (t0, bytes0, frames0) = _samples.Peek();
        double seconds = (now - t0) / 1000.0;
        // Two samples with the same timestamp leave the previous rates in place instead of
        // dividing by zero.
        if (seconds > 0)
        {
            FramesPerSecond = (frames - frames0) / seconds;
            // 250,000 bytes over 2 s gives 1 Mbps.
            MegabitsPerSecond = (bytes - bytes0) * 8 / 1e6 / seconds;
            PeakMegabitsPerSecond = Math.Max(PeakMegabitsPerSecond, MegabitsPerSecond);
            // With no new frames in the window the per-frame size is reported as 0.
            KilobytesPerFrame = frames > frames0 ? (bytes - bytes0) / 1024.0 / (frames - frames0) : 0;
        }

        // Totals count from the constructor's byte counter, not from zero.
        TotalMegabytes = (bytes - _startBytes) / 1e6;
        Connected = TimeSpan.FromMilliseconds(now - _startedAt);
    }
}
