namespace belmetro.client.Desktop;

/// <summary>One of the server's monitors, as the server names it.</summary>
public sealed record RemoteMonitor(uint Id, int Width, int Height, int ScalePercent, bool Primary, string Name);
