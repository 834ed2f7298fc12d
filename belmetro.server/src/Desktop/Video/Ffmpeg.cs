using System.Runtime.InteropServices;

namespace belmetro.server.Desktop.Video;

/// <summary>
/// FFmpeg's libavcodec and libavutil, loaded at run time for the encoders on a graphics card (and
/// H.264 in software). The structures read here are FFmpeg 5.1's (libavcodec 59, libavutil 57);
/// another release is reported as not loaded rather than misread.
/// </summary>
internal static class Ffmpeg
{
    private const string Codec = "belmetro-avcodec";
    private const string Util = "belmetro-avutil";

    public const int CodecMajor = 59;
    public const int UtilMajor = 57;

    // Error codes: AVERROR(EAGAIN) and AVERROR_EOF.
    public const int Again = -11;
    public const int EndOfFile = -541478725;

    // AVFrame (lavu 57): plane pointers at 0, line sizes at 64, then these.
    public const int FrameWidth = 104, FrameHeight = 108, FrameFormat = 116, FrameKeyFrame = 120, FramePictType = 124, FramePts = 136;
    // AVPacket: data and size.
    public const int PacketData = 24, PacketSize = 32;
    // AVCodecContext's hw_frames_ctx (lavc 59), and AVHWFramesContext's formats, size and pool.
    public const int ContextHwFrames = 848;
    public const int HwFramesPool = 64, HwFramesFormat = 68, HwFramesSoftwareFormat = 72, HwFramesWidth = 76, HwFramesHeight = 80;
    public const int HwDeviceVaapi = 3;
    public const int PictureTypeI = 1;

    /// <summary>Whether both libraries are here, in the release this knows.</summary>
    public static bool Loaded { get; }

    /// <summary>Why not, when not.</summary>
    public static string? Why { get; }

    static Ffmpeg()
    {
        NativeLibraries.Register(typeof(Ffmpeg).Assembly);
        try
        {
            var codec = avcodec_version() >> 16;
            var util = avutil_version() >> 16;
            if (codec != CodecMajor || util != UtilMajor)
            {
                Why = $"FFmpeg here is libavcodec {codec} / libavutil {util}; this server knows {CodecMajor} / {UtilMajor} (FFmpeg 5.1)";
                return;
            }
            // Failures are reported by the calls themselves; FFmpeg's own printing would only fill
            // the server's console while the encoders are probed.
            av_log_set_level(-8); // AV_LOG_QUIET
            Loaded = true;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            Why = "FFmpeg is not installed (libavcodec59, libavutil57)";
        }
    }

    /// <summary>The pixel format FFmpeg calls <paramref name="name"/>, e.g. "yuv420p"; -1 when unknown.</summary>
    public static int PixelFormat(string name) => av_get_pix_fmt(name);

    /// <summary>Sets an option on a context or its encoder's own options; false when it is not
    /// taken.</summary>
    public static bool Set(nint context, string option, string value) =>
        av_opt_set(context, option, value, 1 /* AV_OPT_SEARCH_CHILDREN */) >= 0;

    /// <summary>FFmpeg's words for an error code.</summary>
    public static string Error(int code)
    {
        var buffer = Marshal.AllocHGlobal(256);
        try
        {
            return av_strerror(code, buffer, 256) == 0 ? Marshal.PtrToStringUTF8(buffer) ?? code.ToString() : $"error {code}";
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    [DllImport(Codec)] public static extern uint avcodec_version();
    [DllImport(Codec)] public static extern nint avcodec_find_encoder_by_name([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(Codec)] public static extern nint avcodec_alloc_context3(nint codec);
    [DllImport(Codec)] public static extern int avcodec_open2(nint context, nint codec, nint options);
    [DllImport(Codec)] public static extern void avcodec_free_context(ref nint context);
    [DllImport(Codec)] public static extern int avcodec_send_frame(nint context, nint frame);
    [DllImport(Codec)] public static extern int avcodec_receive_packet(nint context, nint packet);
    [DllImport(Codec)] public static extern nint av_packet_alloc();
    [DllImport(Codec)] public static extern void av_packet_free(ref nint packet);
    [DllImport(Codec)] public static extern void av_packet_unref(nint packet);

    [DllImport(Util)] public static extern uint avutil_version();
    [DllImport(Util)] public static extern void av_log_set_level(int level);
    [DllImport(Util)] public static extern int av_get_pix_fmt([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(Util)] public static extern int av_opt_set(nint target, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value, int flags);
    [DllImport(Util)] public static extern int av_strerror(int code, nint buffer, nuint size);
    [DllImport(Util)] public static extern nint av_frame_alloc();
    [DllImport(Util)] public static extern void av_frame_free(ref nint frame);
    [DllImport(Util)] public static extern int av_frame_get_buffer(nint frame, int align);
    [DllImport(Util)] public static extern int av_frame_make_writable(nint frame);
    [DllImport(Util)] public static extern int av_hwdevice_ctx_create(out nint device, int type, [MarshalAs(UnmanagedType.LPUTF8Str)] string? name, nint options, int flags);
    [DllImport(Util)] public static extern nint av_hwframe_ctx_alloc(nint device);
    [DllImport(Util)] public static extern int av_hwframe_ctx_init(nint frames);
    [DllImport(Util)] public static extern int av_hwframe_get_buffer(nint frames, nint frame, int flags);
    [DllImport(Util)] public static extern int av_hwframe_transfer_data(nint destination, nint source, int flags);
    [DllImport(Util)] public static extern nint av_buffer_ref(nint buffer);
    [DllImport(Util)] public static extern void av_buffer_unref(ref nint buffer);
}
