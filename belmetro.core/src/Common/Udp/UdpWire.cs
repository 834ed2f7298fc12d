/*
 * Encodes and decodes the proxy channel's UDP datagrams by hand, reading and writing spans
 * supplied by the caller. WriteHeader and ReadHeader handle the common type-and-id prefix. Data
 * datagrams add a sequence number and a length-prefixed payload. Ack datagrams add cumulative and
 * verified sequences, a held time in microseconds, a window and a capped list of missing
 * sequences. Writers assume the buffer is large enough and return the number of bytes written.
 * Readers return false on short or inconsistent input.
 */
using System;
using System.Buffers.Binary;

namespace belmetro.core.Common.Udp
{
    /// <summary>
    /// On-the-wire layout of the proxy UDP channel. Little-endian and hand-rolled rather than protobuf.
    ///
    /// Every datagram begins with (PacketType:1)(ConnectionId:4). ConnectionId is the 32-bit tunnel id,
    /// echoed verbatim.
    /// </summary>
    internal static class UdpWire
    {
        /// <summary>
        /// One type byte plus a 4-byte connection id gives 5 bytes.
        /// </summary>
        public const int HeaderSize = 1 + 4;
        /// <summary>
        /// The header plus an 8-byte sequence and a 2-byte payload length gives 15 bytes.
        /// </summary>
        public const int DataHeaderSize = HeaderSize + 8 + 2;
        /// <summary>
        /// This is the largest payload ReadData accepts, so a full Data datagram is 15 + 1185 =
        /// 1200 bytes.
        /// </summary>
        public const int MaxPayload = 1185;
        /// <summary>Caps one Ack datagram's missing range so a deep gap can't outgrow the PMTU. A gap
        /// longer than this simply fills over a few round trips; RTO retransmits what didn't fit.</summary>
        public const int MaxMissingPerAck = 32;

        public static int WriteHeader(Span<byte> buffer, UdpPacketType type, uint connectionId)
        {
            buffer[0] = (byte)type;
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.Slice(1, 4), connectionId);
            return HeaderSize;
        }

        /// <summary>Reads type and id without deciding whether this connection wanted the datagram.</summary>
        public static bool ReadHeader(ReadOnlySpan<byte> buffer, out UdpPacketType type, out uint connectionId)
        {
            type = 0;
            connectionId = 0;
            if (buffer.Length < HeaderSize)
                return false;
            byte t = buffer[0];
            // Only type bytes 1 through 6 are accepted; 0 and anything above 6 are rejected before
            // the enum cast.
            if (t < 1 || t > 6)
                return false;
            type = (UdpPacketType)t;
            connectionId = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(1, 4));
            return true;
        }

        public static int WriteData(Span<byte> buffer, uint connectionId, long sequence, ReadOnlySpan<byte> payload)
        {
            int offset = WriteHeader(buffer, UdpPacketType.Data, connectionId);
            BinaryPrimitives.WriteInt64LittleEndian(buffer.Slice(offset, 8), sequence);
            offset += 8;
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.Slice(offset, 2), (ushort)payload.Length);
            offset += 2;
            payload.CopyTo(buffer.Slice(offset));
            return offset + payload.Length;
        }

        /// <summary>
        /// Skips the header without checking its type, so it relies on ReadHeader having already
        /// identified a Data datagram. The returned payload is a slice of the input, so it is valid
        /// only as long as that buffer is.
        /// </summary>
        public static bool ReadData(ReadOnlySpan<byte> buffer, out long sequence, out ReadOnlySpan<byte> payload)
        {
            sequence = 0;
            payload = default;
            if (buffer.Length < DataHeaderSize)
                return false;
            sequence = BinaryPrimitives.ReadInt64LittleEndian(buffer.Slice(HeaderSize, 8));
            int length = BinaryPrimitives.ReadUInt16LittleEndian(buffer.Slice(HeaderSize + 8, 2));
            // A length that overruns the datagram is corrupt, not truncated: the kernel
            // never splits a datagram, so there is no legitimate reason for it to disagree.
            if (length > MaxPayload || DataHeaderSize + length > buffer.Length)
                return false;
            payload = buffer.Slice(DataHeaderSize, length);
            return true;
        }

        /// <returns>Bytes written.</returns>
        public static int WriteAck(Span<byte> buffer, uint connectionId,
                                   long cumulative, long verified, uint heldMicros, int window,
                                   ReadOnlySpan<long> missing)
        {
            int offset = WriteHeader(buffer, UdpPacketType.Ack, connectionId);
            BinaryPrimitives.WriteInt64LittleEndian(buffer.Slice(offset, 8), cumulative);
            offset += 8;
            BinaryPrimitives.WriteInt64LittleEndian(buffer.Slice(offset, 8), verified);
            offset += 8;
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.Slice(offset, 4), heldMicros);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(buffer.Slice(offset, 4), window);
            offset += 4;
            // Only the first 32 missing sequences are written, and the count field holds that
            // truncated number, so the datagram stays self-consistent. The largest Ack is 31 + 32
            // × 8 = 287 bytes.
            int count = Math.Min(missing.Length, MaxMissingPerAck);
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.Slice(offset, 2), (ushort)count);
            offset += 2;
            for (int i = 0; i < count; i++)
            {
                BinaryPrimitives.WriteInt64LittleEndian(buffer.Slice(offset, 8), missing[i]);
                offset += 8;
            }
            return offset;
        }

        public static bool ReadAck(ReadOnlySpan<byte> buffer, out long cumulative, out long verified,
                                   out uint heldMicros, out int window, long[] missing, out int missingCount)
        {
            cumulative = 0;
            verified = 0;
            heldMicros = 0;
            window = 0;
            missingCount = 0;
            // The fixed part is 31 bytes and mirrors the WriteAck order: cumulative at offset 5,
            // verified at 13, heldMicros at 21, window at 25 and count at 29.
            const int FixedPart = HeaderSize + 8 + 8 + 4 + 4 + 2;
            if (buffer.Length < FixedPart)
                return false;
            cumulative = BinaryPrimitives.ReadInt64LittleEndian(buffer.Slice(HeaderSize, 8));
            verified = BinaryPrimitives.ReadInt64LittleEndian(buffer.Slice(HeaderSize + 8, 8));
            heldMicros = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(HeaderSize + 16, 4));
            window = BinaryPrimitives.ReadInt32LittleEndian(buffer.Slice(HeaderSize + 20, 4));
            int count = BinaryPrimitives.ReadUInt16LittleEndian(buffer.Slice(HeaderSize + 24, 2));
            // Rejects a count above the cap, one above the caller's array length, or one the
            // datagram is too short to hold; for example, count 3 needs at least 31 + 24 = 55
            // bytes. When false is returned here, the fixed fields have already been filled while
            // missingCount stays 0.
            if (count > MaxMissingPerAck || count > missing.Length || buffer.Length < FixedPart + count * 8)
                return false;
            for (int i = 0; i < count; i++)
                missing[i] = BinaryPrimitives.ReadInt64LittleEndian(buffer.Slice(FixedPart + i * 8, 8));
            missingCount = count;
            return true;
        }
    }
}
