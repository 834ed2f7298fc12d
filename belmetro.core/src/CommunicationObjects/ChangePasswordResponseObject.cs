/*
 * Protobuf contract sharing the RequestId field with ChangePasswordObject, plus a Changed flag and
 * a message text.
 */
using ProtoBuf;

namespace belmetro.core.CommunicationObjects;

/// <summary>Server → client: password-change result.</summary>
[ProtoContract]
internal class ChangePasswordResponseObject
{
    [ProtoMember(1)] public uint RequestId { get; set; }
    [ProtoMember(2)] public bool Changed { get; set; }
    [ProtoMember(3)] public string Message { get; set; } = null!;
}
