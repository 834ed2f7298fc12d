/*
 * Pairs a connection id with a message and a priority, and can copy all three from another item.
 */
using belmetro.core.Common;

namespace belmetro.core.Server
{
    internal class ServerQueueItem
    {
        /// <summary>
        /// Priority is left at its default of zero here, while the copy constructor carries it
        /// across.
        /// </summary>
        public ServerQueueItem(string connId, Message msg)
        {
            this.ConnectionId = connId;
            this.Msg = msg;
        }
        public ServerQueueItem(ServerQueueItem item)
        {
            this.ConnectionId = item.ConnectionId;
            this.Msg = item.Msg;
            this.Priority = item.Priority;
        }

        public string ConnectionId { get; set; } = null!;
        public Message Msg { get; set; } = null!;

        public int Priority { get; set; }
    }
}
