/*
 * Request to move a share within a group's share list, identified by GroupShareRef, from FromIndex
 * to ToIndex; nothing here checks the indexes against the list length.
 */
using System.Runtime.Serialization;
using belmetro.server.Settings.Models.GroupModels;

namespace belmetro.server.Settings.Models;

[DataContract]
public class ReorderGroupeShare
{
    [DataMember(Name = "GroupShareReference", IsRequired = true, Order = 1)]
    public GroupShareRef GroupShareReference { get; set; }

    [DataMember(Name = "FromIndex", IsRequired = true, Order = 2)]
    public int FromIndex { get; set; }

    [DataMember(Name = "ToIndex", IsRequired = true, Order = 3)]
    public int ToIndex { get; set; }
}
