namespace belmetro.server.Desktop;

/// <summary>
/// A picture of the desktop: <see cref="Width"/> * <see cref="Height"/> pixels of 32-bit BGRX,
/// top row first, rows packed at Width * 4 bytes.
/// </summary>
public sealed class DesktopFrame
{
    public int Width { get; private set; }
    public int Height { get; private set; }
    public byte[] Pixels { get; private set; } = [];

    /// <summary>Makes the frame this size; the pixels are kept only when the size is unchanged.</summary>
    public void Resize(int width, int height)
    {
        if (width == Width && height == Height && Pixels.Length == width * height * 4) return;
        Width = width;
        Height = height;
        Pixels = new byte[width * height * 4];
    }

    /// <summary>Makes <paramref name="other"/> a copy of this frame.</summary>
    public void CopyTo(DesktopFrame other)
    {
        other.Resize(Width, Height);
        Bands.Copy(Pixels, other.Pixels, Width * Height * 4);
    }
}

/// <summary>An area of the desktop in pixels.</summary>
public readonly record struct DesktopRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;

    /// <summary>Whether <paramref name="other"/> lies wholly inside this area.</summary>
    public bool Contains(DesktopRect other) =>
        other.X >= X && other.Y >= Y && other.Right <= Right && other.Bottom <= Bottom;

    /// <summary>The smallest area holding both.</summary>
    public static DesktopRect Union(DesktopRect a, DesktopRect b)
    {
        int x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
        return new DesktopRect(x, y, Math.Max(a.Right, b.Right) - x, Math.Max(a.Bottom, b.Bottom) - y);
    }
}

/// <summary>One of the desktop's monitors, where it lies in the whole desktop.</summary>
public sealed record DesktopMonitor(int Id, DesktopRect Bounds, int ScalePercent, bool Primary, string Name);

/// <summary>
/// The desktop's pointer: where it is, whether it shows, and its shape as premultiplied BGRA with
/// its hot spot. <see cref="Serial"/> changes with the shape; <see cref="Pixels"/> is null when the
/// asker already holds this serial.
/// </summary>
public sealed record DesktopCursor(int X, int Y, bool Visible, long Serial, int Width, int Height, int HotX, int HotY, byte[]? Pixels)
{
    /// <summary>Blends the pointer into <paramref name="frame"/>, a picture whose top left is at
    /// (<paramref name="left"/>, <paramref name="top"/>) of the desktop: for a source that paints it.</summary>
    public void PaintInto(DesktopFrame frame, int left, int top)
    {
        if (Pixels is not { } shape || !Visible) return;
        for (var row = 0; row < Height; row++)
        {
            var y = Y - HotY + row - top;
            if (y < 0 || y >= frame.Height) continue;
            for (var column = 0; column < Width; column++)
            {
                var x = X - HotX + column - left;
                if (x < 0 || x >= frame.Width) continue;
                int from = (row * Width + column) * 4, to = (y * frame.Width + x) * 4, alpha = shape[from + 3];
                // Premultiplied: the shape's colour plus what it leaves of the picture.
                for (var c = 0; c < 3; c++)
                    frame.Pixels[to + c] = (byte)Math.Min(255, shape[from + c] + frame.Pixels[to + c] * (255 - alpha) / 255);
            }
        }
    }
}
