using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using belmetro.server.Desktop.Mac;

namespace belmetro.server.Desktop.Linux;

// The desktop agent: offers this person's desktop to the BelmeTro server. It keeps one control
// connection to the server's socket. The server says "OPEN token" when a client wants the desktop, and
// the agent opens a stream connection for that token and relays the desktop over it. The agent is the
// one that connects, so nothing listens for it and no firewall needs opening.
[SupportedOSPlatform("linux")]
[SupportedOSPlatform("macos")]
public static class LinuxDesktopAgent
{
    // The exit for a replaced program: a distinct, expected exit, not a failure to report loudly -
    // systemd restarts this process when it exits non-zero, and that restart is what starts the new one.
    public const int ExitUpgraded = 75;

    // On macOS, the last write time of the program's file when this run began, to tell when it has
    // been replaced. Default when the platform is not macOS.
    private static readonly DateTime StartedAs =
        OperatingSystem.IsMacOS() && Environment.ProcessPath is { } executable
            ? File.GetLastWriteTimeUtc(executable) : default;

    // Whether the automatic login has been locked in this run: it is done once per start of the agent.
    private static bool _lockedAtLogin;

    // How often the program's file is looked at, to end this process when it has been replaced.
    public static TimeSpan UpgradeCheckInterval { get; set; } = TimeSpan.FromMinutes(1);

    // Offers this session's desktop until cancelled, reconnecting whenever the server is not there.
    // Returns ExitUpgraded when the program was replaced, 3 when this session has no desktop.
    public static int Run(string? socketPath, CancellationToken cancellationToken, Func<bool>? upgraded = null)
    {
        // The log is redirected before anything is written, so that the startup line and any error
        // below land in the file under launchd.
        if (OperatingSystem.IsMacOS()) LogToFile();
        string? why = null;
        var kind = OperatingSystem.IsLinux()
            ? LinuxDesktopSources.Describe(out why)
            : "macOS";
        // Exit code 3 means this session has no desktop; on Linux why holds the reason Describe
        // gave.
        if (kind is null) { Console.Error.WriteLine("error: " + why); return 3; } // as the terminal agent
        using var desktop = ThisSession();
        Console.Error.WriteLine($"Offering this session's desktop ({kind}) to the BelmeTro server at {socketPath ?? DesktopAgentProtocol.SocketPath()}.");
        // On Linux, this user's headless sessions are locked at the start and again whenever the desktop
        // is let go, unless BELMETRO_DESKTOP_NO_LOCK is 1.
        if (OperatingSystem.IsLinux() &&
            Environment.GetEnvironmentVariable("BELMETRO_DESKTOP_NO_LOCK") != "1")
        {
            // Locking runs on its own task so that a slow or failing D-Bus call never holds up
            // connecting to the server; CancellationToken.None lets the task start even when the
            // run is already cancelled.
            _ = Task.Run(() => LockHeadless(cancellationToken), CancellationToken.None);
            // Each time the last viewer leaves, the headless sessions are locked again, so a
            // session left open by a viewer does not stay unlocked.
            desktop.LetGo += () => _ = Task.Run(() => LockHeadless(cancellationToken), CancellationToken.None);
        }
        // A linked source lets the upgrade timer end the run as well as the caller's token;
        // cancelling it ends both the wait and the connection in progress.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var replaced = false;
        Func<bool> isUpgraded = upgraded ?? ProgramReplaced; // a test may stand in for the check
        using var check = new Timer(_ =>
        {
            // Not while someone is viewing the desktop: the restart waits until no viewer is left.
            if (replaced || desktop.Viewers > 0 || !isUpgraded()) return;
            // Set before cancelling so that a timer tick that overlaps this one returns early, and
            // so that Run returns ExitUpgraded rather than 0.
            replaced = true;
            Console.Error.WriteLine("This program was upgraded: ending, for systemd to start the new one.");
            stop.Cancel();
        }, null, UpgradeCheckInterval, UpgradeCheckInterval);
        // From here on every wait and connection uses the linked token, so that an upgrade stop
        // ends them too.
        cancellationToken = stop.Token;
        while (!cancellationToken.IsCancellationRequested)
        {
            var path = socketPath ?? DesktopAgentProtocol.SocketPath();
            try
            {
                // ServeAsync returns only by throwing: an I/O error when the server goes away, or
                // a cancellation that ends the loop.
                ServeAsync(path, desktop, cancellationToken).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex) when (ex is IOException or SocketException)
            {
                // The server is not up yet, or came down: this waits for it to come back.
                Console.Error.WriteLine($"The server is not there or went away ({path}: {ex.Message}); trying again in 5 seconds.");
            }
            // The pause runs after every failed attempt, so a missing server is tried at most once
            // every 5 seconds instead of in a busy loop.
            try { Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { break; }
        }
        // 0 for an ordinary cancellation; ExitUpgraded only when the timer saw the program
        // replaced.
        return replaced ? ExitUpgraded : 0;
    }

    // The built-in desktop this kind of agent offers: the desktop of the session this is started in.
    private static BuiltInDesktop ThisSession()
    {
        if (OperatingSystem.IsMacOS()) return new BuiltInDesktop(MacDesktopSources.ForThisSession, () => true);
        if (OperatingSystem.IsLinux()) return new BuiltInDesktop(LinuxDesktopSources.ForThisSession, () => true);
        throw new PlatformNotSupportedException("the desktop agent is for Linux and macOS");
    }

    // Locks this user's headless sessions on Linux; nothing to do elsewhere.
    private static Task LockHeadless(CancellationToken cancellationToken) =>
        OperatingSystem.IsLinux() ? HeadlessSessions.LockAsync(cancellationToken) : Task.CompletedTask;

    // Whether the program's file has been replaced since this run began. On macOS: its last write time
    // has changed. On Linux: the running program is left only as a deleted file. A failed read counts
    // as not replaced.
    public static bool ProgramReplaced()
    {
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                var executable = Environment.ProcessPath;
                return executable is not null && StartedAs != default &&
                    File.GetLastWriteTimeUtc(executable) != StartedAs;
            }
            // When the program's file is replaced or removed, the kernel shows the old link target
            // with " (deleted)" appended.
            var link = new FileInfo("/proc/self/exe").LinkTarget; // null: the file is the program still
            return link?.EndsWith(" (deleted)", StringComparison.Ordinal) is true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    // macOS only: send this process's own output to ~/Library/Logs/BelmeTro/desktop-agent.log when it
    // runs as the launchd agent, which otherwise loses everything it reports. Under launchd,
    // XPC_SERVICE_NAME is the service's name.
    private static void LogToFile()
    {
        // Outside that launchd service, output stays on the console, for a person running the
        // agent by hand.
        if (Environment.GetEnvironmentVariable("XPC_SERVICE_NAME") != "com.belmetro.desktop-agent") return;
        try
        {
            // Run as root, the log goes to the machine's log folder.
            var directory = Environment.IsPrivilegedProcess
                ? "/Library/Logs/BelmeTro"
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Logs", "BelmeTro");
            Directory.CreateDirectory(directory);
            var stream = new FileStream(Path.Combine(directory, "desktop-agent.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            // AutoFlush makes each line reach the file at once, since the process may end without
            // the writer being closed.
            Console.SetError(new StreamWriter(stream) { AutoFlush = true });
            Console.Error.WriteLine($"--- {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nowhere to write the log is no reason for the agent not to run.
        }
    }

    // Connects to the server, introduces itself on the control connection, and then, for every OPEN,
    // opens a stream connection for that token and relays the desktop over it in both directions.
    private static async Task ServeAsync(string path, BuiltInDesktop desktop, CancellationToken cancellationToken)
    {
        using var control = await ConnectAsync(path, cancellationToken).ConfigureAwait(false);
        await DesktopAgentProtocol.WriteLineAsync(control,
            DesktopAgentProtocol.Hello + " control " + Environment.MachineName.Replace(' ', '_'), cancellationToken).ConfigureAwait(false);
        // Anything but "OK", including a closed connection (null), is treated as a refusal and
        // throws an IOException, so Run tries again after 5 seconds.
        var accepted = await DesktopAgentProtocol.ReadLineAsync(control, cancellationToken).ConfigureAwait(false);
        if (accepted != "OK") throw new IOException("the server refused this desktop: " + (accepted ?? "it closed the connection"));
        Console.Error.WriteLine("The server took this desktop.");
        // FAIL replies from concurrent sessions share the control connection: one writer at a time.
        using var writing = new SemaphoreSlim(1, 1);
        while (await DesktopAgentProtocol.ReadLineAsync(control, cancellationToken).ConfigureAwait(false) is { } command)
        {
            // LOCK: lock the automatic login session, once per run of the agent.
            if (command == "LOCK")
            {
                // The flag is static, so a LOCK arriving again after a reconnect does not lock the
                // session a second time.
                if (!_lockedAtLogin)
                {
                    _lockedAtLogin = true;
                    _ = Task.Run(() => OperatingSystem.IsLinux() ? AutomaticLogin.LockAsync(cancellationToken) : Task.FromResult(false), CancellationToken.None);
                }
                continue;
            }
            // Any other command is ignored, which lets the server send lines this agent does not
            // know.
            if (!command.StartsWith("OPEN ", StringComparison.Ordinal)) continue;
            var token = command["OPEN ".Length..];
            // Each OPEN is served on its own task, so that the control loop keeps reading while
            // desktops are being relayed.
            _ = Task.Run(async () =>
            {
                try
                {
                    var viewer = desktop.Open(out var why);
                    if (viewer is null)
                    {
                        // The reason is passed on to the server with the FAIL reply.
                        why = Explain(why);
                        Console.Error.WriteLine("This desktop cannot be shown: " + why);
                        // The semaphore keeps lines from concurrent FAIL replies from interleaving
                        // on the control connection.
                        await writing.WaitAsync(cancellationToken).ConfigureAwait(false);
                        // Newlines in the reason are replaced, since one newline would end the
                        // line-based FAIL reply early.
                        try { await DesktopAgentProtocol.WriteLineAsync(control, "FAIL " + token + " " + why?.Replace('\n', ' '), cancellationToken).ConfigureAwait(false); }
                        finally { writing.Release(); }
                        return;
                    }
                    using (viewer)
                    using (var stream = await ConnectAsync(path, cancellationToken).ConfigureAwait(false))
                    {
                        await DesktopAgentProtocol.WriteLineAsync(stream, DesktopAgentProtocol.Hello + " stream " + token, cancellationToken).ConfigureAwait(false);
                        // If the server does not accept the stream, the viewer and stream are
                        // disposed without relaying anything.
                        if (await DesktopAgentProtocol.ReadLineAsync(stream, cancellationToken).ConfigureAwait(false) != "OK") return;
                        var upward = stream.CopyToAsync(viewer, cancellationToken);
                        var downward = viewer.CopyToAsync(stream, cancellationToken);
                        // Whichever direction ends first ends the session.
                        await Task.WhenAny(upward, downward).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException) { }
            }, CancellationToken.None);
        }
        // A null line means the server closed the control connection; throwing an IOException
        // makes Run reconnect.
        throw new IOException("the server closed the connection");
    }

    // What the agent says for why a desktop cannot be shown: GNOME's refusal to share its login screen
    // is put in words for a person; any other reason is passed on as it is.
    public static string? Explain(string? why) =>
        why is not null && why.Contains("Session creation inhibited", StringComparison.Ordinal)
            ? "GNOME does not let its screen be shared here - its login screen allows no screen sharing. Lock the session (Super+L) rather than logging out, and it can be shown, locked; after a restart, log in at the machine, or see belmetro-server desktop-setup"
            : why;

    // Connects to the server's socket - the one cancellation-aware connect used by both the control
    // connection and the streams.
    private static async Task<NetworkStream> ConnectAsync(string path, CancellationToken cancellationToken)
    {
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        // On success the NetworkStream owns the socket; on failure or cancellation the socket is
        // disposed here so it does not leak.
        try { await socket.ConnectAsync(new UnixDomainSocketEndPoint(path), cancellationToken).ConfigureAwait(false); return new NetworkStream(socket, ownsSocket: true); }
        catch { socket.Dispose(); throw; }
    }
}
