/*
 * Protobuf contract reporting the server's protocol range, ServerProtocolMin to ServerProtocolMax,
 * with an optional reason text.
 */
using ProtoBuf;

namespace belmetro.core.CommunicationObjects;

[ProtoContract]
internal class VersionRejectedObject
{
    [ProtoMember(1)]
    public uint ServerProtocolMin { get; set; }

    [ProtoMember(2)]
    public uint ServerProtocolMax { get; set; }

    [ProtoMember(3)]
    public string? Reason { get; set; }
}
