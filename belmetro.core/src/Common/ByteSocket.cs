using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using belmetro.core.Proxy;
using belmetro.core.Utils;
using belmetro.core.Utils.Crypto;
using Microsoft.Extensions.Logging;

namespace belmetro.core.Common
{
    public class ByteSocket : IDisposable
    {
        private static readonly ILogger Log = CoreLog.For("ByteSocket");
        // A frame queued for sending, held together with the tunnel that encrypts it - so every
        // frame is encrypted in queue order, and the next tunnel is installed at exactly that point.
        private readonly record struct Queued(CreatedMessage Msg, ITunnelCipher? Tunnel);

        // A frame's bytes for one send batch: a leased frame's pooled region, or its plain
        // buffer when it carries no lease.
        private readonly struct Outgoing
        {
            public Outgoing(CreatedMessage msg, byte[] data, int length, bool leased)
            {
                Msg = msg;
                Data = data;
                Length = length;
                Leased = leased;
            }

            public CreatedMessage Msg { get; }
            public byte[] Data { get; }
            public int Length { get; }
            public bool Leased { get; }
        }

        private Socket? _sock;
        public const int DefaultReadChunkSize = 1024 * 1024; // 1MB per read() call
        public int ReadChunkSize { get; set; } = DefaultReadChunkSize;
        private const int SocketBufferSize = 4 * 1024 * 1024; // 4MB send/receive buffer
        
        /// <summary>
        /// These start at construction time, not connect time.
        /// </summary>
        private DateTime _lastReceived = DateTime.Now;
        private DateTime _lastSent = DateTime.Now;
        private string _id = string.Empty;

        private DateTime _activityTimeStamp;

        private readonly SemaphoreSlim _signal = new(1);
        private bool _disposed;
        // One batch on the wire at a time - keeps AEAD record order intact when several writers share the socket.
        private readonly SemaphoreSlim _sendGate = new(1, 1);
        // A chunk of frames grows to about this many bytes before it goes out.
        private const int MaxBatchBytes = 256 * 1024;
        // Reused buffer that AEAD chunks are sealed into; a larger chunk rents its own.
        private const int SendBufferSize = 512 * 1024;
        private byte[]? _sendBuffer;
        private ITunnelCipher? _sendTunnel;
        private ITunnelCipher? _receiveTunnel;
        // Largest record the receive tunnel accepts.
        private int _receiveRecordLimit = DefaultReadChunkSize;
        // Lowered once the remote's frame size is known, to what a relayed frame can ever cost to seal.
        protected void LimitReceiveRecords(uint frameDataLimit) {
            // The sum is done in long so a frameDataLimit near uint.MaxValue cannot wrap. Example:
            // 65536 gives 69632, and the limit never rises above 1 MB.
            _receiveRecordLimit = (int)Math.Min(DefaultReadChunkSize, frameDataLimit + 4096L);
            // This applies only to an AEAD tunnel already installed. SetTunnelCiphers applies the
            // stored limit to AEAD tunnels created later.
            if (_receiveTunnel is AeadTunnel aead) aead.MaxRecordSize = _receiveRecordLimit;
        }
        // One queue and one writer task per connection: a burst of frames becomes one Send,
        // while every frame is still encrypted, written and reported in queue order.
        // The queue holds each frame's tunnel too, so a tunnel change takes effect atomically
        // with the frame that must be sealed first.
        private readonly object _pendingLock = new();
        private List<Queued> _pending = new();
        // True while a writer task owns _pending - claimed under _pendingLock, so at most one exists.
        private bool _writing;

        // Reading while delivering: the socket fills chunks ahead while a separate thread opens and
        // hands the previous ones on, so delivery no longer gates the reads. At most ReadChunks
        // chunks are in use at a time.
        private const int ReadChunks = 8;
        private readonly SemaphoreSlim _chunkFree = new(ReadChunks);
        private readonly ConcurrentQueue<byte[]> _freeChunks = new();
        private readonly ConcurrentQueue<(byte[] Data, int Length)> _filled = new();
        private readonly List<byte[]> _opened = new();
        // Handed to OpenEach once: an allocated delegate per filled chunk passed to the tunnel
        // would be a garbage trickle at the record rates a busy tunnel reaches.
        private AeadTunnel.FrameSink? _frameSink;
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public ProxyTypes ProxyType { get; set; }
        public string ProxyUser { get; set; }
        public string ProxyPass { get; set; }

        public ByteSocket()
        {
            _disposed = false;
        }

        public virtual void Connect(string ip, int port)
        {
            Connect(ip, port, AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }

        public virtual void Connect(string ip, int port, AddressFamily addressFam, SocketType sockType, ProtocolType protocolType)
        {
            if (port < 0 || port > 65535)
                throw new Exception("Error!!! False port number, has to be a number in the range 0 to 65535");

            // The proxy is used only for TCP with a proxy type and a non-blank host. Otherwise the
            // connection is direct, even when the other proxy fields are set.
            var proxied = protocolType == ProtocolType.Tcp && ProxyType != ProxyTypes.None && !string.IsNullOrWhiteSpace(ProxyHost);

            // Through a proxy this is a plain TCP socket whose address family follows the proxy's
            // address, instead of the family otherwise forced onto this socket.
            _sock = proxied
                ? new Socket(SocketType.Stream, ProtocolType.Tcp)
                : new Socket(addressFam, sockType, protocolType);
            _sock.SendBufferSize = SocketBufferSize;
            _sock.ReceiveBufferSize = SocketBufferSize;
            _sock.NoDelay = true;

            try
            {
                if (!proxied)
                    _sock.Connect(ip, port);
                else
                    ConnectThroughProxy(ip, port);
            }
            catch (ProxyException)
            {
                // A ProxyException is rethrown unwrapped so its configuration hint reaches the
                // caller intact. Other failures are wrapped with the connection details.
                _sock.Dispose();
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception($"Unable to connect\nIP={ip}\nport={port}\nAddressFamily={addressFam}\nSocketType={sockType}\nProtocolType={protocolType}", ex);
            }

            
            // A dialled connection uses "->" in its id, an adopted one "<-".
            _id = _sock.LocalEndPoint + "->" + _sock.RemoteEndPoint;
            _activityTimeStamp = DateTime.Now;
            
            _sock.ReceiveBufferSize = SocketBufferSize;

            // The threads start only after the connection succeeded. They are background threads,
            // so they never keep the process alive.
            new Thread(Receive)
            {
                IsBackground = true,
                Name = "Receiver Thread " + _id
            }.Start();
            
            new Thread(PushReadData)
            {
                IsBackground = true,
                Name = "Push Data Thread " + _id
            }.Start();
        }

        /// <summary>We dial the proxy, then ask it for a channel to <paramref name="host"/>:<paramref name="port"/>.
        /// Every failure below is a <see cref="ProxyException"/> that says where things went wrong and which configuration setting is
        /// to blame - this connection otherwise reaches the rest of the world only through that setting, so a plain socket error
        /// ("actively refused the connection") points at nothing of the sort.</summary>
        private void ConnectThroughProxy(string host, int port)
        {
            var via = $"{ProxyHost.Trim()}:{ProxyPort}";
            var type = SocksClient.Name(ProxyType);

            // Port 0 is rejected for the proxy, while the target port allows it.
            if (ProxyPort < 1 || ProxyPort > 65535)
                throw new ProxyException($"The {type} proxy's port must be between 1 and 65535, not {ProxyPort}.");

            try
            {
                _sock!.Connect(ProxyHost.Trim(), ProxyPort);
            }
            catch (SocketException ex)
            {
                throw new ProxyException($"Could not reach the {type} proxy at {via}: {ex.Message}");
            }

            try
            {
                SocksClient.Connect(_sock!, ProxyType, host, port, ProxyUser, ProxyPass);
            }
            catch (ProxyException ex)
            {
                throw new ProxyException($"Through the {type} proxy at {via}, to {host}:{port}: {ex.Message}");
            }
            catch (SocketException ex)
            {
                // A socket error during the handshake is reported as the proxy dropping the
                // connection.
                throw new ProxyException($"The {type} proxy at {via} dropped the connection: {ex.Message}");
            }
        }

        /// <summary>
        /// With startReading false, the caller must call StartReading once the tunnel has its keys.
        /// </summary>
        public virtual void Connect(Socket connection, bool startReading = true)
        {
            if (connection == null)
                throw new Exception("Socket is null, can't do anything with that");

            if (!connection.Connected)
                throw new Exception("Socket isn't connected, it has to be connected to work");

            _sock = connection;
            _id = _sock.LocalEndPoint + "<-" + _sock.RemoteEndPoint;
            _activityTimeStamp = DateTime.Now;
            _sock.NoDelay = true;
            _sock.SendBufferSize = SocketBufferSize;
            _sock.ReceiveBufferSize = SocketBufferSize;

            if (startReading)
                StartReading();
        }

        /// <summary>Spins out the receive and deliver threads for a connected socket. Split out from Connect
        /// so a connection adopted from its listener can wait until its tunnel has its keys -
        /// a frame the remote sends the instant the connection is up otherwise reaches delivery unopenable.</summary>
        public void StartReading()
        {
            // Call this once per connection: each call starts another reader and another delivery
            // thread.
            new Thread(Receive) {IsBackground = true, Name = "Receiver Thread " + _id}.Start();
            new Thread(PushReadData) {IsBackground = true, Name = "Push Data Thread " + _id}.Start();
        }

        public void SetTunnelCiphers(byte[] sendKey, byte[] sendNonce, byte[] receiveKey, byte[] receiveNonce)
        {
            _sendTunnel = new AeadTunnel(sendKey, sendNonce);
            _receiveTunnel = new AeadTunnel(receiveKey, receiveNonce) { MaxRecordSize = _receiveRecordLimit };
        }

        public void SetTunnelCiphers(SymmetricCryptoAlgorithm algorithm, byte[] sendKey, byte[] receiveKey)
        {
            _sendTunnel = new StreamTunnel(sendKey, algorithm);
            _receiveTunnel = new StreamTunnel(receiveKey, algorithm);
        }
        
        /// <summary>Queues <paramref name="msg"/> under the current send tunnel and starts a writer
        /// when none is running.</summary>
        protected Task SendAsync(byte[] data, CreatedMessage? msg = null, bool onPool = false)
        {
            var message = msg ?? throw new ArgumentNullException(nameof(msg));


            lock (_pendingLock)
            {
                // The tunnel is captured here under the lock, so a later SetTunnelCiphers call
                // never changes how this frame is sealed. Only frames queued after that call use
                // the new tunnel.
                _pending.Add(new Queued(message, _sendTunnel));
                // With a writer already running, the returned task completes at once. The frame's
                // outcome comes only through OnMessageSent or OnMessageFailedToSend, never through
                // this task.
                if (_writing) return Task.CompletedTask;
                _writing = true;
            }

            // Without onPool, the writer runs on the caller's thread until its first await.
            if (!onPool)
                return WriteQueued();

            return Task.Run(WriteQueued);
        }

        /// <summary>Drains the queue one locked swap at a time - a frame queued while a batch is on the wire
        /// joins the next one, and the tunnel installed with it. Frames go out in enqueue order: only the
        /// task that acquired _writing drains, so two can never interleave batches.</summary>
        private async Task WriteQueued()
        {
            // batch and _pending swap roles each pass, so the same two lists are reused.
            var batch = new List<Queued>();
            while (true)
            {
                lock (_pendingLock)
                {
                    if (_pending.Count == 0)
                    {
                        // _writing is cleared under the same lock that saw the queue empty, so a
                        // frame added after this sees no writer and starts one. No frame is left
                        // behind without a writer.
                        _writing = false;
                        break;
                    }

                    // Swap the queue out rather than snapshot it: the other list keeps filling under
                    // the lock while this batch is on the wire.
                    (batch, _pending) = (_pending, batch);
                }

                try
                {
                    await WriteBatch(batch);
                }
                catch (Exception ex)
                {
                    // One frame's seal/send failure mustn't poison every frame behind it.
                    Log.LogError(ex, "Writing a batch of frames failed");
                }

                batch.Clear();
            }
        }

        /// <summary>Splits the batch into chunks of frames that share one tunnel, writes each chunk under the
        /// send gate and reports every frame of it as sent or failed.</summary>
        private async Task WriteBatch(List<Queued> batch)
        {
            var chunk = new List<Outgoing>();
            var next = 0;
            while (next < batch.Count)
            {
                chunk.Clear();
                long bytes = 0;

                // Each chunk is encrypted under the tunnel its frames were queued with, and never
                // crosses a tunnel change.
                var tunnel = batch[next].Tunnel;
                // A chunk always takes at least one frame, so an oversized frame still goes out
                // alone. The size is checked before each frame is added, so a chunk can overshoot
                // by one frame: frames of 200 KB and 100 KB make a 300 KB chunk.
                while (next < batch.Count && (chunk.Count == 0 || bytes < MaxBatchBytes))
                {
                    // Tunnels are compared by reference, and two frames queued with no tunnel
                    // share a chunk.
                    if (chunk.Count > 0 && tunnel != batch[next].Tunnel) break;
                    var (msg, _) = batch[next];
                    next++;
                    // Retain then validity-check: a pool-released lease drops the send.
                    // A stale lease is dropped silently: its recipient was already told the channel closed.
                    var leased = msg.HasLease;
                    // HasLease is read before acquiring. A lease that can no longer be acquired is
                    // reported as sent, not failed, and the frame is skipped.
                    if (leased && !msg.TryAcquireLease())
                    {
                        OnMessageSent(msg); // the channel closed while this waited; the sender retires it as stale
                        continue;
                    }
                    byte[] data = leased ? msg.Lease! : msg.MessageData!; // relocation may hold a plain copy AND a lease; the lease is the payload
                    // A plain frame with no data goes out as an empty frame.
                    int length = leased ? msg.LeaseLength : data?.Length ?? 0;

                    chunk.Add(new Outgoing(msg, data ?? Array.Empty<byte>(), length, leased));
                    // For AEAD this counts sealed record lengths, so the total is the seal buffer
                    // size WriteChunk needs. Other tunnels count the plain length.
                    bytes += tunnel is AeadTunnel
                        ? AeadTunnel.RecordLength(length)
                        : length;
                }

                // Every frame of this chunk was stale. next has already moved past them, so the
                // loop goes on to the rest.
                if (chunk.Count == 0)
                    continue;

                // One chunk at a time, written whole - two chunks interleaved here would put AEAD
                // records on the wire out of order.
                var sent = false;
                try
                {
                    await _sendGate.WaitAsync();
                    try
                    {
                        await WriteChunk(chunk, tunnel, (int)bytes);
                        sent = true;
                    }
                    finally
                    {
                        _sendGate.Release();
                    }
                }
                catch (Exception)
                {
                    // A failed send is reported per frame below.
                }
                // The activity time moves even on failure; LastSent moves only on success.
                _activityTimeStamp = DateTime.Now;
                if (sent)
                    _lastSent = _activityTimeStamp;

                // Report each frame with its true outcome.
                foreach (var item in chunk)
                {
                    if (sent) OnMessageSent(item.Msg);
                    else OnMessageFailedToSend(item.Msg);
                    // The lease is released only after the chunk was written, because the send
                    // reads the lease bytes directly. LeaseSent runs only on success, and the
                    // release runs either way.
                    if (item.Leased)
                    {
                        if (sent) item.Msg.LeaseSent();
                        item.Msg.ReleaseLease();
                    }
                }
            }
        }

        private async Task WriteChunk(List<Outgoing> chunk, ITunnelCipher? tunnel, int bytes)
        {
            if (tunnel is AeadTunnel aead)
            {
                // Seal straight into the send buffer. A chunk that fits goes into the reused
                // send buffer; a larger one takes its own rental from the shared pool.
                bool own = bytes > SendBufferSize;
                // Reusing _sendBuffer relies on the send gate: only one WriteChunk runs at a time.
                // A rented array may be larger than asked for, so only the sealed_ bytes are sent.
                // A chunk of exactly 512 KB still uses the shared buffer.
                byte[] buffer = own ? ArrayPool<byte>.Shared.Rent(bytes) : _sendBuffer ??= new byte[SendBufferSize];
                try
                {
                    int sealed_ = 0;
                    foreach (var item in chunk)
                        sealed_ += aead.SealInto(new ReadOnlySpan<byte>(item.Data, 0, item.Length), buffer.AsSpan(sealed_));
                    await SendAll(buffer.AsMemory(0, sealed_));
                }
                finally { if (own) ArrayPool<byte>.Shared.Return(buffer); }
                return;
            }
            if (tunnel is null)
            {
                // No cipher: the frames go out as their own segments - gathered into one send, never into a copy.
                await SendAll(chunk.ConvertAll(item => new ArraySegment<byte>(item.Data, 0, item.Length)));
                return;
            }
            // The stream tunnel seals frame by frame, each into its own segment.
            var segments = new List<ArraySegment<byte>>(chunk.Count);
            foreach (var item in chunk)
            {
                // Length is the whole frame in the common case, so sealing copies almost nothing.
                var seen = item.Length == item.Data.Length
                    ? item.Data
                    : new ReadOnlySpan<byte>(item.Data, 0, item.Length).ToArray();
                segments.Add(tunnel.Seal(seen));
            }
            await SendAll(segments);
        }

        /// <summary>One completion for a whole buffer of sealed records; re-sends the remainder if the socket
        /// took it in pieces.</summary>
        private async Task SendAll(ReadOnlyMemory<byte> buffer)
        {
            while (!buffer.IsEmpty)
            {
                var sent = await Socket.SendAsync(buffer, SocketFlags.None);
                // A send that takes nothing becomes a SocketException, so the whole chunk is
                // reported failed.
                if (sent <= 0) throw new SocketException(10054);
                buffer = buffer.Slice(sent);
            }
        }

        private async Task SendAll(List<ArraySegment<byte>> segments)
        {
            // A single segment takes the memory path, which already loops over partial sends.
            if (segments.Count == 1)
            {
                await SendAll(segments[0].AsMemory());
                return;
            }

            // Partial sends don't happen for SocketType.Stream (the platform sends each segment a whole
            // before going to the next, and completes only when all are out), but asking beats trusting:
            // whatever the socket didn't take goes out on the plain path, with no double counting.
            long total = 0;
            foreach (var segment in segments) total += segment.Count;

            var done = await Socket.SendAsync(segments, SocketFlags.None);
            if (done < total)
            {
                // Example: segments of 100, 200 and 50 bytes with done = 150. The first is
                // skipped, leaving remainder 50. The second resends from offset 50, and the third
                // goes out whole.
                var remainder = (long)done;
                foreach (var segment in segments)
                {
                    if (remainder >= segment.Count) { remainder -= segment.Count; continue; }
                    await SendAll(segment.AsMemory((int)remainder));
                    remainder = 0;
                }
            }
        }

        public void Receive()
        {
            while (true)
            {
                // A socket that is missing or no longer connected ends the reader.
                if (_sock?.Connected != true)
                {
                    Disconnect("Connection lost");
                    return;
                }

                // A chunk must be free before the next read; the wait rechecks disposal,
                // otherwise a disposed reader would wait on deliveries that never come.
                byte[]? chunk = null;
                while (chunk is null)
                {
                    if (_disposed || !_sock.Connected) return;
                    // The 100 ms wait bounds how late disposal or a lost connection is noticed.
                    if (!_chunkFree.Wait(100)) continue;
                    var size = ReadChunkSize;
                    // A pooled chunk is reused only if it matches the current ReadChunkSize. After
                    // a size change, old chunks are replaced by new ones, while _chunkFree still
                    // caps the count at eight.
                    chunk = _freeChunks.TryDequeue(out var pooled) && pooled.Length == size ? pooled : new byte[size];
                }

                int received;
                try
                {
                    received = _sock.Receive(chunk, SocketFlags.None);//"Pull" data from socket, put in buffer.

                    if (received == 0)
                    {
                        Disconnect("Connection lost");
                        break;
                    }

                    _activityTimeStamp = DateTime.Now;
                    _lastReceived = _activityTimeStamp;
                }
                catch (Exception ex)
                {
                    Disconnect("Read error. Exception: " + ex.Message);
                    break;
                }

                // The chunk is enqueued before the signal, so the woken delivery thread finds it.
                _filled.Enqueue((chunk, received));

                lock (_signal)
                {
                    if (_disposed)
                        break;

                    // Releasing only at zero keeps the count at one or less. One wake can cover
                    // several chunks because delivery drains the queue until it is empty.
                    if (_signal.CurrentCount == 0)
                        _signal.Release();
                }
            }
        }

        /// <summary>True while received data is delivered through a receive tunnel; false while it is
        /// delivered as plain bytes.</summary>
        protected bool DeliveringThroughTunnel { get; private set; }

        private void PushReadData()
        {
            do
            {
                if (!_filled.TryDequeue(out var chunk))
                {
                    // Nothing to deliver: wait for the signal, or take the next look after a second.
                    _signal.Wait(1000);
                    continue;
                }

                try
                {
                    if (_receiveTunnel is { } tunnel)
                    {
                        // The flag is set per chunk before delivery, so handlers see the mode of
                        // the chunk they are given.
                        DeliveringThroughTunnel = true;

                        // AEAD: each record is opened and handed to the frame sink one by one.
                        // Other tunnels open the whole chunk into a list of frames first.
                        if (tunnel is AeadTunnel aead)
                            aead.OpenEach(new ReadOnlySpan<byte>(chunk.Data, 0, chunk.Length),
                                _frameSink ??= OnIncomingRecord);
                        else
                        {
                            // _opened is reused for every chunk and cleared in finally, so frames
                            // from one chunk never carry into the next.
                            tunnel.Open(new ReadOnlySpan<byte>(chunk.Data, 0, chunk.Length), _opened);
                            // Stream-tunnel frames are delivered one by one.
                            foreach (var decrypted in _opened)
                                OnIncomingData(decrypted, decrypted.Length);
                        }
                    }
                    else
                    {
                        DeliveringThroughTunnel = false;
                        // The chunk array goes back to the free pool once this returns and a later
                        // read overwrites it, so a consumer must copy whatever it keeps. The array
                        // may also be longer than length.
                        OnIncomingData(chunk.Data, chunk.Length);
                    }
                }
                catch (Exception ex)
                {
                    // A failure to open or deliver disconnects, but this loop keeps running until
                    // disposal.
                    Disconnect("Read error 2. Exception: " + ex.Message);
                }
                finally
                {
                    _opened.Clear();
                    // The chunk is returned whatever happened, so Receive's wait for a free chunk
                    // can end.
                    _freeChunks.Enqueue(chunk.Data);
                    try { _chunkFree.Release(); }
                    catch (ObjectDisposedException) { } // disposed between the delivery and the release
                }
            } while (!_disposed);
        }

        public virtual void Disconnect(string reason)
        {
            // Shutdown happens only while connected and not disposed, but OnDisconnect runs on
            // every call. An override may therefore see several calls per connection, for example
            // from the reader and from Dispose.
            if(_sock?.Connected ?? false) {
                Log.LogDebug("Socket \"" + Id + "\" was disconnected, Reason: " + reason);
                lock (this) {
                    if (_sock != null && !_disposed) {
                        try {
                            _sock?.Shutdown(SocketShutdown.Both);
                        }
                        catch (SocketException) { }
                        catch (ObjectDisposedException) { }
                    }
                }
            }
            try
            {
                // Exceptions from overrides are swallowed so the reader and delivery threads can
                // exit quietly.
                OnDisconnect(reason, null);
            }
            catch
            {
                // ignored
            }
        }



        /// <summary>Called with each block of received data, after any receive tunnel opened it.</summary>
        protected virtual void OnIncomingData(byte[] data, int length)
        {
            
        }

        /// <summary>One complete tunnel record, on the delivery thread. <paramref name="adoptable"/> tells whether the
        /// consumer may keep the buffer beyond the callback; anything else must copy what it keeps.
        /// Overrides return true only when they adopted the frame. The default hands the bytes to
        /// OnIncomingData and returns false.</summary>
        protected virtual bool OnIncomingRecord(byte[] data, int length, bool adoptable)
        {
            OnIncomingData(data, length);
            // Returning false leaves the buffer with the tunnel.
            return false;
        }

        /// <summary>msg is the message or null if the disconnect wasn't caused by a message.</summary>
        protected virtual void OnDisconnect(string disconnectReason, CreatedMessage? msg)
        {
        }



        /// <summary>msg is the message that failed to send.</summary>
        protected virtual void OnMessageFailedToSend(CreatedMessage msg)
        {
        }

        protected virtual void OnMessageSent(CreatedMessage msg)
        {
        }

        public DateTime LastActivity
        {
            get { return _activityTimeStamp; }
        }
        public DateTime LastReceived
        {
            get { return _lastReceived; }
        }
        public DateTime LastSent
        {
            get { return _lastSent; }
        }

        public string Id { get { return _id; } }
        



        public bool IsConnected => _sock?.Connected ?? false;

        /// <summary>
        /// This throws when no socket was ever set.
        /// </summary>
        private Socket Socket => _sock ?? throw new InvalidOperationException("Not connected");

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    try
                    {
                        // Disconnect runs before _disposed is set, so its Shutdown still happens.
                        // A second Shutdown after it is tolerated by the catches.
                        Disconnect("Disposing");
                    }
                    finally
                    {
                        try
                        {
                            _sock?.Shutdown(SocketShutdown.Both);
                        }
                        catch (SocketException) { }
                        catch (ObjectDisposedException) { }

                        _sock?.Dispose();
                    }

                    _sendTunnel?.Dispose();
                    _receiveTunnel?.Dispose();
                }

                // The reader and delivery threads see this on their next check and stop.
                _disposed = true;
            }
        }

        ~ByteSocket()
        {
            Dispose(false);
        }
    }
}
