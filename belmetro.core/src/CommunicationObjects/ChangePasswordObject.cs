/*
 * Protobuf contract whose RequestId matches the RequestId field of ChangePasswordResponseObject,
 * pairing a request with its reply.
 */
using ProtoBuf;

namespace belmetro.core.CommunicationObjects;

/// <summary>Client → server: change own password.</summary>
[ProtoContract]
internal class ChangePasswordObject
{
    [ProtoMember(1)] public uint RequestId { get; set; }
    [ProtoMember(2)] public string CurrentPassword { get; set; } = null!;
    [ProtoMember(3)] public string NewPassword { get; set; } = null!;
}
