/*
 * Turns one send into a single awaitable request and reply. A new MessageNotifier is subscribed on
 * the sender. The send carries the notifier's RoundtripId in the client or server slot, chosen by
 * the sender's role. The first message delivered to the notifier ends the wait, and otherwise the
 * timeout fires. The notifier is always unsubscribed afterwards. Byte arrays are wrapped in a
 * MemoryStream, and the default timeout is 20 seconds.
 */
using System.IO;

namespace belmetro.core.Common;

internal class MessageNotifier : IMessageReceiver
{
    public uint RoundtripId { get; set; }
    public IMessageSender? Communicator { get; set; }

    // No-op members required by IMessageReceiver
    public void Initialize() { }
    /// <summary>
    /// Each delivered message is raised as IncomingMsg. The other receiver members do nothing.
    /// </summary>
    public void ReceiveMessage(Message msg) => OnIncomingMsg(msg);
    public void SendStreamStopped(uint sendId, uint messageId, uint commandId) { }

    internal delegate void IncomingMsgDelegate(Message msg);

    internal event IncomingMsgDelegate? IncomingMsg;
    private void OnIncomingMsg(Message msg) => IncomingMsg?.Invoke(msg);
}

/// <summary>One request, one response: sends a message and waits for the first message delivered
/// to its notifier, or times out.</summary>
internal class SyncMessage(IMessageSender sender)
{
    /// <summary>
    /// In milliseconds, so 20 seconds.
    /// </summary>
    private const int DefaultTimeout = 20000;

    internal Task<Message> SendSyncMessage(byte[] data, uint commandId, bool isStream, bool isCompressed,
        bool isEncrypted, bool confirmMessage, bool confirmWithChecksum) =>
        SendSyncMessage(data, commandId, isStream, isCompressed, isEncrypted, confirmMessage, confirmWithChecksum,
            DefaultTimeout);

    internal Task<Message> SendSyncMessage(byte[] data, uint commandId, bool isStream, bool isCompressed,
        bool isEncrypted, bool confirmMessage, bool confirmWithChecksum, int timeout) =>
        SendSyncMessage(new MemoryStream(data), commandId, isStream, isCompressed, isEncrypted, confirmMessage,
            confirmWithChecksum, timeout);

    internal Task<Message> SendSyncMessage(Stream data, uint commandId, bool isStream, bool isCompressed,
        bool isEncrypted, bool confirmMessage, bool confirmWithChecksum) =>
        SendSyncMessage(data, commandId, isStream, isCompressed, isEncrypted, confirmMessage, confirmWithChecksum,
            DefaultTimeout);

    internal async Task<Message> SendSyncMessage(Stream data, uint commandId, bool isStream, bool isCompressed,
        bool isEncrypted, bool confirmMessage, bool confirmWithChecksum, int timeout)
    {
        // Continuations run asynchronously, so the awaiting code does not run on the thread that
        // delivers the message.
        var reply = new TaskCompletionSource<Message>(TaskCreationOptions.RunContinuationsAsynchronously);
        var notifier = new MessageNotifier();
        // Only the first message completes the wait. TrySetResult ignores any message after it.
        notifier.IncomingMsg += msg => reply.TrySetResult(msg);
        // The notifier is subscribed before the send and before RoundtripId is read. Because of
        // this, a reply cannot arrive before anyone is listening.
        sender.SubscribeMessages(notifier);
        try
        {
            if (sender.Role == SenderRole.Client)
                sender.Send(data, commandId, notifier.RoundtripId, null, isStream, isCompressed, isEncrypted,
                    confirmMessage, confirmWithChecksum);
            else
                sender.Send(data, commandId, null, notifier.RoundtripId, isStream, isCompressed, isEncrypted,
                    confirmMessage, confirmWithChecksum);
            // If the delay finishes first, a TimeoutException is thrown, and the finally block
            // still unsubscribes the notifier.
            if (await Task.WhenAny(reply.Task, Task.Delay(timeout)).ConfigureAwait(false) != reply.Task)
                throw new TimeoutException($"SendSyncMessage with CommandId {commandId} timed out after {timeout} ms");
            return await reply.Task.ConfigureAwait(false);
        }
        finally { sender.UnSubscribeMessages(notifier); }
    }
}
