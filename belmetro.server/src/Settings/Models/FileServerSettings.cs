/*
 * Top-level data contract bundling the user list, share groups and core configuration; all three
 * start non-null when the object is constructed.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using belmetro.server.Settings.Models.GroupModels;

namespace belmetro.server.Settings.Models
{
    [DataContract]
    public class FileServerSettings
    {
        /// <summary>
        /// Port and IpSecList have no DataMember attribute, so the data contract serializer skips
        /// them.
        /// </summary>
        public int Port { get; set; }
        public List<string> IpSecList { get; set; }

        [DataMember(Name = "Users", IsRequired = true, Order = 1)]
        public List<FileServerUser> Users { get; set; } = new List<FileServerUser>();

        [DataMember(Name = "Groups", IsRequired = true, Order = 2)]
        public List<ShareGroup> Groups { get; set; } = new List<ShareGroup>();

        [DataMember(Name = "CoreConfiguration", IsRequired = true, Order = 3)]
        public FileServerCoreConfiguration CoreConfiguration { get; set; } = new FileServerCoreConfiguration();
    }

}
