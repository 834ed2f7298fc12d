using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace belmetro.server.Desktop.Video;

/// <summary>
/// Maps the library name the imports use to the file names a machine installs it under. The
/// resolver is registered once, before the first call into the library.
/// </summary>
internal static class NativeLibraries
{
    private static int _registered;

    public static void Register(Assembly assembly)
    {
        // Only the first caller registers, because a second SetDllImportResolver on the same
        // assembly throws.
        if (Interlocked.Exchange(ref _registered, 1) != 0) return;
        NativeLibrary.SetDllImportResolver(assembly, (name, from, path) =>
        {
            // Any other name returns zero, which lets the runtime's default search take over.
            if (!Names.TryGetValue(name, out var candidates)) return IntPtr.Zero;
            foreach (var candidate in candidates)
                if (NativeLibrary.TryLoad(candidate, from, path, out var handle)) return handle;
            return IntPtr.Zero;
        });
    }

    /// <summary>
    /// Names as a machine installs them, the first that loads taken.
    /// </summary>
    private static readonly Dictionary<string, string[]> Names = new()
    {
        ["belmetro-svtav1"] = OperatingSystem.IsWindows()
            ? ["SvtAv1Enc.dll", "libSvtAv1Enc.dll"]
            : ["libSvtAv1Enc.so.3", "libSvtAv1Enc.so.2", "libSvtAv1Enc.so.1", "libSvtAv1Enc.so"],
        // FFmpeg 5.1, whose structures Ffmpeg and FfmpegVideoEncoder know (Debian 12's
        // libavcodec59 and libavutil57).
        ["belmetro-avcodec"] = OperatingSystem.IsWindows() ? ["avcodec-59.dll"] : ["libavcodec.so.59"],
        ["belmetro-avutil"] = OperatingSystem.IsWindows() ? ["avutil-57.dll"] : ["libavutil.so.57"],
    };
}
