using System.Diagnostics;
using belmetro.core.Desktop;

namespace belmetro.server.Desktop;

/// <summary>
/// One desktop, wherever it comes from, made safe to share. It dedupes frames so a
/// viewer's thread waits instead of harvesting the same picture many times a second, and
/// several viewers agree on one frame and one timestamp.
/// </summary>
public sealed class DesktopHost : IDisposable
{
	private readonly object _lock = new();
	private readonly IDesktopSource _source;
	private readonly DesktopFrame _latest = new();
	private readonly Stopwatch _since = new();
	private static readonly TimeSpan ClipboardInterval = TimeSpan.FromMilliseconds(250);
	private readonly Stopwatch _clipboardSince = new();
	private ClipboardContent? _clipboard;
	private long _clipboardVersion;
	private IDesktopAudio? _audio;
	private readonly object _audioLock = new();
	private Action<byte[], int, int, uint>[] _listeners = [];
	private readonly Dictionary<object, DesktopRect> _areas = [];
	private readonly Dictionary<object, int> _rates = [];
	private TimeSpan _minInterval = Interval(60);
	private TaskCompletionSource _arrived = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private DesktopRect? _readArea;
	private long _sourceVersion = long.MinValue;
	private DesktopRect? _wantedRead;
	private long _version;
	private uint _takenAt;
	private bool _disposed;

	public DesktopHost(IDesktopSource source)
	{
		_source = source;
		// The source knows a frame has been delivered. The host wakes its own waiters
		// once; each watcher closes as it wakes, so a viewer that needs the next frame
		// asks for it rather than finding a wake it has never used.
		_source.FrameArrived += OnFrameArrived;
	}

	/// <summary>The smallest time between real reads. With several viewers the fastest
	/// requested frame rate sets it.</summary>
	public TimeSpan MinInterval { get { lock (_lock) return _minInterval; } }

	/// <summary>
	/// Ticks are 100 ns, so 60 fps gives 7,500,000 / 60 = 125,000 ticks, or 12.5 ms. A rate of zero
	/// would divide by zero, and SetFrameRate never passes one.
	/// </summary>
	private static TimeSpan Interval(int framesPerSecond) => TimeSpan.FromTicks(7_500_000L / framesPerSecond);

	public void SetFrameRate(object viewer, int framesPerSecond)
	{
		lock (_lock)
		{
			// A rate of zero or less withdraws this viewer's request instead of being stored.
			if (framesPerSecond <= 0) _rates.Remove(viewer); else _rates[viewer] = framesPerSecond;
			var rate = 60;
			// The fastest viewer sets the pace for everyone. With no requests left, the default of
			// 60 applies again.
			if (_rates.Count > 0) { rate = 1; foreach (var r in _rates.Values) rate = Math.Max(rate, r); }
			_minInterval = Interval(rate);
		}
	}

	/// <summary>A source counts its deliveries, so a viewer can tell "no new frame" from "a
	/// new frame byte-identical to one it's holding" and wait for the first without spinning.</summary>
	public bool Versioned => _source.FrameVersion >= 0;

	/// <summary>Waits until the source delivers a frame, or the timeout elapses.</summary>
	public async Task WaitForFrameAsync(TimeSpan timeout, CancellationToken cancellationToken)
	{
		Task arrived;
		// The task is taken under the lock because OnFrameArrived swaps it. A waiter holds the one
		// that was current when it asked, so a frame that arrived earlier does not wake it.
		lock (_lock) arrived = _arrived.Task;
		// WhenAny never throws, so a timeout returns quietly. Only cancellation is raised, on the
		// next line.
		await Task.WhenAny(arrived, Task.Delay(timeout, cancellationToken)).ConfigureAwait(false);
		cancellationToken.ThrowIfCancellationRequested();
	}

	private void OnFrameArrived()
	{
		TaskCompletionSource arrived;
		// A fresh source goes in before the old one completes, so a waiter woken by this frame
		// that asks again waits for the next frame.
		lock (_lock) { arrived = _arrived; _arrived = new(TaskCreationOptions.RunContinuationsAsynchronously); }
		arrived.TrySetResult();
	}

	public string Name => _source.Name;

	/// <summary>
	/// Reads the current frame into the caller's buffer. The version tells you whether
	/// that's new since last time; the host owns the clock, so several viewers agree on
	/// one frame and one timestamp. When the screen hasn't changed the version is
	/// returned without a copy.
	/// </summary>
	public long Read(DesktopFrame into) => Read(into, out _);

	/// <summary>As <see cref="Read(DesktopFrame)"/>, plus when the host captured that frame.</summary>
	public long Read(DesktopFrame into, out uint takenAt, long has = -1)
		=> Read(into, null, out takenAt, has);

	/// <summary>As <see cref="Read(DesktopFrame,out uint,long)"/>, but only <paramref name="area"/>.
	/// A source that can't cut the area captures the whole screen, and the host crops it.</summary>
	public long Read(DesktopFrame into, DesktopRect? area, out uint takenAt, long has = -1)
	{
		lock (_lock)
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			// One capture per interval for every viewer; a different wanted area needs a new one.
			var wanted = WantedArea();
			// A read is skipped only when the interval has not passed and the wanted area is
			// unchanged. A new union of areas forces a capture even inside the interval.
			if (!(_since.IsRunning && _since.Elapsed < MinInterval && wanted == _wantedRead))
			{
				var sourceVersion = _source.FrameVersion;
				// A versioned source that has delivered nothing new is not captured again.
				if (sourceVersion < 0 || sourceVersion != _sourceVersion || wanted != _wantedRead)
				{
					// Ask for the area first: a source that can't will say so and the whole
					// screen is captured instead.
					bool captured;
					if (wanted is { } a && _source.CaptureArea(_latest, a))
					{
						captured = true;
						_readArea = a;
					}
					else
					{
						captured = _source.Capture(_latest);
						_readArea = null;
					}
					// This is recorded even when capture fails, so the next read inside the
					// interval does not retry for the same area.
					_wantedRead = wanted;
					if (captured)
					{
						_version++;
						_takenAt = DesktopProtocol.Now();
						// The version, timestamp and source count move only on a successful
						// capture. A failed capture leaves every viewer on the last good frame.
						_sourceVersion = sourceVersion;
					}
				}
				_since.Restart();
			}

			takenAt = _takenAt;
			// Nothing has been captured yet.
			if (_version == 0) return -1;
			// The copy is skipped only when the caller already holds this version at the size it
			// asked for. A change of size or area forces a copy even at the same version.
			if (has != _version || into.Width != (area?.Width ?? _latest.Width) || into.Height != (area?.Height ?? _latest.Height))
				CopyArea(into, area);
			return _version;
		}
	}

	private void CopyArea(DesktopFrame into, DesktopRect? area)
	{
		// Without an area, the whole latest frame is copied.
		if (area is not { } a) { _latest.CopyTo(into); return; }
		// What the source actually made, which is the whole frame when the area wasn't cut.
		var got = _readArea ?? new DesktopRect(0, 0, _latest.Width, _latest.Height);
		// The requested area does not lie inside what was captured. into keeps the requested size,
		// but only the part that fits is copied, starting at got's corner.
		if (!got.Contains(a))
		{
			into.Resize(a.Width, a.Height);
			a = new(got.X, got.Y, Math.Min(a.Width, got.Width), Math.Min(a.Height, got.Height));
		}
		else into.Resize(a.Width, a.Height);

		// These are the offsets inside _latest. For example, area (100,50) in a capture cut at
		// (80,40) starts at column 20, row 10.
		var left = a.X - got.X;
		var top = a.Y - got.Y;
		var from = _latest.Pixels;
		var to = into.Pixels;
		var fromWidth = _latest.Width;
		var toWidth = into.Width;
		var width = a.Width;
		// Rows are split into bands for parallel copying. The second argument is the byte count, 4
		// bytes per pixel.
		Bands.For(a.Height, (long)a.Height * width * 4,
			(first, last) =>
			{
				for (var y = first; y < last; y++)
					Buffer.BlockCopy(from, ((top + y) * fromWidth + left) * 4,
						to, y * toWidth * 4, width * 4);
			});
	}

	/// <summary>Sets the area a viewer shows, or clears it when <paramref name="area"/> is null.</summary>
	public void SetArea(object viewer, DesktopRect? area)
	{
		lock (_lock)
		{
			if (area is { } a) _areas[viewer] = a;
			else _areas.Remove(viewer);
		}
	}

	/// <summary>The one area the source is left to crop to, or none: the union of every
	/// viewer's area.</summary>
	private DesktopRect? WantedArea()
	{
		DesktopRect? total = null;
		foreach (var area in _areas.Values)
			total = total is { } soFar ? DesktopRect.Union(soFar, area) : area;
		return total;
	}

	/// <summary>Where this desktop's files land, for a viewer's drop. Null when disposed or
	/// when the source has none.</summary>
	public string? DropFolder { get { lock (_lock) return _disposed ? null : _source.DropFolder; } }

	public IReadOnlyList<DesktopMonitor> Monitors { get { lock (_lock) return _disposed ? [] : _source.Monitors; } }

	public void Key(uint keysym, bool down) { lock (_lock) if (!_disposed) _source.Key(keysym, down); }
	public void Pointer(int x, int y, int buttons) { lock (_lock) if (!_disposed) _source.Pointer(x, y, buttons); }

	public bool KeyScancode(ushort scancode, bool down) { lock (_lock) return !_disposed && _source.KeyScancode(scancode, down); }

	/// <summary>Whether the source can only move the pointer by relative motion. Clients
	/// check this and send deltas instead of absolute positions.</summary>
	public bool MovesRelative { get { return _source.MovesRelative; } }

	/// <summary>See <see cref="MovesRelative"/>.</summary>
	public void PointerRelative(int dx, int dy, int buttons) { lock (_lock) if (!_disposed) _source.PointerRelative(dx, dy, buttons); }

	public bool Scroll(int dx, int dy) { lock (_lock) return !_disposed && _source.Scroll(dx, dy); }

	public bool DrawsCursor { get { lock (_lock) return _source.DrawsCursor; } set { lock (_lock) if (!_disposed) _source.DrawsCursor = value; } }

	public DesktopCursor? Cursor(long known) { lock (_lock) return _disposed ? null : _source.Cursor(known); }

	/// <summary>Sets the lock keys' state on the desktop — lock keys are state, shared by
	/// every viewer.</summary>
	public void Locks(bool capsLock, bool numLock, bool scrollLock) { lock (_lock) if (!_disposed) _source.Locks(capsLock, numLock, scrollLock); }

	public bool Resize(int width, int height) { lock (_lock) return !_disposed && _source.Resize(width, height); }

	/// <summary>Takes plain text from one viewer to the desktop's clipboard.
	/// <see cref="Clipboard(ClipboardContent)"/> sets rich text and images.</summary>
	public void Clipboard(string text) => Clipboard(new ClipboardContent(text, null, null, null));

	/// <summary>Takes one viewer's clipboard content to the desktop. Content that is the
	/// same as what the desktop already holds is ignored.</summary>
	public void Clipboard(ClipboardContent content)
	{
		lock (_lock)
		{
			// Recorded as the current content so that reading it back isn't read as a
			// change and pushed at everyone.
			if (_disposed || content.Same(_clipboard)) return;
			_source.SetClipboard(content);
			_clipboard = content;
			// The version is bumped so that other viewers see the change and forward it.
			_clipboardVersion++;
		}
	}

	/// <summary>Reads whether the desktop's clipboard moved since the last read, and what it
	/// holds now either way. Version and content are returned together so one clipboard → one
	/// number, whoever asks — comparing the number is how each viewer sends it once instead of
	/// each sending what the others just sent.</summary>
	public (long Version, ClipboardContent? Content) ReadClipboard()
	{
		lock (_lock)
		{
			// The source's clipboard is polled at most once every 250 ms, whoever asks. Between
			// polls the cached pair is returned.
			if (!_disposed && (!_clipboardSince.IsRunning || _clipboardSince.Elapsed >= ClipboardInterval))
			{
				_clipboardSince.Restart();
				// A null read from the source leaves the known content and version unchanged.
				if (_source.ClipboardContent() is { } now && !now.Same(_clipboard))
				{
					_clipboard = now;
					_clipboardVersion++;
				}
			}
			return (_clipboardVersion, _clipboard);
		}
	}

	/// <summary>Wants the source's audio. The first listener gets it opened. False when the
	/// source has none, which is a host that doesn't, not a failure.</summary>
	public bool Listen(Action<byte[], int, int, uint> listener)
	{
		lock (_audioLock)
		{
			if (_disposed) return false;
			if (_audio is null)
			{
				// _lock is taken inside _audioLock, the same order Dispose uses, so the source is
				// not opened after disposal.
				lock (_lock) _audio = _disposed ? null : _source.OpenAudio();
				if (_audio is null) return false;
				// The handler is attached once, when audio opens, not once per listener.
				_audio.Captured += Hand;
			}
			// Copied rather than edited: Hand reads the array lock-free, and swinging a
			// reference under it keeps that safe.
			_listeners = [.. _listeners, listener];
			return true;
		}
	}

	/// <summary>The last listener leaving closes the source's audio, so its capture stops.</summary>
	public void StopListening(Action<byte[], int, int, uint> listener)
	{
		IDesktopAudio? stopped = null;
		lock (_audioLock)
		{
			// Every copy of this delegate is removed, not just one.
			_listeners = Array.FindAll(_listeners, l => l != listener);
			if (_listeners.Length == 0 && _audio is not null)
			{
				stopped = _audio;
				_audio = null;
			}
		}
		// Disposal happens outside the lock, so a Captured callback in progress is not blocked by
		// it.
		stopped?.Dispose();
	}

	private void Hand(byte[] pcm, int channels, int rate)
	{
		// The buffer's length in milliseconds: it was captured that long before now.
		var ms = (uint)(pcm.Length / (2 * Math.Max(1, channels)) * 1000L / Math.Max(1, rate));
		// The play-back latency reported by the stream, where the backend has one.
		var outputDelay = (uint)Math.Clamp(Volatile.Read(ref _audio)?.OutputDelayMs ?? 0, 0, 1_000);
		var at = DesktopProtocol.Now() - ms + outputDelay;
		// The array is read once and never changed in place, so listeners added or removed
		// meanwhile do not disturb this loop.
		foreach (var listener in Volatile.Read(ref _listeners)) listener(pcm, channels, rate, at);
	}

	/// <summary>Closes the audio and the source for every viewer of this desktop. Idempotent.</summary>
	public void Dispose()
	{
		IDesktopAudio? audio;
		lock (_audioLock)
		{
			audio = _audio;
			_audio = null;
			_listeners = [];
		}
		// Audio is closed before the source, and outside both locks.
		audio?.Dispose();
		lock (_lock)
		{
			// A second Dispose stops here. The audio step above is harmless to repeat because it
			// finds null.
			if (_disposed) return;
			_disposed = true;
			_source.FrameArrived -= OnFrameArrived;
			_source.Dispose();
		}
	}
}
