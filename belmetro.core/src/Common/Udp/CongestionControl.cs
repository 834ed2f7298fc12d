namespace belmetro.core.Common.Udp;

/// <summary>
/// How much this UDP protocol will keep in flight. Pure arithmetic over measurements the caller
/// supplies, so a test can drive it without a timer or a wire.
/// </summary>
internal sealed class CongestionControl
{
    private readonly int _segment;
    private readonly int _minimumWindow;

    // Upper bound on the window: 32 MB.
    private const int MaximumWindow = 32 * 1024 * 1024;

    // How the window reacts to delay its own sends built up.
    private const double QueueFraction = 0.125;
    private const double QueueFloorMs = 2;
    private const double GranularityMs = 12;
    private const double ResolutionMs = 1;
    private const double HeavyLoss = 0.15;
    private const double LossMemory = 32;
    private const double SafeGain = 1.25;

    private double _window;
    private double _smoothedRttMs, _rttVarianceMs;
    private bool _haveRtt;
    private double _lossRate;           // Decays with confirmed frames, not with time.
    private double _deliveredBytes;
    private double _bestRateBytesPerSecond;
    private double _threshold = double.MaxValue;
    private bool _startup = true;
    private double _minRttMs = double.MaxValue;
    private DateTime _minRttAt = DateTime.MinValue;
    private DateTime _lastReduction = DateTime.MinValue;
    private double _backoff = 1;           // Grown on timeout, reset by an acknowledgement.
    private DateTime _deliveryStart = DateTime.MinValue;
    private static readonly TimeSpan MinRttLifetime = TimeSpan.FromSeconds(10);

    public CongestionControl(int segmentBytes)
    {
        _segment = Math.Max(1, segmentBytes);
        _minimumWindow = _segment * 2;
        // Example: 1,200-byte segments start with a 12,000-byte window and never go below 2,400
        // bytes.
        _window = _segment * 10;            // Ten segments to start.
    }

    /// <summary>
    /// _window itself may rise above 32 MB; the clamp applies only to what is reported.
    /// </summary>
    public int WindowBytes => (int)Math.Clamp(_window, _minimumWindow, MaximumWindow);
    public double MinRttMs => _minRttMs == double.MaxValue ? 0 : _minRttMs;
    public double SmoothedRttMs => _smoothedRttMs;
    public double RateBytesPerSecond => _bestRateBytesPerSecond;
    public bool InStartup => _startup;
    public long Acks { get; private set; }
    public long DelayBackoffs { get; private set; }
    public long LossBackoffs { get; private set; }
    public long Timeouts { get; private set; }
    public long IgnoredLosses { get; private set; }
    public double LossRate => _lossRate;

    public double PeakWindowBytes { get; private set; }   // For the end-of-run summary line.

    // RFC 6298 style: smoothed round trip plus four variances (at least the granularity), times the
    // timeout backoff, bounded to 60 ms..10 s; 400 ms before any measurement.
    public TimeSpan RetransmitTimeout => !_haveRtt
        ? TimeSpan.FromMilliseconds(400)
        : TimeSpan.FromMilliseconds(Math.Clamp((_smoothedRttMs + Math.Max(4 * _rttVarianceMs, GranularityMs)) * _backoff, 60, 10_000));

    // How far apart two segments are spaced: the window sent over one floor round trip times the
    // gain, with fifty milliseconds standing in when no floor has been measured yet.
    public TimeSpan PacingDelay
    {
        get
        {
            // Example: with a 10 ms floor and a 120,000-byte window, the rate is 12,000,000 × 1.25
            // bytes/s, so a 1,200-byte segment is spaced 80 µs apart.
            var floor = _minRttMs == double.MaxValue ? 50 : Math.Max(_minRttMs, ResolutionMs);
            var rate = WindowBytes * 1000d / floor * SafeGain;
            return rate > 0 ? TimeSpan.FromSeconds(_segment / rate) : TimeSpan.Zero;
        }
    }

    /// <summary>Whether one more segment fits under the window.</summary>
    public bool CanSend(int inFlightBytes) => inFlightBytes + _segment <= WindowBytes;

    /// <summary>
    /// A frame the peer now holds in full.
    /// </summary>
    /// <param name="bytes">Bytes newly removed from the flight.</param>
    /// <param name="segments">Frame level ackings in that removal, 0 for a window update.</param>
    /// <param name="rttMs">Measured round trip, or negative when there is no sample.</param>
    /// <param name="ackDelayMs">The peer's own holding time of this acknowledgement; negative or 0
    /// when it has none to report.</param>
    public void OnAck(int bytes, int segments, double rttMs, double ackDelayMs, DateTime now)
    {
        Acks += segments;
        _backoff = 1;
        // With LossMemory at 32, an ack covering 8 frames removes a quarter of the loss rate; 32
        // or more clears it.
        _lossRate -= _lossRate * Math.Min(1, segments / LossMemory);
        Rtt(rttMs, ackDelayMs, now);
        Rate(bytes, now);

        // Delay is checked before growth, so a queue that is building cuts the window even while
        // in startup.
        if (Congested())
        {
            _startup = false;
            _threshold = _window;
            DelayBackoffs++;
            // Cut the window by up to 30%, in proportion to how far the delay exceeds the tolerance.
            var excess = _smoothedRttMs - MinRttMs;
            var tolerance = Math.Max(QueueFloorMs, MinRttMs * QueueFraction);
            // Example: a 40 ms floor gives a 5 ms tolerance; a smoothed RTT of 47.5 ms is 7.5 ms
            // over, severity 0.5, so the window is cut by 15%.
            var severity = Math.Min(1, (excess - tolerance) / Math.Max(tolerance, ResolutionMs));
            Reduce(1 - 0.3 * severity, now);
            return;
        }

        // Startup grows by every byte acked, with no limit, until _threshold is set by a loss, a
        // delay signal or a timeout.
        if (_startup && _window < _threshold) { _window += bytes; Peak(); return; }         // One segment per arriving one: doubles per round trip.

        _startup = false;
        // The window the measured rate fills in one floor round trip, with 25% headroom.
        var windowTime = _bestRateBytesPerSecond * Math.Max(MinRttMs, ResolutionMs) / 1000 * SafeGain;
        if (_window < windowTime) _window = Math.Min(windowTime, _window + bytes);          // Grow toward what the measured rate supports.
        else _window += (double)_segment * bytes / Math.Max(_window, _segment);              // About one segment per window.
        Peak();
    }

    private void Peak() { if (_window > PeakWindowBytes) PeakWindowBytes = _window; }

    /// <summary>The peer did not show a frame we sent.</summary>
    public void OnLoss(int segments, DateTime now)
    {
        LossBackoffs += segments;
        // Scattered losses are ignored until the decaying rate reaches 15%, unless delay already
        // shows a queue.
        _lossRate += (1 - _lossRate) * Math.Min(1, segments / LossMemory);

        if (!Congested() && _lossRate < HeavyLoss)
        {
            IgnoredLosses++;
            return;
        }

        _startup = false;
        _threshold = _window;
        Reduce(0.85, now);
    }

    private bool Congested()
    {
        if (!_haveRtt) return false;
        var delay = _smoothedRttMs - MinRttMs;
        return delay > Math.Max(QueueFloorMs, MinRttMs * QueueFraction);
    }

    /// <summary>No acknowledgement arrived in time.</summary>
    public void OnTimeout(DateTime now)
    {
        Timeouts++;
        // The backoff doubles up to eight times and goes back to 1 on the next ack.
        _backoff = Math.Min(_backoff * 2, 8);
        _startup = true;
        _threshold = Math.Max(_minimumWindow, _window / 2);
        _window = _minimumWindow;
        _lastReduction = now;

        // After a timeout the old path floor may be stale, so it is measured again from the next
        // sample.
        _minRttAt = DateTime.MinValue;      // We re-measure.
        _minRttMs = double.MaxValue;
    }

    /// <remarks>
    /// At most once per floor round trip: another signal within the same round trip brings no new
    /// information.
    /// </remarks>
    private void Reduce(double factor, DateTime now)
    {
        var since = (now - _lastReduction).TotalMilliseconds;
        // Example: with a 30 ms floor, a second signal 20 ms after a cut does nothing.
        if (_lastReduction != DateTime.MinValue && since < Math.Max(MinRttMs, ResolutionMs)) return;

        _lastReduction = now;
        _window = Math.Max(_minimumWindow, _window * factor);
    }

    private void Rtt(double rttMs, double ackDelayMs, DateTime now)
    {
        if (rttMs < 0) return;

        // A floor older than ten seconds is replaced by the next sample even if that sample is
        // higher, so the floor can rise when the route changes.
        var lifetimeEnded = now - _minRttAt > MinRttLifetime;
        if (rttMs < _minRttMs || lifetimeEnded) { _minRttMs = rttMs; _minRttAt = now; }

        // The peer's ack hold time is subtracted only when it does not carry the sample below the
        // floor.
        var adjusted = rttMs;
        if (ackDelayMs > 0 && rttMs - ackDelayMs >= _minRttMs)
            adjusted = rttMs - ackDelayMs;

        // The first sample sets the variance to half of itself, as RFC 6298 does.
        if (!_haveRtt) { _haveRtt = true; _smoothedRttMs = adjusted; _rttVarianceMs = adjusted / 2; return; }

        var error = adjusted - _smoothedRttMs;
        _smoothedRttMs += error / 8;
        _rttVarianceMs += (Math.Abs(error) - _rttVarianceMs) / 4;
    }

    private void Rate(int bytes, DateTime now)
    {
        if (_deliveryStart == DateTime.MinValue) { _deliveryStart = now; _deliveredBytes = bytes; return; }

        _deliveredBytes += bytes;
        var elapsed = (now - _deliveryStart).TotalMilliseconds;
        // Rate samples span at least one floor round trip and never less than 20 ms, so a burst of
        // acks does not overstate the rate.
        var horizon = Math.Max(MinRttMs, 20);
        if (elapsed < horizon) return;

        var measured = _deliveredBytes * 1000 / elapsed;
        // The best rate falls by only 10% per sample, so one slow interval does not collapse it.
        _bestRateBytesPerSecond = Math.Max(measured, _bestRateBytesPerSecond * 0.9);
        _deliveryStart = now;
        _deliveredBytes = 0;
    }
}
