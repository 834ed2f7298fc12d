namespace belmetro.pty;

/// <summary>
/// What shell choice and environment ask of the machine they run on.
/// </summary>
public interface IShellHost
{
    /// <summary>Whether the host is Windows rather than a POSIX system.</summary>
    bool IsWindows { get; }

    /// <summary>The host's value of an environment variable, or <c>null</c> when it is unset.</summary>
    string? Environment(string name);

    /// <summary>Whether a file exists at <paramref name="path"/>.</summary>
    bool FileExists(string path);

    /// <summary>The account's name and home folder from the account database, when known.</summary>
    (string? UserName, string? Home) Account();

    /// <summary>The account's login shell from the account database, when known.</summary>
    string? AccountShell();
}
