/*
 * Points at one share of one user by a pair of ids, serialized under the keys UserId and
 * FileShareId.
 */
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.UserModels
{
    [DataContract]
    public class UserShareReference
    {
        [DataMember(Name = "UserId", IsRequired = true, Order = 1)]
        public Guid UserId { get; set; }
        [DataMember(Name = "FileShareId", IsRequired = true, Order = 2)]
        public Guid FileShareId { get; set; }
    }
}
