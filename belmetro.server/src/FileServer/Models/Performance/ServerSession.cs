/*
 * A data contract for one server session: its id, user, admin flag, type and connection count,
 * each a required member serialized under its own name in the order 1 to 5.
 */
using System;
using System.Runtime.Serialization;

namespace belmetro.server.FileServer.Models.Performance;

[DataContract]
public class ServerSession
{
    [DataMember(Name = "SessionId", IsRequired = true, Order = 1)]
    public string SessionId { get; set; }

    [DataMember(Name = "UserName", IsRequired = true, Order = 2)]
    public string UserName { get; set; }

    [DataMember(Name = "IsAdminUser", IsRequired = true, Order = 3)]
    public bool IsAdminUser { get; set; }

    [DataMember(Name = "Type", IsRequired = true, Order = 4)]
    public string Type { get; set; }

    [DataMember(Name = "Connections", IsRequired = true, Order = 5)]
    public int Connections { get; set; }
}
