using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using belmetro.client.Rdp.Channels;

namespace belmetro.client.Rdp.Audio;

/// <summary>
/// Plays PCM on Windows' default output through winmm's waveOut: each block is a header handed to
/// the device, freed once the device says it is done. Play blocks while more than a quarter of a
/// second is queued, which is what paces the caller.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WaveOutSink : IAudioSink
{
    private const int HeaderSize = 48; // WAVEHDR on 64-bit
    private const uint Done = 1;       // WHDR_DONE
    private readonly object _lock = new();
    private readonly List<(nint Header, nint Data)> _queued = [];
    private nint _device;
    private AudioFormat _format;
    private bool _failed;
    private bool _disposed;

    public bool CanPlay => !_failed;

    public void Play(AudioBlock block)
    {
        lock (_lock)
        {
            if (_disposed || _failed || block.Pcm.Length == 0) return;
            if (_device == 0 || !block.Format.Equals(_format)) Open(block.Format);
            if (_device == 0) return;
            Reap();
            // A quarter of a second ahead is enough; beyond that the caller waits for the device.
            var bytesPerSecond = (int)_format.SamplesPerSec * _format.Channels * Math.Max(1, _format.BitsPerSample / 8);
            while (_queued.Count > 0 && Queued() > bytesPerSecond / 4)
            {
                Monitor.Wait(_lock, 10);
                Reap();
            }
            var data = Marshal.AllocHGlobal(block.Pcm.Length);
            Marshal.Copy(block.Pcm, 0, data, block.Pcm.Length);
            var header = Marshal.AllocHGlobal(HeaderSize);
            for (var i = 0; i < HeaderSize; i += 8) Marshal.WriteInt64(header, i, 0);
            Marshal.WriteIntPtr(header, 0, data);
            Marshal.WriteInt32(header, 8, block.Pcm.Length);
            if (waveOutPrepareHeader(_device, header, HeaderSize) != 0 || waveOutWrite(_device, header, HeaderSize) != 0)
            {
                Marshal.FreeHGlobal(header);
                Marshal.FreeHGlobal(data);
                _failed = true;
                return;
            }
            _queued.Add((header, data));
        }
    }

    private long Queued()
    {
        long bytes = 0;
        foreach (var (header, _) in _queued) bytes += Marshal.ReadInt32(header, 8);
        return bytes;
    }

    /// <summary>Frees the blocks the device has finished with.</summary>
    private void Reap()
    {
        for (var i = _queued.Count - 1; i >= 0; i--)
        {
            var (header, data) = _queued[i];
            if ((Marshal.ReadInt32(header, 24) & Done) == 0) continue;
            waveOutUnprepareHeader(_device, header, HeaderSize);
            Marshal.FreeHGlobal(header);
            Marshal.FreeHGlobal(data);
            _queued.RemoveAt(i);
        }
    }

    private void Open(AudioFormat format)
    {
        Close();
        _format = format;
        // WAVEFORMATEX for PCM.
        var blockAlign = (ushort)(format.Channels * Math.Max(1, format.BitsPerSample / 8));
        var wave = new WaveFormat
        {
            Tag = 1, Channels = format.Channels, SamplesPerSec = format.SamplesPerSec,
            AvgBytesPerSec = format.SamplesPerSec * blockAlign, BlockAlign = blockAlign, BitsPerSample = format.BitsPerSample,
        };
        if (waveOutOpen(out _device, uint.MaxValue /* WAVE_MAPPER */, ref wave, 0, 0, 0) != 0)
        {
            _device = 0;
            _failed = true;
        }
    }

    private void Close()
    {
        if (_device == 0) return;
        waveOutReset(_device);
        Reap();
        waveOutClose(_device);
        _device = 0;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            Close();
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormat
    {
        public ushort Tag, Channels;
        public uint SamplesPerSec, AvgBytesPerSec;
        public ushort BlockAlign, BitsPerSample, Size;
    }

    [DllImport("winmm")] private static extern int waveOutOpen(out nint device, uint deviceId, ref WaveFormat format, nint callback, nint instance, uint flags);
    [DllImport("winmm")] private static extern int waveOutPrepareHeader(nint device, nint header, int size);
    [DllImport("winmm")] private static extern int waveOutUnprepareHeader(nint device, nint header, int size);
    [DllImport("winmm")] private static extern int waveOutWrite(nint device, nint header, int size);
    [DllImport("winmm")] private static extern int waveOutReset(nint device);
    [DllImport("winmm")] private static extern int waveOutClose(nint device);
}
