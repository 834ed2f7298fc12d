namespace belmetro.client.RemoteDesktop;

/// <summary>
/// A key as a remote desktop takes it: the X11 keysym of what it types, and where it is on the
/// keyboard - its PC set-1 scancode, with <paramref name="Extended"/> for the keys behind the 0xE0
/// prefix. <paramref name="AltGraph"/> says the symbol came from AltGr (Ctrl+Alt).
/// </summary>
public readonly record struct RemoteKey(uint KeySym, ushort Scancode, bool Extended, bool AltGraph);
