using System.Buffers.Binary;

namespace belmetro.client.Rdp.Wire;

/// <summary>Reads PDUs from the server: TPKT-framed slow-path ones and
/// fast-path ones.</summary>
internal sealed class FrameReader
{
    /// <summary>
    /// The caller reads returned payloads straight out of this buffer, so a PDU larger than 64 KiB
    /// can never be held whole.
    /// </summary>
    private readonly Stream _stream;
    private readonly byte[] _buffer = new byte[64 * 1024];
    private int _start;
    private int _end;

    public FrameReader(Stream stream) => _stream = stream;

    /// <summary>Bytes taken off the connection so far.</summary>
    public long Total { get; private set; }

    private async ValueTask EnsureAsync(int count, CancellationToken cancellationToken)
    {
        // Already buffered: nothing is read, and the unread bytes stay where they are, which keeps
        // earlier payloads intact too.
        if (_end - _start >= count)
        {
            return;
        }
        // Slide what's left to the front, so the buffer never refuses a PDU
        // because it is wedged too far to the end.
        if (_start > 0)
        {
            // Moving the bytes invalidates any payload handed out before, which is why a frame
            // lasts only until the next read.
            Buffer.BlockCopy(_buffer, _start, _buffer, 0, _end - _start);
            _end -= _start;
            _start = 0;
        }
        // A PDU longer than the buffer leaves no room to read into, so the read returns zero and
        // this ends as end of stream.
        while (_end < count)
        {
            int read = await _stream.ReadAsync(_buffer.AsMemory(_end), cancellationToken)
                .ConfigureAwait(false);
            if (read == 0)
            {
                throw new EndOfStreamException();
            }
            _end += read;
            Total += read;
        }
    }

    /// <summary>Read one PDU.  The bytes returned are valid only until the
    /// next call.</summary>
    public async ValueTask<Frame> ReadAsync(CancellationToken cancellationToken)
    {
        // Two bytes are enough to tell the framing apart and to hold a one-byte fast-path length.
        await EnsureAsync(2, cancellationToken).ConfigureAwait(false);
        byte first = _buffer[_start];

        int length;
        int header;
        // TPKT's version byte is 3; its low two bits are nonzero, so it is never mistaken for
        // fast-path action 0.
        if (first == 0x03)
        {
            await EnsureAsync(4, cancellationToken).ConfigureAwait(false);
            // The TPKT length counts its own four-byte header.
            length = BinaryPrimitives.ReadUInt16BigEndian(_buffer.AsSpan(_start + 2));
            header = 4;
            // Seven is the four TPKT bytes plus the shortest X.224 header this reader passes
            // upward.
            if (length < 7)
            {
                throw new RdpException($"The server sent a TPKT of {length} bytes, less than one can be");
            }
        }
        else if ((first & 0x03) == 0)
        {
            // Action 0: a fast-path output PDU.
            int b1 = _buffer[_start + 1];
            // The top bit marks the 15-bit length form: 0x81 0x2C gives (0x01 << 8) | 0x2C = 300.
            if ((b1 & 0x80) != 0)
            {
                await EnsureAsync(3, cancellationToken).ConfigureAwait(false);
                length = ((b1 & 0x7F) << 8) | _buffer[_start + 2];
                header = 3;
            }
            else
            {
                length = b1;
                header = 2;
            }
            // A length no larger than the header would give an empty or negative payload.
            if (length <= header)
            {
                throw new RdpException($"The server sent a fast-path PDU of {length} bytes, less than one can be");
            }
        }
        else
        {
            throw new RdpException(
                $"The server sent something that is not RDP (a PDU starting 0x{first:X2})");
        }

        await EnsureAsync(length, cancellationToken).ConfigureAwait(false);
        ReadOnlyMemory<byte> payload = new(_buffer, _start + header, length - header);
        // Consumed before returning, so the next call starts at the following PDU.
        _start += length;
        return new Frame(first != 0x03, payload);
    }

    /// <summary>Whether no bytes are buffered beyond the last PDU read.</summary>
    public bool IsEmpty => _start == _end;
}
