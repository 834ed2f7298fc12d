/*
 * Protobuf contract pairing a flag for whether a limit applies with an integer limit.
 */
using ProtoBuf;

namespace belmetro.core.CommunicationObjects;

[ProtoContract]
internal class SpeedLimitObject
{
    [ProtoMember(1)]
    public bool HasSpeedLimit { get; set; }

    [ProtoMember(2)]
    public int SpeedLimit { get; set; }
}
