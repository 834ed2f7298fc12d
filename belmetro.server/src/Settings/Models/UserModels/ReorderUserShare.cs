/*
 * Request to move one of a user's shares, named by ShareId, from FromIndex to ToIndex; unlike
 * ReorderGroupeShare, it names the user and the share by plain Guids.
 */
using System;
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.UserModels;

[DataContract]
public class ReorderUserShare
{
    [DataMember(Name = "UserId", IsRequired = true, Order = 1)]
    public Guid UserId { get; set; }

    [DataMember(Name = "ShareId", IsRequired = true, Order = 2)]
    public Guid ShareId { get; set; }

    [DataMember(Name = "FromIndex", IsRequired = true, Order = 3)]
    public int FromIndex { get; set; }

    [DataMember(Name = "ToIndex", IsRequired = true, Order = 4)]
    public int ToIndex { get; set; }
}
