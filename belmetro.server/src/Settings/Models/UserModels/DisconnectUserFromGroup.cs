/*
 * Request naming one user and one group by id, used to remove that single user-to-group link.
 */
using System;
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.UserModels;

[DataContract]
public class DisconnectUserFromGroup
{
    [DataMember(Name = "UserId", IsRequired = true, Order = 1)]
    public Guid UserId { get; set; }

    [DataMember(Name = "GroupId", IsRequired = true, Order = 2)]
    public Guid GroupId { get; set; }
}
