using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using belmetro.core.Utils;

namespace belmetro.client.Desktop;

/// <summary>
/// The CPU path: AV1 decoding through libdav1d, loaded at run time.
/// </summary>
public sealed class Dav1dDecoder : IVideoDecoder
{
    private const string Library = "belmetro-dav1d";

    /// <summary>
    /// Calling dav1d_version is the cheapest way to make the runtime load the library and resolve
    /// an export; the three caught exceptions are the load failures.
    /// </summary>
    public static bool Available(out string? why)
    {
        try
        {
            Marshal.PtrToStringAnsi(dav1d_version());
            why = null;
            return true;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            why = "dav1d is not installed (libdav1d)";
            return false;
        }
    }

    /// <summary>
    /// Checked first so Name works without the library, showing no version.
    /// </summary>
    public static string? Version => Available(out _) ? Marshal.PtrToStringAnsi(dav1d_version()) : null;
    public string Name => "dav1d " + Version + " (CPU)";

    /// <summary>
    /// Room for Dav1dSettings, Dav1dData and Dav1dPicture, with slack for larger
    /// layouts in later versions.
    /// </summary>
    private const int StructRoom = 1024;

    private const int LayoutI420 = 1;

    private readonly nint _context;
    private readonly nint _data = Marshal.AllocHGlobal(StructRoom);
    private readonly nint _picture = Marshal.AllocHGlobal(StructRoom);
    private byte[] _y = [], _u = [], _v = [];
    private bool _disposed;

    public Dav1dDecoder()
    {
        // Zeroed to StructRoom before the defaults so fields of a larger layout start at zero.
        nint settings = Marshal.AllocHGlobal(StructRoom);
        try
        {
            Clear(settings);
            dav1d_default_settings(settings);
            // 0 threads lets dav1d pick from the core count
            Marshal.WriteInt32(settings, 0, 0);
            // a frame delay of 1 avoids frame threading, whose extra latency a remote
            // display has no use for
            Marshal.WriteInt32(settings, 4 /* max_frame_delay */, 1);
            // On failure the settings are still freed by the finally, and no context is kept.
            int result = dav1d_open(out nint context, settings);
            if (result < 0) throw new InvalidOperationException($"dav1d_open failed ({result})");
            _context = context;
        }
        finally { Marshal.FreeHGlobal(settings); }
        Clear(_data);
        Clear(_picture);
    }

    public bool Decode(byte[] unit, byte[] bgra, int width, int height)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // dav1d_data_create fills _data with a buffer of the unit's size, which the copy then
        // fills.
        nint data = dav1d_data_create(_data, (nuint)unit.Length);
        if (data == nint.Zero) throw new OutOfMemoryException("dav1d_data_create");
        Marshal.Copy(unit, 0, data, unit.Length);

        bool any = false;
        // a unit can carry several frames; both calls return EAGAIN when there is
        // nothing to do, and a fixed small bound bounds a corrupt stream's work
        for (int i = 0; i < 16; i++)
        {
            int sent = dav1d_send_data(_context, _data);
            if (sent < 0 && !IsAgain(sent))
            {
                // The pending data is released before throwing, so the next unit starts from an
                // empty Dav1dData.
                dav1d_data_unref(_data);
                throw new InvalidDataException($"dav1d could not decode the frame ({sent})");
            }
            any |= TakePicture(bgra, width, height);
            // The loop ends once the decoder took the whole unit; otherwise it keeps draining
            // pictures so send_data can accept the rest.
            if (sent == 0 && ReadSize(_data) == 0) break;
        }
        // data the decoder has not taken is released here
        if (ReadSize(_data) != 0) dav1d_data_unref(_data);
        while (TakePicture(bgra, width, height)) any = true;
        return any;
    }

    private bool TakePicture(byte[] bgra, int width, int height)
    {
        // Zeroed first so a picture left from an earlier call is never read or released twice.
        Clear(_picture);
        int result = dav1d_get_picture(_context, _picture);
        if (result < 0)
        {
            if (IsAgain(result)) return false;
            throw new InvalidDataException($"dav1d could not decode the frame ({result})");
        }
        try
        {
            // Dav1dPicture, dav1d 2.0 / 6.1
            nint y = Marshal.ReadIntPtr(_picture, 16), u = Marshal.ReadIntPtr(_picture, 24), v = Marshal.ReadIntPtr(_picture, 32);
            // Both strides are cut to int; the copy sizes below are stride times rows, so a stride
            // under the width is refused rather than read short.
            int stride0 = (int)Marshal.ReadInt64(_picture, 40), stride1 = (int)Marshal.ReadInt64(_picture, 48);
            int w = Marshal.ReadInt32(_picture, 56), h = Marshal.ReadInt32(_picture, 60);
            int layout = Marshal.ReadInt32(_picture, 64), bpc = Marshal.ReadInt32(_picture, 68);
            // only 8-bit I420 at the expected size is converted; a geometry change
            // comes with a new configuration, not this frame
            if (layout != LayoutI420 || bpc != 8 || w != width || h != height ||
                stride0 < w || stride1 < (w + 1) / 2) return false;
            // Chroma rows round up, so an odd height of 1081 gives 541 chroma rows, and a width of
            // 1921 needs a chroma stride of at least 961.
            int chromaH = (h + 1) / 2;
            // The planes are reused across frames and only grow, so a steady size allocates once;
            // a 1920 stride by 1080 rows needs 2073600 bytes of luma.
            Grow(ref _y, stride0 * h); Grow(ref _u, stride1 * chromaH); Grow(ref _v, stride1 * chromaH);
            Marshal.Copy(y, _y, 0, stride0 * h);
            Marshal.Copy(u, _u, 0, stride1 * chromaH);
            Marshal.Copy(v, _v, 0, stride1 * chromaH);
            Yuv420.ToBgra(_y, stride0, _u, _v, stride1, width, height, bgra);
            return true;
        }
        finally { dav1d_picture_unref(_picture); }
    }

    /// <summary>Negated EAGAIN, as Linux and Windows number it and as macOS does.</summary>
    private static bool IsAgain(int result) => result is -11 /* EAGAIN */ or -35;

    /// <summary>Dav1dData's size, at offset 8 in every layout.</summary>
    private static long ReadSize(nint data) => Marshal.ReadInt64(data, 8);

    private static void Grow(ref byte[] buffer, int size)
    {
        if (buffer.Length < size) buffer = new byte[size];
    }

    private static void Clear(nint memory)
    {
        for (int i = 0; i < StructRoom; i += 8) Marshal.WriteInt64(memory, i, 0);
    }

    public void Dispose()
    {
        // Dispose may run more than once; the native context and blocks are freed only the first
        // time.
        if (_disposed) return;
        _disposed = true;
        nint context = _context;
        // dav1d_close takes the context by reference, so a copy is passed as the readonly field
        // cannot be.
        dav1d_close(ref context);
        Marshal.FreeHGlobal(_data);
        Marshal.FreeHGlobal(_picture);
    }

    [DllImport(Library)] private static extern nint dav1d_version();
    [DllImport(Library)] private static extern void dav1d_default_settings(nint settings);
    [DllImport(Library)] private static extern int dav1d_open(out nint context, nint settings);
    [DllImport(Library)] private static extern nint dav1d_data_create(nint data, nuint size);
    [DllImport(Library)] private static extern void dav1d_data_unref(nint data);
    [DllImport(Library)] private static extern int dav1d_send_data(nint context, nint data);
    [DllImport(Library)] private static extern int dav1d_get_picture(nint context, nint picture);
    [DllImport(Library)] private static extern void dav1d_picture_unref(nint picture);
    [DllImport(Library)] private static extern void dav1d_close(ref nint context);

    /// <summary>
    /// Runs before any P/Invoke in this type, so the resolver is set before the first native call.
    /// </summary>
    static Dav1dDecoder() => NativeLibraries.Register(typeof(Dav1dDecoder).Assembly);
}

/// <summary>
/// Locates libdav1d by the file names it is installed under on each platform.
/// </summary>
internal static class NativeLibraries
{
    private static readonly Dictionary<string, string[]> Names = new()
    {
        ["belmetro-dav1d"] = OperatingSystem.IsWindows() ? ["dav1d.dll", "libdav1d.dll"]
            : OperatingSystem.IsMacOS() ? ["libdav1d.7.dylib", "libdav1d.dylib", "/opt/homebrew/lib/libdav1d.7.dylib", "/usr/local/lib/libdav1d.7.dylib"]
            : ["libdav1d.so.7", "libdav1d.so.6", "libdav1d.so"],
    };

    public static void Register(System.Reflection.Assembly assembly)
    {
        // setting a resolver twice for the same assembly throws
        if (Interlocked.Exchange(ref _registered, 1) != 0) return;
        NativeLibrary.SetDllImportResolver(assembly, (name, from, path) =>
        {
            // Returning 0 hands the name back to the runtime's default search.
            if (!Names.TryGetValue(name, out string[]? candidates)) return 0;
            foreach (string candidate in candidates)
                if (NativeLibrary.TryLoad(candidate, from, path, out nint handle)) return handle;
            return 0; // the loader's own search
        });
    }

    private static int _registered;
}

/// <summary>
/// A failure in the wire format itself, as opposed to the connection failing.
/// An <see cref="IOException"/>, so that it is handled like a dropped connection.
/// </summary>
public sealed class DesktopProtocolException : IOException
{
    public DesktopProtocolException(string message) : base(message) { }
}
