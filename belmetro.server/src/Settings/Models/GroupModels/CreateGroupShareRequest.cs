/*
 * Request data naming the group by GroupId and the new share by name, serialized under fixed keys
 * in this order.
 */
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.GroupModels
{
    [DataContract]
    public class CreateGroupShareRequest
    {
        [DataMember(Name = "GroupId", IsRequired = true, Order = 1)]
        public Guid GroupId { get; set; }
        [DataMember(Name = "GroupShareName", IsRequired = true, Order = 2)]
        public string GroupShareName { get; set; } = null!;
    }
}
