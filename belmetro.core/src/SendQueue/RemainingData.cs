/*
 * Bundles a lock object with a pending framed message creator, a queued message count, an adding
 * flag and two sent-byte totals.
 */
using belmetro.core.Common;


namespace belmetro.core.SendQueue
{
    public class RemainingData
    {
        internal object VariableLock { get; } = new object();
        internal IFramedMessageCreator? RemainingMessageData { get; set; }
        internal int MessagesInQueue { get; set; }
        internal bool IsAdding { get; set; }
        internal ulong TotalDataSent { get; set; }
        internal ulong DataSent { get; set; }
    }
}
