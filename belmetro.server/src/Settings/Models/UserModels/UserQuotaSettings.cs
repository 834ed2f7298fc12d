/*
 * Quota settings for the user named by UserId: two flags and the QuotaGb value, serialized in this
 * order under required keys, with each flag a separate member from the value.
 */
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.UserModels
{
    [DataContract]
    public class UserQuotaSettings
    {
        [DataMember(Name = "UserId", IsRequired = true, Order = 1)]
        public Guid UserId { get; set; }
        [DataMember(Name = "UseDefaultQuotaSettings", IsRequired = true, Order = 2)]
        public bool UseDefaultQuotaSettings { get; set; }
        [DataMember(Name = "HasUserShareQuota", IsRequired = true, Order = 3)]
        public bool HasUserShareQuota { get; set; }
        [DataMember(Name = "QuotaGb", IsRequired = true, Order = 4)]
        public double QuotaGb { get; set; }
    }
}
