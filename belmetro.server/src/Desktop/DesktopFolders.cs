namespace belmetro.server.Desktop;

/// <summary>Where a desktop's user keeps things.</summary>
internal static class DesktopFolders
{
    /// <summary>Where files a viewer drops on the desktop land: the desktop folder, or the home
    /// folder when there is none; null without either.</summary>
    public static string? Drop
    {
        get
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (desktop.Length > 0 && Directory.Exists(desktop)) return desktop;
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return home.Length > 0 && Directory.Exists(home) ? home : null;
        }
    }
}
