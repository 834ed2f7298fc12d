using belmetro.core.CommunicationObjects;
using belmetro.core.Common;

namespace belmetro.core.SendQueue;

internal interface ISendQueue : IDisposable
{
    /// <summary>
    /// Connection list and lock are shared with the caller; access the list under connectionLock.
    /// </summary>
    public void Initialize(object connectionLock, List<FlowConnection> connections, string password, int blockSize);
    public void GetMessagePartitionConfirmResponse(BusinessObjectMessagePartitionConfirmResponse messagePartitionConfirmResponse);
    public void SendMessagePartitionConfirmResponse(BusinessObjectMessagePartitionConfirmResponse messagePartitionConfirmResponse);

    /// <summary>
    /// Sends a message using the provided IFramedMessageCreator and returns the unique sendId for this message.
    /// This sendId can later be used for status querying and for canceling this message via the Stop method.
    /// Call this method as reference for your progress updates.
    /// </summary>
    /// <returns>The sendId of this message.</returns>
    public uint Send(IFramedMessageCreator fmc);
    /// <summary>
    /// Maps a message id to the send id handed out by Send.
    /// </summary>
    public uint GetSendIdFromMessageId(uint messageId);
    public StreamReference GetSendDataFromMessageId(uint messageId);
    /// <summary>
    /// Stop takes a send id, not a message id.
    /// </summary>
    public void Stop(uint sendId);
    /// <summary>
    /// MessageSent, MessageFailedToSend and Disconnected are the transport's callbacks reporting
    /// per-frame outcome.
    /// </summary>
    public void MessageSent(string id, CreatedMessage message);
    public void MessageFailedToSend(string id, CreatedMessage message);
    public void Disconnected(string disconnectReason, CreatedMessage message);
    public event SendQueue.SendProgressUpdateDelegate SendProgressUpdate;
    /// <summary>
    /// Queue-wide limit; the default int.MaxValue means effectively unlimited.
    /// </summary>
    void SetSpeedLimit(bool hasSpeedLimit, int speedLimit=int.MaxValue);
    /// <summary>
    /// Per-send limit that applies only to one send id.
    /// </summary>
    void SetSpeedLimit(uint sendId, bool hasSpeedLimit, int speedLimit);
}
