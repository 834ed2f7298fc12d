using Microsoft.Extensions.Logging;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using belmetro.core.Common;
using belmetro.core.CommunicationObjects;
using belmetro.core.Partitioning;
using belmetro.core.Utils;

namespace belmetro.core.SendQueue
{
    internal class SendQueue : ISendQueue, IDisposable
    {
        /// <summary>
        /// 153600 bytes is 150 × 1024, the buffer size handed to each TryGetNextFramedMessage call.
        /// </summary>
        private const int BUFFERSIZE = 153600;

        private List<FlowConnection> _connections = null;
        private object _connectionLock = null;
        private string _password;
        private int _blockSize;
        private int _connectionNr = 0;
        private bool _disposed;
        private bool _hasSpeedLimit;
        private int _speedLimit = int.MaxValue;
        private Action _wakeDispatcherAction;

        // Test hook: when set, called for every outgoing frame that is not a resend, just before it
        // is written; returning true drops the frame.
        internal static Func<Message, bool> DropOutgoingFrame;

        /// <summary>
        /// The frame the dispatcher holds until bandwidth and a free connection let it go.
        /// </summary>
        private CreatedMessage _message = null;

        public delegate void SendProgressUpdateDelegate(uint messageReference, ulong totalBytes, ulong sentBytes, int lastMessageDataSize, bool isDone);

        private SendQueueUpdateSendProgressEventTrigger _eventQueueSendProgress = new SendQueueUpdateSendProgressEventTrigger();

        private PartitionSendTracker _partitionTracker = new PartitionSendTracker();

        private Dictionary<uint, SendStream> _sendStreams = new Dictionary<uint, SendStream>();
        private int _streamNr;
        // every outgoing message queues its own frames, so the streams are kept in priority
        // classes: control/request messages always pass bulk transfers, bulk transfers share by
        // round-robin. One control stream is in flight at a time, so small messages are not
        // interleaved and fragmented by each other.
        private LinkedList<SendStream> _controlStreams = new LinkedList<SendStream>();
        private List<SendStream> _bulkStreams = new List<SendStream>();
        private object _sendStreamsLock = new object();
        private object _messageQueueLock = new object();
        private List<CreatedMessage> _messageQueue = new List<CreatedMessage>();

        private BandwidthCounter _bandwidth = new BandwidthCounter();
        /// <summary>
        /// Both signals start at count 1, so the first wait returns at once.
        /// </summary>
        private readonly SemaphoreSlim _connectionAvailableSignal = new SemaphoreSlim(1);
        private readonly SemaphoreSlim _newMessageSignal = new SemaphoreSlim(1);

        private static readonly ILogger Log = CoreLog.For("SendQueue");

        public void Initialize(object connectionLock, List<FlowConnection> connections, string password, int blockSize)
        {
            _password = password;
            _connectionLock = connectionLock;
            _connections = connections;
            _blockSize = blockSize;

            _partitionTracker.FullPartitionSent += _partitionTracker_FullPartitionSent;
            _partitionTracker.ReSendMissingMessage += _partitionTracker_ReSendMissingMessage;
            _partitionTracker.PartitionCleared += WakeDispatcher;
            _eventQueueSendProgress.DoWork += _eventQueueSendProgress_DoWork;

            // A background thread, so it does not keep the process alive. It runs until Dispose.
            Thread senderThread = new Thread(MessageSendDispatcher)
            {
                Priority = ThreadPriority.AboveNormal,

                IsBackground = true,
                Name = "Message Send Dispatcher Thread"
            };
            senderThread.Start();
        }

        public void SetSpeedLimit(bool hasSpeedLimit, int speedLimit = int.MaxValue)
        {
            _hasSpeedLimit = hasSpeedLimit;
            _speedLimit = speedLimit;
            // int.MaxValue means no limit, even when hasSpeedLimit is true.
            if (speedLimit == int.MaxValue)
            {
                _hasSpeedLimit = false;
            }
            // The limit is logged as bytes per second converted to megabits: 1250000 logs as
            // 10Mbps.
            Log.LogDebug($"SetSpeedLimit: {_speedLimit / 1000.0 / 1000.0 * 8.0}Mbps");
        }

        public void SetSpeedLimit(uint sendId, bool hasSpeedLimit, int speedLimit)
        {
            lock (_sendStreamsLock)
            {
                if (_sendStreams.ContainsKey(sendId))
                {
                    _sendStreams[sendId].SpeedLimit = speedLimit;
                    _sendStreams[sendId].HasSpeedLimit = hasSpeedLimit;
                    if (_sendStreams[sendId].HasSpeedLimit)
                    {
                        // Switching the limit on starts a fresh counter, so traffic sent before
                        // the call does not count against it. An unknown sendId is ignored.
                        _sendStreams[sendId].Bandwidth = new BandwidthCounter();
                    }
                }
            }
        }

        private void _partitionTracker_ReSendMissingMessage(Message msg)
        {
            // The resend key packs PackageNr into the high 32 bits and MessageId into the low 32.
            // Package 3 of message 7 gives (3 << 32) | 7 = 12884901895.
            long key = ((long)msg.PackageNr << 32) | msg.MessageId;
            // Resends join the back of the queue, behind frames already waiting. Confirms, stops
            // and failed-frame retries go to the front instead.
            Send(new CreatedMessage { Msg = msg, HasKey = true, SendId = msg.MessageId, Key = key, MessageData = msg.GetData(), IsResend = true }, false);
        }

        private void _partitionTracker_FullPartitionSent(BusinessObjectMessagePartitionConfirmRequest messagePartitionConfirmRequest)
        {
            var stream = new MemoryStream();
            Serializer.Serialize(stream, messagePartitionConfirmRequest);
            using var fmc = new FramedMessageCreator(stream, 0, stream.Length, (int)SystemMessages.ConfirmMessagePartition, null, null, false, true, false, false, false, false, _password, _blockSize);
            ProtocolStats.ConfirmRequest();
            // Confirm requests and responses go to the front of the message queue.
            Send(fmc.GetFirstFramedMessage(), true);
        }

        public void GetMessagePartitionConfirmResponse(BusinessObjectMessagePartitionConfirmResponse messagePartitionConfirmResponse)
        {
            _partitionTracker.HandleMessagePartitionConfirmResponse(messagePartitionConfirmResponse);
        }

        public void SendMessagePartitionConfirmResponse(BusinessObjectMessagePartitionConfirmResponse messagePartitionConfirmResponse)
        {
            var stream = new MemoryStream();
            Serializer.Serialize(stream, messagePartitionConfirmResponse);
            using var fmc = new FramedMessageCreator(stream, 0, stream.Length, (int)SystemMessages.ConfirmMessagePartitionResponse, null, null, false, true, false, false, false, false, _password, _blockSize);
            ProtocolStats.ConfirmResponse();
            Send(fmc.GetFirstFramedMessage(), true);
        }

        // Queues an outgoing message — all outgoing messages are queued so one message can be delayed
        // until a connection slot is free. Multi package messages (data transfer) go with bulk priority;
        // everything else is control traffic and passes bulk.
        public uint Send(IFramedMessageCreator fmc)
        {
            if (_disposed) throw new ObjectDisposedException("SendQueue is already disposed");
            uint sendId = fmc.MessageId;
            var stream = new SendStream { MessageCreator = fmc, MessagesInQueue = 0, SendId = sendId };
            lock (_sendStreamsLock)
            {
                // Dictionary.Add throws on a send id that is already registered, and the stream
                // then joins neither list.
                _sendStreams.Add(sendId, stream);
                if (fmc.IsMultiPackage)
                {
                    _bulkStreams.Add(stream);
                }
                else
                {
                    _controlStreams.AddLast(stream);
                }
            }
            WakeDispatcher();
            return sendId;
        }

        // Wakes the dispatcher after every state change (new stream, ack, connection freed). Never
        // blocks: if a wake-up is already pending the dispatcher will pick the change up anyway.
        private Action _wakeDispatcher => _wakeDispatcherAction ??= WakeDispatcher;

        private void WakeDispatcher()
        {
            try
            {
                // Same pattern as the connection signal: at most one pending wake-up, and no
                // release once _disposed is set.
                lock (_newMessageSignal)
                {
                    if (!_disposed && _newMessageSignal.CurrentCount == 0)
                    {
                        _newMessageSignal.Release();
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Send(CreatedMessage message, bool prio = false)
        {
            if (_disposed) throw new ObjectDisposedException("SendQueue is already disposed");
            lock (_messageQueueLock)
            {
                if (prio)
                {
                    // Insert(0) makes priority messages last-in-first-out among themselves, so a
                    // later priority message leaves before an earlier one.
                    _messageQueue.Insert(0, message);
                }
                else
                {
                    _messageQueue.Add(message);
                }
            }
            WakeDispatcher();
        }

        public void Stop(uint sendId)
        {
            var messageId = 0u;
            var doConfirmMessage = false;
            lock (_sendStreamsLock)
            {
                if (_sendStreams.ContainsKey(sendId))
                {
                    var stream = _sendStreams[sendId];
                    messageId = stream.MessageCreator.MessageId;
                    doConfirmMessage = stream.MessageCreator.DoConfirmMessage;
                    _sendStreams.Remove(sendId);
                    // stop is a definitive end of the transfer (download cancelled). Dispose releases
                    // the file handle and flips IsDone so the dispatcher drops it from the stream lists.
                    // Message requests can be aborted mid-transfer too (on timeout or reset) — disposing
                    // the source of a sent-but-unfinished request is harmless since the request is never resent.
                    stream.MessageCreator.Dispose();
                }
            }
            // Partition state exists only for streams that confirm their messages.
            if (messageId != 0 & doConfirmMessage)
            {
                _partitionTracker.RemovePartition(messageId);
            }

            lock (_messageQueueLock)
            {
                // Walks backwards so RemoveAt does not shift entries not yet checked.
                for (int i = _messageQueue.Count - 1; i >= 0; i--)
                {
                    if (_messageQueue[i].SendId == sendId) _messageQueue.RemoveAt(i);
                }
            }
            // A stop message goes to the peer only when the send id belonged to a registered
            // stream with a nonzero message id.
            if (messageId > 0)
            {
                var data = Wire.Encode(new StopTransferObject { MessageId = messageId });
                using var fmc = new FramedMessageCreator(data, (int)SystemMessages.StopSendTransfer, null, null, false, true, false, false, false, false, _password, _blockSize);
                Send(fmc.GetFirstFramedMessage(), true);
            }

        }

        /// <summary>
        /// Uses the first stream with this MessageId. Returns null when there is none or the match
        /// is a single-package message.
        /// </summary>
        public StreamReference GetSendDataFromMessageId(uint messageId)
        {
            lock (_sendStreamsLock)
            {
                foreach (var item in _sendStreams)
                {
                    if (item.Value.MessageCreator.MessageId == messageId)
                    {
                        var fmc = item.Value.MessageCreator as FramedMessageCreator;
                        if (item.Value.MessageCreator.IsMultiPackage)
                        {
                            return new StreamReference() { SendId = item.Key, ClientRoundTripId = fmc?.ClientRoundTripId, ServerRoundTripId = fmc?.ServerRoundTripId, MessageId = messageId, CommandId = fmc?.CommandId ?? 0 };
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same lookup as above; 0 means no match or a single-package message.
        /// </summary>
        public uint GetSendIdFromMessageId(uint messageId)
        {
            lock (_sendStreamsLock)
            {
                foreach (var item in _sendStreams)
                {
                    if (item.Value.MessageCreator.MessageId == messageId)
                    {
                        if (item.Value.MessageCreator.IsMultiPackage)
                        {
                            return item.Key;
                        }
                        else
                        {
                            return 0;
                        }
                    }
                }
            }
            return 0;
        }

        public void MessageFailedToSend(string id, CreatedMessage message)
        {
            // The lock pairs with the one in Dispose, so the semaphore is not released after
            // disposal. The CurrentCount check keeps at most one pending wake-up however many
            // sockets report back.
            lock (_connectionAvailableSignal)
            {
                if (_disposed) return;
                if (_connectionAvailableSignal.CurrentCount == 0)
                {
                    _connectionAvailableSignal.Release();
                }
            }


            if (message == null) return;
            // Marked as a resend so the dispatcher does not register it as pending again and the
            // drop hook skips it. It goes to the front of the queue.
            message.IsResend = true;
            Send(message, true);
        }

        public void Disconnected(string disconnectReason, CreatedMessage message)
        {
            lock (_connectionAvailableSignal)
            {
                if (_disposed) return;
                if (_connectionAvailableSignal.CurrentCount == 0)
                {
                    _connectionAvailableSignal.Release();
                }
            }


            if (message == null) return;
            // Handled like a failed send: requeued at the front as a resend.
            message.IsResend = true;
            Send(message, true);
        }

        /// <summary>
        /// The connection signal is released before anything else, even for a null message.
        /// </summary>
        public void MessageSent(string id, CreatedMessage message)
        {
            lock (_connectionAvailableSignal)
            {
                if (_disposed) return;
                if (_connectionAvailableSignal.CurrentCount == 0)
                {
                    _connectionAvailableSignal.Release();
                }
            }


            if (message == null) return;

            if (message.Msg.DoConfirmMessage)
            {
                // Sent ids are recorded before the stream lookup, so confirmation tracking goes on
                // even for a stream that was already removed.
                _partitionTracker.AddSentId(message.Msg.MessageId, message.Msg.PackageNr, message.IsResend);
            }

            SendStream stream;
            lock (_sendStreamsLock)
            {
                // A stream removed by Stop or by completion gets no further progress reports.
                if (!_sendStreams.ContainsKey(message.SendId)) return;
                stream = _sendStreams[message.SendId];
            }

            if (message.SendId > 0)
            {
                int dataSize = 0;
                bool isDone;
                ulong totalDataSize;
                ulong dataSent;

                // stream variables are read under the lock to prevent race conditions
                lock (stream.VariableLock)
                {
                    if (message.Msg.HasData && message.Msg.DataSize.HasValue)
                    {
                        // DataSize is the frame's payload; its padding comes after it and is not
                        // counted, so DataSent ends equal to the bytes the message carries.
                        dataSize = (int)message.Msg.DataSize.Value;
                        stream.DataSent += (ulong)dataSize;
                        stream.TotalDataSent += message.Msg.DataSize.Value;
                    }
                    // A stream is done only when its creator has produced its last frame and
                    // sent-reports add up to at least ActualDataSize bytes.
                    isDone = stream.MessageCreator.IsDone && stream.TotalDataSent >= stream.MessageCreator.ActualDataSize;
                    totalDataSize = stream.MessageCreator.TotalDataSize;
                    dataSent = stream.DataSent;
                }

                if (isDone)
                {
                    lock (_sendStreamsLock)
                    {
                        // Checked again under the lock because Stop may have removed and disposed
                        // the stream since it was looked up.
                        if (_sendStreams.ContainsKey(message.SendId))
                        {
                            _sendStreams[message.SendId].MessageCreator.Dispose();
                            _sendStreams.Remove(message.SendId);
                        }
                    }
                }
                var progressReference = message.MessageReference;
                if (progressReference != null)
                {
                    // Progress goes through _eventQueueSendProgress rather than raising
                    // SendProgressUpdate here.
                    OnSendProgressUpdate(progressReference.Value, totalDataSize, dataSent, dataSize, isDone);
                }
            }
        }

        /// <summary>
        /// After any exception other than an ObjectDisposedException during disposal, the
        /// dispatcher only logs and ends, and nothing is sent afterwards.
        /// </summary>
        private void MessageSendDispatcher()
        {
            try
            {
                DispatchUntilDisposed();
            }
            catch (ObjectDisposedException) when (_disposed)
            {
                // normal shutdown
            }
            catch (Exception ex)
            {
                Log.LogError("Send queue stopped on an error: " + ex.Message);
                TransferLog.Error("send-queue", 0, "dispatcher stopped", ex);
            }
        }

        // Event-driven dispatcher: creates the next frame as soon as there is something to send and a free
        // connection, otherwise waits until a connection frees up, an ack or request changes the stream
        // state, or a new stream is queued. No timers: frames are demanded, never pre-created.
        private void DispatchUntilDisposed()
        {
            MessageSocket socket = null;
            while (!_disposed)
            {
                // CreateNextMessage keeps an existing _message, so a frame held back by the speed
                // limit or a busy connection is retried, not replaced.
                CreateNextMessage();
                if (_message == null)
                {
                    // nothing has data to send until an ack, a request or a new stream arrives
                    _newMessageSignal.Wait(5);
                    continue;
                }
                // The test includes the frame about to go, so a frame that would push the measured
                // rate over the limit waits - unless nothing was sent recently, or a frame larger
                // than the limit could never go.
                if (_hasSpeedLimit && _bandwidth.GetBandwith() > 0 && _bandwidth.GetBandwith() + _message.Length > _speedLimit)
                {
                    // the global limit is reached — poll it slowly instead of waking on every event
                    Task.Delay(20).Wait();
                    continue;
                }

                if (socket == null)
                {
                    socket = GetNextFreeConnection();
                }

                // The waits above can return after Dispose, so stop before touching a socket.
                if (_disposed) return;

                if (socket == null)
                {
                    // every connection is busy; a freed connection wakes the dispatcher, the wait only
                    // bounds the time if a wake is ever lost
                    _connectionAvailableSignal.Wait(100);
                    continue;
                }

                if (_message == null) continue;
                // Only a first send is registered as pending with the partition tracker; a resend
                // is already tracked there.
                if (_message.Msg.DoConfirmMessage && !_message.IsResend)
                {
                    _partitionTracker.AddPendingMessage(_message.Msg);
                }
                // Only data frames count toward the global limit. The per-stream counter is
                // charged for every frame when it is created.
                if (_hasSpeedLimit && _message.Msg.HasData)
                    _bandwidth.AddByteCount(_message.Length);

                // Resends bypass the hook, so a dropped frame can still arrive on its resend.
                if (!_message.IsResend && DropOutgoingFrame != null && DropOutgoingFrame(_message.Msg))
                {
                    // Test hook emulating network loss: the frame is never written but is handled
                    // as if it had been sent.
                    var dropped = _message;
                    _message = null;
                    socket = null;
                    // Reporting the dropped frame as sent frees the connection signal and records
                    // it with the partition tracker, so the confirm cycle finds the loss.
                    MessageSent(null, dropped);
                    continue;
                }

                socket.Send(_message, true);
                _message = null;
                // The socket is cleared after every frame, so each frame starts a new round-robin
                // search for a free connection.
                socket = null;
            }
        }

        /// <summary>
        /// Round-robin over the connections, starting after the one used last. Returns null when
        /// one full pass finds none both connected and idle.
        /// </summary>
        private MessageSocket GetNextFreeConnection()
        {
            lock (_connectionLock)
            {
                if (_connections.Count < 1) return null;
                var count = 0;
                MessageSocket socket;
                do
                {
                    _connectionNr++;
                    // Also wraps the index when the connection list has shrunk since the last
                    // call.
                    if (_connectionNr >= _connections.Count) _connectionNr = 0;
                    socket = _connections[_connectionNr].Connection;
                    if (!socket.IsBusy && socket.IsConnected) return socket;
                    count++;
                } while (count < _connections.Count);
                return null;
            }
        }

        /// <summary>
        /// Queued messages (confirms, stops, resends) go before new frames from streams. One
        /// attempt per registered stream is made, so streams with nothing ready don't end the
        /// search early.
        /// </summary>
        private void CreateNextMessage()
        {
            // the dispatcher thread is the only one that assigns _message
            if (_message != null) return;

            lock (_messageQueueLock)
            {
                if (_messageQueue.Count > 0)
                {
                    _message = _messageQueue[0];
                    _messageQueue.RemoveAt(0);
                }
            }
            if (_message != null) return;
            int count;
            lock (_sendStreamsLock)
            {
                count = _sendStreams.Count;
            }

            var tried = new HashSet<SendStream>();
            for (int i = 0; i < Math.Max(1, count); i++)
            {
                var stream = GetNextStream(tried);
                if (stream == null) return;
                tried.Add(stream);

                CreatedMessage message;
                try
                {
                    // Frames are read here — at a global pace, only when a connection is free — not in a
                    // per-stream buffer ahead of time.
                    if (!stream.MessageCreator.TryGetNextFramedMessage(BUFFERSIZE, _wakeDispatcher, out message))
                    {
                        // dirty, waiting for data, or nothing more to send
                        continue;
                    }
                }
                catch (Exception ex) when (!_disposed && ex is not ObjectDisposedException)
                {
                    // e.g. the file behind the stream vanished or its disk was unplugged mid-send.
                    // Drop the stream and carry on — an unhandled throw here would kill the
                    // dispatcher thread for the whole queue.
                    Log.LogWarning("A stream could not be read and was abandoned: " + ex.Message);
                    TransferLog.Error("send-queue", stream.SendId, "stream source failed", ex);
                    // Stop runs outside _sendStreamsLock here and takes that lock itself. It also
                    // clears the stream's queued frames and queues a stop message to the peer.
                    Stop(stream.SendId);
                    continue;
                }

                if (message != null)
                {
                    _message = message;
                    // The SendId stamp is what MessageSent uses to find the stream for progress
                    // and completion.
                    _message.SendId = stream.SendId;
                    // Read outside _sendStreamsLock: SetSpeedLimit may switch the flag on before
                    // it assigns the counter.
                    if (stream.HasSpeedLimit)
                        stream.Bandwidth?.AddByteCount(_message.Length);
                    return;
                }
            }
        }

        // Is this still the live stream for its send id? A get-more cycle's control stream is
        // swapped out mid-transfer, and the dispatcher's snapshot can hold the old instance —
        // dispatching it would write into a dead entry and lose the reply forever.
        private bool IsCurrent(SendStream stream)
        {
            // Called only with _sendStreamsLock held.
            return _sendStreams.TryGetValue(stream.SendId, out var live) && ReferenceEquals(live, stream);
        }

        /// <summary>
        /// Control streams are scanned in order and the first eligible one not yet tried in this
        /// pass is returned, so a later control stream waits until earlier ones are finished,
        /// removed, rate-limited or tried. Bulk streams are served round-robin. Null means nothing
        /// may send now.
        /// </summary>
        private SendStream GetNextStream(HashSet<SendStream> tried)
        {
            SendStream stream = null;
            lock (_sendStreamsLock)
            {
                // control/request messages always leave first
                var control = _controlStreams.First;
                while (control != null)
                {
                    var candidate = control.Value;
                    var next = control.Next;
                    if (!IsCurrent(candidate))
                    {
                        // Stale entries are dropped here. Entries that are done stay until
                        // MessageSent or Stop removes them from _sendStreams.
                        _controlStreams.Remove(control);
                    }
                    else if (candidate.MessageCreator.IsDone)
                    {
                        // cancelled or finished by Stop: don't resurrect it into the bulk list
                    }
                    else if (tried.Contains(candidate))
                    {
                        // had no frame ready in this pass; the next control or a bulk stream may go
                    }
                    else if (candidate.MessageCreator.IsMultiPackage)
                    {
                        // a control stream that grew into a multi-package transfer (e.g. a file
                        // request served from cache), now a priority-class misfit
                        _controlStreams.Remove(control);
                        _bulkStreams.Add(candidate);
                    }
                    else if (candidate.HasSpeedLimit && candidate.Bandwidth.GetBandwith() > candidate.SpeedLimit)
                    {
                        // its per-stream limit is reached; the next control stream may go instead
                    }
                    else
                    {
                        return candidate;
                    }
                    control = next;
                }

                // Bulk entries replaced or removed in _sendStreams are pruned before the
                // round-robin.
                _bulkStreams.RemoveAll(s => !IsCurrent(s));
                for (var i = 0; i < _bulkStreams.Count; i++)
                {
                    // The index advances before use, so the scan starts after the stream served
                    // last and wraps if the list shrank.
                    _streamNr++;
                    if (_streamNr >= _bulkStreams.Count) _streamNr = 0;
                    stream = _bulkStreams[_streamNr];

                    // double.MinValue never exceeds any SpeedLimit, including the default 0, so a
                    // stream without a limit is never held back by the first test.
                    var bandWidth = double.MinValue;
                    if (stream.HasSpeedLimit)
                    {
                        bandWidth = stream.Bandwidth.GetBandwith();
                    }
                    if (bandWidth > stream.SpeedLimit
                     || (stream.MessageCreator.IsMultiPackage && !_partitionTracker.MaySend(stream.MessageCreator.MessageId, stream.MessageCreator.PeekNextPackageNr())))
                    {
                        // it wants to send however speedLimit is reached or no free Ids
                        stream = null;
                        continue;
                    }

                    if (stream.MessageCreator.IsDone)
                    {
                        // was probably cancelled by Stop
                        stream = null;
                        continue;
                    }
                    break;
                }
            }

            return stream;
        }

        private void OnSendProgressUpdate(uint messageReference, ulong totalBytes, ulong sentBytes, int lastMessageDataSize, bool isDone)
        {
            _eventQueueSendProgress.Add(messageReference, totalBytes, sentBytes, lastMessageDataSize, isDone);
        }

        private void _eventQueueSendProgress_DoWork(uint messageReference, ulong totalSize, ulong sentSize, int lastMessageDataSize, bool isDone)
        {
            SendProgressUpdate?.Invoke(messageReference, totalSize, sentSize, lastMessageDataSize, isDone);
        }

        public event SendProgressUpdateDelegate SendProgressUpdate;
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// _disposed is set first so callbacks and the dispatcher stop. The semaphores are disposed
        /// under the locks their release sections use. A dispatcher waiting on one gets the
        /// ObjectDisposedException that MessageSendDispatcher treats as shutdown.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed) return;
            _disposed = true;
            if (disposing)
            {
                _partitionTracker.FullPartitionSent -= _partitionTracker_FullPartitionSent;
                _partitionTracker.ReSendMissingMessage -= _partitionTracker_ReSendMissingMessage;
                _partitionTracker.PartitionCleared -= WakeDispatcher;
                _eventQueueSendProgress.DoWork -= _eventQueueSendProgress_DoWork;
                _eventQueueSendProgress.Dispose();

                lock (_connectionAvailableSignal)
                {
                    _connectionAvailableSignal.Dispose();
                }

                lock (_newMessageSignal)
                {
                    _newMessageSignal.Dispose();
                }

                lock (_sendStreamsLock)
                {
                    foreach (var stream in _sendStreams.Values)
                    {
                        // A failing dispose is ignored so the remaining creators are still
                        // disposed.
                        try { stream.MessageCreator.Dispose(); } catch (Exception) { }
                    }
                    _sendStreams.Clear();
                    _controlStreams.Clear();
                    _bulkStreams.Clear();
                }

                lock (_messageQueueLock)
                {
                    _messageQueue.Clear();
                }

                _partitionTracker.Dispose();
            }
        }
    }

    class SendQueueItem
    {
        public byte[] Data { get; set; }
        public int Prio { get; set; }
        public uint SendId { get; set; }
        public bool IsResend { get; set; }

        public CreatedMessage CreatedMsg { get; set; }
    }

    /// <summary>
    /// VariableLock guards DataSent and TotalDataSent, which MessageSent updates.
    /// </summary>
    class SendStream
    {
        internal required IFramedMessageCreator MessageCreator { get; set; }
        internal int MessagesInQueue { get; set; }
        internal uint SendId { get; set; }
        internal bool IsSending { get; set; }
        internal ulong TotalDataSent { get; set; }
        internal ulong DataSent { get; set; }
        internal bool HasSpeedLimit { get; set; }
        internal int SpeedLimit { get; set; }
        internal BandwidthCounter Bandwidth { get; set; }
        internal object VariableLock { get; } = new object();
    }

    public class StreamReference
    {
        public uint SendId { get; set; }
        public uint? ClientRoundTripId { get; set; }
        public uint? ServerRoundTripId { get; set; }
        public uint MessageId { get; set; }    // Send messageid = transportmessageid of created message
        public uint CommandId { get; set; }    // messageid = CommandId
    }
}
