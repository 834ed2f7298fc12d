/*
 * A group as FileDal stores it in the group settings file: id, name, two DateTime values, a type
 * string and its shares. GroupShares starts as an empty list, so a new group can take shares at
 * once, and FileDal's share picture check searches it by ShareId.
 */
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.GroupModels
{
    [DataContract]
    public class ShareGroup
    {
        [DataMember(Name = "GroupId", IsRequired = true, Order = 1)]
        public Guid GroupId { get; set; }
        [DataMember(Name = "GroupName", IsRequired = true, Order = 2)]
        public string GroupName { get; set; } = null!;
        [DataMember(Name = "CreatedDate", IsRequired = true, Order = 3)]
        public DateTime CreatedDate { get; set; }
        [DataMember(Name = "UpdateDate", IsRequired = true, Order = 4)]
        public DateTime UpdateDate { get; set; }
        [DataMember(Name = "GroupType", IsRequired = true, Order = 5)]
        public string GroupType { get; set; } = null!;
        [DataMember(Name = "GroupShares", IsRequired = true, Order = 6)]
        public List<FileShare> GroupShares { get; set; } = new List<FileShare>();
    }
}
