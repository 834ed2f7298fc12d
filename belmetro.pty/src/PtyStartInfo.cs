using System.Collections.Generic;

namespace belmetro.pty;

/// <summary>
/// Everything needed to start a process inside a pseudo-terminal.
/// </summary>
/// <remarks>
/// Parameters whose meaning only makes sense on one platform (<see cref="Argv0"/> is Unix's
/// argument zero, the memory limits are per-process POSIX rlimits) are simply ignored on the
/// platforms that do not have them.
/// </remarks>
public sealed class PtyStartInfo
{
    /// <summary>The executable to start.</summary>
    public required string Program { get; init; }

    /// <summary>
    /// Unix only: the process name handed to exec. A login shell gets a `-` prefix here
    /// (conventionally its base name), which makes it source the user's login startup files.
    /// Ignored on Windows.
    /// </summary>
    public string? Argv0 { get; init; }

    /// <summary>Command-line arguments, in order, not including the program itself.</summary>
    public IReadOnlyList<string> Arguments { get; init; } = [];

    /// <summary>The directory the shell starts in.</summary>
    public required string WorkingDirectory { get; init; }

    /// <summary>
    /// Variables applied on top of the inherited environment. A <c>null</c> value removes the
    /// variable. Keys are treated exactly as the platform treats them: Windows folds their case.
    /// </summary>
    public IReadOnlyDictionary<string, string?> Environment { get; init; } =
        new Dictionary<string, string?>();

    /// <summary>
    /// When <c>false</c> the process starts with no inherited environment at all and only
    /// <see cref="Environment"/>.
    /// </summary>
    public bool InheritEnvironment { get; init; } = true;

    /// <summary>Initial terminal width in columns.</summary>
    public int Cols { get; init; } = 80;

    /// <summary>Initial terminal height in rows.</summary>
    public int Rows { get; init; } = 24;

    /// <summary>
    /// Cap on forks/threads inside the process, as a local account quota. Unix only; a value
    /// of zero leaves the limit untouched. Not a sandbox.
    /// </summary>
    public int MaxProcesses { get; init; }

    /// <summary>Cap on address space, in bytes. Unix only; zero leaves the limit untouched.</summary>
    public long MaxMemoryBytes { get; init; }
}
