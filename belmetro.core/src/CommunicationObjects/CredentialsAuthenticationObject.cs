/*
 * Protobuf contract carrying a user name and a password as string fields.
 */
using ProtoBuf;

namespace belmetro.core.CommunicationObjects;

[ProtoContract]
internal class CredentialsAuthenticationObject
{
    [ProtoMember(1)]
    public string UserName { get; set; } = null!;

    [ProtoMember(2)]
    public string Password { get; set; } = null!;
}
