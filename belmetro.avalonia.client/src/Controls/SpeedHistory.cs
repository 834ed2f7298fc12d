using System;
using belmetro.core.Utils;

namespace belmetro.avalonia.client.Controls;

/// <summary>
/// The data that is used for speed graphs. It keeps the data for at most the last 24 hours
/// in the background.
/// </summary>
public sealed class SpeedHistory
{
	public const int Capacity = 24 * 60 * 60;

	// One speed for each second. Four values of 4 bytes for each second, so this uses about 1.4 MB.
	private readonly float[] _uploadPayload = new float[Capacity];
	private readonly float[] _uploadOverhead = new float[Capacity];
	private readonly float[] _downloadPayload = new float[Capacity];
	private readonly float[] _downloadOverhead = new float[Capacity];
	private int _next;
	private ByteTotals _last;
	private object _lastSource = null!;
	private TimeSpan? _lastAt;

	// Measurements can come at any interval. Count them together until a full second is reached.
	private double _pendingSeconds;
	private double _pendingUploadPayload, _pendingUploadOverhead, _pendingDownloadPayload, _pendingDownloadOverhead;

	/// <summary>
	/// The number of seconds stored.
	/// </summary>
	public int Count { get; private set; }

	/// <summary>
	/// The number of seconds stored since the start of the history.
	/// </summary>
	public long Total { get; private set; }

	/// <summary>
	/// The time of the latest stored second.
	/// </summary>
	public DateTime NewestAt { get; private set; }

	/// <summary>
	/// This is raised after new seconds are stored. This way the graph does not
	/// check the data again and again with a timer.
	/// </summary>
	public event Action? Sampled;

	/// <summary>
	/// Adds a measurement of byte totals. The difference from the previous measurement,
	/// over the time between them, is the speed. Time that does not fill a whole second
	/// is kept until the next measurement.
	/// </summary>
	public void Record(ByteTotals totals, object source, TimeSpan at)
	{
		if (_lastAt is not { } previousAt) // The first measurement only provides a starting point.
		{
			_lastAt = at;
			_last = totals;
			_lastSource = source;
			return;
		}

		double seconds = (at - previousAt).TotalSeconds;
		// _last and _lastAt stay as they are, so the next measurement is compared with the last
		// accepted one.
		if (seconds <= 0) return; // Do nothing if there is no time between the measurements.

		// Totals from a different source, or from no source, cannot be compared. The interval
		// therefore counts as zero bytes while its time still passes.
		ByteTotals previous = source is not null && ReferenceEquals(source, _lastSource) ? _last : totals;
		_pendingSeconds += seconds;

		// A total that drops counts as zero instead of a negative speed.
		_pendingUploadPayload += Math.Max(0, totals.UploadPayload - previous.UploadPayload);
		_pendingUploadOverhead += Math.Max(0, totals.UploadOverhead - previous.UploadOverhead);
		_pendingDownloadPayload += Math.Max(0, totals.DownloadPayload - previous.DownloadPayload);
		_pendingDownloadOverhead += Math.Max(0, totals.DownloadOverhead - previous.DownloadOverhead);

		_last = totals;
		_lastSource = source;
		_lastAt = at;

		if (_pendingSeconds < 1) return;
		// Fill complete seconds with the average byte count. Move the extra fraction to the next measurement.
		int wholeSeconds = (int)Math.Floor(_pendingSeconds);
		double remainder = _pendingSeconds - wholeSeconds;
		// The share of the pending bytes that belongs to the leftover fraction of a second.
		double carried = remainder / _pendingSeconds;

		float up = (float)(_pendingUploadPayload / _pendingSeconds);
		float upOverhead = (float)(_pendingUploadOverhead / _pendingSeconds);
		float down = (float)(_pendingDownloadPayload / _pendingSeconds);
		float downOverhead = (float)(_pendingDownloadOverhead / _pendingSeconds);

		// The ring buffer is only as long as its capacity. If the timer stops and lags for a long time,
		// the seconds missing get ignored.
		for (int i = 0; i < Math.Min(wholeSeconds, Capacity); i++)
		{
			_uploadPayload[_next] = up;
			_uploadOverhead[_next] = upOverhead;
			_downloadPayload[_next] = down;
			_downloadOverhead[_next] = downOverhead;
			_next = (_next + 1) % Capacity;
			Count = Math.Min(Count + 1, Capacity);
			// Total never wraps, unlike the index. Columns are counted from it, so they stay in
			// place.
			Total++;
		}

		_pendingSeconds = remainder;
		_pendingUploadPayload *= carried;
		_pendingUploadOverhead *= carried;
		_pendingDownloadPayload *= carried;
		_pendingDownloadOverhead *= carried;

		// This is the wall-clock time of the call, not the at argument.
		NewestAt = DateTime.Now;
		Sampled?.Invoke();
	}

	/// <summary>
	/// The speed <paramref name="age"/> seconds before the latest second.
	/// </summary>
	public double At(SpeedSeries series, int age)
	{
		// The second modulo keeps the index non-negative. With _next at 0 and age 0 it gives
		// 86399.
		int i = ((_next - 1 - age) % Capacity + Capacity) % Capacity;
		float value = series switch
		{
			SpeedSeries.TotalUpload => _uploadPayload[i] + _uploadOverhead[i],
			SpeedSeries.TotalDownload => _downloadPayload[i] + _downloadOverhead[i],
			SpeedSeries.PayloadUpload => _uploadPayload[i],
			SpeedSeries.PayloadDownload => _downloadPayload[i],
			SpeedSeries.OverheadUpload => _uploadOverhead[i],
			SpeedSeries.OverheadDownload => _downloadOverhead[i],
			_ => 0,
		};
		return value;
	}

	/// <summary>
	/// Returns the last <paramref name="seconds"/> seconds in time columns of <paramref name="span"/> seconds.
	/// Each number in the result is the average speed of the seconds in one column of the graph.
	/// </summary>
	public Blocks Averages(SpeedSeries series, int seconds, int span)
	{
		span = Math.Max(1, span);
		// Only finished columns are returned, so a column's value never changes once drawn. With
		// Total 1000 and span 12, the last column covers seconds 984 to 995.
		long newest = Total / span;
		// Early on, Total minus seconds is negative, and columns before storedFrom come back as
		// NaN. With Total 100, 300 seconds and span 1, the first 200 values are NaN.
		long oldest = FloorDiv(Total - seconds, span);
		long storedFrom = Total - Count;

		int n = (int)Math.Max(0, newest - oldest);
		double[] values = new double[n];
		for (int i = 0; i < n; i++)
		{
			// Time (in seconds) of the start of the column
			long start = (oldest + i) * span;
			long end = start + span;
			double sum = 0;
			int count = 0;
			// Seconds that were already overwritten are skipped, so a partly overwritten column
			// averages only what remains.
			for (long t = Math.Max(start, storedFrom); t < end; t++)
			{
				sum += At(series, (int)(Total - 1 - t));
				count++;
			}
			values[i] = count == 0 ? double.NaN : sum / count;
		}
		return new(oldest, span, values);
	}

	/// <summary>
	/// This rounds toward negative infinity, unlike C# division: -7 divided by 3 gives -3, not -2.
	/// It needs b &gt; 0.
	/// </summary>
	private static long FloorDiv(long a, long b) => a < 0 ? -((-a + b - 1) / b) : a / b;
}

/// <summary>
/// Speeds for every time column. Columns are counted from the start of the history in steps of Span seconds,
/// so they stay in place when new seconds are added.
/// The value NaN means nothing was measured during that time column.
/// </summary>
public readonly record struct Blocks(long First, int Span, double[] Values);
