/*
 * Request to create a share for the given user, with a flag that marks the new share as private.
 */
using System;
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.UserModels;

[DataContract]
public class CreateUserShare
{
    [DataMember(Name = "UserId", IsRequired = true, Order = 1)]
    public Guid UserId { get; set; }

    [DataMember(Name = "IsPrivateShare", IsRequired = true, Order = 2)]
    public bool IsPrivateShare { get; set; }
}
