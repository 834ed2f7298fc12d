using System.Buffers;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace belmetro.server.Desktop.Linux;

/// <summary>
/// The machine's sound from PipeWire: a capture stream on what the default sink plays, in the desktop channel's
/// format.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed partial class PipeWireAudioCapture : IDesktopAudio, IDisposable
{
    /// The desktop channel's own format, declared so PipeWire resamples to it.
    public const int Rate = 48000;
    public const int Channels = 2;

    // The format pod of libspa, built byte for byte: an EnumFormat object with media type audio/raw, S16LE, the rate
    // and the channel count. Ids per spa/param/format.h and spa/param/audio/format.h.
    private const uint TypeId = 3, TypeInt = 4, TypeObject = 15, ObjectFormat = 0x0004_0003;
    private const uint ParamEnumFormat = 3, FormatMediaType = 1, FormatMediaSubtype = 2, FormatAudioFormat = 0x0001_0001;
    private const uint FormatAudioRate = 0x0001_0003, FormatAudioChannels = 0x0001_0004;
    private const uint MediaTypeAudio = 1, MediaSubtypeRaw = 1, AudioS16Le = 259;
    private const uint DataMemPtr = 1, DataMemFd = 2;

    private readonly IntPtr _loop, _events, _stream, _formatPod;
    // The delegate must stay referenced while the native side calls into it.
    private readonly PipeWireNative.ProcessCallback _onProcess;
    private bool _disposed;

    public event Action<byte[], int, int>? Captured;

    private double _outputDelay;
    private Timer? _outputWatch;

    /// The default SINK's estimated playback delay in milliseconds, REFRESHED every five seconds on a timer.
    /// 0 until the first sink read lands.
    public double OutputDelayMs => Volatile.Read(ref _outputDelay);

    /// <exception cref="InvalidOperationException">PipeWire cannot be reached, the stream cannot be made, or the sound
    /// cannot be recorded.</exception>
    public PipeWireAudioCapture()
    {
        PipeWireNative.Init();
        _onProcess = OnProcess;
        // pw_stream_events: version(4)+pad(4), then the callbacks; only process (at 7) is filled, the rest stay NULL.
        _events = Marshal.AllocHGlobal(8 + 11 * IntPtr.Size);
        // The whole table is zeroed so every callback but process is NULL and skipped by PipeWire.
        for (int b = 0; b < 8 + 11 * IntPtr.Size; b += 4) Marshal.WriteInt32(_events, b, 0);
        // Slot 7 is the process callback; the delegate is kept in a field so its pointer stays
        // callable.
        Marshal.WriteIntPtr(_events, 8 + 7 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(_onProcess));
        // The format pod, kept until the stream is gone
        byte[] body = Format();
        _formatPod = Marshal.AllocHGlobal(body.Length);
        Marshal.Copy(body, 0, _formatPod, body.Length);
        _loop = PipeWireNative.pw_thread_loop_new("belmetro-audio", IntPtr.Zero);
        if (_loop == IntPtr.Zero)
        {
            FreeMemory();
            throw new InvalidOperationException("PipeWire: a thread loop cannot be made");
        }
        // stream.capture.sink: record what the sink plays
        IntPtr props = PipeWireNative.pw_properties_new_string(
            "media.type=Audio media.category=Capture media.role=Music "
            + "stream.capture.sink=true node.name=belmetro-desktop-sound node.description=BelmeTro-desktop-sound");
        _stream = PipeWireNative.pw_stream_new_simple(PipeWireNative.pw_thread_loop_get_loop(_loop), "BelmeTro desktop sound",
            props, _events, IntPtr.Zero);
        // On failure only what was made is destroyed, in reverse order, before the buffers are
        // freed.
        if (_stream == IntPtr.Zero || PipeWireNative.pw_thread_loop_start(_loop) < 0)
        {
            if (_stream != IntPtr.Zero) PipeWireNative.pw_stream_destroy(_stream);
            PipeWireNative.pw_thread_loop_destroy(_loop);
            FreeMemory();
            throw new InvalidOperationException("PipeWire cannot be reached (is it running in this session?)");
        }
        IntPtr pods = Marshal.AllocHGlobal(IntPtr.Size);
        try
        {
            Marshal.WriteIntPtr(pods, _formatPod);
            // pw_stream_connect runs with the thread loop locked because the loop thread is
            // already running.
            PipeWireNative.pw_thread_loop_lock(_loop);
            int connected;
            try
            {
                // uint.MaxValue is PW_ID_ANY, leaving the target to autoconnect; the pod array
                // holds one format.
                connected = PipeWireNative.pw_stream_connect(_stream, DirInput, uint.MaxValue, AutoConnect | MapBuffers, pods, 1);
            }
            finally { PipeWireNative.pw_thread_loop_unlock(_loop); }
            if (connected < 0)
            {
                // Dispose tears down the stream and loop and frees the buffers, so nothing is
                // freed twice here.
                Dispose();
                throw new InvalidOperationException($"PipeWire: the sound cannot be recorded (error {connected})");
            }
        }
        finally { Marshal.FreeHGlobal(pods); }

        // The default sink's delay, read now and every five seconds (the default can change while capturing).
        _outputWatch = new Timer(_ =>
        {
            double? now = SinkLatency.DefaultSinkMs();
            if (now is { } ms)
            {
                // A failed read keeps the last known delay instead of dropping it to 0.
                Volatile.Write(ref _outputDelay, ms);
            }
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(5));
    }

    /// SPA_DIRECTION_INPUT, and the stream flags AUTOCONNECT and MAP_BUFFERS.
    private const int DirInput = 0, AutoConnect = 1, MapBuffers = 4;

    private static byte[] Format()
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write(0u); // the body's size, filled in below
        w.Write(TypeObject);
        w.Write(ObjectFormat);
        w.Write(ParamEnumFormat);
        WriteProperty(w, FormatMediaType, TypeId, MediaTypeAudio);
        WriteProperty(w, FormatMediaSubtype, TypeId, MediaSubtypeRaw);
        WriteProperty(w, FormatAudioFormat, TypeId, AudioS16Le);
        WriteProperty(w, FormatAudioRate, TypeInt, Rate);
        WriteProperty(w, FormatAudioChannels, TypeInt, Channels);
        w.Flush();
        byte[] body = stream.ToArray();
        // The size field counts only the body after the 8-byte header of size and type.
        BitConverter.TryWriteBytes(body.AsSpan(), (uint)(body.Length - 8));
        return body;
    }

    public void Dispose()
    {
        // A second Dispose returns early, so the native handles are never destroyed twice.
        if (_disposed) return;
        _disposed = true;
        _outputWatch?.Dispose();
        // The stream is destroyed with the loop locked so no process callback runs at the same
        // time.
        PipeWireNative.pw_thread_loop_lock(_loop);
        // Only pw_stream_destroy removes the callbacks, so _events is freed after it
        try { PipeWireNative.pw_stream_destroy(_stream); }
        finally { PipeWireNative.pw_thread_loop_unlock(_loop); }
        // The loop is stopped before it is destroyed; FreeMemory comes last because the stream
        // used both buffers.
        PipeWireNative.pw_thread_loop_stop(_loop);
        PipeWireNative.pw_thread_loop_destroy(_loop);
        FreeMemory();
    }

    private void FreeMemory()
    {
        Marshal.FreeHGlobal(_events);
        Marshal.FreeHGlobal(_formatPod);
    }

    /// One pod property: key, flags, then the value's pod (size 4, type, value, 4 bytes of padding).
    internal static void WriteProperty(BinaryWriter w, uint key, uint type, uint value)
    {
        w.Write(key);
        w.Write(0u); // flags
        w.Write(4u);
        w.Write(type);
        w.Write(value);
        // The 4-byte value is padded to 8 bytes, as pods are 8-byte aligned.
        w.Write(0u);
    }
}

[SupportedOSPlatform("linux")]
internal static class PipeWireNative
{
    private const string PipeWire = "libpipewire-0.3.so.0";

    [DllImport(PipeWire)] internal static extern void pw_init(IntPtr argc, IntPtr argv);
    [DllImport(PipeWire)] internal static extern IntPtr pw_thread_loop_new([MarshalAs(UnmanagedType.LPUTF8Str)] string name, IntPtr props);
    [DllImport(PipeWire)] internal static extern IntPtr pw_thread_loop_get_loop(IntPtr loop);
    [DllImport(PipeWire)] internal static extern int pw_thread_loop_start(IntPtr loop);
    [DllImport(PipeWire)] internal static extern void pw_thread_loop_stop(IntPtr loop);
    [DllImport(PipeWire)] internal static extern void pw_thread_loop_destroy(IntPtr loop);
    [DllImport(PipeWire)] internal static extern void pw_thread_loop_lock(IntPtr loop);
    [DllImport(PipeWire)] internal static extern void pw_thread_loop_unlock(IntPtr loop);
    [DllImport(PipeWire)] internal static extern IntPtr pw_properties_new_string([MarshalAs(UnmanagedType.LPUTF8Str)] string text);
    [DllImport(PipeWire)] internal static extern IntPtr pw_stream_new_simple(IntPtr loop, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, IntPtr props, IntPtr events, IntPtr data);
    [DllImport(PipeWire)] internal static extern int pw_stream_connect(IntPtr stream, int direction, uint targetId, int flags, IntPtr parameters, uint count);
    [DllImport(PipeWire)] internal static extern IntPtr pw_stream_dequeue_buffer(IntPtr stream);
    [DllImport(PipeWire)] internal static extern int pw_stream_queue_buffer(IntPtr stream, IntPtr buffer);
    [DllImport(PipeWire)] internal static extern void pw_stream_destroy(IntPtr stream);
    [DllImport(PipeWire)] internal static extern int pw_stream_update_params(IntPtr stream, IntPtr parameters, uint count);

    public static void Init()
    {
        // pw_init once per process.
        if (Interlocked.Exchange(ref _initialized, 1) == 0)
        {
            pw_init(IntPtr.Zero, IntPtr.Zero);
        }
    }
    private static int _initialized;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void ParamChangedCallback(IntPtr data, uint id, IntPtr param);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void ProcessCallback(IntPtr data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void StateChangedCallback(IntPtr data, int old, int state, IntPtr error);
}
