namespace belmetro.core.Utils;

/// <summary>
/// The folders the programs keep their files in: <see cref="LocalData"/> for the user's own
/// (client and admin tool), <see cref="ServerData"/> for the server's.
/// </summary>
public static class AppPaths
{
    private const string Name = "BelmeTro";

    /// <summary>This user's own data folder.</summary>
    public static string LocalData =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), Name);

    /// <summary>The folder of the server installed as a service on this machine.</summary>
    public static string SystemServerData =>
        OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify), Name)
            : OperatingSystem.IsMacOS()
                ? "/Library/Application Support/" + Name
                : "/var/lib/belmetro";

    /// <summary>
    /// The server's data folder: the one given by <c>BELMETRO_SERVER_DATA</c> (<c>--data-dir</c>), else
    /// systemd's <c>STATE_DIRECTORY</c>, else the service's folder when privileged, else one in the
    /// user's own data.
    /// </summary>
    public static string ServerData
    {
        get
        {
            string? given = Environment.GetEnvironmentVariable("BELMETRO_SERVER_DATA");
            if (!string.IsNullOrEmpty(given))
                return Path.GetFullPath(given);
            // systemd lists one folder per StateDirectory= entry, separated by colons.
            string? state = Environment.GetEnvironmentVariable("STATE_DIRECTORY");
            if (!string.IsNullOrEmpty(state))
                return Path.GetFullPath(state.Split(':')[0]);
            return Environment.IsPrivilegedProcess ? SystemServerData : Path.Combine(LocalData, "Server");
        }
    }

    public static string InServerData(string name) => Path.Combine(ServerData, name);

    public static string InLocalData(string name) => Path.Combine(LocalData, name);

    /// <summary>The server's data folder, created when missing.</summary>
    public static string EnsureServerData()
    {
        string folder = ServerData;
        Directory.CreateDirectory(folder);
        return folder;
    }
}

public static class ApplicationInfo
{
    /// <summary>Where the server keeps its settings; the same folder as <see cref="AppPaths.ServerData"/>.</summary>
    public static string LocalApplicationData => AppPaths.ServerData;
}
