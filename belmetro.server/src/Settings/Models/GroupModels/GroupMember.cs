/*
 * Links a member's UserId with a UserName as a two-key data contract; UserName holds null until
 * set.
 */
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.GroupModels
{
    [DataContract]
    public class GroupMember
    {
        [DataMember(Name = "UserId", IsRequired = true, Order = 1)]
        public Guid UserId { get; set; }
        [DataMember(Name = "UserName", IsRequired = true, Order = 2)]
        public string UserName { get; set; } = null!;
    }
}
