/*
 * Carries the editable profile and access fields of one user as a smaller contract than
 * FileServerUser, with its own key names. UserName, FirstName and LastName differ in case from
 * FileServerUser's Username, Firstname and Lastname, so a case-sensitive serializer treats them as
 * different keys.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.UserModels;

[DataContract]
public class UserDetails
{
    [DataMember(Name = "UserId", IsRequired = true, Order = 1)]
    public Guid UserId { get; set; }

    [DataMember(Name = "UserName", IsRequired = true, Order = 2)]
    public string UserName { get; set; }

    [DataMember(Name = "FirstName", IsRequired = true, Order = 3)]
    public string FirstName { get; set; }

    [DataMember(Name = "LastName", IsRequired = true, Order = 4)]
    public string LastName { get; set; }

    [DataMember(Name = "Email", IsRequired = true, Order = 5)]
    public string Email { get; set; }

    [DataMember(Name = "IsEnabled", IsRequired = true, Order = 6)]
    public bool IsEnabled { get; set; }

    [DataMember(Name = "IsAdmin", IsRequired = true, Order = 7)]
    public bool IsAdmin { get; set; }

    [DataMember(Name = "AccountNotes", IsRequired = true, Order = 8)]
    public string AccountNotes { get; set; }

    [DataMember(Name = "HasValidToDate", IsRequired = true, Order = 9)]
    public bool HasValidToDate { get; set; }

    [DataMember(Name = "ValidToDate", IsRequired = true, Order = 10)]
    public DateTime? ValidToDate { get; set; }

    /// <summary>
    /// Every member from Order 11 on is optional, so a message without these keys still
    /// deserializes.
    /// </summary>
    [DataMember(Name = "CanOpenTerminal", IsRequired = false, Order = 11)]
    public bool CanOpenTerminal { get; set; }

    [DataMember(Name = "CanOpenLoginTerminal", IsRequired = false, Order = 12)]
    public bool CanOpenLoginTerminal { get; set; }

    /// <summary>
    /// There is no initializer here, so this list is null when not supplied, unlike
    /// FileServerUser.AllowedTunnels, which never returns null.
    /// </summary>
    [DataMember(Name = "AllowedTunnels", IsRequired = false, Order = 13)]
    public List<string> AllowedTunnels { get; set; }

    /// <summary>
    /// Nullable, unlike the bool in FileServerUser, so a missing value (null) can be told apart
    /// from false.
    /// </summary>
    [DataMember(Name = "CanUseRdp", IsRequired = false, Order = 14)]
    public bool? CanUseRdp { get; set; }

    [DataMember(Name = "CanUseVnc", IsRequired = false, Order = 15)]
    public bool? CanUseVnc { get; set; }
}
