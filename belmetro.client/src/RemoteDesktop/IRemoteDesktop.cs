using System;
using System.Threading.Tasks;

namespace belmetro.client.RemoteDesktop;

/// <summary>A remote desktop session</summary>
public interface IRemoteDesktop : IDisposable
{
    /// <remarks>The framebuffer's width and height, the name the server gave, and the
    /// framebuffer itself - Width * Height pixels of 32 bit BGRA values</remarks>
    int Width { get; }
    /// <summary>
    /// Each pixel is 4 bytes, so a row is Width * 4 bytes and Pixels holds Width * Height * 4
    /// bytes.
    /// </summary>
    int Height { get; }
    string Name { get; }

    /// <remarks>Locked with FrameLock - RunAsync draws into it while the UI reads from it</remarks>
    byte[] Pixels { get; }
    /// <summary>
    /// Hold this while reading Pixels, because RunAsync writes to it under the same lock and an
    /// unlocked read can see a half drawn rectangle.
    /// </summary>
    object FrameLock { get; }

    long BytesReceived { get; }

    /// <summary>Raised for each rectangle drawn</summary>
    event Action<int, int, int, int>? Updated;

    /// <summary>Raised when the framebuffer changed size</summary>
    event Action? Resized;

    /// <summary>Raised when the server sent clipboard text</summary>
    event Action<string>? ClipboardReceived;

    /// <summary>Raised when the remote cursor changed</summary>
    event Action<RemoteCursor?>? CursorChanged;

    /// <summary>Raised once, when the session ended</summary>
    event Action<string?>? Ended;

    /// <summary>Runs the conversation until the server closes it or Dispose</summary>
    Task RunAsync();

    /// <summary>A pointer message</summary>
    /// <param name="x">Framebuffer coordinates</param>
    /// <param name="buttons">The buttons currently pressed</param>
    void Pointer(int x, int y, int buttons);

    /// <summary>Wheel, one click</summary>
    void Wheel(int x, int y, bool up);

    /// <summary>A key event</summary>
    void Key(RemoteKey key, bool down);

    /// <summary>Presses whatever of the lock keys differs from the desired state</summary>
    void SyncLocks(bool capsLock, bool numLock, bool scrollLock);

    /// <summary>Sends text to the server's clipboard</summary>
    void Clipboard(string text);
}
