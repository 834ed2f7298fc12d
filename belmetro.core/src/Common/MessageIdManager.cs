namespace belmetro.core.Common
{
    /// <summary>
    /// Process-wide message ids handed out under a lock, so concurrent senders never get the same
    /// value at once.
    /// </summary>
    internal static class MessageIdManager
    {
        private static uint _messageId = 1;

        public static uint GetNewMessageId()
        {
            // The ids cycle through 1 to uint.MaxValue - 1. MaxValue itself is never returned.
            lock (LockObj)
            {
                // Wrap back to 1 before the increment could reach 0: zero is no legal id.
                if (_messageId == uint.MaxValue)
                {
                    _messageId = 1;
                }

                return _messageId++;
            }
        }

        private static readonly object LockObj = new();
    }
}
