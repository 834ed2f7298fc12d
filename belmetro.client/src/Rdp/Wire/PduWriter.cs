using System.Buffers.Binary;

namespace belmetro.client.Rdp.Wire;

/// <summary>
/// Writes one of the session's PDUs into a buffer, in the fixed-width little-endian
/// order most of what the protocol sends is written in.
/// </summary>
/// <remarks>
/// <para>
/// A PDU is built whole and then sent whole.
/// </para>
/// </remarks>
sealed class PduWriter
{
    private byte[] _buffer;
    private int _length;

    public PduWriter(int capacity = 256)
    {
        _buffer = new byte[capacity];
    }

    /// <summary>How much has been written so far</summary>
    public int Length => _length;

    private Span<byte> Grow(int count)
    {
        if (_length + count > _buffer.Length)
        {
            // Doubling keeps repeated small writes from resizing on each one; a large write grows
            // to fit exactly.
            Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _length + count));
        }

        var span = _buffer.AsSpan(_length, count);

        _length += count;

        return span;
    }

    /// <summary>An 8-bit value</summary>
    public PduWriter U8(int value)
    {
        Grow(1)[0] = (byte)value;

        return this;
    }

    /// <summary>A little-endian 16-bit value</summary>
    public PduWriter U16(int value)
    {
        // Values are cast to 16 bits, so anything above 65535 keeps only its low bits.
        BinaryPrimitives.WriteUInt16LittleEndian(Grow(2), (ushort)value);

        return this;
    }

    /// <summary>A little-endian 32-bit value</summary>
    public PduWriter U32(uint value)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(Grow(4), value);

        return this;
    }

    /// <summary>A little-endian signed 32-bit value, for the monitor bounds the block is measured in</summary>
    public PduWriter I32(int value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(Grow(4), value);

        return this;
    }

    /// <summary>
    /// A big-endian 16-bit value, as MCS and PER lengths write theirs.
    /// </summary>
    public PduWriter U16BE(int value)
    {
        BinaryPrimitives.WriteUInt16BigEndian(Grow(2), (ushort)value);

        return this;
    }

    /// <summary>A run of bytes as given</summary>
    public PduWriter Bytes(ReadOnlySpan<byte> bytes)
    {
        bytes.CopyTo(Grow(bytes.Length));

        return this;
    }

    /// <summary>Padding or a reserved run</summary>
    public PduWriter Zeros(int count)
    {
        Grow(count).Clear();

        return this;
    }

    /// <summary>
    /// A Unicode text field the fixed size the protocol has always used for it: as much
    /// of the text as fits, then zeros out to the width that is there.
    /// </summary>
    public PduWriter Utf16Fixed(string text, int bytes)
    {
        var span = Grow(bytes);

        span.Clear();

        var written = System.Text.Encoding.Unicode.GetBytes(text);

        // Two bytes are always left zero, so the text is cut to leave a terminator; a 32-byte
        // field holds 15 characters.
        written.AsSpan(0, Math.Min(written.Length, bytes - 2)).CopyTo(span);

        return this;
    }

    /// <summary>
    /// A field that is only known once the body behind it exists: written as zeros and
    /// filled in afterwards by <see cref="PatchU16(int, int)"/>.
    /// </summary>
    public int Reserve(int count)
    {
        var at = _length;

        Zeros(count);

        return at;
    }

    /// <summary>Fills a reserved 8-bit field in afterwards</summary>
    public void PatchU8(int at, int value)
    {
        _buffer[at] = (byte)value;
    }

    /// <summary>Fills a reserved little-endian 16-bit field in afterwards</summary>
    public void PatchU16(int at, int value)
    {
        // No bounds are checked against the written length, so patching must land inside what has
        // already been written.
        BinaryPrimitives.WriteUInt16LittleEndian(_buffer.AsSpan(at), (ushort)value);
    }

    /// <summary>Fills a reserved big-endian 16-bit field in afterwards</summary>
    public void PatchU16BE(int at, int value)
    {
        BinaryPrimitives.WriteUInt16BigEndian(_buffer.AsSpan(at), (ushort)value);
    }

    /// <summary>What has been written, without copying it</summary>
    public ReadOnlySpan<byte> Written => _buffer.AsSpan(0, _length);

    public byte[] ToArray() => _buffer.AsSpan(0, _length).ToArray();
}
