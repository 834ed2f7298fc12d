using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models;

/// <summary>What a tunnel target is — plain TCP, or a remote-control session.</summary>
public enum TunnelKind
{
    /// <summary>Ordinary TCP port (the default).</summary>
    Tcp = 0,

    /// <summary>Remote desktop via VNC.</summary>
    Vnc = 1,

    /// <summary>Remote desktop (RDP).</summary>
    Rdp = 2,

    /// <summary>The server's own built-in remote desktop.</summary>
    Desktop = 3
}

/// <summary>One named TCP target the client may ask this server to connect.</summary>
[DataContract]
public class TunnelDefinition
{
    /// <summary>
    /// Users refer to tunnels by this name through AllowedTunnels, so renaming one affects which
    /// users can use it.
    /// </summary>
    [DataMember(Name = "Name", IsRequired = true, Order = 1)]
    public string Name { get; set; } = string.Empty;

    [DataMember(Name = "Host", IsRequired = true, Order = 2)]
    public string Host { get; set; } = "localhost";

    /// <summary>
    /// Has no default, so a new instance has port 0 until it is set.
    /// </summary>
    [DataMember(Name = "Port", IsRequired = true, Order = 3)]
    public int Port { get; set; }

    /// <summary>What this tunnel actually is; records without this key load as Tcp.</summary>
    [DataMember(Name = "Kind", IsRequired = false, Order = 4)]
    public TunnelKind Kind { get; set; } = TunnelKind.Tcp;

    [DataMember(Name = "Description", IsRequired = false, Order = 5)]
    public string Description { get; set; }

    /// <summary>
    /// Example: Name "db", Host "localhost", Port 5432, Kind Tcp gives "db -&gt; localhost:5432"; a
    /// Vnc kind adds " (VNC)".
    /// </summary>
    public override string ToString() => $"{Name} -> {Host}:{Port}" +
        (Kind == TunnelKind.Vnc ? " (VNC)" : Kind == TunnelKind.Rdp ? " (RDP)" : string.Empty);
}
