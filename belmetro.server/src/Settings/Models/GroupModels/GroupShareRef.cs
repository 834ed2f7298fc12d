/*
 * Points at one share inside one group by a pair of ids, serialized as GroupId and
 * GroupFileShareId.
 */
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.GroupModels
{
    [DataContract]
    public class GroupShareRef
    {
        [DataMember(Name = "GroupId", IsRequired = true, Order = 1)]
        public Guid GroupId { get; set; }
        [DataMember(Name = "GroupFileShareId", IsRequired = true, Order = 2)]
        public Guid GroupFileShareId { get; set; }  
    }
}
