namespace belmetro.client.Desktop;

/// <summary>One of the server's monitors, where it lies in its whole desktop, as the server names it.</summary>
public sealed record RemoteMonitor(uint Id, int X, int Y, int Width, int Height, int ScalePercent, bool Primary, string Name);
