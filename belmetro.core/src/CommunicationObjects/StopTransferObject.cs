/*
 * Protobuf contract naming by message id the transfer to stop.
 */
using ProtoBuf;

namespace belmetro.core.CommunicationObjects;

[ProtoContract]
internal class StopTransferObject
{
    [ProtoMember(1)]
    public uint MessageId { get; set; }
}
