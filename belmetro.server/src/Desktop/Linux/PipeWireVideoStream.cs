/*
 * Connects a PipeWire stream to a screen-cast node on its own thread loop and turns what arrives
 * into one latest desktop frame plus pointer state. The constructor builds a native event table
 * that points at three managed callbacks, offers a format pod from EnumFormat, then connects. On
 * the loop thread, OnProcess reads cursor metadata from every dequeued buffer and copies only the
 * newest picture into _latest. Frame and pointer are guarded by _lock and counted by Version and
 * CursorVersion, so callers poll those and then call CopyLatest or Cursor; FrameArrived and
 * CursorChanged fire after the lock is released. Dispose tears down the stream, then the loop,
 * then the native memory.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using static belmetro.server.Desktop.Linux.PipeWireNative;

namespace belmetro.server.Desktop.Linux;

/// <summary>
/// A 'pw_stream' on a screen-cast node: keeps the latest frame, and the pointer the node sends as cursor metadata
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed partial class PipeWireVideoStream : IDisposable
{
    /// <summary>
    /// Type and key numbers written into the pods below; BinaryWriter writes little-endian, which
    /// matches what ReadFormat parses.
    /// </summary>
    const uint TypeId = 3, TypeRectangle = 10, TypeFraction = 11, TypeObject = 15, TypeChoice = 19;
    const uint ChoiceRange = 1, ChoiceEnum = 3, ObjectFormat = 0x40003, ParamEnumFormat = 3, ParamFormat = 4, ParamMeta = 6, ObjectParamMeta = 0x40005, TypeInt = 4;
    const uint MetaCursor = 5;
    /// <summary>
    /// Largest cursor width or height, in pixels, that TakeCursor accepts; a larger bitmap keeps
    /// the previous shape.
    /// </summary>
    const int MaxCursorSide = 256;
    const uint FormatMediaType = 1, FormatMediaSubtype = 2, FormatVideoFormat = 0x20001, FormatVideoSize = 0x20003, FormatVideoFramerate = 0x20004, FormatVideoMaxFramerate = 0x20005;
    const uint MediaTypeVideo = 2, MediaSubtypeRaw = 1;
    const uint VideoRGBx = 7, VideoBGRx = 8, VideoRGBA = 11, VideoBGRA = 12;
    const uint DataMemPtr = 1, DataMemFd = 2;

    const int StreamStateError = -1, StreamStateStreaming = 3;

    /// <summary>
    /// Guards _latest, the frame fields and all cursor fields, which the loop thread writes in Take
    /// and TakeCursor while callers read them.
    /// </summary>
    readonly object _lock = new();
    readonly nint _loop, _events, _stream, _formatPod;
    /// <summary>
    /// Kept in fields so the delegates live as long as the native event table holds their function
    /// pointers; a collected delegate would leave PipeWire calling freed code.
    /// </summary>
    readonly StateChangedCallback _onStateChanged;
    readonly ParamChangedCallback _onParamChanged;
    readonly ProcessCallback _onProcess;

    int _width, _height;
    uint _format;
    /// <summary>
    /// Counts frames copied into _latest; zero means none yet, which CopyLatest reports as false.
    /// </summary>
    long _version;
    readonly DesktopFrame _latest = new();
    bool _disposed;

    int _cursorX, _cursorY, _hotX, _hotY, _cursorWidth, _cursorHeight;
    bool _cursorVisible, _cursorSeen;
    byte[]? _cursorPixels;
    /// <summary>
    /// _cursorSerial moves only with a new shape, _cursorVersion with any change of position,
    /// visibility or shape.
    /// </summary>
    long _cursorSerial;
    long _cursorVersion;

    public PipeWireVideoStream(uint node, string name, int width = 1920, int height = 1080)
    {
        PipeWireNative.Init();
        _onStateChanged = OnStateChanged;
        _onParamChanged = OnParamChanged;
        _onProcess = OnProcess;

        // Room for the event table: an 8-byte header then 11 pointer slots; zeroing it leaves
        // every slot not set below without a callback.
        int eventsSize = 8 + 11 * nint.Size;
        _events = Marshal.AllocHGlobal(eventsSize);
        for (int offset = 0; offset < eventsSize; offset += 4)
            Marshal.WriteInt32(_events, offset, 0);
        // The three callbacks go into slots 1, 4 and 7 after the header.
        Marshal.WriteIntPtr(_events, 8 + nint.Size, Marshal.GetFunctionPointerForDelegate(_onStateChanged));
        Marshal.WriteIntPtr(_events, 8 + 4 * nint.Size, Marshal.GetFunctionPointerForDelegate(_onParamChanged));
        Marshal.WriteIntPtr(_events, 8 + 7 * nint.Size, Marshal.GetFunctionPointerForDelegate(_onProcess));

        // The first offer lets the size range from 1x1 to 16384x16384 with the given size as
        // default; the native copy in _formatPod lives until FreeMemory.
        var format = EnumFormat(width, height, false);
        _formatPod = Marshal.AllocHGlobal(format.Length);
        Marshal.Copy(format, 0, _formatPod, format.Length);

        // Each failure below releases only what was already made, in reverse order, before
        // throwing.
        _loop = pw_thread_loop_new("belmetro-desktop", 0);
        if (_loop == 0)
        {
            FreeMemory();
            throw new InvalidOperationException("PipeWire: a thread loop cannot be made");
        }

        // Spaces in the name become hyphens because the properties string is split into key=value
        // pairs on whitespace.
        nint properties = pw_properties_new_string("media.type=Video media.category=Capture media.role=Screen node.name=" + name.Replace(' ', '-'));
        _stream = pw_stream_new_simple(pw_thread_loop_get_loop(_loop), name, properties, _events, 0);
        if (_stream == 0)
        {
            pw_thread_loop_destroy(_loop);
            FreeMemory();
            throw new InvalidOperationException("PipeWire cannot be reached (is it running in this session?)");
        }

        if (pw_thread_loop_start(_loop) < 0)
        {
            pw_stream_destroy(_stream);
            pw_thread_loop_destroy(_loop);
            FreeMemory();
            throw new InvalidOperationException("PipeWire: the thread loop does not start");
        }

        // A one-entry array of pod pointers, the form pw_stream_connect and
        // pw_stream_update_params take.
        nint parameters = Marshal.AllocHGlobal(nint.Size);
        try
        {
            Marshal.WriteIntPtr(parameters, _formatPod);
            // The loop thread already runs, so the connect call is made with its lock held.
            pw_thread_loop_lock(_loop);
            int result;
            try { result = pw_stream_connect(_stream, 0, node, 5, parameters, 1); }
            finally { pw_thread_loop_unlock(_loop); }

            if (result < 0)
            {
                // Dispose tears down stream, loop and native memory; parameters is still freed by
                // the outer finally.
                Dispose();
                throw new InvalidOperationException($"PipeWire: node {node} cannot be connected to (error {result})");
            }
        }
        finally { Marshal.FreeHGlobal(parameters); }
    }

    /// <summary>
    /// Runs on the loop thread; Streaming follows every state change, while Error keeps the last
    /// failure text even after the state moves on.
    /// </summary>
    void OnStateChanged(nint data, int old, int state, nint error)
    {
        Streaming = state == StreamStateStreaming;
        if (state == StreamStateError)
            Error = "PipeWire: " + (Marshal.PtrToStringUTF8(error) ?? "the stream failed");
    }

    /// <summary>Asks the node for its pointer as cursor metadata</summary>
    void AskForCursor()
    {
        // The pod is copied to native memory only for the call and freed right after it.
        var parameter = CursorMetaParam();
        nint pod = Marshal.AllocHGlobal(parameter.Length), parameters = Marshal.AllocHGlobal(nint.Size);
        try
        {
            Marshal.Copy(parameter, 0, pod, parameter.Length);
            Marshal.WriteIntPtr(parameters, pod);
            pw_stream_update_params(_stream, parameters, 1);
        }
        finally { Marshal.FreeHGlobal(parameters); Marshal.FreeHGlobal(pod); }
    }

    public event Action? FrameArrived, CursorChanged;

    public string? Error { get; private set; }
    public bool Streaming { get; private set; }

    public long Version
    {
        get { lock (_lock) return _version; }
    }

    public long CursorVersion
    {
        get { lock (_lock) return _cursorVersion; }
    }

    /// <summary>The pointer, or null before one was seen; the shape is left out when its serial is the one already known</summary>
    public (int X, int Y, bool Visible, long Serial, int Width, int Height, int HotX, int HotY, byte[]? Pixels)? Cursor(long known)
    {
        lock (_lock)
        {
            // Passing the serial already held returns Pixels as null while position and size are
            // still filled in. Example: after one shape the serial is 1, so Cursor(1) leaves out
            // the pixels and Cursor(0) returns them.
            if (!_cursorSeen) return null;
            return (_cursorX, _cursorY, _cursorVisible, _cursorSerial, _cursorWidth, _cursorHeight, _hotX, _hotY,
                    _cursorSerial == known ? null : _cursorPixels);
        }
    }

    public bool CopyLatest(DesktopFrame frame)
    {
        lock (_lock)
        {
            if (_version == 0) return false;
            _latest.CopyTo(frame);
            return true;
        }
    }

    /// <summary>Renegotiates the node's size</summary>
    public void Renegotiate(int width, int height)
    {
        // One fixed rectangle instead of a range, so the node can only settle on this size.
        var asked = EnumFormat(width, height, fixedSize: true);
        nint pod = Marshal.AllocHGlobal(asked.Length), parameters = Marshal.AllocHGlobal(nint.Size);
        try
        {
            Marshal.Copy(asked, 0, pod, asked.Length);
            Marshal.WriteIntPtr(parameters, pod);
            // Under the thread lock, as when connecting
            pw_thread_loop_lock(_loop);
            try { pw_stream_update_params(_stream, parameters, 1); }
            finally { pw_thread_loop_unlock(_loop); }
        }
        finally { Marshal.FreeHGlobal(parameters); Marshal.FreeHGlobal(pod); }
    }

    /// <summary>
    /// A 48-byte header plus 4 bytes per pixel of a square bitmap; side 64 gives 48 + 16384 =
    /// 16432.
    /// </summary>
    static int CursorMetaSize(int side) => 48 + side * side * 4;

    /// <summary>
    /// Builds the meta param pod asking for cursor metadata sized 52 to 4194352 bytes, default
    /// 16432. It is 88 bytes: a 16-byte object header, a 24-byte id property and a 48-byte range
    /// property, so the size field patched at the end is 80.
    /// </summary>
    internal static byte[] CursorMetaParam()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);

        writer.Write(0u);
        writer.Write(TypeObject);
        writer.Write(ObjectParamMeta);
        writer.Write(ParamMeta);

        writer.Write(1u);
        writer.Write(0u);
        writer.Write(4u);
        writer.Write(TypeId);
        writer.Write(MetaCursor);
        writer.Write(0u);

        writer.Write(2u);
        writer.Write(0u);
        // 28 covers the 16-byte choice and child header plus three 4-byte ints (default, minimum,
        // maximum); the trailing zero pads to 8.
        writer.Write(28u);
        writer.Write(TypeChoice);
        writer.Write(ChoiceRange);
        writer.Write(0u);
        writer.Write(4u);
        writer.Write(TypeInt);
        writer.Write(CursorMetaSize(64));
        writer.Write(CursorMetaSize(1));
        writer.Write(CursorMetaSize(1024));
        writer.Write(0u);

        writer.Flush();
        var pod = stream.ToArray();
        // The leading size field counts everything after the 8-byte pod header, so it is patched
        // once the length is known.
        BinaryPrimitives.WriteUInt32LittleEndian(pod, (uint)(pod.Length - 8));
        return pod;
    }

    void OnProcess(nint data)
    {
        // Every queued buffer is drained: the cursor is read from each, pictureless buffers go
        // straight back, and of those with a picture only the newest is kept while older ones are
        // requeued unread. Example: A, B and C all with pictures leave only C for Take.
        nint latest = 0;
        nint buffer;
        while ((buffer = pw_stream_dequeue_buffer(_stream)) != 0)
        {
            try { TakeCursor(buffer); }
            // A malformed pointer does not stop the frame
            catch (Exception exception) when (exception is ArgumentException or IndexOutOfRangeException) { }

            if (!HasPicture(buffer))
                pw_stream_queue_buffer(_stream, buffer);
            else
            {
                if (latest != 0) pw_stream_queue_buffer(_stream, latest);
                latest = buffer;
            }
        }

        if (latest == 0) return;

        // The finally hands the buffer back to PipeWire even when reading it throws.
        try { Take(latest); }
        catch (Exception exception) when (exception is ArgumentException or IndexOutOfRangeException)
        {
            Error = "PipeWire: a frame cannot be read: " + exception.Message;
        }
        finally { pw_stream_queue_buffer(_stream, latest); }
    }

    /// <summary>
    /// True when the buffer has a data block whose chunk has nonzero size and the lowest flag bit
    /// clear, read through the same buffer, data and chunk offsets that Take uses.
    /// </summary>
    static bool HasPicture(nint pwBuffer)
    {
        nint buffer = Marshal.ReadIntPtr(pwBuffer);
        if (buffer == 0 || Marshal.ReadInt32(buffer, 4) < 1) return false;

        nint chunk = Marshal.ReadIntPtr(Marshal.ReadIntPtr(buffer, 8 + nint.Size), 24 + nint.Size);
        return chunk != 0 && Marshal.ReadInt32(chunk, 4) != 0 && (Marshal.ReadInt32(chunk, 12) & 1) == 0;
    }

    /// <summary>
    /// Copies the first data block into _latest using _width, _height and _format as read under the
    /// lock, then raises FrameArrived once the lock is released.
    /// </summary>
    void Take(nint pwBuffer)
    {
        nint buffer = Marshal.ReadIntPtr(pwBuffer);
        if (buffer == 0 || Marshal.ReadInt32(buffer, 4) < 1) return;

        nint spaData = Marshal.ReadIntPtr(buffer, 8 + nint.Size);
        uint type = (uint)Marshal.ReadInt32(spaData);
        // Within the data block: type at 0, maxsize at 20, data pointer at 24, chunk pointer right
        // after it.
        nint data = Marshal.ReadIntPtr(spaData, 24);
        nint chunk = Marshal.ReadIntPtr(spaData, 24 + nint.Size);
        uint maxSize = (uint)Marshal.ReadInt32(spaData, 20);
        // Only memory-pointer and fd blocks are read, and both need a mapped data pointer.
        if (type is not (DataMemPtr or DataMemFd) || data == 0 || chunk == 0) return;

        uint offset = (uint)Marshal.ReadInt32(chunk);
        int size = Marshal.ReadInt32(chunk, 4);
        int stride = Marshal.ReadInt32(chunk, 8);
        int flags = Marshal.ReadInt32(chunk, 12);
        if (size == 0 || (flags & 1) != 0) return;

        lock (_lock)
        {
            int width = _width, height = _height;
            if (width <= 0 || height <= 0) return;
            // A stride of zero or less is taken as tightly packed rows.
            if (stride <= 0) stride = width * 4;
            // The frame is dropped rather than clipped when the last row would run past maxSize.
            // Example: 1920x1080 at stride 7680 and offset 0 needs 7680 * 1079 + 7680 = 8294400
            // bytes.
            if (stride < width * 4 || offset + (long)stride * (height - 1) + width * 4 > maxSize) return;

            _latest.Resize(width, height);
            byte[] target = _latest.Pixels;
            // RGB orders get red and blue swapped so _latest always holds BGR order.
            bool swap = _format is VideoRGBx or VideoRGBA;
            nint start = data + (int)offset;

            // Each callback covers rows first up to last and touches only those rows' bytes of
            // target, for the copy and the swap alike.
            Bands.For(height, (long)height * width * 4, (first, last) =>
            {
                for (int row = first; row < last; row++)
                    Marshal.Copy(start + row * stride, target, row * width * 4, width * 4);

                if (swap)
                    for (int i = first * width * 4; i < last * width * 4; i += 4)
                        (target[i], target[i + 2]) = (target[i + 2], target[i]);
            });
            // Bumped after all rows are in place and still under the lock, so a reader that sees
            // the new version copies a whole frame.
            _version++;
        }

        FrameArrived?.Invoke();
    }

    /// <summary>
    /// Looks through the buffer's meta array for the first cursor entry and stops after it.
    /// </summary>
    void TakeCursor(nint pwBuffer)
    {
        nint buffer = Marshal.ReadIntPtr(pwBuffer);
        if (buffer == 0) return;

        int count = Marshal.ReadInt32(buffer);
        nint metas = Marshal.ReadIntPtr(buffer, 8);
        // Each meta entry holds a type, a size and a data pointer.
        int metaSize = 8 + nint.Size;
        for (int index = 0; index < count && metas != 0; index++)
        {
            nint meta = metas + index * metaSize;
            if (Marshal.ReadInt32(meta) != MetaCursor) continue;

            int size = Marshal.ReadInt32(meta, 4);
            nint cursor = Marshal.ReadIntPtr(meta, 8);
            // A cursor meta too short for its 28-byte header ends the search without changing
            // state.
            if (cursor == 0 || size < 28) return;

            uint id = (uint)Marshal.ReadInt32(cursor);
            int x = Marshal.ReadInt32(cursor, 8);
            int y = Marshal.ReadInt32(cursor, 12);
            int hotX = Marshal.ReadInt32(cursor, 16);
            int hotY = Marshal.ReadInt32(cursor, 20);
            int bitmapOffset = Marshal.ReadInt32(cursor, 24);

            byte[]? pixels = null;
            int width = 0, height = 0;
            // An id of zero means no pointer is shown, so no bitmap is read; the 20-byte bitmap
            // header must fit inside the meta.
            if (id != 0 && bitmapOffset >= 28 && bitmapOffset + 20 <= size)
            {
                nint bitmap = cursor + bitmapOffset;
                uint format = (uint)Marshal.ReadInt32(bitmap);
                width = Marshal.ReadInt32(bitmap, 4);
                height = Marshal.ReadInt32(bitmap, 8);
                int stride = Marshal.ReadInt32(bitmap, 12);
                int pixelsOffset = Marshal.ReadInt32(bitmap, 16);
                if (stride <= 0) stride = width * 4;

                bool usable = width > 0 && width <= MaxCursorSide && height > 0 && height <= MaxCursorSide && stride >= width * 4
                              && format is VideoRGBx or VideoBGRx or VideoRGBA or VideoBGRA;
                // The whole bitmap must lie inside the meta. Example: bitmapOffset 28,
                // pixelsOffset 20 and 64x64 at stride 256 need 28 + 20 + 256 * 63 + 256 = 16432
                // bytes, exactly CursorMetaSize(64).
                if (usable && (long)bitmapOffset + pixelsOffset + (long)stride * (height - 1) + width * 4 <= size)
                    pixels = Shape(bitmap + pixelsOffset, format, width, height, stride);
            }

            lock (_lock)
            {
                // A new shape always counts as a change; an unusable bitmap keeps the old shape
                // and serial but still updates position and visibility.
                bool changed = !_cursorSeen || _cursorX != x || _cursorY != y || _cursorVisible != (id != 0) || pixels != null;
                _cursorSeen = true;
                _cursorX = x;
                _cursorY = y;
                _cursorVisible = id != 0;
                if (pixels != null)
                {
                    _cursorPixels = pixels;
                    _cursorWidth = width;
                    _cursorHeight = height;
                    _hotX = hotX;
                    _hotY = hotY;
                    _cursorSerial++;
                }
                if (!changed) return;
                _cursorVersion++;
            }

            // Raised outside the lock, at most once per buffer.
            CursorChanged?.Invoke();
            return;
        }
    }

    /// <summary>The pointer's shape as premultiplied BGRA</summary>
    static byte[] Shape(nint pixels, uint format, int width, int height, int stride)
    {
        var shape = new byte[width * height * 4];
        for (int row = 0; row < height; row++)
            Marshal.Copy(pixels + row * stride, shape, row * width * 4, width * 4);

        bool swap = format is VideoRGBx or VideoRGBA;
        bool opaque = format is VideoRGBx or VideoBGRx;
        // A color above its alpha means the shape is not premultiplied
        bool straight = false;
        for (int i = 0; i < shape.Length; i += 4)
        {
            if (swap) (shape[i], shape[i + 2]) = (shape[i + 2], shape[i]);
            // Formats without alpha become fully opaque before the premultiplication check.
            if (opaque) shape[i + 3] = 255;
            straight |= shape[i] > shape[i + 3] || shape[i + 1] > shape[i + 3] || shape[i + 2] > shape[i + 3];
        }

        // Premultiplies each color, truncating: (200, 100, 50) at alpha 128 becomes (100, 50, 25).
        if (straight)
            for (int i = 0; i < shape.Length; i += 4)
            {
                int alpha = shape[i + 3];
                shape[i] = (byte)(shape[i] * alpha / 255);
                shape[i + 1] = (byte)(shape[i + 1] * alpha / 255);
                shape[i + 2] = (byte)(shape[i + 2] * alpha / 255);
            }

        return shape;
    }

    /// <summary>
    /// Builds the format pod offered to the node: raw video, a choice of pixel formats, a size that
    /// is a range or, with fixedSize, one rectangle, and two framerate ranges.
    /// </summary>
    internal static byte[] EnumFormat(int width, int height, bool fixedSize = false)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);

        writer.Write(0u);
        writer.Write(TypeObject);
        writer.Write(ObjectFormat);
        writer.Write(ParamEnumFormat);

        WriteKey(writer, FormatMediaType);
        WriteId(writer, MediaTypeVideo);
        WriteKey(writer, FormatMediaSubtype);
        WriteId(writer, MediaSubtypeRaw);

        WriteKey(writer, FormatVideoFormat);
        // In an enum choice the first value is the default, so BGRx appears once as default and
        // again among the alternatives.
        uint[] formats = [VideoBGRx, VideoBGRx, VideoBGRA, VideoRGBx, VideoRGBA];
        // 36 bytes: the 16-byte choice and child header plus five ids; Pad then brings the stream
        // back to a multiple of 8.
        writer.Write((uint)(16 + 4 * formats.Length));
        writer.Write(TypeChoice);
        writer.Write(ChoiceEnum);
        writer.Write(0u);
        writer.Write(4u);
        writer.Write(TypeId);
        foreach (var format in formats) writer.Write(format);
        Pad(writer);

        WriteKey(writer, FormatVideoSize);
        if (fixedSize)
        {
            writer.Write(8u);
            writer.Write(TypeRectangle);
            writer.Write((uint)width);
            writer.Write((uint)height);
        }
        else
        {
            // Range of rectangles: default width x height, minimum 1x1, maximum 16384x16384; 40 is
            // the 16-byte header plus three 8-byte rectangles.
            writer.Write(40u);
            writer.Write(TypeChoice);
            writer.Write(ChoiceRange);
            writer.Write(0u);
            writer.Write(8u);
            writer.Write(TypeRectangle);
            writer.Write((uint)width);
            writer.Write((uint)height);
            writer.Write(1u);
            writer.Write(1u);
            writer.Write(16384u);
            writer.Write(16384u);
        }

        WriteKey(writer, FormatVideoFramerate);
        // Framerate range with default 0/1, from 0/1 to 1000/1.
        writer.Write(40u);
        writer.Write(TypeChoice);
        writer.Write(ChoiceRange);
        writer.Write(0u);
        writer.Write(8u);
        writer.Write(TypeFraction);
        writer.Write(0u);
        writer.Write(1u);
        writer.Write(0u);
        writer.Write(1u);
        writer.Write(1000u);
        writer.Write(1u);

        WriteKey(writer, FormatVideoMaxFramerate);
        // Max framerate range with default 120/1, from 1/1 to 1000/1.
        writer.Write(40u);
        writer.Write(TypeChoice);
        writer.Write(ChoiceRange);
        writer.Write(0u);
        writer.Write(8u);
        writer.Write(TypeFraction);
        writer.Write(120u);
        writer.Write(1u);
        writer.Write(1u);
        writer.Write(1u);
        writer.Write(1000u);
        writer.Write(1u);

        writer.Flush();
        var pod = stream.ToArray();
        BinaryPrimitives.WriteUInt32LittleEndian(pod, (uint)(pod.Length - 8));
        return pod;
    }

    /// <summary>
    /// Takes the default of any choice, and throws InvalidDataException when the pod is not an
    /// object, has no positive size, or names a format outside the four accepted.
    /// </summary>
    internal static (uint Format, int Width, int Height) ReadFormat(byte[] pod)
    {
        if (pod.Length < 16 || BinaryPrimitives.ReadUInt32LittleEndian(pod.AsSpan(4)) != TypeObject)
            throw new InvalidDataException("not an object");

        // end comes from the pod's own size field; properties start after the 16-byte object
        // header.
        int end = 8 + (int)BinaryPrimitives.ReadUInt32LittleEndian(pod);
        uint format = 0;
        int width = 0, height = 0;
        int offset = 16;
        while (offset + 16 <= end)
        {
            uint key = BinaryPrimitives.ReadUInt32LittleEndian(pod.AsSpan(offset));
            int size = (int)BinaryPrimitives.ReadUInt32LittleEndian(pod.AsSpan(offset + 8));
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(pod.AsSpan(offset + 12));
            int value = offset + 16;
            if (type == TypeChoice)
            {
                // For a choice the child type sits 12 bytes into the value, and the first child
                // value, the default, follows the 16-byte choice header.
                type = BinaryPrimitives.ReadUInt32LittleEndian(pod.AsSpan(value + 12));
                value += 16;
            }

            if (key == FormatVideoFormat && type == TypeId)
                format = BinaryPrimitives.ReadUInt32LittleEndian(pod.AsSpan(value));
            else if (key == FormatVideoSize && type == TypeRectangle)
            {
                width = (int)BinaryPrimitives.ReadUInt32LittleEndian(pod.AsSpan(value));
                height = (int)BinaryPrimitives.ReadUInt32LittleEndian(pod.AsSpan(value + 4));
            }

            // Each property is an 8-byte key and flags, an 8-byte pod header, then the value
            // padded by DBusSignature.Align to 8.
            offset += 16 + DBusSignature.Align(size, 8);
        }

        if (width <= 0 || height <= 0)
            throw new InvalidDataException("no size");
        if (format is not (VideoRGBx or VideoBGRx or VideoRGBA or VideoBGRA))
            throw new InvalidDataException("format " + format + " was not offered");

        return (format, width, height);
    }

    public void Dispose()
    {
        // The flag makes a second call, such as one after the constructor's failed connect, do
        // nothing.
        if (_disposed) return;
        _disposed = true;

        // The stream is destroyed under the loop lock while the loop still runs; _events is freed
        // last because the stream was given that pointer as its callback table.
        pw_thread_loop_lock(_loop);
        try { pw_stream_destroy(_stream); }
        finally { pw_thread_loop_unlock(_loop); }

        pw_thread_loop_stop(_loop);
        pw_thread_loop_destroy(_loop);
        FreeMemory();
    }

    void FreeMemory()
    {
        Marshal.FreeHGlobal(_events);
        Marshal.FreeHGlobal(_formatPod);
    }

    /// <summary>
    /// Writes a property's key and zero flags; the value pod follows.
    /// </summary>
    internal static void WriteKey(BinaryWriter writer, uint key)
    {
        writer.Write(key);
        writer.Write(0u);
    }

    /// <summary>
    /// An id pod: size 4, type, the id, then 4 bytes of padding to reach 8.
    /// </summary>
    internal static void WriteId(BinaryWriter writer, uint id)
    {
        writer.Write(4u);
        writer.Write(TypeId);
        writer.Write(id);
        writer.Write(0u);
    }

    internal static void Pad(BinaryWriter writer)
    {
        // The writer only appends, so the stream length is the write position and zero bytes reach
        // the next multiple of 8.
        while (writer.BaseStream.Length % 8 != 0)
            writer.Write((byte)0);
    }
}
