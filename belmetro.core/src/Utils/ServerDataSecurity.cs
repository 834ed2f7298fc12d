namespace belmetro.core.Utils;

public static class ServerDataSecurity
{
    /// <summary>
    /// Shuts others out of the server's data folder (accounts, keys, settings): off Windows, takes
    /// every right from accounts that are neither the owner nor its group. Returns null when done,
    /// otherwise why it could not be.
    /// </summary>
    public static string? Secure(string serverDataFolder)
    {
        if (OperatingSystem.IsWindows())
            return null;
        try
        {
            var mode = File.GetUnixFileMode(serverDataFolder);
            const UnixFileMode others = UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute;
            if ((mode & others) != 0)
                File.SetUnixFileMode(serverDataFolder, mode & ~others);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"{serverDataFolder} could not be closed to other accounts: {ex.Message}";
        }
    }
}
