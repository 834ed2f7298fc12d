/*
 * Turns desktop frames into H.264 or HEVC through VideoToolbox, calling Apple's frameworks
 * directly by P/Invoke. The constructor sizes three planar buffers, holds itself in a GCHandle and
 * opens the session. Encode then converts each frame to 4:2:0, copies it into a pooled NV12 pixel
 * buffer and submits it. Encoded is the native output callback: it finds the encoder through that
 * handle, writes into the MemoryStream that EncodeOnce put in _out and records the status in
 * _status. EncodeOnce waits on CompleteFrames before it reads that shared state, so each call
 * handles one frame at a time.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using belmetro.core.Utils;

namespace belmetro.server.Desktop.Video;

/// <summary>
/// Codes with Apple's media engine: H.264 and HEVC, since Apple's chips decode AV1 but do not
/// encode it.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed unsafe partial class VideoToolboxEncoder : IVideoEncoder, IDisposable {
    /// <summary>
    /// Absolute framework paths serve both the DllImport declarations and NativeLibrary.Load when
    /// constants are looked up by name.
    /// </summary>
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string CoreMedia = "/System/Library/Frameworks/CoreMedia.framework/CoreMedia";
    private const string CoreVideo = "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";
    private const string VideoToolbox = "/System/Library/Frameworks/VideoToolbox.framework/VideoToolbox";

    // The four-character codes read big-endian, which is what VideoCodecType / kVTProfileLevel... carry.
    private const uint CodecH264 = 0x61766331;
    private const uint CodecHevc = 0x68766331;
    private const uint PixelFormatNv12FullRange = 0x34323066; // '420f'

    /// <summary>
    /// Kept between 1 and 240. It is the CMTime timescale, so each frame counter step is one frame
    /// interval.
    /// </summary>
    private readonly int _framesPerSecond;
    /// <summary>
    /// Planar 4:2:0 scratch planes reused for every frame. Fill later interleaves _u and _v into
    /// NV12.
    /// </summary>
    private readonly byte[] _y, _u, _v;
    private nint _session;
    private GCHandle _self;
    /// <summary>
    /// Presentation counter. It advances on every EncodeOnce attempt, including retries, and while
    /// it is still 0 Encode forces a keyframe.
    /// </summary>
    private long _frame;
    /// <summary>
    /// Non-null only while EncodeOnce is running. The callback drops output when it finds null
    /// here.
    /// </summary>
    private MemoryStream? _out;
    private bool _outKeyframe;
    /// <summary>
    /// Status the callback last reported; EncodeOnce resets it to 0 before each submission.
    /// </summary>
    private int _status;

    public int Width { get; }
    public int Height { get; }
    public VideoCodec Codec { get; }
    public string Name { get; }

    public VideoToolboxEncoder(VideoCodec codec, int width, int height, int framesPerSecond = 60, int qualityStep = 0) {
        if (codec == VideoCodec.Av1) {
            throw new InvalidOperationException("VideoToolbox codes H.264 and HEVC: Apple's chips decode AV1, but do not encode it");
        }
        if ((width % 2) != 0 || (height % 2) != 0) {
            throw new ArgumentException("4:2:0 video here takes even sizes");
        }
        Codec = codec;
        Width = width;
        Height = height;
        // A rate of 0 would give a zero timescale. For example, 1000 is clamped to 240.
        _framesPerSecond = Math.Clamp(framesPerSecond, 1, 240);
        // At 1920x1080 this is 2,073,600 luma bytes, and each chroma plane is 960*540 = 518,400.
        _y = new byte[width * height];
        _u = new byte[(width / 2) * (height / 2)];
        _v = new byte[(width / 2) * (height / 2)];
        // Keeps this object reachable for the session's callbacks; freed when the session is.
        _self = GCHandle.Alloc(this);
        try {
            Open(qualityStep);
        } catch {
            Dispose();
            throw;
        }
        // Computed after Open, because UsingHardware queries the live session.
        Name = (codec == VideoCodec.Hevc ? "VideoToolbox HEVC" : "VideoToolbox H.264") + (UsingHardware() ? " (GPU)" : " (CPU)");
    }

    private bool UsingHardware() {
        // If the session cannot tell, assume it runs as it was required to.
        nint v;
        // A nonzero status means the property could not be read, so the RequireHardware setting
        // stands in as the answer.
        if (VTSessionCopyProperty(_session, Symbol(VideoToolbox, "kVTCompressionPropertyKey_UsingHardwareAcceleratedVideoEncoder"), nint.Zero, &v) != 0) {
            return RequireHardware;
        }
        // The copied value is owned by the caller, so it is released once compared against
        // kCFBooleanTrue.
        bool hardware = v == True;
        if (v != nint.Zero) CFRelease(v);
        return hardware;
    }

    public byte[] Encode(DesktopFrame frame, bool keyframe) {
        if (frame.Width != Width || frame.Height != Height) {
            throw new ArgumentException("a frame of another size than the encoder's");
        }
        // No frame back (dropped, or no keyframe where one was asked for): try once more as a keyframe.
        return EncodeOnce(frame, keyframe || _frame == 0) ?? EncodeOnce(frame, true)
            ?? throw new IOException($"VideoToolbox gave no frame ({_status})");
    }

    // Fills a picture, runs it through and waits for the answer. null: nothing came back, or no
    // keyframe where one was asked for.
    private byte[]? EncodeOnce(DesktopFrame frame, bool keyframe) {
        // Converts the BGRX pixels into _y, _u and _v, with rows of Width and Width/2 bytes.
        Yuv420.FromBgrx(frame.Pixels, Width, Height, _y, Width, _u, _v, Width / 2);
        nint pool = VTCompressionSessionGetPixelBufferPool(_session);
        nint buffer;
        // The pool belongs to the session. Only the buffer taken from it is released in the
        // finally block.
        if (pool == nint.Zero || CVPixelBufferPoolCreatePixelBuffer(nint.Zero, pool, &buffer) != 0) {
            throw new IOException("VideoToolbox has no picture to fill (the session was lost)");
        }
        nint options = nint.Zero;
        try {
            Fill(buffer);
            if (keyframe) {
                // The dictionary is released in the finally block. It is built only when a
                // keyframe is wanted, so other frames pass a null options pointer.
                options = Dictionary();
                CFDictionarySetValue(options, Symbol(VideoToolbox, "kVTEncodeFrameOptionKey_ForceKeyFrame"), True);
            }
            // Flags = 1 marks the time as valid. The first frame is 0/60 s at 60 fps, the next
            // 1/60 s. The duration passed below is default, with zero flags, so no duration is
            // given.
            CMTime now = new CMTime { Value = _frame++, Timescale = _framesPerSecond, Flags = 1 };
            // A fresh stream per attempt, so a failed first attempt leaves nothing behind for the
            // retry.
            _out = new MemoryStream();
            _status = 0;
            uint infoFlags;
            int status = VTCompressionSessionEncodeFrame(_session, buffer, now, default, options,
                nint.Zero, &infoFlags);
            if (status != 0) {
                throw new IOException($"VideoToolbox could not code the frame ({status})");
            }
            // Coding runs in its own time; this waits until the frame has been delivered to the callback.
            Check(VTCompressionSessionCompleteFrames(_session, now), nameof(VTCompressionSessionCompleteFrames));
            // The callback's status is checked separately from the submit status; a refused frame
            // shows up only here.
            if (_status != 0) {
                throw new IOException($"VideoToolbox could not code the frame ({_status})");
            }
            // An empty stream covers a dropped frame, a null sample, and a write the callback
            // abandoned.
            if (_out.Length == 0 || (keyframe && !_outKeyframe)) {
                return null;
            }
            return _out.ToArray();
        } finally {
            // Cleared so that a callback arriving after this call returns writes nothing.
            _out = null;
            if (options != nint.Zero) CFRelease(options);
            CFRelease(buffer);
        }
    }

    // Writes the three planes into the encoder's NV12 picture: luma, then U and V interleaved.
    private void Fill(nint buffer) {
        if (CVPixelBufferLockBaseAddress(buffer, 0) != 0) {
            throw new IOException("VideoToolbox's picture could not be written");
        }
        try {
            // NV12 has two planes: plane 0 is luma and plane 1 is interleaved chroma. Each plane
            // may have a row pitch larger than its width.
            byte* baseY = (byte*)CVPixelBufferGetBaseAddressOfPlane(buffer, 0), baseUv = (byte*)CVPixelBufferGetBaseAddressOfPlane(buffer, 1);
            int stepY = (int)CVPixelBufferGetBytesPerRowOfPlane(buffer, 0), stepUv = (int)CVPixelBufferGetBytesPerRowOfPlane(buffer, 1);
            // Copied row by row because stepY can exceed Width; a single block copy would skew
            // every row after the first.
            for (int y = 0; y < Height; y++) {
                Marshal.Copy(_y, y * Width, (nint)(baseY + y * stepY), Width);
            }
            int w = Width / 2;
            // Each chroma row holds w U/V pairs, so for 1920 wide, 960 pairs fill 1920 bytes of
            // the row.
            for (int y = 0; y < Height / 2; y++) {
                byte* row = baseUv + y * stepUv;
                for (int x = 0; x < w; x++) {
                    row[x * 2] = _u[y * w + x];
                    row[x * 2 + 1] = _v[y * w + x];
                }
            }
        } finally {
            CVPixelBufferUnlockBaseAddress(buffer, 0);
        }
    }

    /// <summary>
    /// Called from native code, so it must not let exceptions escape. refCon must be the pointer
    /// form of _self.
    /// </summary>
    [UnmanagedCallersOnly]
    private static void Encoded(nint refCon, nint frameRefCon, int status, uint infoFlags, nint sample) {
        if (GCHandle.FromIntPtr(refCon).Target is not VideoToolboxEncoder encoder || encoder._out is not { } stream) {
            return;
        }
        // Stored even on failure, so that EncodeOnce can report it after CompleteFrames returns.
        encoder._status = status;
        if (status != 0 || sample == nint.Zero) return;
        try {
            encoder.Write(sample, stream);
        } catch (Exception) {
            // Clearing the stream turns the failure into a null from EncodeOnce, so Encode retries
            // as a keyframe.
            stream.SetLength(0); // a picture half-written is not one the other end could make anything of
        }
    }

    // A sample is a keyframe unless its attachments mark it NotSync.
    private static bool IsKeyframe(nint sample) {
        // With createIfNecessary set to 0, a sample that has no attachments returns no array, and
        // such a sample counts as a keyframe.
        nint list = CMSampleBufferGetSampleAttachmentsArray(sample, 0);
        if (list == nint.Zero || CFArrayGetCount(list) == 0) {
            return true;
        }
        nint dictionary = CFArrayGetValueAtIndex(list, 0);
        nint notSync = CFDictionaryGetValue(dictionary, Symbol(CoreMedia, "kCMSampleAttachmentKey_NotSync"));
        // Only a NotSync set to something other than kCFBooleanFalse makes the sample a
        // non-keyframe.
        return notSync == nint.Zero || notSync == Symbol(CoreFoundation, "kCFBooleanFalse");
    }

    // CoreFoundation's constants, looked up where they are used.
    private static nint True => Symbol(CoreFoundation, "kCFBooleanTrue");
    private static nint False => Symbol(CoreFoundation, "kCFBooleanFalse");
    /// <summary>
    /// The CFType callbacks make the dictionary retain its keys and values, which is why SetNumber
    /// can release its number right after inserting it.
    /// </summary>
    private static nint Dictionary() => CFDictionaryCreateMutable(nint.Zero, 0,
        Address(CoreFoundation, "kCFTypeDictionaryKeyCallBacks"), Address(CoreFoundation, "kCFTypeDictionaryValueCallBacks"));
    private static void SetNumber(nint dictionary, nint key, int value) {
        nint n = CFNumberCreate(nint.Zero, 3 /*kCFNumberSInt32Type*/, &value);
        CFDictionarySetValue(dictionary, key, n);
        CFRelease(n);
    }

    /// <summary>
    /// Unlike the numeric setter below, this one throws through Check when the session rejects the
    /// property.
    /// </summary>
    private void Set(string key, nint value) {
        Check(VTSessionSetProperty(_session, Symbol(VideoToolbox, key), value), key);
    }

    private void SetNumber(string key, int value) {
        // 3 is the same signed 32-bit number type used in the static SetNumber.
        nint n = CFNumberCreate(nint.Zero, 3, &value);
        try {
            VTSessionSetProperty(_session, Symbol(VideoToolbox, key), n);
        } finally {
            CFRelease(n);
        }
    }

    /// <summary>
    /// The export is a variable holding a CF object pointer, so the pointer stored at that address
    /// is read. Address alone is used for the callback structs, whose address is what is passed.
    /// </summary>
    private static nint Symbol(string framework, string name) => Marshal.ReadIntPtr(Address(framework, name));
    private static nint? TrySymbol(string framework, string name) {
        nint address;
        // Returns null instead of throwing when the framework lacks the symbol.
        return NativeLibrary.TryGetExport(NativeLibrary.Load(framework), name, out address) ? Marshal.ReadIntPtr(address) : null;
    }
    private static nint Address(string framework, string name) => NativeLibrary.GetExport(NativeLibrary.Load(framework), name);

    /// <summary>
    /// Whether sessions are meant to run on the hardware encoder; assumed when the session does not say.
    /// </summary>
    public static bool RequireHardware { get; set; } = true;

    /// <summary>
    /// Any nonzero OSStatus is treated as failure, and the message names the call or property key.
    /// </summary>
    private static void Check(int status, string call) {
        if (status != 0) {
            throw new InvalidOperationException($"VideoToolbox: {call} failed ({status})");
        }
    }

    public void Dispose() {
        // The session is invalidated before it is released. Zeroing the field and checking
        // IsAllocated mean a second Dispose call does nothing.
        if (_session != nint.Zero) {
            VTCompressionSessionInvalidate(_session);
            CFRelease(_session);
            _session = nint.Zero;
        }
        if (_self.IsAllocated) _self.Free();
    }

    // ---- the C surface, in VideoToolbox/VideoToolbox.h, CoreMedia's CMTime.h and CoreVideo's ----

    // Laid out as in CMTime.h: it is passed by value.
    [StructLayout(LayoutKind.Sequential)]
    private struct CMTime {
        /// <summary>
        /// Value/Timescale is the time in seconds. Epoch stays 0 here.
        /// </summary>
        public long Value;
        public int Timescale;
        public uint Flags;
        public long Epoch;
    }

    // ---- CoreFoundation ----

    [DllImport(CoreFoundation)] private static extern void CFRelease(nint cf);
    [DllImport(CoreFoundation)] private static extern nint CFDictionaryCreateMutable(nint allocator, nint capacity, nint keyCallBacks, nint valueCallBacks);
    [DllImport(CoreFoundation)] private static extern void CFDictionarySetValue(nint dictionary, nint key, nint value);
    [DllImport(CoreFoundation)] private static extern nint CFDictionaryGetValue(nint dictionary, nint key);
    [DllImport(CoreFoundation)] private static extern nint CFNumberCreate(nint allocator, nint type, void* value);
    [DllImport(CoreFoundation)] private static extern nint CFArrayGetCount(nint array);
    [DllImport(CoreFoundation)] private static extern nint CFArrayGetValueAtIndex(nint array, nint index);

    // ---- CoreMedia ----

    [DllImport(CoreMedia)] private static extern nint CMSampleBufferGetDataBuffer(nint sample);
    [DllImport(CoreMedia)] private static extern nint CMSampleBufferGetFormatDescription(nint sample);
    [DllImport(CoreMedia)] private static extern nint CMSampleBufferGetSampleAttachmentsArray(nint sample, byte createIfNecessary);
    [DllImport(CoreMedia)] private static extern nuint CMBlockBufferGetDataLength(nint block);
    [DllImport(CoreMedia)] private static extern int CMBlockBufferCopyDataBytes(nint block, nuint offset, nuint length, void* destination);
    /// <summary>
    /// Returns the parameter set's pointer and size, the total set count and the NAL length-prefix
    /// size through the out pointers.
    /// </summary>
    [DllImport(CoreMedia)] private static extern int CMVideoFormatDescriptionGetH264ParameterSetAtIndex(nint format, nuint index, byte** set, nuint* size, nuint* count, int* nalUnitHeaderLength);
    [DllImport(CoreMedia)] private static extern int CMVideoFormatDescriptionGetHEVCParameterSetAtIndex(nint format, nuint index, byte** set, nuint* size, nuint* count, int* nalUnitHeaderLength);

    // ---- CoreVideo ----

    [DllImport(CoreVideo)] private static extern int CVPixelBufferPoolCreatePixelBuffer(nint allocator, nint pool, nint* buffer);
    [DllImport(CoreVideo)] private static extern int CVPixelBufferLockBaseAddress(nint buffer, ulong flags);
    [DllImport(CoreVideo)] private static extern int CVPixelBufferUnlockBaseAddress(nint buffer, ulong flags);
    [DllImport(CoreVideo)] private static extern nint CVPixelBufferGetBaseAddressOfPlane(nint buffer, nuint plane);
    [DllImport(CoreVideo)] private static extern nuint CVPixelBufferGetBytesPerRowOfPlane(nint buffer, nuint plane);

    // ---- VideoToolbox ----

    [DllImport(VideoToolbox)] private static extern int VTCompressionSessionPrepareToEncodeFrames(nint session);
    [DllImport(VideoToolbox)] private static extern nint VTCompressionSessionGetPixelBufferPool(nint session);
    /// <summary>
    /// CMTime is passed by value, so the struct above must keep the C field order and sizes.
    /// </summary>
    [DllImport(VideoToolbox)] private static extern int VTCompressionSessionEncodeFrame(nint session, nint imageBuffer, CMTime presentationTime, CMTime duration, nint frameProperties, nint sourceFrameRefCon, uint* infoFlags);
    /// <summary>
    /// Returns only after the session has delivered, through the callback, every frame with a
    /// presentation time up to completeUntil.
    /// </summary>
    [DllImport(VideoToolbox)] private static extern int VTCompressionSessionCompleteFrames(nint session, CMTime completeUntil);
    [DllImport(VideoToolbox)] private static extern void VTCompressionSessionInvalidate(nint session);
    [DllImport(VideoToolbox)] private static extern int VTSessionSetProperty(nint session, nint key, nint value);
    [DllImport(VideoToolbox)] private static extern int VTSessionCopyProperty(nint session, nint key, nint allocator, nint* value);
}
