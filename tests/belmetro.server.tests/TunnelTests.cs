using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using belmetro.client.Forwarding;
using belmetro.core.Client;
using belmetro.server.Desktop;

namespace belmetro.server.tests;

/// <summary>
/// Tunnels (service 6) as BelmeTroServer runs them, used through the client library's ForwardClient
/// and LocalForward over a real core ClientManager: a tunnel made by the CLI's code to an echo
/// service on this machine, and the refusals.
/// </summary>
[Collection(ServerCollection.Name)]
public sealed class TunnelTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    private readonly ServerFixture _fixture;

    public TunnelTests(ServerFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task AGivenTunnel_IsListed_AndCarriesConnectionsBothWays_UntilTheSessionEnds()
    {
        using var echo = new EchoService();
        Assert.Equal(0, TestClients.Cli(null, "tunnel", "add", "web", $"127.0.0.1:{echo.Port}", "--description", "echo"));
        var name = TestClients.CreateUser("tun");
        Assert.Equal(0, TestClients.Cli(null, "user", "tunnel", name, "web", "yes"));
        var client = await Connect(name);
        using var tunnels = new ForwardClient(client.Channel(Services.Forwarding));
        using var forward = new LocalForward(tunnels, "web", 0);
        try
        {
            var listed = Assert.Single(await tunnels.ListAsync().WaitAsync(Wait));
            Assert.Equal(("web", 0, "echo"), (listed.Name, listed.Kind, listed.Description));

            // Several connections at once, one of them a few megabytes, each echoed back whole; a
            // connection closed here closes at the service.
            await Task.WhenAll(new[] { 10, 100_000, 4 << 20 }.Select(size => EchoThrough(forward.Port, size))).WaitAsync(Wait);
            await TestClients.Until(() => forward.Connections == 0 && echo.Open == 0);

            // One still open ends at the service when the session ends.
            using var open = new TcpClient();
            await open.ConnectAsync(IPAddress.Loopback, forward.Port);
            await Echo(open.GetStream(), 1000);
            Assert.Equal(1, echo.Open);
            client.Dispose();
            await TestClients.Until(() => echo.Open == 0);
        }
        finally { client.Dispose(); }
    }

    [Fact]
    public async Task Opens_AreRefusedWithTheReason()
    {
        using var echo = new EchoService();
        Assert.Equal(0, TestClients.Cli(null, "tunnel", "add", "secret", $"127.0.0.1:{echo.Port}"));
        var client = await Connect(TestClients.CreateUser("tun"));
        using var tunnels = new ForwardClient(client.Channel(Services.Forwarding));
        using var forward = new LocalForward(tunnels, "secret", 0);
        try
        {
            Assert.Empty(await tunnels.ListAsync().WaitAsync(Wait));
            foreach (var tunnel in new[] { "secret", "nosuch" })
                Assert.Equal($"The tunnel {tunnel} is not given to this account",
                    (await Assert.ThrowsAsync<IOException>(() => tunnels.OpenAsync(tunnel).WaitAsync(Wait))).Message);
            Assert.Equal("The server's remote desktop (Desktop) is not given to this account",
                (await Assert.ThrowsAsync<IOException>(() => tunnels.OpenAsync(DesktopSources.BuiltInTunnelPrefix + "Desktop").WaitAsync(Wait))).Message);

            // Through the local port, the connection is closed and the reason reported.
            var problem = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            forward.Changed += why => { if (why != null) problem.TrySetResult(why); };
            using var refused = new TcpClient();
            await refused.ConnectAsync(IPAddress.Loopback, forward.Port);
            Assert.Equal(0, await refused.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(Wait));
            Assert.Equal("The tunnel secret is not given to this account", await problem.Task.WaitAsync(Wait));
            Assert.Equal(0, echo.Accepted);
        }
        finally { client.Dispose(); }
    }

    /// <summary>Logged in for tunnels over three connections, as the client program does, so messages may pass each other.</summary>
    private async Task<ClientManager> Connect(string user)
    {
        var client = new ClientManager("127.0.0.1", _fixture.Server.FilePort, 3, user, TestClients.Password)
        {
            TrustedServerFingerprint = _fixture.Server.Fingerprint
        };
        Assert.Null(await TestClients.LogIn(client, Services.Forwarding));
        return client;
    }

    private static async Task EchoThrough(int port, int size)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        await Echo(tcp.GetStream(), size);
    }

    /// <summary>Sends random bytes while reading them back, and compares.</summary>
    private static async Task Echo(NetworkStream stream, int size)
    {
        var sent = RandomNumberGenerator.GetBytes(size);
        var back = new byte[size];
        var writing = stream.WriteAsync(sent).AsTask();
        await stream.ReadExactlyAsync(back);
        await writing;
        Assert.True(sent.AsSpan().SequenceEqual(back));
    }

    /// <summary>A TCP service on 127.0.0.1 that sends back what it is sent, counting its connections.</summary>
    private sealed class EchoService : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private int _accepted, _open;

        public EchoService()
        {
            _listener.Start();
            _ = AcceptAsync();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public int Accepted => Volatile.Read(ref _accepted);
        public int Open => Volatile.Read(ref _open);

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient connection;
                try { connection = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                Interlocked.Increment(ref _accepted);
                Interlocked.Increment(ref _open);
                _ = Task.Run(async () =>
                {
                    using (connection)
                        try { await connection.GetStream().CopyToAsync(connection.GetStream()); }
                        catch (IOException) { }
                    Interlocked.Decrement(ref _open);
                });
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
