/*
 * Names a group by GroupId and the name to give it, under the keys GroupId and NewName in that
 * order.
 */
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.GroupModels
{
    [DataContract]
    public class GroupRenameRequest
    {
        [DataMember(Name = "GroupId", IsRequired = true, Order = 1)]
        public Guid GroupId { get; set; }
        [DataMember(Name = "NewName", IsRequired = true, Order = 2)]
        public string NewName { get; set; } = null!;
    }
}
