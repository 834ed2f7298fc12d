/*
 * Request to set a user's password, carrying the new password as a string and a flag asking that
 * the user change it at the next login.
 */
using System;
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.UserModels;

[DataContract]
public class UpdateUserPassword
{
    [DataMember(Name = "UserId", IsRequired = true, Order = 1)]
    public Guid UserId { get; set; }

    [DataMember(Name = "Password", IsRequired = true, Order = 2)]
    public string Password { get; set; }

    [DataMember(Name = "UserMustUpdatePasswordNextLogin", IsRequired = true, Order = 3)]
    public bool UserMustUpdatePasswordNextLogin { get; set; }
}
