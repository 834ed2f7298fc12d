using System.Net;
using System.Net.Sockets;

namespace belmetro.client.Forwarding;

/// <summary>
/// A port on 127.0.0.1 for one tunnel: every connection made to it is carried through the tunnel, so
/// a program on this computer reaches the service behind the server as if it ran here.
/// </summary>
public sealed class LocalForward : IDisposable
{
    private readonly ForwardClient _client;
    private readonly string _tunnel;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private int _connections;

    /// <summary>Opens the port at once, a free one when port is 0; a port that cannot be had throws <see cref="SocketException"/>.</summary>
    public LocalForward(ForwardClient client, string tunnel, int port)
    {
        _client = client;
        _tunnel = tunnel;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    /// <summary>The port listened on, on 127.0.0.1.</summary>
    public int Port { get; }

    /// <summary>Connections being carried now.</summary>
    public int Connections => Volatile.Read(ref _connections);

    /// <summary>Raised, off the UI thread, when a connection comes or goes; with the reason when one could not be carried.</summary>
    public event Action<string?>? Changed;

    private async Task AcceptAsync()
    {
        while (true)
        {
            Socket socket;
            try { socket = await _listener.AcceptSocketAsync(_stop.Token).ConfigureAwait(false); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
            _ = CarryAsync(socket);
        }
    }

    /// <summary>Opens the tunnel for one accepted connection and carries it both ways; the first direction to end closes both.</summary>
    private async Task CarryAsync(Socket socket)
    {
        Interlocked.Increment(ref _connections);
        Changed?.Invoke(null);
        string? problem = null;
        using (var local = new NetworkStream(socket, ownsSocket: true))
        {
            try
            {
                await using var remote = await _client.OpenAsync(_tunnel, _stop.Token).ConfigureAwait(false);
                await Task.WhenAny(Pump(local, remote, _stop.Token), Pump(remote, local, _stop.Token)).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { problem = ex.Message; }
        }
        Interlocked.Decrement(ref _connections);
        Changed?.Invoke(problem);
    }

    private static async Task Pump(Stream from, Stream to, CancellationToken cancellationToken)
    {
        var buffer = new byte[32 * 1024];
        try
        {
            int read;
            while ((read = await from.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                await to.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException or OperationCanceledException) { }
    }

    /// <summary>Stops listening and closes the connections being carried.</summary>
    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}
