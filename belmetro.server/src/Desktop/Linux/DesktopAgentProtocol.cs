using System.Text;

namespace belmetro.server.Desktop.Linux;

/// <summary>
/// The seam between two halves that share a user's desktop but not its process
/// space: the daemon, and the per-user agent it starts inside their session
/// (<c>desktop-agent</c>). The agent stays small and linear, so the driving stays in
/// the server and the agent just executes and reports what it found.
/// <para>
/// Versioned up front: a daemon that restarts behind agents launched by an older
/// one has to learn the conversation changed.
/// </para>
/// </summary>
public static class DesktopAgentProtocol
{
    /// <summary>
    /// Sent first on each connection so a daemon and an agent started by a different daemon can
    /// tell the conversation changed.
    /// </summary>
    public const string Hello = "BELMETRO-DESKTOP 1";

    /// <summary>
    /// launchd identity of the agent on a Mac.
    /// </summary>
    public const string MacAgentLabel = "com.belmetro.desktop-agent";

    // How the Mac half reaches the daemon.
    public const string MacSocketFolder = "/var/run/belmetro";

    public static string SocketPath()
    {
        // A non-empty override wins over every platform rule; an empty value is ignored.
        var overridden = Environment.GetEnvironmentVariable("BELMETRO_DESKTOP_SOCKET");
        if (overridden is { Length: > 0 }) return overridden;

        // On a Mac an unprivileged process without the socket folder falls back to /tmp
        if (OperatingSystem.IsMacOS())
        {
            // A privileged process keeps the folder path even if the folder is missing.
            if (!Environment.IsPrivilegedProcess && !Directory.Exists(MacSocketFolder))
                return "/tmp/belmetro-desktop.sock";
            return Path.Combine(MacSocketFolder, "desktop.sock");
        }

        // systemd's RuntimeDirectory
        var runtime = Environment.GetEnvironmentVariable("RUNTIME_DIRECTORY");
        if (runtime is { Length: > 0 })
            return Path.Combine(runtime.Split(':')[0], "desktop.sock");

        if (Directory.Exists("/run/belmetro"))
            return "/run/belmetro/desktop.sock";

        return Path.Combine(Path.GetTempPath(), "belmetro-desktop.sock");
    }

    // Custom framing: one message per line, which also means one per connection
    internal static async Task<string?> ReadLineAsync(Stream stream, CancellationToken cancellationToken)
    {
        var line = new StringBuilder();
        var one = new byte[1];
        // Caps a line at 512 bytes: reaching the cap without a newline throws rather than keep
        // buffering.
        while (line.Length < 512)
        {
            // End of stream ends the line: a final line without a newline is still returned, and
            // only an empty read yields null.
            if (await stream.ReadAsync(one.AsMemory(), cancellationToken).ConfigureAwait(false) == 0)
                return line.Length == 0 ? null : line.ToString();
            if (one[0] == '\n') return line.ToString();
            // Each byte becomes one char, so only single-byte text survives the round trip; the
            // writer sends ASCII to match.
            line.Append((char)one[0]);
        }
        throw new IOException("A line too long for the desktop agent protocol");
    }

    internal static Task WriteLineAsync(Stream stream, string line, CancellationToken cancellationToken) =>
        stream.WriteAsync(Encoding.ASCII.GetBytes(line + "\n"), cancellationToken).AsTask();
}
