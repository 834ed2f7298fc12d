using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using belmetro.core.Common;
using belmetro.core.Common.Udp;
using belmetro.core.Utils;
using belmetro.core.Utils.Compression;
using belmetro.core.Utils.Crypto;

namespace belmetro.core.tests;

/// <summary>The rules the session rests on: password hashes, the compressed and encrypted message layers, frames and the UDP flow's acks.</summary>
public sealed class CoreRulesTests
{
    [Fact]
    public void PasswordHasher_verifies_the_password_and_refuses_another()
    {
        var hash = PasswordHasher.HashPassword("s3cret", iterations: 1000);

        Assert.True(PasswordHasher.VerifyHashedPassword(hash, "s3cret"));
        Assert.False(PasswordHasher.VerifyHashedPassword(hash, "s3cret "));
        // Fewer iterations than the current cost ask for a rehash.
        Assert.True(PasswordHasher.NeedsRehash(hash));
    }

    /// <summary>Incompressible data larger than the 100 KiB output window keeps its tail.</summary>
    [Fact]
    public void Incompressible_data_round_trips_through_compression()
    {
        var data = new byte[768_000 * 2 + 123];
        new Random(3).NextBytes(data);
        var compressor = new CompressionBuffer();
        var compressed = new MemoryStream();
        for (int offset = 0; offset < data.Length; offset += 768_000)
        {
            int count = Math.Min(768_000, data.Length - offset);
            compressor.AddData(data[offset..(offset + count)], offset + count == data.Length);
            compressed.Write(compressor.GetData());
        }

        var decompressor = new DecompressionBuffer();
        decompressor.AddData(compressed.ToArray(), true);

        Assert.Equal(data, decompressor.GetData());
    }

    /// <summary>Encryption in batches opens in batches of other sizes; a wrong key does not open.</summary>
    [Fact]
    public void Encrypted_batches_open_with_the_key_only()
    {
        var data = new byte[10_000];
        new Random(5).NextBytes(data);
        var encryption = new EncryptionBuffer("key", AutoSaltSizes.Salt32, SymmetricCryptoAlgorithm.AES_256_CBC, PaddingMode.PKCS7);
        encryption.AddData(data[..3_001], false);
        var sealedBytes = new MemoryStream();
        sealedBytes.Write(encryption.GetData());
        encryption.AddData(data[3_001..], true);
        sealedBytes.Write(encryption.GetData());
        byte[] ciphertext = sealedBytes.ToArray();

        var decryption = new DecryptionBuffer("key", AutoSaltSizes.Salt32, SymmetricCryptoAlgorithm.AES_256_CBC, PaddingMode.PKCS7);
        var opened = new MemoryStream();
        for (int offset = 0; offset < ciphertext.Length; offset += 777)
        {
            int count = Math.Min(777, ciphertext.Length - offset);
            decryption.AddData(ciphertext[offset..(offset + count)], offset + count == ciphertext.Length);
            opened.Write(decryption.GetData());
        }
        Assert.Equal(data, opened.ToArray());

        var wrong = new DecryptionBuffer("other", AutoSaltSizes.Salt32, SymmetricCryptoAlgorithm.AES_256_CBC, PaddingMode.PKCS7);
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => wrong.AddData(ciphertext, true));
    }

    /// <summary>A frame built from in-memory data knows the padding it was given.</summary>
    [Fact]
    public void Frame_padding_is_what_the_frame_carries()
    {
        using var creator = new FramedMessageCreator(new byte[100], 9, null, null, false, false, false, false, false, false, null!, 16);
        CreatedMessage created = creator.GetFirstFramedMessage();
        Message msg = created.Msg;

        int unpadded = FramedMessageParser.FrameLength(msg.IsMultiPackage, msg.HasClientRoundTripId, msg.HasServerRoundTripId,
            msg.HasData, msg.PackageNr, msg.DataSize, 1, out _);
        Assert.NotEqual(0, unpadded % 16);
        Assert.Equal(created.MessageData.Length, unpadded + msg.Padding.Length);
    }

    /// <summary>
    /// Bytes added in the first millisecond of a second count at once: the speed limit measures
    /// with them, or frames waiting for the new second all go out in that millisecond.
    /// </summary>
    [Fact]
    public void Bandwidth_counts_bytes_added_at_the_start_of_a_second()
    {
        var counter = new BandwidthCounter();
        // Into the first 0.2 ms of a second.
        while (DateTime.UtcNow.Ticks % TimeSpan.TicksPerSecond > 2000) { }
        counter.AddByteCount(150_000);

        Assert.InRange(counter.GetBandwith(), 100_000, 150_000);
    }

    /// <summary>A gap of more than 32 segments gives the fullest ack, 287 bytes, which must still go out.</summary>
    [Fact]
    public void Udp_flow_acks_a_deep_gap()
    {
        using var peer = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        peer.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        peer.ReceiveTimeout = 200;
        var flowSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        flowSocket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        const uint id = 4242;
        using var flow = UdpFlow.Accepted(flowSocket, id, peer.LocalEndPoint!);

        var packet = new byte[1500];
        // Segment 0, then 50 to 59: 1 to 49 are missing.
        foreach (long sequence in new long[] { 0 }.Concat(Enumerable.Range(50, 10).Select(s => (long)s)))
        {
            int length = UdpWire.WriteData(packet, id, sequence, new byte[] { 1 });
            peer.SendTo(packet.AsSpan(0, length), flowSocket.LocalEndPoint!);
        }

        var deadline = DateTime.UtcNow.AddSeconds(5);
        int missing = 0;
        while (missing < UdpWire.MaxMissingPerAck && DateTime.UtcNow < deadline)
        {
            int received;
            try { received = peer.Receive(packet); }
            catch (SocketException) { continue; }
            if (UdpWire.ReadHeader(packet.AsSpan(0, received), out var type, out _) && type == UdpPacketType.Ack && received >= 31)
                missing = BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(29, 2));
        }
        Assert.Equal(UdpWire.MaxMissingPerAck, missing);
    }

    /// <summary>A Fin that overtakes an earlier datagram ends the stream only after that datagram has filled the gap.</summary>
    [Fact]
    public async Task Udp_flow_reads_what_fills_a_gap_before_the_end()
    {
        using var peer = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        peer.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        var flowSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        flowSocket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        const uint id = 4343;
        using var flow = UdpFlow.Accepted(flowSocket, id, peer.LocalEndPoint!);
        var packet = new byte[1500];
        void Send(int length) => peer.SendTo(packet.AsSpan(0, length), flowSocket.LocalEndPoint!);

        // Segment 1 and the Fin arrive; segment 0 comes later.
        Send(UdpWire.WriteData(packet, id, 1, new byte[] { 2 }));
        Send(UdpWire.WriteHeader(packet, UdpPacketType.Fin, id));
        await Task.Delay(200);
        var buffer = new byte[16];
        var first = Task.Run(() => flow.Receive(buffer));
        await Task.Delay(200);
        Send(UdpWire.WriteData(packet, id, 0, new byte[] { 1 }));

        Assert.Equal((1, (byte)1), (await first, buffer[0]));
        Assert.Equal((1, (byte)2), (flow.Receive(buffer), buffer[0]));
        Assert.Equal(0, flow.Receive(buffer));
    }
}
