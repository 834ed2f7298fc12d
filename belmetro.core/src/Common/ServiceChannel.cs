/*
 * Gives one service its own way to send over a transport that other services share. Every byte or
 * stream send becomes a FramedMessageCreator that carries this channel's ServiceId, the
 * transport's MessageKey and BlockSize, and the caller's progress reference. It goes to the
 * transport, and the transport's send id comes back to the caller. The stream overloads pass down
 * a chain: no offset becomes offset 0, no length becomes the rest of the stream, and only the last
 * overload checks its arguments. Sync sends build a new SyncMessage over this channel, so the
 * reply is waited for through this channel's own subscription. Subscriptions, speed limits, stop
 * requests and progress events go straight to the shared transport.
 */
using System.IO;

namespace belmetro.core.Common;

/// <summary>
/// One named service's way into a session: its identifier, its messages, its stream sends, all
/// framed on the session's transport under the service id.
/// </summary>
/// <remarks>
/// Take one channel per service and keep it: <see cref="ServiceChannels"/> hands the same object ever
/// after, so a subscriber and a later sender are talking about one service whoever asks.
/// </remarks>
public sealed class ServiceChannel : IMessageSender
{
    /// <summary>
    /// Shared with every other channel of the session. The channel keeps no state of its own beyond
    /// the id.
    /// </summary>
    private readonly IMessageTransport _transport;

    /// <summary>
    /// Internal, so channels are only made by ServiceChannels.For, which returns the same object
    /// for an id on every call.
    /// </summary>
    internal ServiceChannel(IMessageTransport transport, ushort serviceId)
    {
        _transport = transport;
        ServiceId = serviceId;
    }

    /// <summary>The identifier this channel frames under; 0 is the session's own (see <see cref="ServiceChannels"/>).</summary>
    public ushort ServiceId { get; }

    /// <summary>The role of the underlying transport (see <see cref="IMessageTransport.Role"/>).</summary>
    public SenderRole Role => _transport.Role;

    /// <inheritdoc/>
    public void SubscribeMessages(IMessageReceiver imr) => _transport.Subscribe(imr, this);

    /// <inheritdoc/>
    public void UnSubscribeMessages(IMessageReceiver imr) => _transport.Unsubscribe(imr);

    /// <inheritdoc/>
    public uint Send(byte[] data, uint commandId, uint? clientRoundtripId = null, uint? serverRoundtripId = null,
        bool isStream = false, bool isCompressed = false, bool isEncrypted = false, bool confirmMessage = false, bool confirmWithChecksum = false,
        uint? progressReference = null) =>
        _transport.Send(new FramedMessageCreator(data, commandId, clientRoundtripId, serverRoundtripId,
            isStream, false, isCompressed, isEncrypted, confirmMessage, confirmWithChecksum, _transport.MessageKey,
            _transport.BlockSize) { ServiceId = ServiceId, MessageReference = progressReference });

    /// <inheritdoc/>
    public uint Send(Stream dataStream, uint commandId, uint? clientRoundtripId = null, uint? serverRoundtripId = null,
        bool isStream = false, bool isCompressed = false, bool isEncrypted = false, bool confirmMessage = false, bool confirmWithChecksum = false,
        uint? progressReference = null) =>
        Send(dataStream, 0, commandId, clientRoundtripId, serverRoundtripId, isStream, isCompressed,
            isEncrypted, confirmMessage, confirmWithChecksum, progressReference);

    /// <inheritdoc/>
    public uint Send(Stream dataStream, long offset, uint commandId, uint? clientRoundtripId,
        uint? serverRoundtripId, bool isStream, bool isCompressed, bool isEncrypted, bool confirmMessage,
        bool confirmWithChecksum, uint? progressReference = null) =>
        Send(dataStream, offset, dataStream.Length - offset, commandId, clientRoundtripId, serverRoundtripId,
            isStream, isCompressed, isEncrypted, confirmMessage, confirmWithChecksum, progressReference);

    /// <inheritdoc/>
    public uint Send(Stream dataStream, long offset, long length, uint commandId, uint? clientRoundtripId,
        uint? serverRoundtripId, bool isStream, bool isCompressed, bool isEncrypted, bool confirmMessage,
        bool confirmWithChecksum, uint? progressReference = null)
    {
        // Only the final stream overload checks its arguments. The shorter overloads trust it to
        // do so.
        ArgumentNullException.ThrowIfNull(dataStream);
        if (!dataStream.CanRead) throw new ArgumentException("The stream to send has to be readable.", nameof(dataStream));
        // The offset must point at an existing byte, from 0 to Length - 1. An empty stream is the
        // one exception and is allowed with offset 0. For example, with Length 10, offset 9 passes
        // and offset 10 throws; with Length 0, offset 0 passes and offset 1 throws. The length
        // argument is not checked here.
        if ((dataStream.Length != 0 || offset != 0) && (offset < 0 || offset > dataStream.Length - 1))
            throw new ArgumentOutOfRangeException(nameof(offset), offset, "The offset is outside the stream.");
        // ServiceId is set on the creator, so the frame goes out under this service.
        // MessageReference takes the progress reference, so progress reports can be matched to
        // this send.
        return _transport.Send(new FramedMessageCreator(dataStream, offset, length, commandId, clientRoundtripId,
            serverRoundtripId, isStream, false, isCompressed, isEncrypted, confirmMessage, confirmWithChecksum,
            _transport.MessageKey, _transport.BlockSize) { ServiceId = ServiceId, MessageReference = progressReference });
    }

    /// <inheritdoc/>
    public Task<Message> SendSync(byte[] data, uint commandId, bool isStream = false, bool isCompressed = false, bool isEncrypted = false,
        bool confirmMessage = false, bool confirmWithChecksum = false) =>
        new SyncMessage(this).SendSyncMessage(data, commandId, isStream, isCompressed, isEncrypted,
            confirmMessage, confirmWithChecksum);

    /// <inheritdoc/>
    public Task<Message> SendSync(Stream dataStream, uint commandId, bool isStream = false, bool isCompressed = false,
        bool isEncrypted = false, bool confirmMessage = false, bool confirmWithChecksum = false) =>
        new SyncMessage(this).SendSyncMessage(dataStream, commandId, isStream, isCompressed, isEncrypted,
            confirmMessage, confirmWithChecksum);

    /// <inheritdoc/>
    public Task<Message> SendSync(byte[] data, uint commandId, bool isStream, bool isCompressed, bool isEncrypted,
        bool confirmMessage, bool confirmWithChecksum, int timeout) =>
        new SyncMessage(this).SendSyncMessage(data, commandId, isStream, isCompressed, isEncrypted,
            confirmMessage, confirmWithChecksum, timeout);

    /// <inheritdoc/>
    public Task<Message> SendSync(Stream dataStream, uint commandId, bool isStream, bool isCompressed,
        bool isEncrypted, bool confirmMessage, bool confirmWithChecksum, int timeout) =>
        new SyncMessage(this).SendSyncMessage(dataStream, commandId, isStream, isCompressed, isEncrypted,
            confirmMessage, confirmWithChecksum, timeout);

    /// <inheritdoc/>
    public void SetSpeedLimit(uint sendId, bool hasSpeedLimit, int speedLimit) =>
        _transport.SetSpeedLimit(sendId, hasSpeedLimit, speedLimit);

    /// <inheritdoc/>
    public void StopSending(uint sendId) => _transport.StopSending(sendId);

    /// <inheritdoc/>
    public void StopReceiving(uint messageId) => _transport.StopReceiving(messageId);

    /// <inheritdoc/>
    public event SendProgressDelegate SendProgress
    {
        // The handler is attached to the transport's own event, and the channel keeps no list of
        // its own. To remove it, pass the same delegate to the channel or to the transport.
        add => _transport.SendProgress += value;
        remove => _transport.SendProgress -= value;
    }
}
