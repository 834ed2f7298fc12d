/*
 * Protobuf contract a client sends to open or join a tunnel, with an RSA public key, optional
 * session id and nonce, a protocol range and offered services.
 */
using ProtoBuf;

namespace belmetro.core.CommunicationObjects;

[ProtoContract]
internal class TunnelInitObject
{
    public const int ClientNonceLength = 32;

    [ProtoMember(1)]
    public string PublicRsaKey { get; set; } = null!;

    [ProtoMember(2)]
    public string? SessionId { get; set; }

    [ProtoMember(3)]
    public bool Join { get; set; }

    [ProtoMember(4)]
    public byte[]? ClientNonce { get; set; }

    // Version range this client speaks.
    [ProtoMember(5)]
    public uint ProtocolMin { get; set; }

    [ProtoMember(6)]
    public uint ProtocolMax { get; set; }

    // Offered services.
    [ProtoMember(7)]
    public List<ServiceOffer> Services { get; set; } = [];
}
