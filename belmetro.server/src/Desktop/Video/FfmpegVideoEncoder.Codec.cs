using System.Runtime.InteropServices;
using belmetro.core.Utils;
using static belmetro.server.Desktop.Video.Ffmpeg;

namespace belmetro.server.Desktop.Video;

// The half of FfmpegVideoEncoder that talks to libavcodec: opening the encoder with the settings a
// live desktop wants (no B-frames, no lookahead, keyframes when asked for), coding, and closing.
public sealed partial class FfmpegVideoEncoder
{
    /// <summary>
    /// Converts the BGRX frame to 4:2:0, codes it and returns what the encoder gave back for it,
    /// as the encoder writes its stream (Annex B for H.264 and HEVC, OBUs for AV1).
    /// </summary>
    public byte[] Encode(DesktopFrame frame, bool keyframe)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (frame.Width != Width || frame.Height != Height)
            throw new ArgumentException($"A {frame.Width}x{frame.Height} frame for a {Width}x{Height} encoder");
        Yuv420.FromBgrx(frame.Pixels, Width, Height, _y, Width, _u, _v, Width / 2);

        // The encoder may still hold the last picture; writing needs a buffer of its own.
        Check(av_frame_make_writable(_frame), "av_frame_make_writable");
        CopyPlanes(_frame);
        var send = _frame;
        if (_vaapi)
        {
            // A fresh surface each frame: the encoder keeps the one it was given until it is done.
            av_frame_free(ref _hwFrame);
            _hwFrame = av_frame_alloc();
            Check(av_hwframe_get_buffer(_frames, _hwFrame, 0), "av_hwframe_get_buffer");
            Check(av_hwframe_transfer_data(_hwFrame, _frame, 0), "av_hwframe_transfer_data");
            send = _hwFrame;
        }
        Marshal.WriteInt64(send, FramePts, _pts++);
        Marshal.WriteInt32(send, FramePictType, keyframe ? PictureTypeI : 0);
        Marshal.WriteInt32(send, FrameKeyFrame, keyframe ? 1 : 0);
        var status = avcodec_send_frame(_context, send);
        if (status < 0) throw new IOException($"{_encoder} could not code the frame: {Error(status)}");

        using var output = new MemoryStream();
        while (true)
        {
            status = avcodec_receive_packet(_context, _packet);
            if (status == Again || status == EndOfFile) break;
            if (status < 0) throw new IOException($"{_encoder} gave no frame: {Error(status)}");
            var size = Marshal.ReadInt32(_packet, PacketSize);
            var data = Marshal.ReadIntPtr(_packet, PacketData);
            var at = (int)output.Length;
            output.SetLength(at + size);
            Marshal.Copy(data, output.GetBuffer(), at, size);
            av_packet_unref(_packet);
        }
        return output.ToArray();
    }

    private void Open()
    {
        var codec = avcodec_find_encoder_by_name(_encoder);
        if (codec == 0) throw new InvalidOperationException($"this FFmpeg has no {_encoder}");
        _context = avcodec_alloc_context3(codec);
        if (_context == 0) throw new InvalidOperationException($"{_encoder}: no memory for its context");

        Require("video_size", $"{Invariant(Width)}x{Invariant(Height)}");
        Require("pixel_format", _vaapi ? "vaapi" : "yuv420p");
        Require("time_base", "1/" + Invariant(_framesPerSecond));
        // As Yuv420 makes the planes: BT.709 at full range.
        Ffmpeg.Set(_context, "color_range", "pc");
        Ffmpeg.Set(_context, "colorspace", "bt709");
        Ffmpeg.Set(_context, "color_primaries", "bt709");
        Ffmpeg.Set(_context, "color_trc", "bt709");
        // No B-frames, so each frame comes out as it goes in; a keyframe every minute at most
        // unless one is asked for.
        Ffmpeg.Set(_context, "bf", "0");
        Ffmpeg.Set(_context, "g", Invariant(_framesPerSecond * 60));
        Tune();

        if (_vaapi)
        {
            var status = av_hwdevice_ctx_create(out _device, HwDeviceVaapi, null, 0, 0);
            if (status < 0) throw new InvalidOperationException($"{_encoder}: no VAAPI device ({Error(status)})");
            _frames = av_hwframe_ctx_alloc(_device);
            if (_frames == 0) throw new InvalidOperationException($"{_encoder}: no surfaces");
            var frames = Marshal.ReadIntPtr(_frames, 8); // AVBufferRef.data: the AVHWFramesContext
            Marshal.WriteInt32(frames, HwFramesFormat, Ffmpeg.PixelFormat("vaapi"));
            Marshal.WriteInt32(frames, HwFramesSoftwareFormat, _softwareFormat);
            Marshal.WriteInt32(frames, HwFramesWidth, Width);
            Marshal.WriteInt32(frames, HwFramesHeight, Height);
            Marshal.WriteInt32(frames, HwFramesPool, 8);
            Check(av_hwframe_ctx_init(_frames), "av_hwframe_ctx_init");
            Marshal.WriteIntPtr(_context, ContextHwFrames, av_buffer_ref(_frames));
        }

        var opened = avcodec_open2(_context, codec, 0);
        if (opened < 0) throw new InvalidOperationException($"{_encoder} does not start: {Error(opened)}");

        _frame = av_frame_alloc();
        Marshal.WriteInt32(_frame, FrameWidth, Width);
        Marshal.WriteInt32(_frame, FrameHeight, Height);
        Marshal.WriteInt32(_frame, FrameFormat, _softwareFormat);
        Check(av_frame_get_buffer(_frame, 0), "av_frame_get_buffer");
        _packet = av_packet_alloc();
        _pts = 0;
    }

    /// <summary>Each encoder's own words for a live picture at <see cref="_quality"/>; an option a
    /// release does not have is left out.</summary>
    private void Tune()
    {
        var quality = Invariant(_quality);
        (string, string)[] options = _encoder switch
        {
            "libx264" => [("preset", "veryfast"), ("tune", "zerolatency"), ("crf", quality), ("forced-idr", "1")],
            "libopenh264" => [("allow_skip_frames", "0")],
            "libaom-av1" => [("usage", "realtime"), ("cpu-used", "8"), ("lag-in-frames", "0"), ("crf", quality), ("row-mt", "1")],
            "libsvtav1" => [("preset", "12"), ("crf", quality), ("svtav1-params", "pred-struct=1:lookahead=0")],
            var name when name.EndsWith("_nvenc", StringComparison.Ordinal) =>
                [("preset", "p1"), ("tune", "ull"), ("zerolatency", "1"), ("rc", "constqp"), ("qp", quality), ("forced-idr", "1")],
            var name when name.EndsWith("_qsv", StringComparison.Ordinal) =>
                [("preset", "veryfast"), ("async_depth", "1"), ("global_quality", quality), ("forced_idr", "1")],
            var name when name.EndsWith("_amf", StringComparison.Ordinal) =>
                [("usage", "ultralowlatency"), ("rc", "cqp"), ("qp_i", quality), ("qp_p", quality)],
            var name when name.EndsWith("_vaapi", StringComparison.Ordinal) => [("rc_mode", "CQP"), ("qp", quality)],
            _ => [],
        };
        foreach (var (name, value) in options) Ffmpeg.Set(_context, name, value);
    }

    private void Close()
    {
        if (_packet != 0) av_packet_free(ref _packet);
        if (_hwFrame != 0) av_frame_free(ref _hwFrame);
        if (_frame != 0) av_frame_free(ref _frame);
        // Freeing the context lets go of its own reference to the surfaces.
        if (_context != 0) avcodec_free_context(ref _context);
        if (_frames != 0) av_buffer_unref(ref _frames);
        if (_device != 0) av_buffer_unref(ref _device);
    }

    private void Check(int status, string call)
    {
        if (status < 0) throw new IOException($"{_encoder}: {call} failed ({Error(status)})");
    }
}
