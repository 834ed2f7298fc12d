/*
 * Holds one frame of the wire protocol (flag bits, ids, sizes and payload) and reads such a frame
 * from bytes in steps. ParseHeader decodes the two flag bytes and the fields they switch on, sets
 * up the payload buffer and works out the padding. AddData then takes payload bytes, possibly over
 * several calls, until IsDataFilled, and ReadPadding checks the trailing padding until
 * IsPaddingRead. The private counters carry that progress between calls, so the three must run in
 * that order on one instance. The other constructors and Set fill the fields directly, and GetData
 * turns them back into bytes through FramedMessageParser.CreateDatagram.
 */
using System;
using System.IO;
using System.Text;

namespace belmetro.core.Common
{
    public class Message
    {
        // ===== 1B =========
        public bool IsMultiPackage;
        public bool IsStream;
        public bool IsSystemMessage;
        public bool DoConfirmMessage;
        public bool DoConfirmChecksum;

        // ===== 2B =========
        public bool HasClientRoundTripId;
        public bool HasServerRoundTripId;
        public bool HasData;
        public bool IsLastMessage;
        public bool IsCompressed;
        public bool IsEncrypted;
        public bool IsFirstMessage;

        public uint MessageId;
        /// <summary>
        /// ParseHeader reads MessageId from every header, but PackageNr only from multi-package
        /// frames and CommandId, ServiceId and the roundtrip ids only from first frames, leaving
        /// them untouched otherwise.
        /// </summary>
        public uint PackageNr;
        public uint CommandId;
        public ushort ServiceId;
        /// <summary>
        /// The constructors and Set null these when the matching Has...RoundTripId flag is clear;
        /// ParseHeader only assigns them when the flag is set and otherwise keeps the earlier
        /// value.
        /// </summary>
        public uint? ClientRoundtripId;
        public uint? ServerRoundtripId;

        /// <summary>
        /// TotalDataSize comes only from the first frame of a multi-package message; DataSize is
        /// this frame's payload length alone and is checked against MaxDataSize while parsing.
        /// </summary>
        public ulong? TotalDataSize;
        public uint? DataSize;

        /// <summary>
        /// When adopted this is the whole receive record and longer than DataSize, so read it
        /// through Payload unless DataOffset is zero.
        /// </summary>
        public byte[] Data;

        // Set when this message adopted the receive record's own buffer as its Data: the payload
        // is then read in place at DataOffset and never copied. Set only by ParseHeader.
        private bool _adopted;

        public byte[] Padding;

        /// <summary>
        /// Header, payload and padding together fill a whole number of blocks of this size; see the
        /// padding step of ParseHeader.
        /// </summary>
        public int BlockSize;

        /// <summary>
        /// Parse progress: header length, payload bytes taken so far, padding length and padding
        /// bytes checked so far. ParseHeader, AddData and ReadPadding set them; the constructors
        /// and Set zero them.
        /// </summary>
        private int _headerSize;
        private uint _dataFilled;
        private int _paddingSize;
        private int _paddingBytesRead;

        /// <summary>
        /// Lists the flags, then only the fields whose flags say they are present, so absent ids
        /// and sizes are not printed.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("IsCompressed: ");
            sb.Append(IsCompressed);
            sb.Append(", IsEncrypted: ");
            sb.Append(IsEncrypted);
            sb.Append(", IsSystemMessage: ");
            sb.Append(IsSystemMessage);
            sb.Append(", IsStream: ");
            sb.Append(IsStream);
            sb.Append(", DoConfirmMessage: ");
            sb.Append(DoConfirmMessage);
            sb.Append(", DoConfirmChecksum: ");
            sb.Append(DoConfirmChecksum);
            if (HasData)
            {
                sb.Append(", DataSize: ");
                sb.Append(DataSize);
            }
            else
                sb.Append(", No data ");
            if (IsFirstMessage)
            {
                sb.Append(", CommandID: ");
                sb.Append(CommandId);
            }
            if (HasClientRoundTripId)
            {
                sb.Append(", ClientRoundtripID: ");
                sb.Append(ClientRoundtripId);
            }
            if (HasServerRoundTripId)
            {
                sb.Append(", ServerRoundtripID: ");
                sb.Append(ServerRoundtripId);
            }
            if (IsMultiPackage)
            {
                sb.Append(", IsMultiPackage: true");
                sb.Append(", MessageId: ");
                sb.Append(MessageId);
                sb.Append(", PackageNr: ");
                sb.Append(PackageNr);
                if (IsFirstMessage)
                {
                    sb.Append(", FirstMessage: true");
                    sb.Append(",TotalDataSize: ");
                    sb.Append(TotalDataSize);
                }

                if (IsLastMessage)
                {
                    sb.Append(", IsLastMessage: true");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// The payload of a command that needs one. Refused when there is none, with the command
        /// named, and when the frame keeps its payload part way into its buffer, which is read
        /// through <see cref="Payload"/> instead.
        /// </summary>
        public byte[] RequiredData
        {
            get
            {
                if (DataOffset != 0)
                    throw new InvalidOperationException("This frame's payload starts part way into Data; read it through Payload.");
                return Data ?? throw new InvalidDataException($"Command {CommandId} arrived without the data it needs.");
            }
        }

        /// <summary>
        /// Where this frame's payload begins within Data. Zero unless the parser adopted the
        /// receive record's buffer for a stream frame.
        /// </summary>
        public int DataOffset { get; internal set; }

        /// <summary>
        /// This frame's payload — DataSize bytes from DataOffset within Data.
        /// </summary>
        public ArraySegment<byte> Payload =>
            Data == null
                ? ArraySegment<byte>.Empty
                : new ArraySegment<byte>(Data, DataOffset, (int?)DataSize ?? Data.Length - DataOffset);

        /// <summary>
        /// True when Data was rented from <see cref="FramePool"/> or adopted from the receive record.
        /// </summary>
        public bool DataIsPooled { get; internal set; }

        /// <summary>
        /// Upper limit on DataSize; ParseHeader throws on a larger declared size before any payload
        /// buffer is made.
        /// </summary>
        internal uint MaxDataSize = DefaultMaxDataSize;

        /// <summary>
        /// Where this message's bytes begin in the origin's MessageQueue. Unset for anything that
        /// was never queued.
        /// </summary>
        internal long SourceOffset = -1;

        internal ResendSource Source;
        /// <summary>
        /// MessageSocket sets this from its tunnel state as each parsed message is raised.
        /// </summary>
        internal bool ArrivedThroughTunnel;

        public const uint DefaultMaxDataSize = 10485760; // 10MB

        public Message()
        {
        }

        /// <summary>
        /// Parses a frame held wholly in one array: the header from offset 0, then as much payload
        /// as follows it, without adopting. The counters are zeroed afterwards, so HeaderSize and
        /// PaddingSize read 0 on a message built this way.
        /// </summary>
        public Message(byte[] data, int blockSize)
        {
            BlockSize = blockSize;
            var offset = ParseHeader(data, 0);
            AddData(data, offset);
            _headerSize = 0;
            _dataFilled = 0;
            _paddingSize = 0;
            _paddingBytesRead = 0;
        }

        /// <summary>
        /// Data is the same array as in msg, not a copy, and DataOffset goes with it so Payload
        /// still points at the same bytes. Fields whose flag is clear become null, and parse
        /// progress starts from zero.
        /// </summary>
        public Message(Message msg)
        {
            IsMultiPackage = msg.IsMultiPackage;
            IsStream = msg.IsStream;
            IsSystemMessage = msg.IsSystemMessage;

            HasClientRoundTripId = msg.HasClientRoundTripId;
            HasServerRoundTripId = msg.HasServerRoundTripId;
            HasData = msg.HasData;
            IsLastMessage = msg.IsLastMessage;
            IsCompressed = msg.IsCompressed;
            IsEncrypted = msg.IsEncrypted;
            IsFirstMessage = msg.IsFirstMessage;
            DoConfirmMessage = msg.DoConfirmMessage;
            DoConfirmChecksum = msg.DoConfirmChecksum;

            CommandId = msg.CommandId;
            ServiceId = msg.ServiceId;
            MessageId = msg.MessageId;
            PackageNr = msg.PackageNr;
            ClientRoundtripId = msg.HasClientRoundTripId ? msg.ClientRoundtripId : null;
            ServerRoundtripId = msg.HasServerRoundTripId ? msg.ServerRoundtripId : null;
            TotalDataSize = msg.IsMultiPackage ? msg.TotalDataSize : null;
            DataSize = msg.HasData ? msg.DataSize : null;

            Data = msg.Data;
            DataOffset = msg.DataOffset;

            BlockSize = msg.BlockSize;
            Padding = Array.Empty<byte>();

            _headerSize = 0;
            _dataFilled = 0;
            _paddingSize = 0;
            _paddingBytesRead = 0;
        }

        /// <summary>
        /// Builds a frame from given values. Optional ids and sizes drop to null when their flag is
        /// clear, e.g. a client id passed with hasClientRoundTripId false is not kept. ServiceId
        /// and DataOffset are not parameters and keep their defaults.
        /// </summary>
        public Message(bool isMultiPackage, bool isStream, bool isSystemMessage,
            bool hasClientRoundTripId, bool hasServerRoundTripId, bool hasData, bool isLastMessage,
            bool isCompressed, bool isEncrypted, bool isFirstMessage, bool doConfirmMessage,
            bool doConfirmChecksum, uint commandId, uint messageId, uint packageNr, uint? clientRoundtripId,
            uint? serverRoundtripId, ulong? totalDataSize, uint? dataSize, byte[] data,
            int blockSize)
        {
            IsMultiPackage = isMultiPackage;
            IsStream = isStream;
            IsSystemMessage = isSystemMessage;

            HasClientRoundTripId = hasClientRoundTripId;
            HasServerRoundTripId = hasServerRoundTripId;
            HasData = hasData;
            IsLastMessage = isLastMessage;
            IsCompressed = isCompressed;
            IsEncrypted = isEncrypted;
            IsFirstMessage = isFirstMessage;
            DoConfirmMessage = doConfirmMessage;
            DoConfirmChecksum = doConfirmChecksum;

            CommandId = commandId;
            MessageId = messageId;
            PackageNr = packageNr;
            ClientRoundtripId = hasClientRoundTripId ? clientRoundtripId : null;
            ServerRoundtripId = hasServerRoundTripId ? serverRoundtripId : null;
            TotalDataSize = isMultiPackage ? totalDataSize : null;
            DataSize = hasData ? dataSize : null;

            Data = data;
            BlockSize = blockSize;
            Padding = Array.Empty<byte>();
            _headerSize = 0;
            _dataFilled = 0;
            _paddingSize = 0;
            _paddingBytesRead = 0;
        }

        /// <summary>
        /// Refills an existing instance by the same rules as the matching constructor; ServiceId,
        /// DataOffset and DataIsPooled keep their earlier values.
        /// </summary>
        public void Set(bool isMultiPackage, bool isStream, bool isSystemMessage,
            bool hasClientRoundTripId, bool hasServerRoundTripId, bool hasData, bool isLastMessage,
            bool isCompressed, bool isEncrypted, bool isFirstMessage, bool doConfirmMessage,
            bool doConfirmChecksum, uint commandId, uint messageId, uint packageNr, uint? clientRoundtripId,
            uint? serverRoundtripId, ulong? totalDataSize, uint? dataSize, byte[] data,
            int blockSize)
        {
            IsMultiPackage = isMultiPackage;
            IsStream = isStream;
            IsSystemMessage = isSystemMessage;

            HasClientRoundTripId = hasClientRoundTripId;
            HasServerRoundTripId = hasServerRoundTripId;
            HasData = hasData;
            IsLastMessage = isLastMessage;
            IsCompressed = isCompressed;
            IsEncrypted = isEncrypted;
            IsFirstMessage = isFirstMessage;
            DoConfirmMessage = doConfirmMessage;
            DoConfirmChecksum = doConfirmChecksum;

            CommandId = commandId;
            MessageId = messageId;
            PackageNr = packageNr;
            ClientRoundtripId = hasClientRoundTripId ? clientRoundtripId : null;
            ServerRoundtripId = hasServerRoundTripId ? serverRoundtripId : null;
            TotalDataSize = isMultiPackage ? totalDataSize : null;
            DataSize = hasData ? dataSize : null;

            Data = data;
            BlockSize = blockSize;
            Padding = Array.Empty<byte>();
            _headerSize = 0;
            _dataFilled = 0;
            _paddingSize = 0;
            _paddingBytesRead = 0;
        }

        /// <summary>
        /// True when there is no payload or AddData has counted all DataSize bytes; with HasData
        /// set, DataSize must have a value.
        /// </summary>
        public bool IsDataFilled => HasData == false || _dataFilled == DataSize.Value;
        public bool IsPaddingRead => _paddingSize == _paddingBytesRead;

        public int HeaderSize => _headerSize;
        public int PaddingSize => _paddingSize;

        /// <summary>
        /// Treats the whole array as available bytes and never adopts.
        /// </summary>
        internal int ParseHeader(byte[] data, int offset)
        {
            return ParseHeader(data, offset, data.Length);
        }

        /// <summary>
        /// Reads the frame header at <paramref name="offset"/> and sets up, from the size the header
        /// declares, the buffer the payload lands in. Returns -1 when the header does not lie wholly
        /// before <paramref name="length"/>.
        /// <para>
        /// With <paramref name="adopt"/>, a large plain stream frame whose whole payload is already
        /// within <paramref name="length"/> keeps it where it is: Data becomes <paramref name="data"/>
        /// and <see cref="DataOffset"/> points at the first payload byte. Otherwise the buffer is
        /// rented.
        /// </para>
        /// </summary>
        internal int ParseHeader(byte[] data, int offset, int length, bool adopt = false)
        {
            // 2B of required fields.
            if (length - offset < 2)
                return -1;

            // Kept so the return value is the number of bytes the header took.
            int headerOffset = offset;

            byte one = data[offset++];
            byte two = data[offset++];

            IsMultiPackage = (one & (byte)MessageHeaderFlags.MultiPackage) != 0;
            IsStream = (one & (byte)MessageHeaderFlags.Stream) != 0;
            IsSystemMessage = (one & (byte)MessageHeaderFlags.SystemMessage) != 0;
            HasClientRoundTripId = (one & (byte)MessageHeaderFlags.HasClientRoundTripId) != 0;
            HasServerRoundTripId = (one & (byte)MessageHeaderFlags.HasServerRoundTripId) != 0;
            HasData = (one & (byte)MessageHeaderFlags.HasData) != 0;

            IsFirstMessage = (one & (byte)MessageHeaderFlags.FirstPackage) != 0;
            IsLastMessage = (one & (byte)MessageHeaderFlags.LastMessage) != 0;
            IsCompressed = (two & (byte)MessageTransportFlags.IsCompressed) != 0;
            IsEncrypted = (two & (byte)MessageTransportFlags.IsEncrypted) != 0;
            DoConfirmMessage = (two & (byte)MessageTransportFlags.DoConfirm) != 0;
            DoConfirmChecksum = (two & (byte)MessageTransportFlags.ConfirmWithChecksum) != 0;

            // A single-package frame counts as first, so it always carries CommandId and
            // ServiceId.
            IsFirstMessage = ((!IsMultiPackage) || IsFirstMessage);

            // 1. sizes
            _headerSize = 2;

            // 1.1----------------
            _headerSize +=  4; // MessageId

            // 2----------------
            if (IsMultiPackage)
            {
                // Worked sizes: a single-package frame with data and no roundtrip ids has
                // 2+4+4+2+4 = 16 header bytes; a first multi-package frame with data has
                // 2+4+4+8+4+2+4 = 28; each roundtrip id adds 4.
                _headerSize += 4; // PackageNr
                _headerSize += IsFirstMessage ? 8 : 0; // Total Data Size
            }

            // 4----------------
            if (IsFirstMessage)
            {
                _headerSize += 4; // CommandId
                _headerSize += 2; // ServiceId
                _headerSize += HasClientRoundTripId ? 4 : 0; // Client RoundTrip ID
                _headerSize += HasServerRoundTripId ? 4 : 0; // Server RoundTrip ID
            }

            // 5----------------
            _headerSize += HasData ? 4 : 0; // Data Size

            // The whole header must be in the record before any more of it is read.
            if (offset + _headerSize - 2 > length)
                return -1;

            // 1.1----------------
            MessageId = BitConverter.ToUInt32(data, offset);
            offset += 4;

            // 2----------------
            if (IsMultiPackage)
            {
                PackageNr = BitConverter.ToUInt32(data, offset);
                offset += 4;
                if (IsFirstMessage)
                {
                    TotalDataSize = BitConverter.ToUInt64(data, offset);
                    offset += 8;
                }
            }

            // 4----------------
            if (IsFirstMessage)
            {
                CommandId = BitConverter.ToUInt32(data, offset);
                offset += 4;
                ServiceId = BitConverter.ToUInt16(data, offset);
                offset += 2;
                if (HasClientRoundTripId)
                {
                    ClientRoundtripId = BitConverter.ToUInt32(data, offset);
                    offset += 4;
                }

                if (HasServerRoundTripId)
                {
                    ServerRoundtripId = BitConverter.ToUInt32(data, offset);
                    offset += 4;
                }
            }

            // 5----------------
            if (HasData)
            {
                // All fields are read with BitConverter, so in the machine's byte order. A size
                // above MaxDataSize throws here and stops the parse.
                DataSize = BitConverter.ToUInt32(data, offset);
                if (DataSize > MaxDataSize)
                {
                    throw new Exception($"ParseMessage.ParseHeader: Message data size ({DataSize} bytes) is bigger than expected. Data input is considered corrupt.");
                }

                // Only a plain stream frame (not encrypted, compressed or checksum-confirmed) of
                // at least FramePool.MinLength bytes gets a rented or adopted buffer; any other
                // payload gets a fresh array of exactly DataSize bytes.
                if (IsStream && !IsEncrypted && !IsCompressed && !DoConfirmChecksum &&
                    DataSize >= FramePool.MinLength)
                {
                    // Adopting needs the whole payload already in the record after the 4-byte size
                    // field: with the size field at offset 20 and length 1100, a DataSize up to
                    // 1076 is adopted and DataOffset becomes 24.
                    if (adopt && length - (offset + 4) >= (long)DataSize)
                    {
                        Data = data;
                        DataOffset = offset + 4;
                        _adopted = true;
                    }
                    else
                        Data = FramePool.Rent((int)DataSize.Value);
                    // Adopted and rented buffers are both marked pooled.
                    DataIsPooled = true;
                }
                else
                    Data = new byte[(int)DataSize.Value];
                // The size field is stepped over only now, after DataOffset above was taken from
                // its position.
                offset += 4;
            }

            // Padding fills the frame up to the next multiple of BlockSize: with BlockSize 16, a
            // 16-byte header and 10 data bytes, 26 % 16 = 10, so 6 bytes of padding.
            _paddingSize = (int)(BlockSize - ((_headerSize + (HasData ? DataSize.Value : 0)) % BlockSize));

            // A frame already ending on a block boundary gives BlockSize here, e.g. 16 + 16 bytes
            // with BlockSize 16, and takes no padding.
            if (_paddingSize == BlockSize)
            {
                _paddingSize = 0;
            }

            // Equals _headerSize, since offset advanced over every field counted above.
            return offset - headerOffset;
        }

        internal int AddData(byte[] data, int offset)
        {
            return AddData(data, offset, data.Length);
        }

        /// <summary>
        /// Takes at most the payload still missing, so bytes beyond it stay for the padding and
        /// later frames. Returns the count taken, or 0 when there is no payload.
        /// </summary>
        internal int AddData(byte[] data, int offset, int length)
        {
            if (HasData == false)
                return 0;

            var amountToRead = (int)Math.Min(DataSize.Value - _dataFilled, length - offset);

            // An adopted payload already sits in Data, so only the count moves.
            if (_adopted)
            {
                _dataFilled += (uint)amountToRead;
                return amountToRead;
            }

            // Writes at _dataFilled, so repeated calls fill Data in order.
            Buffer.BlockCopy(data, offset, Data, (int)_dataFilled, amountToRead);
            _dataFilled += (uint)amountToRead;

            return amountToRead;
        }

        internal int ReadPadding(byte[] data, int offset)
        {
            return ReadPadding(data, offset, data.Length);
        }

        /// <summary>
        /// Each padding byte must equal its position in the padding, counted across calls: a 6-byte
        /// padding read as 4 then 2 bytes expects 0,1,2,3 then 4,5. Any other byte throws.
        /// </summary>
        internal int ReadPadding(byte[] data, int offset, int length)
        {
            var amountToRead = Math.Min(_paddingSize - _paddingBytesRead, length-offset);
            
            for (var i = 0; i < amountToRead; i++)
            {
                if (data[i + offset] != (byte)(i + _paddingBytesRead))
                {
                    throw new Exception("Padding is not in the expected format");
                }
            }

            _paddingBytesRead += amountToRead;

            return amountToRead;
        }

        /// <summary>
        /// Builds the wire bytes from the current field values through
        /// FramedMessageParser.CreateDatagram.
        /// </summary>
        public byte[] GetData()
        {
            // A payload kept part way into its buffer is copied out so only the payload is framed.
            return FramedMessageParser.CreateDatagram(IsMultiPackage, IsStream, IsSystemMessage,
                HasClientRoundTripId, HasServerRoundTripId, HasData, IsLastMessage, IsCompressed,
                IsEncrypted, DoConfirmMessage, DoConfirmChecksum, CommandId, ServiceId, MessageId,
                PackageNr, ClientRoundtripId, ServerRoundtripId, TotalDataSize, DataSize,
                DataOffset == 0 ? Data : Payload.ToArray(), BlockSize);
        }

        /// <summary>
        /// Shares Data with this message rather than copying it. ServiceId and DataOffset are set
        /// after construction because the constructor takes neither.
        /// </summary>
        public Message Clone()
        {
            return new Message(IsMultiPackage, IsStream, IsSystemMessage, HasClientRoundTripId,
                HasServerRoundTripId, HasData, IsLastMessage, IsCompressed, IsEncrypted, IsFirstMessage,
                DoConfirmMessage, DoConfirmChecksum, CommandId, MessageId,
                PackageNr, ClientRoundtripId, ServerRoundtripId, TotalDataSize, DataSize, Data, BlockSize) {
                ServiceId = ServiceId, DataOffset = DataOffset };
        }
    }
}
