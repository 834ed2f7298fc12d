namespace belmetro.server.Desktop.Linux;

/// <summary>Keys by position: a PC set-1 scancode (0xE0 in the high byte for the extended keys) as
/// the Linux input code of the same key, which X11's evdev keycodes and Mutter both take.</summary>
internal static class EvdevKeys
{
    /// <summary>The input code, or 0 for a scancode without one.</summary>
    public static int FromScancode(ushort scancode)
    {
        if ((scancode & 0xFF00) == 0xE000)
            return (scancode & 0xFF) switch
            {
                0x1C => 96,  // keypad Enter
                0x1D => 97,  // right Ctrl
                0x35 => 98,  // keypad /
                0x37 => 99,  // Print Screen
                0x38 => 100, // right Alt
                0x47 => 102, // Home
                0x48 => 103, // Up
                0x49 => 104, // Page Up
                0x4B => 105, // Left
                0x4D => 106, // Right
                0x4F => 107, // End
                0x50 => 108, // Down
                0x51 => 109, // Page Down
                0x52 => 110, // Insert
                0x53 => 111, // Delete
                0x5B => 125, // left Windows
                0x5C => 126, // right Windows
                0x5D => 127, // Menu
                _ => 0,
            };
        // Set 1 up to F12 numbers the keys as the input codes do (Esc 1, A 30, F12 88).
        return scancode is > 0 and <= 0x58 ? scancode : 0;
    }
}
