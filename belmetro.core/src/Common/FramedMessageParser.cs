using System.Buffers.Binary;
using Microsoft.Extensions.Logging;
using belmetro.core.Utils;

namespace belmetro.core.Common;

/// <summary>
/// Parse incoming messages.
/// </summary>
internal class FramedMessageParser
{
    /// <summary>
    /// Fired when an incoming message is received.
    /// </summary>
    public event IncomingMessageDelegate? IncomingMessage;

    private byte[]? _restData;
    private Message? _restMessage;

    private readonly int _blockSize;

    /// <summary>
    /// The maximum accepted data size of a single message.
    /// </summary>
    public uint MaxDataSize { get; set; } = Message.DefaultMaxDataSize;

    internal FramedMessageParser(int blockSize)
    {
        _blockSize = blockSize;
    }

    /// <summary>
    /// Parses incoming data for new and existing messages.
    /// </summary>
    /// <param name="inData">Incoming Data.</param>
    public void ParseIncomingData(byte[] inData)
    {
        ParseIncomingData(inData, inData.Length);
    }

    /// <summary>
    /// Parses incoming data for new and existing messages.
    /// </summary>
    /// <param name="inData">Incoming Data.</param>
    /// <param name="inLength">Length of incoming data.</param>
    public void ParseIncomingData(byte[] inData, int inLength) => ParseIncomingData(inData, inLength, false);

    /// <summary>
    /// Appends the date to the list of byte arrays. If there is a <see cref="_restData"/> then is will be put in front.
    /// </summary>
    /// <param name="data">Received data.</param>
    /// <param name="dataLength">How much data was received.</param>
    /// <param name="adoptable">
    /// The caller hands over a buffer it will not touch again: a message can keep it
    /// instead of copying it out. The return value tells whether a message kept it.
    /// </param>
    internal bool ParseIncomingData(byte[] data, int dataLength, bool adoptable)
    {
        var adopted = false;

        byte[] combinedData;
        int combinedLength;

        if (_restData == null)
        {
            combinedData = data;
            combinedLength = dataLength;
        }
        else
        {
            // Append the new data

            combinedData = new byte[_restData.Length + dataLength];
            Buffer.BlockCopy(_restData, 0, combinedData, 0, _restData.Length);
            Buffer.BlockCopy(data, 0, combinedData, _restData.Length, dataLength);
            combinedLength = combinedData.Length;
        }

        // Parse the messages.

        var position = 0;

        while (true)
        {
            Message msg;

            if (_restMessage == null)
            {
                // Parse new messages in in while no old message is incomplete

                msg = new Message { BlockSize = _blockSize, MaxDataSize = MaxDataSize };

                // Hand over zero-copy only when the combined data IS this receive buffer: then the message keeps it.
                // Data prepended with a rest allocates a combined buffer instead.
                var canAdopt = adoptable && position == 0 && ReferenceEquals(combinedData, data);

                // Parse the header.

                var headerResult = msg.ParseHeader(
                    combinedData,
                    position,
                    combinedLength,
                    canAdopt);

                // A nonzero data offset means the message points into the buffer instead of
                // copying it out.
                if (canAdopt && headerResult > 0 && msg.DataOffset != 0)
                    adopted = true;

                // Check if the header is complete (with the entire data)

                if (headerResult < 0)
                {
                    // Header is not complete, add the rest of the data to _restData and stop parsing

                    _restMessage = null;

                    // An incomplete header is kept as raw bytes and parsed again once more data
                    // has come in.
                    var remainingLength = combinedLength - position;
                    _restData = new byte[remainingLength];
                    Buffer.BlockCopy(combinedData, position, _restData, 0, remainingLength);
                    break;
                }

                position += headerResult;

                // Add the actual data

                var dataResult = msg.AddData(combinedData, position, combinedLength);

                position += dataResult;

                var fillResult = msg.IsDataFilled;

                if (fillResult)
                {
                    // Continue with the padding.

                    var paddingResult = msg.ReadPadding(combinedData, position, combinedLength);

                    position += paddingResult;
                }

                // A message is delivered only after its data and its padding are both read, so the
                // next frame starts on a boundary.
                if (fillResult && msg.IsPaddingRead)
                    OnIncomingMessage(msg);

                // Check if all data was consumed

                if (position == combinedLength)
                {
                    _restData = null;
                    // A message still waiting for data or padding stays as the rest message for
                    // the next call.
                    _restMessage = fillResult && msg.IsPaddingRead ? null : msg;

                    break;
                }
            }
            else
            {
                // Work on the old message that is not complete

                msg = _restMessage;

                // Add the actual data

                var dataResult = msg.AddData(combinedData, position, combinedLength);

                position += dataResult;

                var fillResult = msg.IsDataFilled;

                if (fillResult)
                {
                    // Continue with the padding.

                    var paddingResult = msg.ReadPadding(combinedData, position, combinedLength);

                    position += paddingResult;
                }

                if (fillResult && msg.IsPaddingRead)
                {
                    OnIncomingMessage(msg);
                    _restMessage = null;
                }

                // Check if all data was consumed

                if (position == combinedLength)
                {
                    _restData = null;
                    _restMessage = fillResult && msg.IsPaddingRead ? null : msg;

                    break;
                }
            }
        }

        // A message that kept the buffer must have ended with it.
        if (adopted && _restMessage is not null)
            throw new InvalidDataException("A frame kept in its record did not end with it.");

        return adopted;
    }

    /// <summary>
    /// Clears partial message so to be able to start with a fresh message.
    /// </summary>
    public void Clear()
    {
        _restData = null;
        _restMessage = null;
    }

    /// <summary>
    /// Delegate for incoming message.
    /// </summary>
    /// <param name="msg">The messages that came in. The data of the message is in a padded byte array.</param>
    /// <param name="headerSize">Size of the data in the beginning of the incoming message block.</param>
    /// <param name="dataSize">The data size contained in the message.</param>
    /// <param name="paddingSize">The padding size of the incoming data block.</param>
    public delegate void IncomingMessageDelegate(Message msg, int headerSize, uint dataSize, int paddingSize);

	/// <summary>
	/// Fires the OnIncomingMessage event.
	/// </summary>
	/// <param name="msg">The messages that came in. The data of the message is in a padded byte array.</param>
	private void OnIncomingMessage(Message msg)
	{
		if (IncomingMessage != null)
		{
            try
            {
                // A handler exception is logged and not passed on, so one bad handler does not
                // stop parsing of the frames behind it.
                IncomingMessage?.Invoke(msg, msg.HeaderSize, msg.DataSize ?? 0, msg.PaddingSize);
            }
            catch (Exception ex)
            {
                Log.LogError("Error: " + ex.Message);
            }
		}
	}

    private static readonly ILogger Log = CoreLog.For(nameof(FramedMessageParser));

    /// <summary>
    /// Creates a datagram.
    /// </summary>
    /// <param name="isMultiPackage">Holds whether this datagram is a fragment of a multi-package message.</param>
    /// <param name="isStream">Holds whether this datagram is part of a stream.</param>
    /// <param name="isSystemMessage">Holds whether the message is a system message.</param>
    /// <param name="hasClientRoundTripId">Holds whether this message contains a client round trip id.</param>
    /// <param name="hasServerRoundTripId">Holds whether this message contains a server round trip id.</param>
    /// <param name="hasData">Holds whether this datagram contains data.</param>
    /// <param name="isLastMessage">Holds whether this is the last message of the stream.</param>
    /// <param name="isCompressed">Holds a value indicating whether the data is compressed.</param>
    /// <param name="isEncrypted">Holds a value indicating whether the data is encrypted.</param>
    /// <param name="doConfirmMessage">Holds a value indicating whether this message should be confirmed from the receiver.</param>
    /// <param name="doConfirmChecksum">Holds a value wether the message should request a checksum.</param>
    /// <param name="commandId">The command id is a application-defined id that is transparent to the receiving node.</param>
    /// <param name="serviceId">The service to handle the message.</param>
    /// <param name="messageId">Id of this message.</param>
    /// <param name="packageNr">The message is fragmented into smaller messages, indexed 0, 1, 2, ....</param>
    /// <param name="clientRoundtripId">An optional client roundtrip id.</param>
    /// <param name="serverRoundtripId">An optional server roundtrip id.</param>
    /// <param name="totalDataSize">Total number of bytes the complete message consists of. This field is only present in the first packet of a message.</param>
    /// <param name="dataSize">Holds the length of this datagram in bytes.</param>
    /// <param name="data">Holds the part of the message.</param>
    /// <param name="blockSize">Padding size of the message.</param>
    /// <returns>The created datagram.</returns>
    public static byte[] CreateDatagram(
        bool isMultiPackage,
        bool isStream,
        bool isSystemMessage,
        bool hasClientRoundTripId,
        bool hasServerRoundTripId,
        bool hasData,
        bool isLastMessage,
        bool isCompressed,
        bool isEncrypted,
        bool doConfirmMessage,
        bool doConfirmChecksum,
        uint? commandId,
        ushort serviceId,
        uint messageId,
        uint? packageNr,
        uint? clientRoundtripId,
        uint? serverRoundtripId,
        ulong? totalDataSize,
        uint? dataSize,
        byte[] data,
        int blockSize)
    {
        // The array is sized from FrameLength, so header, data and padding together fill it
        // exactly.
        var frame = new byte[FrameLength(isMultiPackage, hasClientRoundTripId, hasServerRoundTripId, hasData, packageNr, dataSize, blockSize, out var padding)];

        var position = WriteHeader(
            frame,
            isMultiPackage,
            isStream,
            isSystemMessage,
            hasClientRoundTripId,
            hasServerRoundTripId,
            hasData,
            isLastMessage,
            isCompressed,
            isEncrypted,
            doConfirmMessage,
            doConfirmChecksum,
            commandId,
            serviceId,
            messageId,
            packageNr,
            clientRoundtripId,
            serverRoundtripId,
            totalDataSize,
            dataSize);

        if (hasData)
        {
            // Copies the whole data array, which must be exactly dataSize bytes long, or it
            // overruns or leaves a gap before the padding.
            Buffer.BlockCopy(data, 0, frame, position, data.Length);
            position += data.Length;
        }

        WritePadding(frame.AsSpan(position, padding));
        return frame;
    }

    /// <summary>
    /// Length of the frame written by <see cref="WriteHeader"/> into <paramref name="frame"/>, followed by <paramref name="padding"/> bytes.
    /// </summary>
    internal static int FrameLength(bool isMultiPackage, bool hasClientRoundTripId, bool hasServerRoundTripId, bool hasData, uint? packageNr, uint? dataSize, int blockSize, out int padding)
    {
        // A frame that is not multi-package is always a first frame, with command id and service
        // id.
        var first = !isMultiPackage || packageNr == 0;
        // Example: a multi-package first frame with no round trip ids is 6 + 4 + 2 + 4 + 8 = 24
        // header bytes, plus 4 for the data length and the data.
        var length = 6u + (first ? 4u : 0) + (first ? 2u : 0) + (isMultiPackage ? 4u : 0) + (isMultiPackage && first ? 8u : 0) + (hasClientRoundTripId && first ? 4u : 0) + (hasServerRoundTripId && first ? 4u : 0);
        length += hasData && dataSize.HasValue ? 4u + dataSize.Value : 0;

        // Example: with a length of 37 and a block size of 16, the padding is 16 - 5 = 11 bytes,
        // so the frame is 48 bytes.
        padding = (int)((ulong)blockSize - ((ulong)length % (ulong)blockSize));

        if (padding == blockSize)
            padding = 0;

        return (int)length + padding;
    }

    /// <summary>
    /// Writes the header of a frame into <paramref name="frame"/>. The data itself goes after it.
    /// </summary>
    internal static int WriteHeader(
        Span<byte> frame,
        bool isMultiPackage,
        bool isStream,
        bool isSystemMessage,
        bool hasClientRoundTripId,
        bool hasServerRoundTripId,
        bool hasData,
        bool isLastMessage,
        bool isCompressed,
        bool isEncrypted,
        bool doConfirmMessage,
        bool doConfirmChecksum,
        uint? commandId,
        ushort serviceId,
        uint messageId,
        uint? packageNr,
        uint? clientRoundtripId,
        uint? serverRoundtripId,
        ulong? totalDataSize,
        uint? dataSize)
    {
        // The field order written below has to match FrameLength and the message header parsing.
        var first = !isMultiPackage || packageNr == 0;

        // Create the first byte of the datagram

        frame[0] = (byte)((isMultiPackage ? (byte)MessageHeaderFlags.MultiPackage : 0) +
                          (isStream ? (byte)MessageHeaderFlags.Stream : 0) +
                          (isSystemMessage ? (byte)MessageHeaderFlags.SystemMessage : 0) +
                          (hasClientRoundTripId ? (byte)MessageHeaderFlags.HasClientRoundTripId : 0) +
                          (hasServerRoundTripId ? (byte)MessageHeaderFlags.HasServerRoundTripId : 0) +
                          (hasData ? (byte)MessageHeaderFlags.HasData : 0) +
                          (first ? (byte)MessageHeaderFlags.FirstPackage : 0) +
                          (isLastMessage ? (byte)MessageHeaderFlags.LastMessage : 0));

        // Create second byte of the datagram

        frame[1] = (byte)((isCompressed ? (byte)MessageTransportFlags.IsCompressed : 0) +
                          (isEncrypted ? (byte)MessageTransportFlags.IsEncrypted : 0) +
                          (doConfirmMessage ? (byte)MessageTransportFlags.DoConfirm : 0) +
                          (doConfirmChecksum ? (byte)MessageTransportFlags.ConfirmWithChecksum : 0));

        // Create header

        var position = 2;

        BinaryPrimitives.WriteUInt32LittleEndian(frame.Slice(position), messageId);

        position += 4;

        if (isMultiPackage)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(frame.Slice(position), packageNr ?? 0);

            position += 4;

            if (first)
            {
                // The total size is written only in the first frame of a multi-package message; a
                // single frame carries its size in the data length only.
                BinaryPrimitives.WriteUInt64LittleEndian(frame.Slice(position), totalDataSize ?? 0);

                position += 8;
            }
        }

        if (first)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(frame.Slice(position), commandId ?? 0);

            position += 4;

            BinaryPrimitives.WriteUInt16LittleEndian(frame.Slice(position), serviceId);

            position += 2;

            if (hasClientRoundTripId)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(frame.Slice(position), clientRoundtripId ?? 0);

                position += 4;
            }

            if (hasServerRoundTripId)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(frame.Slice(position), serverRoundtripId ?? 0);

                position += 4;
            }
        }

        if (hasData)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(frame.Slice(position), dataSize ?? 0);

            position += 4;
        }

        return position;
    }

    /// <summary>
    /// Fills padding with the sequence 0, 1, 2, ...
    /// </summary>
    internal static void WritePadding(Span<byte> padding)
    {
        for (var index = 0; index < padding.Length; ++index)
            padding[index] = (byte)index;
    }
}
