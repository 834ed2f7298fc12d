/*
 * Runs one client session on the server that can hold several socket connections at once, kept in
 * a list guarded by one lock that the send queue is also given at construction. Traffic from every
 * connection enters Connection_incomingMessage: system messages such as heartbeat, connection
 * ready, partition confirmations, stop requests and password change are handled inline, and all
 * others go to the message merger. The merger's reassembled messages go to the message proxy when
 * they carry a server round-trip id, and to the parent server manager otherwise. Outgoing messages
 * are framed with the session password and handed to the send queue. Connections leave through
 * Connection_disconnect, which detaches and disposes them, and once CloseIfEmpty or Dispose sets
 * the closed flag, AddConnection refuses new ones.
 */
using Microsoft.Extensions.Logging;

using ProtoBuf;

using System.Collections.Concurrent;
using System.Net;

using belmetro.core.Common;
using belmetro.core.CommunicationObjects;
using belmetro.core.Partitioning;
using belmetro.core.SendQueue;
using belmetro.core.Utils;
using belmetro.core.Utils.Compression;
using belmetro.core.Utils.Crypto;

namespace belmetro.core.Server
{
    public class ServerSessionObject : IDisposable, IMessageTransport
    {
        public delegate void ConnectionRemovedDelegate(string connectionId, string sessionId);
        public delegate void DataTransferredDelegate(bool isUpload, uint dataSize, int headerSize, int paddingSize);

        private static readonly Microsoft.Extensions.Logging.ILogger Log = CoreLog.For("ServerSessionObject");
        /// <summary>
        /// Built with the session password; its MessageRefused event is wired to StopReceiving, so
        /// a refused message makes this side ask the peer to stop sending it.
        /// </summary>
        private readonly MessageMerger _messageMerger;
        /// <summary>
        /// Initialized with this object's _connectionLock and _connections, so the queue sees the
        /// same list under the same lock that AddConnection and Connection_disconnect use.
        /// </summary>
        private readonly ISendQueue _serverSendQueue;
        private readonly ServiceChannels _channels;
        private bool _disposed = false;
        /// <summary>
        /// Guards _connections and makes the closed check in AddConnection and CloseIfEmpty atomic
        /// with adding or counting connections.
        /// </summary>
        private readonly object _connectionLock = new();
        private readonly List<FlowConnection> _connections = new();

        private readonly int _blockSize;
        private readonly string _sessionId;
        /// <summary>
        /// Calculator names created in the constructor; the Avg bandwidth properties rebuild the
        /// same strings from _sessionId, so the format must stay identical in both places.
        /// </summary>
        private readonly string? _uploadCounter;
        private readonly string? _downloadCounter;
        private readonly BandwidthCounter _bandwidthCounter;
        private readonly MessageProxy _messageProxy = new(MessageProxy.RoleType.Server);
        /// <summary>
        /// Volatile because it is read and written without taking any lock.
        /// </summary>
        private volatile bool _mustChangePassword;
        /// <summary>
        /// Holds 1 while a password change runs and 0 otherwise; it is swapped with Interlocked so
        /// at most one change is in flight.
        /// </summary>
        private int _changingPassword;


        /// <summary>
        /// Key for every message this class frames; setting it later does not change the string
        /// already passed to the merger and the send queue in the constructor.
        /// </summary>
        public string Password { get; set; }
        public required ServerManager ParentServerManager { get; set; }
        public string SessionId { get { return _sessionId; } }
        public required string Username { get; set; }
        public IReadOnlyDictionary<ushort, uint> Services { get; internal set; } = new Dictionary<ushort, uint>();
        public int ConnectionCount
        {
            get
            {
                // Read under the lock so the count is consistent with concurrent adds and
                // removals.
                lock(_connectionLock)
                {
                    return _connections.Count;
                }
            }
        }
        public event ConnectionRemovedDelegate? ConnectionRemoved;
        public event Action<ServerSessionObject>? Closed;

        /// <summary>
        /// Called by Connection_disconnect after it releases the lock, and only when an entry was
        /// actually removed.
        /// </summary>
        public void OnConnectionRemoved(string connectionId)
        {
            this.ConnectionRemoved?.Invoke(connectionId, this.SessionId);
        }

        public event DataTransferredDelegate? DataTransferred;

        public void OnDataTransferred(bool isUpload, uint dataSize, int headerSize, int paddingSize)
        {
            this.DataTransferred?.Invoke(isUpload, dataSize, headerSize, paddingSize);
        }

        /// <summary>
        /// Drops connections that have been silent for longer than <paramref name="idleTimeout"/>,
        /// which reclaims sockets left behind by peers that vanished without a clean close.
        /// </summary>
        public void CleanupConnections(TimeSpan idleTimeout)
        {
            // The list is copied under the lock so that Disconnect runs without holding it and
            // without iterating a list that Connection_disconnect may change.
            List<FlowConnection> snapshot;
            lock (this._connectionLock)
            {
                snapshot = this._connections.ToList();
            }

            foreach (FlowConnection flowConnection in snapshot)
            {
                // For example, with a 30 second timeout a connection last heard from 45 seconds
                // ago is disconnected, while one at exactly 30 seconds is kept; the reason text
                // rounds to whole seconds, so 90.4 becomes "90".
                if (DateTime.Now - flowConnection.Connection.LastReceived > idleTimeout)
                {
                    flowConnection.Connection.Disconnect($"Nothing heard for {idleTimeout.TotalSeconds:0} seconds");
                }
            }
        }

        /// <summary>
        /// Disconnects every connection with the caller's reason but neither closes nor disposes
        /// the session; entries leave the list only when Connection_disconnect runs.
        /// </summary>
        public void End(string reason)
        {
            List<FlowConnection> snapshot;
            lock (this._connectionLock)
            {
                snapshot = this._connections.ToList();
            }

            foreach (FlowConnection flowConnection in snapshot)
            {
                flowConnection.Connection.Disconnect(reason);
            }
        }

        public IPAddress? RemoteAddress { get; internal init; }

        /// <summary>
        /// Whether the client must change its password before using the session.
        /// </summary>
        public bool MustChangePassword
        {
            get => this._mustChangePassword;
            internal set => this._mustChangePassword = value;
        }

        private void ChangePasswordRequested(ChangePasswordObject request)
        {
            // Exchange stores 1 and returns the previous value, so a second request arriving while
            // one runs is refused at once on the calling thread.
            if (Interlocked.Exchange(ref _changingPassword, 1) == 1)
            {
                SendChangePasswordResponse(request.RequestId,
                    PasswordChange.Refused("A password change is already under way"));
                return;
            }

            // The manager's HandleChangePassword runs off the thread that raised the incoming
            // message event.
            Task.Run(() =>
            {
                PasswordChange result;

                try
                {
                    // A session closed in the meantime is refused without calling the manager, and
                    // missing passwords are passed on as empty strings.
                    result = this.IsClosed
                        ? PasswordChange.Refused("The session has ended")
                        : this.ParentServerManager.HandleChangePassword(
                            this, request.CurrentPassword ?? string.Empty, request.NewPassword ?? string.Empty);
                }
                catch (Exception ex)
                {
                    Log.LogError(ex, "Password change failed");
                    result = PasswordChange.Refused("The password could not be changed");
                }
                finally
                {
                    // Cleared in finally so that even a throwing handler frees the slot; it is
                    // cleared before the reply is sent, so a new request may start while the reply
                    // is queued.
                    Volatile.Write(ref _changingPassword, 0);
                }

                SendChangePasswordResponse(request.RequestId, result);
            });
        }

        /// <summary>
        /// Sends the verdict of a password change to the client.
        /// </summary>
        private void SendChangePasswordResponse(uint requestId, PasswordChange result)
        {
            // Once the session is closed no reply is framed or queued.
            if (this.IsClosed)
            {
                return;
            }

            byte[] data = Wire.Encode(new ChangePasswordResponseObject
            {
                RequestId = requestId,
                Changed = result.Changed,
                Message = result.Message
            });

            // Built with the same argument pattern as the other system messages in this class: no
            // request id, no extra data, and the session password and block size.
            IFramedMessageCreator fmc = new FramedMessageCreator(
                data,
                (uint)SystemMessages.ChangePasswordResponse,
                null,
                null,
                false,
                true,
                false,
                false,
                false,
                false,
                Password,
                _blockSize);

            try
            {
                _serverSendQueue.Send(fmc);
            }
            catch (ObjectDisposedException)
            {
                // The session closed while the verdict was being sent.
            }
        }

        public double AvgTotalDownloadBandwidth
        {
            get
            {
                // The name must match the download calculator created in the constructor.
                return _bandwidthCounter.GetAverageSpeed($"Download Total {_sessionId}");
            }
        }

        public double AvgTotalUploadBandwidth
        {
            get
            {
                return _bandwidthCounter.GetAverageSpeed($"Upload Total {_sessionId}");
            }
        }


        /// <summary>
        /// The merger and send queue are wired up before the bandwidth calculators are created, and
        /// each calculator name equals the stored counter field for that direction.
        /// </summary>
        public ServerSessionObject(
            string password,
            int blockSize,
            string sessionId,
            BandwidthCounter bandwidthCounter)
        {
            this._channels = new ServiceChannels(this);
            this.Password = password;
            this._sessionId = sessionId;
            this._uploadCounter = $"Upload Total {sessionId}";
            this._downloadCounter = $"Download Total {sessionId}";
            this._messageMerger = new MessageMerger(password);
            this._messageMerger.MessageReceived += this._messageMerger_MessageReceived;
            this._messageMerger.MessageRefused += this.StopReceiving;
            this._blockSize = blockSize;
            this._serverSendQueue = new SendQueue.SendQueue();
            this._serverSendQueue.Initialize(this._connectionLock, this._connections, password, this._blockSize);
            this._serverSendQueue.SendProgressUpdate += this._serverSendQueue_SendProgressUpdate;
            this._bandwidthCounter = bandwidthCounter;
            this._bandwidthCounter.CreateCalculator($"Upload Total {_sessionId}");
            this._bandwidthCounter.CreateCalculator($"Download Total {_sessionId}");
        }

        public void SetSpeedLimits(bool hasUlSpeedLimit, int ulSpeedLimit, bool hasDlSpeedLimit, int dlSpeedLimit)
        {
            // The download limit caps this server's own send queue, while the upload limit is sent
            // to the client in a SetClientSpeedLimit message.
            this._serverSendQueue.SetSpeedLimit(hasDlSpeedLimit, dlSpeedLimit);
            SendClientSpeedLimit(hasUlSpeedLimit, ulSpeedLimit);
        }

        private void SendClientSpeedLimit(bool hasSpeedLimit, int speedLimit)
        {
            byte[] data = Wire.Encode(new SpeedLimitObject
            {
                HasSpeedLimit = hasSpeedLimit,
                SpeedLimit = speedLimit
            });

            IFramedMessageCreator fmc = new FramedMessageCreator(
                data,
                (uint)SystemMessages.SetClientSpeedLimit,
                null,
                null,
                false,
                true,
                false,
                false,
                false,
                false,
                Password,
                this._blockSize);

            this._serverSendQueue.Send(fmc);
        }

        private void _messageMerger_MessageReceived(Message msg)
        {
            // Messages with a server round-trip id go back through the proxy; all others are
            // handed to the manager together with this session.
            if (msg.HasServerRoundTripId) // A return message, we will send it back on the assigned proxy
            {
                _messageProxy.PushMessage(msg);
            }
            else
            {
                this.ParentServerManager.OnIncomingMessage(msg, this);
            }
        }

        /// <summary>
        /// Same as End with a fixed reason.
        /// </summary>
        public void KillSession()
        {
            FlowConnection[] fcSnapshot;

            lock (this._connectionLock)
            {
                fcSnapshot = this._connections.ToArray();
            }

            foreach (FlowConnection fc in fcSnapshot)
            {
                fc.Connection.Disconnect("Killing session");
            }
        }

        /// <summary>
        /// The closed and limit checks happen under the same lock as the add, so CloseIfEmpty
        /// cannot retire the session in between; with a limit of 4 and four connections already
        /// present it returns false, and the default limit means no cap.
        /// </summary>
        internal bool AddConnection(MessageSocket connection, RsaCrypto.RsaKeys rsaKeys, string? clientPublicRsaKey, bool isConfirmed, int limit = int.MaxValue)
        {
            lock (this._connectionLock)
            {
                if (this.IsClosed)
                {
                    return false;
                }

                if (this._connections.Count >= limit)
                {
                    return false;
                }

                this._connections.Add(new FlowConnection()
                {
                    Connection = connection,
                    RsaKeys = rsaKeys,
                    ReceiverPublicRsaKey = clientPublicRsaKey,
                    Confirmed = isConfirmed
                });
            }

            // Handlers are attached after the lock is released; Connection_disconnect takes the
            // lock itself, so attaching while holding it is not needed.
            connection.IncomingMessage += this.Connection_incomingMessage;
            connection.MessageSent += this.Connection_messageSent;
            connection.Disconnected += this.Connection_disconnect;
            connection.MessageFailedToSend += this.Connection_MessageFailedToSend;
            connection.DataTransferred += this.Connection_DataTransferred;

            if (connection.HasDisconnected)
            {
                // The connection's receive loop exited before it joined this session, so the
                // Disconnected event above was missed for good; removing it here is what keeps the
                // server from holding the connection open forever.
                this.Connection_disconnect(connection.Id, "Disconnected before it joined the session", null);
            }

            return true;
        }

        private void Connection_DataTransferred(bool isUpload, uint dataSize, int headerSize, int paddingSize)
        {
            if (isUpload)
            {
                // dataSize is uint and the other two are int, so the sum is computed as long and
                // then narrowed to uint; for example 1000 + 20 + 12 counts 1032 bytes.
                _bandwidthCounter.AddCount(_uploadCounter!, (uint)(dataSize + headerSize + paddingSize));
            }
            else
            {
                _bandwidthCounter.AddCount(_downloadCounter!, (uint)(dataSize + headerSize + paddingSize));
            }

            this.OnDataTransferred(isUpload, dataSize, headerSize, paddingSize);
        }

        /// <summary>
        /// The socket is looked up under the lock but disconnected outside it, and then the failure
        /// is passed to the send queue with the connection id and message.
        /// </summary>
        private void Connection_MessageFailedToSend(string id, CreatedMessage msg)
        {
            MessageSocket? ms = null;

            lock (this._connectionLock)
            {
                foreach (FlowConnection connection in this._connections)
                {
                    if (connection.Connection.Id == id)
                    {
                        ms = connection.Connection;
                        break;
                    }
                }
            }

            ms?.Disconnect("ServerSessionObject: Message failed to send");
            this._serverSendQueue.MessageFailedToSend(id, msg);
        }

        private void Connection_disconnect(string id, string disconnectReason, CreatedMessage? msg)
        {
            bool notify = false;

            lock (this._connectionLock)
            {
                // The send queue is told about every disconnect event, even when the id is no
                // longer in the list, for example on a second event for the same connection.
                _serverSendQueue.Disconnected(disconnectReason, msg);

                foreach (FlowConnection connection in this._connections)
                {
                    if (connection.Connection.Id == id)
                    {
                        // Handlers are detached before disposal so the disposed socket raises
                        // nothing more into this session.
                        connection.Connection.IncomingMessage -= this.Connection_incomingMessage;
                        connection.Connection.MessageSent -= this.Connection_messageSent;
                        connection.Connection.Disconnected -= this.Connection_disconnect;
                        connection.Connection.MessageFailedToSend -= this.Connection_MessageFailedToSend;
                        connection.Connection.DataTransferred -= this.Connection_DataTransferred;

                        connection.Connection.Dispose();
                        // Removing from the list inside foreach is safe only because break follows
                        // at once; continuing the loop would make the enumerator throw.
                        this._connections.Remove(connection);
                        notify = true;
                        break;
                    }
                }
            }

            // Raised outside the lock and only when an entry was removed, so a repeated disconnect
            // for the same id does not fire ConnectionRemoved twice.
            if (notify)
            {
                this.OnConnectionRemoved(id);
            }
        }

        private void Connection_messageSent(string id, CreatedMessage msg)
        {
            this._serverSendQueue.MessageSent(id, msg);
        }

        private void Connection_incomingMessage(string id, Message msg, int headerSize, uint dataSize, int paddingSize)
        {
            if (msg.IsSystemMessage)
            {
                switch ((SystemMessages)msg.CommandId)
                {
                    // Authentication messages arriving on an established connection are ignored
                    // here.
                    case SystemMessages.AuthenticateCredentials:
                        break;
                    case SystemMessages.AuthenticationResponse:
                        break;
                    case SystemMessages.ConnectionReady:
                        // Marks only the connection the message came in on as confirmed.
                        lock (_connectionLock)
                        {
                            foreach (FlowConnection flowConnection in this._connections)
                            {
                                if (flowConnection.Connection.Id == id)
                                {
                                    flowConnection.Confirmed = true;
                                    break;
                                }
                            }
                        }

                        break;
                    case SystemMessages.Heartbeat:
                        // The heartbeat is answered directly on the same connection, bypassing the
                        // send queue, and the frame creator is disposed once the first framed
                        // message is built.
                        using (IFramedMessageCreator fmc = new FramedMessageCreator(
                            null,
                            (uint)SystemMessages.Heartbeat,
                            null,
                            null,
                            false,
                            true,
                            false,
                            false,
                            false,
                            false,
                            Password,
                            _blockSize))
                        {
                            CreatedMessage cm = fmc.GetFirstFramedMessage(100000);
                            // Sent while holding the lock, so Connection_disconnect cannot dispose
                            // and remove this connection in the middle of the send.
                            lock (_connectionLock)
                            {
                                foreach (FlowConnection flowConnection in this._connections)
                                {
                                    if (flowConnection.Connection.Id == id)
                                    {
                                        flowConnection.Connection.Send(cm);
                                        break;
                                    }
                                }
                            }
                        }

                        break;
                    case SystemMessages.ConfirmMessagePartition:
                        BusinessObjectMessagePartitionConfirmRequest? confirmRequest;
                        // The payload is extracted with the session password and deserialized with
                        // protobuf; a response is queued only when the merger returns one.
                        using (MemoryStream ms = new MemoryStream(MessageHelper.ExtractMessage(msg, Password).RequiredData))
                        {
                            confirmRequest = Serializer.Deserialize<BusinessObjectMessagePartitionConfirmRequest>(ms);
                        }

                        BusinessObjectMessagePartitionConfirmResponse? confirmResponse = this._messageMerger.ConfirmMessagePartition(confirmRequest);

                        if (confirmResponse != null)
                        {
                            _serverSendQueue.SendMessagePartitionConfirmResponse(confirmResponse);
                        }

                        break;
                    case SystemMessages.ConfirmMessagePartitionResponse:
                        BusinessObjectMessagePartitionConfirmResponse receivedConfirmResponse;
                        using (MemoryStream ms = new MemoryStream(MessageHelper.ExtractMessage(msg, Password).RequiredData))
                        {
                            receivedConfirmResponse = Serializer.Deserialize<BusinessObjectMessagePartitionConfirmResponse>(ms);
                        }

                        // A confirmation the peer sent for our own partitions goes to the send
                        // queue.
                        _serverSendQueue.GetMessagePartitionConfirmResponse(receivedConfirmResponse);
                        break;
                    case SystemMessages.ChangePassword:
                        ChangePasswordRequested(
                            Wire.Decode<ChangePasswordObject>(MessageHelper.ExtractMessage(msg, Password)));
                        break;
                    case SystemMessages.StopSendTransfer:

                        StopTransferObject sendStop = Wire.Decode<StopTransferObject>(MessageHelper.ExtractMessage(msg, Password));
                        // The peer stopped sending this message, so the merger drops it; only when
                        // it was a stream is the proxy told, and that stop carries a send id of 0.
                        MessageMerger.StopReturnObject? stoppedMerge = this._messageMerger.SenderStop(sendStop.MessageId);

                        if (stoppedMerge is not null && stoppedMerge!.IsStream)
                        {
                            this._messageProxy.PushStopMessage(stoppedMerge.ClientRoundtripId, stoppedMerge.ServerRoundtripId, 0, stoppedMerge.MessageId, stoppedMerge.CommandId);
                        }
                        break;
                    case SystemMessages.StopReceiveTransfer:

                        StopTransferObject receiveStop = Wire.Decode<StopTransferObject>(MessageHelper.ExtractMessage(msg, Password));
                        // The peer no longer wants a message this side is sending; a missing entry
                        // or a send id of 0 means nothing is stopped.
                        SendQueue.StreamReference? sendData = _serverSendQueue.GetSendDataFromMessageId(receiveStop.MessageId);

                        if (sendData is not null && sendData.SendId > 0)
                        {
                            // The transfer is stopped in the queue first, then the proxy is told
                            // with the ids stored for that send.
                            this.StopSending(sendData.SendId);
                            this._messageProxy.PushStopMessage(sendData.ClientRoundTripId, sendData.ServerRoundTripId, sendData.SendId, sendData.MessageId, sendData.CommandId);
                        }
                        break;
                }
            }
            else
            {
                // All non-system messages, from any connection, go to the single merger for
                // reassembly.
                this._messageMerger.AddMessage(msg);
            }
        }

        public ServiceChannel Channel(ushort serviceId) => this._channels.For(serviceId);

        /// <summary>
        /// Subscriptions are kept by the message proxy, which also receives the round-trip replies
        /// and stop notices.
        /// </summary>
        void IMessageTransport.Subscribe(IMessageReceiver receiver, IMessageSender channel) =>
        this._messageProxy.SubscribeMessages(receiver, channel);

        void IMessageTransport.Unsubscribe(IMessageReceiver receiver) =>
        this._messageProxy.UnSubscribeMessages(receiver);

        /// <summary>
        /// The transport's message key is the current session password.
        /// </summary>
        string IMessageTransport.MessageKey => Password;
        int IMessageTransport.BlockSize => _blockSize;

        public SenderRole Role => SenderRole.Server;

        /// <summary>
        /// Returns the id the send queue assigns, which StopSending and SetSpeedLimit take as
        /// sendId.
        /// </summary>
        public uint Send(IFramedMessageCreator fmc)
        {
            return this._serverSendQueue.Send(fmc);
        }

        /// <summary>
        /// Overrides the speed limit of a transfer already under way.
        /// </summary>
        public void SetSpeedLimit(uint sendId, bool hasSpeedLimit, int speedLimit)
        {
            _serverSendQueue.SetSpeedLimit(sendId, hasSpeedLimit, speedLimit);
        }

        public void StopSending(uint sendId)
        {
            _serverSendQueue.Stop(sendId);
        }

        /// <summary>
        /// Also the merger's MessageRefused handler; a messageId of 0 sends nothing.
        /// </summary>
        public void StopReceiving(uint messageId)
        {
            if (messageId > 0)
            {
                // Ask the party at the far end of the messages this side is receiving to stop sending
                // them.
                byte[] data = Wire.Encode(new StopTransferObject
                {
                    MessageId = messageId
                });

                IFramedMessageCreator fmc = new FramedMessageCreator(
                data,
                (uint)SystemMessages.StopReceiveTransfer,
                null,
                null,
                false,
                true,
                false,
                false,
                false,
                false,
                this.Password,
                this._blockSize);

                _serverSendQueue.Send(fmc);
            }
        }

        public event SendProgressDelegate? SendProgress;

        /// <summary>
        /// Progress from the send queue is passed on unchanged to SendProgress subscribers.
        /// </summary>
        private void _serverSendQueue_SendProgressUpdate(uint messageReference, ulong totalbytes, ulong sentBytes, int lastMessageDataSize, bool isDone)
        {
            this.SendProgress?.Invoke(messageReference, totalbytes, sentBytes, lastMessageDataSize, isDone);
        }

        /// <summary>
        /// Set by CloseIfEmpty and by Dispose and never cleared.
        /// </summary>
        public bool IsClosed => Volatile.Read(in _closed);

        /// <summary>
        /// Atomically retires the session when it has no connections left: the check and the
        /// flag are taken together, so no new connection can attach in between. Once this
        /// returns true the session rejects new connections.
        /// </summary>
        internal bool CloseIfEmpty()
        {
            lock (this._connectionLock)
            {
                // An already closed session returns false, so only the first successful caller
                // gets true.
                if (this._connections.Count > 0 || this.IsClosed)
                {
                    return false;
                }

                Volatile.Write(ref this._closed, true);
                return true;
            }
        }

        /// <summary>
        /// Written only with Volatile.Write and read only with Volatile.Read.
        /// </summary>
        private bool _closed = false;

        public void Dispose()
        {
            // There is no finalizer, so the managed teardown always runs on the first call.
            this.Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            // A second call does nothing.
            if (!this._disposed)
            {
                if (disposing)
                {
                    // Retire the session first so no new connection attaches while the
                    // teardown below is still running.
                    Volatile.Write(ref _closed, true);

                    try
                    {
                        this.Closed?.Invoke(this);
                    }
                    catch (Exception ex)
                    {
                        // The error is logged and swallowed so the rest of the teardown still
                        // runs.
                        Log.LogError("Session closed handler failed: " + ex.Message);
                    }

                    // Removes the calculators that the Avg bandwidth properties read from.
                    _bandwidthCounter.RemoveCalculator(_uploadCounter!);
                    _bandwidthCounter.RemoveCalculator(_downloadCounter!);
                    _messageMerger.MessageReceived -= this._messageMerger_MessageReceived;
                    _messageMerger.Clear();
                    _serverSendQueue.Dispose();
                    _messageProxy.UnSubscribeAll();
                }

                this._disposed = true;
            }
        }
    }
}
