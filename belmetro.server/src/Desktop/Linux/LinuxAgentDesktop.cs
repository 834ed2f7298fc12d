using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using belmetro.core.Utils;
using Microsoft.Extensions.Logging;
using belmetro.pty;
using belmetro.server.Desktop.Mac;

namespace belmetro.server.Desktop.Linux;

/// <summary>
/// The built-in desktop, over the desktop agent (DesktopAgentProtocol): the machine's desktop on macOS or Linux.
///
/// Every user's desktop agent dials into one Unix socket. The desktop shown is chosen from the running agents by
/// owner, the configured desktop-user and the platform's login sessions (see Choose); when there is none, a
/// transfer says why.
/// </summary>
[SupportedOSPlatform("linux")]
[SupportedOSPlatform("macos")]
public sealed partial class LinuxAgentDesktop : IBuiltInDesktop, IDisposable
{
    private static readonly ILogger Log = CoreLog.For("Desktop");

    private static readonly TimeSpan StreamTimeout = TimeSpan.FromSeconds(10);
    /// How long a handoff gets to land before this agent is dropped.
    private static readonly TimeSpan SwitchGrace = TimeSpan.FromSeconds(60);
    /// How long a client waits for the agent they want.
    private static readonly TimeSpan SwitchWait = TimeSpan.FromSeconds(15);

    /// Whose desktop to show: the configured account, or null when none is configured.
    private readonly Func<string?> _desktopUser;
    private readonly Func<bool> _lockAtLogin;
    private readonly Func<IReadOnlyDictionary<uint, DesktopSessions>?> _sessions;
    private readonly Socket _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _lock = new();
    /// Who waits for an agent's dial-back: the stream's promise and the uid it is for.
    private readonly Dictionary<string, (TaskCompletionSource<Stream>, uint)> _waiting = new();
    /// The agents that are connected.
    private readonly List<Agent> _agents = new();
    private DateTime _lastLeft = DateTime.MinValue;
    private readonly Timer _watch;

    // getpwnam(3), to find an account's uid.
    [DllImport("libc", EntryPoint = "getpwnam", CharSet = CharSet.Ansi)]
    private static extern IntPtr getpwnam(string name);

    // getpwuid(3), the reverse: to name an account in the messages.
    [DllImport("libc", EntryPoint = "getpwuid")]
    private static extern IntPtr getpwuid(uint uid);

    /// <param name="sessions">Whose login sessions the machine has, and what each is for. The default asks the platform
    /// (logind on Linux, the console user on macOS); a test supplies its own.</param>
    /// <param name="lockAtLogin">Whether the desktop is locked at login.</param>
    public LinuxAgentDesktop(Func<string?> desktopUser, string? path = null,
        Func<IReadOnlyDictionary<uint, DesktopSessions>?>? sessions = null,
        Func<bool>? lockAtLogin = null)
    {
        _desktopUser = desktopUser;
        _lockAtLogin = lockAtLogin ?? (() => false);
        _sessions = sessions ?? (OperatingSystem.IsLinux() ? LogindSessions : ConsoleSessions);
        SocketPath = path ?? DesktopAgentProtocol.SocketPath();
        // macOS's socket lives in /var/run/belmetro, which has to exist and be reachable by every user.
        if (OperatingSystem.IsMacOS() && path == null && SocketPath.StartsWith("/var/run/belmetro/", StringComparison.Ordinal))
        {
            Directory.CreateDirectory("/var/run/belmetro");
            File.SetUnixFileMode("/var/run/belmetro", UnixFileMode.OtherExecute | UnixFileMode.OtherRead |
                UnixFileMode.GroupExecute | UnixFileMode.GroupRead |
                UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }
        // A stale socket file left by an earlier run would make Bind fail, so it is removed first.
        if (File.Exists(SocketPath)) File.Delete(SocketPath);
        _listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        _listener.Bind(new UnixDomainSocketEndPoint(SocketPath));
        // Every user's agent dials into it
        File.SetUnixFileMode(SocketPath, UnixFileMode.OtherWrite | UnixFileMode.OtherRead |
            UnixFileMode.GroupWrite | UnixFileMode.GroupRead |
            UnixFileMode.UserWrite | UnixFileMode.UserRead);
        // Up to 16 pending connections queue before further dials are refused.
        _listener.Listen(16);
        _ = AcceptAsync();
        // Every two seconds the screen is followed.
        _watch = new Timer(_ => FollowTheScreen(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    public string SocketPath { get; }

    /// The screen has a desktop to show (see Chosen).
    public bool Available => Chosen(out _) is not null;

    /// <summary>
    /// The agent to run the screen for, or null with WHY there is none (see Choose).
    /// </summary>
    private Agent? Chosen(out string? why)
    {
        List<Agent> agents;
        // The list is copied under the lock so the choice runs on a snapshot while agents join or
        // leave.
        lock (_lock) agents = _agents.ToList();
        string? user = _desktopUser()?.Trim();
        // An unset or blank desktop-user is null; a configured name with no account becomes
        // uint.MaxValue, so no agent's uid matches it and the name still shows in the message.
        uint? desktopUser = string.IsNullOrEmpty(user) ? null : UidOf(user) ?? uint.MaxValue;
        // With no agents the sessions are not read, since Choose cannot pick anything either way.
        IReadOnlyDictionary<uint, DesktopSessions>? sessions = agents.Count == 0 ? null : _sessions();
        int chosen = Choose(
            agents.Select(a => a.Uid).ToList(),
            sessions,
            desktopUser,
            uid => uid == desktopUser ? user! : NameOf(uid), out why);
        // Choose indexes the same snapshot it was given, so the index stays valid here.
        return chosen < 0 ? null : agents[chosen];
    }

    /// <summary>
    /// The pure choice, over the running agents by owner and the login sessions: which agent to run the desktop for
    /// (-1 when none), else WHY. desktop-user's own agent comes first; else, with sessions known, the agent at the
    /// screen (only the login screen's when desktop-user is set); else, without sessions and without desktop-user,
    /// the newest agent.
    /// </summary>
    public static int Choose(IReadOnlyList<uint> agents, IReadOnlyDictionary<uint, DesktopSessions>? sessions,
        uint? desktopUser, Func<uint, string> name, out string? why)
    {
        why = null;
        if (desktopUser is { } user)
        {
            // Walking from the end picks the most recently connected agent when one uid has
            // several.
            for (int i = agents.Count - 1; i >= 0; i--)
            {
                if (agents[i] == user) return i;
            }
        }
        // Once sessions are known, an agent not at the screen is never picked, even with
        // desktop-user unset.
        if (sessions is not null)
        {
            for (int i = agents.Count - 1; i >= 0; i--)
            {
                // The agent at the screen; with desktop-user set only the login screen's.
                if (sessions.TryGetValue(agents[i], out DesktopSessions session) && session.AtScreen
                    && (desktopUser is null || session.Greeter)) return i;
            }
        }
        else if (desktopUser is null && agents.Count > 0)
        {
            return agents.Count - 1;
        }
        // WHY is set only on the path that returns -1; every return of an index leaves it null.
        if (agents.Count == 0) why = "no desktop agent is running in a desktop session: nobody is logged in at the machine, and its login screen has no agent (reinstall the package, or see belmetro-server desktop-setup)";
        else if (desktopUser is { } named)
        {
            // Distinct keeps a user with several agents from being listed twice.
            var ran = string.Join(", ", agents.Distinct().Select(name).ToArray());
            why = $"the desktop user {name(named)} has no desktop session (agents run for: {ran}), and the login screen is not on the machine's screen: log {name(named)} in at the machine, or clear desktop-user to show whatever is on the screen";
        }
        else
        {
            var ran = string.Join(", ", agents.Distinct().Select(name).ToArray());
            why = $"no desktop is on the machine's screen (agents run for: {ran}): set desktop-user to show an account's desktop that is not on the screen";
        }
        return -1;
    }

    /// <summary>Whether the stream's far end is gone: disposed, or the socket closed.</summary>
    private static bool Closed(Stream stream)
    {
        // A disposed stream can throw on reading its socket, which counts as closed too.
        try { return stream is NetworkStream { Socket.SafeHandle.IsClosed: true }; }
        catch (ObjectDisposedException) { return true; }
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            Socket client;
            // Accept ends on cancel, on disposal of the listener or on a socket error; any of
            // these stops the loop for good.
            try { client = await _listener.AcceptAsync(_stop.Token).ConfigureAwait(false); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException) { break; }
            // Each client is handled without being awaited, so one slow handshake never blocks the
            // next accept.
            _ = HandleAsync(client);
        }
    }

    /// <summary>
    /// macOS' login sessions: the console user at the screen, or the login window (uid 0) when nobody is logged in.
    /// Null elsewhere, or when the native call is missing.
    /// </summary>
    public static IReadOnlyDictionary<uint, DesktopSessions>? ConsoleSessions()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return null;
        }
        try
        {
            var sessions = new Dictionary<uint, DesktopSessions>();
            if (MacNative.ConsoleUser() is { } uid)
            {
                // The logged-in console user is at the screen and is not the greeter.
                sessions[uid] = new DesktopSessions(true, false, false);
            }
            else
            {
                // With nobody logged in, uid 0 stands for the login window, marked both at the
                // screen and as greeter.
                sessions[0] = new DesktopSessions(true, true, false);
            }
            return sessions;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    private static uint? UidOf(string user)
    {
        IntPtr entry = getpwnam(user);
        // pw_uid follows two pointers (pw_name, pw_passwd) in struct passwd on macOS and Linux
        return entry == IntPtr.Zero ? null : (uint)Marshal.ReadInt32(entry, 2 * IntPtr.Size);
    }

    /// The account's name, for the messages - or "uid N" when it has none.
    private static string NameOf(uint uid)
    {
        IntPtr entry = getpwuid(uid);
        // pw_name is the first field of struct passwd, so the entry's first pointer is the name.
        string? name = entry == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(entry));
        return name is null or "" ? $"uid {uid}" : name;
    }

    public void Dispose()
    {
        _watch.Dispose();
        // The accept loop is cancelled before the listener is disposed, so its exit is taken as a
        // stop, not an error.
        _stop.Cancel();
        _listener.Dispose();
        lock (_lock)
        {
            foreach (Agent agent in _agents)
            {
                agent.Control.Dispose();
            }
        }
        // The socket file may already be gone; an IOException while deleting it is ignored.
        try { File.Delete(SocketPath); }
        catch (IOException) { }
        _stop.Dispose();
    }

    /// A connected agent: its control stream, its owner, and the streams of who is watching it.
    private sealed class Agent
    {
        public required Stream Control { get; init; }
        public required uint Uid { get; init; }
        public List<Stream> Viewers { get; } = new();
    }
}
