/*
 * Reply to a user-share creation: echoes the user id and returns the created FileShare, together
 * with IsSuccess and ErrorMessage describing the outcome.
 */
using System;
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.UserModels;

[DataContract]
public class CreateUserShareResponse
{
    [DataMember(Name = "UserId", IsRequired = true, Order = 1)]
    public Guid UserId { get; set; }

    [DataMember(Name = "UserShare", IsRequired = true, Order = 2)]
    public FileShare UserShare { get; set; }

    [DataMember(Name = "IsSuccess", IsRequired = true, Order = 3)]
    public bool IsSuccess { get; set; }

    [DataMember(Name = "ErrorMessage", IsRequired = true, Order = 4)]
    public string ErrorMessage { get; set; }
}
