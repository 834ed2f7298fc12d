#pragma warning disable CA1031
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace belmetro.core.Common.Udp;

/// <summary>
///     Accepts new UDP flows on a port. A connecting peer repeats its start until it hears back, so
///     starts already answered are remembered for a while and ignored, and the number of new flows,
///     in total and per address, is limited.
/// </summary>
internal sealed class UdpFlowListener : IDisposable
{
    private static readonly TimeSpan RememberFor = TimeSpan.FromSeconds(10);
    private const int MaxNewFlows = 256;
    private const int MaxNewFlowsPerAddress = 32;

    private readonly Dictionary<string, DateTime> _recent = new();
    private readonly Dictionary<string, Socket> _replies = new();

    private Socket? _socket;
    private Thread? _thread;
    private volatile bool _listening;
    private bool _disposed;
    public delegate void AcceptedDelegate(UdpFlow flow);

    public event AcceptedDelegate? Accepted;

    public void Start(int port)
    {
        if (_listening)
            return;

        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        UdpFlow.RoomToBreathe(_socket);
        _socket.Bind(new IPEndPoint(IPAddress.Any, port));
        _socket.ReceiveTimeout = 200;
        _listening = true;

        _thread = new Thread(Listen)
        {
            IsBackground = true,
            Name = "UDP listener " + port
        };
        _thread.Start();
    }

    private void Listen()
    {
        var packet = new byte[2048];

        while (_listening)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);

            int received;
            try
            {
                received = _socket!.ReceiveFrom(packet, ref from);
            }
            catch (SocketException)
            {
                // A receive timeout lands here, letting the loop re-check _listening every 200 ms.
                continue;
            }
            catch (ObjectDisposedException)
            {
                // Stop disposes the socket, which ends the loop.
                break;
            }

            // Only a well-formed start is considered; anything else on the listening port is
            // ignored.
            if (!UdpWire.ReadHeader(packet.AsSpan(0, received), out var type, out var id) || type != UdpPacketType.Syn)
                continue;

            // One connection keeps asking again until it hears back; only the first copy is accepted.
            var key = from + "/" + id;

            lock (_recent)
            {
                Forget();

                if (_recent.ContainsKey(key))
                {
                    // A repeat means the answer was lost; it is sent again from the flow's own socket.
                    if (_replies.TryGetValue(key, out var answered))
                        Answer(answered, id, from);
                    continue;
                }

                var address = (from as IPEndPoint)?.Address.ToString() ?? from.ToString()!;

                // A start is refused when 256 are remembered in total or 32 from this address; the
                // address is matched in both the IPv4 and the bracketed IPv6 endpoint forms.
                if (_recent.Count >= MaxNewFlows ||
                    _recent.Keys.Count(k => k.StartsWith(address + ":", StringComparison.Ordinal) ||
                                            k.StartsWith("[" + address + "]:", StringComparison.Ordinal)) >=
                    MaxNewFlowsPerAddress)
                    continue;

                // The start is remembered before the reply socket exists, so a failure below still
                // blocks repeats until it is forgotten.
                _recent[key] = DateTime.UtcNow;
            }

            try
            {
                // Each accepted flow gets its own socket on a new port; the peer learns it from
                // the SynAck's source.
                var reply = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                UdpFlow.RoomToBreathe(reply);
                reply.Bind(new IPEndPoint(IPAddress.Any, 0));

                var flow = UdpFlow.Accepted(reply, id, from);
                lock (_recent)
                    _replies[key] = reply;
                Accepted?.Invoke(flow);
            }
            catch (Exception)
            {
            }
        }
    }

    private void Forget()
    {
        // Only remember what could still arrive; anything older has had its chance.
        var cutoff = DateTime.UtcNow - RememberFor;

        List<string>? spent = null;
        foreach (var entry in _recent)
            if (entry.Value < cutoff)
                (spent ??= []).Add(entry.Key);

        if (spent is null)
            return;

        foreach (var key in spent)
        {
            _recent.Remove(key);
            _replies.Remove(key);
        }
    }

    private static void Answer(Socket reply, uint id, EndPoint to)
    {
        Span<byte> answer = stackalloc byte[UdpWire.HeaderSize];
        UdpWire.WriteHeader(answer, UdpPacketType.SynAck, id);
        try
        {
            reply.SendTo(answer, to);
        }
        catch (SocketException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Stop()
    {
        _listening = false;

        try
        {
            _socket?.Dispose();
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        Stop();
    }
}

/// <summary>
///     An ordered, reliable byte stream carried over UDP. Datagrams are numbered and kept in flight
///     within a congestion window, reordered at the other end, and re-sent after the timeout computed
///     from round trips already measured. An acknowledgement names how far the receiver has everything
///     and which later datagrams are still missing, so a lost one is repaired without waiting.
/// </summary>
internal sealed class UdpFlow : IDisposable
{
    private sealed class Segment
    {
        public required byte[] Packet;
        public DateTime SentAt;
        public int Attempts;

        /// <summary>Whether SentAt is the instant the datagram was first handed to the network.</summary>
        public bool Timed;
    }

    private const int InitialWindow = 10;

    private const int ReceiveBufferLimit = 4_194_304;
    private const int SendBufferLimit = 4_194_304; // holds what is ready to send, not a user limit

    private const int SenderTickMs = 1; // how long the pump listens before retransmitting or refilling

    private const int ReorderTolerance = 3; // a gap this close to the newest datagram is not yet reported missing
    private const int AckEvery = 2;
    private const int WakeCount = 1024;
    internal const int SocketBuffer = 4_194_304;

    private static readonly TimeSpan AckDelay = TimeSpan.FromMilliseconds(SenderTickMs);
    private static readonly TimeSpan IdlePing = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan Dead = TimeSpan.FromSeconds(30);
    public string Id { get; private set; } = string.Empty;

    private readonly Socket _socket;
    private readonly uint _connectionId;
    private EndPoint _peer;
    private long _nextSequence;
    private long _peerCumulative;
    private long _oldestUnacked;
    private readonly object _gate = new();
    private readonly object _sending = new();

    private readonly Dictionary<long, Segment> _unacked = new();
    private readonly Queue<byte[]> _outgoing = new();
    private int _outgoingBytes;

    /// <summary>
    /// Before any acknowledgement, the peer is assumed to accept ten segments.
    /// </summary>
    private int _peerWindow = InitialWindow * UdpWire.MaxPayload;

    private readonly Dictionary<long, byte[]> _reorder = new();
    private readonly Queue<byte[]> _ready = new();

    private byte[]? _partial;
    private int _partialOffset;

    private long _expected;                          // sequence number of the first segment not yet delivered
    private int _readyBytes;                         // held but not yet read by the caller
    private int _advertisedWindow = ReceiveBufferLimit; // latest value sent
    private int _sinceAck;
    private volatile bool _ackPending;
    private DateTime _lastAckSent = DateTime.UtcNow;
    private long _highestReceived = -1;                                     // furthest segment any datagram has reached
    private DateTime _newestArrivedAt = DateTime.MinValue;

    private int _inFlightBytes;

    private readonly CongestionControl _congestion = new(UdpWire.MaxPayload);

    private DateTime _nextSendAt = DateTime.MinValue;

    private long _heldByWindow;
    private long _heldByPeer;
    private long _heldByPacing;
    private long _heldByNothingToSend;
    private long _sent;
    private long _senderPasses;
    private long _received;

    private volatile bool _closed;
    private volatile bool _peerFinished;
    private bool _disposed;

    /// <summary>
    /// Stored as ticks so the pump and other threads can read and write it atomically.
    /// </summary>
    private long _lastHeardFromTicks = DateTime.UtcNow.Ticks;   // DateTime has no Interlocked support

    private DateTime LastHeardFrom => new(Interlocked.Read(in _lastHeardFromTicks));

    private long _lastSentTicks = DateTime.UtcNow.Ticks;

    private DateTime LastSent => new(Interlocked.Read(in _lastSentTicks));

    private DateTime _lastAckAt = DateTime.UtcNow;

    private readonly SemaphoreSlim _dataReady = new(0);
    private readonly SemaphoreSlim _roomToSend = new(0);

    private UdpFlow(Socket socket, uint connectionId, EndPoint peer)
    {
        _socket = socket;
        _connectionId = connectionId;
        _peer = peer;
    }

    public bool IsConnected => !_closed;

    /// <summary>
    /// Never less than one segment, even when the congestion window is below one segment's size.
    /// </summary>
    public int WindowSegments => Math.Max(1, _congestion.WindowBytes / UdpWire.MaxPayload);

    public double MinRttMs => _congestion.MinRttMs;

    public double RateBytesPerSecond => _congestion.RateBytesPerSecond;

    public string CongestionSummary =>
        $"acks {_congestion.Acks} delay {_congestion.DelayBackoffs} loss {_congestion.LossBackoffs}" +
        $" ignored {_congestion.IgnoredLosses} rate {_congestion.LossRate:P0} timeout {_congestion.Timeouts}" +
        $" peak {_congestion.PeakWindowBytes / UdpWire.MaxPayload:N0}seg" +
        $" srtt {_congestion.SmoothedRttMs:N1}ms min {_congestion.MinRttMs:N1}ms" +
        Environment.NewLine +
        $"        sent {_sent} held-by window {_heldByWindow} peer {_heldByPeer}" +
        $" pacing {_heldByPacing} empty {_heldByNothingToSend}" +
        Environment.NewLine +
        $"        passes {_senderPasses} received {_received}" +
        $" per-pass {(_senderPasses == 0 ? 0 : (double)_sent / _senderPasses):N2} segments";

    public static UdpFlow Connect(string host, int port, TimeSpan timeout)
    {
        var address = Resolve(host);
        var peer = new IPEndPoint(address, port);

        var socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        RoomToBreathe(socket);

        var listen = address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any;
        socket.Bind(new IPEndPoint(listen, 0));

        // Ids start at 1, so zero is never used as a connection id.
        var id = (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue);
        var connection = new UdpFlow(socket, id, peer);

        // UDP has no retransmission, so the initiating exchange keeps asking until it hears back.
        Span<byte> syn = stackalloc byte[UdpWire.HeaderSize];
        UdpWire.WriteHeader(syn, UdpPacketType.Syn, id);

        var packet = new byte[2048];
        var deadline = DateTime.UtcNow + timeout;
        var wait = TimeSpan.FromMilliseconds(200);

        while (DateTime.UtcNow < deadline)
        {
            socket.SendTo(syn, peer);
            socket.ReceiveTimeout = (int)wait.TotalMilliseconds;

            EndPoint from = new IPEndPoint(listen, 0);

            try
            {
                var received = socket.ReceiveFrom(packet, ref from);

                if (UdpWire.ReadHeader(packet.AsSpan(0, received), out var type, out var answeredId) &&
                    type == UdpPacketType.SynAck &&
                    answeredId == id)
                {
                    socket.ReceiveTimeout = 0;

                    // The answer comes from the socket that serves this connection alone.
                    connection._peer = from;
                    connection.Start("udp " + socket.LocalEndPoint + "->" + from);
                    return connection;
                }
            }
            catch (SocketException)
            {
            }

            // The wait doubles after each unanswered start, capped at one second: 200, 400, 800,
            // 1000 ms.
            wait = TimeSpan.FromMilliseconds(Math.Min(wait.TotalMilliseconds * 2, 1000));
        }

        socket.Dispose();
        throw new TimeoutException($"No answer from {host}:{port} over UDP");
    }

    /// <summary>
    ///     Handed a connection over its own socket, which is alone on it for the life of the connection.
    ///     Answers the start over the same socket, which the peer then knows to use.
    /// </summary>
    internal static UdpFlow Accepted(Socket socket, uint connectionId, EndPoint peer)
    {
        var flow = new UdpFlow(socket, connectionId, peer);

        Span<byte> reply = stackalloc byte[UdpWire.HeaderSize];
        UdpWire.WriteHeader(reply, UdpPacketType.SynAck, connectionId);
        socket.SendTo(reply, peer);

        flow.Start("udp " + socket.LocalEndPoint + "<-" + peer);
        return flow;
    }

    private static IPAddress Resolve(string host)
    {
        if (IPAddress.TryParse(host, out var literal))
            return literal;

        var addresses = Dns.GetHostAddresses(host);
        // An IPv4 address is preferred; otherwise the first address found is used.
        foreach (var address in addresses)
            if (address.AddressFamily == AddressFamily.InterNetwork)
                return address;

        if (addresses.Length == 0)
            throw new SocketException((int)SocketError.HostNotFound);

        return addresses[0];
    }

    private void Start(string id)
    {
        Id = id;
        // One count lets a first writer proceed without waiting.
        _roomToSend.Release();

        _pump = new Thread(Pump)
        {
            IsBackground = true,
            Name = "UDP flow " + id
        };
        _pump.Start();
    }

    private Thread _pump = null!;

    private void Pump()
    {
        var packet = new byte[2048];
        // A one-millisecond receive timeout makes the loop run the sender tasks about once per
        // millisecond even when idle.
        _socket.ReceiveTimeout = SenderTickMs;

        while (!_closed)
        {
            try
            {
                EndPoint from = new IPEndPoint(_socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                var received = _socket.ReceiveFrom(packet, ref from);

                if (received > 0)
                {
                    _received++;
                    Handle(packet.AsSpan(0, received), from);
                }
            }
            catch (SocketException e) when (e.SocketErrorCode is SocketError.TimedOut or SocketError.ConnectionReset)
            {
                // Nothing arrived; time for the retransmissions and the keepalive below.
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception)
            {
                Close(false);
                break;
            }

            try
            {
                _senderPasses++;
                FlushAck();
                Retransmit();
                Fill();
                KeepAlive();
            }
            catch (ObjectDisposedException)
            {
                break;
            }
        }

        WakeEveryone();
    }

    internal static void RoomToBreathe(Socket socket)
    {
        try
        {
            socket.ReceiveBufferSize = ReceiveBufferLimit;
            socket.SendBufferSize = SendBufferLimit;
        }
        catch (SocketException)
        {
        }
    }

    private void Handle(ReadOnlySpan<byte> packet, EndPoint from)
    {
        // Datagrams for another connection id are dropped without counting as contact.
        if (!UdpWire.ReadHeader(packet, out var type, out var id) || id != _connectionId)
            return;

        Interlocked.Exchange(ref _lastHeardFromTicks, DateTime.UtcNow.Ticks);

        switch (type)
        {
            case UdpPacketType.Data:
                Received(packet);
                break;

            case UdpPacketType.Ack:
                Acknowledged(packet);
                break;

            case UdpPacketType.Syn:
                // Another start for the same connection: our answer did not reach the peer.
                Span<byte> answer = stackalloc byte[UdpWire.HeaderSize];
                UdpWire.WriteHeader(answer, UdpPacketType.SynAck, _connectionId);
                _socket.SendTo(answer, from);
                break;

            case UdpPacketType.SynAck:
                break;

            case UdpPacketType.Fin:
                // The reader gets zero after draining what is already held and what fills its gaps.
                _peerFinished = true;
                _dataReady.Release();
                break;
        }
    }

    private void Received(ReadOnlySpan<byte> packet)
    {
        if (!UdpWire.ReadData(packet, out var sequence, out var payload))
            return;

        var acknowledgeInTime = false;
        var anyDelivered = false;

        lock (_gate)
        {
            if (sequence > _highestReceived)
            {
                _highestReceived = sequence;
                _newestArrivedAt = DateTime.UtcNow;
            }

            // A datagram is stored once, only if not yet delivered, and only while the held and
            // undelivered bytes stay below the buffer limit; otherwise it is dropped and the
            // sender repeats it.
            if (sequence >= _expected &&
                !_reorder.ContainsKey(sequence) &&
                _readyBytes + _reorder.Count * UdpWire.MaxPayload < ReceiveBufferLimit)
                _reorder[sequence] = payload.ToArray();

            // Delivers every contiguous datagram from _expected onward; an empty payload still
            // advances the sequence but gives the reader nothing.
            while (_reorder.TryGetValue(_expected, out var chunk))
            {
                _reorder.Remove(_expected);
                _expected++;

                if (chunk.Length > 0)
                {
                    _ready.Enqueue(chunk);
                    _readyBytes += chunk.Length;
                    anyDelivered = true;
                }
            }

            // An acknowledgement goes out at once while any gap is held, so the sender learns of
            // losses without delay; otherwise every second in-order datagram triggers one and the
            // rest wait for FlushAck.
            acknowledgeInTime = _reorder.Count > 0 || ++_sinceAck >= AckEvery;

            if (acknowledgeInTime)
            {
                _sinceAck = 0;
                _ackPending = false;
            }
            else
            {
                _ackPending = true;
            }
        }

        // Outside the gate: sending takes a while and Fill is waiting for the same lock.
        if (acknowledgeInTime)
            SendAck();

        if (anyDelivered)
            _dataReady.Release();
    }

    // An acknowledgement that was held back goes out once AckDelay has passed since the last one.
    private void FlushAck()
    {
        lock (_gate)
        {
            if (!_ackPending || DateTime.UtcNow - _lastAckSent < AckDelay)
                return;

            _ackPending = false;
            _sinceAck = 0;
        }

        SendAck();
    }

    private void SendAck()
    {
        Span<byte> packet = stackalloc byte[287];
        Span<long> missing = stackalloc long[UdpWire.MaxMissingPerAck];
        int missingCount;
        long cumulative;
        long windowTop;
        uint arrivalDelay;
        int window;

        lock (_gate)
        {
            cumulative = _expected;
            window = Math.Max(0, ReceiveBufferLimit - _readyBytes);
            _advertisedWindow = window;
            missingCount = 0;
            windowTop = _expected;

            if (_reorder.Count > 0)
            {
                var highest = _expected;
                foreach (var sequence in _reorder.Keys)
                    if (sequence >= highest)
                        highest = sequence + 1;

                // The newest few gaps may only be reordered, so they are not reported yet.
                var reportUpTo = highest - ReorderTolerance;
                windowTop = reportUpTo;

                for (var sequence = _expected; sequence < reportUpTo; sequence++)
                {
                    if (_reorder.ContainsKey(sequence))
                        continue;

                    // At most 32 gaps fit; windowTop then stops at the first unlisted gap, so the
                    // sender never takes an unlisted gap for an arrival.
                    if (missingCount == missing.Length)
                    {
                        windowTop = sequence;
                        break;
                    }

                    missing[missingCount++] = sequence;
                }
            }

            // windowTop never falls below the cumulative point, even when the tolerance pushes
            // reportUpTo under it.
            windowTop = Math.Max(windowTop, _expected);

            var now = DateTime.UtcNow;
            arrivalDelay = _newestArrivedAt == DateTime.MinValue
                ? 0u
                : (uint)Math.Clamp((now - _newestArrivedAt).TotalMilliseconds * 1000, 0, uint.MaxValue);
            _lastAckSent = now;
        }

        var length = UdpWire.WriteAck(packet, _connectionId, cumulative, windowTop, arrivalDelay, window, missing[..missingCount]);
        SendRaw(packet[..length]);
    }

    public int Receive(byte[] buffer)
    {
        while (true)
        {
            var updateWindow = false;
            var value = 0;

            lock (_gate)
            {
                if (_partial is not null)
                {
                    var taken = Math.Min(buffer.Length, _partial.Length - _partialOffset);

                    Array.Copy(_partial, _partialOffset, buffer, 0, taken);
                    _partialOffset += taken;
                    _readyBytes -= taken;

                    if (_partialOffset == _partial.Length)
                    {
                        _partial = null;
                        _partialOffset = 0;
                    }

                    // Space appeared in the buffer; if the announcement said it was nearly full, the
                    // sender is waiting and nothing new will arrive to tell it so.
                    var free = ReceiveBufferLimit - _readyBytes;
                    // Example: if the last announcement was under a quarter of the limit and at
                    // least half is now free, a fresh acknowledgement reopens the window for a
                    // sender that would otherwise wait for its timeout.
                    updateWindow = _advertisedWindow < ReceiveBufferLimit / 4 && free >= ReceiveBufferLimit / 2;
                    value = taken;
                }
                else if (_ready.Count > 0)
                {
                    // The next chunk becomes the partial one and the loop copies from it in the
                    // same call.
                    _partial = _ready.Dequeue();
                    _partialOffset = 0;
                    continue;
                }
                else if (_closed || (_peerFinished && _reorder.Count == 0))
                {
                    // Zero means end of stream, returned only once all held data has been read and
                    // no datagram behind a gap still waits for an earlier one.
                    return 0;
                }
            }

            if (value > 0)
            {
                if (updateWindow)
                    SendAck();

                return value;
            }

            // A bounded wait, so a missed signal costs at most a hundred milliseconds before the
            // state is checked again.
            _dataReady.Wait(100);
        }
    }

    public void Send(byte[] data)
    {
        if (data is null || data.Length == 0)
            return;

        var sent = 0;

        while (sent < data.Length)
        {
            var queuedNow = false;

            lock (_gate)
            {
                if (_closed)
                    throw new InvalidOperationException("The UDP flow is closed");

                // Data is cut into chunks of at most UdpWire.MaxPayload bytes; the queue may exceed
                // SendBufferLimit by at most one chunk.
                while (sent < data.Length && _outgoingBytes < SendBufferLimit)
                {
                    var take = Math.Min(UdpWire.MaxPayload, data.Length - sent);
                    var chunk = new byte[take];
                    Array.Copy(data, sent, chunk, 0, take);

                    _outgoing.Enqueue(chunk);
                    _outgoingBytes += take;
                    sent += take;
                    queuedNow = true;
                }
            }

            // Waits for Fill to make room; the timeout re-checks even if no signal comes.
            if (queuedNow && sent < data.Length)
                _roomToSend.Wait(50);
        }
    }

    private void Fill()
    {
        // _sending keeps whole fill passes from interleaving, so sequence numbers go onto the wire
        // in order.
        lock (_sending)
        {
            FillOrdered();
        }
    }

    private void FillOrdered()
    {
        while (true)
        {
            byte[] datagram;

            lock (_gate)
            {
                if (_closed || _outgoing.Count == 0)
                {
                    _heldByNothingToSend++;
                    return;
                }

                var now = DateTime.UtcNow;

                if (!_congestion.CanSend(_inFlightBytes))
                {
                    _heldByWindow++;
                    return;
                }

                // The peer's window only blocks once something is in flight, so a zero window
                // still lets one datagram through as a probe.
                if (_inFlightBytes >= _peerWindow && _inFlightBytes > 0)
                {
                    _heldByPeer++;
                    return;
                }

                if (_nextSendAt > now)
                {
                    _heldByPacing++;
                    return; // pacing, no datagram
                }

                double wait = _congestion.PacingDelay.TotalMilliseconds;
                // A sender that has been idle may only run one tick ahead of now, so it cannot
                // burst to make up for lost time.
                var steady = now - TimeSpan.FromMilliseconds(SenderTickMs);

                if (_nextSendAt < steady)
                    _nextSendAt = steady;

                var payload = _outgoing.Dequeue();
                _outgoingBytes -= payload.Length;

                var sequence = _nextSequence++;
                datagram = new byte[UdpWire.DataHeaderSize + payload.Length];
                UdpWire.WriteData(datagram, _connectionId, sequence, payload);

                _unacked[sequence] = new Segment { Packet = datagram, SentAt = now, Attempts = 1, Timed = true };
                _inFlightBytes += datagram.Length;
                _sent++;

                // A zero pacing delay disables pacing until the next datagram sets it again.
                _nextSendAt = wait > 0 ? _nextSendAt + TimeSpan.FromMilliseconds(wait) : DateTime.MinValue;
            }

            SendRaw(datagram);

            // Releases at most one count, so the semaphore does not pile up signals for a writer
            // that is not waiting.
            if (_roomToSend.CurrentCount == 0)
                _roomToSend.Release();
        }
    }

    private void Acknowledged(ReadOnlySpan<byte> packet)
    {
        var missing = new long[UdpWire.MaxMissingPerAck];

        if (!UdpWire.ReadAck(packet, out var cumulativeAck, out var windowTop, out var arrivalDelay, out var windowSpace, missing, out var missingCount))
            return;

        var retransmit = new List<byte[]>();
        int resent = 0;

        lock (_gate)
        {
            // Values from the wire are clamped to what was actually sent, so a stray
            // acknowledgement cannot release sequence numbers never used or set a negative window.
            cumulativeAck = Math.Clamp(cumulativeAck, 0, _nextSequence);
            windowTop = Math.Clamp(windowTop, 0, _nextSequence);
            windowSpace = Math.Max(0, windowSpace);

            // Only an acknowledgement at least as recent as the last one may set the peer's window.
            if (cumulativeAck >= _peerCumulative)
                _peerWindow = windowSpace;

            if (cumulativeAck > _peerCumulative)
            {
                _peerCumulative = cumulativeAck;
                _lastAckAt = DateTime.UtcNow;
            }

            // Cumulative plus the list of missing ones is the whole picture: everything below the
            // cumulative point arrived, and so did everything below windowTop that is not missing.
            var released = new List<long>();

            // Everything below the cumulative point has arrived, whether or not it was ever listed
            // as missing.
            for (long w = _oldestUnacked; w < cumulativeAck; w++)
                if (_unacked.ContainsKey(w))
                    released.Add(w);

            // Between the cumulative point and windowTop, whatever the receiver did not list as
            // missing has arrived.
            for (long sequence = Math.Max(cumulativeAck, _oldestUnacked); sequence < windowTop; sequence++)
            {
                if (!_unacked.ContainsKey(sequence))
                    continue;

                var isMissing = false;
                for (int i = 0; i < missingCount && !isMissing; i++)
                    isMissing = missing[i] == sequence;

                if (!isMissing)
                    released.Add(sequence);
            }

            // _oldestUnacked only moves forward, so the release scans start at the lowest sequence
            // still possibly held.
            if (cumulativeAck > _oldestUnacked)
                _oldestUnacked = cumulativeAck;

            // A segment's time of sending is only a sample when it was sent once; otherwise the
            // reply cannot be matched to a single attempt (Karn).
            var now = DateTime.UtcNow;
            var releasedBytes = 0;
            var releasedCount = 0;
            var sent = DateTime.MinValue;
            double sample = -1;

            foreach (long sequence in released)
            {
                var segment = _unacked[sequence];
                _inFlightBytes -= segment.Packet.Length;
                releasedBytes += segment.Packet.Length;
                releasedCount++;
                _unacked.Remove(sequence);

                // Of all released segments, the round trip is sampled from the most recently sent
                // one that went out only once.
                if (segment.Timed && segment.Attempts == 1 && segment.SentAt > sent)
                {
                    sent = segment.SentAt;
                    sample = (now - segment.SentAt).TotalMilliseconds;
                }
            }

            // arrivalDelay travels in microseconds; the congestion control receives milliseconds.
            if (releasedCount > 0)
                _congestion.OnAck(releasedBytes, releasedCount, sample, arrivalDelay / 1000.0, now);

            // A missing segment is repeated at once rather than waiting for its timeout, unless it
            // was only just sent.
            for (int i = 0; i < missingCount; i++)
            {
                if (!_unacked.TryGetValue(missing[i], out var segment))
                    continue;

                // A gap reported less than half a minimum round trip after its last send is likely
                // an acknowledgement that crossed it in flight, so it is not repeated; the floor
                // is one millisecond.
                if ((now - segment.SentAt).TotalMilliseconds < Math.Max(_congestion.MinRttMs / 2, 1.0))
                    continue;

                segment.SentAt = now;
                segment.Attempts++;
                segment.Timed = false;
                retransmit.Add(segment.Packet);
                resent++;
            }

            if (resent > 0)
                _congestion.OnLoss(resent, now);
        }

        foreach (var datagram in retransmit)
            SendRaw(datagram);
    }

    private void Retransmit()
    {
        var retransmit = new List<byte[]>();
        int resent = 0;

        lock (_gate)
        {
            var now = DateTime.UtcNow;

            var timeout = _congestion.RetransmitTimeout;
            foreach (var segment in _unacked.Values)
            {
                if (now - segment.SentAt < timeout)
                    continue; // not overdue

                segment.SentAt = now;
                segment.Attempts++;
                segment.Timed = false; // ambiguous: the segment could have arrived the first time
                retransmit.Add(segment.Packet);
                resent++;
            }

            if (resent > 0)
            {
                // Nothing at all came back for a long time, as opposed to losses inside an
                // ongoing stream.
                if (now - _lastAckAt > timeout + timeout)
                    _congestion.OnTimeout(now);
                else
                    _congestion.OnLoss(resent, now);

                // Pacing restarts from now so the repeats do not push the next new datagram
                // further back.
                _nextSendAt = DateTime.MinValue;
            }
        }

        foreach (var datagram in retransmit)
            SendRaw(datagram);

        // Silence longer than Dead closes without a Fin, since the peer is assumed gone.
        if (DateTime.UtcNow - LastHeardFrom > Dead)
            Close(false);
    }

    private void KeepAlive()
    {
        // A ping goes out only after five seconds without sending anything, keeping the peer's
        // Dead timer from expiring.
        if (DateTime.UtcNow - LastSent < IdlePing)
            return;

        Span<byte> ping = stackalloc byte[UdpWire.HeaderSize];
        UdpWire.WriteHeader(ping, UdpPacketType.Ping, _connectionId);
        SendRaw(ping);
    }

    private void SendRaw(ReadOnlySpan<byte> packet)
    {
        try
        {
            _socket.SendTo(packet, _peer);
            // Only successful sends count for the keepalive timer.
            Interlocked.Exchange(ref _lastSentTicks, DateTime.UtcNow.Ticks);
        }
        catch (SocketException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Shutdown() => Close(true);

    private void Close(bool tellPeer)
    {
        lock (_gate)
        {
            // Close runs once; the check under _gate keeps a concurrent close from sending a
            // second Fin.
            if (_closed)
                return;
            _closed = true;
        }

        if (tellPeer)
        {
            Span<byte> fin = stackalloc byte[UdpWire.HeaderSize];
            UdpWire.WriteHeader(fin, UdpPacketType.Fin, _connectionId);
            SendRaw(fin);
        }

        WakeEveryone();
    }

    private void WakeEveryone()
    {
        Wake(_dataReady);
        Wake(_roomToSend);
    }

    private static void Wake(SemaphoreSlim waiting)
    {
        try
        {
            // Releases many counts so that every waiting reader and writer wakes and sees the flow
            // closed.
            waiting.Release(WakeCount);
        }
        catch (ObjectDisposedException)
        {
            // Closed already; waking nothing is the right answer.
        }
        catch (SemaphoreFullException)
        {
            // Still signalled from last time; a waiter re-checks within a hundred milliseconds.
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        // Fin is sent before the socket is disposed, since sending afterwards would fail.
        Close(true);

        try
        {
            _socket.Dispose();
        }
        catch
        {
        }

        try
        {
            _dataReady.Dispose();
        }
        catch
        {
        }

        try
        {
            _roomToSend.Dispose();
        }
        catch
        {
        }
    }
}
