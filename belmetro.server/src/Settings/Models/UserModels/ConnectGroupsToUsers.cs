/*
 * Request that links groups to users by carrying both id lists; each list starts empty when the
 * object is built with new.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.UserModels;

[DataContract]
public class ConnectGroupsToUsers
{
    [DataMember(Name = "UserIds", IsRequired = true, Order = 1)]
    public List<Guid> UserIds { get; set; } = new List<Guid>();

    [DataMember(Name = "GroupIds", IsRequired = true, Order = 2)]
    public List<Guid> GroupIds { get; set; } = new List<Guid>();
}
