namespace belmetro.client.RemoteDesktop;

/// <summary>
/// A remote desktop's pointer shape: <see cref="Width"/> * <see cref="Height"/> pixels of
/// premultiplied BGRA, packed rows, with the hot spot the pointer's position means. A zero-sized
/// shape stands for the local system's own pointer.
/// </summary>
public sealed record RemoteCursor(int Width, int Height, int HotX, int HotY, byte[] Pixels)
{
    /// <summary>The ordinary arrow, for a desktop that names it rather than sending it: white,
    /// outlined in black, its tip the hot spot.</summary>
    public static RemoteCursor DefaultArrow { get; } = Draw(
    [
        "X           ",
        "XX          ",
        "X.X         ",
        "X..X        ",
        "X...X       ",
        "X....X      ",
        "X.....X     ",
        "X......X    ",
        "X.......X   ",
        "X........X  ",
        "X.........X ",
        "X......XXXXX",
        "X...X..X    ",
        "X..XX..X    ",
        "X.X  X..X   ",
        "XX   X..X   ",
        "X     X..X  ",
        "      X..X  ",
        "       XX   ",
    ]);

    /// <summary>A shape from rows of 'X' (black), '.' (white) and ' ' (clear).</summary>
    private static RemoteCursor Draw(string[] rows)
    {
        int width = rows[0].Length, height = rows.Length;
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                if (rows[y][x] == ' ') continue;
                var at = (y * width + x) * 4;
                var shade = rows[y][x] == '.' ? (byte)255 : (byte)0;
                pixels[at] = pixels[at + 1] = pixels[at + 2] = shade;
                pixels[at + 3] = 255;
            }
        return new RemoteCursor(width, height, 0, 0, pixels);
    }
}
