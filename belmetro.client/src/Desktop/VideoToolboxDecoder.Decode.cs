using System.Runtime.InteropServices;
using belmetro.core.Utils;

namespace belmetro.client.Desktop;

// The half of VideoToolboxDecoder that decodes: Annex B units as the server sends them, the session
// made (again) whenever the parameter sets change, each frame decoded at once into the picture.
public sealed partial class VideoToolboxDecoder
{
    public unsafe bool Decode(byte[] unit, byte[] bgra, int width, int height)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var sets = new List<byte[]>();
        using var sample = new MemoryStream();
        Span<byte> size = stackalloc byte[4];
        foreach (var (offset, length) in Split(unit))
        {
            if (length == 0) continue;
            var header = unit[offset];
            if (IsParameterSet(header)) { sets.Add(unit.AsSpan(offset, length).ToArray()); continue; }
            if (IsDelimiter(header)) continue;
            // VideoToolbox takes units length-prefixed (4 bytes, big-endian), not start-coded.
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(size, length);
            sample.Write(size);
            sample.Write(unit, offset, length);
        }
        if (sets.Count > 0 && (!SameSets(sets, _parameterSets) || _session == IntPtr.Zero || width != _width || height != _height))
        {
            CloseSession();
            _parameterSets = sets;
            _width = width;
            _height = height;
            Open();
        }
        // Nothing to show until a keyframe has brought its parameter sets.
        if (_session == IntPtr.Zero || sample.Length == 0) return false;

        _target = bgra;
        _shown = false;
        _status = 0;
        IntPtr block = IntPtr.Zero, buffer = IntPtr.Zero;
        try
        {
            var bytes = sample.GetBuffer();
            var count = (nuint)sample.Length;
            Check(CMBlockBufferCreateWithMemoryBlock(IntPtr.Zero, IntPtr.Zero, count, IntPtr.Zero, IntPtr.Zero, 0, count, 0, &block), nameof(CMBlockBufferCreateWithMemoryBlock));
            fixed (byte* source = bytes) Check(CMBlockBufferReplaceDataBytes(source, block, 0, count), nameof(CMBlockBufferReplaceDataBytes));
            Check(CMSampleBufferCreateReady(IntPtr.Zero, block, _format, 1, 0, null, 1, &count, &buffer), nameof(CMSampleBufferCreateReady));
            uint info;
            // Flags 0: decoded before the call returns, into the callback.
            var status = VTDecompressionSessionDecodeFrame(_session, buffer, 0, IntPtr.Zero, &info);
            if (status == BadData || _status == BadData) throw new InvalidDataException("VideoToolbox could not decode the frame");
            if (status != 0) throw new InvalidOperationException($"VideoToolbox: decoding failed ({status})");
            return _shown;
        }
        finally
        {
            if (buffer != IntPtr.Zero) CFRelease(buffer);
            if (block != IntPtr.Zero) CFRelease(block);
            _target = null!;
        }
    }

    /// <summary>The format from the parameter sets, and a session that hands NV12 (full range) to
    /// <see cref="Decoded"/>.</summary>
    private unsafe void Open()
    {
        var handles = _parameterSets.Select(set => GCHandle.Alloc(set, GCHandleType.Pinned)).ToArray();
        try
        {
            var pointers = stackalloc byte*[handles.Length];
            var sizes = stackalloc nuint[handles.Length];
            for (var i = 0; i < handles.Length; i++)
            {
                pointers[i] = (byte*)handles[i].AddrOfPinnedObject();
                sizes[i] = (nuint)_parameterSets[i].Length;
            }
            IntPtr format;
            var status = _codec == VideoCodec.Hevc
                ? CMVideoFormatDescriptionCreateFromHEVCParameterSets(IntPtr.Zero, (nuint)handles.Length, pointers, sizes, 4, IntPtr.Zero, &format)
                : CMVideoFormatDescriptionCreateFromH264ParameterSets(IntPtr.Zero, (nuint)handles.Length, pointers, sizes, 4, &format);
            Check(status, "CMVideoFormatDescriptionCreate");
            _format = format;
        }
        finally
        {
            foreach (var handle in handles) handle.Free();
        }

        var attributes = Dictionary();
        try
        {
            var pixelFormat = (int)PixelFormatNv12FullRange;
            var number = CFNumberCreate(IntPtr.Zero, 3 /* kCFNumberSInt32Type */, &pixelFormat);
            CFDictionarySetValue(attributes, Symbol(CoreVideo, "kCVPixelBufferPixelFormatTypeKey"), number);
            CFRelease(number);
            var callback = stackalloc IntPtr[2];
            callback[0] = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, int, uint, IntPtr, void>)&Decoded;
            callback[1] = GCHandle.ToIntPtr(_self);
            IntPtr session;
            Check(VTDecompressionSessionCreate(IntPtr.Zero, _format, IntPtr.Zero, attributes, callback, &session), nameof(VTDecompressionSessionCreate));
            _session = session;
        }
        finally { CFRelease(attributes); }

        IntPtr hardware;
        if (VTSessionCopyProperty(_session, Symbol(VideoToolbox, "kVTDecompressionPropertyKey_UsingHardwareAcceleratedVideoDecoder"), IntPtr.Zero, &hardware) == 0 && hardware != IntPtr.Zero)
        {
            Name = hardware == Symbol(CoreFoundation, "kCFBooleanTrue") ? "VideoToolbox (GPU)" : "VideoToolbox (CPU)";
            CFRelease(hardware);
        }
    }

    [DllImport(VideoToolbox)]
    private static extern unsafe int VTDecompressionSessionCreate(IntPtr allocator, IntPtr formatDescription, IntPtr decoderSpecification,
        IntPtr destinationImageBufferAttributes, IntPtr* outputCallback, IntPtr* session);
}
