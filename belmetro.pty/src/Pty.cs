namespace belmetro.pty;

/// <summary>Entry point of the pseudo-terminal library.</summary>
public static class Pty
{
    /// <summary>
    /// Starts <paramref name="info"/>'s program attached to a new pseudo-terminal by the
    /// current operating system's native mechanism (ConPTY on Windows, openpty on POSIX).
    /// </summary>
    /// <exception cref="PlatformNotSupportedException">
    /// The operating system has neither ConPTY nor openpty.
    /// </exception>
    public static IPty Start(PtyStartInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        // Zero or negative sizes are rejected here for every platform, so neither backend has to
        // check the initial window itself.
        if (info.Cols <= 0 || info.Rows <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(info),
                "The window needs at least one column and one row");

        if (OperatingSystem.IsWindows()) return WindowsPty.Start(info);
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()) return UnixPty.Start(info);

        // Any other system ends up here, such as FreeBSD, because UnixPty is marked only for Linux
        // and macOS.
        throw new PlatformNotSupportedException(
            "Pseudo-terminals are supported on Windows, Linux and macOS");
    }
}
