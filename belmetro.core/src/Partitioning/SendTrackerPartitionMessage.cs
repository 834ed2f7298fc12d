using belmetro.core.Common;

namespace belmetro.core.Partitioning;

internal class SendTrackerPartitionMessage
{
    public required Message Msg { get; set; }

    public bool IsSent { get; set; }
    public uint ResendCounter { get; set; }

    /// <summary>
    /// Position of the message data within <see cref="Message.Source"/> when the tracked message
    /// keeps no data of its own.
    /// </summary>
    public long SourceOffset { get; set; }

    /// <summary>Length of the data in the source; 0 when the tracked message keeps its own data. Resends read the data back from the source.</summary>
    public int Length { get; set; }
}
