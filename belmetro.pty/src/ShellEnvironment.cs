using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace belmetro.pty;

/// <summary>
/// Builds the environment a shell is started with.
/// </summary>
/// <remarks>
/// It is not the inherited environment. On Unix only the locale, time zone, temporary
/// directory and <c>PATH</c> are passed through; the account identity (<c>USER</c>,
/// <c>LOGNAME</c>, <c>HOME</c>) and <c>SHELL</c> are set from the account, and the terminal
/// variables are added. A login shell re-sources the profile chain, so the rest still comes
/// from the account's own files. On Windows the account's own environment block is used.
/// </remarks>
public static class ShellEnvironment
{
    /// <summary>The environment for <paramref name="host"/>'s account, started as <paramref name="shell"/> would run.</summary>
    public static IReadOnlyDictionary<string, string?> For(ShellChoice shell, IShellHost host)
    {
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(host);

        return host.IsWindows ? ForWindows() : ForUnix(shell, host);
    }

    /// <summary>
    /// These are the only host variables copied on Unix, along with every LC_* name. Every other
    /// variable of the host process is dropped.
    /// </summary>
    private static readonly string[] UnixPassthrough =
        ["PATH", "LANG", "LANGUAGE", "TZ", "TMPDIR"];

    private static bool KeptOnUnix(string name) =>
        Array.IndexOf(UnixPassthrough, name) >= 0
        || name.StartsWith("LC_", StringComparison.Ordinal);

    private static IReadOnlyDictionary<string, string?> ForUnix(ShellChoice shell, IShellHost host)
    {
        // Unix variable names are case-sensitive, so "Path" and "PATH" stay separate entries here.
        var result = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            if (entry.Key is string name && KeptOnUnix(name)) result[name] = entry.Value as string;
        }

        (string? account, string? home) = host is SystemShellHost system ? system.Account() : (null, null);
        // Only SystemShellHost is asked about the account database. Any other host falls back to
        // its USER, then to "unknown".
        string user = account ?? host.Environment("USER") ?? "unknown";
        result["USER"] = user;
        result["LOGNAME"] = user;
        // The fallback "/" means HOME is always set, even when both the passwd entry and the host
        // lack one.
        result["HOME"] = home ?? host.Environment("HOME") ?? "/";
        result["SHELL"] = shell.Program;

        // These defaults apply only when the host had no value, so a host-supplied PATH or LANG
        // always wins.
        if (!result.ContainsKey("PATH"))
            result["PATH"] = "/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin";
        if (!result.ContainsKey("LANG"))
            result["LANG"] = "C.UTF-8";

        // The terminal variables are applied last, so they override anything set above.
        foreach (KeyValuePair<string, string?> kv in ShellResolver.Environment(host))
            result[kv.Key] = kv.Value;
        return result;
    }

    private static IReadOnlyDictionary<string, string?> ForWindows()
    {
        // The comparer folds case as Windows does. A later name that differs only in case
        // overwrites the earlier entry.
        var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // If a host reports Windows while the process is not on Windows, the result is empty and
        // no Windows API is called.
        if (!OperatingSystem.IsWindows()) return result;

        IntPtr token;
        // CreateEnvironmentBlock needs a token opened for impersonate and duplicate as well as
        // query.
        if (!Native.OpenProcessToken(Native.GetCurrentProcess(),
                Native.TOKEN_QUERY | Native.TOKEN_IMPERSONATE | Native.TOKEN_DUPLICATE, out token))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "OpenProcessToken");
        try
        {
            IntPtr block;
            // With inherit false, the block is built from the account's profile alone, not merged
            // with this process's environment.
            if (!Native.CreateEnvironmentBlock(out block, token, false))
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "CreateEnvironmentBlock");
            try
            {
                IntPtr entry = block;
                while (true)
                {
                    // The block is a run of null-terminated UTF-16 strings and ends with an empty
                    // one. That empty string stops the loop.
                    string? pair = Marshal.PtrToStringUni(entry);
                    if (string.IsNullOrEmpty(pair)) break;
                    int equals = pair.IndexOf('=', 1); // A leading '=' is a drive-cwd pseudo-variable.
                    // Strings with no '=' after the first character are skipped. "Path=C:\W" gives
                    // the key "Path" and the value "C:\W".
                    if (equals > 0) result[pair[..equals]] = pair[(equals + 1)..];
                    // Each step moves past the characters and their terminator, two bytes each.
                    // "A=1" advances 8 bytes.
                    entry += (pair.Length + 1) * 2;
                }
            }
            finally
            {
                // The block is freed even if parsing throws. Entries already taken were copied
                // into managed strings.
                Native.DestroyEnvironmentBlock(block);
            }
        }
        finally
        {
            Native.CloseHandle(token);
        }

        return result;
    }

    private static class Native
    {
        public const uint TOKEN_DUPLICATE = 0x0002;
        public const uint TOKEN_IMPERSONATE = 0x0004;
        public const uint TOKEN_QUERY = 0x0008;

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("userenv.dll", SetLastError = true)]
        public static extern bool CreateEnvironmentBlock(
            out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        public static extern bool DestroyEnvironmentBlock(IntPtr environment);
    }
}
