using System.Collections.Concurrent;

namespace belmetro.core.SendQueue
{
    /// <summary>
    /// Raises send-progress events on a background thread of its own, in the order they were added,
    /// so the sending loop never waits for whoever listens.
    /// </summary>
    internal sealed class SendQueueUpdateSendProgressEventTrigger : IDisposable
    {
        private readonly BlockingCollection<(uint MessageReference, ulong TotalBytes, ulong SentBytes, int LastMessageDataSize, bool IsDone)> _queue = new();

        public event SendQueue.SendProgressUpdateDelegate DoWork;

        public SendQueueUpdateSendProgressEventTrigger()
        {
            new Thread(Run) { IsBackground = true, Name = "Send Progress Event Thread" }.Start();
        }

        public void Add(uint messageReference, ulong totalBytes, ulong sentBytes, int lastMessageDataSize, bool isDone)
        {
            try
            {
                _queue.Add((messageReference, totalBytes, sentBytes, lastMessageDataSize, isDone));
            }
            catch (InvalidOperationException)
            {
                // Disposed: nobody listens any more.
            }
        }

        private void Run()
        {
            foreach (var item in _queue.GetConsumingEnumerable())
            {
                try
                {
                    DoWork?.Invoke(item.MessageReference, item.TotalBytes, item.SentBytes, item.LastMessageDataSize, item.IsDone);
                }
                catch (Exception)
                {
                    // A failing listener must not end the pump for every other message.
                }
            }
            _queue.Dispose();
        }

        /// <summary>Stops taking events; the ones already added are still raised.</summary>
        public void Dispose() => _queue.CompleteAdding();
    }
}
