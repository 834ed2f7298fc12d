using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using belmetro.core.Desktop;

namespace belmetro.server.Desktop.Windows;

/// <summary>
/// The Windows desktop of this process's session: the whole virtual screen through GDI, keys and
/// pointer through SendInput, the pointer's shape drawn from its icon, and the clipboard's text,
/// HTML (CF_HTML, core <see cref="CfHtml"/>) and PNG.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDesktopSource : IDesktopSource
{
    private int _buttons;
    private nint _cursorHandle;
    private long _cursorSerial;
    private readonly uint _html = RegisterClipboardFormat("HTML Format");
    private readonly uint _png = RegisterClipboardFormat("PNG");

    public string Name => Environment.MachineName + " (Windows)";
    public long FrameVersion => -1;
    public event Action FrameArrived { add { } remove { } }

    private static DesktopRect Screen => new(GetSystemMetrics(76), GetSystemMetrics(77), GetSystemMetrics(78), GetSystemMetrics(79));

    public bool Capture(DesktopFrame into)
    {
        var screen = Screen;
        return Grab(into, screen, screen);
    }

    public bool CaptureArea(DesktopFrame into, DesktopRect area)
    {
        var screen = Screen;
        return Grab(into, new DesktopRect(screen.X + area.X, screen.Y + area.Y, area.Width, area.Height), screen);
    }

    /// <summary>BitBlt of <paramref name="area"/> (in screen coordinates) into a top-down 32-bit DIB.</summary>
    private bool Grab(DesktopFrame into, DesktopRect area, DesktopRect screen)
    {
        if (area.Width <= 0 || area.Height <= 0) return false;
        var source = GetDC(0);
        var memory = CreateCompatibleDC(source);
        var info = new BitmapInfo { Size = 40, Width = area.Width, Height = -area.Height, Planes = 1, BitCount = 32 };
        var bitmap = CreateDIBSection(memory, ref info, 0, out var bits, 0, 0);
        try
        {
            if (bitmap == 0) return false;
            var old = SelectObject(memory, bitmap);
            var copied = BitBlt(memory, 0, 0, area.Width, area.Height, source, area.X, area.Y, 0x00CC0020 | 0x40000000 /* SRCCOPY | CAPTUREBLT */);
            if (copied && DrawsCursor) PaintCursor(memory, area);
            SelectObject(memory, old);
            if (!copied) return false;
            into.Resize(area.Width, area.Height);
            Marshal.Copy(bits, into.Pixels, 0, area.Width * area.Height * 4);
            return true;
        }
        finally
        {
            if (bitmap != 0) DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(0, source);
        }
    }

    private static void PaintCursor(nint dc, DesktopRect area)
    {
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref info) || (info.Flags & 1) == 0 || !GetIconInfo(info.Cursor, out var icon)) return;
        DrawIconEx(dc, info.X - icon.HotX - area.X, info.Y - icon.HotY - area.Y, info.Cursor, 0, 0, 0, 0, 3 /* DI_NORMAL */);
        if (icon.Mask != 0) DeleteObject(icon.Mask);
        if (icon.Colour != 0) DeleteObject(icon.Colour);
    }

    public string? DropFolder => DesktopFolders.Drop;

    public IReadOnlyList<DesktopMonitor> Monitors
    {
        get
        {
            var screen = Screen;
            var monitors = new List<DesktopMonitor>();
            EnumDisplayMonitors(0, 0, (monitor, _, _, _) =>
            {
                var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
                if (!GetMonitorInfo(monitor, ref info)) return true;
                var scale = GetDpiForMonitor(monitor, 0, out var dpi, out _) == 0 ? (int)Math.Round(dpi * 100 / 96.0) : 100;
                monitors.Add(new DesktopMonitor(monitors.Count, new DesktopRect(info.Left - screen.X, info.Top - screen.Y,
                    info.Right - info.Left, info.Bottom - info.Top), scale, (info.Flags & 1) != 0, info.Device.TrimEnd('\0')));
                return true;
            }, 0);
            return monitors;
        }
    }

    public void Key(uint keysym, bool down)
    {
        if (WindowsKeys.ForKeysym(keysym) is { } key)
            Send(Keyboard(key.Vk, 0, (key.Extended ? 1u : 0) | (down ? 0 : 2u)));
        else if (Keysyms.Character(keysym) is { } text)
            // A character without a key of its own goes as itself (KEYEVENTF_UNICODE).
            foreach (var unit in text)
                Send(Keyboard(0, unit, 4u | (down ? 0 : 2u)));
    }

    public bool KeyScancode(ushort scancode, bool down)
    {
        // KEYEVENTF_SCANCODE, with KEYEVENTF_EXTENDEDKEY for the 0xE0 keys.
        var flags = 8u | ((scancode & 0xFF00) == 0xE000 ? 1u : 0) | (down ? 0 : 2u);
        Send(Keyboard(0, (ushort)(scancode & 0xFF), flags));
        return true;
    }

    public void Pointer(int x, int y, int buttons)
    {
        var screen = Screen;
        // Absolute over the virtual desktop, 0..65535 each way.
        var dx = (int)((x + 0.5) * 65536 / screen.Width);
        var dy = (int)((y + 0.5) * 65536 / screen.Height);
        Send(Mouse(dx, dy, 0, 0x0001 | 0x8000 | 0x4000 /* MOVE | ABSOLUTE | VIRTUALDESK */));
        Buttons(buttons);
    }

    public bool MovesRelative => false;

    public void PointerRelative(int dx, int dy, int buttons)
    {
        Send(Mouse(dx, dy, 0, 0x0001));
        Buttons(buttons);
    }

    private void Buttons(int buttons)
    {
        ReadOnlySpan<(int Bit, uint Down, uint Up, uint Data)> map =
            [(1, 0x02, 0x04, 0), (4, 0x08, 0x10, 0), (2, 0x20, 0x40, 0), (128, 0x80, 0x100, 1), (256, 0x80, 0x100, 2)];
        foreach (var (bit, pressed, released, data) in map)
            if (((buttons ^ _buttons) & bit) != 0)
                Send(Mouse(0, 0, data, (buttons & bit) != 0 ? pressed : released));
        _buttons = buttons;
    }

    /// <summary>Windows' wheel counts 120 a notch too, up positive.</summary>
    public bool Scroll(int dx, int dy)
    {
        if (dy != 0) Send(Mouse(0, 0, unchecked((uint)-dy), 0x0800));
        if (dx != 0) Send(Mouse(0, 0, unchecked((uint)dx), 0x1000));
        return true;
    }

    public bool DrawsCursor { get; set; }

    /// <summary>The pointer, its shape drawn on black and on white to find its colours and alpha.</summary>
    public DesktopCursor? Cursor(long known)
    {
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref info)) return null;
        var screen = Screen;
        if (info.Cursor != _cursorHandle) { _cursorHandle = info.Cursor; _cursorSerial++; }
        if (info.Cursor == 0 || !GetIconInfo(info.Cursor, out var icon)) return new DesktopCursor(info.X - screen.X, info.Y - screen.Y, false, _cursorSerial, 0, 0, 0, 0, null);
        if (icon.Mask != 0) DeleteObject(icon.Mask);
        if (icon.Colour != 0) DeleteObject(icon.Colour);
        int size = GetSystemMetrics(13 /* SM_CXCURSOR */);
        byte[]? pixels = null;
        if (_cursorSerial != known)
        {
            var black = Draw(info.Cursor, size, 0x000000);
            var white = Draw(info.Cursor, size, 0xFFFFFF);
            pixels = new byte[size * size * 4];
            for (var i = 0; i < size * size * 4; i += 4)
            {
                // On black a pixel shows alpha * colour; white shows that plus (1 - alpha) * 255.
                var alpha = 255 - (white[i + 1] - black[i + 1]);
                pixels[i] = black[i];
                pixels[i + 1] = black[i + 1];
                pixels[i + 2] = black[i + 2];
                pixels[i + 3] = (byte)Math.Clamp(alpha, 0, 255);
            }
        }
        return new DesktopCursor(info.X - screen.X, info.Y - screen.Y, (info.Flags & 1) != 0, _cursorSerial, size, size, icon.HotX, icon.HotY, pixels);
    }

    private static byte[] Draw(nint cursor, int size, uint background)
    {
        var screenDc = GetDC(0);
        var memory = CreateCompatibleDC(screenDc);
        var info = new BitmapInfo { Size = 40, Width = size, Height = -size, Planes = 1, BitCount = 32 };
        var bitmap = CreateDIBSection(memory, ref info, 0, out var bits, 0, 0);
        var old = SelectObject(memory, bitmap);
        var pixels = new byte[size * size * 4];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = (byte)background;
            pixels[i + 1] = (byte)(background >> 8);
            pixels[i + 2] = (byte)(background >> 16);
        }
        Marshal.Copy(pixels, 0, bits, pixels.Length);
        DrawIconEx(memory, 0, 0, cursor, size, size, 0, 0, 3);
        Marshal.Copy(bits, pixels, 0, pixels.Length);
        SelectObject(memory, old);
        DeleteObject(bitmap);
        DeleteDC(memory);
        ReleaseDC(0, screenDc);
        return pixels;
    }

    public void Locks(bool capsLock, bool numLock, bool scrollLock)
    {
        foreach (var (vk, wanted) in new[] { ((ushort)0x14, capsLock), ((ushort)0x90, numLock), ((ushort)0x91, scrollLock) })
            if (((GetKeyState(vk) & 1) != 0) != wanted)
            {
                Send(Keyboard(vk, 0, 0));
                Send(Keyboard(vk, 0, 2));
            }
    }

    // Changing the display mode is the machine's owner's business, not a viewer's.
    public bool Resize(int width, int height) => false;

    public void SetClipboard(ClipboardContent content)
    {
        if (!OpenClipboard(0)) return;
        try
        {
            EmptyClipboard();
            if (content.Text is { } text) Put(13 /* CF_UNICODETEXT */, Encoding.Unicode.GetBytes(text + "\0"));
            if (content.Html is { } html) Put(_html, [.. CfHtml.Encode(html), 0]);
            if (content.Png is { } png) Put(_png, png);
        }
        finally { CloseClipboard(); }

        static void Put(uint format, byte[] bytes)
        {
            var memory = GlobalAlloc(2 /* GMEM_MOVEABLE */, (nuint)bytes.Length);
            var at = GlobalLock(memory);
            Marshal.Copy(bytes, 0, at, bytes.Length);
            GlobalUnlock(memory);
            if (SetClipboardData(format, memory) == 0) GlobalFree(memory);
        }
    }

    public ClipboardContent? ClipboardContent()
    {
        if (!OpenClipboard(0)) return null;
        try
        {
            var text = Get(13) is { } unicode ? Encoding.Unicode.GetString(unicode).TrimEnd('\0') : null;
            var html = Get(_html) is { } cfHtml ? CfHtml.Decode(cfHtml) : null;
            var png = Get(_png);
            return new ClipboardContent(text, html, png);
        }
        finally { CloseClipboard(); }

        static byte[]? Get(uint format)
        {
            var memory = GetClipboardData(format);
            if (memory == 0) return null;
            var at = GlobalLock(memory);
            try
            {
                var bytes = new byte[(int)GlobalSize(memory)];
                Marshal.Copy(at, bytes, 0, bytes.Length);
                return bytes;
            }
            finally { GlobalUnlock(memory); }
        }
    }

    // Windows' own sound would need WASAPI's loopback capture; the desktop shows without it.
    public IDesktopAudio? OpenAudio() => null;

    public void Dispose() { }

    private static Input Keyboard(ushort vk, ushort scan, uint flags) => new() { Type = 1, Vk = vk, Scan = scan, KeyFlags = flags };

    private static Input Mouse(int dx, int dy, uint data, uint flags) => new() { Type = 0, Dx = dx, Dy = dy, MouseData = data, MouseFlags = flags };

    private static void Send(Input input) => SendInput(1, [input], Marshal.SizeOf<Input>());

    // INPUT: the type, then MOUSEINPUT or KEYBDINPUT at offset 8 (the union's alignment on 64-bit).
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct Input
    {
        [FieldOffset(0)] public uint Type;
        [FieldOffset(8)] public int Dx;
        [FieldOffset(12)] public int Dy;
        [FieldOffset(16)] public uint MouseData;
        [FieldOffset(20)] public uint MouseFlags;
        [FieldOffset(8)] public ushort Vk;
        [FieldOffset(10)] public ushort Scan;
        [FieldOffset(12)] public uint KeyFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfo
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int Size, Flags;
        public nint Cursor;
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        [MarshalAs(UnmanagedType.Bool)] public bool IsIcon;
        public int HotX, HotY;
        public nint Mask, Colour;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int Size;
        public int Left, Top, Right, Bottom;
        public int WorkLeft, WorkTop, WorkRight, WorkBottom;
        public int Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
    }

    private delegate bool MonitorEnum(nint monitor, nint dc, nint rect, nint data);

    [DllImport("user32")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32")] private static extern nint GetDC(nint window);
    [DllImport("user32")] private static extern int ReleaseDC(nint window, nint dc);
    [DllImport("user32")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool GetCursorInfo(ref CursorInfo info);
    [DllImport("user32")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool GetIconInfo(nint icon, out IconInfo info);
    [DllImport("user32")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool DrawIconEx(nint dc, int x, int y, nint icon, int width, int height, uint step, nint brush, uint flags);
    [DllImport("user32")] private static extern uint SendInput(uint count, Input[] inputs, int size);
    [DllImport("user32")] private static extern short GetKeyState(int vk);
    [DllImport("user32")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorEnum callback, nint data);
    [DllImport("user32", CharSet = CharSet.Unicode)] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfoEx info);
    [DllImport("user32", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormat(string name);
    [DllImport("user32")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool OpenClipboard(nint window);
    [DllImport("user32")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool CloseClipboard();
    [DllImport("user32")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool EmptyClipboard();
    [DllImport("user32")] private static extern nint GetClipboardData(uint format);
    [DllImport("user32")] private static extern nint SetClipboardData(uint format, nint memory);
    [DllImport("gdi32")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32")] private static extern nint CreateDIBSection(nint dc, ref BitmapInfo info, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32")] private static extern nint SelectObject(nint dc, nint gdiObject);
    [DllImport("gdi32")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool DeleteObject(nint gdiObject);
    [DllImport("gdi32")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool BitBlt(nint dc, int x, int y, int width, int height, nint source, int sourceX, int sourceY, uint operation);
    [DllImport("kernel32")] private static extern nint GlobalAlloc(uint flags, nuint size);
    [DllImport("kernel32")] private static extern nint GlobalFree(nint memory);
    [DllImport("kernel32")] private static extern nint GlobalLock(nint memory);
    [DllImport("kernel32")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool GlobalUnlock(nint memory);
    [DllImport("kernel32")] private static extern nuint GlobalSize(nint memory);
    [DllImport("shcore")] private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
}

/// <summary>Windows' virtual keys for the keysyms that are keys rather than characters.</summary>
internal static class WindowsKeys
{
    public static (ushort Vk, bool Extended)? ForKeysym(uint keysym) => keysym switch
    {
        0xFF08 => (0x08, false), 0xFF09 => (0x09, false), 0xFF0D => (0x0D, false), 0xFF1B => (0x1B, false),
        0xFF13 => (0x13, false), 0xFF14 => (0x91, false), 0xFF61 => (0x2C, true), 0xFF67 => (0x5D, true),
        0xFF50 => (0x24, true), 0xFF51 => (0x25, true), 0xFF52 => (0x26, true), 0xFF53 => (0x27, true),
        0xFF54 => (0x28, true), 0xFF55 => (0x21, true), 0xFF56 => (0x22, true), 0xFF57 => (0x23, true),
        0xFF63 => (0x2D, true), 0xFFFF => (0x2E, true), 0xFF7F => (0x90, true), 0xFFE5 => (0x14, false),
        0xFFE1 => (0xA0, false), 0xFFE2 => (0xA1, false), 0xFFE3 => (0xA2, false), 0xFFE4 => (0xA3, true),
        0xFFE9 => (0xA4, false), 0xFFEA => (0xA5, true), 0xFFEB => (0x5B, true), 0xFFEC => (0x5C, true),
        >= 0xFFBE and <= 0xFFD5 => ((ushort)(0x70 + keysym - 0xFFBE), false), // F1..F24
        _ => null,
    };
}
