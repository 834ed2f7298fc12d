using belmetro.core.Desktop;

namespace belmetro.server.Desktop;

/// <summary>
/// One desktop as a backend shows it: its picture, its input, its pointer, its clipboard and its
/// sound. <see cref="DesktopHost"/> shares one among any number of viewers and calls it from one
/// thread at a time.
/// </summary>
public interface IDesktopSource : IDisposable
{
    /// <summary>What the desktop is, for the viewer's title and the log.</summary>
    string Name { get; }

    /// <summary>How many frames the source has delivered; below zero for a source that is read on
    /// demand and counts nothing (then <see cref="FrameArrived"/> is never raised).</summary>
    long FrameVersion { get; }

    /// <summary>Raised when a versioned source has a new frame.</summary>
    event Action FrameArrived;

    /// <summary>The whole screen into <paramref name="into"/>; false when there is no picture.</summary>
    bool Capture(DesktopFrame into);

    /// <summary>Only <paramref name="area"/> into <paramref name="into"/>; false when the source
    /// cannot cut an area, and the whole screen is taken instead.</summary>
    bool CaptureArea(DesktopFrame into, DesktopRect area);

    /// <summary>Where files dropped by a viewer land, or null when they cannot.</summary>
    string? DropFolder { get; }

    IReadOnlyList<DesktopMonitor> Monitors { get; }

    /// <summary>A key by its X11 keysym.</summary>
    void Key(uint keysym, bool down);

    /// <summary>The pointer at a place in the frame, with the buttons held (left 1, middle 2,
    /// right 4, extra buttons 128 and 256).</summary>
    void Pointer(int x, int y, int buttons);

    /// <summary>A key by where it is: a PC set-1 scancode, 0xE0 in the high byte for the extended
    /// keys. False when the source cannot take keys by position.</summary>
    bool KeyScancode(ushort scancode, bool down);

    /// <summary>Whether the pointer can only be moved by relative motion.</summary>
    bool MovesRelative { get; }

    void PointerRelative(int dx, int dy, int buttons);

    /// <summary>Scrolls by 120 a notch; false when the source has no smooth or discrete scroll.</summary>
    bool Scroll(int dx, int dy);

    /// <summary>Whether the pointer is painted into the frames.</summary>
    bool DrawsCursor { get; set; }

    /// <summary>The pointer now, or null when unknown; its pixels are left out when its serial is
    /// <paramref name="known"/>.</summary>
    DesktopCursor? Cursor(long known);

    void Locks(bool capsLock, bool numLock, bool scrollLock);

    /// <summary>Asks the desktop for this size; false when it cannot change.</summary>
    bool Resize(int width, int height);

    void SetClipboard(ClipboardContent content);

    /// <summary>What the desktop's clipboard holds now, or null when it cannot be read.</summary>
    ClipboardContent? ClipboardContent();

    /// <summary>The desktop's sound, or null when it has none.</summary>
    IDesktopAudio? OpenAudio();
}

/// <summary>A desktop's sound: S16LE frames as they are captured.</summary>
public interface IDesktopAudio : IDisposable
{
    /// <summary>Raised with the samples, the channel count and the rate.</summary>
    event Action<byte[], int, int>? Captured;

    /// <summary>How long the machine's own output takes to play what is captured, in ms.</summary>
    double OutputDelayMs { get; }
}
