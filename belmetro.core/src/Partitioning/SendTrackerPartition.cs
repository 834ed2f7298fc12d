/*
 * Holds the send state of one partition of one message for PartitionSendTracker: its packet range,
 * the tracked packets keyed by packet number, send counts, and the timestamps and flags that drive
 * confirm requests and resends.
 */
using belmetro.core.Common;

namespace belmetro.core.Partitioning;

internal class SendTrackerPartition
{
    public SendTrackerPartition(uint partitionSize)
    {
        Checksum = string.Empty;
        LastUpdated = DateTime.Now;
        // Size starts at the full partition size and shrinks when the message's last packet is
        // tracked.
        Size = partitionSize;
    }

    /// <summary>
    /// Counter counts every send including resends and drops on each resend, while SentCount counts
    /// distinct packets currently marked sent.
    /// </summary>
    public int Counter { get; set; }
    public int SentCount { get; set; }
    public uint MessageId { get; set; }
    public long PartitionNr { get; set; }
    public string Checksum { get; set; }
    public DateTime LastUpdated { get; set; }
    public long Size { get; set; }
    public uint StartPacketNumber { get; set; }
    public uint EndPacketNumber { get; set; }
    public bool DoConfirmChecksum { get; set; }

    public bool IsSinglePartMessage { get; set; }
    public DateTime AllSentAt { get; set; }
    public bool ConfirmAsked { get; set; }

    /// <summary>
    /// Full resend rounds of this partition (bounded so a partition whose confirm is lost does
    /// not resend forever; see PartitionSendTracker.ResendWholePartition).
    /// </summary>
    public int ResendRounds { get; set; }
    public Dictionary<uint, SendTrackerPartitionMessage> Messages { get; } = [];

    public bool IsAllSent()
    {
        // Compares distinct sent packets with Size, so a shortened final partition completes at
        // its own size.
        return SentCount == Size;
    }

    public int PendingCount()
    {
        return Messages.Values.Count;
    }

    public override string ToString()
    {
        return string.Format("MessageId:{0}, Partition:{1}, IsAllSent:{2}, Counter:{3}, Range:{4}-{5}",
                             MessageId,
                             PartitionNr,
                             IsAllSent(),
                             Counter,
                             StartPacketNumber,
                             EndPacketNumber);
    }
}
