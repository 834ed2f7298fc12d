using System.Buffers.Binary;
using System.Formats.Asn1;
using belmetro.client.Rdp.Session;

namespace belmetro.client.Rdp.Wire;

/// <summary>
/// The container the session's own data rides in before the session has started.
/// </summary>
/// <remarks>
/// <para>
/// The client asks for what it will do, with the run of fixed width fields the
/// protocol has always used; the server answers with what it will, in the same
/// terms. Everything else the two agree on afterwards travels inside the session,
/// where there is room to say anything.
/// </para>
/// </remarks>
static class Gcc
{
    public const ushort CsCore = 0xC001;
    public const ushort CsSecurity = 0xC002;
    public const ushort CsNet = 0xC003;
    public const ushort CsCluster = 0xC004;

    public const ushort ScCore = 0x0C01;
    public const ushort ScSecurity = 0x0C02;
    public const ushort ScNet = 0x0C03;
    public const ushort ScMcsMsgChannel = 0x0C04;

    private const ushort EarlyCapabilities = 0x0023;

    /// <summary>The conference create request that carries the client's data</summary>
    /// <param name="clientData">What <see cref="ClientData"/> wrote</param>
    public static byte[] ConferenceCreateRequest(ReadOnlySpan<byte> clientData)
    {
        // The 32 spare bytes cover the fixed header and the PER length, so the buffer rarely
        // grows.
        var gcc = new PduWriter(clientData.Length + 32);

        gcc.U8(0x00)
           .U8(0x08)
           .U8(0x00)
           .U8(0x10)
           .U8(0x00)
           .U8(0x01)
           .U8(0xC0)
           .U8(0x00);
        gcc.Bytes("Duca"u8);

        // The client data is limited to 0x3FFF bytes by the PER length; larger data throws here.
        Per.WriteLength(gcc, clientData.Length);
        gcc.Bytes(clientData);

        var wrapped = new PduWriter(gcc.Length + 16);

        wrapped.Bytes(T124);
        // The outer length counts everything in the GCC body, which is why it is built whole
        // before wrapping.
        Per.WriteLength(wrapped, gcc.Length);
        wrapped.Bytes(gcc.Written);

        return wrapped.ToArray();
    }

    /// <summary>The client's core, security, network and cluster data, in that order</summary>
    /// <param name="channels">The virtual channels asked for and their option bits</param>
    /// <param name="monitors">
    /// The displays to span. With one or none, no monitor block is written.
    /// </param>
    public static byte[] ClientData(
        int width,
        int height,
        string clientName,
        uint keyboardLayout,
        uint selectedProtocol,
        IReadOnlyList<(string name, uint options)> channels,
        IReadOnlyList<MonitorDef>? monitors = null)
    {
        var writer = new PduWriter(512);

        // Core: the version, the screen and the keyboard.
        var core = writer.Length;

        writer.U16(CsCore).U16(0);
        writer.U32(0x00080004);
        // Width and height go out as 16-bit values, so anything above 65535 is cut down to its low
        // bits.
        writer.U16(width).U16(height);
        writer.U16(0xCA01);
        writer.U16(0xAA03);
        writer.U32(keyboardLayout);
        writer.U32(2600);
        // 32 bytes holds at most 15 UTF-16 characters, since the last two bytes stay zero as a
        // terminator.
        writer.Utf16Fixed(clientName, 32);
        writer.U32(Capabilities.KeyboardType);
        writer.U32(Capabilities.KeyboardSubtype);
        writer.U32(Capabilities.KeyboardFunctionKeys);
        writer.Zeros(64);
        writer.U16(0xCA01);
        writer.U16(1);
        writer.U32(0);
        writer.U16(24);
        writer.U16(15);
        writer.U16(EarlyCapabilities);
        writer.Zeros(64);

        writer.U8(6);
        writer.U8(0);
        writer.U32(selectedProtocol);

        // The block length is patched once the block's end is known, so nothing may be written
        // into the core block after this.
        writer.PatchU16(core + 2, writer.Length - core);

        // Security: nothing offered and nothing wanted.
        writer.U16(CsSecurity).U16(12).U32(0).U32(0);

        // Network: the virtual channels the client wants opened.
        if (channels.Count > 0)
        {
            // Each channel entry is 12 bytes, an 8-byte name and 4 option bytes, after an 8-byte
            // header; two channels give 32.
            writer.U16(CsNet).U16(8 + 12 * channels.Count).U32((uint)channels.Count);

            foreach (var (name, options) in channels)
            {
                // Names keep at most 7 ASCII characters so the eighth byte stays zero.
                var label = new byte[8];

                System.Text.Encoding.ASCII.GetBytes(name, 0, Math.Min(name.Length, 7), label, 0);
                writer.Bytes(label).U32(options);
            }
        }

        // Cluster: the redirection flags.
        writer.U16(CsCluster).U16(12)
              .U32(0x0C)
              .U32(0);

        // The monitor block comes last, and only when there is more than one display.
        var block = MonitorData.Block(monitors ?? []);

        if (block.Length > 0)
        {
            writer.Bytes(block);
        }

        return writer.ToArray();
    }

    /// <summary>What the server has to say back: its versions, its channels and its side of the conversation</summary>
    public static ServerData ConferenceCreateResponse(ReadOnlySpan<byte> userData)
    {
        var outer = new PduReader(userData, "the GCC conference response");

        // The length check comes first so a short response is reported as not T.124 rather than as
        // a short read.
        if (outer.Remaining < T124.Length || !outer.Bytes(T124.Length).SequenceEqual(T124))
        {
            throw new RdpException("The server's conference response is not T.124");
        }

        Per.ReadLength(ref outer);

        outer.U8();
        outer.U16BE();
        outer.Skip(outer.U8());

        outer.U8();
        outer.U8();
        outer.U8();

        // The length byte read here is taken as four less than the span the "McDn" key is checked
        // in.
        var keyLength = outer.U8() + 4;

        if (!outer.Bytes(keyLength).StartsWith("McDn"u8))
        {
            throw new RdpException("The server's conference response is not from an RDP server");
        }

        // A declared length larger than what arrived is clamped, so the blocks read only what is
        // there.
        var blocks = Math.Min(Per.ReadLength(ref outer), outer.Remaining);
        var reader = outer.Sub(blocks, "the server's data blocks");
        var data = new ServerData();

        // Fewer than four trailing bytes cannot hold a block header and are left unread.
        while (reader.Remaining >= 4)
        {
            var type = reader.U16();
            var length = reader.U16();

            // The length includes its own four header bytes, so anything under four would make a
            // negative body.
            if (length < 4)
            {
                throw new RdpException("The server sent a data block shorter than its header");
            }

            // Each block gets its own reader, so a short field fails inside it and unknown types
            // are skipped whole.
            var block = reader.Sub(length - 4, "a server data block");

            switch (type)
            {
                case ScCore:
                    data.Version = block.U32();

                    // Older servers send only the version, so the later fields are read only when
                    // present.
                    if (block.Remaining >= 4)
                    {
                        data.RequestedProtocols = block.U32();
                    }

                    if (block.Remaining >= 4)
                    {
                        data.EarlyCapabilityFlags = block.U32();
                    }

                    break;

                case ScSecurity:
                    data.EncryptionMethod = block.U32();
                    data.EncryptionLevel = block.U32();

                    break;

                case ScNet:
                    data.IoChannel = block.U16();

                    var count = block.U16();

                    // Counts above 31 are refused before any array is allocated from them.
                    if (count > 31)
                    {
                        throw new RdpException($"The server gave {count} virtual channels, more than can be asked for");
                    }

                    var channels = new ushort[count];

                    for (var i = 0; i < count; i++)
                    {
                        channels[i] = block.U16();
                    }

                    data.Channels = channels;

                    break;

                case ScMcsMsgChannel:
                    data.MessageChannel = block.U16();

                    break;
            }
        }

        return data;
    }

    /// <summary>The T.124 prefix both conference PDUs open with</summary>
    private static readonly byte[] T124 = [0x00, 0x05, 0x00, 0x14, 0x7C, 0x00, 0x01];
}
