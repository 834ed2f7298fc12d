using ProtoBuf;

namespace belmetro.server.Forwarding.CommunicationObjects;

/// <summary>Ask for the tunnels that may be used.</summary>
[ProtoContract]
public class ForwardListRequest
{
    /// <summary>Given back with the answer; the client uses it to act on the asking it made.</summary>
    [ProtoMember(1)]
    public int Reference { get; set; }
}

/// <summary>Shows one tunnel to the client; its target host and port are not sent.</summary>
[ProtoContract]
public class TunnelInfo
{
    /// <summary>
    /// The name is what the client sends back to open it; matching ignores case.
    /// </summary>
    [ProtoMember(1)]
    public string? Name { get; set; }

    /// <summary>How the client must use it, as the number of its tunnel kind.</summary>
    [ProtoMember(2)]
    public int Kind { get; set; }

    [ProtoMember(3)]
    public string? Description { get; set; }
}
