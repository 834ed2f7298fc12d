/*
 * Protobuf contract used in TunnelInitObject.Services; MinVersion and MaxVersion bound the
 * versions offered for ServiceId.
 */
using ProtoBuf;

namespace belmetro.core.CommunicationObjects;

/// <summary>One versioned service a peer offers.</summary>
[ProtoContract]
internal class ServiceOffer
{
    [ProtoMember(1)]
    public uint ServiceId { get; set; }

    [ProtoMember(2)]
    public uint MinVersion { get; set; }

    [ProtoMember(3)]
    public uint MaxVersion { get; set; }
}
