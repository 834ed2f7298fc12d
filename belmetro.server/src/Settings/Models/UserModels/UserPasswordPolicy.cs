/*
 * Carries one user's password policy: the user id plus the same five members, under the same keys,
 * as FileServerUser from UseDefaultPasswordPolicy to PasswordDaysToNotifyBeforeExpire, at Order 2
 * to 6 instead of 15 to 19.
 */
using System;
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.UserModels;

[DataContract]
public class UserPasswordPolicy
{
    [DataMember(Name = "UserId", IsRequired = true, Order = 1)]
    public Guid UserId { get; set; }

    [DataMember(Name = "UseDefaultPasswordPolicy", IsRequired = true, Order = 2)]
    public bool UseDefaultPasswordPolicy { get; set; }

    [DataMember(Name = "UserCannotChangePassword", IsRequired = true, Order = 3)]
    public bool UserCannotChangePassword { get; set; }

    [DataMember(Name = "PasswordNeverExpire", IsRequired = true, Order = 4)]
    public bool PasswordNeverExpire { get; set; }

    [DataMember(Name = "PasswordValidLengthInDays", IsRequired = true, Order = 5)]
    public int PasswordValidLengthInDays { get; set; }

    [DataMember(Name = "PasswordDaysToNotifyBeforeExpire", IsRequired = true, Order = 6)]
    public int PasswordDaysToNotifyBeforeExpire { get; set; }
}
