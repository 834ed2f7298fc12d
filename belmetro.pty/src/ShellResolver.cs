namespace belmetro.pty;

/// <summary>
/// Resolves which shell to start: the configured one if it is really usable, the host's
/// account shell, then the platform's fallbacks — never something that fails later with a
/// cryptic "file not found".
/// </summary>
public static class ShellResolver
{
    /// <summary>
    /// Resolves <paramref name="configured"/> for <paramref name="host"/>'s platform.
    /// </summary>
    public static ShellChoice Resolve(string? configured, IShellHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        return host.IsWindows ? ForWindows(configured, host) : ForUnix(configured, host);
    }

    /// <summary>The environment a terminal's shell session expects regardless of how the host was started.</summary>
    public static IReadOnlyDictionary<string, string?> Environment(IShellHost host)
    {
        // On Windows no terminal variables are added, so the map is empty.
        if (host.IsWindows) return new Dictionary<string, string?>();

        // ShellEnvironment applies this map last, so these two values replace any TERM or
        // COLORTERM set earlier.
        return new Dictionary<string, string?>
        {
            ["TERM"] = "xterm-256color",
            ["COLORTERM"] = "truecolor",
        };
    }

    /// <summary>
    /// The candidates are the configured one, the passwd shell, SHELL, /bin/bash and /bin/sh, in
    /// that order. A candidate must be rooted, must not be a refusing shell and must exist. A bare
    /// configured name such as "zsh" is therefore skipped, not searched on PATH.
    /// </summary>
    private static ShellChoice ForUnix(string? configured, IShellHost host)
    {
        // A service's environment is minimal: SHELL may be unset even on a perfectly normal
        // install, so the account database is asked first.
        string? program = new[] { configured, host.AccountShell(), host.Environment("SHELL"), "/bin/bash", "/bin/sh" }
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c!.Trim())
            .FirstOrDefault(c => Path.IsPathRooted(c) && IsShell(c) && host.FileExists(c))
            ?? throw new FileNotFoundException("No shell found: not even /bin/sh exists");

        // "/usr/bin/zsh" gets the argument zero "-zsh" and no extra arguments.
        return new ShellChoice(program, [], "-" + Path.GetFileName(program));
    }

    /// <summary>
    /// Shells that exist only to refuse a login — reaching one as a terminal's shell is not
    /// something the user asked for and helps nobody.
    /// </summary>
    private static bool IsShell(string path)
    {
        string name = Path.GetFileName(path);
        // The match is on the file name only and is case-sensitive. Both "/sbin/nologin" and
        // "/usr/sbin/nologin" are refused.
        return name is not ("nologin" or "false" or "true");
    }

    private static ShellChoice ForWindows(string? configured, IShellHost host)
    {
        // These defaults are used only when SystemRoot or ProgramFiles is unset.
        string root = host.Environment("SystemRoot") ?? @"C:\Windows";
        string programFiles = host.Environment("ProgramFiles") ?? @"C:\Program Files";

        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(configured)) candidates.Add(configured!.Trim());
        candidates.AddRange([
            WindowsPath(programFiles, "PowerShell", "7", "pwsh.exe"),
            WindowsPath(root, "System32", "WindowsPowerShell", "v1.0", "powershell.exe"),
            WindowsPath(root, "System32", "cmd.exe"),
        ]);

        // Rooted candidates are checked as given. A bare name such as "pwsh.exe" is looked up on
        // PATH, and a name found nowhere yields null, which is skipped.
        string? program = candidates
            .Select(c => IsWindowsRooted(c) ? c : OnPath(c, host))
            .FirstOrDefault(c => c is not null && host.FileExists(c))
            ?? throw new FileNotFoundException("No shell found: not even cmd.exe exists");

        string name = ShellChoice.FileName(program).ToLowerInvariant();
        // The name is lowered first, so "PWSH.EXE" also gets -NoLogo. cmd.exe gets no arguments.
        string[] arguments = name is "pwsh.exe" or "powershell.exe" ? ["-NoLogo"] : [];

        // There is no argument zero to set on Windows.
        return new ShellChoice(program, arguments, null);
    }

    /// <summary>
    /// ("C:\Program Files\", "PowerShell") gives "C:\Program Files\PowerShell". Only trailing
    /// slashes are cut from the first part, so a "\\server" root keeps its leading slashes.
    /// </summary>
    private static string WindowsPath(params string[] parts) =>
        string.Join('\\', parts.Select((part, i) => i == 0 ? part.TrimEnd('\\', '/') : part.Trim('\\', '/')));

    /// <summary>
    /// This accepts "C:\", "C:/" and UNC "\\server\share". A drive-relative "C:cmd.exe" counts as
    /// not rooted.
    /// </summary>
    private static bool IsWindowsRooted(string path) =>
        (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':'
         && (path[2] == '\\' || path[2] == '/'))
        || path.StartsWith(@"\\", StringComparison.Ordinal);

    /// <summary>
    /// PATH is split on ';' and quotes around a folder are stripped. The first folder holding the
    /// file wins.
    /// </summary>
    private static string? OnPath(string name, IShellHost host) =>
        (host.Environment("PATH") ?? string.Empty)
        .Split(';', StringSplitOptions.RemoveEmptyEntries)
        .Select(folder => WindowsPath(folder.Trim('"'), name))
        .FirstOrDefault(host.FileExists);
}
