/*
 * Decodes H.264 and HEVC through macOS VideoToolbox and turns each decoded NV12 picture into BGRA
 * in a caller-supplied buffer. VideoToolbox calls the static Decoded callback on its own thread,
 * with a GCHandle to this instance as refCon. Decoded records the status and hands the image to
 * CopyOut, which copies both planes out of the locked pixel buffer and converts them. Split,
 * IsParameterSet, IsDelimiter and SameSets parse Annex B units and classify their NAL headers.
 * CloseSession and Dispose release the native session and format before the handle that the
 * callback depends on is freed.
 */
using System.Runtime.InteropServices;
using belmetro.core.Utils;

namespace belmetro.client.Desktop;

[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed partial class VideoToolboxDecoder : IVideoDecoder
{
    /// <summary>
    /// These framework paths serve as DllImport library names and are also loaded through
    /// NativeLibrary to reach exported data symbols.
    /// </summary>
    const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    const string CoreMedia = "/System/Library/Frameworks/CoreMedia.framework/CoreMedia";
    const string CoreVideo = "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";
    const string VideoToolbox = "/System/Library/Frameworks/VideoToolbox.framework/VideoToolbox";
    /// <summary>
    /// CopyOut drops any image whose pixel format is not this one.
    /// </summary>
    const uint PixelFormatNv12FullRange = 875704422; // kCVPixelFormatType_420YpCbCr8BiPlanarFullRange
    const int BadData = -12909; // kVTVideoDecoderBadDataErr

    readonly VideoCodec _codec;
    IntPtr _format, _session;
    /// <summary>
    /// Passed to VideoToolbox as refCon so that the static callback can find this instance; it is
    /// freed in Dispose.
    /// </summary>
    GCHandle _self;
    /// <summary>
    /// BGRA destination, written on VideoToolbox's thread; Decoded copies nothing while it is null.
    /// </summary>
    byte[] _target = null!;
    /// <summary>
    /// Expected picture size; CopyOut skips images of any other size.
    /// </summary>
    int _width, _height;
    /// <summary>
    /// Set on VideoToolbox's thread once a picture has been converted into _target.
    /// </summary>
    bool _shown;
    /// <summary>
    /// Last status reported by the callback; it is stored even when no image came with it.
    /// </summary>
    int _status;
    bool _disposed;

    public string Name { get; private set; } = "VideoToolbox";
    List<byte[]> _parameterSets = new();
    /// <summary>
    /// Holds this instance's parameter sets, which SameSets can compare as lists.
    /// </summary>
    public VideoToolboxDecoder(VideoCodec codec)
    {
        if (codec == VideoCodec.Av1) throw new InvalidOperationException("VideoToolbox is used here for H.264 and HEVC only");
        _codec = codec;
        // A normal handle keeps this instance reachable by the native callback until Dispose frees
        // it.
        _self = GCHandle.Alloc(this);
    }

    public static bool Available(VideoCodec codec, out string why)
    {
        if (codec == VideoCodec.Av1) { why = "VideoToolbox is used for H.264 and HEVC; AV1 goes to dav1d"; return false; }
        try
        {
            // HEVC counts as available with hardware support or on macOS 10.13 and later; H.264 is
            // reported available without any probe.
            bool ok = codec == VideoCodec.Hevc ? VTIsHardwareDecodeSupported(1752589105u /* 'hvc1' */) || HevcSoftware() : true;
            why = ok ? null! : "this Mac has no HEVC decoder";
            return ok;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        { why = "VideoToolbox could not be loaded: " + e.Message; return false; }
    }


    /// <summary>
    /// On macOS 10.13 and later, HEVC counts as decodable even without hardware support.
    /// </summary>
    static bool HevcSoftware() => OperatingSystem.IsMacOSVersionAtLeast(10, 13);

    // Called on VideoToolbox's own thread.
    [UnmanagedCallersOnly]
    static void Decoded(IntPtr refCon, IntPtr frameRefCon, int status, uint infoFlags, IntPtr image)
    {
        // refCon carries the GCHandle pointer, so the instance is recovered from it here.
        var d = GCHandle.FromIntPtr(refCon).Target as VideoToolboxDecoder;
        if (d == null) return;
        d._status = status;
        if (status != 0 || image == IntPtr.Zero || d._target == null) return;
        // An exception must not escape an UnmanagedCallersOnly method, so any failure is swallowed
        // here.
        try { d.CopyOut(image); } catch (Exception) { /* the old frame stays up */ }
    }

    // Plane buffers are kept between frames and grown when too small, so the hot path
    // does not allocate.
    byte[] _y = Array.Empty<byte>(), _uv = Array.Empty<byte>();
    unsafe void CopyOut(IntPtr image)
    {
        // A mismatched size returns before _target is touched, so the previous picture stays and
        // _shown is not set.
        if ((int)CVPixelBufferGetWidth(image) != _width || (int)CVPixelBufferGetHeight(image) != _height) return;
        if (CVPixelBufferGetPixelFormatType(image) != PixelFormatNv12FullRange) return;
        // The plane base addresses are valid only while the buffer is locked; if locking fails,
        // the frame is dropped.
        if (CVPixelBufferLockBaseAddress(image, 0x1) != 0) return; // kCVPixelBufferLock_ReadOnly
        try
        {
            var yp = (byte*)CVPixelBufferGetBaseAddressOfPlane(image, 0);
            var uvp = (byte*)CVPixelBufferGetBaseAddressOfPlane(image, 1);
            int yStride = (int)CVPixelBufferGetBytesPerRowOfPlane(image, 0);
            int uvStride = (int)CVPixelBufferGetBytesPerRowOfPlane(image, 1);
            // Rounds up for odd heights: a height of 1081 gives 541 chroma rows.
            int chromaRows = (_height + 1) / 2;
            // Sizes come from the stride, which can exceed the width, and the buffers only ever
            // grow.
            if (_y.Length < yStride * _height) _y = new byte[yStride * _height];
            if (_uv.Length < uvStride * chromaRows) _uv = new byte[uvStride * chromaRows];
            // Copies while still locked, so the conversion below can run after the unlock on
            // managed copies.
            Marshal.Copy((IntPtr)yp, _y, 0, yStride * _height);
            Marshal.Copy((IntPtr)uvp, _uv, 0, uvStride * chromaRows);
        }
        finally { CVPixelBufferUnlockBaseAddress(image, 0x1); }
        // The copies keep the pixel buffer's row stride, so that stride is passed on with each
        // plane.
        Yuv420.Nv12ToBgra(_y, (int)CVPixelBufferGetBytesPerRowOfPlane(image, 0),
            _uv, (int)CVPixelBufferGetBytesPerRowOfPlane(image, 1), _width, _height, _target);
        _shown = true;
    }

    // Splits an Annex B unit into NAL units on both 00 00 01 and 00 00 00 01 start codes.
    internal static List<(int Offset, int Length)> Split(byte[] unit)
    {
        var parts = new List<(int, int)>();
        int start = -1;
        // A unit shorter than three bytes yields no parts.
        for (int i = 0; i + 2 < unit.Length; i++)
        {
            if (unit[i] == 0 && unit[i + 1] == 0 && unit[i + 2] == 1)
            {
                if (start >= 0)
                {
                    // With 00 00 00 01 matched at i = p + 1, end starts at p + 1 and is pulled
                    // back to p, dropping the leading zero.
                    int end = i; if (end > start && unit[end - 1] == 0) end--; // leading zero of a 4-byte code
                    parts.Add((start, end - start));
                }
                // Moves past the three-byte code; together with the loop's i++, the scan resumes
                // just after the 01.
                start = i + 3; i += 2;
            }
        }
        // The last NAL unit runs to the end; a start code at the very end adds nothing.
        if (start >= 0 && start < unit.Length) parts.Add((start, unit.Length - start));
        return parts;
    }

    /// <summary>
    /// HEVC keeps the type in bits 1 to 6 of the first header byte, so 0x40 gives 32 (VPS); H.264
    /// keeps it in the low five bits, so 0x67 gives 7 (SPS).
    /// </summary>
    bool IsParameterSet(byte header) => _codec == VideoCodec.Hevc
        ? ((header >> 1) & 0x3F) is 32 or 33 or 34        // VPS, SPS, PPS
        : (header & 0x1F) is 7 or 8;                      // SPS, PPS
    /// <summary>
    /// Access unit delimiters are HEVC type 35 and H.264 type 9.
    /// </summary>
    bool IsDelimiter(byte header) => _codec == VideoCodec.Hevc ? ((header >> 1) & 0x3F) == 35 : (header & 0x1F) == 9;

    /// <summary>
    /// Order-sensitive comparison: the lists match only if every entry is byte-equal at the same
    /// index.
    /// </summary>
    static bool SameSets(List<byte[]> a, List<byte[]> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++) if (!a[i].AsSpan().SequenceEqual(b[i])) return false;
        return true;
    }

    // Exported data symbols of the frameworks are looked up through NativeLibrary.
    static IntPtr Dictionary() => CFDictionaryCreateMutable(IntPtr.Zero, 0,
        Address(CoreFoundation, "kCFTypeDictionaryKeyCallBacks"), Address(CoreFoundation, "kCFTypeDictionaryValueCallBacks"));
    /// <summary>
    /// Reads the pointer stored in an exported variable, such as a CF constant, while Address
    /// returns the variable's own address.
    /// </summary>
    static IntPtr Symbol(string framework, string name) => Marshal.ReadIntPtr(Address(framework, name));
    /// <summary>
    /// A missing library or symbol makes NativeLibrary throw, so these lookups fail with an
    /// exception rather than returning zero.
    /// </summary>
    static IntPtr Address(string framework, string name) => NativeLibrary.GetExport(NativeLibrary.Load(framework), name);
    /// <summary>
    /// Any non-zero OSStatus becomes an exception that names the failing call.
    /// </summary>
    static void Check(int status, string call) { if (status != 0) throw new InvalidOperationException($"VideoToolbox: {call} failed ({status})"); }

    void CloseSession()
    {
        if (_session != IntPtr.Zero)
        {
            // Waits for pending asynchronous frames so that no callback is still running when the
            // session is torn down.
            VTDecompressionSessionWaitForAsynchronousFrames(_session);
            VTDecompressionSessionInvalidate(_session);
            CFRelease(_session);
            // Zeroing the fields lets CloseSession run again without a second release.
            _session = IntPtr.Zero;
        }
        if (_format != IntPtr.Zero) { CFRelease(_format); _format = IntPtr.Zero; }
    }

    /// <summary>
    /// Repeated calls do nothing; the session is closed before the handle is freed, so no callback
    /// can still look up a freed handle.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CloseSession();
        if (_self.IsAllocated) _self.Free();
    }

    // --- CoreFoundation / CoreMedia / CoreVideo / VideoToolbox bindings ---

    [DllImport(CoreFoundation)] static extern void CFRelease(IntPtr cf);
    [DllImport(CoreFoundation)] static extern IntPtr CFDictionaryCreateMutable(IntPtr allocator, IntPtr capacity, IntPtr keyCallBacks, IntPtr valueCallBacks);
    [DllImport(CoreFoundation)] static extern void CFDictionarySetValue(IntPtr dictionary, IntPtr key, IntPtr value);
    [DllImport(CoreFoundation)] static extern unsafe IntPtr CFNumberCreate(IntPtr allocator, IntPtr type, void* value);
    [DllImport(CoreMedia)] static unsafe extern int CMBlockBufferCreateWithMemoryBlock(IntPtr structureAllocator, IntPtr memoryBlock,
        nuint blockLength, IntPtr blockAllocator, IntPtr customBlockSource, nuint offsetToData, nuint dataLength, uint flags, IntPtr* blockBuffer);
    [DllImport(CoreMedia)] static unsafe extern int CMBlockBufferReplaceDataBytes(void* source, IntPtr destination, nuint offset, nuint length);
    [DllImport(CoreMedia)] static unsafe extern int CMSampleBufferCreateReady(IntPtr allocator, IntPtr dataBuffer, IntPtr formatDescription,
        IntPtr samples, IntPtr timingEntries, void* timing, IntPtr sizeEntries, nuint* sizes, IntPtr* sampleBuffer);
    [DllImport(CoreMedia)] static unsafe extern int CMVideoFormatDescriptionCreateFromH264ParameterSets(IntPtr allocator, nuint count,
        byte** pointers, nuint* sizes, int nalUnitHeaderLength, IntPtr* format);
    [DllImport(CoreMedia)] static unsafe extern int CMVideoFormatDescriptionCreateFromHEVCParameterSets(IntPtr allocator, nuint count,
        byte** pointers, nuint* sizes, int nalUnitHeaderLength, IntPtr extensions, IntPtr* format);
    [DllImport(CoreVideo)] static extern int CVPixelBufferLockBaseAddress(IntPtr buffer, ulong flags);
    [DllImport(CoreVideo)] static extern int CVPixelBufferUnlockBaseAddress(IntPtr buffer, ulong flags);
    [DllImport(CoreVideo)] static extern nuint CVPixelBufferGetWidth(IntPtr buffer);
    [DllImport(CoreVideo)] static extern nuint CVPixelBufferGetHeight(IntPtr buffer);
    [DllImport(CoreVideo)] static extern uint CVPixelBufferGetPixelFormatType(IntPtr buffer);
    [DllImport(CoreVideo)] static extern IntPtr CVPixelBufferGetBaseAddressOfPlane(IntPtr buffer, nuint plane);
    [DllImport(CoreVideo)] static extern nuint CVPixelBufferGetBytesPerRowOfPlane(IntPtr buffer, nuint plane);
    [DllImport(VideoToolbox)] static unsafe extern int VTDecompressionSessionDecodeFrame(IntPtr session, IntPtr sampleBuffer, uint flags, IntPtr frameRefCon, uint* infoFlags);
    [DllImport(VideoToolbox)] static extern int VTDecompressionSessionWaitForAsynchronousFrames(IntPtr session);
    [DllImport(VideoToolbox)] static extern void VTDecompressionSessionInvalidate(IntPtr session);
    [DllImport(VideoToolbox)] static extern unsafe int VTSessionCopyProperty(IntPtr session, IntPtr key, IntPtr allocator, IntPtr* value);
    /// <summary>
    /// The native Boolean is one byte, hence U1 marshalling.
    /// </summary>
    [DllImport(VideoToolbox)] [return: MarshalAs(UnmanagedType.U1)] static extern bool VTIsHardwareDecodeSupported(uint codecType);
}
