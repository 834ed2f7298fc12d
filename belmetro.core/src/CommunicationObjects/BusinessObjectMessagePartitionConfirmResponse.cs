/*
 * Protobuf contract answering a partition confirmation for a message id and partition number, with
 * checksum, packet and missing flags plus the list of missing packet numbers.
 */
using ProtoBuf;

namespace belmetro.core.CommunicationObjects;

[ProtoContract]
internal class BusinessObjectMessagePartitionConfirmResponse
{
    [ProtoMember(1)]
    public uint MessageId { get; set; }

    [ProtoMember(2)]
    public long PartitionNr { get; set; }

    [ProtoMember(3)]
    public bool PartitionChecksumOk { get; set; }

    [ProtoMember(4)]
    public bool PartitionPacketsOk { get; set; }

    [ProtoMember(5)]
    public bool PartitionMissing { get; set; }

    [ProtoMember(6)]
    public List<uint> MissingPacketNumbers { get; set; } = null!;
}
