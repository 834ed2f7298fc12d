/*
 * Adds message framing and send accounting to the ByteSocket it derives from. Incoming bytes go
 * through Parse into a FramedMessageParser. Its parsed messages come back through
 * Parser_IncomingMessage and are raised as IncomingMessage, followed by a DataTransferred report.
 * Each send counts as in flight until the base reports it sent or failed, and those counts drive
 * IsBusy. Exceptions from event handlers are caught, and Disconnected is raised at most once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using belmetro.core.Utils;

namespace belmetro.core.Common
{
    public class MessageSocket : ByteSocket
    {
        public delegate void IncomingMessageDelegate(string id, Message msg, int headerSize, uint dataSize,
            int paddingSize);

        public delegate void IncomingDataDelegate(byte[] data, string id);

        public delegate void DisconnectDelegate(string id, string disconnectReason, CreatedMessage asyncObject);

        public delegate void MessageSentDelegate(string id, CreatedMessage asyncObject);

        public delegate void DataTransferredDelegate(bool isUpload, uint dataSize, int headerSize, int paddingSize);

        public delegate void MessageFailedToSendDelegate(string id, CreatedMessage msg);

        public string Tag { get; private set; }

        /// <summary>
        /// Parsed messages arrive from it through Parser_IncomingMessage.
        /// </summary>
        private readonly FramedMessageParser _parser;
        private readonly object _busyLock = new();
        private readonly object _isDisconnectedLock = new();
        /// <summary>
        /// Messages handed to the base and not yet reported sent or failed; this and _inFlightBytes
        /// are guarded by _busyLock.
        /// </summary>
        private int _inFlight;
        private static readonly ILogger Log = CoreLog.For("MessageSocket");
        private bool _disposed;
        private bool _isDisconnected;

        /// <summary>
        /// The socket reports itself busy once this many messages are handed off and not yet sent or failed.
        /// </summary>
        private const int MaxInFlight = 64;

        /// <summary>
        /// ... or once this many bytes are, counted by message length.
        /// </summary>
        private const int MaxInFlightBytes = 1024 * 1024;

        private long _inFlightBytes;

        /// <summary>
        /// Busy at 64 messages in flight or at 1,048,576 bytes, whichever comes first; two
        /// 600,000-byte messages already make it busy.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                lock (_busyLock)
                    return _inFlight >= MaxInFlight || _inFlightBytes >= MaxInFlightBytes;
            }
        }

        /// <summary>
        /// Undoes the count SendAsync made for one message, using the length recorded then; neither
        /// counter goes below zero.
        /// </summary>
        private void Landed(CreatedMessage msg)
        {
            lock (_busyLock)
            {
                if (_inFlight > 0) _inFlight--;
                _inFlightBytes = Math.Max(0, _inFlightBytes - msg.CountedLength);
            }
        }

        /// <summary>
        /// The largest DataSize the parser accepts; setting it also passes the value to the base
        /// socket's LimitReceiveRecords.
        /// </summary>
        public uint MaxFrameDataSize
        {
            get => _parser.MaxDataSize;
            set
            {
                _parser.MaxDataSize = value;
                LimitReceiveRecords(value);
            }
        }

        public MessageSocket(int blockSize, string tag)
        {
            Tag = tag;
            _parser = new FramedMessageParser(blockSize);

            _parser.IncomingMessage += Parser_IncomingMessage;

            _inFlight = 0;
        }

        /// <summary>
        /// Returns as soon as the send is handed off; the continuation exists only to log a
        /// failure that would otherwise go unobserved.
        /// </summary>
        public void Send(CreatedMessage msg, bool isThreaded = false)
        {
            // The continuation runs only when the send task faults, and synchronously on the
            // thread that completes it.
            SendAsync(msg, isThreaded).ContinueWith(
                t => Log.LogError(t.Exception, "Sending a frame failed outside its own handling"),
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion |
                TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Counts the message as in flight and hands it to the base socket; the returned task
        /// reports how that send ended.
        /// </summary>
        public Task SendAsync(CreatedMessage msg, bool onPool = false)
        {
            // The length is fixed now, so Landed later subtracts exactly what is added here, even
            // if Length changes meanwhile.
            msg.CountedLength = msg.Length;
            lock (_busyLock)
            {
                _inFlight++;
                _inFlightBytes += msg.CountedLength;
            }

            return SendAsync(msg.MessageData, msg, onPool);
        }

        /// <summary>
        /// Whether a stream command's payload may be read in place from the incoming record.
        /// </summary>
        public bool StreamPayloadsInPlace { get; set; }

        /// <summary>
        /// Makes the parser reset on the first tunnelled record happen only once.
        /// </summary>
        private bool _tunnelSeen;

        private bool Parse(byte[] data, int length, bool adoptable)
        {
            // A stream command's payload may stay in its receive record only when StreamPayloadsInPlace is set.
            adoptable &= StreamPayloadsInPlace;
            // The first record delivered through the tunnel clears whatever the parser buffered
            // before it.
            if (DeliveringThroughTunnel && !_tunnelSeen)
            {
                _tunnelSeen = true;
                _parser.Clear();
            }

            bool kept;
            try
            {
                // The parser's answer goes back to the base socket through OnIncomingRecord.
                kept = _parser.ParseIncomingData(data, length, adoptable);
            }
            catch
            {
                // Any parse error ends the connection, and the record is reported as not kept.
                Disconnect("Failed to parse incoming data");
                return false;
            }

            // The copy is skipped when nobody listens, and taken before the event rather than
            // passing the record itself: the record belongs to the receiver.
            try
            {
                IncomingData?.Invoke(data.AsSpan(0, length).ToArray(), Id);
            }
            catch (Exception e)
            {
                Log.LogError("Error while trying to trigger incomingData Event! Error message: " + e.Message + "\n ---");
            }

            return kept;
        }

        public event IncomingMessageDelegate? IncomingMessage;

        private void Parser_IncomingMessage(Message msg, int headerSize, uint dataSize, int paddingSize)
        {
            // Records whether the message arrived while delivery ran through the tunnel.
            msg.ArrivedThroughTunnel = DeliveringThroughTunnel;
            OnIncomingMessage(msg, headerSize, dataSize, paddingSize);
        }

        private void OnIncomingMessage(Message msg, int headerSize, uint dataSize, int paddingSize)
        {
            try
            {
                IncomingMessage?.Invoke(Id, msg, headerSize, dataSize, paddingSize);
            }
            catch (Exception e)
            {
                Log.LogError("Error while trying to trigger incomingData Event! Error message: " + e.Message + "\n ---");
            }

            // Reported even when an IncomingMessage handler threw.
            OnDataTransferred(false, dataSize, headerSize, paddingSize);
        }

        public event IncomingDataDelegate? IncomingData;

        /// <summary>
        /// Plain data is never adopted, and the parse result is dropped.
        /// </summary>
        protected override void OnIncomingData(byte[] data, int length) =>
            Parse(data, length, false);

        protected override bool OnIncomingRecord(byte[] data, int length, bool adoptable) =>
            Parse(data, length, adoptable);

        public event DisconnectDelegate? Disconnected;

        public bool HasDisconnected
        {
            get
            {
                lock (_isDisconnectedLock)
                    return _isDisconnected;
            }
        }

        // A disconnect is reported to subscribers only once, however many paths reach it.
        protected override void OnDisconnect(string disconnectReason, CreatedMessage msg)
        {
            lock (_isDisconnectedLock)
            {
                if (_isDisconnected) return;
                _isDisconnected = true;
            }

            if (Disconnected != null)
            {
                try
                {
                    Disconnected(Id, disconnectReason, msg);
                }
                catch (Exception e)
                {
                    Log.LogError("Error while trying to trigger disconnect Event! Error message: " + e.Message + "\n ---");
                }
            }
        }

        public event MessageFailedToSendDelegate? MessageFailedToSend;

        protected override void OnMessageFailedToSend(CreatedMessage msg)
        {
            // A failed send releases its in-flight count just as a sent one does.
            Landed(msg);

            if (MessageFailedToSend != null)
            {
                try
                {
                    MessageFailedToSend(Id, msg);
                }
                catch (Exception e)
                {
                    Log.LogError("Error while trying to trigger MessageFailedToSend Event! Error message: " + e.Message + "\n ---");
                }
            }
        }

        public event MessageSentDelegate? MessageSent;

        protected override void OnMessageSent(CreatedMessage msg)
        {
            Landed(msg);
            try
            {
                MessageSent?.Invoke(Id, msg);
            }
            catch (Exception e)
            {
                Log.LogError("Error while trying to trigger message sent Event! Error message: " + e.Message + "\n ---");
            }

            // The header size is what remains of the sent length: Length 32 with 10 data bytes and
            // 6 padding bytes gives 16.
            var dataSize = msg.Msg.DataSize ?? 0;
            var paddingSize = 0;
            if (msg.Msg.Padding != null) paddingSize = msg.Msg.Padding.Length;
            // When MessageData is null and the message holds no lease, the bytes are rebuilt with
            // GetData.
            if (msg.MessageData == null && !msg.HasLease)
            {
                msg.MessageData = msg.Msg.GetData();
            }
            var headerSize = (int)(msg.Length - dataSize - paddingSize);
            OnDataTransferred(true, dataSize, headerSize, paddingSize);
        }

        public event DataTransferredDelegate? DataTransferred;

        /// <summary>
        /// Exceptions from DataTransferred handlers are swallowed, not logged.
        /// </summary>
        public void OnDataTransferred(bool isUpload, uint dataSize, int headerSize, int paddingSize)
        {
            try
            {
                DataTransferred?.Invoke(isUpload, dataSize, headerSize, paddingSize);
            }
            catch { }
        }

        /// <summary>
        /// Detaching from the parser happens only on the first call; base.Dispose runs on every
        /// call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Detach from the parser and drop what it still buffers.
                    _parser.IncomingMessage -= Parser_IncomingMessage;
                    _parser.Clear();
                }

                _disposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
