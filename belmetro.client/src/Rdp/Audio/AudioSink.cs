using System.Collections.Concurrent;
using belmetro.client.Rdp.Channels;

namespace belmetro.client.Rdp.Audio;

/// <summary>Plays the server's audio. Playback is best-effort: a missing audio device is not a session ending.</summary>
internal interface IAudioSink : IDisposable
{
	/// <summary>Queues a block. Never called for a format that cannot be played.</summary>
	void Play(AudioBlock block);

	/// <summary>False once playback cannot continue, so the server stops sending audio it cannot use.</summary>
	bool CanPlay { get; }

	/// <summary>
	/// How many milliseconds a block written now waits before it is heard, if the sink can
	/// say.
	/// </summary>
	double? DelayMs => null;
}

internal static class AudioSink
{
	/// <summary>
	/// The best player available on this machine: the native Windows device on Windows,
	/// PulseAudio's simple API on Linux (or a player program where that library is missing),
	/// and nothing elsewhere, wrapped in a bounded queue so the channel reader never waits
	/// on a device.
	/// </summary>
	public static IAudioSink Create(int? latencyMs = null) => new QueuedSink(CreateDirect(latencyMs));

	private static IAudioSink CreateDirect(int? latencyMs)
	{
		// The Windows sink is used as it stands; the PulseAudio and player fallbacks apply only on
		// Linux.
		if (OperatingSystem.IsWindows()) return new WaveOutSink();

		// PulseAudio's simple API where its library loads, a player program otherwise.
		if (OperatingSystem.IsLinux())
			return PulseSimpleSink.Available ? new PulseSimpleSink(latencyMs) : new PlayerProcessSink(latencyMs);

		// Other platforms report CanPlay false, so the server can be told no audio is wanted.
		return new NullSink();
	}
}

/// <summary>Plays nothing, and says so through <see cref="CanPlay"/>.</summary>
internal sealed class NullSink : IAudioSink
{
	public bool CanPlay => false;
	public void Play(AudioBlock block) { }
	public void Dispose() { }
}

/// <summary>
/// Wraps a sink behind one queue and one thread. The wrapped sink's Play may block for the
/// whole of a block's playing time, so playback can never happen on the channel reader: that
/// reader answers other channels with their own deadlines, and a session that died because
/// audio was playing would be a worse session than one without sound. The queue is bounded;
/// a backlog past that is dropped as it arrives, so a server that outpaces playback loses
/// blocks rather than exhausting memory.
/// </summary>
internal sealed class QueuedSink : IAudioSink
{
	/// <summary>The most blocks held at once.</summary>
	private const int MaxQueued = 48;

	/// <summary>
	/// The most PCM bytes held at once: the block count alone would let a server that sends
	/// few, large blocks put far more in flight.
	/// </summary>
	private const long MaxQueuedBytes = 8L * 1024 * 1024;

	private readonly BlockingCollection<AudioBlock> _queue = new(MaxQueued);
	private readonly IAudioSink _inner;
	private readonly Thread _thread;
	private long _queuedBytes;

	/// <summary>The playing time of everything queued, in microseconds, for the lip-sync clock.</summary>
	private long _queuedMicroseconds;

	private int _disposed;

	public QueuedSink(IAudioSink inner)
	{
		_inner = inner;
		_thread = new Thread(Pump) { IsBackground = true, Name = "RDP audio" };
		_thread.Start();
	}

	public bool CanPlay => _inner.CanPlay;

	/// <summary>Queued audio first, then the device's own delay.</summary>
	public double? DelayMs
	{
		get
		{
			if (_inner.DelayMs is not { } device) return null;
			// Queued time is added only when the device itself reports a delay; otherwise the sum
			// would mean nothing.
			return device + System.Threading.Interlocked.Read(ref _queuedMicroseconds) / 1000.0;
		}
	}

	private static long Microseconds(AudioBlock block)
	{
		// Math.Max keeps a sub-byte sample size from zeroing the rate; a zero rate then gives zero
		// time rather than a division by zero.
		long bytesPerSecond =
			block.Format.SamplesPerSec * block.Format.Channels * Math.Max(1, block.Format.BitsPerSample / 8);
		return bytesPerSecond == 0 ? 0 : block.Pcm.Length * 1_000_000L / bytesPerSecond;
	}

	public void Play(AudioBlock block)
	{
		if (!_inner.CanPlay) return;

		// Both bounds are checked before the queue takes the block, and the count is added
		// back whenever the queue did not, so the figure is never one block out.
		if (Interlocked.Add(ref _queuedBytes, block.Pcm.Length) > MaxQueuedBytes)
		{
			Interlocked.Add(ref _queuedBytes, -block.Pcm.Length);
			return;
		}

		try
		{
			if (!_queue.TryAdd(block))
				Interlocked.Add(ref _queuedBytes, -block.Pcm.Length);   // a backlog, dropped
			else
				Interlocked.Add(ref _queuedMicroseconds, Microseconds(block));
		}
		catch (InvalidOperationException) { } // disposed between the check above and the Add
	}

	private void Pump()
	{
		try
		{
			foreach (var block in _queue.GetConsumingEnumerable())
			{
				// Bytes are released as soon as the block leaves the queue, but its playing time
				// only after Play returns, since the device is still playing it until then.
				Interlocked.Add(ref _queuedBytes, -block.Pcm.Length);
				try
				{
					_inner.Play(block);
				}
				catch (Exception) { } // a block the device rejects is skipped, not fatal
				finally
				{
					Interlocked.Add(ref _queuedMicroseconds, -Microseconds(block));
				}
			}
		}
		catch (ObjectDisposedException) { }
	}

	public void Dispose()
	{
		if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
		_queue.CompleteAdding();
		// A thread still blocked in the device after two seconds is left behind; disposing the
		// inner sink below is what stops it.
		_thread.Join(TimeSpan.FromSeconds(2));

		// The thread is given two seconds to play what is in hand, then the device is
		// released.
		_inner.Dispose();
		_queue.Dispose();
	}
}

/// <summary>
/// Plays PCM through a command-line player, one subprocess per format. The PCM is raw, in
/// the format the server announced, so a change of format needs a different player command
/// line and a restart. A player that exits early counts as a failure, and after five of them
/// sound is given up on so a broken player is not forked for every block. Only used where
/// PulseAudio's simple API is absent or fails.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class PlayerProcessSink : IAudioSink
{
	private const int MaxFailures = 5;
	private readonly int? _latencyMs;
	private System.Diagnostics.Process? _player;

	private AudioFormat _format;
	/// <summary>Once the players have failed often enough the sound stays off for the session: a server that sends audio every frame must not be paying for a fork each time.</summary>
	public bool CanPlay => _failures < MaxFailures;

	private bool _disposed;   // Play runs on the audio thread, Dispose on the message loop
	private int _failures;
	private readonly object _lock = new();

	public PlayerProcessSink(int? latencyMs = null) => _latencyMs = latencyMs;

	public void Play(AudioBlock block)
	{
		lock (_lock)
		{
			if (_disposed || !CanPlay || block.Pcm.Length == 0) return;

			// A dead player or a new format both need a fresh process, since the command line
			// fixes the format.
			if (_player is not { HasExited: false } || !block.Format.Equals(_format))
			{
				// A player that died on its own counts as a failure; a format change does not.
				if (_player is { HasExited: true }) _failures++; // started but died before taking a block
				Start(block.Format);
			}

			if (_player is null) return;

			try
			{
				_player.StandardInput.BaseStream.Write(block.Pcm, 0, block.Pcm.Length);
				_player.StandardInput.BaseStream.Flush();
			}
			catch (Exception ex) when (ex is System.IO.IOException or ObjectDisposedException or InvalidOperationException)
			{
				_failures++;
				StopPlayer();
			}
		}
	}

	private void Start(AudioFormat format)
	{
		StopPlayer();
		_format = format;

		// pacat first, then aplay where PulseAudio is not the stack; where neither starts
		// and stays running, sound is off for the session.
		string rate = format.SamplesPerSec.ToString(System.Globalization.CultureInfo.InvariantCulture);
		string channels = format.Channels.ToString(System.Globalization.CultureInfo.InvariantCulture);

		// A delay budget, in the two shapes these players understand: milliseconds for
		// pacat, and microseconds of buffer for aplay.
		string[] latency = _latencyMs is { } ms ? ["--latency-msec", ms.ToString(System.Globalization.CultureInfo.InvariantCulture)] : [];
		string[] buffer = _latencyMs is { } bufferMs ? ["--buffer-time", (bufferMs * 1000).ToString(System.Globalization.CultureInfo.InvariantCulture)] : [];

		_player = TryStart("pacat",
				       ["--playback", "--format", format.BitsPerSample == 8 ? "u8" : "s16le",
					"--rate", rate, "--channels", channels, ..latency])
			  // ALSA's own playback program, where PulseAudio is not the stack: same raw PCM in.
			  ?? TryStart("aplay",
				      ["-q", "-t", "raw", "-f", format.BitsPerSample == 8 ? "U8" : "S16_LE",
				       "-r", rate, "-c", channels, ..buffer]);
		// Neither player would start, so failures jump straight to the limit and CanPlay turns
		// false for good.
		if (_player is null) _failures = MaxFailures;
	}

	/// <summary>Starts <paramref name="program"/> if it is installed and it stays running for a moment - a player that detaches leaves nothing to write PCM to.</summary>
	private static System.Diagnostics.Process? TryStart(string program, params string[] arguments)
	{
		System.Diagnostics.Process? candidate = null;
		try
		{
			// Looked up on PATH first, so a program that is not installed is never started.
			string? path = Resolve(program);
			if (path is null) return null;

			var info = new System.Diagnostics.ProcessStartInfo(path)
			{
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false
			};
			foreach (string argument in arguments) info.ArgumentList.Add(argument);
			candidate = System.Diagnostics.Process.Start(info);
			if (candidate is null) return null;

			// Whatever a player's diagnostics are, filling the stderr pipe blocks the
			// player's own writes, and so this thread's feed: the remote's sound stops while
			// the session goes on. Both streams are therefore drained, and discarded.
			candidate.OutputDataReceived += (_, _) => { };
			candidate.ErrorDataReceived += (_, _) => { };
			candidate.BeginOutputReadLine();
			candidate.BeginErrorReadLine();

			// 150 ms is how long a player must stay up to count as started; one that exits sooner
			// has nothing to write to.
			if (candidate.WaitForExit(150)) { candidate.Dispose(); return null; }  // did not stay up
			return candidate;
		}
		catch (Exception)
		{
			candidate?.Dispose();
			return null;
		}
	}

	/// <summary>The first <paramref name="program"/> on <c>PATH</c>, by its full path.</summary>
	private static string? Resolve(string program)
	{
		foreach (string directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(System.IO.Path.PathSeparator))
		{
			// Relative PATH entries are skipped so the player is never resolved against the
			// current directory.
			if (!System.IO.Path.IsPathFullyQualified(directory)) continue;
			string candidate = System.IO.Path.Combine(directory, program);
			if (System.IO.File.Exists(candidate)) return candidate;
		}
		return null;
	}

	private void StopPlayer()
	{
		if (_player is null) return;
		try
		{
			if (!_player.HasExited)
			{
				// Closing stdin lets the player drain; after 500 ms it is killed instead.
				_player.StandardInput.Close();   // a clean end of stream, so the player flushes what it has
				if (!_player.WaitForExit(500))
					_player.Kill();
			}
		}
		catch (Exception) { }
		_player.Dispose();
		_player = null;
	}

	public void Dispose()
	{
		// Killed outside the lock: a Write blocked on a full pipe holds the lock, and only
		// killing the player unblocks it, which is the deadlock this avoids.
		var candidate = System.Threading.Volatile.Read(in _player);
		try { if (candidate is { HasExited: false }) candidate.Kill(); }
		catch (Exception) { }

		lock (_lock)
		{
			_disposed = true;
			StopPlayer();
		}
	}
}

/// <summary>
/// Plays PCM through PulseAudio's simple API: no subprocess, and the stream reports its own
/// latency, which a pipe to a player process cannot. Where the stream cannot be opened, or
/// fails five times, a player process takes over.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class PulseSimpleSink : IAudioSink
{
	private const string Library = "libpulse-simple.so.0";
	private const int StreamPlayback = 1;
	private const int SampleU8 = 0;
	private const int SampleS16Le = 3;

	[System.Runtime.InteropServices.DllImport(Library)]
	private static extern unsafe nint pa_simple_new(string? server, string name, int direction,
		string? device, string streamName, SampleSpec* spec, nint channelMap,
		BufferAttributes* attributes, out int error);

	[System.Runtime.InteropServices.DllImport(Library)]
	private static extern unsafe int pa_simple_write(nint stream,
		byte* data, nuint bytes, out int error);

	[System.Runtime.InteropServices.DllImport(Library)]
	private static extern unsafe ulong pa_simple_get_latency(nint stream, out int error);

	[System.Runtime.InteropServices.DllImport(Library)]
	private static extern void pa_simple_free(nint stream);

	/// <summary><c>pa_buffer_attr</c>: a field at <c>uint.MaxValue</c> is left to the server.</summary>
	private struct BufferAttributes
	{
		public uint MaxLength;
		public uint TLength;
		public uint Prebuf;
		public uint MinReq;
		public uint FragSize;
	}

	/// <summary><c>pa_sample_spec</c>.</summary>
	private struct SampleSpec
	{
		public int Format;
		public uint Rate;
		public byte Channels;
	}

	/// <summary>False where the library is absent: the player fallback is then used.</summary>
	public static bool Available { get; }

	static PulseSimpleSink()
	{
		Available = System.Runtime.InteropServices.NativeLibrary.TryLoad(Library, out _);
	}

	private readonly System.Nullable<int> _latencyMs;
	private readonly object _lock = new();
	private nint _stream;
	private AudioFormat _format;
	private PlayerProcessSink? _fallback;
	private bool _disposed;
	private int _failures;

	/// <summary><c>pa_simple_get_latency</c>, paired with the time it was measured at.</summary>
	private System.Tuple<double, long>? _delay;

	public PulseSimpleSink(System.Nullable<int> latencyMs = null) => _latencyMs = latencyMs;

	/// <summary>
	/// Once the fallback exists it decides CanPlay; before that, five write failures end playback.
	/// </summary>
	public bool CanPlay => _fallback?.CanPlay ?? _failures < 5;

	/// <summary>
	/// The playback latency the stream reports, minus the time since it was measured: what
	/// each sample now being written will wait before the speakers.
	/// </summary>
	public System.Nullable<double> DelayMs
	{
		get
		{
			if (_fallback is not null || Volatile.Read(in _delay) is not { } measured) return null;
			double elapsed = Environment.TickCount64 - measured.Item2;
			// Latency comes in microseconds, elapsed in milliseconds; e.g. 80000 µs measured 30 ms
			// ago gives 50 ms.
			return Math.Max(0, measured.Item1 / 1000.0 - elapsed);
		}
	}

	private unsafe void Open(AudioFormat format)
	{
		Close();

		var spec = new SampleSpec
		{
			Format = format.BitsPerSample == 8 ? SampleU8 : SampleS16Le,
			Rate = format.SamplesPerSec,
			Channels = (byte)format.Channels
		};

		// Every field but the target length is left to the server: only that figure, which
		// sets the stream's latency, is imposed.
		nint stream;
		if (_latencyMs is { } latency)
		{
			// Bytes for the latency budget: 48000 Hz stereo 16-bit at 100 ms is 48000 × 2 × 2 ×
			// 100 / 1000 = 19200.
			uint tLength = (uint)(format.SamplesPerSec * format.Channels
				* Math.Max(1, format.BitsPerSample / 8) * latency / 1000L);
			var attributes = new BufferAttributes
			{
				MaxLength = uint.MaxValue,
				TLength = tLength,
				Prebuf = uint.MaxValue,
				MinReq = uint.MaxValue,
				FragSize = uint.MaxValue
			};
			stream = pa_simple_new(null, "BelmeTro", StreamPlayback, null,
				"Remote desktop", &spec, nint.Zero, &attributes, out _);
		}
		else
		{
			stream = pa_simple_new(null, "BelmeTro", StreamPlayback, null,
				"Remote desktop", &spec, nint.Zero, null, out _);
		}

		if (stream == nint.Zero)
		{
			// The library loaded, but the default sink would not play it: the player
			// processes use pacat/aplay as separate programs against the same services.
			_fallback = new PlayerProcessSink(_latencyMs);
			return;
		}

		_stream = stream;
		_format = format;
	}

	private void Close()
	{
		if (_stream == nint.Zero) return;
		pa_simple_free(_stream);
		_stream = nint.Zero;
		// The old measurement belongs to the freed stream and must not be read as the new one's
		// delay.
		Volatile.Write(ref _delay, null);
	}

	public void Play(AudioBlock block)
	{
		lock (_lock)
		{
			if (_disposed) return;
			if (_fallback is not null) { _fallback.Play(block); return; }
			if (block.Pcm.Length == 0) return;
			if (_stream == nint.Zero || !block.Format.Equals(_format)) Open(block.Format);
			// Open may have just switched to the fallback, so this is checked a second time.
			if (_fallback is not null) { _fallback.Play(block); return; }

			unsafe
			{
				fixed (byte* data = block.Pcm)
					if (pa_simple_write(_stream, data, (nuint)block.Pcm.Length, out _) != 0)
					{
						_failures++;                         // a dead server, not a dead session
						if (_failures >= 5) _fallback = new PlayerProcessSink(_latencyMs);
						// The stream is freed after a failed write, so the next block reopens it
						// until the fallback takes over.
						Close();
						return;
					}

				// A write that succeeds ends a run of failures.
				_failures = 0;

				// ulong.MaxValue is the failure value here, and a failed query leaves the previous
				// measurement in place.
				if (pa_simple_get_latency(_stream, out _) is var latency and not ulong.MaxValue)
					Volatile.Write(ref _delay, Tuple.Create((double)latency, Environment.TickCount64));
			}
		}
	}

	public void Dispose()
	{
		// The fallback is disposed outside the lock as well: its own Dispose kills a player
		// whose blocked Write holds this lock.
		Volatile.Read(in _fallback)?.Dispose();

		lock (_lock)
		{
			_disposed = true;
			Close();
			_fallback?.Dispose();
		}
	}
}
