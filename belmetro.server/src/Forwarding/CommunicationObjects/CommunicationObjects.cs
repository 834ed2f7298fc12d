using ProtoBuf;

namespace belmetro.server.Forwarding.CommunicationObjects;

/// <summary>Tunnels the agent's policy allows, and which applications are reachable.</summary>
[ProtoContract]
public class ForwardList
{
    /// <summary>
    /// Ties the reply to the request that asked for this list.
    /// </summary>
    [ProtoMember(1)] public int Reference { get; set; }

    [ProtoMember(2)] public List<TunnelInfo> Tunnels { get; set; } = new();

    /// <summary>Whether the remote desktop exists and is allowed.</summary>
    [ProtoMember(3)] public bool Rdp { get; set; }

    [ProtoMember(4)] public bool Vnc { get; set; }
}

/// <summary>Ask for a tunnel. Desktop names a session the agent creates itself;
/// Tunnel names a service leg - the agent does the dialling.</summary>
[ProtoContract]
public class ForwardOpen
{
    /// <summary>
    /// Echoed in ForwardOpened or ForwardRefused, so the asker can match the answer to its request.
    /// </summary>
    [ProtoMember(1)] public int Reference { get; set; }

    [ProtoMember(2)] public string Tunnel { get; set; }

    /// <summary>A DesktopKind value. Zero means a tunnel.</summary>
    [ProtoMember(3)] public int Desktop { get; set; }

    /// <summary>The connection's first bytes, carried in with the open as its piece zero; the data that follows starts at one.</summary>
    [ProtoMember(4)] public byte[]? Preamble { get; set; }
}

/// <summary>The stream the connection is on, for both sides. The internal listener
/// and the service's remote port are not here - each is configured on its own PC.</summary>
[ProtoContract]
public class ForwardOpened
{
    [ProtoMember(1)] public int Reference { get; set; }

    /// <summary>
    /// Every later ForwardData, ForwardAck and ForwardClose for this connection carries this value.
    /// </summary>
    [ProtoMember(2)] public uint Stream { get; set; }
}

[ProtoContract]
public class ForwardRefused
{
    [ProtoMember(1)] public int Reference { get; set; }

    [ProtoMember(2)] public string Reason { get; set; }
}

[ProtoContract]
public class ForwardData
{
    [ProtoMember(1)] public uint Stream { get; set; }

    /// <summary>
    /// Orders the data chunks within one stream.
    /// </summary>
    [ProtoMember(2)] public long Sequence { get; set; }

    [ProtoMember(3)] public byte[] Data { get; set; }
}

/// <summary>Bytes have left the far listener - the other side's cue to send more.</summary>
[ProtoContract]
public class ForwardAck
{
    [ProtoMember(1)] public uint Stream { get; set; }

    /// <summary>
    /// Tells the receiver how many bytes have gone out, so the sender knows it may send more.
    /// </summary>
    [ProtoMember(2)] public long Bytes { get; set; }
}

[ProtoContract]
public class ForwardClose
{
    [ProtoMember(1)] public uint Stream { get; set; }

    /// <summary>How many bytes were delivered, so the receiver knows when it has them all.</summary>
    [ProtoMember(2)] public long Sequences { get; set; }

    [ProtoMember(3)] public string Reason { get; set; }
}
