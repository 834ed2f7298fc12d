using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace belmetro.core.Server;

internal class PortListener
{
    public delegate void IncomingConnectionDelegate(Socket connectedSocket);

    public static int NoOfThreadsForConnectionsListeners = 0;
    private static readonly Microsoft.Extensions.Logging.ILogger Log = belmetro.core.Utils.CoreLog.For("PortListener");

    private volatile bool _isListening;
    private Socket? _listener;
    private readonly object _syncLock = new();

    /// The port actually bound: `port` when it was positive, otherwise the one the
    /// operating system gave out. Only meaningful once `Start` has returned.
    public int Port { get; private set; }

    public void Start(int port)
    {
        // A second Start while listening is ignored and keeps the first port.
        if (_isListening) return;

        _listener = Bind(port);
        // Read back from the socket because port 0 asks the OS to pick one.
        Port = ((IPEndPoint)_listener.LocalEndPoint!).Port;
        _isListening = true;
        NoOfThreadsForConnectionsListeners++;
        new Thread(IncomingListener)
        {
            IsBackground = true,
            Name = $"BelmeTro listener :{Port}"
        }.Start();
    }

    /// <summary>
    /// Listens on the IPv6 wildcard with dual mode when the OS supports IPv6.
    /// Falls back to IPv4 when that fails for any reason other than the port
    /// being taken or access being denied, which are thrown instead.
    /// </summary>
    private static Socket Bind(int port)
    {
        if (Socket.OSSupportsIPv6)
        {
            var dual = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // DualMode has to be set before Bind so IPv4 clients are accepted on the same
                // socket.
                dual.DualMode = true;
                dual.Bind(new IPEndPoint(IPAddress.IPv6Any, port));
                dual.Listen(1000);
                return dual;
            }
            catch (SocketException ex) when (ex.SocketErrorCode != SocketError.AddressAlreadyInUse &&
                                             ex.SocketErrorCode != SocketError.AccessDenied)
            {
                // Swallowed so control falls through to the IPv4 attempt below.
                dual.Dispose();
            }
            catch
            {
                dual.Dispose();
                throw;
            }
        }

        var v4 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            v4.Bind(new IPEndPoint(IPAddress.Any, port));
            v4.Listen(1000);
            return v4;
        }
        catch
        {
            v4.Dispose();
            throw;
        }
    }

    public void Stop()
    {
        _isListening = false;
        try { _listener?.Dispose(); } catch (Exception) { }
    }

    private void IncomingListener()
    {
        var listener = _listener!;
        while (_isListening)
        {
            try
            {
                var client = listener.Accept();
                // Stop may run while Accept blocks. This check disposes a connection that arrived
                // too late.
                if (!_isListening)
                {
                    // Stopped between Accept and handing the connection over.
                    client.Dispose();
                    break;
                }

                OnIncomingConnection(client);
            }
            catch (ObjectDisposedException)
            {
                // Listener was stopped.
                break;
            }
            catch (SocketException) when (!_isListening)
            {
                // Stop disposing the socket can surface as a SocketException. Only then does the
                // loop end; other errors keep it accepting.
                break;
            }
            catch (Exception)
            {
                /* swallow errors on individual accepts */
            }
        }
    }

    public event IncomingConnectionDelegate? IncomingConnection;

    private void OnIncomingConnection(object connectedSocket)
    {
        var socket = (Socket)connectedSocket;
        try
        {
            if (IncomingConnection == null)
            {
                socket.Dispose();
                return;
            }
            // Handlers run one at a time, so a slow handler delays every later connection.
            lock (_syncLock)
            {
                IncomingConnection.Invoke(socket);
            }
        }
        catch (Exception ex)
        {
            // A failed handover closes the socket so the connection is not left open with no
            // owner.
            Log.LogError(ex, "An incoming connection could not be handed on");
            try
            {
                socket.Dispose();
            }
            catch (Exception) { }
        }
    }
}
