/*
 * Carries one user's picture as raw bytes; this type does not fix the format of those bytes.
 */
using System;
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.UserModels;

[DataContract]
public class UserPicture
{
    [DataMember(Name = "UserId", IsRequired = true, Order = 1)]
    public Guid UserId { get; set; }

    [DataMember(Name = "Picture", IsRequired = true, Order = 2)]
    public byte[] Picture { get; set; }
}
