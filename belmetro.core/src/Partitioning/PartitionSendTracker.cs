/*
 * Tracks which packets of each outgoing message have been sent and groups them into partitions. It
 * asks the receiver to confirm each fully sent partition and resends whatever the receiver reports
 * missing. AddPendingMessage registers packets, MaySend limits how far a message may run ahead,
 * and AddSentId marks packets sent. Two self-rearming timers then raise FullPartitionSent, and
 * HandleMessagePartitionConfirmResponse either clears the partition or raises
 * ReSendMissingMessage. One lock guards all partition and hold state, and each message's payload
 * source is reference-counted until no partition of it can still need a resend.
 */
using System.Collections.Generic;

using Microsoft.Extensions.Logging;

using belmetro.core.Common;
using belmetro.core.CommunicationObjects;
using belmetro.core.Utils;

namespace belmetro.core.Partitioning;

internal class PartitionSendTracker : IDisposable
{
    /// <summary>
    /// Keyed by (partitionNr &lt;&lt; 32) | messageId; partition 2 of message 7 gives 8589934592 +
    /// 7 = 8589934599. A partition has an entry from its first packet until it is confirmed, given
    /// up or stopped.
    /// </summary>
    private readonly Dictionary<long, SendTrackerPartition> _partitions = new();
    private readonly object _partitionsLock = new();
    /// <summary>
    /// Both timers are one-shot: each callback disarms its own timer and rearms it in finally, so
    /// ticks do not overlap and no new tick is scheduled after disposal.
    /// </summary>
    private readonly Timer _reSendTimer;
    private readonly Timer _confirmTimer;

    // Payload references pinned for messages that may still need resending. A hold begins with
    // its first tracked message and is dropped once the final message is tracked and no
    // partition of that message remains, or when the message is stopped.
    private readonly Dictionary<uint, Hold> _holds = new();

    // Stop recurring resend/confirm work before dropping the hold references.
    private volatile bool _disposed;

    private static readonly ILogger Log = CoreLog.For(nameof(PartitionSendTracker));

    // A fully sent partition asks for its confirm only after this delay.
    private static readonly TimeSpan ConfirmDelay = TimeSpan.FromMilliseconds(30);

    // A message may run at most this many partitions of 200 packets ahead of its oldest
    // unconfirmed partition.
    private const int MaxOutstandingPartitions = 3;

    // After this many full resend rounds the partition is dropped: the messages were sent,
    // so holding the resend window forever would only block new messages.
    private const int MaxResendRounds = 5;

    /// <summary>
    /// Per-message payload hold. Source carries the one reference that AddPendingMessage took.
    /// FinalSeen records that the message's last packet was tracked, which ReleaseIfFinished needs
    /// before it may release on confirm or give-up.
    /// </summary>
    private sealed class Hold
    {
        public required ResendSource Source;
        public bool FinalSeen;
    }

    public PartitionSendTracker()
    {
        // The resend check first runs after 2 s and the confirm check after 10 ms; each callback
        // rearms with the same delay.
        _reSendTimer = new Timer(_reSendTimer_Elapsed, null, 2000, Timeout.Infinite);
        _confirmTimer = new Timer(_confirmTimer_Elapsed, null, 10, Timeout.Infinite);
    }

    private void _confirmTimer_Elapsed(object? state)
    {
        _confirmTimer.TryChange(Timeout.Infinite, Timeout.Infinite);

        try
        {
            // Candidates are gathered under the lock and requested after it; OnFullPartitionSent
            // locks again and skips any partition removed in between.
            var candidates = new List<SendTrackerPartition>();

            // At the time the last datagram of a partition has been sent, the receiver might not
            // yet have received the first datagrams; they would arrive only after the confirmation
            // request and would be considered missing. The confirm is therefore delayed.
            var now = DateTime.Now;

            lock (_partitionsLock)
            {
                foreach (var partition in _partitions.Values)
                {
                    // A partition all sent at time t is asked on the first 10 ms tick at or after
                    // t + 30 ms. ConfirmAsked keeps it from being asked again until ResendMessages
                    // clears the flag.
                    if (!partition.ConfirmAsked && partition.IsAllSent() && now - partition.AllSentAt >= ConfirmDelay)
                    {
                        partition.ConfirmAsked = true;
                        candidates.Add(partition);
                    }
                }
            }

            foreach (var partition in candidates)
            {
                OnFullPartitionSent(partition.MessageId, partition.PartitionNr, (partition.PartitionNr << 32) | partition.MessageId);
            }
        }
        catch (Exception) when (_disposed)
        {
            // benign: disposed mid-tick
        }
        catch (Exception ex)
        {
            Log.LogError("Partition confirm timer: " + ex.Message);
        }
        finally
        {
            if (!_disposed)
            {
                _confirmTimer.TryChange(10, Timeout.Infinite);
            }
        }
    }

    private void _reSendTimer_Elapsed(object? state)
    {
        _reSendTimer.TryChange(Timeout.Infinite, Timeout.Infinite);

        try
        {
            lock (_partitionsLock)
            {
                foreach (var partition in _partitions.Values)
                {
                    // Re-asks the confirm for a fully sent partition with no send or resend
                    // activity for 2 s, covering a lost request or response. Resetting LastUpdated
                    // makes the next re-ask wait another 2 s.
                    if ((DateTime.Now - partition.LastUpdated).TotalMilliseconds >= 2000 && partition.IsAllSent())
                    {
                        var key = (partition.PartitionNr << 32) | partition.MessageId;
                        partition.LastUpdated = DateTime.Now;

                        ProtocolTrace.Write($"AddSentId partition {partition.PartitionNr}, messageId {partition.MessageId}");

                        OnFullPartitionSent(partition.MessageId, partition.PartitionNr, key);
                    }
                }
            }
        }
        catch (Exception) when (_disposed)
        {
            // benign: disposed mid-tick
        }
        catch (Exception ex)
        {
            Log.LogError("Partition resend timer: " + ex.Message);
        }
        finally
        {
            if (!_disposed)
            {
                _reSendTimer.TryChange(2000, Timeout.Infinite);
            }
        }
    }

    /// <summary>
    /// Allows a packet only within MaxOutstandingPartitions partitions of the message's oldest
    /// tracked partition, and always allows it when none is tracked. With a partition size of 200
    /// and the oldest partition starting at 400, packets up to 999 pass and 1000 gets false until
    /// that partition is cleared. The ulong cast keeps the sum from wrapping in uint.
    /// </summary>
    public bool MaySend(uint messageId, uint packetNr)
    {
        uint? smallestForMessage = null;

        lock (_partitionsLock)
        {
            foreach (var partition in _partitions.Values)
            {
                if (partition.MessageId == messageId &&
                    (smallestForMessage == null || partition.StartPacketNumber < smallestForMessage))
                {
                    smallestForMessage = partition.StartPacketNumber;
                }
            }
        }

        // Window: MaxOutstandingPartitions partitions of 200 headers.
        return smallestForMessage == null ||
               (packetNr < smallestForMessage + (MaxOutstandingPartitions * (ulong)Globals.PARTITION_SIZE));
    }

    public void AddPendingMessage(Message msg)
    {
        var packetNr = msg.PackageNr;
        var partitionNr = (long)(packetNr / Globals.PARTITION_SIZE);
        var key = (partitionNr << 32) | msg.MessageId;

        lock (_partitionsLock)
        {
            // Only a packet number divisible by PARTITION_SIZE creates the entry, so a partition's
            // first packet must be added before its others. Dictionary.Add throws if that key is
            // already tracked.
            if (packetNr % Globals.PARTITION_SIZE == 0u)
            {
                _partitions.Add(key, new SendTrackerPartition(Globals.PARTITION_SIZE));
                _partitions[key].StartPacketNumber = packetNr;
                _partitions[key].EndPacketNumber = packetNr + Globals.PARTITION_SIZE - 1;
                _partitions[key].MessageId = msg.MessageId;
                _partitions[key].PartitionNr = partitionNr;
                _partitions[key].DoConfirmChecksum = msg.DoConfirmChecksum;

                // If all data lived in headers and no body, the confirmation request is for a single part message.
                _partitions[key].IsSinglePartMessage = !msg.IsMultiPackage;

                ProtocolStats.Partition();
            }

            // Ignore packets that belong to a partition that has already been confirmed and released.
            if (!_partitions.ContainsKey(key))
            {
                return;
            }

            var entry = new SendTrackerPartitionMessage { Msg = msg, IsSent = false };

            // With checksum confirmation the tracked message keeps its data, which the checksum
            // is computed from. Otherwise the tracked copy keeps no data, only its position in
            // the resend source, so resend state stays memory-light.
            if (msg.Source is not null && msg.SourceOffset >= 0 && msg.HasData && msg.DataSize is not null && !msg.DoConfirmChecksum)
            {
                // Only the first qualifying packet of a message takes a reference on the source;
                // later packets reuse the same hold.
                if (!_holds.TryGetValue(msg.MessageId, out var hold))
                {
                    msg.Source.AddReference();
                    hold = new Hold { Source = msg.Source };
                    _holds.Add(msg.MessageId, hold);
                }

                // The tracked copy drops Data; a resend reads Length bytes back from SourceOffset
                // in the held source.
                entry.Msg = new Message(msg) { Data = null };
                entry.SourceOffset = msg.SourceOffset;
                entry.Length = (int)msg.DataSize!.Value;

                if (msg.IsLastMessage)
                {
                    hold.FinalSeen = true;
                }
            }

            _partitions[key].Messages.Add(packetNr, entry);
            ProtocolStats.TrackedFrame();

            if (msg.IsLastMessage)
            {
                // The last packet shortens the final partition. With size 200, last packet 450
                // gives Size 450 − 400 + 1 = 51 and end 450, so IsAllSent waits for 51 packets
                // instead of 200.
                _partitions[key].Size = packetNr - (Globals.PARTITION_SIZE * partitionNr) + 1;
                _partitions[key].EndPacketNumber = packetNr;
            }
        }
    }

    public void AddSentId(uint messageId, uint packetNr, bool isResend)
    {
        var partitionNr = (long)(packetNr / Globals.PARTITION_SIZE);
        var key = (partitionNr << 32) | messageId;
        var doCheckConfirm = false;

        lock (_partitionsLock)
        {
            if (isResend)
            {
                ProtocolTrace.Write("Resend message");
            }

            if (!_partitions.ContainsKey(key))
            {
                return;
            }

            // SentCount rises once per distinct packet, so a repeated report cannot complete a
            // partition early, while Counter counts every send. The indexer throws for a packet
            // number that was never added to this partition.
            if (!_partitions[key].Messages[packetNr].IsSent)
            {
                _partitions[key].Messages[packetNr].IsSent = true;
                _partitions[key].SentCount++;
            }

            _partitions[key].Counter++;

            // AllSentAt starts the ConfirmDelay wait and LastUpdated starts the 2 s re-ask wait.
            if (_partitions[key].IsAllSent())
            {
                doCheckConfirm = true;
                _partitions[key].LastUpdated = DateTime.Now;
                _partitions[key].AllSentAt = DateTime.Now;
            }
        }
    }

    /// <summary>
    /// Stops a message: drops every partition of it and releases its hold whether or not the final
    /// packet was seen. PartitionCleared is raised only if a partition was actually removed.
    /// </summary>
    public void RemovePartition(uint messageId)
    {
        int partitions;

        lock (_partitionsLock)
        {
            var keysToRemove = _partitions.Where(keyValuePair => keyValuePair.Value.MessageId == messageId).Select(keyValuePair => keyValuePair.Key).ToList();
            foreach (var key in keysToRemove)
            {
                _partitions.Remove(key);
            }

            partitions = keysToRemove.Count;
        }

        ReleaseIfFinished(messageId, stopped: true);

        if (partitions > 0)
        {
            OnPartitionCleared();
        }
    }

    /// <summary>
    /// If the receiver does not know the partition, the whole partition is resent. If all packets
    /// arrived and the checksum matches or was not requested, the partition is cleared. Otherwise
    /// the packets in MissingPacketNumbers are resent. Responses for an untracked key are ignored.
    /// </summary>
    public void HandleMessagePartitionConfirmResponse(BusinessObjectMessagePartitionConfirmResponse messagePartitionConfirmResponse)
    {
        if (messagePartitionConfirmResponse.PartitionMissing)
        {
            ResendWholePartition(messagePartitionConfirmResponse.MessageId, messagePartitionConfirmResponse.PartitionNr);
            return;
        }

        var key = (messagePartitionConfirmResponse.PartitionNr << 32) | messagePartitionConfirmResponse.MessageId;

        if (messagePartitionConfirmResponse.PartitionPacketsOk)
        {
            bool doConfirmChecksum;
            lock (_partitionsLock)
            {
                if (!_partitions.ContainsKey(key))
                {
                    return;
                }
                doConfirmChecksum = _partitions[key].DoConfirmChecksum;
            }

            if (!doConfirmChecksum || messagePartitionConfirmResponse.PartitionChecksumOk)
            {
                ClearPartition(messagePartitionConfirmResponse.MessageId, messagePartitionConfirmResponse.PartitionNr);
                return;
            }

            // Payload checksum mismatch: resend the packets the receiver reported.
            if (!messagePartitionConfirmResponse.PartitionChecksumOk)
            {
                ResendMessages(key, messagePartitionConfirmResponse.MissingPacketNumbers);
                return;
            }
        }
        else
        {
            ResendMessages(key, messagePartitionConfirmResponse.MissingPacketNumbers);
        }
    }

    public event Action? PartitionCleared;

    private void OnPartitionCleared()
    {
        try
        {
            PartitionCleared?.Invoke();
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "A PartitionCleared handler failed");
        }
    }

    public delegate void FullPartitionSentDelegate(BusinessObjectMessagePartitionConfirmRequest messagePartitionConfirmRequest);

    public event FullPartitionSentDelegate? FullPartitionSent;

    public delegate void ReSendMissingMessageDelegate(Message msg);

    public event ReSendMissingMessageDelegate? ReSendMissingMessage;

    private void OnFullPartitionSent(uint messageId, long partitionNr, long key)
    {
        lock (_partitionsLock)
        {
            if (!_partitions.ContainsKey(key))
            {
                return;
            }

            var messages = _partitions[key].Messages;

            // The MD5 over the partition's packet data, taken in packet order from
            // StartPacketNumber for Size packets, is computed on the first request and reused
            // afterwards. It needs each packet's Data, which checksum partitions keep because
            // AddPendingMessage does not strip them; a missing packet number makes the indexer
            // throw.
            if (_partitions[key].DoConfirmChecksum && _partitions[key].Checksum == string.Empty)
            {
                Utils.Crypto.HashBuffer hashBuffer = new(Utils.Crypto.HashBuffer.HashAlgorithms.MD5);

                for (var i = _partitions[key].StartPacketNumber;
                     i < _partitions[key].Size + _partitions[key].StartPacketNumber;
                     i++)
                {
                    hashBuffer.AddData(messages[i].Msg.Data!, 0, messages[i].Msg.Data!.Length);
                }

                _partitions[key].Checksum = hashBuffer.GetHashKeyBase64();
            }

            // FullPartitionSent handlers run with the tracker lock held, from both timer paths.
            FullPartitionSent?.Invoke(new BusinessObjectMessagePartitionConfirmRequest
            {
                HashKey = _partitions[key].Checksum,
                PartitionNr = partitionNr,
                MessageId = messageId,
                PackageNrStart = _partitions[key].StartPacketNumber,
                PackageNrEnd = _partitions[key].EndPacketNumber,
                IsSinglePartMessage = _partitions[key].IsSinglePartMessage
            });
        }
    }

    private void OnReSendMissingMessage(Message msg)
    {
        ProtocolStats.ResentFrame();
        ReSendMissingMessage?.Invoke(msg);
    }

    /// <summary>
    /// Re-send every tracked packet of the given partition. <see cref="MaxResendRounds"/> bounds
    /// the full-resend rounds; after exhaustion the partition is dropped.
    /// </summary>
    private void ResendWholePartition(uint messageId, long partitionNr)
    {
        var key = (partitionNr << 32) | messageId;
        List<uint>? packetNumbers = null;
        var exhausted = false;

        lock (_partitionsLock)
        {
            if (!_partitions.TryGetValue(key, out var partition))
            {
                return;
            }

            // ResendRounds starts at 0, so five full resends happen and the sixth missing report
            // drops the partition unconfirmed. The hold is then released if the message is
            // otherwise finished.
            if (partition.ResendRounds >= MaxResendRounds)
            {
                ProtocolTrace.Write($"Giving up on partition {partitionNr}, messageId {messageId} after {partition.ResendRounds} rounds");

                _partitions.Remove(key);
                exhausted = true;
            }
            else
            {
                partition.ResendRounds++;
                // Copied under the lock; ResendMessages checks again and resends only packets
                // currently marked sent.
                packetNumbers = partition.Messages.Keys.ToList();
            }
        }

        if (exhausted)
        {
            ReleaseIfFinished(messageId, stopped: false);
            OnPartitionCleared();
        }
        else
        {
            ResendMessages(key, packetNumbers);
        }
    }

    private void ResendMessages(long key, List<uint>? missingPacketNumbers)
    {
        var messages = new List<SendTrackerPartitionMessage>();
        ResendSource? source = null;

        lock (_partitionsLock)
        {
            if (!_partitions.ContainsKey(key))
            {
                return;
            }

            // The extra reference keeps the source readable after the lock is left, even if
            // ReleaseIfFinished drops the hold meanwhile; the finally gives it back.
            if (_holds.TryGetValue(_partitions[key].MessageId, out var hold))
            {
                source = hold.Source;
                source.AddReference();
            }

            foreach (var packetNr in missingPacketNumbers ?? new List<uint>())
            {
                if (_partitions[key].Messages.ContainsKey(packetNr))
                {
                    if (_partitions[key].Messages[packetNr].IsSent)
                    {
                        // Postpones the 2 s re-ask while packets are going out again.
                        _partitions[key].LastUpdated = DateTime.Now;

                        // Datagrams are resent, so the partition confirm has to be sent again too.
                        _partitions[key].ConfirmAsked = false;

                        if (_partitions[key].Messages[packetNr].IsSent)
                        {
                            _partitions[key].Messages[packetNr].IsSent = false;
                            // Clearing IsSent and lowering SentCount makes the partition not all
                            // sent, so no confirm is asked until AddSentId sees the resent
                            // packets.
                            _partitions[key].SentCount--;
                        }

                        _partitions[key].Messages[packetNr].ResendCounter++;
                        _partitions[key].Counter--;

                        messages.Add(_partitions[key].Messages[packetNr]);
                    }
                }
            }
        }

        try
        {
            foreach (var message in messages)
            {
                // Length 0 means the tracked message still carries its own data and is resent as
                // is; otherwise a copy gets its data read back from the source.
                if (message.Length == 0)
                {
                    OnReSendMissingMessage(message.Msg);
                }
                else if (source is not null)
                {
                    OnReSendMissingMessage(new Message(message.Msg) { Data = source.Read(message.SourceOffset, message.Length) });
                }
            }
        }
        finally
        {
            source?.Release();
        }
    }

    /// <summary>
    /// A second call for the same key does nothing, because the release and PartitionCleared only
    /// follow an actual removal.
    /// </summary>
    public void ClearPartition(uint messageId, long partitionNr)
    {
        var key = (partitionNr << 32) | messageId;
        bool cleared;

        lock (_partitionsLock)
        {
            cleared = _partitions.Remove(key);
        }

        if (cleared)
        {
            ReleaseIfFinished(messageId, stopped: false);
            OnPartitionCleared();
        }
    }

    /// <summary>
    /// Drop the payload hold of a message once no more parts of it may ever be resent: either
    /// its final chunk was tracked and all of its partitions are gone (confirmed or removed), or
    /// the message was <paramref name="stopped"/>.
    /// </summary>
    private void ReleaseIfFinished(uint messageId, bool stopped)
    {
        Hold? hold;
        lock (_partitionsLock)
        {
            if (!_holds.TryGetValue(messageId, out hold))
            {
                return;
            }

            // On confirm or give-up, the hold stays while the final packet is untracked or any
            // partition of the message remains.
            if (!stopped)
            {
                if (!hold.FinalSeen)
                {
                    return;
                }

                foreach (var partition in _partitions.Values)
                {
                    if (partition.MessageId == messageId)
                    {
                        return;
                    }
                }
            }

            _holds.Remove(messageId);
        }

        // Released outside the lock after the entry is removed, so each hold's reference is given
        // back once.
        hold.Source.Release();
    }

    public void Dispose()
    {
        Dispose(true);
    }

    private void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            // Set before anything is cleared, so timer callbacks still running swallow their
            // exceptions and do not rearm.
            _disposed = true;

            if (disposing)
            {
                List<Hold> holds;

                lock (_partitionsLock)
                {
                    _partitions.Clear();

                    holds = _holds.Values.ToList();
                    _holds.Clear();
                }

                // Hold references are given back outside the lock, after the dictionaries are
                // emptied.
                foreach (var hold in holds)
                {
                    hold.Source.Release();
                }

                _reSendTimer.Dispose();
                _confirmTimer.Dispose();
            }
        }
    }
}
