/*
 * Carries the full IP filter list for one user; Filters starts empty when the object is built with
 * new.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.UserModels;

[DataContract]
public class UserIpFilters
{
    [DataMember(Name = "UserId", IsRequired = true, Order = 1)]
    public Guid UserId { get; set; }

    [DataMember(Name = "Filters", IsRequired = true, Order = 2)]
    public List<IpFilter> Filters { get; set; } = new List<IpFilter>();
}
