using System.Net;
using System.Net.Sockets;
using System.Text;
using belmetro.core.Client;
using belmetro.core.Common;
using belmetro.core.Proxy;
using belmetro.core.Server;
using belmetro.core.Utils.Crypto;

namespace belmetro.core.tests;

/// <summary>
/// A real <see cref="ClientManager"/> against a real <see cref="ServerManager"/> on 127.0.0.1.
/// </summary>
public sealed class CoreSessionTests : IDisposable
{
    private const ushort EchoService = 1;
    private const string User = "alice";
    private const string Password = "correct horse";
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    private readonly ServerManager _server = new(false) { Identity = ServerIdentity.Ephemeral() };
    private readonly int _port;
    private readonly List<IDisposable> _cleanup = [];

    public CoreSessionTests()
    {
        _server.CheckLogin = (_, user, password) =>
            user == User && password == Password ? LoginVerdict.Accepted : LoginVerdict.WrongCredentials;
        // The echo service answers with the request's bytes reversed, compressed and encrypted.
        _server.RegisterService(new ServerService(EchoService, 1, 1, (msg, _, channel, _) =>
        {
            byte[] reply = (byte[])msg.RequiredData.Clone();
            Array.Reverse(reply);
            channel.Send(reply, msg.CommandId + 1, msg.ClientRoundtripId, null, false, true, true);
        }));
        _port = _server.ListenToPort(0);
    }

    public void Dispose()
    {
        foreach (var item in _cleanup)
            item.Dispose();
        _server.StopListening();
        _server.Dispose();
    }

    /// <summary>A client for the echo service, with its login outcome: null once validated, else the failure.</summary>
    private (ClientManager Client, Task<string?> LoggedIn) Client(string password, Action<ClientManager>? setup = null)
    {
        var client = new ClientManager("127.0.0.1", _port, 1, User, password);
        _cleanup.Add(client);
        client.UseService(EchoService, 1, 1);
        var outcome = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.Validated += _ => outcome.TrySetResult(null);
        client.ConnectionFailed += (_, message) => outcome.TrySetResult(message ?? "failed");
        setup?.Invoke(client);
        client.Connect();
        return (client, outcome.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task Login_then_compressed_encrypted_request_gets_its_answer()
    {
        var (client, loggedIn) = Client(Password);
        Assert.Null(await loggedIn);

        // Text compresses, random bytes do not; 400 KB spans several frames.
        var request = new byte[400_000];
        new Random(7).NextBytes(request.AsSpan(0, 200_000));
        Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("belmetro ", 22_000))).CopyTo(request, 200_000);

        Message reply = await client.Channel(EchoService)
            .SendSync(request, 40, false, true, true, false, false)
            .WaitAsync(Wait);

        Assert.Equal(41u, reply.CommandId);
        Assert.Equal(request.Reverse().ToArray(), reply.RequiredData);
    }

    [Fact]
    public async Task Wrong_password_is_refused()
    {
        var (_, loggedIn) = Client("wrong");
        Assert.NotNull(await loggedIn);
        Assert.Empty(_server.Sessions);
    }

    [Fact]
    public async Task Login_through_a_socks5_proxy()
    {
        using var proxy = new Socks5Proxy();
        var (client, loggedIn) = Client(Password, c => c.SetupProxy("127.0.0.1", proxy.Port, ProxyTypes.Socks5, null, null));
        Assert.Null(await loggedIn);
        Assert.Contains(_port, proxy.Targets);

        Message reply = await client.Channel(EchoService).SendSync([1, 2, 3], 40).WaitAsync(Wait);
        Assert.Equal(new byte[] { 3, 2, 1 }, reply.RequiredData);
    }

    /// <summary>
    /// The server stopping what it receives must stop the client sending (command 12, not 11,
    /// which tells the client its own receiving stopped).
    /// </summary>
    [Fact]
    public async Task Server_stopping_a_receive_stops_the_client_sending()
    {
        long received = 0;
        var first = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _server.RegisterService(new ServerService(2, 1, 1, (msg, _, channel, _) =>
        {
            Interlocked.Add(ref received, msg.Data?.Length ?? 0);
            if (first.TrySetResult())
                channel.StopReceiving(msg.MessageId);
        }));
        var (client, loggedIn) = Client(Password, c => c.UseService(2, 1, 1));
        Assert.Null(await loggedIn);

        var data = new byte[20_000_000];
        ServiceChannel channel = client.Channel(2);
        uint sendId = channel.Send(new MemoryStream(data), 50, null, null, true, false, false, false, false);
        channel.SetSpeedLimit(sendId, true, 400_000);
        await first.Task.WaitAsync(Wait);

        await Task.Delay(1500);
        long settled = Interlocked.Read(ref received);
        await Task.Delay(1500);
        Assert.Equal(settled, Interlocked.Read(ref received));
        Assert.True(settled < data.Length);
    }

    /// <summary>A plain stream send reports its end with every byte counted, padding left out.</summary>
    [Fact]
    public async Task Send_progress_ends_at_the_total()
    {
        var (client, loggedIn) = Client(Password);
        Assert.Null(await loggedIn);
        var done = new TaskCompletionSource<(ulong Total, ulong Sent)>(TaskCreationOptions.RunContinuationsAsynchronously);
        ServiceChannel channel = client.Channel(EchoService);
        channel.SendProgress += (reference, total, sent, _, isDone) =>
        {
            if (reference == 77 && isDone)
                done.TrySetResult((total, sent));
        };

        // Not a multiple of 16, and several frames long, so frames carry padding.
        channel.Send(new MemoryStream(new byte[1_000_003]), 60, null, null, true, false, false, false, false, 77);

        var (total, sent) = await done.Task.WaitAsync(Wait);
        Assert.Equal(1_000_003ul, total);
        Assert.Equal(total, sent);
    }

    /// <summary>
    /// A minimal SOCKS5 server (RFC 1928, no authentication, CONNECT only) that relays to the
    /// requested port on loopback.
    /// </summary>
    private sealed class Socks5Proxy : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public List<int> Targets { get; } = [];
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public Socks5Proxy()
        {
            _listener.Start();
            _ = AcceptAsync();
        }

        private async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    _ = ServeAsync(client);
                }
            }
            catch (Exception) { }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var head = new byte[2];
                await stream.ReadExactlyAsync(head);
                await stream.ReadExactlyAsync(new byte[head[1]]);
                await stream.WriteAsync(new byte[] { 5, 0 });

                var request = new byte[4];
                await stream.ReadExactlyAsync(request);
                int addressLength = request[3] switch { 1 => 4, 4 => 16, _ => stream.ReadByte() };
                await stream.ReadExactlyAsync(new byte[addressLength]);
                var portBytes = new byte[2];
                await stream.ReadExactlyAsync(portBytes);
                int port = portBytes[0] << 8 | portBytes[1];
                lock (Targets) Targets.Add(port);

                using var target = new TcpClient();
                await target.ConnectAsync(IPAddress.Loopback, port);
                await stream.WriteAsync(new byte[] { 5, 0, 0, 1, 0, 0, 0, 0, 0, 0 });
                var far = target.GetStream();
                await Task.WhenAny(stream.CopyToAsync(far), far.CopyToAsync(stream));
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
