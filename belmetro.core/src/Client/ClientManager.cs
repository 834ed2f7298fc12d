using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using belmetro.core.CommunicationObjects;
using belmetro.core.Common;
using belmetro.core.Partitioning;
using belmetro.core.SendQueue;
using belmetro.core.Utils;
using belmetro.core.Utils.Crypto;

namespace belmetro.core.Client;

public class ClientManager : IDisposable, IMessageTransport
{
    private static readonly ILogger Log = CoreLog.For(nameof(ClientManager));

    private ISendQueue? _clientSendQueue;
    private bool _canConnect;
    private int _speedLimit = int.MaxValue;
    private bool _isConnected;

    private readonly string _host;
    private readonly int _port;
    private bool _failedConnect;
    private string _sessionId = string.Empty;

    private readonly string _username;
    private readonly string _password;

    private bool _useProxy;
    private string _proxyServer;
    private int _proxyPort;
    private ProxyTypes _proxyType;
    private string _proxyUsername;
    private string _proxyPassword;

    private bool _hasSpeedLimit;

    private readonly MessageProxy _messageProxy =
        new(MessageProxy.RoleType.Client);

    private const string NoMessageKey = null;
    private readonly int _blockSize = 16;
    private string _innerCryptoKey;
    private readonly MessageMerger _defaultMessageMerger;
    private MessageMerger? _sessionMessageMerger;



    private readonly BandwidthCounter _bandwidthCounterUploadTotal = new();
    private readonly BandwidthCounter _bandwidthCounterDownloadTotal = new();
    private readonly BandwidthCounter _bandwidthCounterUploadPayload = new();
    private readonly BandwidthCounter _bandwidthCounterDownloadPayload = new();
    private readonly BandwidthCounter _bandwidthCounterUploadOverhead = new();
    private readonly BandwidthCounter _bandwidthCounterDownloadOverhead = new();
    private readonly BandwidthCounter _bandwidthCounterMessagesIn = new();
    private readonly BandwidthCounter _bandwidthCounterMessagesOut = new();

    private readonly object _connectionLock = new();

    /// <summary>
    /// How long the server may go without saying anything before the connection is declared
    /// dead. A heartbeat goes out after 10 seconds of quiet, so anything that has received
    /// no traffic for this long has also missed that heartbeat several times over, and is
    /// not coming back without being told so. Kept above anywhere the server itself idles,
    /// or this would hang up on a connection that is merely quiet.
    /// </summary>
    public TimeSpan ServerSilenceTimeout { get; set; } = TimeSpan.FromSeconds(45);
    private readonly List<FlowConnection> _validatedConnectionsList = [];
    private readonly Dictionary<string, ClientConnection> _connectedConnections = new();
    private readonly Dictionary<string, FlowConnection> _validatedConnections = new();

    private readonly object _tryConnectLock = new();
    private const int MaxTryReconnects = 0;
    private const int SleepBetweenReconnects = 5000;
    private volatile int _maxConnections;
    private bool _disposed;
    private readonly System.Threading.Timer _heartbeatTimer;


    private long _uploadPayload;
    private long _uploadOverhead;
    private long _downloadPayload;
    private long _downloadOverhead;

    /// <summary>
    /// Source of the per-operation channels handed out by <see cref="Channel"/> — lives as
    /// long as the connection, so a stream's progress is not lost between calls.
    /// </summary>
    private ServiceChannels? _channels;

    private ISendQueue Queue => _clientSendQueue
        ?? throw new InvalidOperationException(
            "There is no session yet: connect, and wait for Validated, before sending.");

    public double AvgTotalDownloadBandwidth => _bandwidthCounterDownloadTotal.GetBandwith();
    public double AvgTotalUploadBandwidth => _bandwidthCounterUploadTotal.GetBandwith();
    public double AvgOverheadUploadBandwidth => _bandwidthCounterUploadOverhead.GetBandwith();
    public double AvgOverheadDownloadBandwidth => _bandwidthCounterDownloadOverhead.GetBandwith();
    public double AvgPayloadUploadBandwidth => _bandwidthCounterUploadPayload.GetBandwith();
    public double AvgPayloadDownloadBandwidth => _bandwidthCounterDownloadPayload.GetBandwith();

    public ByteTotals Totals => new(Interlocked.Read(ref _uploadPayload), Interlocked.Read(ref _uploadOverhead), Interlocked.Read(ref _downloadPayload), Interlocked.Read(ref _downloadOverhead));

    public ClientManager(string host, int port, int connections, string username, string password)
    {
        _host = host;
        _port = port;
        // Caps the parallel connections at 1 to 10; 0 or a negative count still gives one
        // connection, 25 gives ten. A server may lower it further in its login answer, never raise
        // it.
        _maxConnections = Math.Clamp(connections, 1, Globals.MaxConnectionsPerSession);
        _username = username;
        _password = password;


        // This merger has no key, so it only carries messages that need none. It is subscribed for
        // the whole life of the client, while the session merger is made after login and dropped
        // on Disconnect.
        _defaultMessageMerger = new(null);
        _defaultMessageMerger.MessageReceived += MessageReceived;

        // One-shot timer: it fires once after 5 seconds and is re-armed only at the end of each
        // tick. A slow tick therefore never overlaps the next one.
        _heartbeatTimer = new(HeartbeatTimerElapsed, null, SleepBetweenReconnects, Timeout.Infinite);
    }

    /// <summary>
    /// Send those funny null values if you do not wish to use a proxy.
    /// </summary>
    /// <param name="proxyServer"></param>
    /// <param name="proxyPort"></param>
    /// <param name="proxyType"></param>
    /// <param name="proxyUsername"></param>
    /// <param name="proxyPassword"></param>
    public void SetupProxy(string? proxyServer, int proxyPort, ProxyTypes proxyType, string? proxyUsername, string? proxyPassword)
    {
        _useProxy = true;

        if (string.IsNullOrEmpty(proxyServer) || proxyType == ProxyTypes.None)
        {
            _useProxy = false;
        }

        _proxyServer = proxyServer!;
        _proxyPort = proxyPort;
        _proxyType = proxyType;
        _proxyUsername = proxyUsername!;
        _proxyPassword = proxyPassword!;
    }

    /// <summary>When set before connecting, join datastreams are handed over as borrowed views
    /// for the callback to copy as needed, instead of being buffered whole — see
    /// <see cref="Communication.DataStreamLease"/>.</summary>
    public bool StreamPayloadsInPlace { get; set; }

    private void HeartbeatTimerElapsed(object? timerStart)
    {
        // Stops the timer while this tick runs; the finally block re-arms it even if the tick
        // throws.
        _heartbeatTimer.TryChange(Timeout.Infinite, Timeout.Infinite);
        try
        {
            List<KeyValuePair<string, ClientConnection>> connections;
            lock (_tryConnectLock)
            {
                // Takes a snapshot under the lock, because disconnect handlers remove entries from
                // the dictionary while this loop may be sending.
                connections = _connectedConnections.ToList();
            }

            foreach (KeyValuePair<string, ClientConnection> connection in connections)
            {
                // Only validated connections get heartbeats. Before validation the tunnel keys and
                // the inner key may not exist yet.
                if (connection.Value.IsValidated)
                {
                    MessageSocket conn = connection.Value.ServerConnection;

                    // The server says nothing between sessions and answers every message of
                    // one, so silence here means the session is gone. Left alone, ClientManager
                    // stays "connected", a new send goes nowhere, and — worst of all — the
                    // application's auto-reconnect logic is never told to start. Dropping the
                    // socket lets the normal disconnect handling take over.
                    if (DateTime.Now - conn.LastReceived > ServerSilenceTimeout)
                    {
                        conn.Disconnect(
                            $"The server has not answered for {ServerSilenceTimeout.TotalSeconds:0} seconds");
                        // The disconnect handler removes this connection, so no heartbeat is sent
                        // on a socket that is being dropped.
                        continue;
                    }

                    TimeSpan timeDiff = DateTime.Now - conn.LastSent;
                    // The idle time is measured from the last send, not the last receive, so a
                    // busy sender never adds heartbeats. With the 5-second tick, the gap before a
                    // heartbeat runs from 10 to about 15 seconds.
                    if (timeDiff.TotalSeconds >= 10) // every 10 seconds of nothing sent
                    {
                        using IFramedMessageCreator fmc = new FramedMessageCreator(
                            data: null,
                            commandId: (uint)SystemMessages.Heartbeat,
                            clientRoundtripId: null,
                            serverRoundtripId: null,
                            isStream: false,
                            isSystemMessage: true,
                            useCompression: false,
                            useEncryption: false,
                            confirmMessage: false, // a heartbeat needs no confirmation
                            confirmWithChecksum: false,
                            password: _innerCryptoKey,
                            blockSize: _blockSize);

                        Log.LogDebug("Sending Heartbeat to {Id}, idle for {Seconds} seconds ago", conn.Id, timeDiff.TotalSeconds);

                        conn.Send(fmc.GetFirstFramedMessage(int.MaxValue));
                        // Stored so the heartbeat reply (SystemMessages.Heartbeat) can log the round-trip time
                        // from this moment.
                        connection.Value.HeartbeatSent = DateTime.Now;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Log.LogWarning("Heartbeat: " + e.Message);
        }
        finally
        {
            // Re-arms only if the timer still exists; after Dispose this does nothing, which ends
            // the tick loop.
            _heartbeatTimer.TryChange(SleepBetweenReconnects, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Declare a service this application wants to use, with the range of DATA VERSIONS of
    /// it that it can handle. Offer every service on every connection — see
    /// <c>belmetro-core-protocol.md</c>.
    /// </summary>
    /// <param name="serviceId">the service id (0-32767), agreed between the applications.</param>
    /// <param name="minVersion">lowest data version understood, 1 up.</param>
    /// <param name="maxVersion">highest data version understood.</param>
    /// <param name="required">If the server cannot grant any version in the range, the session
    /// is refused (the refused command goes to the receiver) and authentication fails, rather
    /// than silently running without the service.</param>
    public void UseService(ushort serviceId, uint minVersion, uint maxVersion, bool required = true)
    {
        // Id 0 is kept for session control traffic, so an application service may never use it.
        if (serviceId == 0)
        {
            throw new ArgumentException(
                "Service 0 is the session's own control traffic.", nameof(serviceId));
        }

        // Versions start at 1, and the range must not be inverted. For example, 2..2 is accepted
        // and 3..2 is rejected.
        if (minVersion == 0 || minVersion > maxVersion)
        {
            throw new ArgumentException(
                "A service needs a version range, from 1 up.", nameof(minVersion));
        }

        // Declaring a service twice replaces its range rather than offering it twice. The required
        // flag also follows the latest call.
        _offers.RemoveAll(o => o.ServiceId == serviceId);
        _offers.Add(new()
        {
            ServiceId = serviceId,
            MinVersion = minVersion,
            MaxVersion = maxVersion
        });

        // Only services in _required end the login when the server grants no version; the others
        // are simply missing from _granted.
        if (required)
        {
            _required.Add(serviceId);
        }
        else
        {
            _required.Remove(serviceId);
        }
    }

    /// <summary>
    /// The data version granted for a service this session, or null if it was not offered on
    /// this link. Use it to pick the right code path or wire layout — see
    /// <c>belmetro-core-protocol.md</c>.
    /// </summary>
    public uint? GrantedVersion(ushort serviceId)
    {
        // Before the login reply, or for a service the server did not grant, this is null.
        return _granted.TryGetValue(serviceId, out uint version) ? version : null;
    }

    /// <summary>
    /// A send channel for one operation under a service — its own id space and send queue, so
    /// operations on different channels never wait behind one another. See
    /// <c>belmetro-core-protocol.md</c> section 4.1: the parties pick the same channel number
    /// for one operation. Lives as long as the connection, so the channel's order is not lost
    /// between calls; use only channels for the same service with the same settings.
    /// </summary>
    public ServiceChannel Channel(ushort serviceId)
    {
        // The channel set is created lazily on first use and kept from then on, so repeated calls
        // for one service return channels from the same set.
        return (_channels ??= new ServiceChannels(this)).For(serviceId);
    }

    public void SetDefaultMessageReceiver(ushort serviceId, IMessageReceiver? imr)
    {
        _messageProxy.SetDefaultMessageReceiver(serviceId, imr, Channel(serviceId));
    }

    void IMessageTransport.Subscribe(IMessageReceiver receiver, IMessageSender channel)
    {
        _messageProxy.SubscribeMessages(receiver, channel);
    }

    void IMessageTransport.Unsubscribe(IMessageReceiver receiver)
    {
        _messageProxy.UnSubscribeMessages(receiver);
    }

    string IMessageTransport.MessageKey => _innerCryptoKey;
    int IMessageTransport.BlockSize => _blockSize;

    public void Connect()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_tryConnectLock)
        {
            // A second Connect while connected, or while still connecting, is a no-op. The flag is
            // set under the lock, so only one caller starts the threads.
            if (_isConnected)
            {
                return; // already connected
            }
            _isConnected = true; // set flag if there are multiple threads calling Connect
        }

        _failedConnect = false;
        _canConnect = true;
        // An empty session id means the first connection logs in rather than joins. Later
        // connections see the id set from the login reply.
        _sessionId = string.Empty;
        // Each Connect gets a new generation. Threads started for an older one stop at their next
        // check, so a Disconnect followed by a Connect never mixes two sessions' connections.
        int generation = Interlocked.Increment(ref _generation);
        StartConnecting(generation);
    }

    /// <summary>Start one thread that makes (or completes) a connection.</summary>
    private void StartConnecting(int generation)
    {
        new Thread(() => TryConnect(generation)) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Drop every connection and go away for good. The client will not reconnect; the
    /// application is expected to know the connection is down and start over with
    /// <see cref="Connect"/> when it wants to.
    /// </summary>
    public void Disconnect()
    {
        // Detached before anything else, so messages still arriving on closing sockets are not
        // merged into a session that is ending.
        if (_sessionMessageMerger != null)
        {
            _sessionMessageMerger.MessageReceived -= MessageReceived;
            _sessionMessageMerger = null;
        }

        if (_clientSendQueue != null)
        {
            _clientSendQueue.SendProgressUpdate -= _clientSendQueue_SendProgressUpdate;
            _clientSendQueue.Dispose();
            _clientSendQueue = null;
        }

        // Cleared before the sockets are closed, so the disconnect handlers do not start
        // replacement connections.
        _canConnect = false;
        lock (_tryConnectLock)
        {
            _isConnected = false;
        }

        // Copied out under the lock: Disconnect() below ends in
        // Disconnected → EndSession → Disconnect again, which changes the
        // dictionary — a foreach enumerating the live dictionary threw
        // "collection was modified" on it instead.
        List<MessageSocket> sockets;
        lock (_tryConnectLock)
        {
            sockets = _connectedConnections.Values.Select(cc => cc.ServerConnection).ToList();
        }

        foreach (MessageSocket conn in sockets)
        {
            conn.Disconnect("ClientManager disconnecting all");
        }
    }

    /// <summary>The client end of one connection attempt — the client's RSA keys are made
    /// once here and shared by every connection.</summary>
    private void TryConnect(int generation)
    {
        // The key pair is made once under a lock, even though several connecting threads may
        // arrive together. Every connection then shares it.
        lock (rsaLock)
        {
            // the client id, a secure and unique client key. 
            // the keys must be created once and used on all connections through the client  
            _clientRsa ??= RsaCrypto.GenerateRsaKeys(2048);
        }

        ClientConnection connectionToServer = new(_blockSize) { ClientRsaKeys = _clientRsa };
        TryConnect(connectionToServer, generation);
    }

    /// <summary>One connection's whole life, from connecting to handing it over or
    /// giving up — kept on its own thread so a slow attempt cannot hold up the rest.</summary>
    private void TryConnect(ClientConnection connectionToServer, int generation)
    {
        // Bails out before touching the network if Disconnect ran or a newer Connect started since
        // this thread was queued.
        if (!_canConnect || generation != Volatile.Read(ref _generation))
            return;

        MessageSocket conn = connectionToServer.ServerConnection;
        conn.StreamPayloadsInPlace = StreamPayloadsInPlace;
        conn.Disconnected += Conn_disconnect;
        conn.IncomingMessage += Conn_incomingMessage;
        conn.DataTransferred += Conn_DataTransferred;
        conn.MessageFailedToSend += Conn_MessageFailedToSend;
        conn.MessageSent += Conn_MessageSent;

        // Handlers are attached before Connect, so even a socket that fails at once is cleaned up
        // by the catch block.
        try
        {
            if (_useProxy)
            {
                conn.ProxyHost = _proxyServer;
                conn.ProxyPort = _proxyPort;
                conn.ProxyUser = _proxyUsername;
                conn.ProxyPass = _proxyPassword;
                conn.ProxyType = _proxyType;
            }
            conn.Connect(_host, _port);

            lock (_tryConnectLock)
            {
                // disconnect() may have started while connecting,
                // but since connect() blocks, disconnect will run first and then this will continue connecting...
                if (!_canConnect || _disposed || generation != _generation)
                {
                    conn.Disconnected -= Conn_disconnect;
                    conn.IncomingMessage -= Conn_incomingMessage;
                    conn.DataTransferred -= Conn_DataTransferred;
                    conn.MessageFailedToSend -= Conn_MessageFailedToSend;
                    conn.MessageSent -= Conn_MessageSent;

                    conn.Dispose();
                    return;
                }

                _connectedConnections.Add(conn.Id, connectionToServer);
            }
            // This short pause gives the new socket's read side time to start before the handshake
            // goes out.
            Task.Delay(100).Wait();

            OnConnectionConnected(conn.Id);
            connectionToServer.IsConnected = true;
            connectionToServer.ConnectionTime = DateTime.Now;
            connectionToServer.ReconnectionAttempts = 0;

            // Retained: its own bytes are part of what both sides sign.
            TunnelInitObject initUnenc = new()
            {
                PublicRsaKey = connectionToServer.ClientRsaKeys.PublicKey, // key for server to encrypt tunnel init and file tunnel keys with
                SessionId = string.Empty, // signal to server this client wants a new session
                Join = !string.IsNullOrEmpty(_sessionId), // this connection joins an existing session
                ProtocolMin = ProtocolVersion.Offered.Item1,
                ProtocolMax = ProtocolVersion.Offered.Item2,
                ClientNonce = RandomNumberGenerator.GetBytes(TunnelInitObject.ClientNonceLength),
                Services = new(_offers),
            };

            connectionToServer.Request = initUnenc;

            using IFramedMessageCreator fmc = new FramedMessageCreator(
                data: Wire.Encode(initUnenc),
                commandId: (uint)SystemMessages.InitConnection,
                clientRoundtripId: null,
                serverRoundtripId: null,
                isStream: false,
                isSystemMessage: true,
                useCompression: true,
                useEncryption: false,
                confirmMessage: false, // the first message is never confirmed.
                confirmWithChecksum: false, // is complete (it is the first message)
                password: null,
                blockSize: _blockSize); // here we go...

            // 32767 is the frame size passed for every handshake and control message here; the
            // heartbeat uses int.MaxValue.
            conn.Send(fmc.GetFirstFramedMessage(32767));
        }
        catch (Exception e)
        {
            connectionToServer.IsConnected = false;
            conn.Disconnected -= Conn_disconnect;
            conn.IncomingMessage -= Conn_incomingMessage;
            conn.DataTransferred -= Conn_DataTransferred;
            conn.MessageFailedToSend -= Conn_MessageFailedToSend;
            conn.MessageSent -= Conn_MessageSent;

            conn.Dispose();

            // -1 here to ignore MaxTryReconnects!
            // -1 lets the client try to connect forever unless cancelled by .Dispose() of ClientManager.
            if (connectionToServer.ReconnectionAttempts < 0)
            {
                Task.Delay(SleepBetweenReconnects).Wait();
                connectionToServer.ReconnectionAttempts++;
                TryConnect(connectionToServer, generation);
            }
            else
            {
                // When a session already exists and other connections are up, a failed extra
                // connection is only logged. Reporting it would tell the application the session
                // failed when it has not.
                if (!string.IsNullOrEmpty(_sessionId) && ConnectedCount > 0)
                {
                    connectionToServer.ServerConnection.Dispose();
                    Log.LogWarning("An extra connection to the server could not be made: " + e.Message);
                    return;
                }
                connectionToServer.ServerConnection.Dispose();
                lock (_tryConnectLock)
                {
                    // This attempt is over, so a later Connect may try again.
                    if (generation == _generation)
                    {
                        _isConnected = false;
                    }
                }
                OnConnectionFailed(null, e.Message);
            }
        }
    }

    private void Conn_MessageSent(string id, CreatedMessage msg)
    {
        _bandwidthCounterMessagesOut.AddByteCount(1);
        _clientSendQueue?.MessageSent(id, msg);
    }

    private void Conn_DataTransferred(bool isUpload, uint dataSize, int headerSize, int paddingSize)
    {
        if (isUpload)
        {
            // The counters take int, so dataSize is cast. Total is payload plus header plus
            // padding; for example, 1000 + 40 + 24 gives a total of 1064 and an overhead of 64.
            _bandwidthCounterUploadTotal.AddByteCount((int)dataSize + headerSize + paddingSize);
            _bandwidthCounterUploadPayload.AddByteCount((int)dataSize);
            _bandwidthCounterUploadOverhead.AddByteCount(headerSize + paddingSize);

            // The running byte totals use Interlocked, because several connections report on their
            // own threads; Totals reads them the same way.
            Interlocked.Add(ref _uploadPayload, dataSize);
            Interlocked.Add(ref _uploadOverhead, headerSize + paddingSize);
        }
        else
        {
            _bandwidthCounterDownloadTotal.AddByteCount((int)dataSize + headerSize + paddingSize);
            _bandwidthCounterDownloadPayload.AddByteCount((int)dataSize);
            _bandwidthCounterDownloadOverhead.AddByteCount(headerSize + paddingSize);

            Interlocked.Add(ref _downloadPayload, dataSize);
            Interlocked.Add(ref _downloadOverhead, headerSize + paddingSize);
        }
    }

    /// <summary>
    /// There are three different types to treat here:
    ///  1. This is the first packet we get back from server after a connection request
    ///     (We know this because we have not yet begun encrypting communication (crypto key)
    ///  2. This is a response to a message sent by us through the tunnel
    ///     (We know this because we check roundtrip)
    ///  3. This is a message sent by server to us only.
    ///     (We know this because roundtrip is not found (usually set to 0))..."
    /// </summary>
    private void Conn_incomingMessage(string id, Message msg, int headerSize, uint dataSize, int paddingSize)
    {
        // Outside the tunnel, only the handshake reply and the version refusal are accepted. Any
        // other cleartext message is dropped before it can reach session handling.
        if (!msg.ArrivedThroughTunnel)
        {
            // before the session key exists, messages double as the refusal channel:
            // 1 as address stickiness saying nothing admitted — the refusal never wrote
            // the address pin, so a redial on the fallback draws this one back — and 17
            // as the protocol-version rejection carrying the server's version range
            if (!(msg.IsSystemMessage && (msg.CommandId is (uint)SystemMessages.ConfirmConnection or (uint)SystemMessages.VersionRejected)))
                return;
        }

        if (msg.IsSystemMessage)
        {
            ClientConnection connectionToServer;
            lock (_tryConnectLock)
            {
                // The connection may have been removed by a disconnect racing this message; the
                // message is then dropped.
                if (!_connectedConnections.ContainsKey(id))
                {
                    return; // may have just disconnected
                }

                connectionToServer = _connectedConnections[id];
            }

            if (msg.CommandId == (uint)SystemMessages.ConfirmConnection)
            {
                // tunnel-init reply, arriving in response to the cleartext tunnel-init
                // this connection sent. Both branches below pin the connection into
                // _validatedConnections via the main flow at the bottom — there is no
                // second validation or registration path.
                if (msg.ArrivedThroughTunnel || connectionToServer.HandshakeReplyTaken)
                {
                    return; // second copy of the reply (configured redundancy): ignore
                }

                connectionToServer.HandshakeReplyTaken = true;

                // The reply is encrypted to this connection's public key, so only the holder of
                // the shared private key can read it.
                TunnelResponseObject initResp = Wire.Decode<TunnelResponseObject>(RsaCrypto.DecryptData(
                    MessageHelper.ExtractMessage(msg)!.RequiredData,
                    2048,
                    connectionToServer.ClientRsaKeys.PrivateKey,
                    RSAEncryptionPadding.OaepSHA512));

                // An unknown protocol version is refused before the signature is checked. Only
                // when the version is spoken is the server's identity verified.
                string? refused = ProtocolVersion.Speaks(initResp.Protocol)
                    ? CheckServerIdentity(initResp, connectionToServer.Request)
                    : ProtocolVersion.Describe(initResp.Protocol, initResp.Protocol, "server");

                if (refused != null)
                {
                    Log.LogWarning(refused);
                    // _failedConnect makes sure only the first failure is reported, since several
                    // connections can fail the same handshake.
                    if (!_failedConnect)
                    {
                        _failedConnect = true;
                        OnConnectionFailed(id, refused);
                    }
                    Disconnect();
                    return;
                }

                // The server key is stored only after the identity check passed. The
                // FlowConnection built below copies it.
                connectionToServer.ServerPublicRsaKey = initResp.PublicKey;

                // Only a login reply carries the session id and the granted versions; a join reply
                // keeps those from the first connection.
                if (initResp.NeedAuthentication)
                {
                    // the session this login will create, for the other connections to join
                    _sessionId = initResp.SessionId;

                    // which version of each requested service is governing this
                    // session, keyed by service id
                    _granted = initResp.Services.ToDictionary(g => (ushort)g.ServiceId, g => g.Version);

                    // a required service left out means this program cannot work the way it
                    // says, and the server says so with the refusal in a moment — the reason
                    // would otherwise be lost with the close that follows it
                    ushort[] unmatched = _required.Where(serviceId => !_granted.ContainsKey(serviceId)).ToArray();
                    // Even one required service the server left out stops the login before any
                    // credentials are sent.
                    if (unmatched.Length > 0)
                    {
                        string reason = "The server does not provide service "
                            + string.Join(", ", unmatched)
                            + " in a version this program speaks. It may be a different kind of server, or need updating.";
                        Log.LogWarning(reason);
                        if (!_failedConnect)
                        {
                            _failedConnect = true;
                            OnConnectionFailed(id, reason);
                        }
                        Disconnect();
                        return;
                    }
                }

                // stage the tunnel ciphers; they go live with the first tunnel payload
                connectionToServer.ServerConnection.SetTunnelCiphers(
                    initResp.TunnelClientSendKey,
                    initResp.TunnelClientSendNonce,
                    initResp.TunnelClientReceiveKey,
                    initResp.TunnelClientReceiveNonce);

                if (initResp.NeedAuthentication)
                {
                    byte[] request = Wire.Encode(new CredentialsAuthenticationObject()
                    {
                        UserName = _username,
                        Password = _password
                    });

                    using IFramedMessageCreator fmc = new FramedMessageCreator(
                        data: request,
                        commandId: (uint)SystemMessages.AuthenticateCredentials,
                        clientRoundtripId: null,
                        serverRoundtripId: null,
                        isStream: false,
                        isSystemMessage: true,
                        useCompression: true,
                        useEncryption: false,
                        confirmMessage: false,
                        confirmWithChecksum: false,
                        password: null,
                        blockSize: _blockSize);

                    connectionToServer.ServerConnection.Send(fmc.GetFirstFramedMessage(32767));
                }
                else
                {
                    // Prove possession of the inner key, bound to this connection's
                    // handshake nonce — see SessionJoinProof.
                    byte[] proof = SessionJoinProof.Compute(
                        _innerCryptoKey, initResp.JoinChallenge ?? [], _sessionId);

                    byte[] request = Wire.Encode(new JoinSessionObject
                    {
                        SessionId = _sessionId,
                        Proof = proof
                    });

                    using (IFramedMessageCreator fmc = new FramedMessageCreator(
                               data: request,
                               commandId: (uint)SystemMessages.JoinSession,
                               clientRoundtripId: null,
                               serverRoundtripId: null,
                               isStream: false,
                               isSystemMessage: true,
                               useCompression: true,
                               useEncryption: false,
                               confirmMessage: false,
                               confirmWithChecksum: false,
                               password: null,
                               blockSize: _blockSize))
                    {
                        connectionToServer.ServerConnection.Send(fmc.GetFirstFramedMessage(32767));
                    }

                    // Tell the server the tunnel actually came up by sending the first
                    // tunnel message. This extra connection sends nothing else — it only
                    // transfers secondary streams the primary connection requests.
                    using (IFramedMessageCreator fmc = new FramedMessageCreator(
                               data: null,
                               commandId: (uint)SystemMessages.ConnectionReady,
                               clientRoundtripId: null,
                               serverRoundtripId: null,
                               isStream: false,
                               isSystemMessage: true,
                               useCompression: true,
                               useEncryption: false,
                               confirmMessage: false,
                               confirmWithChecksum: false,
                               password: null,
                               blockSize: _blockSize))
                    {
                        connectionToServer.ServerConnection.Send(fmc.GetFirstFramedMessage(32767));
                    }

                    // A joining connection is validated here, without waiting for an answer. The
                    // server then drops it if the proof fails.
                    connectionToServer.IsValidated = true;
                    lock (_connectionLock)
                    {
                        FlowConnection flow = new()
                        {
                            Connection = connectionToServer.ServerConnection,
                            RsaKeys = _connectedConnections[id].ClientRsaKeys,
                            ReceiverPublicRsaKey = _connectedConnections[id].ServerPublicRsaKey,
                            Confirmed = true
                        };

                        _validatedConnectionsList.Add(flow);
                        _validatedConnections.Add(connectionToServer.ServerConnection.Id, flow);
                        // Validated fires once per session, on the first validated connection;
                        // later joins do not raise it again.
                        if (_validatedConnections.Count == 1)
                            OnValidated(id);
                    }
                }
            }
            else if (msg.CommandId == (uint)SystemMessages.VersionRejected)
            {
                // BelmeTro refusal: this build's data wire version is not one the
                // other end speaks. This tells the same thing the protocol version
                // ranges in the tunnel init reply do, arrived in a form that proves
                // nothing — the reply's guards only catch honest desynchronization.
                VersionRejectedObject? rejected = null;
                // A refusal that will not decode is still handled, with an empty server range, so
                // the failure is reported.
                try { rejected = Wire.Decode<VersionRejectedObject>(MessageHelper.ExtractMessage(msg)!); }
                catch (Exception) { }

                string text = ProtocolVersion.Describe(rejected?.ServerProtocolMin ?? 0, rejected?.ServerProtocolMax ?? 0, "server");
                Log.LogInformation(text);

                bool alreadyUp;
                lock (_connectionLock)
                {
                    alreadyUp = _validatedConnections.Count > 0;
                }

                // Once the session is up, an unauthenticated refusal may only close its own
                // connection.
                if (alreadyUp)
                {
                    // an extra connection being declined is as unverified as the notice
                    // itself — it must not take the session down
                    connectionToServer.ServerConnection.Disconnect("Unverified version refusal on an extra connection");
                    return;
                }

                if (!_failedConnect)
                {
                    _failedConnect = true;
                    OnConnectionFailed(id, text);
                }
                Disconnect();
            }
            // authentication response
            else if (msg.CommandId == (uint)SystemMessages.AuthenticationResponse)
            {
                // may happen after an invalidated session (second connection happened before we
                // received Validated, and ended up being disconnected and then re-connected).
                if (!msg.ArrivedThroughTunnel)
                {
                    return; // must be arrived through tunnel!
                }

                AuthenticationResponse resp = Wire.Decode<AuthenticationResponse>(MessageHelper.ExtractMessage(msg)!);

                // The inner key is stored even when login fails, so a later join attempt can use
                // whatever key the server sent.
                _innerCryptoKey = resp.InnerCryptoKey;

                if (resp.IsAuthenticated)
                {
                    // The server can only lower the connection count; 0 or a higher value keeps
                    // the client's own limit.
                    if (resp.MaxConnections > 0 && resp.MaxConnections < _maxConnections)
                    {
                        _maxConnections = resp.MaxConnections;
                    }

                    MustChangePassword = resp.MustChangePassword;

                    // The session merger and the send queue are made once per session. A second
                    // login answer does not replace the queue or its progress.
                    if (_sessionMessageMerger == null)
                    {
                        _sessionMessageMerger = new MessageMerger(_innerCryptoKey);
                        _sessionMessageMerger.MessageReceived += MessageReceived;
                        _sessionMessageMerger.MessageRefused += StopReceiving;
                        _clientSendQueue = new SendQueue.SendQueue();
                        // A speed limit received before the queue existed is applied now.
                        _clientSendQueue.SetSpeedLimit(_hasSpeedLimit, _speedLimit);
                        _clientSendQueue.Initialize(_connectionLock, _validatedConnectionsList, _innerCryptoKey, _blockSize);
                        _clientSendQueue.SendProgressUpdate += _clientSendQueue_SendProgressUpdate;
                    }

                    connectionToServer.IsValidated = true;
                    lock (_connectionLock)
                    {
                        FlowConnection flow = new FlowConnection
                        {
                            Connection = connectionToServer.ServerConnection,
                            RsaKeys = _connectedConnections[id].ClientRsaKeys,
                            ReceiverPublicRsaKey = _connectedConnections[id].ServerPublicRsaKey,
                            Confirmed = true
                        };
                        _validatedConnectionsList.Add(flow);
                        _validatedConnections.Add(connectionToServer.ServerConnection.Id, flow);
                        if (_validatedConnections.Count == 1)
                            OnValidated(id);
                    }

                    // and now we may start the rest of our connections...
                    int generation = Volatile.Read(ref _generation);
                    // The count starts at 1 because this connection is the first. With
                    // _maxConnections at 4, three more threads start, each joining with the new
                    // session id.
                    for (int count = 1; count < _maxConnections; count++)
                    {
                        StartConnecting(generation);
                    }
                }
                else if (!_failedConnect)
                {
                    // the server answered and said no — say so once
                    _failedConnect = true;
                    // Server text is cut to 200 characters so a long status cannot flood the
                    // failure message.
                    OnConnectionFailed(id, string.IsNullOrWhiteSpace(resp.Status) ? "Connection not accepted by the server" : resp.Status.Length > 200 ? resp.Status[..200]:resp.Status);
                    Disconnect();
                }

            }
            else if (msg.CommandId == (uint)SystemMessages.StopSendTransfer)
            {
                StopTransferObject sto = Wire.Decode<StopTransferObject>(MessageHelper.ExtractMessage(msg, _innerCryptoKey)!);

                // Read the send data before handling the stop: the stop completes the send
                // stream synchronously, which may let the application free the resources that
                // the stream's metadata references.
                StreamReference? sendData = Queue.GetSendDataFromMessageId(sto.MessageId);

                MessageMerger.StopReturnObject? smro = _sessionMessageMerger!.SenderStop(sto.MessageId);

                // Only streams pass the stop on to receivers; a stopped plain message is dropped
                // quietly.
                if (smro is { IsStream: true })
                {
                    _messageProxy.PushStopMessage(
                        smro.ClientRoundtripId, smro.ServerRoundtripId, sendData?.SendId ?? 0, smro.MessageId, smro.CommandId);
                }
            }
            else if (msg.CommandId == (uint)SystemMessages.StopReceiveTransfer)
            {
                // stop sending
                StopTransferObject sto = Wire.Decode<StopTransferObject>(MessageHelper.ExtractMessage(msg, _innerCryptoKey)!);

                uint sendId = Queue.GetSendIdFromMessageId(sto.MessageId);
                // 0 means the message is not in this client's send queue, so there is nothing to
                // stop.
                if (sendId > 0)
                {
                    StopSending(sendId);
                }
            }
            else if (msg.CommandId == (uint)SystemMessages.Heartbeat)
            {
                // HeartbeatSent keeps its default until a heartbeat has gone out, so a reply
                // before that logs a meaningless time.
                TimeSpan roundTripTime = DateTime.Now - connectionToServer.HeartbeatSent;
                Log.LogDebug("Heartbeat responded from connection {ConnectionId}, Roundtrip {Ms} ms", connectionToServer.ServerConnection.Id, roundTripTime.TotalMilliseconds);
            }
            else if (msg.CommandId == (uint)SystemMessages.LostSession)
            {
                // The server is shutting this connection down: disconnecting silently,
                // or (worse) with a disconnect only it initiated, would be
                // indistinguishable from the thousand ways a socket dies on its own.
                EndSession();
            }
            else if (msg.CommandId == (uint)SystemMessages.ConfirmMessagePartition)
            {
                BusinessObjectMessagePartitionConfirmRequest? confReq;
                using (MemoryStream ms = new(MessageHelper.ExtractMessage(msg, _innerCryptoKey)!.RequiredData))
                {
                    confReq = ProtoBuf.Serializer.Deserialize<BusinessObjectMessagePartitionConfirmRequest>(ms);
                }

                BusinessObjectMessagePartitionConfirmResponse? confirmResponse;
                // Without a session merger there is nothing to confirm, and no response is sent.
                confirmResponse = _sessionMessageMerger?.ConfirmMessagePartition(confReq);
                if (confirmResponse != null)
                {
                    Queue.SendMessagePartitionConfirmResponse(confirmResponse);
                }
            }
            else if (msg.CommandId == (uint)SystemMessages.ConfirmMessagePartitionResponse)
            {
                BusinessObjectMessagePartitionConfirmResponse crsp;
                using (MemoryStream ms = new(MessageHelper.ExtractMessage(msg, _innerCryptoKey)!.RequiredData))
                {
                    crsp = ProtoBuf.Serializer.Deserialize<BusinessObjectMessagePartitionConfirmResponse>(ms);
                }
                Queue.GetMessagePartitionConfirmResponse(crsp);
            }
            else if (msg.CommandId == (uint)SystemMessages.ChangePasswordResponse)
            {
                // the answer to ChangePasswordAsync — complete whoever asked under the
                // number it asked with
                ChangePasswordResponseObject response = Wire.Decode<ChangePasswordResponseObject>(MessageHelper.ExtractMessage(msg, _innerCryptoKey)!);
                PasswordChangeAnswered(response);
            }
            else if (msg.CommandId == (uint)SystemMessages.SetClientSpeedLimit)
            {
                SpeedLimitObject speedLimit = Wire.Decode<SpeedLimitObject>(MessageHelper.ExtractMessage(msg, _innerCryptoKey)!);

                // Kept in fields too, so a queue created later starts with the same limit.
                _speedLimit = speedLimit.SpeedLimit;
                _hasSpeedLimit = speedLimit.HasSpeedLimit;
                Queue.SetSpeedLimit(speedLimit.HasSpeedLimit, speedLimit.SpeedLimit);
            }
        }
        else
        {
            // normal (custom) messages, with custom header, merge here...
            _sessionMessageMerger?.AddMessage(msg);
            _bandwidthCounterMessagesIn.AddByteCount(1);
        }
    }

    private void MessageReceived(Message msg)
    {
        if (msg.HasClientRoundTripId)
        {
            _messageProxy.PushMessage(msg);
            return;
        }
        _messageProxy.PushMessage(msg);
    }

    /// <summary>
    /// Number of connections currently connected to the server (not necessarily validated yet)
    /// </summary>
    public int ConnectedCount
    {
        get
        {
            lock (_tryConnectLock)
            {
                return _connectedConnections.Count;
            }
        }
    }

    /// <summary>
    /// The thumbprint the application expects this server to have. It must
    /// come out of band — see <see cref="belmetro.core.Utils.Crypto.ServerIdentity"/>. Leave
    /// it unset to trust on first use.
    /// </summary>
    public string? TrustedServerFingerprint { get; set; }

    /// <summary>The fingerprint the server actually presented, once a connection is up.</summary>
    public string? ServerFingerprint { get; private set; }

    /// <summary>
    /// The first server the application dealt with, handed its thumbprint so it can be kept
    /// — that is trust on first use, and trusting is otherwise a thing the application must
    /// do deliberately (see <see cref="belmetro.core.Utils.Crypto.ServerIdentity"/>).
    /// </summary>
    public event Action<string>? ServerIdentityFirstSeen;

    /// <summary>
    /// Asked when the server's identity is not the one trusted for this account: the one
    /// expected, and the one just presented. Answering yes stores the new thumbprint, and
    /// the connection continues — refusing leaves nothing sent, and no second chance to be
    /// asked.
    /// </summary>
    public Func<string, string, bool>? ApproveChangedServerIdentity { get; set; }

    /// <summary>
    /// Asked when the application has no trusted identity yet and the server's one must be
    /// decided from zero, with the new thumbprint. Apps that remember servers and need to
    /// see the identity verified out of band must supply an answer path: the stored one is
    /// announced afterwards through <see cref="ServerIdentityFirstSeen"/>, but this answer
    /// — refusing included — comes before anything else does.
    /// </summary>
    public Func<string, bool>? ApproveNewServerIdentity { get; set; }

    /// <summary>
    /// Whether the handshake reply really comes from the server: it echoes the request it
    /// answers, and carries a signature over both. The request is the one this connection
    /// sent — its own copy, so the nonces are covered too — rather than an object the reply
    /// rewrote.
    /// </summary>
    private string? CheckServerIdentity(TunnelResponseObject reply, TunnelInitObject? myRequest)
    {
        if (myRequest is null || !ServerIdentity.Verify(
                reply.ServerIdentityKey,
                HandshakeTranscript.Build(myRequest, reply),
                reply.ServerSignature))
        {
            return "The server did not prove its identity. It may be an older server, or someone may be intercepting the connection.";
        }

        // The transcript covers the join answer, so a man in the middle cannot turn a
        // login into a join or back.
        if (reply.NeedAuthentication == myRequest.Join)
        {
            return "The server's reply does not match what this client asked for.";
        }

        string fingerprint = ServerIdentity.FingerprintOf(reply.ServerIdentityKey);
        bool firstUse = false;

        // Decide before writing: the whole handshake is in progress here — message callbacks
        // are often dispatched on the read loop, so the answer must not wait for anything that
        // needs that loop, such as connections being registered below.
        if (ApproveNewServerIdentity != null)
        {
            // _approvalLock keeps callbacks one at a time, so two connections cannot both ask the
            // user about the same server. The fingerprint is read under _identityLock so setters
            // elsewhere see a consistent value.
            lock (_approvalLock)
            {
                bool noneTrusted;
                lock (_identityLock)
                {
                    noneTrusted = string.IsNullOrEmpty(TrustedServerFingerprint);
                }

                if (noneTrusted)
                {
                    bool approved;
                    try
                    {
                        approved = ApproveNewServerIdentity(fingerprint);
                    }
                    catch (Exception approvalException)
                    {
                        Log.LogError("ApproveNewServerIdentity failed: " + approvalException.Message);
                        approved = false;
                    }

                    if (!approved)
                    {
                        return "The server's identity (" + fingerprint + ") was not trusted, so nothing was sent to it.";
                    }

                    lock (_identityLock)
                    {
                        // Checked again after the callback: another path may have stored a
                        // fingerprint while the user was deciding, and that one is kept.
                        if (string.IsNullOrEmpty(TrustedServerFingerprint))
                        {
                            TrustedServerFingerprint = fingerprint;
                            firstUse = true;
                        }
                    }
                }
            }
        }

        if (ApproveChangedServerIdentity != null)
        {
            lock (_approvalLock)
            {
                string? previous;
                lock (_identityLock)
                {
                    previous = TrustedServerFingerprint;
                }

                // ApproveNewServerIdentity may have trusted while this approval was waiting,
                // so compare the value as it is now.
                if (!string.IsNullOrEmpty(previous) &&
                    !string.Equals(previous, fingerprint, StringComparison.OrdinalIgnoreCase))
                {
                    bool approved;
                    try
                    {
                        approved = ApproveChangedServerIdentity(previous, fingerprint);
                    }
                    catch (Exception approvalException)
                    {
                        Log.LogError("ApproveChangedServerIdentity failed: " + approvalException.Message);
                        approved = false;
                    }

                    if (!approved)
                    {
                        return "The server's identity has changed (it was " + previous + ", it is now " + fingerprint + ") and the new one was not trusted, so nothing was sent to it.";
                    }

                    lock (_identityLock)
                    {
                        // Replaced only if the fingerprint is still the one the user approved
                        // changing; otherwise the final check below decides.
                        if (string.Equals(TrustedServerFingerprint, previous, StringComparison.OrdinalIgnoreCase))
                        {
                            TrustedServerFingerprint = fingerprint;
                            firstUse = true;
                        }
                    }
                }
            }
        }

        lock (_identityLock)
        {
            // Without approval callbacks, this is trust on first use: the first key seen is stored
            // and any other key is refused.
            if (string.IsNullOrEmpty(TrustedServerFingerprint))
            {
                TrustedServerFingerprint = fingerprint;
                firstUse = true;
            }
            else if (!string.Equals(TrustedServerFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase))
            {
                return "The server's identity has changed. Expected " + TrustedServerFingerprint
                    + ", got " + fingerprint + ". If the server was reinstalled or its key replaced, clear the saved identity for this account; otherwise someone may be intercepting the connection.";
            }

            ServerFingerprint = fingerprint;
        }
        // The handler runs outside the lock, and its exceptions are logged, so application code
        // cannot block or break the handshake.
        if (firstUse)
        {
            try { ServerIdentityFirstSeen?.Invoke(fingerprint); }
            catch (Exception e) { Log.LogError("ServerIdentityFirstSeen handler failed: " + e.Message); }
        }
        return null;
    }

    private void Conn_MessageFailedToSend(string id, CreatedMessage msg)
    {
        lock (_tryConnectLock)
        {
            // it may have already been disconnected
            if (_connectedConnections.ContainsKey(id))
            {
                // try to disconnect this one in a good way...
                _connectedConnections[id].ServerConnection.Disconnect("ClientManager - Message failed to send on connection " + id);
            }
        }
        _clientSendQueue?.MessageFailedToSend(id, msg);
    }

    private void Conn_disconnect(string id, string disconnectReason, CreatedMessage? msg)
    {
        ClientConnection connectionToServer;
        lock (_tryConnectLock)
        {
            if (!_connectedConnections.ContainsKey(id))
                return;
            connectionToServer = _connectedConnections[id];
            // Removed under the lock first, so a second disconnect report for the same id returns
            // at once and cleanup runs only once.
            _connectedConnections.Remove(id);
        }

        lock (_connectionLock)
        {
            if (_validatedConnections.ContainsKey(id))
            {
                _validatedConnectionsList.Remove(_validatedConnections[id]);
                _validatedConnections.Remove(id);
            }
        }

        connectionToServer.ServerConnection.Disconnected -= Conn_disconnect;
        connectionToServer.ServerConnection.IncomingMessage -= Conn_incomingMessage;
        connectionToServer.ServerConnection.DataTransferred -= Conn_DataTransferred;
        connectionToServer.ServerConnection.MessageFailedToSend -= Conn_MessageFailedToSend;
        connectionToServer.ServerConnection.MessageSent -= Conn_MessageSent;
        connectionToServer.ServerConnection.Dispose();

        // The send queue learns of the loss after the connection has left the validated list, so
        // any resend it makes goes to connections still alive.
        _clientSendQueue?.Disconnected(disconnectReason, msg);

        bool clientHasNoMoreConnections;
        bool reconnectToServer;
        lock (_tryConnectLock)
        {
            clientHasNoMoreConnections = _connectedConnections.Count == 0;
            // A replacement is started only while other connections are alive. When none remain,
            // the session ends here instead of reconnecting by itself.
            reconnectToServer = !clientHasNoMoreConnections && _canConnect && !_disposed
                && _connectedConnections.Count < _maxConnections;
        }

        // Restore normal full connections level again.
        if (reconnectToServer)
        {
            StartConnecting(Volatile.Read(ref _generation));
        }

        if (clientHasNoMoreConnections)
        {
            // The last connection is gone. After a connection has been living on
            // Validated it is a real ending and is said out loud; reconnecting stays
            // the application's decision.
            EndSession(disconnectReason);
        }
    }

    /// <summary>Shut the client down and say why: if a session had come up it is gone, and
    /// if none had, the connection attempt fails outright (the login never gets past
    /// listening to nothing once the sockets are broken).</summary>
    private void EndSession(string? why = null)
    {
        bool wasUp;
        bool neverUp;
        lock (_tryConnectLock)
        {
            // Decided under the lock before _canConnect is cleared. wasUp means a session id was
            // received; neverUp means the login never finished and no failure has been reported
            // yet.
            wasUp = _canConnect && !_disposed && !string.IsNullOrEmpty(_sessionId);
            neverUp = _canConnect && !_disposed
                && string.IsNullOrEmpty(_sessionId) && !_failedConnect;
            // The failure is marked here, so a handshake error reported at the same moment does
            // not report a second time.
            if (neverUp) _failedConnect = true;
            _canConnect = false;
        }
        Disconnect();
        // Outstanding password changes are answered as lost, rather than waiting for their
        // timeout.
        FailPasswordChanges();
        if (wasUp) OnDisconnected();
        if (neverUp)
        {
            OnConnectionFailed(null, string.IsNullOrEmpty(why)
                ? "The server closed the connection before the login finished"
                : "The server closed the connection before the login finished (" + why + ")");
        }
    }

    public delegate void ConnectionConnectedDelegate(string connectionId);
    public event ConnectionConnectedDelegate? ConnectionConnected;
    private void OnConnectionConnected(string connectionId)
    {
        try
        {
            ConnectionConnected?.Invoke(connectionId);
        }
        catch (Exception e)
        {
            // don't let an application-side handler throw inside our own event loop
            Log.LogError(e, "An event handler failed");
        }
    }

    public delegate void ValidatedDelegate(string connectionId);
    public event ValidatedDelegate? Validated;
    private void OnValidated(string connectionId)
    {
        try
        {
            if (Validated != null)
            {
                var handlers = Validated;
                // Validated handlers run on their own thread, because this is called from the read
                // loop while holding _connectionLock. A handler that sends or waits would
                // otherwise stall that loop.
                new Thread(() =>
                {
                    try { handlers(connectionId); }
                    catch (Exception e)
                    {
                        // don't let an application-side handler throw inside our own event loop
                        Log.LogError(e, "A Validated handler failed");
                    }
                })
                { IsBackground = true }.Start();
            }
        }
        catch (Exception e)
        {
            // don't let an application-side handler throw inside our own event loop
            Log.LogError(e, "An event handler failed");
        }
    }

    public delegate void ConnectionFailedDelegate(string? connectionId, string message);
    public event ConnectionFailedDelegate? ConnectionFailed;
    private void OnConnectionFailed(string? connectionId, string message)
    {
        try
        {
            ConnectionFailed?.Invoke(connectionId, message);
        }
        catch (Exception e)
        {
            // don't let an application-side handler throw inside our own event loop
            Log.LogError(e, "An event handler failed");
        }
    }

    public delegate void DisconnectedDelegate();
    /// <summary>The session was live and has now ended — the last connection went away.
    /// Reconnecting is the application's call, same as for
    /// <see cref="ConnectionFailed"/>.</summary>
    public event DisconnectedDelegate? Disconnected;
    private void OnDisconnected()
    {
        try
        {
            Disconnected?.Invoke();
        }
        catch (Exception e)
        {
            // don't let an application-side handler throw inside our own event loop
            Log.LogError(e, "An event handler failed");
        }
    }

    #region Implementing IMessageTransport
    #region Implementing IMessageSender
    public SenderRole Role => SenderRole.Client;

    public void StopSending(uint sendId)
    {
        _clientSendQueue?.Stop(sendId);
    }

    public void SetSpeedLimit(uint sendId, bool hasSpeedLimit, int speedLimit)
    {
        _clientSendQueue?.SetSpeedLimit(sendId, hasSpeedLimit, speedLimit);
    }

    public void StopReceiving(uint messageId)
    {
        ISendQueue? sq = _clientSendQueue;
        // Read once into a local, because Disconnect may set the field to null between the check
        // and the send.
        if (messageId > 0 && sq != null)
        {
            byte[] request = Wire.Encode(new StopTransferObject()
            {
                MessageId = messageId
            });

            IFramedMessageCreator fmc = new FramedMessageCreator(
                data: request,
                commandId: (uint)SystemMessages.StopReceiveTransfer,
                clientRoundtripId: null,
                serverRoundtripId: null,
                isStream: false,
                isSystemMessage: true,
                useCompression: false,
                useEncryption: false,
                confirmMessage: false,
                confirmWithChecksum: false, // is small message and will arrive in one piece only
                password: _innerCryptoKey,
                blockSize: _blockSize);

            sq.Send(fmc);
        }
    }

    public event SendProgressDelegate? SendProgress;
    private void _clientSendQueue_SendProgressUpdate(uint messageReference, ulong totalBytes, ulong sentBytes, int lastMessageDataSize, bool isDone)
    {
        SendProgress?.Invoke(messageReference, totalBytes, sentBytes, lastMessageDataSize, isDone);
    }
    #endregion
    #region Implementing IMessageTransport.Send
    /// <summary>Sends fmc to the server.
    /// Note that this can be competed to ALL connections!! IF the framed message creator is configured so.</summary>
    uint IMessageTransport.Send(IFramedMessageCreator fmc)
    {
        // A password changed on another device ends outgoing work until the user has
        // changed it here — the one exception is the command that does so.
        if (MustChangePassword)
        {
            throw new PasswordChangeRequiredException();
        }

        return Queue.Send(fmc);
    }
    #endregion
    #endregion

    /// <summary>Told in the reply whether this account's password was changed on another
    /// device than this one: the session still opens, but nothing goes out until this
    /// client has changed the password itself — see <see cref="ChangePasswordAsync"/>.
    /// Cleared once that has happened.</summary>
    public bool MustChangePassword { get; private set; }

    /// <summary>Change the account's own password over this session. Works whether the
    /// session is opening or up: the server compares within the tunnel, so no key is sent
    /// where an eavesdropper could see it, and records a change forced elsewhere done —
    /// which also lets the send queue move again if <see cref="MustChangePassword"/> was
    /// set on the other device.</summary>
    public async Task<PasswordChangeResult> ChangePasswordAsync(
        string currentPassword, string newPassword, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(currentPassword);
        ArgumentNullException.ThrowIfNull(newPassword);

        TaskCompletionSource<PasswordChangeResult> answer = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        uint requestId;
        lock (_passwordChanges)
        {
            // Request ids count up under the lock. Each waiting caller matches the answer with its
            // own id, even when several requests are open.
            requestId = ++_nextPasswordChange;
            _passwordChanges[requestId] = answer;
        }

        try
        {
            byte[] request = Wire.Encode(new ChangePasswordObject
            {
                RequestId = requestId,
                CurrentPassword = currentPassword,
                NewPassword = newPassword
            });

            IFramedMessageCreator fmc = new FramedMessageCreator(
                data: request,
                commandId: (uint)SystemMessages.ChangePassword,
                clientRoundtripId: null,
                serverRoundtripId: null,
                isStream: false,
                isSystemMessage: true,
                useCompression: false,
                useEncryption: false,
                confirmMessage: false,
                confirmWithChecksum: false,
                password: _innerCryptoKey,
                blockSize: _blockSize);

            // straight into the send queue rather than through Send(): the command must get
            // out precisely because nothing else may go out until it is done
            Queue.Send(fmc);

            // The default wait is 30 seconds. On timeout the request entry is removed in finally,
            // so a late answer finds no one and is dropped.
            Task completed = await Task.WhenAny(answer.Task, Task.Delay(timeout ?? TimeSpan.FromSeconds(30)))
                .ConfigureAwait(false);
            if (completed != answer.Task)
            {
                return new(false, "The server did not answer");
            }

            PasswordChangeResult result = await answer.Task.ConfigureAwait(false);
            if (result.Changed)
            {
                // Cleared only when the server confirms the change; a refusal keeps outgoing sends
                // blocked.
                MustChangePassword = false;
            }
            return result;
        }
        finally
        {
            lock (_passwordChanges)
            {
                _passwordChanges.Remove(requestId);
            }
        }
    }

    private void PasswordChangeAnswered(ChangePasswordResponseObject response)
    {
        TaskCompletionSource<PasswordChangeResult>? waiting;
        lock (_passwordChanges)
        {
            _passwordChanges.TryGetValue(response.RequestId, out waiting);
        }
        // TrySetResult allows a timed-out or already failed request to be answered again without
        // throwing.
        waiting?.TrySetResult(new(response.Changed,
            response.Message ?? (response.Changed ? "Password changed" : "The password was not changed")));
    }

    /// <summary>The connection went away: whoever was waiting for the server's word on a
    /// password change will not get one, and must be told that rather than left hanging
    /// until their own timeout.</summary>
    private void FailPasswordChanges()
    {
        List<TaskCompletionSource<PasswordChangeResult>> waiting;
        lock (_passwordChanges)
        {
            waiting = _passwordChanges.Values.ToList();
        }
        foreach (TaskCompletionSource<PasswordChangeResult> answer in waiting)
        {
            answer.TrySetResult(new(false, "The connection to the server was lost"));
        }
    }

    /// <summary>Outstanding change-password requests, answered by their id —
    /// several may be waiting at once, so there is no single slot to wait in.</summary>
    private readonly Dictionary<uint, TaskCompletionSource<PasswordChangeResult>> _passwordChanges = new();
    private uint _nextPasswordChange;

    public void Dispose()
    {
        Dispose(true);
    }

    private void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                // Set before Disconnect, so the disconnect handlers see the client as disposed and
                // start no replacement connections.
                _disposed = true;
                try { Disconnect(); }
                catch (Exception e) { Log.LogWarning("Disconnecting on dispose: " + e.Message); }

                if (_defaultMessageMerger != null)
                    _defaultMessageMerger.MessageReceived -= MessageReceived;
                if (_sessionMessageMerger != null)
                    _sessionMessageMerger.MessageReceived -= MessageReceived;

                _heartbeatTimer.Dispose();

                // Disconnect has usually disposed the queue already and set the field to null, so
                // this only acts when it did not get that far.
                _clientSendQueue?.Dispose();
            }
            _disposed = true;
        }
    }

    private int _generation;

    private RsaCrypto.RsaKeys? _clientRsa;

    private readonly List<ServiceOffer> _offers = [];
    private readonly HashSet<ushort> _required = [];
    private IReadOnlyDictionary<ushort, uint> _granted = new Dictionary<ushort, uint>();

    private readonly object rsaLock = new();
    private readonly object _identityLock = new();
    private readonly object _approvalLock = new();
}
