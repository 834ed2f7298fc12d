using System;
using System.Diagnostics.CodeAnalysis;

namespace belmetro.core.Utils.Crypto;

/// <summary>
/// A keyed message layer over a stream of bytes, sealed and opened in order.
///
/// One buffer seals outgoing data and the other opens incoming data; each is created on first use
/// and used in one direction only.
/// </summary>
internal sealed class StreamTunnel : ITunnelCipher, IDisposable
{
    private readonly byte[] _key;
    private readonly SymmetricCryptoAlgorithm _algorithm;
    private EncryptionBuffer? _sealing;
    private DecryptionBuffer? _opening;

    public StreamTunnel(byte[] key, SymmetricCryptoAlgorithm algorithm)
    {
        _key = key;
        _algorithm = algorithm;
    }

    public byte[] Seal(byte[] plaintext)
    {
        // Sealing and opening keep separate buffers, so the state of one direction never affects
        // the other.
        _sealing ??= new EncryptionBuffer(_key, AutoSaltSizes.Salt32, _algorithm, PaddingMode.None);
        _sealing.AddData(plaintext, false);
        return _sealing.GetData();
    }

    public void Add(byte[] data)
    {
        _opening ??= new DecryptionBuffer(_key, AutoSaltSizes.Salt32, _algorithm, PaddingMode.None);
        _opening.AddData(data, false);
    }

    /// <summary>
    /// Returns false when nothing has been added yet or when the added bytes do not yet open into
    /// any data.
    /// </summary>
    public bool TryOpen([NotNullWhen(true)] out byte[]? plaintext)
    {
        plaintext = null;
        if (_opening == null)
            return false;

        byte[] data = _opening.GetData();
        if (data == null || data.Length == 0)
            return false;

        plaintext = data;
        return true;
    }

    /// <summary>
    /// The buffers and key are left as they are; nothing here releases them.
    /// </summary>
    public void Dispose()
    {
    }
}
