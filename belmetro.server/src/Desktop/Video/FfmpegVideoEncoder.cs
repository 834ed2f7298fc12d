using System.Globalization;
using System.Runtime.InteropServices;
using belmetro.core.Utils;

namespace belmetro.server.Desktop.Video;

public sealed partial class FfmpegVideoEncoder : IVideoEncoder
{
    public int Width { get; }

    public int Height { get; }

    public string Name => _encoder + (_vaapi || _encoder.Contains("nvenc", StringComparison.Ordinal)
                                      || _encoder.Contains("qsv", StringComparison.Ordinal)
                                      || _encoder.Contains("amf", StringComparison.Ordinal)
                                          ? " (GPU)" : " (CPU)");

    public VideoCodec Codec { get; }

    private readonly string _encoder;
    private readonly bool _vaapi;
    private readonly int _quality;

    private readonly int _framesPerSecond;
    private nint _context;
    private nint _frame;
    private nint _hwFrame;
    private nint _packet;
    private nint _device;
    private nint _frames;
    private readonly byte[] _y;
    private readonly byte[] _u;
    private readonly byte[] _v;
    private readonly int _softwareFormat;
    private long _pts;
    private bool _disposed;

    // the chroma interleaved the way a VAAPI surface holds it - UV as two bytes, not two
    // planes
    private byte[] _uv = [];

    public FfmpegVideoEncoder(
        string encoder, VideoCodec codec, int width, int height, int framesPerSecond = 60,
        int quality = 26,
        int qualityStep = 0)
    {
        if (!Ffmpeg.Loaded)
            throw new InvalidOperationException(Ffmpeg.Why ?? "FFmpeg is not installed");

        // 4:2:0 takes an even size
        if (width % 2 != 0 || height % 2 != 0)
            throw new ArgumentException("4:2:0 video here takes even sizes");

        _encoder = encoder;
        _vaapi = encoder.EndsWith("_vaapi", StringComparison.Ordinal);
        Codec = codec;
        Width = width;
        Height = height;
        _framesPerSecond = Math.Clamp(framesPerSecond, 1, 240);
        // Only HEVC on an encoder whose name lacks "nvenc" uses the 0..255 scale with 16 per step;
        // everything else uses 0..51 with 4 per step.
        var wideQualityScale = codec == VideoCodec.Hevc && !encoder.Contains("nvenc", StringComparison.Ordinal);

        // clamped above, the step floored at 0
        _quality = Math.Min(wideQualityScale ? 255 : 51, quality + Math.Max(0, qualityStep) * (wideQualityScale ? 16 : 4));
        _y = new byte[width * height];
        _u = new byte[(width / 2) * (height / 2)];
        _v = new byte[(width / 2) * (height / 2)];

        // VAAPI takes NV12 - one chroma plane, interleaved, the way a hardware surface holds
        // it rather than the three planes an encoder takes for granted. asked for by the
        // API's own name for it
        _softwareFormat = Ffmpeg.PixelFormat(_vaapi ? "nv12" : "yuv420p");
        try { Open(); }
        catch { Close(); throw; }
    }

    // an option the encoder will not take is an error naming the option and its value
    private void Require(string name, string value)
    {
        if (!Ffmpeg.Set(_context, name, value))
            throw new InvalidOperationException($"{_encoder} does not take {name}={value}");
    }

    // into the frame's own planes
    private unsafe void CopyPlanes(nint frame)
    {
        // the plane pointers come first, the line sizes from offset 64 - chroma at half resolution each way
        var y = (byte*)Marshal.ReadIntPtr(frame, 0);
        var linesizeY = Marshal.ReadInt32(frame, 64);

        for (var row = 0; row < Height; row++)
            Marshal.Copy(_y, row * Width, (IntPtr)y + (IntPtr)((long)row * linesizeY), Width);

        var chromaWidth = Width / 2;
        var chromaHeight = Height / 2;

        if (_vaapi)
        {
            // NV12's one chroma plane takes the two planes interleaved U then V per pixel pair
            // - the second plane pointer, its pitch the second line size
            var uv = (byte*)Marshal.ReadIntPtr(frame, IntPtr.Size);
            var linesizeUv = Marshal.ReadInt32(frame, 68);

            // One interleaved chroma row is chromaWidth*2 bytes, which equals Width because the
            // width is even. The buffer only grows and is reused across frames.
            if (_uv.Length < Width)
                _uv = new byte[Width];

            for (var row = 0; row < chromaHeight; row++)
            {
                for (var column = 0; column < chromaWidth; column++)
                {
                    _uv[2 * column] = _u[row * chromaWidth + column];
                    _uv[2 * column + 1] = _v[row * chromaWidth + column];
                }

                // Width bytes here means the whole interleaved row, U and V together.
                Marshal.Copy(_uv, 0, (IntPtr)uv + (IntPtr)((long)row * linesizeUv), Width);
            }

            return;
        }

        var u = (byte*)Marshal.ReadIntPtr(frame, IntPtr.Size);
        var v = (byte*)Marshal.ReadIntPtr(frame, 2 * IntPtr.Size);
        var linesizeU = Marshal.ReadInt32(frame, 68);
        var linesizeV = Marshal.ReadInt32(frame, 72);

        for (var row = 0; row < chromaHeight; row++)
        {
            Marshal.Copy(_u, row * chromaWidth, (IntPtr)u + (IntPtr)((long)row * linesizeU), chromaWidth);
            Marshal.Copy(_v, row * chromaWidth, (IntPtr)v + (IntPtr)((long)row * linesizeV), chromaWidth);
        }
    }

    public void Dispose()
    {
        // Repeat calls do nothing, so Close runs at most once from here.
        if (_disposed) return;
        _disposed = true;
        Close();
    }

    /// <summary>
    /// Uses the invariant culture so option values never pick up locale digits or separators.
    /// </summary>
    internal static string Invariant(int value) => value.ToString(CultureInfo.InvariantCulture);
}
