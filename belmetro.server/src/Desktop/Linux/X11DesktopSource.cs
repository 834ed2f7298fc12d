using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using belmetro.core.Desktop;

namespace belmetro.server.Desktop.Linux;

/// <summary>
/// An X11 display as a desktop: the root window read through MIT-SHM (XGetImage where that is
/// missing), keys and pointer through XTest, the pointer's shape through XFixes, monitors and size
/// through RandR, and the CLIPBOARD selection kept by a window of its own on its own connection.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class X11DesktopSource : IDesktopSource
{
    private readonly string _displayName;
    private nint _display;
    private readonly nint _root;
    private readonly int _screen;
    private readonly X11Clipboard _clipboard;
    private bool _disposed;

    // MIT-SHM: one image the size of the screen, attached once.
    private nint _shmImage, _shmInfo, _shmAddress;
    private int _shmWidth, _shmHeight;
    private readonly bool _shm;

    // The keyboard map, read once and again whenever a key has to be bound.
    private int _minKeycode, _maxKeycode, _perKeycode;
    private ulong[] _keysyms = [];
    private bool _shiftHeld;
    private int _spare;
    private readonly bool _evdev;

    private int _buttons;
    private int _scrollX, _scrollY;
    private readonly bool _fixes;

    // X's default handlers end the process on an error or a lost display. Here a failed request
    // fails its call (a capture that gives no picture, a key that does not land), and the source goes on.
    private static readonly ErrorHandler OnError = (display, error) => 0;
    private static readonly ExitHandler OnLost = (display, data) => { };
    private static readonly IOErrorHandler OnBroken = display => 0;

    static X11DesktopSource()
    {
        // Two connections, one on the clipboard's own thread.
        XInitThreads();
        XSetErrorHandler(OnError);
        XSetIOErrorHandler(OnBroken);
    }

    /// <exception cref="InvalidOperationException">The display cannot be opened, or lacks XTest.</exception>
    public X11DesktopSource(string display)
    {
        _displayName = display;
        _display = Open(display);
        _screen = XDefaultScreen(_display);
        _root = XRootWindow(_display, _screen);
        if (!XTestQueryExtension(_display, out _, out _, out _, out _))
        {
            XCloseDisplay(_display);
            throw new InvalidOperationException($"the X display {display} has no XTest, so it cannot be given keys and pointer");
        }
        _shm = XShmQueryExtension(_display);
        _fixes = XFixesQueryExtension(_display, out _, out _);
        ReadKeyboard();
        // Evdev's keycodes put Home at 110 (the PC scancode's key plus 8); only then can keys go by position.
        _evdev = Keycode(0xFF50) == 110;
        try { _clipboard = new X11Clipboard(display); }
        catch
        {
            XCloseDisplay(_display);
            throw;
        }
    }

    private static nint Open(string display)
    {
        var opened = XOpenDisplay(display);
        if (opened == 0) throw new InvalidOperationException($"the X display {display} cannot be opened");
        // A display that goes away makes its calls fail rather than ending this process.
        XSetIOErrorExitHandler(opened, OnLost, 0);
        return opened;
    }

    public string Name => "X11 display " + _displayName;

    public long FrameVersion => -1;

    // An X11 screen is read when asked; it says nothing when it changes.
    public event Action FrameArrived { add { } remove { } }

    public bool Capture(DesktopFrame into)
    {
        var (width, height) = ScreenSize();
        if (width <= 0 || height <= 0) return false;
        if (_shm && ShmImage(width, height) && XShmGetImage(_display, _root, _shmImage, 0, 0, ulong.MaxValue))
        {
            if (!Copy(_shmImage, into)) return false;
        }
        else return CaptureArea(into, new DesktopRect(0, 0, width, height));
        if (DrawsCursor) PaintCursor(into, 0, 0);
        return true;
    }

    public bool CaptureArea(DesktopFrame into, DesktopRect area)
    {
        var image = XGetImage(_display, _root, area.X, area.Y, (uint)area.Width, (uint)area.Height, ulong.MaxValue, 2 /* ZPixmap */);
        if (image == 0) return false;
        try
        {
            if (!Copy(image, into)) return false;
        }
        finally { XDestroyImage(image); }
        if (DrawsCursor) PaintCursor(into, area.X, area.Y);
        return true;
    }

    /// <summary>An XImage's pixels into the frame as BGRX; false for a layout other than 32 bits a pixel.</summary>
    private static bool Copy(nint image, DesktopFrame into)
    {
        int width = Marshal.ReadInt32(image, 0), height = Marshal.ReadInt32(image, 4);
        var data = Marshal.ReadIntPtr(image, 16);
        int stride = Marshal.ReadInt32(image, 44), bits = Marshal.ReadInt32(image, 48);
        var red = (ulong)Marshal.ReadInt64(image, 56);
        if (bits != 32 || data == 0) return false;
        into.Resize(width, height);
        var pixels = into.Pixels;
        Bands.For(height, (long)height * width * 4, (first, last) =>
        {
            for (var row = first; row < last; row++)
                Marshal.Copy(data + row * stride, pixels, row * width * 4, width * 4);
            // A server whose red is in the low byte is RGBX: red and blue change places.
            if (red == 0xFF)
                for (var i = first * width * 4; i < last * width * 4; i += 4)
                    (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
        });
        return true;
    }

    private (int Width, int Height) ScreenSize()
    {
        if (XGetGeometry(_display, _root, out _, out _, out _, out var width, out var height, out _, out _) == 0) return (0, 0);
        return ((int)width, (int)height);
    }

    /// <summary>The shared image for this screen size, made (again) when the size changed.</summary>
    private bool ShmImage(int width, int height)
    {
        if (_shmImage != 0 && _shmWidth == width && _shmHeight == height) return true;
        FreeShm();
        _shmInfo = Marshal.AllocHGlobal(32); // XShmSegmentInfo: shmseg, shmid, shmaddr, readOnly
        for (var i = 0; i < 32; i += 8) Marshal.WriteInt64(_shmInfo, i, 0);
        var image = XShmCreateImage(_display, XDefaultVisual(_display, _screen), (uint)XDefaultDepth(_display, _screen), 2, 0, _shmInfo, (uint)width, (uint)height);
        if (image == 0) { FreeShm(); return false; }
        _shmImage = image;
        var size = (nuint)(Marshal.ReadInt32(image, 44) * height);
        var id = shmget(0 /* IPC_PRIVATE */, size, 0x380 /* IPC_CREAT | 0600 */);
        if (id < 0) { FreeShm(); return false; }
        _shmAddress = shmat(id, 0, 0);
        if (_shmAddress == -1) { _shmAddress = 0; shmctl(id, 0, 0); FreeShm(); return false; }
        Marshal.WriteInt32(_shmInfo, 8, id);
        Marshal.WriteIntPtr(_shmInfo, 16, _shmAddress);
        Marshal.WriteIntPtr(image, 16, _shmAddress);
        var attached = XShmAttach(_display, _shmInfo);
        XSync(_display, false);
        // The segment goes when the last process lets go of it, whatever happens to this one.
        shmctl(id, 0 /* IPC_RMID */, 0);
        if (!attached) { FreeShm(); return false; }
        _shmWidth = width;
        _shmHeight = height;
        return true;
    }

    private void FreeShm()
    {
        if (_shmImage != 0)
        {
            if (_shmAddress != 0) XShmDetach(_display, _shmInfo);
            // The pixels are the shared segment's, not Xlib's to free.
            Marshal.WriteIntPtr(_shmImage, 16, 0);
            XDestroyImage(_shmImage);
            _shmImage = 0;
        }
        if (_shmAddress != 0) { shmdt(_shmAddress); _shmAddress = 0; }
        if (_shmInfo != 0) { Marshal.FreeHGlobal(_shmInfo); _shmInfo = 0; }
        _shmWidth = _shmHeight = 0;
    }

    public string? DropFolder => DesktopFolders.Drop;

    public IReadOnlyList<DesktopMonitor> Monitors
    {
        get
        {
            var monitors = new List<DesktopMonitor>();
            try
            {
                var list = XRRGetMonitors(_display, _root, true, out var count);
                if (list != 0)
                {
                    for (var i = 0; i < count; i++)
                    {
                        var info = list + i * 56; // XRRMonitorInfo
                        var atom = (ulong)Marshal.ReadInt64(info, 0);
                        var namePointer = XGetAtomName(_display, atom);
                        var name = namePointer == 0 ? $"Monitor {i + 1}" : Marshal.PtrToStringAnsi(namePointer) ?? $"Monitor {i + 1}";
                        if (namePointer != 0) XFree(namePointer);
                        monitors.Add(new DesktopMonitor(i, new DesktopRect(Marshal.ReadInt32(info, 20), Marshal.ReadInt32(info, 24),
                            Marshal.ReadInt32(info, 28), Marshal.ReadInt32(info, 32)), 100, Marshal.ReadInt32(info, 8) != 0, name));
                    }
                    XRRFreeMonitors(list);
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
            if (monitors.Count == 0)
            {
                var (width, height) = ScreenSize();
                monitors.Add(new DesktopMonitor(0, new DesktopRect(0, 0, width, height), 100, true, "Screen"));
            }
            // Without a primary one, the first stands for it.
            if (!monitors.Any(m => m.Primary)) monitors[0] = monitors[0] with { Primary = true };
            return monitors;
        }
    }

    public void Key(uint keysym, bool down)
    {
        if (keysym is 0xFFE1 or 0xFFE2) _shiftHeld = down;
        var (keycode, shifted) = KeycodeAndLevel(keysym);
        if (keycode == 0) keycode = Bind(keysym);
        if (keycode == 0) return;
        // A character on the shifted level, typed without Shift held, gets Shift for its press.
        var shift = down && shifted && !_shiftHeld ? Keycode(0xFFE1) : 0;
        if (shift != 0) XTestFakeKeyEvent(_display, (uint)shift, true, 0);
        XTestFakeKeyEvent(_display, (uint)keycode, down, 0);
        if (shift != 0) XTestFakeKeyEvent(_display, (uint)shift, false, 0);
        XFlush(_display);
    }

    public bool KeyScancode(ushort scancode, bool down)
    {
        var code = EvdevKeys.FromScancode(scancode);
        if (!_evdev || code == 0) return false;
        if (code is 42 or 54) _shiftHeld = down;
        XTestFakeKeyEvent(_display, (uint)(code + 8), down, 0);
        XFlush(_display);
        return true;
    }

    public void Pointer(int x, int y, int buttons)
    {
        XTestFakeMotionEvent(_display, _screen, x, y, 0);
        Buttons(buttons);
        XFlush(_display);
    }

    public bool MovesRelative => false;

    public void PointerRelative(int dx, int dy, int buttons)
    {
        XTestFakeRelativeMotionEvent(_display, dx, dy, 0);
        Buttons(buttons);
        XFlush(_display);
    }

    /// <summary>Presses and releases what changed: left 1, middle 2, right 4, back 128, forward 256.</summary>
    private void Buttons(int buttons)
    {
        ReadOnlySpan<(int Bit, uint Button)> map = [(1, 1), (2, 2), (4, 3), (128, 8), (256, 9)];
        foreach (var (bit, button) in map)
            if (((buttons ^ _buttons) & bit) != 0)
                XTestFakeButtonEvent(_display, button, (buttons & bit) != 0, 0);
        _buttons = buttons;
    }

    /// <summary>X11 scrolls by clicks of buttons 4 to 7, one a notch of 120.</summary>
    public bool Scroll(int dx, int dy)
    {
        _scrollX += dx;
        _scrollY += dy;
        for (; _scrollY <= -120; _scrollY += 120) Click(4);
        for (; _scrollY >= 120; _scrollY -= 120) Click(5);
        for (; _scrollX <= -120; _scrollX += 120) Click(6);
        for (; _scrollX >= 120; _scrollX -= 120) Click(7);
        XFlush(_display);
        return true;

        void Click(uint button)
        {
            XTestFakeButtonEvent(_display, button, true, 0);
            XTestFakeButtonEvent(_display, button, false, 0);
        }
    }

    public bool DrawsCursor { get; set; }

    public DesktopCursor? Cursor(long known)
    {
        if (!_fixes) return null;
        var image = XFixesGetCursorImage(_display);
        if (image == 0) return null;
        try
        {
            int x = Marshal.ReadInt16(image, 0), y = Marshal.ReadInt16(image, 2);
            int width = (ushort)Marshal.ReadInt16(image, 4), height = (ushort)Marshal.ReadInt16(image, 6);
            int hotX = (ushort)Marshal.ReadInt16(image, 8), hotY = (ushort)Marshal.ReadInt16(image, 10);
            var serial = Marshal.ReadInt64(image, 16);
            byte[]? pixels = null;
            if (serial != known)
            {
                // One unsigned long a pixel, ARGB premultiplied in its low 32 bits: little-endian,
                // that is B, G, R, A.
                var source = Marshal.ReadIntPtr(image, 24);
                pixels = new byte[width * height * 4];
                for (var i = 0; i < width * height; i++)
                    BitConverter.TryWriteBytes(pixels.AsSpan(i * 4), (uint)Marshal.ReadInt64(source, i * 8));
            }
            return new DesktopCursor(x, y, true, serial, width, height, hotX, hotY, pixels);
        }
        finally { XFree(image); }
    }

    private DesktopCursor? _painted;

    /// <summary>The pointer blended into the picture, for a viewer that does not draw it.</summary>
    private void PaintCursor(DesktopFrame frame, int left, int top)
    {
        if (Cursor(_painted?.Serial ?? -1) is not { } cursor) return;
        if (cursor.Pixels is null && _painted is not null) cursor = cursor with { Pixels = _painted.Pixels };
        _painted = cursor;
        cursor.PaintInto(frame, left, top);
    }

    public void Locks(bool capsLock, bool numLock, bool scrollLock)
    {
        if (XkbGetIndicatorState(_display, 0x0100 /* XkbUseCoreKbd */, out var state) != 0) return;
        // The named indicators' usual places: Caps Lock, Num Lock, Scroll Lock.
        if (((state & 1) != 0) != capsLock) Tap(0xFFE5);
        if (((state & 2) != 0) != numLock) Tap(0xFF7F);
        if (((state & 4) != 0) != scrollLock) Tap(0xFF14);

        void Tap(uint keysym)
        {
            Key(keysym, true);
            Key(keysym, false);
        }
    }

    /// <summary>Only to a size the screen offers (RandR); false for any other.</summary>
    public bool Resize(int width, int height)
    {
        if (ScreenSize() == (width, height)) return true;
        try
        {
            var config = XRRGetScreenInfo(_display, _root);
            if (config == 0) return false;
            try
            {
                var sizes = XRRConfigSizes(config, out var count);
                for (var i = 0; i < count; i++)
                {
                    var size = sizes + i * 16; // XRRScreenSize: width, height, mwidth, mheight
                    if (Marshal.ReadInt32(size, 0) != width || Marshal.ReadInt32(size, 4) != height) continue;
                    XRRConfigCurrentConfiguration(config, out var rotation);
                    var done = XRRSetScreenConfig(_display, config, _root, i, rotation, 0) == 0;
                    XSync(_display, false);
                    return done;
                }
                return false;
            }
            finally { XRRFreeScreenConfigInfo(config); }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    public void SetClipboard(ClipboardContent content) => _clipboard.Set(content);

    public ClipboardContent? ClipboardContent() => _clipboard.Read();

    public IDesktopAudio? OpenAudio() => LinuxDesktopSources.OpenAudio();

    private void ReadKeyboard()
    {
        XDisplayKeycodes(_display, out _minKeycode, out _maxKeycode);
        var count = _maxKeycode - _minKeycode + 1;
        var map = XGetKeyboardMapping(_display, (byte)_minKeycode, count, out _perKeycode);
        _keysyms = new ulong[count * _perKeycode];
        for (var i = 0; i < _keysyms.Length; i++) _keysyms[i] = (ulong)Marshal.ReadInt64(map, i * 8);
        XFree(map);
    }

    private int Keycode(uint keysym) => KeycodeAndLevel(keysym).Keycode;

    /// <summary>The key for a keysym, and whether it is on the key's shifted level; 0 when no key has it.</summary>
    private (int Keycode, bool Shifted) KeycodeAndLevel(uint keysym)
    {
        // The unshifted level of any key first, so 'a' is not taken for the 'A' of another.
        for (var level = 0; level < Math.Min(2, _perKeycode); level++)
            for (var key = 0; key <= _maxKeycode - _minKeycode; key++)
                if (_keysyms[key * _perKeycode + level] == keysym) return (key + _minKeycode, level == 1);
        return (0, false);
    }

    /// <summary>A keysym no key has is put on a key that has none, as xdotool does; four such keys
    /// take turns.</summary>
    private int Bind(uint keysym)
    {
        var empty = new List<int>();
        for (var key = _maxKeycode - _minKeycode; key >= 0 && empty.Count < 4; key--)
        {
            var none = true;
            for (var level = 0; level < _perKeycode; level++) none &= _keysyms[key * _perKeycode + level] == 0;
            if (none) empty.Add(key + _minKeycode);
        }
        if (empty.Count == 0) return 0;
        var keycode = empty[_spare++ % empty.Count];
        var keysyms = new[] { (nint)keysym, (nint)keysym };
        XChangeKeyboardMapping(_display, keycode, 2, keysyms, 1);
        XSync(_display, false);
        ReadKeyboard();
        return keycode;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _clipboard.Dispose();
        FreeShm();
        XCloseDisplay(_display);
        _display = 0;
    }

    /// <summary>
    /// The CLIPBOARD selection, on a connection and thread of its own: an X11 clipboard is a
    /// conversation with whoever owns it, answered from events.
    /// </summary>
    private sealed class X11Clipboard : IDisposable
    {
        private static readonly TimeSpan Answer = TimeSpan.FromMilliseconds(300);

        private readonly BlockingCollection<Action> _work = [];
        private readonly Thread _thread;
        private readonly string _name;
        private nint _display, _window;
        private ulong _clipboard, _targets, _utf8, _string, _text, _plain, _html, _png, _property, _atom;
        private ClipboardContent? _owned;
        private volatile bool _stopping;

        public X11Clipboard(string display)
        {
            _name = display;
            var started = new TaskCompletionSource();
            _thread = new Thread(() => Run(started)) { IsBackground = true, Name = "X11 clipboard " + display };
            _thread.Start();
            started.Task.GetAwaiter().GetResult();
        }

        private void Run(TaskCompletionSource started)
        {
            try
            {
                _display = Open(_name);
                _window = XCreateSimpleWindow(_display, XDefaultRootWindow(_display), 0, 0, 1, 1, 0, 0, 0);
                _clipboard = Atom("CLIPBOARD");
                _targets = Atom("TARGETS");
                _utf8 = Atom("UTF8_STRING");
                _string = 31; // XA_STRING
                _text = Atom("TEXT");
                _plain = Atom("text/plain;charset=utf-8");
                _html = Atom("text/html");
                _png = Atom("image/png");
                _property = Atom("BELMETRO_CLIPBOARD");
                _atom = 4; // XA_ATOM
                started.SetResult();
            }
            catch (Exception ex) { started.SetException(ex); return; }

            var ev = Marshal.AllocHGlobal(192);
            try
            {
                while (!_stopping)
                {
                    while (XPending(_display) > 0)
                    {
                        XNextEvent(_display, ev);
                        Handle(ev);
                    }
                    if (_work.TryTake(out var work, 10)) work();
                }
            }
            finally
            {
                Marshal.FreeHGlobal(ev);
                XDestroyWindow(_display, _window);
                XCloseDisplay(_display);
            }
        }

        private ulong Atom(string name) => XInternAtom(_display, name, false);

        private T On<T>(Func<T> work)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            _work.Add(() =>
            {
                try { done.SetResult(work()); }
                catch (Exception ex) { done.SetException(ex); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public void Set(ClipboardContent content) => On(() =>
        {
            _owned = content;
            XSetSelectionOwner(_display, _clipboard, _window, 0);
            XFlush(_display);
            return true;
        });

        public ClipboardContent? Read() => On(() =>
        {
            var owner = XGetSelectionOwner(_display, _clipboard);
            if (owner == _window) return _owned;
            if (owner == 0) return null;
            var targets = Convert(_targets) is { } list ? Atoms(list) : [_utf8];
            string? text = null, html = null;
            byte[]? png = null;
            if (targets.Contains(_utf8) && Convert(_utf8) is { } utf8) text = Encoding.UTF8.GetString(utf8);
            else if (targets.Contains(_string) && Convert(_string) is { } latin1) text = Encoding.Latin1.GetString(latin1);
            if (targets.Contains(_html) && Convert(_html) is { } markup) html = Encoding.UTF8.GetString(markup);
            if (targets.Contains(_png)) png = Convert(_png);
            return text is null && html is null && png is null ? null : new ClipboardContent(text, html, png);
        });

        private static List<ulong> Atoms(byte[] list)
        {
            var atoms = new List<ulong>();
            for (var i = 0; i + 8 <= list.Length; i += 8) atoms.Add(BitConverter.ToUInt64(list, i));
            return atoms;
        }

        /// <summary>Asks the owner for the clipboard as <paramref name="target"/> and waits for the
        /// answer; null when none comes or it has none.</summary>
        private byte[]? Convert(ulong target)
        {
            XConvertSelection(_display, _clipboard, target, _property, _window, 0);
            XFlush(_display);
            var ev = Marshal.AllocHGlobal(192);
            try
            {
                var deadline = DateTime.UtcNow + Answer;
                while (DateTime.UtcNow < deadline)
                {
                    if (XPending(_display) == 0) { Thread.Sleep(2); continue; }
                    XNextEvent(_display, ev);
                    if (Marshal.ReadInt32(ev) != 31 /* SelectionNotify */) { Handle(ev); continue; }
                    if ((ulong)Marshal.ReadInt64(ev, 56) == 0) return null; // refused: no property
                    return Property();
                }
                return null;
            }
            finally { Marshal.FreeHGlobal(ev); }
        }

        private byte[]? Property()
        {
            if (XGetWindowProperty(_display, _window, _property, 0, 1 << 24, true, 0, out var type, out var format,
                    out var items, out _, out var data) != 0 || data == 0) return null;
            try
            {
                // 32-bit items are longs in memory.
                var size = format == 32 ? (int)items * 8 : format == 16 ? (int)items * 2 : (int)items;
                var bytes = new byte[size];
                Marshal.Copy(data, bytes, 0, size);
                return type == XInternAtom(_display, "INCR", true) ? null : bytes;
            }
            finally { XFree(data); }
        }

        /// <summary>Answers whoever asks for what this window owns, and notes when it lost it.</summary>
        private void Handle(nint ev)
        {
            var type = Marshal.ReadInt32(ev);
            if (type == 29) { _owned = null; return; } // SelectionClear
            if (type != 30) return;                    // SelectionRequest
            var requestor = Marshal.ReadIntPtr(ev, 40);
            var selection = (ulong)Marshal.ReadInt64(ev, 48);
            var target = (ulong)Marshal.ReadInt64(ev, 56);
            var property = (ulong)Marshal.ReadInt64(ev, 64);
            if (property == 0) property = target;
            var time = Marshal.ReadInt64(ev, 72);
            var content = _owned;
            var answered = true;
            if (content is null) answered = false;
            else if (target == _targets)
            {
                var offered = new List<ulong> { _targets };
                if (content.Text is not null) offered.AddRange([_utf8, _plain, _string, _text]);
                if (content.Html is not null) offered.Add(_html);
                if (content.Png is not null) offered.Add(_png);
                var atoms = offered.Select(a => (long)a).ToArray();
                XChangeProperty(_display, requestor, property, _atom, 32, 0, atoms, atoms.Length);
            }
            else if ((target == _utf8 || target == _plain) && content.Text is { } text) Put(target, Encoding.UTF8.GetBytes(text));
            else if ((target == _string || target == _text) && content.Text is { } latin) Put(_string, Encoding.Latin1.GetBytes(latin));
            else if (target == _html && content.Html is { } html) Put(target, Encoding.UTF8.GetBytes(html));
            else if (target == _png && content.Png is { } png) Put(target, png);
            else answered = false;

            var notify = Marshal.AllocHGlobal(192);
            try
            {
                for (var i = 0; i < 192; i += 8) Marshal.WriteInt64(notify, i, 0);
                Marshal.WriteInt32(notify, 0, 31); // SelectionNotify
                Marshal.WriteInt32(notify, 16, 1); // send_event
                Marshal.WriteIntPtr(notify, 24, _display);
                Marshal.WriteIntPtr(notify, 32, requestor);
                Marshal.WriteInt64(notify, 40, (long)selection);
                Marshal.WriteInt64(notify, 48, (long)target);
                Marshal.WriteInt64(notify, 56, answered ? (long)property : 0);
                Marshal.WriteInt64(notify, 64, time);
                XSendEvent(_display, requestor, false, 0, notify);
                XFlush(_display);
            }
            finally { Marshal.FreeHGlobal(notify); }

            void Put(ulong kind, byte[] bytes) => XChangeProperty(_display, requestor, property, kind, 8, 0, bytes, bytes.Length);
        }

        public void Dispose()
        {
            _stopping = true;
            _thread.Join(TimeSpan.FromSeconds(2));
        }
    }

    // ---- Xlib and its extensions ----

    private const string X11 = "libX11.so.6", Xext = "libXext.so.6", Xtst = "libXtst.so.6", Xfixes = "libXfixes.so.3", Xrandr = "libXrandr.so.2";

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ErrorHandler(nint display, nint error);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void ExitHandler(nint display, nint data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int IOErrorHandler(nint display);

    [DllImport(X11)] private static extern int XInitThreads();
    [DllImport(X11)] private static extern nint XSetErrorHandler(ErrorHandler handler);
    [DllImport(X11)] private static extern void XSetIOErrorExitHandler(nint display, ExitHandler handler, nint data);
    [DllImport(X11)] private static extern nint XSetIOErrorHandler(IOErrorHandler handler);
    [DllImport(X11)] private static extern nint XOpenDisplay([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(X11)] private static extern int XCloseDisplay(nint display);
    [DllImport(X11)] private static extern int XDefaultScreen(nint display);
    [DllImport(X11)] private static extern nint XRootWindow(nint display, int screen);
    [DllImport(X11)] private static extern nint XDefaultRootWindow(nint display);
    [DllImport(X11)] private static extern nint XDefaultVisual(nint display, int screen);
    [DllImport(X11)] private static extern int XDefaultDepth(nint display, int screen);
    [DllImport(X11)] private static extern int XGetGeometry(nint display, nint drawable, out nint root, out int x, out int y, out uint width, out uint height, out uint border, out uint depth);
    [DllImport(X11)] private static extern nint XGetImage(nint display, nint drawable, int x, int y, uint width, uint height, ulong planes, int format);
    [DllImport(X11)] private static extern int XDestroyImage(nint image);
    [DllImport(X11)] private static extern int XFlush(nint display);
    [DllImport(X11)] private static extern int XSync(nint display, [MarshalAs(UnmanagedType.Bool)] bool discard);
    [DllImport(X11)] private static extern int XFree(nint data);
    [DllImport(X11)] private static extern int XDisplayKeycodes(nint display, out int min, out int max);
    [DllImport(X11)] private static extern nint XGetKeyboardMapping(nint display, byte first, int count, out int perKeycode);
    [DllImport(X11)] private static extern int XChangeKeyboardMapping(nint display, int first, int perKeycode, nint[] keysyms, int count);
    [DllImport(X11)] private static extern nint XGetAtomName(nint display, ulong atom);
    [DllImport(X11)] private static extern ulong XInternAtom(nint display, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.Bool)] bool onlyIfExists);
    [DllImport(X11)] private static extern int XkbGetIndicatorState(nint display, uint device, out uint state);
    [DllImport(X11)] private static extern nint XCreateSimpleWindow(nint display, nint parent, int x, int y, uint width, uint height, uint border, ulong borderColour, ulong background);
    [DllImport(X11)] private static extern int XDestroyWindow(nint display, nint window);
    [DllImport(X11)] private static extern int XPending(nint display);
    [DllImport(X11)] private static extern int XNextEvent(nint display, nint ev);
    [DllImport(X11)] private static extern int XSetSelectionOwner(nint display, ulong selection, nint owner, ulong time);
    [DllImport(X11)] private static extern nint XGetSelectionOwner(nint display, ulong selection);
    [DllImport(X11)] private static extern int XConvertSelection(nint display, ulong selection, ulong target, ulong property, nint requestor, ulong time);
    [DllImport(X11)] private static extern int XGetWindowProperty(nint display, nint window, ulong property, long offset, long length, [MarshalAs(UnmanagedType.Bool)] bool delete, ulong type,
        out ulong actualType, out int actualFormat, out ulong items, out ulong bytesAfter, out nint data);
    [DllImport(X11)] private static extern int XChangeProperty(nint display, nint window, ulong property, ulong type, int format, int mode, byte[] data, int count);
    [DllImport(X11)] private static extern int XChangeProperty(nint display, nint window, ulong property, ulong type, int format, int mode, long[] data, int count);
    [DllImport(X11)] private static extern int XSendEvent(nint display, nint window, [MarshalAs(UnmanagedType.Bool)] bool propagate, long mask, nint ev);

    [DllImport(Xext)] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool XShmQueryExtension(nint display);
    [DllImport(Xext)] private static extern nint XShmCreateImage(nint display, nint visual, uint depth, int format, nint data, nint info, uint width, uint height);
    [DllImport(Xext)] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool XShmAttach(nint display, nint info);
    [DllImport(Xext)] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool XShmDetach(nint display, nint info);
    [DllImport(Xext)] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool XShmGetImage(nint display, nint drawable, nint image, int x, int y, ulong planes);

    [DllImport(Xtst)] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool XTestQueryExtension(nint display, out int eventBase, out int errorBase, out int major, out int minor);
    [DllImport(Xtst)] private static extern int XTestFakeKeyEvent(nint display, uint keycode, [MarshalAs(UnmanagedType.Bool)] bool down, ulong delay);
    [DllImport(Xtst)] private static extern int XTestFakeButtonEvent(nint display, uint button, [MarshalAs(UnmanagedType.Bool)] bool down, ulong delay);
    [DllImport(Xtst)] private static extern int XTestFakeMotionEvent(nint display, int screen, int x, int y, ulong delay);
    [DllImport(Xtst)] private static extern int XTestFakeRelativeMotionEvent(nint display, int dx, int dy, ulong delay);

    [DllImport(Xfixes)] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool XFixesQueryExtension(nint display, out int eventBase, out int errorBase);
    [DllImport(Xfixes)] private static extern nint XFixesGetCursorImage(nint display);

    [DllImport(Xrandr)] private static extern nint XRRGetMonitors(nint display, nint window, [MarshalAs(UnmanagedType.Bool)] bool active, out int count);
    [DllImport(Xrandr)] private static extern void XRRFreeMonitors(nint monitors);
    [DllImport(Xrandr)] private static extern nint XRRGetScreenInfo(nint display, nint window);
    [DllImport(Xrandr)] private static extern void XRRFreeScreenConfigInfo(nint config);
    [DllImport(Xrandr)] private static extern nint XRRConfigSizes(nint config, out int count);
    [DllImport(Xrandr)] private static extern ushort XRRConfigCurrentConfiguration(nint config, out ushort rotation);
    [DllImport(Xrandr)] private static extern int XRRSetScreenConfig(nint display, nint config, nint window, int size, ushort rotation, ulong time);

    [DllImport("libc", SetLastError = true)] private static extern int shmget(int key, nuint size, int flags);
    [DllImport("libc", SetLastError = true)] private static extern nint shmat(int id, nint address, int flags);
    [DllImport("libc")] private static extern int shmdt(nint address);
    [DllImport("libc")] private static extern int shmctl(int id, int command, nint buffer);
}
