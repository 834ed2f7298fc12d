/*
 * Holds the state of one file transfer for data binding. Raw values such as speeds, sizes, times
 * and status are stored in fields, and display strings (speed, ETA, duration, status text) are
 * derived from them on each read. Setters raise change notifications through the inherited
 * SetField and OnPropertyChanged, and they also notify the derived properties that read the same
 * field, so a bound view refreshes them too. Callers supply the numbers: TransferredBytes,
 * ActualSize and the speed properties are set from outside and are never computed here.
 */
using System;

namespace belmetro.client.Transfers;

public class TransferItem : NotifyBase
{
    private bool _hasSpeedLimit;
    private double _speedLimit;

    /// <summary>
    /// Both values are stored together; SpeedLimit and SpeedLimitMbit are notified.
    /// </summary>
    public void SetSpeedLimit(bool hasSpeedLimit, double speedLimit)
    {
        // Both fields are assigned before either notification, so a listener reacting to
        // SpeedLimit already sees the matching SpeedLimitMbit.
        _hasSpeedLimit = hasSpeedLimit;
        _speedLimit = speedLimit;
        OnPropertyChanged(nameof(SpeedLimit));
        OnPropertyChanged(nameof(SpeedLimitMbit));
    }

    public string SpeedLimit
    {
        get
        {
            if (!_hasSpeedLimit)
                return "Unlimited";
            return $"{_speedLimit:#######.0}Mbps";
        }
    }

    public int? SpeedLimitMbit
    {
        get
        {
            // Null when there is no limit or the limit is not positive; the negated comparison
            // also sends NaN to null. Otherwise the value is rounded and floored at 1, so 0.4
            // gives 1 and 2.5 gives 2, because Math.Round rounds midpoints to even by default.
            if (!_hasSpeedLimit || !(_speedLimit > 0))
                return null;
            return (int)Math.Max(1, Math.Round(_speedLimit));
        }
    }

    /// <summary>
    /// Starts at -1 until a caller assigns a position.
    /// </summary>
    private int _order = -1;
    public int Order
    {
        get { return _order; }
        set { SetField(ref _order, value); }
    }

    public object? Job { get; set; }

    public string? ShareId { get; set; }

    public string? ShareName { get; set; }

    public long Offset { get; set; }

    public TransferDirection SendDirection { get; set; }

    public belmetro.server.FileServer.FileExcistIntent Intent { get; set; }
    public uint FileId { get; set; }

    public string Size { get; set; } = null!;

    public long ActualSize { get; set; }

    private double _progress;
    public double Progress
    {
        get { return _progress; }
        set
        {
            // Changes smaller than 0.00001 are ignored, so repeated updates with the same value
            // raise no notifications. ProgressText is notified as well because it reads the same
            // field.
            if (Math.Abs(_progress - value) < 0.00001)
                return;
            _progress = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ProgressText));
        }
    }

    public string ProgressText => $"{_progress}%";
    private double _offsetProgress;
    public double OffsetProgress
    {
        get { return _offsetProgress; }
        set
        {
            if (Math.Abs(_offsetProgress - value) < 0.00001)
                return;
            _offsetProgress = value;
            OnPropertyChanged();
        }
    }

    // byte/s → Kbps or Mbps
    private static string FormatBitsPerSecond(double bytesPerSecond)
    {
        // Input is bytes per second. For example, 200,000 B/s is 1,600,000 bits, which is above
        // the million threshold and gives 1.6Mbps. 100,000 B/s is 800,000 bits and gives
        // 800.0Kbps.
        double bits = bytesPerSecond * 8;

        if (bits > 1000 * 1000)
        {
            return $"{Math.Round(bits / 1000 / 1000, 1):### ### ### ### ##0.0}Mbps";
        }
        return $"{Math.Round(bits / 1000, 1):### ### ### ### ##0.0}Kbps";
    }

    // instantanous speed (bytes/s), formatted as bit/s
    public string Speed => FormatBitsPerSecond(_actualSpeed);

    // average speed (bytes/s), formatted as bit/s
    public string AvgSpeed => FormatBitsPerSecond(_actualAvgSpeed);

    public string PastTime => new TimeSpan(0).ToString(@"c");

    // Estimated time of completion (ETA) = remaining bytes / average speed.
    public string Eta
    {
        get
        {
            if (_status == TransferStatus.Finished)
                return "-";
            // The ETA is the remaining bytes divided by the average speed, truncated to whole
            // seconds. For example, a size of 10,000,000 with 4,000,000 transferred at 500,000 B/s
            // gives 12 s, shown as 00:00:12.
            if (_actualAvgSpeed <= 0)
                return "∞";   // avoid div-by-zero/negative ETA

            TimeSpan estimated = new TimeSpan(
                0, 0,
                0, (int)((ActualSize - TransferredBytes) / _actualAvgSpeed), 0);
            OnPropertyChanged(nameof(Duration));
            return estimated.ToString(@"c");
        }
    }

    private DateTime _startTime = DateTime.MinValue;
    public DateTime StartTime
    {
        get { return _startTime; }
        set
        {
            if (_startTime == value)
                return;
            _startTime = value;
            OnPropertyChanged(nameof(Duration));
        }
    }
    private DateTime _stopTime = DateTime.MinValue;
    public DateTime StopTime
    {
        get { return _stopTime; }
        set
        {
            if (_stopTime == value)
                return;
            _stopTime = value;
            OnPropertyChanged(nameof(Duration));
        }
    }
    public string Duration
    {
        get
        {
            if (_startTime == DateTime.MinValue)
                return string.Empty;
            // Until StopTime is set, the end point is the current clock, so a running transfer
            // reports a growing value on each read.
            DateTime to = _stopTime == DateTime.MinValue ? DateTime.Now : _stopTime;

            TimeSpan elapsed = to - _startTime;
            // Total hours are used rather than the Hours component, so 26 hours 5 minutes 3
            // seconds shows as 26:05:03 instead of wrapping at a day.
            return $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
        }
    }

    private double _actualSpeed;
    public double ActualSpeed
    {
        get { return _actualSpeed; }
        set
        {
            // A change in the current speed also notifies Speed and Eta, so both are re-read by
            // the view.
            if (Math.Abs(_actualSpeed - value) < 0.00001)
                return;
            _actualSpeed = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Speed));
            OnPropertyChanged(nameof(Eta));
        }
    }
    private double _actualAvgSpeed;
    public double ActualAvgSpeed
    {
        get { return _actualAvgSpeed; }
        set
        {
            if (Math.Abs(_actualAvgSpeed - value) < 0.00001)
                return;
            _actualAvgSpeed = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(AvgSpeed));
       }
    }

    public string FileName { get; set; } = null!;

    public string SourceFile { get; set; } = null!;

    public string SourceFolder { get; set; } = null!;

    public string Direction { get; set; } = null!;

    public long TransferredBytes { get; set; }

    public string DestinationFile { get; set; } = null!;

    public string DestinationFolder { get; set; } = null!;

    public string Prio { get; set; } = null!;

    private string _statusText = string.Empty;
    public string StatusText
    {
        get { return _statusText; }
        // StatusTooltip is notified only when the value actually changed, since it falls back to
        // this text.
        set { if (SetField(ref _statusText, value)) OnPropertyChanged(nameof(StatusTooltip)); }
    }
    private string? _statusDetail;
    public string? StatusDetail
    {
        get { return _statusDetail; }
        set { if (SetField(ref _statusDetail, value)) OnPropertyChanged(nameof(StatusTooltip)); }
    }
    /// <summary>Hover tooltip: the detail when one exists, else the status label.</summary>
    public string StatusTooltip => string.IsNullOrEmpty(_statusDetail) ? _statusText : _statusDetail!;
    private TransferStatus _status;
    public TransferStatus Status
    {
        get { return _status; }
        set
        {
            // Returning when the value is unchanged skips the text mapping and the extra
            // notifications.
            if (!SetField(ref _status, value))
                return;
            
            // Queued and Pending share the label "Pending"; any status not listed maps to an empty
            // string.
            StatusText = value switch
            {
                TransferStatus.Error => "Error",
                TransferStatus.Pending => "Pending",
                TransferStatus.Queued => "Pending",
                TransferStatus.Transferring => "Transferring",
                TransferStatus.Finished => "Finished",
                TransferStatus.Stopped => "Stopped",
                _ => string.Empty
            };

            // Eta depends on status because a finished transfer shows "-", so the view must
            // re-read it whenever the status changes.
            OnPropertyChanged(nameof(Eta));

            OnPropertyChanged(nameof(IsStatusError));
        }
    }

    /// <summary>True once failed.</summary>
    public bool IsStatusError => _status == TransferStatus.Error;
    private bool _isVisible;
    public bool IsVisible
    {
        get { return _isVisible; }
        set { SetField(ref _isVisible, value); }
    }

}
