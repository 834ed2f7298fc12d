namespace belmetro.server.Desktop;

/// <summary>X11 keysyms, the names viewers give keys by.</summary>
internal static class Keysyms
{
    /// <summary>The text a keysym types: Latin-1 as itself, Unicode keysyms (0x01000000 + code
    /// point) as their code point; null for a key that is not a character.</summary>
    public static string? Character(uint keysym) =>
        keysym is >= 0x20 and <= 0xFF ? ((char)keysym).ToString()
        : (keysym & 0xFF000000) == 0x01000000 ? char.ConvertFromUtf32((int)(keysym & 0xFFFFFF))
        : null;
}
