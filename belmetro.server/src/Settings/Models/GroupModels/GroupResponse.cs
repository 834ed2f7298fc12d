/*
 * Reply for a group operation under four required keys. The Error property is serialized under the
 * key ErrorMessage, so JSON readers must use that name, not Error.
 */
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.GroupModels
{
    [DataContract]
    public class GroupResponse
    {
        [DataMember(Name = "GroupId", IsRequired = true, Order = 1)]
        public Guid GroupId { get; set; }
        [DataMember(Name = "GroupName", IsRequired = true, Order = 2)]
        public string GroupName { get; set; } = null!;
        [DataMember(Name = "Status", IsRequired = true, Order = 3)]
        public string? Status { get; set; }
        [DataMember(Name = "ErrorMessage", IsRequired = true, Order = 4)]
        public string Error { get; set; } = null!;
    }
}
