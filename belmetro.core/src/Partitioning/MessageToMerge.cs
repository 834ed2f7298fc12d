using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using belmetro.core.Common;
using belmetro.core.CommunicationObjects;
using belmetro.core.Utils;
using belmetro.core.Utils.Compression;
using belmetro.core.Utils.Crypto;

namespace belmetro.core.Partitioning
{
    /// <summary>
    /// Puts the frames of one message back in order, decrypting and decompressing them, and raises
    /// MessageMerged for each stream frame or once for the whole message; frames behind the next
    /// expected number are dropped.
    /// </summary>
    internal class MessageToMerge : IDisposable
    {
        private readonly bool _useCompression;
        private readonly bool _useEncryption;
        private readonly bool _isMultiPackage;
        private uint _currentPackageNr;
        private uint _commandId;
        private ushort _serviceId;
        private ulong? _totalDataSize;
        private readonly DecryptionBuffer _decryptor;
        private readonly DecompressionBuffer _extractor;
        private readonly ByteBuffer _mergedDataBuffer;
        private bool _disposed;

        /// <summary>
        /// Received frames may be ahead of where we are by at most this much. A frame further ahead
        /// than this makes the message be refused.
        /// </summary>
        public const uint MaxReorderWindow = 1600;

        /// <summary>
        /// The most merged data one message may reach. Past this the message is refused.
        /// </summary>
        public const long MaxMergedBytes = 64L << 20;

        private static readonly ILogger Log = CoreLog.For("MessageToMerge");
        public static readonly TimeSpan MaxConfirmWait = TimeSpan.FromSeconds(30);
        private long _bufferedBytes;
        private bool _refused;

        /// <summary>
        /// When set, frames waiting to be put together are counted against it.
        /// </summary>
        private readonly MergeBudget _budget;

        /// <summary>
        /// Raised once a message is given up because it would not fit, so the connection can report
        /// that back to the remote end.
        ///
        /// It is raised from the callers, not from inside the lock where the message is refused.
        /// </summary>
        public event Action<MessageToMerge>? MessageRefused;
        private bool _refusalToReport;

        /// <summary>
        /// The flag is read and cleared under the lock, so each refusal is reported at most once
        /// even when several callers finish at the same time.
        /// </summary>
        internal void ReportRefusal()
        {
            bool report;
            lock (_messageLock)
            {
                report = _refusalToReport;
                _refusalToReport = false;
            }
            // The event is raised outside the lock, so a handler cannot block frames that are
            // waiting on the lock.
            if (report) MessageRefused?.Invoke(this);
        }

        /// <summary>
        /// Gives up on this message: whatever was waiting is released, and the connection reports the
        /// decision back.
        /// </summary>
        private void Refuse(string why)
        {
            // Callers hold _messageLock; once set, both admission and processing drop every later
            // frame.
            _refused = true;
            _refusalToReport = true;
            _messages.Clear();
            ReleaseHeld(null);
            // Buffered bytes go back to the shared budget so that other messages from the same
            // peer can use the room.
            _budget?.Give(_bufferedBytes);
            _bufferedBytes = 0;
            Log.LogWarning($"Message {MessageId} refused: {why}");
            TransferLog.Line("merger", 0, $"message {MessageId} refused: {why}");
        }

        public uint? CommandId => _commandId;
        public uint? ClientRoundtripId { get; private set; }
        public uint? ServerRoundtripId { get; private set; }
        public uint? MessageId { get; private set; }
        public bool IsStream { get; }
        /// <summary>
        /// Updated every time a frame is put into this.
        /// </summary>
        public DateTime LastActivity { get; private set; } = DateTime.UtcNow;
        private readonly PartitionHandler _partitions = new();
        private readonly Dictionary<uint, Message> _messages = new();
        private readonly object _messageLock = new object();

        /// <summary>
        /// How many bytes are held against each group of 200 frames, waiting for the group's checksum
        /// to be confirmed.
        /// </summary>
        private readonly Dictionary<long, long> _heldForChecksum = new Dictionary<long, long>();
        /// <summary>
        /// The decryptor and extractor exist only when their flag is set; the _useEncryption and
        /// _useCompression checks keep them from being used while null.
        /// </summary>
        public MessageToMerge(bool isEncrypted, bool isCompressed, bool isStream, bool isMultiPackage, string password, MergeBudget budget = null)
        {
            _budget = budget;
            _currentPackageNr = 0;
            if (isEncrypted)
            {
                _useEncryption = true;
                _decryptor = new DecryptionBuffer(password, AutoSaltSizes.Salt32, SymmetricCryptoAlgorithm.AES_256_CBC, PaddingMode.PKCS7);
            }
            if (isCompressed)
            {
                _useCompression = true;
                // The extractor is capped at MaxMergedBytes as well, so a small compressed frame
                // cannot expand without limit.
                _extractor = new DecompressionBuffer(MaxMergedBytes, isStream);
            }
            if (isStream) IsStream = true;
            _isMultiPackage = isMultiPackage;
            _mergedDataBuffer = new ByteBuffer();
        }
        public BusinessObjectMessagePartitionConfirmResponse ConfirmPartition(BusinessObjectMessagePartitionConfirmRequest messagePartitionConfirmRequest)
        {
            //This is where client is confirming messagepartition
            List<uint> missing = [];

            // Wait until everything is in, until the wait runs out, or until nothing has come for a while.
            var waiting = Stopwatch.StartNew();
            int rounds = 0;
            while (true)
            {
                // With 200 frames per partition, partition 3 covers frames 600 to 799, and the
                // range asked for is clipped to that.
                missing = _partitions.GetMissingPackages(messagePartitionConfirmRequest.PartitionNr, messagePartitionConfirmRequest.PackageNrStart, messagePartitionConfirmRequest.PackageNrEnd);
                if (missing.Count == 0) break;
                // Whatever happens, the wait stops after MaxConfirmWait, which is 30 seconds.
                if (waiting.Elapsed >= MaxConfirmWait) break;
                // Rounds are 50 ms apart, so the quiet check starts after about half a second.
                if (rounds >= 9)
                {
                    // After a few rounds, stop once the partition has gone quiet.
                    bool recent = (DateTime.Now - _partitions.LastActivity(messagePartitionConfirmRequest.PartitionNr)).TotalMilliseconds < 2000;
                    if (!recent) break;
                }
                ProtocolStats.PollRound();
                Task.Delay(50).Wait();
                rounds++;
            }

            bool partitionPacketsOk = missing.Count == 0;
            bool checksumOk = false;
            // The partition's public lock is held while its messages are processed or it is reset.
            if (partitionPacketsOk && _partitions.ValidateChecksum)
            {
                checksumOk = _partitions.ValidatePartitionChecksum(messagePartitionConfirmRequest.PartitionNr, messagePartitionConfirmRequest.HashKey);
                object partitionLock = _partitions.GetPartitionLock(messagePartitionConfirmRequest.PartitionNr);
                lock (partitionLock)
                {
                    if (checksumOk)
                    {
                        // The block is right, so what was held against it can be put together.
                        ReleaseHeld(messagePartitionConfirmRequest.PartitionNr);
                        foreach (Message message in _partitions.GetPartitionMessages(messagePartitionConfirmRequest.PartitionNr))
                            ProcessMessage(message);
                        // The reset lets a later confirm of the same partition start from a clean
                        // state.
                        _partitions.ResetPartition(messagePartitionConfirmRequest.PartitionNr);
                    }
                    else
                    {
                        // It was not right: start the block again, keep none of it, and ask for all of it.
                        ReleaseHeld(messagePartitionConfirmRequest.PartitionNr);
                        _partitions.ResetPartition(messagePartitionConfirmRequest.PartitionNr);
                        // After the reset, every frame in the range is reported missing, and the
                        // sender resends the whole block.
                        missing = _partitions.GetMissingPackages(messagePartitionConfirmRequest.PartitionNr,
                            messagePartitionConfirmRequest.PackageNrStart,
                            messagePartitionConfirmRequest.PackageNrEnd);
                        partitionPacketsOk = false;
                    }
                }
            }

            // The whole message is confirmed once every partition up to the one holding the last
            // frame is complete.
            if (_partitions.GotAllPartitions())
                OnMessageConfirmed(messagePartitionConfirmRequest.MessageId);

            return new BusinessObjectMessagePartitionConfirmResponse
            {
                PartitionMissing = false,
                MissingPacketNumbers = missing,
                PartitionChecksumOk = checksumOk,
                PartitionPacketsOk = partitionPacketsOk,
                MessageId = messagePartitionConfirmRequest.MessageId,
                PartitionNr = messagePartitionConfirmRequest.PartitionNr
            };
        }

        public void AddMessage(Message message)
        {
            try
            {
                AddMessageCore(message);
            }
            finally
            {
                // The refusal is reported in finally, so it still goes out when processing throws.
                ReportRefusal();
            }
        }

        private void AddMessageCore(Message message)
        {
            if (message.DoConfirmMessage)
            {
                if (!AdmitForConfirmation(message)) return;
                _partitions.AddMessage(message);
                // A frame whose block is confirmed by checksum is held until the block is confirmed.
                if (message.DoConfirmChecksum) return;
            }
            ProcessMessage(message);
        }

        /// <summary>
        /// Takes the message if there is room for it, holding it against the budget it was given.
        /// </summary>
        private bool AdmitForConfirmation(Message message)
        {
            lock (_messageLock)
            {
                LastActivity = DateTime.UtcNow;
                // A frame behind the next expected number has already been merged.
                if (_refused || message.PackageNr < _currentPackageNr) return false;
                // This subtraction is unsigned and cannot wrap, because the line before returns
                // when PackageNr is smaller. For example, frame 2000 against 300 gives 1700, which
                // is over 1600 and refused.
                if (message.PackageNr - _currentPackageNr > MaxReorderWindow)
                {
                    Refuse($"frame {message.PackageNr} is too far ahead of {_currentPackageNr}");
                    return false;
                }
                // A resent frame that is already present is admitted without taking more budget;
                // Partition.AddMessage ignores the duplicate.
                if (!message.DoConfirmChecksum || _partitions.Contains(message.PackageNr)) return true;

                int count = message.Data?.Length ?? 0;
                if (_budget is not null && !_budget.TryTake(count))
                {
                    // Refuse it rather than wait for room to free up.
                    Refuse($"the peer's messages already hold {_budget.Used} bytes waiting to be put together");
                    return false;
                }
                // This is the same grouping of 200 frames that PartitionHandler uses, so partition
                // numbers match the keys here.
                long group = message.PackageNr / Globals.PARTITION_SIZE;
                _heldForChecksum[group] = _heldForChecksum.GetValueOrDefault(group) + count;
                return true;
            }
        }

        /// <summary>
        /// Gives back what is being held against a group, once the group has its checksum. With no
        /// group, gives everything back - for when the whole message is being let go.
        /// </summary>
        private void ReleaseHeld(long? partitionNr)
        {
            lock (_messageLock)
            {
                if (partitionNr is null)
                {
                    // With no group given, every hold is released, for when the whole message is
                    // dropped.
                    foreach (long amount in _heldForChecksum.Values) _budget?.Give(amount);
                    _heldForChecksum.Clear();
                    return;
                }
                if (_heldForChecksum.Remove(partitionNr.Value, out long held)) _budget?.Give(held);
            }
        }

        /// <summary>
        /// Puts a frame where it belongs, and passes everything that is now in order.
        ///
        /// This is done under one lock the whole time, so two frames finishing at once cannot both
        /// pass on the same frames.
        /// </summary>
        public void ProcessMessage(Message message)
        {
            // This is set outside the lock; stream frames that come after it copy these header
            // values.
            if (message.IsFirstMessage)
            {
                _commandId = message.CommandId;
                _serviceId = message.ServiceId;
                ClientRoundtripId = message.ClientRoundtripId;
                ServerRoundtripId = message.ServerRoundtripId;
                _totalDataSize = message.TotalDataSize;
                MessageId = message.MessageId;
            }
            lock (_messageLock)
            {
                LastActivity = DateTime.UtcNow;
                if (_refused) return;
                // A duplicate frame is dropped before it takes any budget.
                if (message.PackageNr < _currentPackageNr || _messages.ContainsKey(message.PackageNr))
                {
                    //We can discard the message
                    return;
                }
                if (message.PackageNr - _currentPackageNr > MaxReorderWindow)
                {
                    Refuse($"frame {message.PackageNr} is too far ahead of {_currentPackageNr}");
                    return;
                }
                int bufferedHere = message.Data?.Length ?? 0;
                if (_budget is not null && !_budget.TryTake(bufferedHere))
                {
                    Refuse($"the peer's messages already hold {_budget.Used} bytes waiting to be put together");
                    return;
                }
                _bufferedBytes += bufferedHere;
                _messages.Add(message.PackageNr, message);
                // This walks forward from the next expected frame and stops at the first gap. For
                // example, with frames 5 and 7 buffered and 6 arriving, frames 5, 6 and 7 are all
                // passed on.
                uint index = _currentPackageNr;
                while (true)
                {
                    if (!_messages.ContainsKey(index))
                    {
                        return;
                    }
                    _currentPackageNr++;
                    // A stream passes on each frame as it arrives; otherwise the data is collected
                    // and one message is built at the last frame.
                    if (IsStream)
                    {
                        Message messageToMerge = _messages[index];
                        _messages.Remove(index);
                        ReleaseBuffered(messageToMerge.Data?.Length ?? 0);
                        if (!messageToMerge.IsFirstMessage)
                        {
                            messageToMerge.TotalDataSize = _totalDataSize;
                            messageToMerge.CommandId = _commandId;
                            messageToMerge.ServiceId = _serviceId;
                            messageToMerge.ClientRoundtripId = ClientRoundtripId ?? 0;
                            messageToMerge.ServerRoundtripId = ServerRoundtripId ?? 0;
                        }
                        if (_useEncryption)
                        {
                            // Decryption comes before decompression, which assumes the sender
                            // compressed before encrypting.
                            _decryptor.AddData(messageToMerge.RequiredData, messageToMerge.IsLastMessage);
                            messageToMerge.Data = _decryptor.GetData();
                            messageToMerge.IsEncrypted = false;
                        }
                        if (_useCompression)
                        {
                            _extractor.AddData(messageToMerge.RequiredData, messageToMerge.IsLastMessage);
                            messageToMerge.Data = _extractor.GetData();
                            messageToMerge.IsCompressed = false;
                        }
                        OnMessageMerged(messageToMerge);
                    }
                    else
                    {
                        Message messageToMerge = _messages[index];
                        ReleaseBuffered(messageToMerge.Data?.Length ?? 0);
                        if (messageToMerge.HasData)
                        {
                            byte[] data = messageToMerge.RequiredData;
                            if (_useEncryption)
                            {
                                _decryptor.AddData(data, messageToMerge.IsLastMessage);
                                data = _decryptor.GetData();
                            }
                            if (_useCompression)
                            {
                                _extractor.AddData(data, messageToMerge.IsLastMessage);
                                data = _extractor.GetData();
                            }
                            // The size check uses the decoded size, so expanded data counts
                            // against MaxMergedBytes.
                            if (_mergedDataBuffer.Length + data.Length > MaxMergedBytes)
                            {
                                Refuse($"the message adds up to more than {MaxMergedBytes} bytes");
                                return;
                            }
                            _mergedDataBuffer.AddBytes(data);
                        }

                        if (messageToMerge.IsLastMessage)
                        {
                            byte[]? messageData = null;
                            uint? dataSize = null;
                            if (messageToMerge.HasData)
                            {
                                messageData = _mergedDataBuffer.GetAllBytes();
                                dataSize = (uint)messageData.Length;
                            }
                            var mergedMessage = new Message(_isMultiPackage, false, false,
                                messageToMerge.HasClientRoundTripId,
                                messageToMerge.HasServerRoundTripId,
                                messageToMerge.HasData,
                                true, false, false, true, messageToMerge.DoConfirmMessage, messageToMerge.DoConfirmChecksum,
                                _commandId, messageToMerge.MessageId, 0, ClientRoundtripId, ServerRoundtripId, _totalDataSize, dataSize,
                                messageData, messageToMerge.BlockSize);
                            mergedMessage.ServiceId = _serviceId;
                            OnMessageMerged(mergedMessage);
                        }

                        // The frame's data is dropped once it is copied, so that only the merged
                        // buffer holds it.
                        messageToMerge.Data = null;
                        _messages.Remove(index);
                    }
                    // The counter and index move together, so the next round looks at the next
                    // frame.
                    index++; // Increase index so we don't try to find a hole in partitions
                }
            } // lock
        }
        public event MessageMergedDelegate? MessageMerged;
        private void OnMessageMerged(Message msg)
        {
            // A handler that throws is logged, so it cannot break the merging loop.
            try { MessageMerged?.Invoke(msg); }
            catch (Exception ex) { Log.LogError("OnMessageMerged: " + ex.Message); }
        }

        public event MessageConfirmedDelegate? MessageConfirmed;
        private void OnMessageConfirmed(uint messageId)
        {
            try { MessageConfirmed?.Invoke(messageId); }
            catch (Exception ex) { Log.LogError("OnMessageConfirmed: " + ex.Message); }
        }

        public delegate void MessageConfirmedDelegate(uint messageId);
        public delegate void MessageMergedDelegate(Message msg);
        public void Clear()
        {
            lock (_messageLock)
            {
                _messages.Clear();
                // The whole buffered count is given back at once, which brings _bufferedBytes to
                // zero.
                ReleaseBuffered(_bufferedBytes);
                ReleaseHeld(null);
            }
        }

        private void ReleaseBuffered(long bytes)
        {
            // Callers hold _messageLock.
            _bufferedBytes -= bytes;
            _budget?.Give(bytes);
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }
        #endregion
    }
}
