/*
 * Holds the public send contract and the internal transport contract beneath it. IMessageSender
 * takes byte arrays or streams, with flags for stream, compression, encryption and confirmation,
 * and returns a send id. IMessageTransport instead takes an IFramedMessageCreator that is already
 * built. Receivers register through SubscribeMessages, and both interfaces raise SendProgress
 * through SendProgressDelegate.
 */
namespace belmetro.core.Common;

public interface IMessageSender
{
    public SenderRole Role { get; }
    public void UnSubscribeMessages(IMessageReceiver imr);
    public void SubscribeMessages(IMessageReceiver imr);
    /// <summary>
    /// Each overload returns the send id, which is the handle for SetSpeedLimit and StopSending.
    /// Left out, the trailing arguments send a plain message: no stream, compression, encryption or
    /// confirmation.
    /// </summary>
    uint Send(byte[] data, uint commandId, uint? clientRoundtripId = null, uint? serverRoundtripId = null, bool isStream = false, bool isCompressed = false, bool isEncrypted = false, bool confirmMessage = false, bool confirmWithChecksum = false, uint? progressReference = null);
    uint Send(Stream dataStream, uint commandId, uint? clientRoundtripId = null, uint? serverRoundtripId = null, bool isStream = false, bool isCompressed = false, bool isEncrypted = false, bool confirmMessage = false, bool confirmWithChecksum = false, uint? progressReference = null);
    /// <summary>
    /// Starts reading the stream at offset. Every flag must be passed explicitly here; only
    /// progressReference has a default.
    /// </summary>
    uint Send(Stream dataStream, long offset, uint commandId, uint? clientRoundtripId, uint? serverRoundtripId, bool isStream, bool isCompressed, bool isEncrypted, bool confirmMessage, bool confirmWithChecksum, uint? progressReference = null);
    /// <summary>
    /// Same as the offset overload, with a length passed as well as the offset.
    /// </summary>
    uint Send(Stream dataStream, long offset, long length, uint commandId, uint? clientRoundtripId, uint? serverRoundtripId, bool isStream, bool isCompressed, bool isEncrypted, bool confirmMessage, bool confirmWithChecksum, uint? progressReference = null);
    /// <summary>
    /// Awaitable sends whose task yields a Message. They take no round-trip ids and no progress
    /// reference. The two overloads with all flags required also take an int timeout.
    /// </summary>
    public Task<Message> SendSync(byte[] data, uint commandId, bool isStream = false, bool isCompressed = false, bool isEncrypted = false, bool confirmMessage = false, bool confirmWithChecksum = false);
    public Task<Message> SendSync(Stream dataStream, uint commandId, bool isStream = false, bool isCompressed = false, bool isEncrypted = false, bool confirmMessage = false, bool confirmWithChecksum = false);
    public Task<Message> SendSync(byte[] data, uint commandId, bool isStream, bool isCompressed, bool isEncrypted, bool confirmMessage, bool confirmWithChecksum, int timeout);
    public Task<Message> SendSync(Stream dataStream, uint commandId, bool isStream, bool isCompressed, bool isEncrypted, bool confirmMessage, bool confirmWithChecksum, int timeout);
    /// <summary>
    /// sendId is the value returned by one of the Send overloads.
    /// </summary>
    void SetSpeedLimit(uint sendId, bool hasSpeedLimit, int speedLimit);
    void StopSending(uint sendId);
    /// <summary>
    /// Takes a message id, not the send id returned by Send.
    /// </summary>
    void StopReceiving(uint messageId);
    event SendProgressDelegate SendProgress;
}

/// <summary>
/// Lower layer under IMessageSender. It sends a prepared IFramedMessageCreator, and Subscribe pairs
/// each receiver with the sender channel it will use.
/// </summary>
internal interface IMessageTransport
{
    SenderRole Role { get; }
    string MessageKey { get; }
    int BlockSize { get; }
    uint Send(IFramedMessageCreator fmc);
    void Subscribe(IMessageReceiver receiver, IMessageSender channel);
    void Unsubscribe(IMessageReceiver receiver);
    void SetSpeedLimit(uint sendId, bool hasSpeedLimit, int speedLimit);
    void StopSending(uint sendId);
    void StopReceiving(uint messageId);
    event SendProgressDelegate SendProgress;
}

/// <summary>
/// Byte totals are ulong, while the size of the last piece is an int. isDone marks the final report
/// for the message identified by messageReference.
/// </summary>
public delegate void SendProgressDelegate(uint messageReference, ulong totalBytes, ulong sentBytes, int lastMessageDataSize, bool isDone);
