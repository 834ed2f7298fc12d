/*
 * Protobuf contract for the server's answer to an authentication attempt, carrying the outcome, a
 * status text, a key string, a connection limit and a password-change flag.
 */
using ProtoBuf;

namespace belmetro.core.CommunicationObjects;

[ProtoContract]
internal class AuthenticationResponse
{
    [ProtoMember(1)]
    public string InnerCryptoKey { get; set; } = null!;

    [ProtoMember(2)]
    public bool IsAuthenticated { get; set; }

    [ProtoMember(3)]
    public string Status { get; set; } = null!;

    [ProtoMember(4)]
    public int MaxConnections { get; set; }

    /// <summary>Server demands a password change.</summary>
    [ProtoMember(5)]
    public bool MustChangePassword { get; set; }
}
