/*
 * Reply carrying the group and share ids, a Status text and an ErrorMessage, all four keys
 * required. The two strings are declared non-null but hold null until set.
 */
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.GroupModels
{
    [DataContract]
    public class GroupFileShareResponse
    {
        [DataMember(Name = "GroupId", IsRequired = true, Order = 1)]
        public Guid GroupId { get; set; }
        [DataMember(Name = "GroupShareId", IsRequired = true, Order = 2)]
        public Guid GroupShareId { get; set; }
        [DataMember(Name = "Status", IsRequired = true, Order = 3)]
        public string Status { get; set; } = null!;
        [DataMember(Name = "ErrorMessage", IsRequired = true, Order = 4)]
        public string ErrorMessage { get; set; } = null!;
    }
}
