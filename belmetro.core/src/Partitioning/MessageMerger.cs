using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using belmetro.core.CommunicationObjects;
using belmetro.core.Common;
using belmetro.core.Utils;

namespace belmetro.core.Partitioning;

class MessageMerger
{
    /// <summary>
    /// A message that has received nothing for this long may be abandoned when its slot is needed.
    ///
    /// Without it, one that ends without its last partition arriving stays open for the life of the
    /// connection: its size counts forever, and nothing will ever finish it.
    /// </summary>
    public static readonly TimeSpan IdleMessageTimeout = TimeSpan.FromMinutes(2);

    /// <summary>How many messages may be open at once.</summary>
    public const int MaxOpenMessages = 4096;

    /// <summary>
    /// How much may be held at once, over every message open. What it protects is memory: a
    /// limit on how many messages may be open says nothing about how large each one is.
    /// </summary>
    public const long MaxBufferedPerPeer = 1L << 29;  // 512 MiB

    /// <summary>
    /// Completed messages are remembered for a while (see <see cref="CompletedMessages"/>), so that a
    /// <see cref="BusinessObjectMessagePartitionConfirmRequest"/> arriving for a message already
    /// finished can still be answered with "nothing is missing", and a redelivery of it is not
    /// started again.
    /// </summary>
    readonly CompletedMessages _completed = new();

    /// <summary>The allowance shared by every message this merger has open: see
    /// <see cref="MaxBufferedPerPeer"/>.</summary>
    readonly MergeBudget _budget = new(MaxBufferedPerPeer);

    readonly string? _password;

    public MessageMerger(string password)
    {
        _password = password;
    }

    /// <summary>
    /// Remove the merges that have been quiet longer than <see cref="IdleMessageTimeout"/>, handing
    /// them to the caller to clear outside the lock. Returns whether any were removed.
    /// </summary>
    bool DropIdleLocked(List<MessageToMerge> dropped)
    {
        // Idle merges are dropped only when the open-message limit is reached, not on a timer.
        var cutoff = DateTime.UtcNow - IdleMessageTimeout;
        var idle = new List<uint>();
        foreach (var pair in _multiPartMessagesToMerge)
        {
            if (pair.Value.LastActivity < cutoff) idle.Add(pair.Key);
        }
        foreach (var id in idle) dropped.Add(Detach(id));
        return idle.Count > 0;
    }



    public event MessageReceivedDelegate? MessageReceived;

    readonly Dictionary<uint, MessageToMerge> _multiPartMessagesToMerge = new Dictionary<uint, MessageToMerge>();
    readonly object _lockObject = new object();

    private static readonly ILogger Log = CoreLog.For("MessageMerger");
    
    public void AddMessage(Message message)
    {
        //If this is a redelivery of a message already finished, it must not be restarted.
        if (_completed.Contains(message.MessageId)) return;

        // An encrypted message this peer has no password for cannot be decrypted, so no merge is
        // started for it.
        if (message.IsEncrypted && _password == null) return;
        
        MessageToMerge messageToMerge;
        // Merges dropped as idle are collected here and cleared after the lock is released, so
        // their Clear never runs while _lockObject is held.
        var dropped = new List<MessageToMerge>();
        try
        {
            lock (_lockObject)
            {
                if (_multiPartMessagesToMerge.ContainsKey(message.MessageId))
                {
                    messageToMerge = _multiPartMessagesToMerge[message.MessageId];
                }
                else
                {
                    // Only a message that would add a slot can be refused.
                    if (_multiPartMessagesToMerge.Count >= MaxOpenMessages && !DropIdleLocked(dropped))
                    {
                        // Nothing idle to take the slot from; refuse this message.
                        TransferLog.Line("merger", 0, $"too many messages open ({_multiPartMessagesToMerge.Count}); message {message.MessageId} refused");
                        return;
                    }
                    messageToMerge = new MessageToMerge(message.IsEncrypted, message.IsCompressed, message.IsStream, message.IsMultiPackage, _password, _budget);
                    messageToMerge.MessageMerged += MessageMerged;
                    messageToMerge.MessageConfirmed += MessageConfirmed;
                    messageToMerge.MessageRefused += Refused;
                    _multiPartMessagesToMerge.Add(message.MessageId, messageToMerge);
                }
            }
        }
        finally
        {
            ClearOutside(dropped);
        }

        // Parts are added outside the merger's lock, so one slow merge does not block other
        // messages. MessageMerged may call back in and take the lock.
        messageToMerge.AddMessage(message);
    }
    
    public StopReturnObject? SenderStop(uint messageId)
    {
        // The id is recorded as completed before anything else, so a stop for a message that is
        // not open still blocks a later redelivery of it.
        _completed.Add(messageId);
        MessageToMerge merge;
        StopReturnObject result;
        lock (_lockObject)
        {
            if (!_multiPartMessagesToMerge.ContainsKey(messageId))
            {
                return null;
            }

            merge = _multiPartMessagesToMerge[messageId];
            // Missing command and message ids are reported as 0.
            result = new StopReturnObject
            {
                ClientRoundtripId = merge.ClientRoundtripId,
                ServerRoundtripId = merge.ServerRoundtripId,
                CommandId = merge.CommandId ?? 0,
                MessageId = merge.MessageId ?? 0,
                IsStream = merge.IsStream
            };
            Detach(messageId);
        }
        ClearOutside(new List<MessageToMerge> { merge });
        return result;
    }
    
    public BusinessObjectMessagePartitionConfirmResponse ConfirmMessagePartition(BusinessObjectMessagePartitionConfirmRequest messagePartitionConfirmRequest)
    {
        MessageToMerge? confirm = null;
        lock (_lockObject)
        {
            if (_multiPartMessagesToMerge.ContainsKey(messagePartitionConfirmRequest.MessageId))
            {
                confirm = _multiPartMessagesToMerge[messagePartitionConfirmRequest.MessageId];
            }
        }

        if (confirm != null)
        {
            var result = confirm.ConfirmPartition(messagePartitionConfirmRequest);
            // The refusal is reported after the confirm, outside the lock, because Refused takes
            // _lockObject itself.
            confirm.ReportRefusal();
            return result;
        }

        //Not open, but completed and handed over: answer truthfully, with nothing missing.
        if (_completed.Contains(messagePartitionConfirmRequest.MessageId))
        {
            return new BusinessObjectMessagePartitionConfirmResponse
            {
                PartitionMissing = false,
                PartitionPacketsOk = true,
                PartitionChecksumOk = true,
                MissingPacketNumbers = new List<uint>(),
                MessageId = messagePartitionConfirmRequest.MessageId,
                PartitionNr = messagePartitionConfirmRequest.PartitionNr,
            };
        }

        //Never registered here: the partition is missing.
        return new BusinessObjectMessagePartitionConfirmResponse
        {
            PartitionMissing = true,
            PartitionPacketsOk = false,
            PartitionChecksumOk = false,
            MissingPacketNumbers = null,
            MessageId = messagePartitionConfirmRequest.MessageId,
            PartitionNr = messagePartitionConfirmRequest.PartitionNr,
        };
    }
    
    /// <summary>
    /// Tear down everything still open - the connection it belonged to is gone.
    /// </summary>
    public void Clear()
    {
        List<MessageToMerge> merges;
        lock (_lockObject)
        {
            merges = new List<MessageToMerge>(_multiPartMessagesToMerge.Values);
            foreach (var merge in merges)
            {
                // MessageRefused is left attached here, unlike in Detach, so a merge cleared this
                // way can still raise Refused. Refused finds the id gone and skips removing it
                // again.
                merge.MessageMerged -= MessageMerged;
                merge.MessageConfirmed -= MessageConfirmed;
            }
            _multiPartMessagesToMerge.Clear();
        }
        ClearOutside(merges);
    }

    /// <summary>Take a merge out of the dictionary and detach its handlers, leaving the caller to
    /// Clear() it outside the lock.</summary>
    MessageToMerge Detach(uint messageId)
    {
        // The id must be present; this indexer throws otherwise. Callers check under _lockObject
        // first.
        var merge = _multiPartMessagesToMerge[messageId];
        merge.MessageMerged -= MessageMerged;
        merge.MessageConfirmed -= MessageConfirmed;
        merge.MessageRefused -= Refused;
        _multiPartMessagesToMerge.Remove(messageId);
        return merge;
    }

    static void ClearOutside(List<MessageToMerge> merges)
    {
        foreach (var merge in merges) merge.Clear();
    }
    
    void MessageMerged(Message msg)
    {
        // The message is handed on before the merge is removed.
        OnMessageReceived(msg);

        if (msg.IsLastMessage)
        {
            // The id is marked completed before the merge is removed, so a redelivery arriving in
            // between is still ignored.
            _completed.Add(msg.MessageId);
            MessageToMerge merge;
            lock (_lockObject)
            {
                // Another path, such as SenderStop, Clear or Refused, may already have removed it.
                if (!_multiPartMessagesToMerge.ContainsKey(msg.MessageId)) return;
                merge = Detach(msg.MessageId);
            }
            ClearOutside(new List<MessageToMerge> { merge });
        }
    }

    /// <summary>
    /// A merge was refused after it had started, so whatever is left of it here is removed and
    /// the message id is raised through this event.
    /// </summary>
    public event Action<uint>? MessageRefused;

    void Refused(MessageToMerge refused)
    {
        if (refused.MessageId is not { } id) return;

        _completed.Add(id);  // a redelivery of it must not be restarted.

        bool wasOurs = false;
        lock (_lockObject)
        {
            // Only if it is still the merge held under this id.
            if (_multiPartMessagesToMerge.TryGetValue(id, out var merge) && ReferenceEquals(merge, refused))
            {
                Detach(id);
                wasOurs = true;
            }
        }
        if (wasOurs) ClearOutside(new List<MessageToMerge> { refused });

        // A failing subscriber is logged so that it cannot break the merge that raised the
        // refusal.
        try { MessageRefused?.Invoke(id); }
        catch (Exception e) { Log.LogError(e, "A MessageRefused handler failed"); }
    }

    void MessageConfirmed(uint messageId)
    {
    }
    
    void OnMessageReceived(Message msg)
    {
        try
        {
            // Exceptions from subscribers are logged and swallowed, so one failing handler does
            // not stop merging or completion bookkeeping.
            MessageReceived?.Invoke(msg);
        }
        catch (Exception e)
        {
            Log.LogError("OnMessageReceived: " + e.Message);
            TransferLog.Error("merger", 0, $"handler threw on command {msg.CommandId} message {msg.MessageId}", e);
        }
    }
    
    public delegate void MessageReceivedDelegate(Message msg);

    public class StopReturnObject
    {
        public uint CommandId { get; set; }
        public uint? ClientRoundtripId { get; set; }
        public uint? ServerRoundtripId { get; set; }
        public uint MessageId { get; set; }
        public bool IsStream { get; set; }
    }
}
