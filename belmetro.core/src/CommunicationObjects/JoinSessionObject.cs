/*
 * Protobuf contract naming an existing session by id, with a byte-array proof.
 */
using ProtoBuf;

namespace belmetro.core.CommunicationObjects;

[ProtoContract]
internal class JoinSessionObject
{
    [ProtoMember(1)]
    public string SessionId { get; set; } = null!;

    [ProtoMember(2)]
    public byte[] Proof { get; set; } = null!;
}
