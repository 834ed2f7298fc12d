/*
 * Protobuf contract naming a service id with one version, where ServiceOffer gives a version
 * range.
 */
using ProtoBuf;

namespace belmetro.core.CommunicationObjects;

/// <summary>One granted service.</summary>
[ProtoContract]
internal class ServiceGrant
{
    [ProtoMember(1)]
    public uint ServiceId { get; set; }

    [ProtoMember(2)]
    public uint Version { get; set; }
}
