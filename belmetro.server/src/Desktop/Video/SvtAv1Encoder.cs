using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using belmetro.core.Utils;

namespace belmetro.server.Desktop.Video;

/// <summary>
/// AV1 in software through SVT-AV1's C API, for a machine without a card that encodes it.
/// Talking to the library rather than running a program keeps a frame inside the server, and
/// the same settings serve every release from 2.0 on.
/// </summary>
public sealed class SvtAv1Encoder : IVideoEncoder
{
    private const string Library = "belmetro-svtav1";
    private const int ErrorNone = 0;
    /// <summary>
    /// The status the library gives when no packet is ready yet; a drain loop waits on it rather
    /// than failing.
    /// </summary>
    private const int NoErrorEmptyQueue = unchecked((int)0x80002033);

    // The picture type that leaves the choice of frame type to the encoder.
    private const byte AnyPicture = 0xFF;

    /// <summary>
    /// Set in the buffer flags of the last buffer sent and looked for in the packet that ends the
    /// stream.
    /// </summary>
    private const int BufferFlagEos = 1;

    // An EbBufferHeaderType on a 64-bit machine.
    private const int HeaderSize = 144;

    private nint _handle;
    private readonly nint _config;
    private readonly int _quality;
    private readonly int _preset;
    private readonly int _framesPerSecond;
    private readonly string _version;
    private nint _input, _io;
    private readonly byte[] _y, _u, _v;
    private System.Runtime.InteropServices.GCHandle _yPin, _uPin, _vPin;
    private byte[] _streamHeader;
    private long _frame;
    private bool _disposed;

    [DllImport(Library)]
    private static extern nint svt_av1_get_version();

    public int Width { get; }
    public int Height { get; }
    public string Name => $"SVT-AV1 {Version} (CPU)";
    public VideoCodec Codec => VideoCodec.Av1;

    /// <summary>
    /// The library's version when it is 2.0 or later, or null.
    /// </summary>
    public static string Version
    {
        get
        {
            try
            {
                var text = Marshal.PtrToStringAnsi(svt_av1_get_version());
                return text != null && MajorVersion(text) >= 2 ? text : null;
            }
            // No library here at all is a case to come to, not a crash to walk into at startup.
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The resolver has to be in place before any import in this class is first called, so it is
    /// registered here.
    /// </summary>
    static SvtAv1Encoder()
    {
        NativeLibraries.Register(typeof(SvtAv1Encoder).Assembly);
        // Only when the variable is unset, and the 0 passed to setenv never overwrites a value set
        // meanwhile; a machine without libc's setenv keeps going without it.
        if (!OperatingSystem.IsWindows() && Environment.GetEnvironmentVariable("SVT_LOG") == null)
        {
            try { setenv("SVT_LOG", "1", 0); }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        }
    }

    [DllImport(Library)]
    private static extern int svt_av1_enc_init_handle(out nint handle, nint config);

    // Before 3.0 an application's pointer comes before the config. A null one is all this passes.
    [DllImport(Library, EntryPoint = "svt_av1_enc_init_handle")]
    private static extern int svt_av1_enc_init_handle_v1(out nint handle, nint appData, nint config);

    [DllImport("libc", SetLastError = true)]
    private static extern int setenv([MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value, int overwrite);

    [DllImport(Library)]
    private static extern int svt_av1_enc_parse_parameter(nint config, [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    [DllImport(Library)]
    private static extern int svt_av1_enc_set_parameter(nint handle, nint config);

    [DllImport(Library)]
    private static extern int svt_av1_enc_init(nint handle);

    // The sequence header alone, so every keyframe can carry one for a viewer joining part way through.
    [DllImport(Library)]
    private static extern int svt_av1_enc_stream_header(nint handle, out nint header);

    [DllImport(Library)]
    private static extern int svt_av1_enc_stream_header_release(nint header);

    [DllImport(Library)]
    private static extern int svt_av1_enc_send_picture(nint handle, nint buffer);

    [DllImport(Library)]
    private static extern int svt_av1_enc_get_packet(nint handle, out nint packet, byte pictureSendDone);

    [DllImport(Library)]
    private static extern void svt_av1_enc_release_out_buffer(ref nint packet);

    [DllImport(Library)]
    private static extern int svt_av1_enc_deinit(nint handle);

    [DllImport(Library)]
    private static extern int svt_av1_enc_deinit_handle(nint handle);

    /// <param name="quality">The CRF, 30 by default.</param>
    public SvtAv1Encoder(int width, int height, int quality = 30, int preset = 12, int framesPerSecond = 60)
    {
        if (width % 2 != 0 || height % 2 != 0)
            throw new ArgumentException("AV1 here takes even sizes (4:2:0)");
        // Read once and kept, so that Open picks the same init signature on every restart.
        _version = Version ?? throw new InvalidOperationException("SVT-AV1 2.0 or later is not installed (libSvtAv1Enc)");
        Width = width;
        Height = height;
        _quality = quality;
        _preset = preset;
        // A rate of 0 or below would give a zero numerator; 240 caps it.
        _framesPerSecond = Math.Clamp(framesPerSecond, 1, 240);

        _config = Marshal.AllocHGlobal(ConfigSize);
        // Open does not free a handle it already made when a later step throws, so only the config
        // block is freed here.
        try { Open(); }
        catch
        {
            Marshal.FreeHGlobal(_config);
            throw;
        }
        // The planes are pinned for the life of the encoder, because their addresses are written
        // once into the io block and reused for every frame.
        _y = new byte[width * height];
        _u = new byte[width / 2 * (height / 2)];
        _v = new byte[_u.Length];
        _yPin = System.Runtime.InteropServices.GCHandle.Alloc(_y, System.Runtime.InteropServices.GCHandleType.Pinned);
        _uPin = System.Runtime.InteropServices.GCHandle.Alloc(_u, System.Runtime.InteropServices.GCHandleType.Pinned);
        _vPin = System.Runtime.InteropServices.GCHandle.Alloc(_v, System.Runtime.InteropServices.GCHandleType.Pinned);
        // 4:2:0, so a chroma line is half the width of a luma one.
        _io = Marshal.AllocHGlobal(64);
        Clear(_io, 64);
        // Y, U and V pointers at 0, 8 and 16, then the three strides at 24, 28 and 32. A 1920-wide
        // frame gives strides 1920, 960 and 960.
        Marshal.WriteIntPtr(_io, 0, _yPin.AddrOfPinnedObject());
        Marshal.WriteIntPtr(_io, 8, _uPin.AddrOfPinnedObject());
        Marshal.WriteIntPtr(_io, 16, _vPin.AddrOfPinnedObject());
        Marshal.WriteInt32(_io, 24, width);
        Marshal.WriteInt32(_io, 28, width / 2);
        Marshal.WriteInt32(_io, 32, width / 2);
        // Cleared and refilled for each frame, because Close writes its end-of-stream buffer into
        // the same block.
        _input = Marshal.AllocHGlobal(HeaderSize);
    }

    private void Open()
    {
        var width = Width;
        var height = Height;
        var quality = _quality;
        var preset = _preset;
        var version = _version;

        // The library fills the block with its defaults in init_handle; zeroing it first keeps
        // stale values from a previous Open out of that.
        Clear(_config, ConfigSize);
        // A 2.x library takes an extra pointer ahead of the config, so calling the 3.0 signature
        // on it would pass the config in the wrong place.
        int status = MajorVersion(version) >= 3
            ? svt_av1_enc_init_handle(out var handle, _config)
            : svt_av1_enc_init_handle_v1(out handle, nint.Zero, _config);
        if (status != ErrorNone) throw Fail("svt_av1_enc_init_handle", status);
        _handle = handle;

        var settings = new (string Name, string Value)[]
        {
            ("width", width.ToString(CultureInfo.InvariantCulture)),
            ("height", height.ToString(CultureInfo.InvariantCulture)),
            ("input-depth", "8"),
            ("fps-num", _framesPerSecond.ToString(CultureInfo.InvariantCulture)),
            ("fps-denom", "1"),
            ("preset", preset.ToString(CultureInfo.InvariantCulture)),
            // Quality-based: the quantiser follows crf.
            ("rc", "0"),
            ("crf", quality.ToString(CultureInfo.InvariantCulture)),
            ("pred-struct", "1"), // low delay
            ("keyint", "-1"),
            ("scm", "2"), // the picture decides
        };
        // Failures here are ignored, so a release that lacks one of these still starts; only the
        // settings above are required.
        var optional = new List<(string, string)>
        {
            ("rtc", "1"),
            ("lookahead", "0"),
            ("enable-overlays", "0"),
            ("tile-columns", width >= 2560 ? "2" : width >= 1280 ? "1" : "0"),
            ("tile-rows", height >= 1440 ? "1" : "0"),
            ("color-range", "1"),   // full range
            ("color-primaries", "1"),
            ("transfer-characteristics", "1"),
            ("matrix-coefficients", "1"),
        };
        // Every parameter has to be parsed before set_parameter, which copies the config into the
        // encoder.
        foreach (var (name, value) in settings)
            if (svt_av1_enc_parse_parameter(_config, name, value) != ErrorNone)
                throw new InvalidOperationException($"SVT-AV1 {version} does not take {name}={value}");
        foreach (var (name, value) in optional)
            svt_av1_enc_parse_parameter(_config, name, value);

        status = svt_av1_enc_set_parameter(_handle, _config);
        if (status != ErrorNone) throw Fail("svt_av1_enc_set_parameter", status);
        status = svt_av1_enc_init(_handle);
        if (status != ErrorNone) throw Fail("svt_av1_enc_init", status);

        _streamHeader = null;
        // A missing header is allowed, and then keyframes go out as the library made them.
        if (svt_av1_enc_stream_header(_handle, out var head) == ErrorNone && head != 0)
        {
            _streamHeader = Bytes(head);
            svt_av1_enc_stream_header_release(head);
        }
        // Restarts the count, so the next frame sent is treated as the keyframe with pts 0.
        _frame = 0;
    }

    /// <summary>
    /// Sends the end of stream, drains what is left for up to half a second, then tears the encoder down.
    /// </summary>
    private void Close()
    {
        Clear(_input, HeaderSize);
        Marshal.WriteInt32(_input, 0, HeaderSize); // buffer flags at 104
        Marshal.WriteInt32(_input, 104, BufferFlagEos);
        if (svt_av1_enc_send_picture(_handle, _input) == ErrorNone)
        {
            // Half a second at most, so a library that never returns the end-of-stream packet
            // cannot hold up a restart or Dispose.
            var deadline = Environment.TickCount64 + 500;
            while (Environment.TickCount64 < deadline)
            {
                var status = svt_av1_enc_get_packet(_handle, out var packet, 1);
                if (status != ErrorNone || packet == nint.Zero)
                {
                    // Any status but an empty queue ends the drain, and the handle is torn down
                    // regardless.
                    if (status != NoErrorEmptyQueue) break;
                    Thread.Sleep(1);
                    continue;
                }
                bool end = (Marshal.ReadInt32(packet, 104) & BufferFlagEos) != 0;
                svt_av1_enc_release_out_buffer(ref packet);
                if (end) break;
            }
        }
        // Both calls run whether or not the end of stream was sent, so the handle never outlives
        // Close.
        svt_av1_enc_deinit(_handle);
        svt_av1_enc_deinit_handle(_handle);
        _handle = nint.Zero;
    }

    /// <summary>
    /// Converts the BGRX frame to 4:2:0 and codes it. A keyframe restarts the encoder, so that it
    /// begins again with its sequence header.
    /// </summary>
    public byte[] Encode(DesktopFrame frame, bool keyframe)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (frame.Width != Width || frame.Height != Height)
            throw new ArgumentException($"A {frame.Width}x{frame.Height} frame for a {Width}x{Height} encoder");
        Yuv420.FromBgrx(frame.Pixels, Width, Height, _y, Width, _u, _v, Width / 2);

        // The first frame after Open is a keyframe already, so a restart is only needed once a
        // frame has gone out.
        if (keyframe && _frame > 0)
        {
            Close();
            Open(); // next frame is a keyframe, with its own sequence header
        }
        // A keyframe request that falls on frame 0 needs no restart, and frame 0 is always treated
        // as a keyframe even if none was asked for.
        keyframe = _frame == 0;

        Clear(_input, HeaderSize);
        Marshal.WriteInt32(_input, 0, HeaderSize);
        Marshal.WriteIntPtr(_input, 8, _io);
        // The whole 4:2:0 picture: 1280x720 gives 921600 + 2 x 230400 = 1382400 bytes.
        var pictureBytes = Width * Height * 3 / 2;
        Marshal.WriteInt32(_input, 16, pictureBytes);
        Marshal.WriteInt32(_input, 20, pictureBytes);
        Marshal.WriteInt64(_input, 56, _frame++);      // pts
        Marshal.WriteInt32(_input, 76, AnyPicture);    // pic_type: the encoder picks the frame type

        int status = svt_av1_enc_send_picture(_handle, _input);
        if (status != ErrorNone) throw Fail("svt_av1_enc_send_picture", status);

        // Five seconds for one packet; past that the call throws rather than block the capture
        // thread.
        var deadline = Environment.TickCount64 + 5000;
        while (true)
        {
            status = svt_av1_enc_get_packet(_handle, out var packet, 0);
            if (status == ErrorNone && packet != nint.Zero)
            {
                var data = Bytes(packet);
                svt_av1_enc_release_out_buffer(ref packet);
                // An empty buffer yields no frame, so the loop waits for the next one.
                if (data.Length == 0) continue; // the end-of-stream buffer of an earlier flush
                // A keyframe carries the sequence header in front where the library left it out.
                if (keyframe && _streamHeader != null && !StartsWithSequenceHeader(data))
                    data = [.. _streamHeader, .. data];
                return data;
            }
            if (status != NoErrorEmptyQueue) throw Fail("svt_av1_enc_get_packet", status);
            if (Environment.TickCount64 > deadline)
                throw new TimeoutException("SVT-AV1 gave no packet for a frame in 5 s");
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// True if a sequence header opens the packet, first or after a temporal delimiter. An OBU is
    /// a header byte, an extension byte when the extension flag is set, then a LEB128 length and
    /// a body of that length.
    /// </summary>
    private static bool StartsWithSequenceHeader(byte[] data)
    {
        const int Sequence = 1;
        const int TemporalDelimiter = 2;
        // At most two OBUs are looked at, since a sequence header may only be preceded by one
        // temporal delimiter.
        for (int at = 0, seen = 0; seen < 2 && at < data.Length; seen++)
        {
            int type = (data[at] >> 3) & 0x0F;
            if (type == Sequence) return true;
            if (type != TemporalDelimiter) return false; // only a temporal delimiter may come before one
            bool extension = (data[at] & 0x04) != 0, size = (data[at] & 0x02) != 0;
            at += 1 + (extension ? 1 : 0);
            if (!size) return false;      // no length to step over
            long length = 0;
            // A truncated length field leaves at past the end, which ends the outer loop with
            // false.
            for (int shift = 0; at < data.Length;)
            {
                byte next = data[at++];
                length |= (long)(next & 0x7F) << shift;
                if ((next & 0x80) == 0) break;
                shift += 7;
            }
            at += (int)length;
        }
        return false;
    }

    private static byte[] Bytes(nint header)
    {
        // EbBufferHeaderType: pBuffer is at 8, nFilledLen at 16.
        var data = Marshal.ReadIntPtr(header, 8);
        int length = Marshal.ReadInt32(header, 16);
        // A negative length gives an empty array instead of an exception.
        var copy = new byte[Math.Max(0, length)];
        if (length > 0 && data != nint.Zero) Marshal.Copy(data, copy, 0, length);
        return copy;
    }

    /// <summary>
    /// The number before the first dot, a leading v ignored; 0 when there is none.
    /// </summary>
    private static int MajorVersion(string version)
    {
        // "v2.1.0" gives 2; "abc" or "" gives 0, which Version treats as too old.
        var text = version.TrimStart('v', 'V');
        var dot = text.IndexOf('.', StringComparison.Ordinal);
        return int.TryParse(dot < 0 ? text : text[..dot], out var major) ? major : 0;
    }

    /// <summary>
    /// Zeroes memory eight bytes at a time.
    /// </summary>
    private static void Clear(nint memory, int bytes)
    {
        // Sizes not a multiple of eight would write past the end; every caller passes one.
        for (int offset = 0; offset < bytes; offset += 8) Marshal.WriteInt64(memory, offset, 0);
    }

    private static InvalidOperationException Fail(string call, int result)
        => new($"SVT-AV1: {call} failed (0x{result:X8})");

    /// <summary>
    /// Room enough for the library's configuration structure.
    /// </summary>
    private const int ConfigSize = 65536;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The handle is zero only if teardown already ran, so Close is never called twice on one
        // handle.
        if (_handle != nint.Zero) Close();
        Marshal.FreeHGlobal(_config);
        Marshal.FreeHGlobal(_input);
        Marshal.FreeHGlobal(_io);
        _yPin.Free();
        _uPin.Free();
        _vPin.Free();
    }
}
