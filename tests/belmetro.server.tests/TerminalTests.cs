using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using belmetro.core.Client;
using belmetro.core.Common;
using belmetro.server.Hosting;
using belmetro.server.Terminals;
using belmetro.server.Terminals.CommunicationObjects;

namespace belmetro.server.tests;

/// <summary>
/// Terminals (service 5) of the server as BelmeTroServer runs them, asked for by a real core
/// ClientManager the way the client's terminal window asks: shells in a share folder, refusals,
/// the end with the session, and a login through an SSH server on this machine.
/// </summary>
[Collection(ServerCollection.Name)]
public sealed class TerminalTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    private readonly ServerFixture _fixture;

    public TerminalTests(ServerFixture fixture) => _fixture = fixture;

    private BelmeTroServer Server => _fixture.Server;

    [Fact]
    public async Task AShell_InAShareFolder_RunsWhatIsTyped_Resizes_AndExitsWithItsCode()
    {
        Settings();
        await using var user = await User.Make(this, terminal: true);
        var terminal = user.Open("sub", cols: 80, rows: 24);
        var opened = await terminal.Opened.Task.WaitAsync(Wait);
        Assert.NotEqual(0u, opened.Session);
        // Typed once the shell shows its prompt, so the echo of what is typed does not come before it.
        await terminal.Shows("[#$] ");

        terminal.Type("pwd\r");
        await terminal.Shows(Line(Path.Combine(user.Folder, "sub")));
        terminal.Type("echo $((6*7))\r");
        await terminal.Shows(Line("42"));

        terminal.Type("stty size\r");
        await terminal.Shows(Line("24 80"));
        terminal.Resize(100, 30);
        terminal.Type("stty size\r");
        await terminal.Shows(Line("30 100"));

        // More than the server sends unacknowledged: it goes on only as the client acknowledges.
        terminal.Type("seq 1 100000\r");
        await terminal.Shows(Line("100000"));

        terminal.Type("exit 3\r");
        var exit = await terminal.Exited.Task.WaitAsync(Wait);
        Assert.Equal(3, exit.Code);
        Assert.Null(exit.Reason);
    }

    [Fact]
    public async Task Opens_AreRefusedWithTheReason()
    {
        Settings();
        await using (var without = await User.Make(this, terminal: false))
            Assert.Contains("may not open terminals", await without.Open("sub").Refused.Task.WaitAsync(Wait));

        await using var user = await User.Make(this, terminal: true);
        Assert.Contains("No such folder", await user.Open("../..").Refused.Task.WaitAsync(Wait));

        Settings(("max-terminals-per-user", "1"));
        await user.Open("sub").Opened.Task.WaitAsync(Wait);
        Assert.Contains("the most it may have", await user.Open("sub").Refused.Task.WaitAsync(Wait));

        Settings(("terminals-enabled", "no"));
        Assert.Contains("turned off", await user.Open("sub").Refused.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task TheShell_EndsWithTheSession()
    {
        Settings();
        await using var user = await User.Make(this, terminal: true);
        var terminal = user.Open("sub");
        await terminal.Opened.Task.WaitAsync(Wait);
        terminal.Type("echo pid=$$\r");
        var shell = int.Parse((await terminal.Shows(@"pid=(\d+)\r\n")).Groups[1].Value);

        user.Client.Disconnect();
        for (var until = DateTime.UtcNow + Wait; Alive(shell); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < until, $"The shell {shell} outlived its session");
    }

    [Fact]
    public async Task ALoginTerminal_ReachesTheSshServer_AndShowsItsPasswordPrompt()
    {
        using var sshd = LocalSshd.Start();
        Settings(("login-terminals-enabled", "yes"), ("login-terminal-ssh-host", "127.0.0.1"), ("login-terminal-ssh-port", sshd.Port.ToString()));
        await using var user = await User.Make(this, terminal: false, login: true);
        var terminal = user.Open("sub", loginUser: "nobody");
        var opened = await terminal.Opened.Task.WaitAsync(Wait);
        Assert.Equal("nobody", opened.Account);
        await terminal.Shows(Regex.Escape("nobody@127.0.0.1's password: "));

        terminal.Close();
        Assert.Equal("closed by the client", (await terminal.Exited.Task.WaitAsync(Wait)).Reason);
    }

    [Fact]
    public void InOrder_DeliversInSequence_IgnoresRepeats_AndRefusesWhatCanNeverArrive()
    {
        var order = new InOrder<byte[]>(2, 100, b => b.Length);
        Assert.Empty(order.Accept(1, [1]));
        Assert.Empty(order.Accept(1, [1]));
        Assert.Equal([[0], [1]], order.Accept(0, [0]));
        Assert.Empty(order.Accept(0, [0]));
        Assert.Equal(2, order.Delivered);
        // Two may wait, so piece 5 could only come once 3 and 4 waited too.
        Assert.Contains("while waiting for piece 2", Assert.Throws<InvalidOperationException>(() => order.Accept(5, [5])).Message);
        Assert.Empty(order.Accept(4, [4]));
        Assert.Throws<InvalidOperationException>(() => order.Accept(3, new byte[100]));
    }

    /// <summary>A line of output by itself, as a pattern.</summary>
    private static string Line(string text) => @"[\r\n]" + Regex.Escape(text) + @"\r\n";

    /// <summary>Terminals on, in the server's own account even when it is root, then the given settings.</summary>
    private static void Settings(params (string Key, string Value)[] more)
    {
        // /bin/sh: a login bash would read this machine's root profile, which may wait on locks of its own.
        foreach (var (key, value) in new[] { ("terminals-enabled", "yes"), ("terminals-allow-privileged", "yes"), ("max-terminals-per-user", "0"), ("terminal-shell", "/bin/sh") }.Concat(more))
            Assert.Equal(0, TestClients.Cli(null, "config", "set", key, value));
    }

    private static bool Alive(int pid)
    {
        try { return File.ReadAllText($"/proc/{pid}/stat").Split(") ")[1][0] != 'Z'; }
        catch (IOException) { return false; }
    }

    /// <summary>A user made by the CLI's code, with a share holding "sub", logged in for files and terminals.</summary>
    private sealed class User : IAsyncDisposable
    {
        public required ClientManager Client { get; init; }
        public required string Folder { get; init; }
        public required string ShareId { get; init; }

        public static async Task<User> Make(TerminalTests tests, bool terminal, bool login = false)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "belmetro-term-" + Guid.NewGuid().ToString("N"))).FullName;
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            var name = TestClients.CreateUser("term", false, ("Work", folder, false));
            Assert.Equal(0, TestClients.Cli(null, "user", "terminal", name, terminal ? "yes" : "no"));
            Assert.Equal(0, TestClients.Cli(null, "user", "login-terminal", name, login ? "yes" : "no"));
            var client = await TestClients.ConnectAsync(tests._fixture, name, false, Services.FileServer, Services.Terminal);
            var share = (await TestClients.SharesAsync(client.Channel(Services.FileServer), 1)).Single();
            return new User { Client = client, Folder = folder, ShareId = share.Id };
        }

        public Terminal Open(string path, int cols = 80, int rows = 24, string? loginUser = null)
        {
            var terminal = new Terminal(new TerminalOpen
            {
                Reference = Environment.TickCount & int.MaxValue, ShareId = ShareId, Path = path, Cols = cols, Rows = rows,
                Mode = loginUser is null ? TerminalMode.ServerAccount : TerminalMode.Login, LoginUser = loginUser,
            });
            Client.Channel(Services.Terminal).SubscribeMessages(terminal);
            return terminal;
        }

        public async ValueTask DisposeAsync()
        {
            Client.Dispose();
            // The shells of the session end with it; give them a moment before their folder goes.
            await Task.Delay(200);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>The client's terminal window without its window: the same messages, order and acknowledgements.</summary>
    private sealed class Terminal(TerminalOpen open) : IMessageReceiver
    {
        private readonly InOrder<byte[]> _output = new(1024, 4L << 20, b => b.Length);
        private readonly StringBuilder _shown = new();
        private long _taken, _acknowledged, _typed;
        private uint _session;
        private TerminalExit? _exit;

        public TaskCompletionSource<TerminalOpened> Opened { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<string> Refused { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<TerminalExit> Exited { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public uint RoundtripId { get; set; }
        public IMessageSender Communicator { get; set; }

        public void Initialize() => Communicator.Send(Wire.Encode(open), (uint)TerminalCommands.Open, RoundtripId);

        public void SendStreamStopped(uint sendId, uint messageId, uint commandId) { }

        public void ReceiveMessage(Message msg)
        {
            switch ((TerminalCommands)msg.CommandId)
            {
                case TerminalCommands.Opened:
                    var opened = Wire.Decode<TerminalOpened>(msg);
                    _session = opened.Session;
                    Opened.TrySetResult(opened);
                    break;
                case TerminalCommands.Refused:
                    Refused.TrySetResult(Wire.Decode<TerminalRefused>(msg).Reason ?? string.Empty);
                    break;
                case TerminalCommands.Data:
                    var data = Wire.Decode<TerminalData>(msg);
                    lock (_shown)
                    {
                        foreach (var chunk in _output.Accept(data.Sequence, data.Data ?? []))
                        {
                            _shown.Append(Encoding.UTF8.GetString(chunk));
                            _taken += chunk.Length;
                        }
                        if (_taken - _acknowledged >= 32 * 1024)
                        {
                            _acknowledged = _taken;
                            Send(TerminalCommands.Ack, new TerminalAck { Session = _session, Bytes = _taken });
                        }
                    }
                    EndIfDrained();
                    break;
                case TerminalCommands.Exit:
                    lock (_shown) _exit = Wire.Decode<TerminalExit>(msg);
                    EndIfDrained();
                    break;
            }
        }

        private void EndIfDrained()
        {
            lock (_shown)
                if (_exit != null && _output.Delivered >= _exit.Sequences)
                    Exited.TrySetResult(_exit);
        }

        public void Type(string text) =>
            Send(TerminalCommands.Data, new TerminalData { Session = _session, Sequence = _typed++, Data = Encoding.UTF8.GetBytes(text) });

        public void Resize(int cols, int rows) =>
            Send(TerminalCommands.Resize, new TerminalResize { Session = _session, Cols = cols, Rows = rows });

        public void Close() => Send(TerminalCommands.Close, new TerminalClose { Session = _session });

        private void Send<T>(TerminalCommands command, T message) => Communicator.Send(Wire.Encode(message), (uint)command, RoundtripId);

        /// <summary>Waits until the output, less its escape sequences, matches the pattern.</summary>
        public async Task<Match> Shows(string pattern)
        {
            for (var until = DateTime.UtcNow + Wait; ; await Task.Delay(50))
            {
                string shown;
                lock (_shown) shown = Regex.Replace(_shown.ToString(), @"\x1b(\[[0-9;?]*[A-Za-z]|\][^\a]*\a)", "");
                var found = Regex.Match(shown, pattern);
                if (found.Success)
                    return found;
                if (DateTime.UtcNow > until)
                    throw new TimeoutException($"The terminal never showed {pattern}:\n{shown}");
            }
        }
    }

    /// <summary>
    /// Debian's OpenSSH server on a free loopback port, with a host key of its own made for the
    /// test; run as root, as CI runs.
    /// </summary>
    private sealed class LocalSshd : IDisposable
    {
        private readonly Process _process;
        private readonly string _folder;

        private LocalSshd(Process process, string folder, int port)
        {
            _process = process;
            _folder = folder;
            Port = port;
        }

        public int Port { get; }

        public static LocalSshd Start()
        {
            Assert.True(File.Exists("/usr/sbin/sshd"), "The login terminal test needs Debian's openssh-server");
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "belmetro-sshd-" + Guid.NewGuid().ToString("N"))).FullName;
            using (var keygen = Process.Start("ssh-keygen", ["-q", "-t", "ed25519", "-N", "", "-f", Path.Combine(folder, "host_key")]))
                Assert.True(keygen.WaitForExit(20000) && keygen.ExitCode == 0, "ssh-keygen failed");
            // sshd refuses to start without its privilege separation folder.
            Directory.CreateDirectory("/run/sshd");
            var port = ServerProgram.FreePort();
            var process = Process.Start(new ProcessStartInfo("/usr/sbin/sshd",
                ["-D", "-e", "-f", "/dev/null", "-p", port.ToString(), "-o", "ListenAddress=127.0.0.1",
                 "-o", "HostKey=" + Path.Combine(folder, "host_key"), "-o", "PidFile=none", "-o", "UsePAM=no"])
            { RedirectStandardError = true })!;
            process.ErrorDataReceived += (_, _) => { };
            process.BeginErrorReadLine();
            ServerProgram.WaitListening(port);
            return new LocalSshd(process, folder, port);
        }

        public void Dispose()
        {
            try { _process.Kill(entireProcessTree: true); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
            _process.Dispose();
            Directory.Delete(_folder, true);
        }
    }
}
