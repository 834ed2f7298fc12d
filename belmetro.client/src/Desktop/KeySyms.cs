namespace belmetro.client.Desktop;

/// <summary>X11 keysyms, the names the desktop channel gives keys by what they type.</summary>
public static class KeySyms
{
    /// <summary>
    /// The keysym of a character: Latin-1 is its own code (so 'a' is 0x61), the control characters
    /// are their keys (Return, Tab, BackSpace, Escape, Delete), and the rest of Unicode is
    /// 0x01000000 plus its code point.
    /// </summary>
    public static uint ForChar(int codepoint) => codepoint switch
    {
        '\r' or '\n' => 0xFF0D,
        '\t' => 0xFF09,
        '\b' => 0xFF08,
        0x1B => 0xFF1B,
        0x7F => 0xFFFF,
        >= 0x20 and <= 0x7E or >= 0xA0 and <= 0xFF => (uint)codepoint,
        _ => 0x0100_0000u | (uint)codepoint,
    };
}
