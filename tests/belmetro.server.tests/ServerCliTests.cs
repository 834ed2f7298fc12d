using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using belmetro.core.Client;
using belmetro.server;
using Newtonsoft.Json.Linq;

namespace belmetro.server.tests;

/// <summary>
/// The belmetro-server program itself, as its own process: run, the typed console commands,
/// the management commands on the JSON files, and the systemd commands through the stand-ins
/// in stubs/bin. Each test has a data folder of its own.
/// </summary>
public sealed class ServerCliTests : IDisposable
{
    private const string Password = TestClients.Password;
    private readonly string _data = Path.Combine(Path.GetTempPath(), "belmetro-cli-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_data)) Directory.Delete(_data, true);
    }

    [Fact]
    public void Run_ListensOnBothPorts_AndATakenPortExits3()
    {
        var (port, adminPort) = (ServerProgram.FreePort(), ServerProgram.FreePort());
        using var server = ServerProgram.Start(null, "run", "--data-dir", _data, "--port", port.ToString(), "--admin-port", adminPort.ToString());
        try
        {
            ServerProgram.WaitListening(port);
            ServerProgram.WaitListening(adminPort);

            // A second server on the same ports cannot start.
            var second = ServerProgram.Run(null, "run", "--data-dir", _data, "--port", port.ToString(), "--admin-port", (adminPort + 1).ToString());
            Assert.Equal(3, second.Code);
            Assert.Contains("already in use", second.Out + second.Err);
        }
        finally
        {
            server.Kill(entireProcessTree: true);
            server.WaitForExit(10000);
        }
    }

    [Fact]
    public async Task ConsoleCommands_WorkWithAClientConnected()
    {
        Assert.Equal(0, ServerProgram.Run(Password, "user", "add", "dora", "--password-stdin", "--data-dir", _data).Code);
        var (port, adminPort) = (ServerProgram.FreePort(), ServerProgram.FreePort());
        // script gives the server a terminal: the console commands read only from one.
        using var server = ServerProgram.Start("script", "-qfec",
            $"dotnet {ServerProgram.Dll} run --data-dir {_data} --port {port} --admin-port {adminPort}", "/dev/null");
        try
        {
            await TypeCommands(server, port, adminPort);
        }
        finally
        {
            if (!server.HasExited) server.Kill(entireProcessTree: true);
            server.WaitForExit(10000);
        }
    }

    private static async Task TypeCommands(Process server, int port, int adminPort)
    {
        var output = new StringBuilder();
        server.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        server.BeginOutputReadLine();
        ServerProgram.WaitListening(port);

        using var client = new ClientManager("127.0.0.1", port, 1, "dora", Password);
        var disconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        client.Disconnected += () => disconnected.TrySetResult();
        Assert.Null(await TestClients.LogIn(client, Services.FileServer));

        string Typed(string command, string expect)
        {
            server.StandardInput.WriteLine(command);
            server.StandardInput.Flush();
            var until = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < until)
            {
                lock (output)
                    if (output.ToString().Contains(expect)) return output.ToString();
                Thread.Sleep(50);
            }
            lock (output) throw new TimeoutException($"'{command}' did not print '{expect}':\n{output}");
        }

        Typed("status", $"Files on port {port}, administration on {adminPort}");
        Typed("status", "1 session(s)");
        Typed("sessions", "Regular");
        Typed("help", "While running");
        server.StandardInput.WriteLine("disconnect dora");
        server.StandardInput.Flush();
        Assert.Same(disconnected.Task, await Task.WhenAny(disconnected.Task, Task.Delay(20000)));
        server.StandardInput.WriteLine("stop");
        server.StandardInput.Flush();
        Assert.True(server.WaitForExit(20000), "stop did not end the server");
        Assert.Equal(0, server.ExitCode);
    }

    [Fact]
    public void ManagementCommands_ChangeTheJsonFiles()
    {
        JToken Json(string file) => JToken.Parse(File.ReadAllText(Path.Combine(_data, file)));
        string[] With(params string[] args) => [.. args, "--data-dir", _data];

        // --must-change is a flag: --admin after it still counts.
        Assert.Equal(0, ServerProgram.Run(Password, With("user", "add", "bob", "--password-stdin", "--must-change", "--admin")).Code);
        var bob = Json("ServerUserSettings.json").Single(u => (string?)u["Username"] == "bob");
        Assert.True((bool)bob["IsAdmin"]!);
        Assert.True((bool)bob["MustChangePassword"]!);
        Assert.Equal(0, ServerProgram.Run(null, With("user", "disable", "bob")).Code);
        Assert.False((bool)Json("ServerUserSettings.json").Single(u => (string?)u["Username"] == "bob")["IsEnabled"]!);
        Assert.Contains("\"name\": \"bob\"", ServerProgram.Run(null, With("user", "list", "--json")).Out);

        var folder = Directory.CreateDirectory(Path.Combine(_data, "..", Path.GetFileName(_data) + "-files")).FullName;
        try
        {
            Assert.Equal(0, ServerProgram.Run(null, With("share", "add", "bob", "Files", folder, "--read-only")).Code);
            var share = Json("ServerUserSettings.json").Single(u => (string?)u["Username"] == "bob")["FileShareList"]!.Single();
            Assert.Equal(folder, (string?)share["Path"]);
            Assert.True((bool)share["IsReadOnly"]!);
            Assert.Equal(0, ServerProgram.Run(null, With("share", "remove", "bob", "Files")).Code);
            Assert.Empty(Json("ServerUserSettings.json").Single(u => (string?)u["Username"] == "bob")["FileShareList"]!);
            // A refused folder (the server's own data) leaves no share behind.
            Assert.Equal(2, ServerProgram.Run(null, With("share", "add", "bob", "Data", _data)).Code);
            Assert.Empty(Json("ServerUserSettings.json").Single(u => (string?)u["Username"] == "bob")["FileShareList"]!);
        }
        finally { Directory.Delete(folder); }

        Assert.Equal(0, ServerProgram.Run(null, With("tunnel", "add", "web", "127.0.0.1:8080")).Code);
        Assert.Equal(8080, (int)Json("ServerCoreSettings.json")["Tunnels"]!.Single()["Port"]!);
        Assert.Contains("ssh", ServerProgram.Run(null, With("tunnel", "presets")).Out);
        Assert.Equal(0, ServerProgram.Run(null, With("tunnel", "remove", "web")).Code);
        Assert.Empty(Json("ServerCoreSettings.json")["Tunnels"]!);

        Assert.Equal(0, ServerProgram.Run(null, With("config", "set", "max-sessions-per-user", "5")).Code);
        Assert.Equal(5, (int)Json("ServerCoreSettings.json")["MaxSessionsPerUser"]!);
        Assert.Contains("5", ServerProgram.Run(null, With("config", "show", "--json")).Out);
        // Let through by the command's range, refused by the settings check: a usage error.
        var refused = ServerProgram.Run(null, With("config", "set", "log-folder-limit-mb", "50"));
        Assert.Equal(2, refused.Code);
        Assert.Contains("log folder limit", refused.Err);

        var identity = ServerProgram.Run(null, With("identity"));
        Assert.Equal(0, identity.Code);
        Assert.True(File.Exists(Path.Combine(_data, "server-identity.key")));
        Assert.Contains($"data       {_data}", ServerProgram.Run(null, With("paths")).Out);

        Assert.Equal(5, ServerProgram.Run(null, With("user", "remove", "nobody")).Code);
        Assert.Equal(2, ServerProgram.Run(null, With("frobnicate")).Code);
    }

    private static string SourceFile([System.Runtime.CompilerServices.CallerFilePath] string path = "") => path;

    [Fact]
    public void SystemdCommands_PrintTheUnit_AndInstallThroughTheStandIns()
    {
        var unit = ServerProgram.Run(null, "systemd-unit", "--user", "svc", "--name", "bt");
        Assert.Equal(0, unit.Code);
        Assert.Contains("Type=notify", unit.Out);
        Assert.Contains("User=svc", unit.Out);
        Assert.Contains("Environment=BELMETRO_SERVER_DATA=/var/lib/bt", unit.Out);

        var name = "belmetro-test-" + Guid.NewGuid().ToString("N")[..8];
        var log = Path.Combine(Path.GetTempPath(), name + ".log");
        var stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourceFile())!, "../../stubs/bin"));
        Assert.True(File.Exists(Path.Combine(stubs, "systemctl")), stubs);
        var env = new Dictionary<string, string>
        {
            ["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH"),
            ["BELMETRO_STUB_LOG"] = log
        };
        if (!Environment.IsPrivilegedProcess)
        {
            // Refused before anything is written.
            Assert.Equal(4, ServerProgram.Run(null, env, "install", "--name", name).Code);
            return;
        }

        // Install checks that systemd runs, by its folder; this machine has none.
        var marker = "/run/systemd/system";
        var made = !Directory.Exists(marker);
        Directory.CreateDirectory(marker);
        try
        {
            Assert.Equal(0, ServerProgram.Run(null, env, "install", "--name", name, "--user", name).Code);
            Assert.Contains("Type=notify", File.ReadAllText($"/etc/systemd/system/{name}.service"));
            Assert.Equal(0, ServerProgram.Run(null, env, "uninstall", "--name", name).Code);
            Assert.False(File.Exists($"/etc/systemd/system/{name}.service"));
            var calls = File.ReadAllLines(log);
            Assert.Contains(calls, c => c.StartsWith($"useradd --system --home-dir /var/lib/{name}", StringComparison.Ordinal));
            Assert.Contains($"systemctl enable --now {name}", calls);
            Assert.Contains($"systemctl disable --now {name}", calls);
        }
        finally
        {
            if (made) Directory.Delete(marker);
            File.Delete($"/etc/systemd/system/{name}.service");
            if (Directory.Exists($"/var/lib/{name}")) Directory.Delete($"/var/lib/{name}", true);
            File.Delete(log);
        }
    }
}

/// <summary>Runs the belmetro-server program built beside the tests.</summary>
internal static class ServerProgram
{
    public static string Dll => Path.Combine(AppContext.BaseDirectory, "belmetro-server.dll");

    public static (int Code, string Out, string Err) Run(string? stdin, params string[] args) => Run(stdin, null, args);

    public static (int Code, string Out, string Err) Run(string? stdin, Dictionary<string, string>? env, params string[] args)
    {
        using var process = Start(null, env, args);
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (stdin != null) process.StandardInput.WriteLine(stdin);
        process.StandardInput.Close();
        if (!process.WaitForExit(60000))
        {
            process.Kill(entireProcessTree: true);
            throw new TimeoutException("belmetro-server " + string.Join(' ', args) + " did not end");
        }
        return (process.ExitCode, output.Result, error.Result);
    }

    /// <summary>The program, or with <paramref name="program"/> another one (given the whole command line).</summary>
    public static Process Start(string? program, params string[] args) => Start(program, null, args);

    private static Process Start(string? program, Dictionary<string, string>? env, string[] args)
    {
        var info = new ProcessStartInfo(program ?? "dotnet")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        if (program == null) info.ArgumentList.Add(Dll);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // Each run names its data folder; none comes from this process.
        info.Environment.Remove("BELMETRO_SERVER_DATA");
        info.Environment.Remove("BELMETRO_DESKTOP_SOCKET");
        foreach (var (key, value) in env ?? []) info.Environment[key] = value;
        return Process.Start(info)!;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void WaitListening(int port)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < until)
            {
                Thread.Sleep(100);
            }
        }
    }
}
