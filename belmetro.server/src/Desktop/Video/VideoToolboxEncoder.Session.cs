using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using belmetro.core.Utils;

namespace belmetro.server.Desktop.Video;

// The half of VideoToolboxEncoder that makes the compression session and turns what it codes into
// the Annex B stream the viewer's decoder splits: start codes before every NAL unit, the parameter
// sets ahead of each keyframe.
public sealed unsafe partial class VideoToolboxEncoder
{
    private static ReadOnlySpan<byte> StartCode => [0, 0, 0, 1];

    private void Open(int qualityStep)
    {
        nint specification = Dictionary(), attributes = Dictionary();
        try
        {
            // On the media engine, or not at all when hardware is required.
            CFDictionarySetValue(specification, Symbol(VideoToolbox, RequireHardware
                ? "kVTVideoEncoderSpecification_RequireHardwareAcceleratedVideoEncoder"
                : "kVTVideoEncoderSpecification_EnableHardwareAcceleratedVideoEncoder"), True);
            SetNumber(attributes, Symbol(CoreVideo, "kCVPixelBufferPixelFormatTypeKey"), unchecked((int)PixelFormatNv12FullRange));
            SetNumber(attributes, Symbol(CoreVideo, "kCVPixelBufferWidthKey"), Width);
            SetNumber(attributes, Symbol(CoreVideo, "kCVPixelBufferHeightKey"), Height);
            nint session;
            Check(VTCompressionSessionCreate(nint.Zero, Width, Height, Codec == VideoCodec.Hevc ? CodecHevc : CodecH264,
                specification, attributes, nint.Zero, &Encoded, GCHandle.ToIntPtr(_self), &session), nameof(VTCompressionSessionCreate));
            _session = session;
        }
        finally
        {
            CFRelease(specification);
            CFRelease(attributes);
        }

        // A live picture: no reordering, frames out as they go in, a keyframe when asked for.
        Set("kVTCompressionPropertyKey_RealTime", True);
        Set("kVTCompressionPropertyKey_AllowFrameReordering", False);
        SetNumber("kVTCompressionPropertyKey_ExpectedFrameRate", _framesPerSecond);
        SetNumber("kVTCompressionPropertyKey_MaxKeyFrameInterval", _framesPerSecond * 60);
        if (TrySymbol(VideoToolbox, Codec == VideoCodec.Hevc ? "kVTProfileLevel_HEVC_Main_AutoLevel" : "kVTProfileLevel_H264_Main_AutoLevel") is { } profile)
            VTSessionSetProperty(_session, Symbol(VideoToolbox, "kVTCompressionPropertyKey_ProfileLevel"), profile);
        // Each quality step lowers the quality a rung, from 0.75 down to 0.3.
        double quality = Math.Max(0.3, 0.75 - 0.1 * Math.Max(0, qualityStep));
        nint number = CFNumberCreate(nint.Zero, 13 /* kCFNumberDoubleType */, &quality);
        try { VTSessionSetProperty(_session, Symbol(VideoToolbox, "kVTCompressionPropertyKey_Quality"), number); }
        finally { CFRelease(number); }
        Check(VTCompressionSessionPrepareToEncodeFrames(_session), nameof(VTCompressionSessionPrepareToEncodeFrames));
    }

    /// <summary>One coded sample as Annex B into <paramref name="into"/>.</summary>
    private void Write(nint sample, MemoryStream into)
    {
        var keyframe = IsKeyframe(sample);
        _outKeyframe = keyframe;
        int lengthSize = 4;
        nint format = CMSampleBufferGetFormatDescription(sample);
        if (format != nint.Zero)
        {
            // The parameter sets go ahead of a keyframe, so a viewer can start there.
            nuint count = 0;
            int header = 4;
            if (ParameterSet(format, 0, null, null, &count, &header) == 0)
            {
                lengthSize = header;
                if (keyframe)
                    for (nuint i = 0; i < count; i++)
                    {
                        byte* set;
                        nuint size;
                        if (ParameterSet(format, i, &set, &size, null, null) != 0) continue;
                        into.Write(StartCode);
                        into.Write(new ReadOnlySpan<byte>(set, (int)size));
                    }
            }
        }

        nint block = CMSampleBufferGetDataBuffer(sample);
        var length = (int)CMBlockBufferGetDataLength(block);
        var data = new byte[length];
        fixed (byte* destination = data)
            if (CMBlockBufferCopyDataBytes(block, 0, (nuint)length, destination) != 0)
                throw new IOException("VideoToolbox's frame could not be read");
        // Length-prefixed NAL units (AVCC/HVCC) become start-code ones.
        for (var at = 0; at + lengthSize <= length;)
        {
            var size = lengthSize == 4 ? (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at))
                : lengthSize == 2 ? BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at)) : data[at];
            at += lengthSize;
            if (size < 0 || size > length - at) throw new IOException("VideoToolbox's frame has a unit longer than itself");
            into.Write(StartCode);
            into.Write(data, at, size);
            at += size;
        }
    }

    private int ParameterSet(nint format, nuint index, byte** set, nuint* size, nuint* count, int* header) =>
        Codec == VideoCodec.Hevc
            ? CMVideoFormatDescriptionGetHEVCParameterSetAtIndex(format, index, set, size, count, header)
            : CMVideoFormatDescriptionGetH264ParameterSetAtIndex(format, index, set, size, count, header);

    [DllImport(VideoToolbox)]
    private static extern int VTCompressionSessionCreate(nint allocator, int width, int height, uint codecType, nint encoderSpecification,
        nint sourceImageBufferAttributes, nint compressedDataAllocator,
        delegate* unmanaged<nint, nint, int, uint, nint, void> outputCallback, nint outputCallbackRefCon, nint* session);
}
