/*
 * Protobuf contract answering TunnelInitObject with the server's public key and session id,
 * separate client send and receive keys and nonces, an authentication flag, an optional join
 * challenge and server identity with signature, one protocol number and the granted services.
 */
using ProtoBuf;

namespace belmetro.core.CommunicationObjects;

[ProtoContract]
internal class TunnelResponseObject
{
    [ProtoMember(1)]
    public string PublicKey { get; set; } = null!;

    [ProtoMember(2)]
    public string SessionId { get; set; } = null!;

    [ProtoMember(3)]
    public byte[] TunnelClientSendKey { get; set; } = null!;

    [ProtoMember(4)]
    public byte[] TunnelClientReceiveKey { get; set; } = null!;

    [ProtoMember(5)]
    public byte[] TunnelClientSendNonce { get; set; } = null!;

    [ProtoMember(6)]
    public byte[] TunnelClientReceiveNonce { get; set; } = null!;

    /// <summary>True when the session requires authentication.</summary>
    [ProtoMember(7)]
    public bool NeedAuthentication { get; set; }

    /// <summary>
    /// Tags 8 to 10 are nullable byte arrays that stay null when absent on the wire.
    /// </summary>
    [ProtoMember(8)]
    public byte[]? JoinChallenge { get; set; }

    [ProtoMember(9)]
    public byte[]? ServerIdentityKey { get; set; }

    [ProtoMember(10)]
    public byte[]? ServerSignature { get; set; }

    [ProtoMember(11)]
    public uint Protocol { get; set; }

    [ProtoMember(12)]
    public List<ServiceGrant> Services { get; set; } = [];
}
