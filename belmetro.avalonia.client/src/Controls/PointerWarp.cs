using System.Runtime.InteropServices;

namespace belmetro.avalonia.client.Controls;

/// <summary>Moves this machine's pointer - how a held pointer is put back in the middle of the desktop after each move:
/// XWarpPointer on X11, SetCursorPos on Windows, CGWarpMouseCursorPosition on macOS. Wayland lets no program move it.</summary>
internal static class PointerWarp
{
    /// <summary>The X display the pointer is moved on, opened once: none off Linux, under Wayland, or without an X server.</summary>
    private static readonly Lazy<nint> X11 = new(() =>
        OperatingSystem.IsLinux() && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"))
            && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))
            ? OpenX11() : 0);

    public static bool Supported => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || X11.Value != 0;

    /// <summary>Puts the pointer at (<paramref name="x"/>, <paramref name="y"/>) screen pixels; macOS counts in points,
    /// so there they are divided by the <paramref name="scaling"/>.</summary>
    public static void To(double x, double y, double scaling)
    {
        if (OperatingSystem.IsWindows()) SetCursorPos((int)Math.Round(x), (int)Math.Round(y));
        else if (OperatingSystem.IsMacOS()) CGWarpMouseCursorPosition(new CGPoint(x / scaling, y / scaling));
        else if (X11.Value is var display and not 0)
        {
            XWarpPointer(display, 0, XDefaultRootWindow(display), 0, 0, 0, 0, (int)Math.Round(x), (int)Math.Round(y));
            XFlush(display);
        }
    }

    private static nint OpenX11()
    {
        try { return XOpenDisplay(null); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return 0; }
    }

    private readonly record struct CGPoint(double X, double Y);

    [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(string? name);
    [DllImport("libX11.so.6")] private static extern nint XDefaultRootWindow(nint display);
    [DllImport("libX11.so.6")] private static extern int XWarpPointer(nint display, nint sourceWindow, nint destinationWindow, int sourceX, int sourceY, uint sourceWidth, uint sourceHeight, int x, int y);
    [DllImport("libX11.so.6")] private static extern int XFlush(nint display);
    [DllImport("user32")] private static extern bool SetCursorPos(int x, int y);
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")] private static extern int CGWarpMouseCursorPosition(CGPoint point);
}
