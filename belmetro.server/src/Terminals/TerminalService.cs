using Microsoft.Extensions.Logging;
using System.Threading.Channels;
using belmetro.core.Common;
using belmetro.core.Server;
using belmetro.core.Utils;
using belmetro.pty;
using belmetro.server.FileServer;
using belmetro.server.FileServer.Controllers;
using belmetro.server.Settings.Controllers;
using belmetro.server.Terminals.CommunicationObjects;

namespace belmetro.server.Terminals;

/// <summary>
/// Shells in the shared folders, for the clients: one in the server's own account, or a login
/// through the machine's SSH server as an account of the client's choosing.
/// </summary>
public sealed class TerminalService : IDisposable
{
    /// <summary>Most bytes of output one TerminalData message carries.</summary>
    public const int Piece = 16 * 1024;

    /// <summary>Most output sent and not yet acknowledged; the shell's output waits at this much.</summary>
    public const int Window = 256 * 1024;

    private static readonly ILogger Log = CoreLog.For("Terminals");

    /// <summary>How long a terminal that is ended is given to finish before it is let go.</summary>
    private static readonly TimeSpan EndWait = TimeSpan.FromSeconds(3);

    /// <summary>Keyed by terminal id; every read and change of it happens under _lock.</summary>
    private readonly Dictionary<uint, Terminal> _terminals = new();
    private readonly object _lock = new();
    private uint _nextId;
    private bool _stopped;

    public void Handle(Message msg, ServerSessionObject session, ServiceChannel channel)
    {
        switch ((TerminalCommands)msg.CommandId)
        {
            case TerminalCommands.Open:
                Open(Wire.Decode<TerminalOpen>(msg), msg.ClientRoundtripId, session, channel);
                break;
            case TerminalCommands.Data:
            {
                var d = Wire.Decode<TerminalData>(msg);
                // A terminal id belonging to another session finds nothing, so one client cannot
                // type into, resize or close another's shell.
                Find(session, d.Session)?.Typed(d.Sequence, d.Data ?? []);
                break;
            }
            case TerminalCommands.Resize:
            {
                var r = Wire.Decode<TerminalResize>(msg);
                Find(session, r.Session)?.Resize(r.Cols, r.Rows);
                break;
            }
            case TerminalCommands.Ack:
            {
                var a = Wire.Decode<TerminalAck>(msg);
                Find(session, a.Session)?.Acknowledged(a.Bytes);
                break;
            }
            case TerminalCommands.Close:
            {
                var c = Wire.Decode<TerminalClose>(msg);
                var terminal = Find(session, c.Session);
                // Ending a shell waits for it, so it is not done on the session's receive loop.
                if (terminal != null)
                    _ = Task.Run(() => terminal.End(null, "closed by the client"));
                break;
            }
        }
    }

    private Terminal? Find(ServerSessionObject session, uint id)
    {
        lock (_lock)
            return _terminals.TryGetValue(id, out var t) && t.SessionId == session.SessionId ? t : null;
    }

    /// <summary>Starts the asked shell in the asked folder, or tells the client why not.</summary>
    private void Open(TerminalOpen request, uint? roundtripId, ServerSessionObject session, ServiceChannel channel)
    {
        void Refuse(string reason, string? logged = null)
        {
            // Any refusal is worth finding in the log when a terminal does not open.
            Log.LogWarning("Terminal refused for {User} from {Address}: {Reason}",
                session.Username, session.RemoteAddress, logged == null ? reason : $"{reason} ({logged})");
            channel.Send(Wire.Encode(new TerminalRefused { Reference = request.Reference, Reason = reason }),
                (uint)TerminalCommands.Refused, roundtripId);
        }

        var configuration = FileServerCoreConfigurationController.LoadFileServerCoreConfiguration();
        var login = request.Mode == TerminalMode.Login;
        var account = UserController.GetUser(session.Username);
        if (!configuration.TerminalsEnabled)
        {
            Refuse("Terminals are turned off on this server");
            return;
        }
        if (login && !configuration.LoginTerminalsEnabled)
        {
            Refuse("Login terminals are turned off on this server");
            return;
        }
        // An account that is missing or disabled is given no terminal at all.
        if (account is not { IsEnabled: true } || !(login ? account.CanOpenLoginTerminal : account.CanOpenTerminal))
        {
            Refuse(login ? "This account may not open login terminals" : "This account may not open terminals");
            return;
        }
        if (login && string.IsNullOrWhiteSpace(request.LoginUser))
        {
            Refuse("A login terminal needs the name of the account to log in as");
            return;
        }
        // A login's shell runs as the account logged in to; only a shell in the server's own
        // account would hold the server's privileges.
        if (!login && ProcessAccount.IsPrivileged() && !configuration.TerminalsAllowPrivileged)
        {
            Refuse($"The server runs as {ProcessAccount.Name}, a privileged account, and its terminals may not (belmetro-server config set terminals-allow-privileged yes)");
            return;
        }

        // The folder is found the way the file service finds it: inside one of this session's shares.
        var share = FileManager.Shares.GetFileShare(session.SessionId, request.ShareId);
        var path = string.IsNullOrWhiteSpace(request.Path) ? @"\" : request.Path.Trim();
        if (!ShareBoundary.TryResolve(share?.RootPath?.TrimEnd('\\'), path, out string? folder) || !Directory.Exists(folder))
        {
            Refuse("No such folder in this session's shares");
            return;
        }
        var where = share!.Name + ":" + path;

        ShellChoice shell;
        string accountName, host;
        if (login)
        {
            var ssh = SshProgram();
            if (ssh == null)
            {
                Refuse("The server has no SSH client for login terminals (install openssh-client)");
                return;
            }
            // A known hosts list of the server's own keeps the SSH server it logs in to from
            // being asked about on every login, and a changed key is still refused.
            shell = new ShellChoice(ssh, [
                "-p", configuration.SshPort.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "-l", request.LoginUser!.Trim(),
                "-o", "StrictHostKeyChecking=accept-new",
                "-o", $"UserKnownHostsFile=\"{AppPaths.InServerData("ssh_known_hosts")}\"",
                "--", configuration.SshHost], null);
            accountName = request.LoginUser!.Trim();
            host = configuration.SshHost;
        }
        else
        {
            try { shell = ShellResolver.Resolve(configuration.TerminalShell, SystemShellHost.Instance); }
            catch (FileNotFoundException ex)
            {
                Refuse("The server has no shell to start", ex.Message);
                return;
            }
            accountName = ProcessAccount.Name;
            host = Environment.MachineName;
        }

        Terminal terminal;
        // Counting, starting and adding share one lock, so two opens at once cannot both take the
        // last place under either limit.
        lock (_lock)
        {
            if (_stopped)
            {
                Refuse("The server is stopping");
                return;
            }
            var onUser = _terminals.Values.Count(t => string.Equals(t.Username, session.Username, StringComparison.OrdinalIgnoreCase));
            if (onUser >= configuration.TerminalsPerUserLimit)
            {
                Refuse($"This account has {onUser} terminals open, the most it may have at once");
                return;
            }
            if (_terminals.Count >= configuration.TerminalsLimit)
            {
                Refuse($"The server has {_terminals.Count} terminals open, the most it allows at once");
                return;
            }
            IPty pty;
            try
            {
                pty = Pty.Start(new PtyStartInfo
                {
                    Program = shell.Program,
                    Argv0 = shell.Argv0,
                    Arguments = shell.Arguments,
                    WorkingDirectory = folder,
                    Environment = ShellEnvironment.For(shell, SystemShellHost.Instance),
                    InheritEnvironment = false,
                    Cols = request.Cols > 0 ? request.Cols : 80,
                    Rows = request.Rows > 0 ? request.Rows : 24,
                    MaxProcesses = configuration.TerminalProcessLimit,
                    MaxMemoryBytes = configuration.TerminalMemoryLimitBytes,
                });
            }
            catch (Exception ex) when (ex is IOException or PlatformNotSupportedException or System.ComponentModel.Win32Exception)
            {
                Refuse($"The shell {shell.Name} could not be started", ex.Message);
                return;
            }
            // Ids start at 1: 0 is the client's "no terminal".
            terminal = new Terminal(this, ++_nextId, pty, session, where,
                (command, data) => channel.Send(data, (uint)command, roundtripId));
            _terminals[terminal.Id] = terminal;
        }

        channel.Send(Wire.Encode(new TerminalOpened
        {
            Reference = request.Reference, Session = terminal.Id, Account = accountName, Host = host, Shell = shell.Name,
        }), (uint)TerminalCommands.Opened, roundtripId);
        Log.LogInformation("Terminal {Id} ({Shell} as {Account}@{Host}) opened for {User} from {Address} in {Where}",
            terminal.Id, shell.Name, accountName, host, session.Username, session.RemoteAddress, where);
        terminal.Start();
    }

    /// <summary>The SSH client on the PATH, null if there is none.</summary>
    private static string? SshProgram()
    {
        var name = OperatingSystem.IsWindows() ? "ssh.exe" : "ssh";
        return (Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin:/bin")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(folder => Path.Combine(folder.Trim('"'), name))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>Ends a session's terminals when the session ends.</summary>
    public void SessionEnded(string sessionId)
    {
        List<Terminal> ended;
        lock (_lock)
            ended = _terminals.Values.Where(t => t.SessionId == sessionId).ToList();
        foreach (var t in ended)
            _ = Task.Run(() => t.End(null, "the session ended"));
    }

    /// <summary>Ends every terminal; no more open.</summary>
    public void Dispose()
    {
        List<Terminal> open;
        lock (_lock)
        {
            _stopped = true;
            open = [.. _terminals.Values];
        }
        Task.WaitAll([.. open.Select(t => Task.Run(() => t.End(null, "the server is stopping")))], EndWait * 2);
    }

    private void Ended(Terminal terminal)
    {
        lock (_lock)
            _terminals.Remove(terminal.Id);
    }

    /// <summary>One shell and its terminal, as one client sees it.</summary>
    private sealed class Terminal
    {
        private readonly TerminalService _service;
        private readonly IPty _pty;
        private readonly Action<TerminalCommands, byte[]> _send;
        private readonly string _where;
        private readonly System.Diagnostics.Stopwatch _age = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// What was typed may arrive out of order; up to 1024 pieces and 4 MiB wait for a gap, as
        /// the client does with the output.
        /// </summary>
        private readonly InOrder<byte[]> _typed = new(1024, 4L << 20, b => b.Length);
        /// <summary>Typed bytes (Data) and resizes (Cols, Rows), to the shell in the order they came.</summary>
        private readonly Channel<(byte[]? Data, int Cols, int Rows)> _toShell =
            Channel.CreateUnbounded<(byte[]? Data, int Cols, int Rows)>(new UnboundedChannelOptions { SingleReader = true });
        private readonly SemaphoreSlim _acknowledgement = new(0);
        private readonly CancellationTokenSource _ending = new();
        private readonly TaskCompletionSource _outputEnded = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>Held while output is sent and while the exit is, so no output follows the exit.</summary>
        private readonly object _sending = new();
        /// <summary>_sent and _acknowledged are counts of bytes, _sequence a count of output pieces.</summary>
        private long _sequence, _sent, _acknowledged;
        private bool _exitSent;
        private int _ended;

        public Terminal(TerminalService service, uint id, IPty pty, ServerSessionObject session, string where,
            Action<TerminalCommands, byte[]> send)
        {
            _service = service;
            Id = id;
            _pty = pty;
            _where = where;
            _send = send;
            SessionId = session.SessionId;
            Username = session.Username;
        }

        public uint Id { get; }
        public string SessionId { get; }
        public string Username { get; }

        public void Start()
        {
            new Thread(FromShell) { IsBackground = true, Name = "Terminal " + Id }.Start();
            _ = ToShell();
            _ = WatchExit();
        }

        /// <summary>Sends the shell's output, waiting while too much of it is unacknowledged.</summary>
        private void FromShell()
        {
            var buffer = new byte[Piece];
            try
            {
                int read;
                while ((read = _pty.Output.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The one-second wait rechecks even if a release is missed.
                    while (Interlocked.Read(ref _sent) - Interlocked.Read(ref _acknowledged) >= Window)
                        _acknowledgement.Wait(1000, _ending.Token);
                    lock (_sending)
                    {
                        if (_exitSent)
                            break;
                        _send(TerminalCommands.Data, Wire.Encode(new TerminalData { Session = Id, Sequence = _sequence, Data = buffer[..read] }));
                        _sequence++;
                    }
                    Interlocked.Add(ref _sent, read);
                }
            }
            // The terminal gives an error rather than an end once the shell's side has closed.
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException) { }
            catch (Exception ex) { Log.LogWarning(ex, "Terminal {Id}: the output could not be sent", Id); }
            _outputEnded.TrySetResult();
        }

        /// <summary>Hands what was typed and the resizes to the shell, one after the other.</summary>
        private async Task ToShell()
        {
            try
            {
                await foreach (var (data, cols, rows) in _toShell.Reader.ReadAllAsync().ConfigureAwait(false))
                {
                    if (data != null)
                    {
                        await _pty.Input.WriteAsync(data).ConfigureAwait(false);
                        await _pty.Input.FlushAsync().ConfigureAwait(false);
                    }
                    else
                        _pty.Resize(cols, rows);
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        }

        /// <summary>Ends the terminal when the shell exits, once its last output is read.</summary>
        private async Task WatchExit()
        {
            int? code = null;
            try { code = await _pty.WaitForExitAsync().ConfigureAwait(false); }
            catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException) { }
            // Jobs the shell left behind may hold the terminal open; they end with it after a moment.
            await Task.WhenAny(_outputEnded.Task, Task.Delay(1000)).ConfigureAwait(false);
            End(code, null);
        }

        public void Typed(long sequence, byte[] data)
        {
            try
            {
                lock (_typed)
                    foreach (var piece in _typed.Accept(sequence, data))
                        _toShell.Writer.TryWrite((piece, 0, 0));
            }
            catch (InvalidOperationException ex)
            {
                _ = Task.Run(() => End(null, "the client sent " + ex.Message));
            }
        }

        public void Resize(int cols, int rows) => _toShell.Writer.TryWrite((null, cols, rows));

        /// <summary>Records the client has shown a number of bytes, and frees waiting output.</summary>
        public void Acknowledged(long bytes)
        {
            for (; ; )
            {
                var was = Interlocked.Read(ref _acknowledged);
                // Acknowledgements only go forward; an older or repeated count is ignored.
                if (bytes <= was)
                    return;
                if (Interlocked.CompareExchange(ref _acknowledged, bytes, was) == was)
                    break;
            }
            _acknowledgement.Release();
        }

        /// <summary>
        /// Ends the terminal once, however the end comes: the shell and all it started are ended, and
        /// the client is told the exit code, or why it was ended.
        /// </summary>
        public void End(int? code, string? reason)
        {
            if (Interlocked.Exchange(ref _ended, 1) != 0)
                return;
            _toShell.Writer.TryComplete();
            _ending.Cancel();
            // Hangs up the shell's session and kills what is left; the output then ends.
            try { _pty.Dispose(); }
            catch (Exception ex) { Log.LogWarning(ex, "Terminal {Id}: the shell could not be ended", Id); }
            _outputEnded.Task.Wait(EndWait);
            lock (_sending)
            {
                _exitSent = true;
                // Sequences is the number of pieces sent, so the client knows the last one to wait for.
                try { _send(TerminalCommands.Exit, Wire.Encode(new TerminalExit { Session = Id, Sequences = _sequence, Code = code, Reason = reason })); }
                catch (Exception) { /* the session may be gone */ }
            }
            _service.Ended(this);
            Log.LogInformation("Terminal {Id} of {User} in {Where} ended after {Duration}: {Reason}; {Bytes} bytes of output",
                Id, Username, _where, _age.Elapsed.ToString(@"hh\:mm\:ss"), reason ?? $"exit code {code}", Interlocked.Read(ref _sent));
        }
    }
}
