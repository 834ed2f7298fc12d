/*
 * Protobuf contract asking the peer to confirm one partition of a message, identified by message
 * id and partition number, with a hash key and a package number range.
 */
using ProtoBuf;

namespace belmetro.core.CommunicationObjects;

[ProtoContract]
internal class BusinessObjectMessagePartitionConfirmRequest
{
    [ProtoMember(1)]
    public uint MessageId { get; set; }

    [ProtoMember(2)]
    public long PartitionNr { get; set; }

    [ProtoMember(3)]
    public string HashKey { get; set; } = null!;

    [ProtoMember(4)]
    public uint PackageNrStart { get; set; }

    [ProtoMember(5)]
    public uint PackageNrEnd { get; set; }

    [ProtoMember(6)]
    public bool IsSinglePartMessage { get; set; }
}
