using System.Buffers.Binary;
using System.Formats.Asn1;

namespace belmetro.client.Rdp.Wire;

/// <summary>
/// What the GCC conference response handed back.
/// </summary>
sealed class ServerData
{
    /// <summary>The protocols the server reports as requested</summary>
    public uint RequestedProtocols { get; set; }

    /// <summary>The server's early capability flags</summary>
    public uint EarlyCapabilityFlags { get; set; }

    /// <summary>The version the server says it speaks</summary>
    public uint Version { get; set; }

    /// <summary>The encryption method the server reports</summary>
    public uint EncryptionMethod { get; set; }

    /// <summary>The encryption level the server reports</summary>
    public uint EncryptionLevel { get; set; }

    /// <summary>The channel the session's own traffic travels on</summary>
    public ushort MessageChannel { get; set; }

    /// <summary>The channel the session expects to read its IO from</summary>
    public ushort IoChannel { get; set; } = Mcs.DefaultIoChannel;

    /// <summary>What the virtual channel blocks came to, in the order they were asked for</summary>
    public ushort[] Channels { get; set; } = [];
}
