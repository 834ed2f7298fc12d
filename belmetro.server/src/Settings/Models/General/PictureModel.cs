/*
 * Pairs a RefId with optional picture bytes as a data contract; Picture starts out null.
 */
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.General
{
    [DataContract]
    public class PictureModel
    {
        [DataMember(Name = "RefId", IsRequired = true, Order = 1)]
        public Guid RefId { get; set; }
        [DataMember(Name = "Picture", IsRequired = true, Order = 2)]
        public byte[]? Picture { get; set; } = null!;
    }
}
