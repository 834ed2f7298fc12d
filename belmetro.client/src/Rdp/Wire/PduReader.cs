using System.Buffers.Binary;

namespace belmetro.client.Rdp.Wire;

/// <summary>
/// Reads one of the session's PDUs, in the fixed-width little-endian order most of what
/// the protocol sends is written in.
/// </summary>
/// <remarks>
/// <para>
/// Reads past the end fail rather than padding with zeros.
/// </para>
/// </remarks>
ref struct PduReader
{
    private readonly ReadOnlySpan<byte> _data;
    private readonly string _what;
    private int _at;

    public PduReader(ReadOnlySpan<byte> data, string what)
    {
        _data = data;
        _what = what;
    }

    /// <summary>How far in the reader has got</summary>
    public readonly int Position => _at;

    /// <summary>What is still to be read</summary>
    public readonly int Remaining => _data.Length - _at;

    /// <summary>What there is to read altogether</summary>
    public readonly int Length => _data.Length;

    /// <summary>Whatever has not been read yet</summary>
    public readonly ReadOnlySpan<byte> Rest => _data[_at..];

    private ReadOnlySpan<byte> Take(int count)
    {
        // A negative count is refused as well, so a bad length from the server cannot move the
        // position backwards.
        if (count < 0 || count > _data.Length - _at)
        {
            throw Short();
        }

        var span = _data.Slice(_at, count);

        _at += count;

        return span;
    }

    /// <summary>The same refusal the other reads make, for a shape they do not catch</summary>
    public readonly RdpException Short() => new("The server sent " + _what + " that ends before it should");

    public byte U8() => Take(1)[0];

    public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));

    public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));

    /// <summary>A big-endian 16-bit value, which is how MCS and GCC write theirs</summary>
    public ushort U16BE() => BinaryPrimitives.ReadUInt16BigEndian(Take(2));

    /// <summary>
    /// The span is a view into the data being read, not a copy.
    /// </summary>
    public ReadOnlySpan<byte> Bytes(int count) => Take(count);

    public void Skip(int count) => Take(count);

    /// <summary>A reader of its own over the next <paramref name="count"/> bytes</summary>
    public PduReader Sub(int count, string what) => new(Take(count), what);
}
