namespace belmetro.client.Rdp.Wire;

/// <summary>One of the client's screens in desktop coordinates; right and bottom are exclusive
/// (a 1920 x 1080 screen at 0,0 is 0, 0, 1920, 1080).</summary>
public readonly record struct MonitorDef(int Left, int Top, int Right, int Bottom, bool Primary);
