/*
 * Holds a shell program path, its arguments and an optional argv0, and derives the program's bare
 * file name.
 */
using System.Collections.Generic;

namespace belmetro.pty;

public sealed record ShellChoice(string Program, IReadOnlyList<string> Arguments, string? Argv0)
{
    public string Name => FileName(Program);

    /// <summary>
    /// Takes the text after the last '/' or '\\', so "/bin/bash" gives "bash"; with no separator,
    /// -1 + 1 = 0 keeps the whole path.
    /// </summary>
    internal static string FileName(string path) =>
        path[(path.LastIndexOfAny(new[] { '/', '\\' }) + 1)..];
}
