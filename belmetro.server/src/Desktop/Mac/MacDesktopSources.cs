using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using belmetro.core.Desktop;

namespace belmetro.server.Desktop.Mac;

/// <summary>The desktop of the macOS session this process runs in.</summary>
[SupportedOSPlatform("macos")]
public static class MacDesktopSources
{
    /// <summary>This session's screen, or null with why (most often: Screen Recording is not allowed).</summary>
    public static IDesktopSource? ForThisSession(out string? why)
    {
        try
        {
            if (!MacNative.CGPreflightScreenCaptureAccess())
            {
                // Asking puts this program in System Settings' list, where a person can allow it.
                MacNative.CGRequestScreenCaptureAccess();
                why = "this program may not record the screen: allow it in System Settings, Privacy & Security, Screen Recording";
                return null;
            }
            why = null;
            return new MacDesktopSource();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            why = "the screen cannot be read here: " + ex.Message;
            return null;
        }
    }
}

/// <summary>
/// The main display through CoreGraphics: its picture by CGDisplayCreateImage, keys and pointer as
/// posted CGEvents. The pointer is in the picture macOS gives; the clipboard and sound are not
/// reached from here.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacDesktopSource : IDesktopSource
{
    private readonly uint _display = MacNative.CGMainDisplayID();
    private int _buttons;
    private int _scrollX, _scrollY;

    public string Name => "macOS display";
    public long FrameVersion => -1;
    public event Action FrameArrived { add { } remove { } }

    public bool Capture(DesktopFrame into) => Copy(MacNative.CGDisplayCreateImage(_display), into);

    public bool CaptureArea(DesktopFrame into, DesktopRect area)
    {
        // The rectangle is in points; a scaled display has more pixels than points.
        var scale = Scale;
        return Copy(MacNative.CGDisplayCreateImageForRect(_display, new MacNative.CGRect(area.X / scale, area.Y / scale, area.Width / scale, area.Height / scale)), into);
    }

    /// <summary>A CGImage's pixels as BGRX, released after.</summary>
    private static bool Copy(nint image, DesktopFrame into)
    {
        if (image == 0) return false;
        try
        {
            int width = (int)MacNative.CGImageGetWidth(image), height = (int)MacNative.CGImageGetHeight(image);
            int stride = (int)MacNative.CGImageGetBytesPerRow(image);
            if (MacNative.CGImageGetBitsPerPixel(image) != 32) return false;
            // 32-bit little-endian order is BGRA in memory; otherwise red comes first.
            var swap = (MacNative.CGImageGetBitmapInfo(image) & 0x7000) != 0x2000;
            var data = MacNative.CGDataProviderCopyData(MacNative.CGImageGetDataProvider(image));
            if (data == 0) return false;
            try
            {
                var bytes = MacNative.CFDataGetBytePtr(data);
                into.Resize(width, height);
                var pixels = into.Pixels;
                Bands.For(height, (long)width * height * 4, (first, last) =>
                {
                    for (var row = first; row < last; row++)
                        Marshal.Copy(bytes + row * stride, pixels, row * width * 4, width * 4);
                    if (swap)
                        for (var i = first * width * 4; i < last * width * 4; i += 4)
                            (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
                });
                return true;
            }
            finally { MacNative.CFRelease(data); }
        }
        finally { MacNative.CGImageRelease(image); }
    }

    /// <summary>Pixels a point: 2 on a Retina display.</summary>
    private double Scale
    {
        get
        {
            var bounds = MacNative.CGDisplayBounds(_display);
            return bounds.Size.Width > 0 ? MacNative.CGDisplayPixelsWide(_display) / bounds.Size.Width : 1;
        }
    }

    public string? DropFolder => DesktopFolders.Drop;

    public IReadOnlyList<DesktopMonitor> Monitors
    {
        get
        {
            var ids = new uint[16];
            if (MacNative.CGGetActiveDisplayList((uint)ids.Length, ids, out var count) != 0 || count == 0)
                return [];
            var main = MacNative.CGDisplayBounds(_display).Origin;
            var scale = Scale;
            var monitors = new List<DesktopMonitor>();
            for (var i = 0; i < count; i++)
            {
                var bounds = MacNative.CGDisplayBounds(ids[i]);
                var pixelsWide = MacNative.CGDisplayPixelsWide(ids[i]);
                monitors.Add(new DesktopMonitor((int)ids[i], new DesktopRect(
                        (int)((bounds.Origin.X - main.X) * scale), (int)((bounds.Origin.Y - main.Y) * scale),
                        (int)pixelsWide, (int)MacNative.CGDisplayPixelsHigh(ids[i])),
                    bounds.Size.Width > 0 ? (int)Math.Round(100 * pixelsWide / bounds.Size.Width) : 100,
                    ids[i] == _display, $"Display {i + 1}"));
            }
            return monitors;
        }
    }

    public void Key(uint keysym, bool down)
    {
        var keycode = MacKeys.ForKeysym(keysym);
        var ev = MacNative.CGEventCreateKeyboardEvent(0, keycode ?? 0, down);
        if (ev == 0) return;
        try
        {
            // A character without a key of its own goes as the character itself.
            if (keycode is null && Keysyms.Character(keysym) is { } text)
                MacNative.CGEventKeyboardSetUnicodeString(ev, (nuint)text.Length, text);
            MacNative.CGEventPost(0, ev);
        }
        finally { MacNative.CFRelease(ev); }
    }

    // macOS numbers keys its own way; by position there is nothing to send.
    public bool KeyScancode(ushort scancode, bool down) => false;

    public void Pointer(int x, int y, int buttons)
    {
        var scale = Scale;
        var origin = MacNative.CGDisplayBounds(_display).Origin;
        var at = new MacNative.CGPoint(origin.X + x / scale, origin.Y + y / scale);
        // A move with a button down is a drag.
        var moved = (buttons & 1) != 0 ? 6u : (buttons & 4) != 0 ? 7u : (buttons & 2) != 0 ? 27u : 5u;
        Post(moved, at, 0);
        ReadOnlySpan<(int Bit, uint Down, uint Up, uint Button)> map = [(1, 1, 2, 0), (4, 3, 4, 1), (2, 25, 26, 2)];
        foreach (var (bit, pressed, released, button) in map)
            if (((buttons ^ _buttons) & bit) != 0)
                Post((buttons & bit) != 0 ? pressed : released, at, button);
        _buttons = buttons;
    }

    private static void Post(uint type, MacNative.CGPoint at, uint button)
    {
        var ev = MacNative.CGEventCreateMouseEvent(0, type, at, button);
        if (ev == 0) return;
        MacNative.CGEventPost(0, ev);
        MacNative.CFRelease(ev);
    }

    public bool MovesRelative => false;

    public void PointerRelative(int dx, int dy, int buttons)
    {
        var ev = MacNative.CGEventCreate(0);
        var now = MacNative.CGEventGetLocation(ev);
        MacNative.CFRelease(ev);
        var origin = MacNative.CGDisplayBounds(_display).Origin;
        var scale = Scale;
        Pointer((int)((now.X - origin.X) * scale) + dx, (int)((now.Y - origin.Y) * scale) + dy, buttons);
    }

    /// <summary>By lines, one a notch of 120.</summary>
    public bool Scroll(int dx, int dy)
    {
        _scrollX += dx;
        _scrollY += dy;
        int lines = _scrollY / 120, columns = _scrollX / 120;
        if (lines == 0 && columns == 0) return true;
        _scrollY -= lines * 120;
        _scrollX -= columns * 120;
        var ev = MacNative.CGEventCreateScrollWheelEvent2(0, 1 /* kCGScrollEventUnitLine */, 2, -lines, -columns, 0);
        if (ev == 0) return false;
        MacNative.CGEventPost(0, ev);
        MacNative.CFRelease(ev);
        return true;
    }

    // The picture macOS gives carries the pointer already.
    public bool DrawsCursor { get => true; set { } }

    public DesktopCursor? Cursor(long known) => null;

    public void Locks(bool capsLock, bool numLock, bool scrollLock)
    {
        var flags = MacNative.CGEventSourceFlagsState(1 /* kCGEventSourceStateHIDSystemState */);
        // Caps Lock is the one lock a Mac keyboard has.
        if (((flags & 0x10000) != 0) != capsLock)
        {
            Key(0xFFE5, true);
            Key(0xFFE5, false);
        }
    }

    public bool Resize(int width, int height) => false;

    public void SetClipboard(ClipboardContent content) { }

    public ClipboardContent? ClipboardContent() => null;

    public IDesktopAudio? OpenAudio() => null;

    public void Dispose() { }
}

/// <summary>The Mac's virtual key codes for the keysyms that are keys rather than characters.</summary>
internal static class MacKeys
{
    public static ushort? ForKeysym(uint keysym) => keysym switch
    {
        0xFF0D => 36, 0xFF09 => 48, 0x20 => 49, 0xFF08 => 51, 0xFF1B => 53, 0xFFFF => 117,
        0xFFEB or 0xFFEC or 0xFFE7 or 0xFFE8 => 55, 0xFFE1 => 56, 0xFFE2 => 60, 0xFFE5 => 57,
        0xFFE9 => 58, 0xFFEA => 61, 0xFFE3 => 59, 0xFFE4 => 62,
        0xFF51 => 123, 0xFF53 => 124, 0xFF54 => 125, 0xFF52 => 126,
        0xFF50 => 115, 0xFF57 => 119, 0xFF55 => 116, 0xFF56 => 121, 0xFF63 => 114,
        0xFFBE => 122, 0xFFBF => 120, 0xFFC0 => 99, 0xFFC1 => 118, 0xFFC2 => 96, 0xFFC3 => 97,
        0xFFC4 => 98, 0xFFC5 => 100, 0xFFC6 => 101, 0xFFC7 => 109, 0xFFC8 => 103, 0xFFC9 => 111,
        _ => null,
    };
}

/// <summary>The few CoreFoundation, CoreGraphics and SystemConfiguration calls the Mac desktop makes.</summary>
[SupportedOSPlatform("macos")]
internal static class MacNative
{
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string SystemConfiguration = "/System/Library/Frameworks/SystemConfiguration.framework/SystemConfiguration";

    [StructLayout(LayoutKind.Sequential)] public record struct CGPoint(double X, double Y);
    [StructLayout(LayoutKind.Sequential)]
    public struct CGRect
    {
        public CGPoint Origin;
        public CGSize Size;
        public CGRect(double x, double y, double width, double height)
        {
            Origin = new CGPoint(x, y);
            Size = new CGSize { Width = width, Height = height };
        }
    }

    /// <summary>The uid of whoever is logged in at the screen, or null at the login window.</summary>
    public static uint? ConsoleUser()
    {
        var name = SCDynamicStoreCopyConsoleUser(0, out var uid, out _);
        if (name == 0) return null;
        try
        {
            // The login window is "loginwindow": nobody is logged in.
            var length = CFStringGetLength(name);
            var characters = new char[length];
            CFStringGetCharacters(name, new CFRange { Location = 0, Length = length }, characters);
            return new string(characters) is "loginwindow" or "" ? null : uid;
        }
        finally { CFRelease(name); }
    }

    [DllImport(CoreFoundation)] public static extern void CFRelease(nint cf);
    [DllImport(CoreFoundation)] public static extern nint CFDataGetBytePtr(nint data);
    [DllImport(CoreFoundation)] private static extern nint CFStringGetLength(nint text);
    [DllImport(CoreFoundation)] private static extern void CFStringGetCharacters(nint text, CFRange range, [Out] char[] buffer);

    [DllImport(SystemConfiguration)] private static extern nint SCDynamicStoreCopyConsoleUser(nint store, out uint uid, out uint gid);

    [DllImport(CoreGraphics)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool CGPreflightScreenCaptureAccess();
    [DllImport(CoreGraphics)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool CGRequestScreenCaptureAccess();
    [DllImport(CoreGraphics)] public static extern uint CGMainDisplayID();
    [DllImport(CoreGraphics)] public static extern int CGGetActiveDisplayList(uint max, [Out] uint[] displays, out uint count);
    [DllImport(CoreGraphics)] public static extern CGRect CGDisplayBounds(uint display);
    [DllImport(CoreGraphics)] public static extern nuint CGDisplayPixelsWide(uint display);
    [DllImport(CoreGraphics)] public static extern nuint CGDisplayPixelsHigh(uint display);
    [DllImport(CoreGraphics)] public static extern nint CGDisplayCreateImage(uint display);
    [DllImport(CoreGraphics)] public static extern nint CGDisplayCreateImageForRect(uint display, CGRect rect);
    [DllImport(CoreGraphics)] public static extern void CGImageRelease(nint image);
    [DllImport(CoreGraphics)] public static extern nuint CGImageGetWidth(nint image);
    [DllImport(CoreGraphics)] public static extern nuint CGImageGetHeight(nint image);
    [DllImport(CoreGraphics)] public static extern nuint CGImageGetBytesPerRow(nint image);
    [DllImport(CoreGraphics)] public static extern nuint CGImageGetBitsPerPixel(nint image);
    [DllImport(CoreGraphics)] public static extern uint CGImageGetBitmapInfo(nint image);
    [DllImport(CoreGraphics)] public static extern nint CGImageGetDataProvider(nint image);
    [DllImport(CoreGraphics)] public static extern nint CGDataProviderCopyData(nint provider);
    [DllImport(CoreGraphics)] public static extern nint CGEventCreate(nint source);
    [DllImport(CoreGraphics)] public static extern CGPoint CGEventGetLocation(nint ev);
    [DllImport(CoreGraphics)] public static extern nint CGEventCreateKeyboardEvent(nint source, ushort keycode, [MarshalAs(UnmanagedType.U1)] bool down);
    [DllImport(CoreGraphics, CharSet = CharSet.Unicode)] public static extern void CGEventKeyboardSetUnicodeString(nint ev, nuint length, string text);
    [DllImport(CoreGraphics)] public static extern nint CGEventCreateMouseEvent(nint source, uint type, CGPoint at, uint button);
    [DllImport(CoreGraphics)] public static extern nint CGEventCreateScrollWheelEvent2(nint source, uint units, uint wheels, int wheel1, int wheel2, int wheel3);
    [DllImport(CoreGraphics)] public static extern void CGEventPost(uint tap, nint ev);
    [DllImport(CoreGraphics)] public static extern ulong CGEventSourceFlagsState(int state);
}
