/*
 * Reply to a password update with the user id, a success flag and a message, plus the password
 * date, which is nullable like FileServerUser.PasswordUpdatedDate.
 */
using System;

namespace belmetro.server.Settings.Models.UserModels;

using System.Runtime.Serialization;

[DataContract]
public class UpdateUserPasswordResponse
{
    [DataMember(Name = "UserId", IsRequired = true, Order = 1)]
    public Guid UserId { get; set; }

    [DataMember(Name = "IsSuccess", IsRequired = true, Order = 2)]
    public bool IsSuccess { get; set; }

    [DataMember(Name = "Message", IsRequired = true, Order = 3)]
    public string Message { get; set; }

    [DataMember(Name = "PasswordUpdatedDate", IsRequired = true, Order = 4)]
    public DateTime? PasswordUpdatedDate { get; set; }
}
