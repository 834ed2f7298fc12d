using System.Runtime.Versioning;
using belmetro.core.Desktop;

namespace belmetro.server.Desktop.Linux;

/// <summary>
/// GNOME on Wayland, where no program may read the screen or send input on its own: Mutter's
/// RemoteDesktop session takes the keys and the pointer, and the ScreenCast session linked to it
/// sends the picture (with the pointer as metadata) over PipeWire.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class GnomeDesktopSource : IDesktopSource
{
    private const string RemoteDesktop = "org.gnome.Mutter.RemoteDesktop";
    private const string ScreenCast = "org.gnome.Mutter.ScreenCast";
    private static readonly TimeSpan StreamWait = TimeSpan.FromSeconds(10);

    private readonly DBusConnection _bus;
    private readonly string _session;
    private readonly string _stream;
    private readonly PipeWireVideoStream _video;
    private readonly bool _bundled;
    private int _buttons;
    private int _scrollX, _scrollY;
    private bool _disposed;

    /// <param name="bundled">True for a monitor of the session's own (Mutter's virtual monitor, as
    /// a headless login has), whose size follows <see cref="Resize"/>; false for the machine's own
    /// monitors, the primary one recorded.</param>
    /// <exception cref="DBusException">Mutter refused a session, e.g. at the login screen.</exception>
    public GnomeDesktopSource(bool bundled)
    {
        _bundled = bundled;
        _bus = DBusConnection.Session();
        try
        {
            _session = (string)_bus.Call(RemoteDesktop, "/org/gnome/Mutter/RemoteDesktop", RemoteDesktop, "CreateSession", "")[0];
            var id = (string)_bus.GetProperty(RemoteDesktop, _session, RemoteDesktop + ".Session", "SessionId");
            var cast = (string)_bus.Call(ScreenCast, "/org/gnome/Mutter/ScreenCast", ScreenCast, "CreateSession", "a{sv}",
                new Dictionary<string, object> { ["remote-desktop-session-id"] = id })[0];
            // The pointer comes as metadata (cursor-mode 2), so it is drawn by whoever wants it drawn.
            var properties = new Dictionary<string, object> { ["cursor-mode"] = 2u };
            _stream = bundled
                ? (string)_bus.Call(ScreenCast, cast, ScreenCast + ".Session", "RecordVirtual", "a{sv}", properties)[0]
                : (string)_bus.Call(ScreenCast, cast, ScreenCast + ".Session", "RecordMonitor", "sa{sv}", "", properties)[0];
            _bus.Call("org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus", "AddMatch", "s",
                $"type='signal',interface='{ScreenCast}.Stream',member='PipeWireStreamAdded',path='{_stream}'");
            _bus.Call(RemoteDesktop, _session, RemoteDesktop + ".Session", "Start", "");
            var added = _bus.WaitForSignal(_stream, ScreenCast + ".Stream", "PipeWireStreamAdded", StreamWait)
                        ?? throw new TimeoutException("GNOME did not start the screen cast");
            _video = new PipeWireVideoStream((uint)added[0], "BelmeTro desktop");
        }
        catch
        {
            Stop();
            _bus.Dispose();
            throw;
        }
    }

    public string Name => _bundled ? "GNOME on Wayland (a monitor of its own)" : "GNOME on Wayland";

    public long FrameVersion => _video.Version;

    public event Action FrameArrived
    {
        add => _video.FrameArrived += value;
        remove => _video.FrameArrived -= value;
    }

    public bool Capture(DesktopFrame into)
    {
        if (_video.Error is { } error) throw new IOException(error);
        if (!_video.CopyLatest(into)) return false;
        if (DrawsCursor && Cursor(-1) is { } cursor) cursor.PaintInto(into, 0, 0);
        return true;
    }

    // The stream is the whole monitor; the host cuts areas itself.
    public bool CaptureArea(DesktopFrame into, DesktopRect area) => false;

    public string? DropFolder => DesktopFolders.Drop;

    public IReadOnlyList<DesktopMonitor> Monitors
    {
        get
        {
            if (!_bundled)
            {
                try
                {
                    if (MutterMonitors.Read(_bus) is { Count: > 0 } monitors) return monitors;
                }
                catch (Exception ex) when (ex is DBusException or IOException or TimeoutException or InvalidCastException) { }
            }
            var frame = new DesktopFrame();
            _video.CopyLatest(frame);
            return [new DesktopMonitor(0, new DesktopRect(0, 0, frame.Width, frame.Height), 100, true, Name)];
        }
    }

    public void Key(uint keysym, bool down) =>
        Notify("NotifyKeyboardKeysym", "ub", keysym, down);

    public bool KeyScancode(ushort scancode, bool down)
    {
        var code = EvdevKeys.FromScancode(scancode);
        if (code == 0) return false;
        Notify("NotifyKeyboardKeycode", "ub", (uint)code, down);
        return true;
    }

    public void Pointer(int x, int y, int buttons)
    {
        Notify("NotifyPointerMotionAbsolute", "sdd", _stream, (double)x, (double)y);
        Buttons(buttons);
    }

    public bool MovesRelative => false;

    public void PointerRelative(int dx, int dy, int buttons)
    {
        Notify("NotifyPointerMotionRelative", "dd", (double)dx, (double)dy);
        Buttons(buttons);
    }

    /// <summary>The buttons that changed, as Linux input codes: BTN_LEFT, BTN_MIDDLE, BTN_RIGHT,
    /// BTN_SIDE, BTN_EXTRA.</summary>
    private void Buttons(int buttons)
    {
        ReadOnlySpan<(int Bit, int Code)> map = [(1, 0x110), (2, 0x112), (4, 0x111), (128, 0x113), (256, 0x114)];
        foreach (var (bit, code) in map)
            if (((buttons ^ _buttons) & bit) != 0)
                Notify("NotifyPointerButton", "ib", code, (buttons & bit) != 0);
        _buttons = buttons;
    }

    /// <summary>Whole notches, 120 each; axis 0 is vertical, 1 horizontal.</summary>
    public bool Scroll(int dx, int dy)
    {
        _scrollX += dx;
        _scrollY += dy;
        if (_scrollY / 120 is var down and not 0) { Notify("NotifyPointerAxisDiscrete", "ui", 0u, down); _scrollY -= down * 120; }
        if (_scrollX / 120 is var right and not 0) { Notify("NotifyPointerAxisDiscrete", "ui", 1u, right); _scrollX -= right * 120; }
        return true;
    }

    public bool DrawsCursor { get; set; }

    public DesktopCursor? Cursor(long known) =>
        _video.Cursor(known) is { } c ? new DesktopCursor(c.X, c.Y, c.Visible, c.Serial, c.Width, c.Height, c.HotX, c.HotY, c.Pixels) : null;

    // Mutter says nothing of the lock keys' state, so there is nothing to match.
    public void Locks(bool capsLock, bool numLock, bool scrollLock) { }

    /// <summary>Only a monitor of the session's own takes another size: the stream is asked for it
    /// and Mutter sizes the monitor to match.</summary>
    public bool Resize(int width, int height)
    {
        if (!_bundled) return false;
        _video.Renegotiate(width, height);
        return true;
    }

    // GNOME's clipboard is handed over as file descriptors, which this connection does not carry.
    public void SetClipboard(ClipboardContent content) { }

    public ClipboardContent? ClipboardContent() => null;

    public IDesktopAudio? OpenAudio() => LinuxDesktopSources.OpenAudio();

    private void Notify(string method, string signature, params object[] args)
    {
        try { _bus.Call(RemoteDesktop, _session, RemoteDesktop + ".Session", method, signature, args); }
        // Input that does not land is lost, as it would be on a busy link; the picture goes on.
        catch (DBusException) { }
    }

    private void Stop()
    {
        if (_session is null) return;
        try { _bus.Call(RemoteDesktop, _session, RemoteDesktop + ".Session", "Stop", ""); }
        catch (Exception ex) when (ex is DBusException or IOException or TimeoutException) { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _video.Dispose();
        Stop();
        _bus.Dispose();
    }
}
